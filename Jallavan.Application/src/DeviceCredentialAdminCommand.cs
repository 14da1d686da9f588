/*
 * Immutable command records carry tenant-scoped identifiers, the acting user and role, and inputs
 * for resolving a central conflict or administering a device credential.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record ResolveCentralConflictCommand(
    Guid TenantId,
    Guid ConflictId,
    Guid ResolutionOperationId,
    string Reason,
    string Actor,
    PlatformRole ActorRole,
    long ExpectedVersion);

public sealed record DeviceCredentialAdminCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    string Actor,
    PlatformRole ActorRole,
    DateTimeOffset ValidUntilUtc);
