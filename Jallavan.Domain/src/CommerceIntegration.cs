/*
 * Declares commerce-channel enums: the single channel type WOOCOMMERCE, and channel, credential,
 * mapping and bootstrap states.
 */
namespace Jallavan.Domain;
public enum CommerceChannelType { WOOCOMMERCE }
public enum CommerceChannelState { DISABLED, ACTIVE, PAUSED }
public enum CommerceCredentialState { ACTIVE, ROTATING, REVOKED }
public enum CommerceMappingState { ACTIVE, CONFLICT, RETIRED }
public enum CommerceBootstrapState { DRY_RUN, READY, RUNNING, COMPLETED, FAILED }
