/*
 * Declares three inventory policy scopes: TENANT, STORE and PRODUCT.
 */
namespace Jallavan.Domain;

public enum InventoryPolicyScope { TENANT, STORE, PRODUCT }
