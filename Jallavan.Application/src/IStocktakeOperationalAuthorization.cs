/*
 * Declares capability checks for a stocktake actor in one tenant and store. One check returns a
 * boolean and the other returns no value.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IStocktakeOperationalAuthorization
{
    Task RequireAsync(Guid tenantId, Guid storeId, string capability, StocktakeActor actor, CancellationToken ct = default);
    Task<bool> IsGrantedAsync(Guid tenantId, Guid storeId, string capability, StocktakeActor actor, CancellationToken ct = default);
}
