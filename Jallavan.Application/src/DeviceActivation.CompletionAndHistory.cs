/*
 * Immutable records carry the input for completing a device activation, the credential it yields,
 * and entries of a device's binding history.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record CompleteDeviceActivationCommand(
    DeviceReleaseChannel Channel,
    string AuthorityHost,
    string ActivationCode,
    Guid ChallengeId,
    string Nonce,
    string InstallationId,
    string DeviceLabel,
    string PublicKeySpki,
    string KeyAlgorithm,
    Guid OperationId,
    string Signature);

/// <summary>
/// CredentialSecret is a plain string field, so any log or serialization of this record includes
/// it.
/// </summary>
public sealed record DeviceActivationResult(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    string CredentialId,
    string CredentialSecret,
    DateTimeOffset CredentialValidUntilUtc,
    DeviceReleaseChannel Channel,
    DeviceActivationPurpose Purpose,
    bool Replayed);

/// <summary>
/// EndedAtUtc and the predecessor and successor IDs are nullable, so an entry may have no end time
/// or linked devices.
/// </summary>
public sealed record DeviceBindingHistoryItem(
    Guid DeviceId,
    string DeviceLabel,
    string InstallationId,
    DeviceReleaseChannel Channel,
    DeviceInstallationBindingStatus Status,
    DateTimeOffset ActivatedAtUtc,
    DateTimeOffset? EndedAtUtc,
    Guid? PredecessorDeviceId,
    Guid? SuccessorDeviceId);
