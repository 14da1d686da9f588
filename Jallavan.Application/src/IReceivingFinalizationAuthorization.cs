/*
 * Declares resolution of receiving-finalization access for an actor login and platform role within
 * one tenant and store.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IReceivingFinalizationAuthorization
{
    Task<ReceivingFinalizationAccess> ResolveAsync(Guid tenantId, Guid storeId, string actor, PlatformRole actorRole, CancellationToken cancellationToken = default);
}
