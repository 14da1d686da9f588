/*
 * Keeps per-lot stock projections for a store and product in step with outgoing stock, receiving,
 * returns, manual adjustments and stocktakes. Each operation locks the product's lot authority
 * row, then returns early or throws, depending on tracking mode, when there is no active epoch.
 * Otherwise it locks the projection rows it needs, moves quantity through their Apply method, and
 * adds a LotQuantityEffect with the sequence and before/after values to the context. No method
 * here saves; the caller's context collects every change, and PostgreSQL row locks from FOR UPDATE
 * last until the surrounding transaction ends.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Every method takes the caller's context and reads or locks rows through it, so all of them
/// belong inside one transaction with the inventory write they accompany.
/// </summary>
internal static class LotCoordinator
{
    /// <summary>
    /// Splits an outgoing quantity over lot projections of the current epoch and returns one
    /// allocation per touched lot or unlotted bucket, numbered by an ordinal in consumption order.
    /// </summary>
    internal static async Task<IReadOnlyList<LotAllocation>> AllocateOutAsync(
        FoundationDbContext db,Guid tenantId,Guid storeId,Guid productId,decimal quantity,
        EffectiveLotPolicy policy,InventoryBalance balance,LotEffectType type,LotEffectSourceType sourceType,Guid sourceEntityId,Guid? sourceLineId,Guid operationId,
        string actor,DateTimeOffset at,DateOnly businessDate,CancellationToken ct,bool allowPhysicalPosShortfall = false)
    {
        // A zero quantity or an unused tracking mode returns an empty list before any row is
        // locked.
        if(quantity==0 || policy.TrackingMode==LotTrackingMode.NOT_USED) return [];
        // Locking the authority row serializes all lot writers for the same store and product for
        // the rest of the transaction.
        var authority=await db.LotAuthorities.FromSqlInterpolated($"""
SELECT * FROM jallavan.lot_authorities WHERE store_id={storeId} AND product_id={productId} FOR UPDATE
""").SingleOrDefaultAsync(ct);
        if(authority is null || authority.State!=LotAuthorityState.ACTIVE || authority.CurrentEpochId is null)
        {
            // The shortfall flag lets a REQUIRED product still leave the till without a baseline;
            // the sale then carries no allocations.
            if(policy.TrackingMode==LotTrackingMode.REQUIRED && !allowPhysicalPosShortfall) throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
            return [];
        }
        var epoch=authority.CurrentEpochId.Value;
        // With FEFO the earliest expiry is taken first, lots without expiry last, ties by creation
        // time then id; without it lots go in creation order. FOR UPDATE OF p locks only the
        // projection rows, not the lot rows.
        var rows=policy.FefoEnabled
            ? await db.LotProjections.FromSqlInterpolated($"""
SELECT p.* FROM jallavan.lot_projections p JOIN jallavan.inventory_lots l ON l.id=p.lot_id AND l.tenant_id=p.tenant_id WHERE p.authority_epoch_id={epoch} AND p.remaining_quantity>0 ORDER BY l.expiry_date NULLS LAST,l.created_at,l.id FOR UPDATE OF p
""").ToListAsync(ct)
            : await db.LotProjections.FromSqlInterpolated($"""
SELECT p.* FROM jallavan.lot_projections p JOIN jallavan.inventory_lots l ON l.id=p.lot_id AND l.tenant_id=p.tenant_id WHERE p.authority_epoch_id={epoch} AND p.remaining_quantity>0 ORDER BY l.created_at,l.id FOR UPDATE OF p
""").ToListAsync(ct);
        var lots=await db.InventoryLots.Where(x=>rows.Select(r=>r.LotId).Contains(x.Id)).ToDictionaryAsync(x=>x.Id,ct);
        var unlotted=await db.UnlottedProjections.FromSqlInterpolated($"SELECT * FROM jallavan.unlotted_projections WHERE authority_epoch_id={epoch} FOR UPDATE").SingleAsync(ct);
        // Projections must add up to the balance plus this quantity, floored at zero, so the
        // balance is expected as it stands after this out movement. Example: balance 7 after
        // selling 3 needs projections totalling 10; balance -8 after selling 5 needs 0.
        if(rows.Sum(x=>x.RemainingQuantity)+unlotted.RemainingQuantity!=Math.Max(balance.Quantity+quantity,0m))
            throw new InvalidOperationException("LOT_RECONCILIATION_REQUIRED");
        // A lot with no expiry date is never treated as expired; blocked lots are skipped whatever
        // their date.
        bool Eligible(InventoryLot lot)=>!lot.Blocked && (lot.ExpiryDate is null || !LotExpiryRules.IsExpired(lot.ExpiryDate.Value,businessDate));
        var eligible=rows.Where(x=>Eligible(lots[x.LotId])).ToArray();
        // Unlotted stock adds to capacity only under ALLOW_AFTER_KNOWN_LOTS; otherwise it is never
        // consumed here.
        var capacity=eligible.Sum(x=>x.RemainingQuantity)+(policy.UnlottedSalePolicy==UnlottedSalePolicy.ALLOW_AFTER_KNOWN_LOTS ? unlotted.RemainingQuantity : 0);
        // In optional mode, or with the shortfall flag, a short capacity is not an error; the
        // missing part is simply left without an allocation.
        if(capacity<quantity && policy.TrackingMode==LotTrackingMode.REQUIRED && !allowPhysicalPosShortfall) throw new InvalidOperationException("INSUFFICIENT_ELIGIBLE_LOT_QUANTITY");
        // Capping at capacity decides how much gets allocated at all. Example: quantity 10,
        // eligible lots 4, unlotted 2 under ALLOW_AFTER_KNOWN_LOTS gives capacity 6, so 4 come
        // from lots, 2 from unlotted and 4 stay unallocated.
        var remaining=Math.Min(quantity,capacity);
        var result=new List<LotAllocation>();
        int ordinal=0;
        // The effect key combines type, source entity, source line (or NONE) and lot, so one
        // source line yields one key per lot.
        var lineKey=sourceLineId?.ToString("N") ?? "NONE";
        foreach(var item in eligible)
        {
            if(remaining<=0) break;
            var take=Math.Min(item.RemainingQuantity,remaining);
            // Apply moves the projection and hands back the ledger sequence and before/after
            // quantities that the effect records.
            var e=item.Apply(InventoryDirection.OUT,take);
            var effect=new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.LOT,item.LotId,e.Sequence,type,InventoryDirection.OUT,take,e.Before,e.After,sourceType,sourceEntityId,sourceLineId,operationId,$"{type}:{sourceEntityId:N}:{lineKey}:LOT:{item.LotId:N}",actor,at,null);
            db.Add(effect); result.Add(new LotAllocation(item.LotId,false,take,e.Before,e.After,lots[item.LotId].ExpiryDate,ordinal++,effect.Id));
            remaining-=take;
        }
        // Unlotted stock is touched only after every eligible lot, and in REQUIRED mode only when
        // the shortfall flag is set.
        if(remaining>0 && (policy.TrackingMode==LotTrackingMode.OPTIONAL || allowPhysicalPosShortfall) && policy.UnlottedSalePolicy==UnlottedSalePolicy.ALLOW_AFTER_KNOWN_LOTS)
        {
            var take=Math.Min(unlotted.RemainingQuantity,remaining);
            if(take>0)
            {
                var e=unlotted.Apply(InventoryDirection.OUT,take);
                var effect=new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.UNLOTTED,null,e.Sequence,type,InventoryDirection.OUT,take,e.Before,e.After,sourceType,sourceEntityId,sourceLineId,operationId,$"{type}:{sourceEntityId:N}:{lineKey}:UNLOTTED",actor,at,null);
                db.Add(effect); result.Add(new LotAllocation(null,true,take,e.Before,e.After,null,ordinal++,effect.Id));
                remaining-=take;
            }
        }
        // Reached in REQUIRED mode without the flag when capacity counted unlotted stock that the
        // branch above was not allowed to consume.
        if(remaining>0 && policy.TrackingMode==LotTrackingMode.REQUIRED && !allowPhysicalPosShortfall) throw new InvalidOperationException("INSUFFICIENT_ELIGIBLE_LOT_QUANTITY");
        return result;
    }

    /// <summary>
    /// Records the lots of a receiving line and, when an active epoch exists, puts its sellable
    /// quantity onto new lot projections; returns true only when lot effects were added.
    /// </summary>
    internal static async Task<bool> ApplyReceivingAsync(FoundationDbContext db,Guid tenantId,Guid storeId,Guid productId,Guid receivingLineId,
        IReadOnlyList<ReceivedLot> receivedLots,decimal sellableQuantity,EffectiveLotPolicy policy,InventoryBalance balance,Guid operationId,string actor,DateTimeOffset at,CancellationToken ct)
    {
        if(policy.TrackingMode==LotTrackingMode.NOT_USED)
        {
            // to_regclass yields null when the lots table does not exist, turned into an empty
            // string here; then nothing lot-related is written at all.
            var table=await db.Database.SqlQueryRaw<string>("SELECT COALESCE(to_regclass('jallavan.inventory_lots')::text,'') AS \"Value\"").SingleAsync(ct);
            if(table.Length==0) return false;
        }
        foreach(var source in receivedLots)
        {
            // Lots are created only for ids not already stored, so receiving the same lot id again
            // adds no second lot row.
            var exists=await db.InventoryLots.AnyAsync(x=>x.Id==source.Id,ct);
            if(!exists) db.Add(new InventoryLot(source.Id,tenantId,storeId,productId,InventoryLotSource.RECEIVING,source.ExpiryDate,source.SupplierLotNumber,source.Id,operationId,actor));
        }
        // In NOT_USED mode the lot rows above are still registered, but no projection or effect
        // follows.
        if(policy.TrackingMode==LotTrackingMode.NOT_USED || sellableQuantity==0) return false;
        var authority=await db.LotAuthorities.FromSqlInterpolated($"""
SELECT * FROM jallavan.lot_authorities WHERE store_id={storeId} AND product_id={productId} FOR UPDATE
""").SingleOrDefaultAsync(ct);
        if(authority is null || authority.State!=LotAuthorityState.ACTIVE || authority.CurrentEpochId is null)
        {
            if(policy.TrackingMode==LotTrackingMode.REQUIRED) throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
            return false;
        }
        // A missing balance is reported only after the authority check has passed.
        if(balance is null) throw new InventoryNotInitializedException(productId);
        var epoch=authority.CurrentEpochId.Value;
        var epochEntity=await db.LotAuthorityEpochs.SingleAsync(x=>x.Id==epoch,ct);
        var remaining=sellableQuantity;
        int ordinal=0;
        // Dated lots come before undated ones (false sorts before true), earliest expiry first,
        // then by id.
        foreach(var source in receivedLots.OrderBy(x=>x.ExpiryDate is null).ThenBy(x=>x.ExpiryDate).ThenBy(x=>x.Id))
        {
            // Sellable quantity fills lots in that order. Example: sellable 8, lots A 5 and B 5
            // gives A 5, B 3; a later lot would get 0 and be skipped, so its expiry is never
            // checked.
            var take=Math.Min(source.ReceivedQuantity,remaining);
            if(take<=0) continue;
            if(policy.RequireExpiryOnReceiving && source.ExpiryDate is null) throw new InvalidOperationException("LOT_EXPIRY_REQUIRED");
            // The local cache is searched first because the lot may have been added in the loop
            // above and not yet saved.
            var lot=db.InventoryLots.Local.FirstOrDefault(x=>x.Id==source.Id)
                ?? await db.InventoryLots.SingleAsync(x=>x.Id==source.Id,ct);
            // Each received lot starts a fresh projection at zero in the current epoch before its
            // quantity is applied.
            var projection=new LotProjection(lot,epochEntity,0);
            db.Add(projection);
            var e=projection.Apply(InventoryDirection.IN,take);
            db.Add(new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.LOT,lot.Id,e.Sequence,LotEffectType.RECEIVING_IN,InventoryDirection.IN,take,e.Before,e.After,LotEffectSourceType.RECEIVING_LINE,receivingLineId,receivingLineId,operationId,$"RECEIVING_IN:{receivingLineId:N}:LOT:{lot.Id:N}",actor,at,$"Order:{ordinal++}"));
            remaining-=take;
        }
        // Sellable quantity beyond what the lots carry goes to unlotted stock only in optional
        // mode without the blocking policy. Example: sellable 10, lots 8 puts 2 into unlotted.
        if(remaining>0)
        {
            if(policy.TrackingMode==LotTrackingMode.REQUIRED || policy.UnlottedSalePolicy==UnlottedSalePolicy.BLOCK_IF_KNOWN_LOTS_INSUFFICIENT) throw new InvalidOperationException("RECEIVING_LOT_QUANTITY_MISMATCH");
            var unlotted=await db.UnlottedProjections.FromSqlInterpolated($"SELECT * FROM jallavan.unlotted_projections WHERE authority_epoch_id={epoch} FOR UPDATE").SingleAsync(ct);
            var e=unlotted.Apply(InventoryDirection.IN,remaining);
            db.Add(new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.UNLOTTED,null,e.Sequence,LotEffectType.RECEIVING_IN,InventoryDirection.IN,remaining,e.Before,e.After,LotEffectSourceType.RECEIVING_LINE,receivingLineId,receivingLineId,operationId,$"RECEIVING_IN:{receivingLineId:N}:UNLOTTED",actor,at,null));
        }
        return true;
    }

    /// <summary>
    /// Puts a returned quantity back onto the same lots or unlotted bucket that the original sale
    /// line was taken from; returns false when lot tracking does not apply.
    /// </summary>
    internal static async Task<bool> RestoreReturnAsync(FoundationDbContext db,Guid tenantId,Guid storeId,Guid productId,Guid originalSaleLineId,Guid returnLineId,
        decimal quantity,EffectiveLotPolicy policy,InventoryBalance balance,Guid operationId,string actor,DateTimeOffset at,DateOnly businessDate,
        LotEffectType type,CancellationToken ct)
    {
        if(quantity==0 || policy.TrackingMode==LotTrackingMode.NOT_USED) return false;
        var authority=await db.LotAuthorities.FromSqlInterpolated($"""
SELECT * FROM jallavan.lot_authorities WHERE store_id={storeId} AND product_id={productId} FOR UPDATE
""").SingleOrDefaultAsync(ct);
        if(authority is null || authority.State!=LotAuthorityState.ACTIVE || authority.CurrentEpochId is null)
        {
            if(policy.TrackingMode==LotTrackingMode.REQUIRED) throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
            return false;
        }
        var epoch=authority.CurrentEpochId.Value;
        // Newest outgoing effects come first, so a return goes back against the most recent
        // allocations of the sale line.
        var originals=await db.LotQuantityEffects.AsNoTracking()
            .Where(x=>x.SourceType==LotEffectSourceType.SALE_LINE && x.SourceEntityId==originalSaleLineId && x.Direction==InventoryDirection.OUT)
            .OrderByDescending(x=>x.CreatedAt).ThenByDescending(x=>x.Id).ToListAsync(ct);
        // What earlier return lines of the sale line already restored, per original effect (the
        // last part of their keys), is no longer returnable from that effect.
        var restored=(await db.LotQuantityEffects.AsNoTracking()
            .Where(x=>x.SourceType==LotEffectSourceType.RETURN_LINE && x.Direction==InventoryDirection.IN && x.Evidence==$"OriginalSaleLine:{originalSaleLineId}")
            .ToListAsync(ct)).ToLookup(x=>x.EffectKey[(x.EffectKey.LastIndexOf(':')+1)..],x=>x.Quantity);
        // Restored amounts are matched by the original effect id in N format, the same form
        // written at the end of the return keys below.
        decimal Returnable(LotQuantityEffect original)=>original.Quantity-restored[original.Id.ToString("N")].Sum();
        // A return above the lot-tracked quantity of the sale still unreturned is refused before
        // any write.
        if(originals.Sum(Returnable)<quantity) throw new InvalidOperationException("RETURN_EXCEEDS_ORIGINAL_LOT_ALLOCATION");
        var remaining=quantity;
        foreach(var original in originals)
        {
            if(remaining<=0) break;
            // Effects already fully returned give 0 and are passed over.
            var take=Math.Min(Returnable(original),remaining);
            if(take<=0) continue;
            // An original effect from an older epoch cannot be restored into the current one, so
            // the whole return fails.
            if(original.AuthorityEpochId!=epoch) throw new InvalidOperationException("RETURN_LOT_AUTHORITY_CHANGED");
            if(original.Target==LotEffectTarget.LOT)
            {
                // The lot must belong to the same store and product; a blocked or expired lot
                // rejects the return instead of sending it elsewhere.
                var lot=await db.InventoryLots.SingleAsync(x=>x.Id==original.LotId && x.StoreId==storeId && x.ProductId==productId,ct);
                if(lot.Blocked || (lot.ExpiryDate is not null && LotExpiryRules.IsExpired(lot.ExpiryDate.Value,businessDate)))
                    throw new InvalidOperationException("RETURN_ORIGINAL_LOT_NOT_SELLABLE");
                var projection=await db.LotProjections.FromSqlInterpolated($"SELECT * FROM jallavan.lot_projections WHERE authority_epoch_id={epoch} AND lot_id={lot.Id} FOR UPDATE").SingleAsync(ct);
                var e=projection.Apply(InventoryDirection.IN,take);
                db.Add(new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.LOT,lot.Id,e.Sequence,type,InventoryDirection.IN,take,e.Before,e.After,LotEffectSourceType.RETURN_LINE,returnLineId,returnLineId,operationId,$"{type}:{returnLineId:N}:ORIGINAL:{original.Id:N}",actor,at,$"OriginalSaleLine:{originalSaleLineId}"));
            }
            else
            {
                // Unlotted originals go back into the epoch's single unlotted projection.
                var u=await db.UnlottedProjections.FromSqlInterpolated($"SELECT * FROM jallavan.unlotted_projections WHERE authority_epoch_id={epoch} FOR UPDATE").SingleAsync(ct);
                var e=u.Apply(InventoryDirection.IN,take);
                db.Add(new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.UNLOTTED,null,e.Sequence,type,InventoryDirection.IN,take,e.Before,e.After,LotEffectSourceType.RETURN_LINE,returnLineId,returnLineId,operationId,$"{type}:{returnLineId:N}:ORIGINAL:{original.Id:N}",actor,at,$"OriginalSaleLine:{originalSaleLineId}"));
            }
            remaining-=take;
        }
        // After the pre-check above this should stay zero; any remainder stops the return rather
        // than leaving it partly restored.
        if(remaining!=0) throw new InvalidOperationException("RETURN_LOT_RESTORATION_INCOMPLETE");
        return true;
    }

    /// <summary>
    /// Applies a manual adjustment whose per-lot split is given by the caller; returns false when
    /// lot tracking does not apply.
    /// </summary>
    internal static async Task<bool> ApplyAdjustmentAsync(FoundationDbContext db,Guid tenantId,Guid storeId,Guid productId,InventoryDirection direction,
        decimal quantity,IReadOnlyList<LotAdjustmentAllocation> allocations,EffectiveLotPolicy policy,InventoryBalance balance,
        Guid operationId,string actor,DateTimeOffset at,CancellationToken ct)
    {
        if(policy.TrackingMode==LotTrackingMode.NOT_USED) return false;
        var authority=await db.LotAuthorities.FromSqlInterpolated($"""
SELECT * FROM jallavan.lot_authorities WHERE store_id={storeId} AND product_id={productId} FOR UPDATE
""").SingleOrDefaultAsync(ct);
        if(authority is null || authority.State!=LotAuthorityState.ACTIVE || authority.CurrentEpochId is null)
        {
            if(policy.TrackingMode==LotTrackingMode.REQUIRED) throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
            return false;
        }
        // The split must add up exactly to the adjusted quantity before any projection is touched.
        if(allocations.Sum(x=>x.Quantity)!=quantity) throw new InvalidOperationException("LOT_ADJUSTMENT_SUM_MISMATCH");
        if(policy.TrackingMode==LotTrackingMode.REQUIRED && allocations.Any(x=>x.Unlotted))
            throw new InvalidOperationException("REQUIRED_LOT_MODE_DISALLOWS_UNLOTTED");
        var epoch=authority.CurrentEpochId.Value;
        var epochEntity=await db.LotAuthorityEpochs.SingleAsync(x=>x.Id==epoch,ct);
        int ordinal=0;
        foreach(var a in allocations)
        {
            // Each part must be positive; direction alone decides whether it adds or removes.
            InventoryQuantity.ValidatePositive(a.Quantity);
            if(a.Unlotted)
            {
                var u=await db.UnlottedProjections.FromSqlInterpolated($"SELECT * FROM jallavan.unlotted_projections WHERE authority_epoch_id={epoch} FOR UPDATE").SingleAsync(ct);
                var ue=u.Apply(direction,a.Quantity);
                // The ordinal in the key keeps several unlotted parts of one operation distinct.
                db.Add(new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.UNLOTTED,null,ue.Sequence,direction==InventoryDirection.IN?LotEffectType.ADJUSTMENT_IN:LotEffectType.ADJUSTMENT_OUT,direction,a.Quantity,ue.Before,ue.After,LotEffectSourceType.MANUAL_ADJUSTMENT,operationId,operationId,operationId,$"ADJUSTMENT:{operationId:N}:UNLOTTED:{ordinal++}",actor,at,null));
                continue;
            }
            InventoryLot lot;
            // A given lot id must match this store and product; without one, only an IN adjustment
            // may create a new observed lot with a version 7 id.
            if(a.LotId is not null)
                lot=await db.InventoryLots.SingleAsync(x=>x.Id==a.LotId && x.StoreId==storeId && x.ProductId==productId,ct);
            else
            {
                if(direction==InventoryDirection.OUT) throw new InvalidOperationException("OUT_REQUIRES_EXISTING_LOT");
                lot=new InventoryLot(Guid.CreateVersion7(),tenantId,storeId,productId,InventoryLotSource.ADJUSTMENT_OBSERVED,a.NewLotExpiry,a.SupplierLotNumber,null,operationId,actor);
                db.Add(lot);
            }
            // An OUT adjustment needs the lot to be in the active epoch already; an IN one creates
            // its projection at zero.
            var projection=await db.LotProjections.FromSqlInterpolated($"SELECT * FROM jallavan.lot_projections WHERE authority_epoch_id={epoch} AND lot_id={lot.Id} FOR UPDATE").SingleOrDefaultAsync(ct);
            if(projection is null)
            {
                if(direction==InventoryDirection.OUT) throw new InvalidOperationException("LOT_NOT_IN_ACTIVE_AUTHORITY");
                projection=new LotProjection(lot,epochEntity,0);
                db.Add(projection);
            }
            var e=projection.Apply(direction,a.Quantity);
            db.Add(new LotQuantityEffect(tenantId,storeId,productId,epoch,LotEffectTarget.LOT,lot.Id,e.Sequence,direction==InventoryDirection.IN?LotEffectType.ADJUSTMENT_IN:LotEffectType.ADJUSTMENT_OUT,direction,a.Quantity,e.Before,e.After,LotEffectSourceType.MANUAL_ADJUSTMENT,operationId,operationId,operationId,$"ADJUSTMENT:{operationId:N}:LOT:{lot.Id:N}:{ordinal++}",actor,at,null));
        }
        return true;
    }

    /// <summary>
    /// Corrects lot projections to the accepted lot counts of a stocktake line; returns true only
    /// when at least one projection changed.
    /// </summary>
    internal static async Task<bool> ApplyStocktakeAsync(FoundationDbContext db,StocktakeLine line,
        StocktakeCountAttempt productAttempt,InventoryBalance balance,EffectiveLotPolicy policy,Guid operationId,string actor,DateTimeOffset at,CancellationToken ct)
    {
        if(policy.TrackingMode==LotTrackingMode.NOT_USED) return false;
        var authority=await db.LotAuthorities.FromSqlInterpolated($"""
SELECT * FROM jallavan.lot_authorities WHERE store_id={line.StoreId} AND product_id={line.ProductId} FOR UPDATE
""").SingleOrDefaultAsync(ct);
        if(authority is null || authority.State!=LotAuthorityState.ACTIVE || authority.CurrentEpochId is null)
        {
            if(policy.TrackingMode==LotTrackingMode.REQUIRED) throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
            return false;
        }
        var epoch=authority.CurrentEpochId.Value;
        // Only accepted counts for this line in the current epoch count, newest first by count
        // time and then id.
        var counts=await db.StocktakeLotCountAttempts
            .Where(x=>x.StocktakeLineId==line.Id && x.Accepted && x.AuthorityEpochId==epoch)
            .OrderByDescending(x=>x.CountedAtUtc).ThenByDescending(x=>x.Id).ToListAsync(ct);
        // Taking the first of each group keeps only the latest count per target and lot.
        var accepted=counts.GroupBy(x=>new{x.Target,x.LotId}).Select(x=>x.First()).ToArray();
        // No lot counts demotes the authority to NEEDS_BASELINE in optional mode, so later writes
        // skip lot tracking until re-baselined.
        if(accepted.Length==0)
        {
            if(policy.TrackingMode==LotTrackingMode.REQUIRED) throw new InvalidOperationException("LOT_COUNTS_REQUIRED");
            authority.Mark(LotAuthorityState.NEEDS_BASELINE);
            return false;
        }
        // Lot counts, unlotted included, must add up to the product's physical count.
        if(accepted.Sum(x=>x.PhysicalQuantity)!=productAttempt.PhysicalQuantity) throw new InvalidOperationException("LOT_STOCKTAKE_TOTAL_MISMATCH");
        var rows=await db.LotProjections.FromSqlInterpolated($"SELECT * FROM jallavan.lot_projections WHERE authority_epoch_id={epoch} ORDER BY lot_id FOR UPDATE").ToListAsync(ct);
        var unlotted=await db.UnlottedProjections.FromSqlInterpolated($"SELECT * FROM jallavan.unlotted_projections WHERE authority_epoch_id={epoch} FOR UPDATE").SingleAsync(ct);
        // REQUIRED mode needs every projection in the epoch counted and allows no positive
        // unlotted count.
        if(policy.TrackingMode==LotTrackingMode.REQUIRED)
        {
            if(accepted.Any(x=>x.Target==LotEffectTarget.UNLOTTED && x.PhysicalQuantity>0)) throw new InvalidOperationException("FULL_LOT_COUNT_REQUIRED");
            // A projection that was never counted would otherwise keep its old quantity unchecked.
            if(rows.Any(x=>!accepted.Any(a=>a.Target==LotEffectTarget.LOT && a.LotId==x.LotId))) throw new InvalidOperationException("FULL_LOT_COUNT_REQUIRED");
        }
        decimal lotDelta=0;
        bool changed=false;
        // Ordering by target and lot id makes the order of corrections and effects repeatable.
        foreach(var count in accepted.OrderBy(x=>x.Target).ThenBy(x=>x.LotId))
        {
            if(count.Target==LotEffectTarget.LOT)
            {
                var row=rows.SingleOrDefault(x=>x.LotId==count.LotId) ?? throw new InvalidOperationException("COUNTED_LOT_NOT_IN_ACTIVE_AUTHORITY");
                // The count carries the ledger sequence, version and expected quantity seen when
                // counting; any movement since then stops the correction for review.
                if(count.LotLedgerSequence!=row.LedgerSequence || count.LotVersion!=row.Version || count.ExpectedQuantity!=row.RemainingQuantity)
                    throw new InvalidOperationException("LOT_CORRECTION_CONFLICT_REVIEW_REQUIRED");
                // Example: expected 10, counted 7 gives delta -3, written as an OUT effect of 3.
                var delta=count.PhysicalQuantity-row.RemainingQuantity;
                lotDelta+=delta;
                if(delta!=0)
                {
                    changed=true;
                    var dir=delta>0?InventoryDirection.IN:InventoryDirection.OUT;
                    var e=row.Apply(dir,Math.Abs(delta));
                    db.Add(new LotQuantityEffect(line.TenantId,line.StoreId,line.ProductId,epoch,LotEffectTarget.LOT,row.LotId,e.Sequence,dir==InventoryDirection.IN?LotEffectType.STOCKTAKE_CORRECTION_IN:LotEffectType.STOCKTAKE_CORRECTION_OUT,dir,Math.Abs(delta),e.Before,e.After,LotEffectSourceType.STOCKTAKE_LINE,line.Id,line.Id,operationId,$"STOCKTAKE:{operationId:N}:LOT:{row.LotId:N}",actor,at,$"CountAttempt:{count.Id}"));
                }
            }
            else
            {
                // The unlotted count is checked against the same snapshot values as lot counts.
                if(count.LotLedgerSequence!=unlotted.LedgerSequence || count.LotVersion!=unlotted.Version || count.ExpectedQuantity!=unlotted.RemainingQuantity)
                    throw new InvalidOperationException("LOT_CORRECTION_CONFLICT_REVIEW_REQUIRED");
                var delta=count.PhysicalQuantity-unlotted.RemainingQuantity;
                lotDelta+=delta;
                if(delta!=0)
                {
                    changed=true;
                    var dir=delta>0?InventoryDirection.IN:InventoryDirection.OUT;
                    var e=unlotted.Apply(dir,Math.Abs(delta));
                    db.Add(new LotQuantityEffect(line.TenantId,line.StoreId,line.ProductId,epoch,LotEffectTarget.UNLOTTED,null,e.Sequence,dir==InventoryDirection.IN?LotEffectType.STOCKTAKE_CORRECTION_IN:LotEffectType.STOCKTAKE_CORRECTION_OUT,dir,Math.Abs(delta),e.Before,e.After,LotEffectSourceType.STOCKTAKE_LINE,line.Id,line.Id,operationId,$"STOCKTAKE:{operationId:N}:UNLOTTED",actor,at,$"CountAttempt:{count.Id}"));
                }
            }
        }
        // Lot deltas must match the product delta. Example: product expected 20, counted 18 is -2;
        // lot deltas -3 and +1 pass. The corrected projections must also equal the balance, so it
        // is expected already corrected.
        var productDelta=productAttempt.PhysicalQuantity-productAttempt.ExpectedQuantity;
        if(lotDelta!=productDelta || rows.Sum(x=>x.RemainingQuantity)+unlotted.RemainingQuantity!=balance.Quantity)
            throw new InvalidOperationException("LOT_STOCKTAKE_PARTITION_MISMATCH");
        return changed;
    }

    /// <summary>
    /// set_config with true scopes the setting to the current transaction, so it lapses at commit
    /// or rollback.
    /// </summary>
    internal static Task AuthorizeWrite(FoundationDbContext db,CancellationToken ct)
        => db.Database.ExecuteSqlRawAsync("SELECT set_config('jallavan.lot_write','effect',true)",ct);
}
