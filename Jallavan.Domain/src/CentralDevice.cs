/*
 * Declares enums for central devices: credential, activation code, challenge and installation
 * binding statuses, activation purpose, lifecycle actions, release channel and binding mutation
 * actions.
 */
namespace Jallavan.Domain;

public enum CentralDeviceCredentialStatus { ACTIVE, REVOKED }
public enum DeviceActivationCodeStatus { ACTIVE, CONSUMED, REVOKED }
public enum DeviceActivationChallengeStatus { ISSUED, CONSUMED }
public enum DeviceActivationPurpose { NEW_DEVICE, TRANSFER_REPLACEMENT }
public enum DeviceInstallationBindingStatus { ACTIVE, SUPERSEDED, REVOKED }
public enum DeviceLifecycleAction { ACTIVATED, TRANSFERRED, REVOKED, RESET_REPROVISIONED }
public enum DeviceReleaseChannel { LIVE, TESTER }
public enum DeviceBindingMutationAction { CREATED, UPDATED, UNBOUND }
