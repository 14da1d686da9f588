/*
 * Declares four reorder policy scopes and two policy mutation actions.
 */
namespace Jallavan.Domain;

public enum ReorderPolicyScope { TENANT, STORE, PRODUCT, STORE_PRODUCT }
public enum ReorderPolicyMutationAction { CREATED, UPDATED }
