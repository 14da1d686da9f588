/*
 * Immutable records carrying device activation data: a preview command and preview result, and a
 * begin command alongside a challenge result; they hold values only and define no behavior.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// As a positional record, equality compares all eight fields by value, including OperationId.
/// </summary>
public sealed record BeginDeviceActivationCommand(
    DeviceReleaseChannel Channel,
    string AuthorityHost,
    string ActivationCode,
    string InstallationId,
    string DeviceLabel,
    string PublicKeySpki,
    string KeyAlgorithm,
    Guid OperationId);

public sealed record PreviewDeviceActivationCommand(
    DeviceReleaseChannel Channel,
    string AuthorityHost,
    string ActivationCode);

public sealed record DeviceActivationPreviewResult(
    Guid TerminalId,
    string TerminalCode,
    string TerminalName,
    string SuggestedDeviceLabel,
    DeviceActivationPurpose Purpose);

public sealed record DeviceActivationChallengeResult(
    Guid ChallengeId,
    string Nonce,
    DateTimeOffset ExpiresAtUtc,
    string SignaturePayload,
    DeviceActivationPurpose Purpose,
    bool Replayed);
