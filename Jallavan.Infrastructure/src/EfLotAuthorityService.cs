/*
 * Records a manager-approved starting split of a product's stock in one store into lots and an
 * unlotted remainder, and later checks that split against the stock balance and the effect ledger.
 * BaselineAsync first answers replays by operation id, then, inside one serializable transaction,
 * locks the balance and the lot authority row. It opens a new authority epoch and writes baseline
 * evidence, a projection, an allocation and, for positive quantities, an inbound effect per
 * target. ReconcileAsync reads the current epoch without locking and rebuilds each projection from
 * its effect chain through ChainMatches. Both start by checking the tenant against the context.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Domain;
using Jallavan.Application;
namespace Jallavan.Infrastructure;
public sealed class EfLotAuthorityService
{
    private FoundationDbContext db;
    private IClock clock;
    /// <summary>
    /// Optional test hook; when null, Hit does nothing.
    /// </summary>
    private ILotFailureInjector? failures;
    public EfLotAuthorityService(FoundationDbContext db, IClock clock,
        ILotFailureInjector? failures = null)
    { this.db=db;this.clock=clock;this.failures=failures; }
    public async Task<LotBaseline> BaselineAsync(
        BaselineProductLotsCommand c, CancellationToken ct = default)
    {
        // Tenant scope and manager role are checked before any read, including the replay lookup
        // below.
        Scope(c.TenantId);LotAuthorization.RequireManager(c.Actor);
        InventoryQuantity.ValidateNonNegative(c.UnlottedQuantity);
        foreach(var x in c.Lots)InventoryQuantity.ValidateNonNegative(x.Quantity);
        // The fingerprint is a SHA-256 of the JSON of these command fields, so a replay must
        // repeat them exactly; the operation id itself is left out because it is the lookup key.
        var fingerprint=Hash(new{c.TenantId,c.StoreId,c.ProductId,
            BalanceVersion=c.ExpectedInventoryBalanceVersion,c.Lots,c.UnlottedQuantity,
            c.Reason,c.Rebaseline});
        // The replay lookup runs before the transaction opens; a matching operation id with the
        // same fingerprint returns the stored evidence and writes nothing.
        var existing=await db.LotBaselines.AsNoTracking().SingleOrDefaultAsync(
            x=>x.OperationId==c.OperationId,ct);
        if(existing is not null){
            if(existing.ContextFingerprint!=fingerprint)
                throw new UnauthorizedAccessException(
                    "Lot baseline replay context mismatch.");
            return existing;
        }
        // Every check and write from here to the commit shares this transaction; leaving early by
        // an exception disposes it uncommitted.
        await using var tx=await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable,ct);
            var balances=await InventoryCoordinator.LockAsync(
                db,c.StoreId,[c.ProductId],ct);
            var balance=balances[c.ProductId];
            // The caller must name the balance version it reviewed; any change since then rejects
            // the baseline.
            if(balance.Version!=
                c.ExpectedInventoryBalanceVersion)
                throw new DbUpdateConcurrencyException(
                    "Stale Inventory Balance version.");
            var policies=await new EfInventoryPolicyResolver(
                db).ResolveAsync(c.TenantId,c.StoreId,[c.ProductId],ct);
            if(policies[c.ProductId].Mode==
                InventoryTrackingMode.NOT_TRACKED)
                throw new InvalidOperationException("INVENTORY_NOT_TRACKED");
            var lotPolicies=await new EfLotPolicyResolver(
                db).ResolveAsync(c.TenantId,c.StoreId,[c.ProductId],ct);
            var policy=lotPolicies[c.ProductId];
            if(policy.TrackingMode==LotTrackingMode.NOT_USED)
                throw new InvalidOperationException(
                    "LOT_TRACKING_NOT_ENABLED");
            // In REQUIRED mode every unit must sit in a lot, so any unlotted amount is refused.
            if(policy.TrackingMode==
                LotTrackingMode.REQUIRED&&
                c.UnlottedQuantity!=
                0m)
                throw new InvalidOperationException(
                    "REQUIRED_LOT_MODE_DISALLOWS_UNLOTTED");
            // Lots and unlotted must add up exactly to the balance; for example, lots of 3 and 4
            // plus 2 unlotted pass only when the balance is 9.
            if(c.Lots.Sum(x=>x.Quantity)+
                c.UnlottedQuantity!=balance.Quantity)
                throw new InvalidOperationException(
                    "LOT_BASELINE_PARTITION_MISMATCH");
            // FOR UPDATE holds the authority row until commit; when no row exists, a new one
            // starts in NEEDS_BASELINE.
            var authority=await db.LotAuthorities.FromSqlInterpolated(
                $"SELECT * FROM jallavan.lot_authorities WHERE store_id={c.StoreId} AND product_id={c.ProductId} FOR UPDATE")
                .SingleOrDefaultAsync(ct);
            if(authority is null){authority=new LotAuthority(c.TenantId,c.StoreId,c.ProductId,LotAuthorityState.NEEDS_BASELINE);db.Add(authority);}
            var prior=authority.CurrentEpochId is null?null:await db.LotAuthorityEpochs.SingleAsync(x=>x.Id==authority.CurrentEpochId,ct);
            if(prior is not null){
                // Without the Rebaseline flag only a non-active authority can be baselined again;
                // in either accepted case the prior epoch is closed and linked from the new one.
                if(!c.Rebaseline&&
                    authority.State==
                    LotAuthorityState.ACTIVE)
                    throw new InvalidOperationException(
                        "LOT_AUTHORITY_ALREADY_ACTIVE");
                prior.Close(clock.UtcNow);
            }
            // The balance must have a current tracking epoch; the null-forgiving Value throws if
            // it does not.
            var epoch=new LotAuthorityEpoch(authority,
                c.Rebaseline?LotEpochKind.REBASELINE:LotEpochKind.BASELINE,
                balance.CurrentTrackingEpochId!.Value,
                balance.Quantity,balance.Version,c.OperationId,c.Actor.Reference,
                c.Reason,clock.UtcNow,prior?.Id);db.Add(epoch);
            var evidence=new LotBaseline(epoch,balance.CurrentTrackingEpochId!.Value,
                balance.Quantity,balance.Version,c.OperationId,
                c.Actor.Reference,c.Actor.Role,c.Reason,fingerprint,clock.UtcNow);
            db.Add(evidence);
            // Lots without an id all sort under Guid.Empty and keep their input order, since
            // OrderBy is stable.
            foreach(var item in c.Lots.OrderBy(
                x=>x.LotId??Guid.Empty))
            {
                // An existing lot must belong to this store and product, or SingleAsync throws; a
                // missing id creates a new lot observed at baseline.
                var lot=item.LotId is null?null:
                    await db.InventoryLots.SingleAsync(x=>
                        x.Id==item.LotId&&
                        x.StoreId==c.StoreId&&
                        x.ProductId==c.ProductId,ct);
                if(lot is null)
                {
                    lot=new InventoryLot(
                        Guid.CreateVersion7(),
                        c.TenantId,
                        c.StoreId,
                        c.ProductId,
                        InventoryLotSource.BASELINE_OBSERVED,
                        item.ExpiryDate,
                        item.SupplierLotNumber,
                        null,
                        c.OperationId,
                        c.Actor.Reference);
                    db.Add(lot);
                }
                // Each projection starts at 0 in the new epoch; a zero-quantity lot still gets a
                // projection and an allocation, but no effect.
                var projection=new LotProjection(
                    lot,
                    epoch,
                    0m);
                db.Add(projection);
                db.Add(new LotBaselineAllocation(
                    evidence,
                    LotEffectTarget.LOT,
                    lot.Id,
                    item.Quantity,
                    lot.ExpiryDate,
                    lot.SupplierLotNumber,
                    item.Evidence));
                if(item.Quantity>0m)
                {
                    // Apply returns the sequence and before/after values that the effect row
                    // records, so the ledger chain starts at 0.
                    var component=projection.Apply(
                        InventoryDirection.IN,
                        item.Quantity);
                    // The text key joins the operation id and the lot id, giving each lot effect
                    // of one baseline a distinct key.
                    db.Add(new Jallavan.Domain.LotQuantityEffect(
                        c.TenantId,
                        c.StoreId,
                        c.ProductId,
                        epoch.Id,
                        LotEffectTarget.LOT,
                        lot.Id,
                        component.Sequence,
                        LotEffectType.BASELINE_IN,
                        InventoryDirection.IN,
                        item.Quantity,
                        component.Before,
                        component.After,
                        LotEffectSourceType.BASELINE,
                        evidence.Id,
                        evidence.Id,
                        c.OperationId,
                        $"BASELINE:{c.OperationId:N}:LOT:{lot.Id:N}",
                        c.Actor.Reference,
                        clock.UtcNow,
                        item.Evidence));
                }
            }
            // The unlotted side gets a projection and allocation even when its amount is 0, so
            // reconciliation always finds one for the epoch.
            var unlotted=new UnlottedProjection(epoch,
                0m);db.Add(unlotted);
            db.Add(new LotBaselineAllocation(evidence,
                LotEffectTarget.UNLOTTED,null,c.UnlottedQuantity,null,null,
                "Reviewed explicit unlotted quantity"));
            if(c.UnlottedQuantity>0m)
            {
                var unlottedComponent=unlotted.Apply(
                    InventoryDirection.IN,
                    c.UnlottedQuantity);
                db.Add(new Jallavan.Domain.LotQuantityEffect(
                    c.TenantId,
                    c.StoreId,
                    c.ProductId,
                    epoch.Id,
                    LotEffectTarget.UNLOTTED,
                    null,
                    unlottedComponent.Sequence,
                    LotEffectType.BASELINE_IN,
                    InventoryDirection.IN,
                    c.UnlottedQuantity,
                    unlottedComponent.Before,
                    unlottedComponent.After,
                    LotEffectSourceType.BASELINE,
                    evidence.Id,
                    evidence.Id,
                    c.OperationId,
                    $"BASELINE:{c.OperationId:N}:UNLOTTED",
                    c.Actor.Reference,
                    clock.UtcNow,
                    "Reviewed explicit unlotted quantity"));
            }
            // Activation points the authority at the new epoch before the write check and the
            // save.
            authority.Activate(epoch.Id,c.OperationId);
            await LotCoordinator.AuthorizeWrite(db,ct);
            await db.SaveChangesAsync(ct);
            // The failure point sits after the save but before the commit, so an injected failure
            // leaves nothing committed.
            await Hit(LotFailurePoint.AFTER_BASELINE_EVIDENCE,ct);
            await tx.CommitAsync(ct);
            return evidence;
    }
    public async Task<LotReconciliationResult> ReconcileAsync(
        Guid tenantId,Guid storeId,Guid productId,bool persist=false,
        CancellationToken ct=default)
    {
        Scope(tenantId);
        // Unlike the baseline path, reconciliation takes no lock and reads tracked only the
        // authority, which it may update.
        var authority=await db.LotAuthorities.SingleOrDefaultAsync(x=>x.StoreId==storeId&&x.ProductId==productId,ct);
        if(authority is null||authority.State==LotAuthorityState.NOT_MANAGED)
            return new(LotReconciliationStatus.NOT_MANAGED,null,0,0,0,0,null);
        if(authority.State!=LotAuthorityState.ACTIVE||
            authority.CurrentEpochId is null)
            return new(LotReconciliationStatus.NEEDS_BASELINE,null,0,0,0,0,authority.State.ToString());
        var balance=await db.InventoryBalances.AsNoTracking().SingleOrDefaultAsync(x=>x.StoreId==storeId&&x.ProductId==productId,ct);
        if(balance is null)
            return new(LotReconciliationStatus.PRODUCT_PARTITION_MISMATCH,null,0,0,0,0,"Inventory Balance missing.");
        var projections=await db.LotProjections.AsNoTracking().Where(x=>x.AuthorityEpochId==authority.CurrentEpochId).ToListAsync(ct);
        var unlotted=await db.UnlottedProjections.AsNoTracking().SingleOrDefaultAsync(x=>x.AuthorityEpochId==authority.CurrentEpochId,ct);
        // Effects are read in ledger order for the whole epoch, then split per lot and for
        // unlotted below.
        var effects=await db.LotQuantityEffects.AsNoTracking().Where(x=>x.AuthorityEpochId==authority.CurrentEpochId).OrderBy(x=>x.LedgerSequence).ToListAsync(ct);
        // A lot projection is corrupt when its own effect chain breaks or ends at a value other
        // than its remaining quantity.
        var corrupt=projections.Any(p=>!ChainMatches(
            effects.Where(e=>e.LotId==p.LotId),
            p.RemainingQuantity));
        // A missing unlotted projection counts the same as a broken unlotted chain.
        var missing=unlotted is null||
            !ChainMatches(
                effects.Where(e=>
                    e.Target==LotEffectTarget.UNLOTTED),
                unlotted.RemainingQuantity);
        var known=projections.Sum(x=>x.RemainingQuantity);
        var u=unlotted?.RemainingQuantity??0;
        // A negative balance is treated as 0 for the partition comparison. For example, a balance
        // of -2 with no lot or unlotted quantity is MATCH, though the returned delta is
        // computed against the clamp.
        var physicalPartition=Math.Max(balance.Quantity,0);
        // Checks apply in order: any corrupt lot chain, then the unlotted side, then the sum; for
        // example, lots 5 plus unlotted 2 against a balance of 6 give UNLOTTED_LEDGER_MISMATCH.
        var status=corrupt?LotReconciliationStatus.INVALID_HISTORY
            :missing?LotReconciliationStatus.LOT_LEDGER_MISMATCH
            :known+u==physicalPartition?LotReconciliationStatus.MATCH
            :LotReconciliationStatus.UNLOTTED_LEDGER_MISMATCH;
        // Only with persist set is the status written back to the authority; otherwise the call
        // reads only.
        if(persist){authority.Reconciled(status,clock.UtcNow);await db.SaveChangesAsync(ct);}
        // The delta is lots plus unlotted minus the clamped balance, so the example above reports
        // +1.
        return new(status,balance.Quantity,known,u,known+u-physicalPartition,effects.Count,status==LotReconciliationStatus.MATCH?null:"No automatic repair performed.");
    }
    private Task Hit(LotFailurePoint p,CancellationToken ct)=>failures?.HitAsync(p,ct)??Task.CompletedTask;
    /// <summary>
    /// Hashes the UTF-8 JSON of the object and returns uppercase hex.
    /// </summary>
    private static string Hash(object x)=>Convert.ToHexString(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(x))));
    /// <summary>
    /// Rejects an empty tenant id or any tenant other than the one the context is bound to.
    /// </summary>
    private void Scope(Guid id){if(id==Guid.Empty||db.TenantId!=id)throw new UnauthorizedAccessException();}
    /// <summary>
    /// Replays effects in sequence order: sequences must run 1, 2, 3 with no gap, and each before
    /// value must equal the previous after value. Effects (1: 0→5) and (2: 5→3) match a projection
    /// of 3; an empty chain matches only 0.
    /// </summary>
    internal static bool ChainMatches(
        IEnumerable<LotQuantityEffect> source,
        decimal projection)
    {
        var running=0m;
        long expected=0;
        foreach(var effect in source.OrderBy(
            x=>x.LedgerSequence))
        {
            if(effect.LedgerSequence!=++expected||
                effect.BeforeQuantity!=running)
                return false;
            running=effect.AfterQuantity;
        }
        return running==projection;
    }
}
