/*
 * Records a manager's resolution of an inventory shortage, keyed by an operation id so repeats are
 * idempotent. ResolveAsync first checks the tenant and the caller's role, and returns the stored
 * row when the operation id has been seen before. Otherwise, inside a serializable transaction, it
 * loads the shortage and refuses changes once the latest resolution is RESOLVED. It also checks
 * that any linked stocktake session or adjustment belongs to the shortage's store before saving.
 * An optional failure injector runs between saving and committing.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using System.Data;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Application;using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfInventoryShortageResolutionService
{
    FoundationDbContext db; IInventoryCorrectionFailureInjector? failures;
    public EfInventoryShortageResolutionService(FoundationDbContext db, IInventoryCorrectionFailureInjector? failures=null){this.db=db;this.failures=failures;}
    public async Task<InventoryShortageResolution> ResolveAsync(ResolveInventoryShortageCommand c, CancellationToken ct=default)
    {
        // The role check relies on enum order, so MANAGER and any role value declared after it
        // pass.
        Scope(c.TenantId); if(c.ActorRole<PlatformRole.MANAGER) throw new UnauthorizedAccessException("Manager role or above required.");
        // A replayed operation id is returned as stored only when its context matches; a conflicting
        // operation with a different context is rejected.
        var existing=await db.InventoryShortageResolutions.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if(existing is not null){if(existing.ShortageId!=c.ShortageId||existing.State!=c.State||existing.StocktakeSessionId!=c.StocktakeSessionId||existing.ManualAdjustmentId!=c.ManualAdjustmentId) throw new UnauthorizedAccessException("Shortage resolution operation context mismatch.");return existing;}
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var shortage=await db.InventoryShortages.SingleAsync(x=>x.Id==c.ShortageId,ct);
        // Only the newest resolution by CreatedAt decides the current state; with no resolution
        // yet, the shortage counts as open.
        var state=await db.InventoryShortageResolutions.Where(x=>x.ShortageId==c.ShortageId).OrderByDescending(x=>x.CreatedAt).FirstOrDefaultAsync(ct);
        if(state?.State==InventoryShortageResolutionState.RESOLVED)throw new InvalidOperationException("RESOLVED_SHORTAGE_IS_IMMUTABLE");
        if(c.StocktakeSessionId is {} sid&&!await db.StocktakeSessions.AnyAsync(x=>x.Id==sid&&x.StoreId==shortage.StoreId,ct))throw new UnauthorizedAccessException("Stocktake resolution scope mismatch.");
        if(c.ManualAdjustmentId is {} aid&&!await db.ManualInventoryAdjustments.AnyAsync(x=>x.Id==aid&&x.StoreId==shortage.StoreId&&x.ProductId==shortage.ProductId,ct))throw new UnauthorizedAccessException("Adjustment resolution scope mismatch.");
        // If the injected failure throws, the transaction is disposed without a commit and the
        // saved row is rolled back.
        var result=new InventoryShortageResolution(shortage,c.State,c.Actor,c.ActorRole,c.Reason,c.OperationId,c.StocktakeSessionId,c.ManualAdjustmentId);db.Add(result);await db.SaveChangesAsync(ct);await Hit(InventoryCorrectionFailurePoint.AFTER_SHORTAGE_RESOLUTION,ct);await tx.CommitAsync(ct);return result;
    }
    /// <summary>
    /// Hit does nothing when no injector is given; Scope rejects Guid.Empty and any tenant other
    /// than the context's.
    /// </summary>
    Task Hit(InventoryCorrectionFailurePoint p,CancellationToken ct)=>failures?.HitAsync(p,ct)??Task.CompletedTask;void Scope(Guid t){if(t==Guid.Empty||db.TenantId!=t)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
}
