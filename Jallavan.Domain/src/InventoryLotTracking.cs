/*
 * Declares lot tracking mode, authority state, epoch kind and status, remaining authority, policy
 * scope and policy mutation actions.
 */
namespace Jallavan.Domain;

public enum LotTrackingMode { NOT_USED, OPTIONAL, REQUIRED }
public enum LotAuthorityState { NOT_MANAGED, NEEDS_BASELINE, ACTIVE, NEEDS_REVIEW }
public enum LotEpochKind { BASELINE, REBASELINE }
public enum LotEpochStatus { ACTIVE, CLOSED }
public enum LotRemainingAuthority { INITIAL_ONLY }
public enum LotPolicyScope { TENANT, STORE, PRODUCT, STORE_PRODUCT }
public enum LotPolicyMutationAction { CREATED, UPDATED }
