/*
 * Immutable record of a tenant's feature states, with an optional store id and the registry
 * version and hash.
 */
namespace Jallavan.Application;

public sealed record EffectiveFeatureSnapshot(
    Guid TenantId,
    Guid? StoreId,
    string RegistryVersion,
    string RegistryHash,
    IReadOnlyList<EffectiveFeatureState> Features,
    bool IsSimpleOperationalProfile);
