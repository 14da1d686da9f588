/*
 * Declares feature-state lookups keyed by tenant, a nullable store id and an explicit time. They
 * resolve one capability key, snapshot all of them, or require one, and the require call returns
 * no value.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IEffectiveFeatureService
{
    Task<EffectiveFeatureState> ResolveAsync(Guid tenantId, Guid? storeId, string capabilityKey, DateTimeOffset at, CancellationToken cancellationToken = default);
    Task<EffectiveFeatureSnapshot> SnapshotAsync(Guid tenantId, Guid? storeId, DateTimeOffset at, CancellationToken cancellationToken = default);
    Task RequireEnabledAsync(Guid tenantId, Guid? storeId, string capabilityKey, DateTimeOffset at, CancellationToken cancellationToken = default);
}
