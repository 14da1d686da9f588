/*
 * Immutable records carry tenant-scoped capability commands, each with a capability key, operation
 * id, actor and reason; entitlement commands take a platform administrative actor, the
 * feature-state command a tenant feature actor.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Unlike the other two commands, this one carries no expected version.
/// </summary>
public sealed record GrantCapabilityEntitlementCommand(
    Guid TenantId,
    string CapabilityKey,
    CapabilityEntitlementSource Source,
    DateTimeOffset? ValidFromUtc,
    DateTimeOffset? ValidUntilUtc,
    Guid OperationId,
    PlatformAdministrativeActor Actor,
    string Reason);

/// <summary>
/// ExpectedVersion is required here.
/// </summary>
public sealed record ChangeCapabilityEntitlementCommand(
    Guid TenantId,
    string CapabilityKey,
    CapabilityEntitlementLifecycle Lifecycle,
    DateTimeOffset? ValidFromUtc,
    DateTimeOffset? ValidUntilUtc,
    long ExpectedVersion,
    Guid OperationId,
    PlatformAdministrativeActor Actor,
    string Reason);

/// <summary>
/// ExpectedVersion is nullable here, so a caller may omit it.
/// </summary>
public sealed record SetTenantFeatureStateCommand(
    Guid TenantId,
    string CapabilityKey,
    CapabilityDesiredState DesiredState,
    long? ExpectedVersion,
    Guid OperationId,
    TenantFeatureActor Actor,
    string Reason);
