/*
 * Grants stocktake capabilities from the actor's role alone. The tenant and store identifiers are
 * accepted but not consulted, and a single shared instance serves every caller.
 */
namespace Jallavan.Application;

public sealed record StocktakeActor(string Reference,Jallavan.Domain.PlatformRole Role);
public sealed class DefaultStocktakeOperationalAuthorization:IStocktakeOperationalAuthorization
{public static DefaultStocktakeOperationalAuthorization Instance{get;}=new();
/// <summary>
/// Throws a message built from the capability name, such as "STOCKTAKE_FINALIZE_REQUIRED", and an
/// unknown capability is rejected the same way.
/// </summary>
public Task RequireAsync(Guid tenantId,Guid storeId,string capability,StocktakeActor actor,CancellationToken ct=default){ct.ThrowIfCancellationRequested();if(!Granted(capability,actor.Role))throw new UnauthorizedAccessException(capability+"_REQUIRED");return Task.CompletedTask;}
/// <summary>
/// Uses the same rule as RequireAsync but reports a denial as false instead of throwing.
/// </summary>
public Task<bool> IsGrantedAsync(Guid tenantId,Guid storeId,string capability,StocktakeActor actor,CancellationToken ct=default){ct.ThrowIfCancellationRequested();return Task.FromResult(Granted(capability,actor.Role));}
/// <summary>
/// Unknown capability names are always denied. Only finalizing needs MANAGER or above; every
/// other listed capability needs STAFF.
/// </summary>
public static bool Granted(string capability,Jallavan.Domain.PlatformRole role)=>capability switch{"STOCKTAKE_CREATE" or "STOCKTAKE_COUNT" or "STOCKTAKE_REVIEW" or "STOCKTAKE_CANCEL" or "STOCKTAKE_HISTORY"=>role>=Jallavan.Domain.PlatformRole.STAFF,"STOCKTAKE_FINALIZE"=>role>=Jallavan.Domain.PlatformRole.MANAGER,_=>false};
}
public sealed record StocktakeWorkspaceContext(Guid TenantId,Guid StoreId,StocktakeActor Actor);
