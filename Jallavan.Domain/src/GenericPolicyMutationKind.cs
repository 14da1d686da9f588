/*
 * Declares four generic policy mutation kinds: CREATED, UPDATED, ENABLED and DISABLED.
 */
namespace Jallavan.Domain;

public enum GenericPolicyMutationKind { CREATED, UPDATED, ENABLED, DISABLED }
