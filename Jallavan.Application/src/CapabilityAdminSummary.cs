/*
 * Immutable record bundling one capability's access settings, entitlement window, tenant and store
 * states, and version counters.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Entitlement fields, validity bounds and the three versions are nullable and may be absent.
/// </summary>
public sealed record CapabilityAdminSummary(
    string CapabilityKey,
    CapabilityAccessModel AccessModel,
    CapabilityScope Scope,
    CapabilityEntitlementSource? EntitlementSource,
    CapabilityEntitlementLifecycle? EntitlementLifecycle,
    DateTimeOffset? ValidFromUtc,
    DateTimeOffset? ValidUntilUtc,
    CapabilityDesiredState TenantDesiredState,
    StoreCapabilityOverrideState StoreOverride,
    long? EntitlementVersion,
    long? TenantConfigurationVersion,
    long? StoreOverrideVersion);
