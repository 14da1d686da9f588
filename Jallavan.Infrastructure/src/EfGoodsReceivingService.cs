/*
 * Finalizes receiving drafts and reads finalized receivings, scoped to the tenant of the database
 * context. Finalization works in one transaction. It locks the draft and the store's number
 * sequence, writes the header, the lines, purchase order allocations and lots, and moves inventory
 * for tracked products. It then saves twice so that the sync rows carry the new balance versions.
 * An injected failure hook may throw at named points between these steps, and any throw before the
 * commit rolls back everything written so far.
 */
namespace Jallavan.Infrastructure;

using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

/// <summary>
/// The failure injector and the finalization authorization are optional; when they are null,
/// failure points do nothing and a default authorization is used.
/// </summary>
public sealed class EfGoodsReceivingService(FoundationDbContext db, IClock clock, IReceivingFailureInjector? failures = null,
    IReceivingFinalizationAuthorization? finalizationAuthorization = null)
{
    /// <summary>
    /// Reads one receiving with its lines and lots, each list ordered by id; SingleAsync throws
    /// when the receiving does not exist in the tenant's scope.
    /// </summary>
    public async Task<ReceivingDetail> GetAsync(Guid tenantId, Guid receivingId, CancellationToken ct = default)
    {
        Scope(tenantId);
        var r = await db.GoodsReceivings.AsNoTracking().SingleAsync(x => x.Id == receivingId, ct);
        var l = await db.GoodsReceivingLines.AsNoTracking().Where(x => x.ReceivingId == r.Id).OrderBy(x => x.Id).ToListAsync(ct);
        var o = await db.ReceivedLots.AsNoTracking().Where(x => x.ReceivingId == r.Id).OrderBy(x => x.Id).ToListAsync(ct);
        return new(r, l, o);
    }
    /// <summary>
    /// Scope runs before the task is created, so a tenant mismatch throws at the call itself rather
    /// than when the task is awaited; results are paged newest finalization first.
    /// </summary>
    public Task<IReadOnlyList<GoodsReceiving>> SupplierHistoryAsync(Guid tenantId, Guid supplierId, int skip, int take, CancellationToken ct = default)
    { Scope(tenantId); return Execute(); async Task<IReadOnlyList<GoodsReceiving>> Execute() => await db.GoodsReceivings.AsNoTracking().Where(x => x.SupplierId == supplierId).OrderByDescending(x => x.FinalizedAtUtc).Skip(skip).Take(take).ToListAsync(ct); }
    /// <summary>
    /// Turns a READY draft into the numbered final receiving: header with totals by line class,
    /// one final line per draft line, received lots, a RECEIVING_IN movement and lot effects for
    /// tracked merchandise, purchase order allocations from the draft's proposals, and the FINALIZED
    /// audit row, all in one transaction. A repeated operation id returns the stored receiving as a
    /// replay.
    /// </summary>
    public async Task<FinalizeReceivingResult> FinalizeAsync(FinalizeReceivingCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        ReceivingAuthorization.RequireStaff(c.ActorRole);
        // The replay lookup happens before any lock or transaction, so a repeated operation id
        // costs only reads.
        var prior = await db.GoodsReceivings.AsNoTracking().SingleOrDefaultAsync(x => x.FinalizationOperationId == c.OperationId, ct);
        if (prior is not null)
        {
            // An operation id reused for a different draft is rejected instead of returning
            // another draft's receiving.
            if (prior.SourceDraftId != c.DraftId) throw new UnauthorizedAccessException("Finalization replay context mismatch.");
            // The true flag marks a replay; movement and lot ids are re-read from the stored rows
            // rather than rebuilt.
            return new(prior, true,
                await db.InventoryMovements.AsNoTracking().Where(x => x.SourceTransactionId == prior.Id).Select(x => x.Id).ToListAsync(ct),
                await db.ReceivedLots.AsNoTracking().Where(x => x.ReceivingId == prior.Id).Select(x => x.Id).ToListAsync(ct));
        }
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
        // The row lock makes concurrent finalizations of the same draft wait for each other until
        // the first transaction ends.
        var draft = await db.ReceivingDrafts.FromSqlInterpolated($"SELECT * FROM jallavan.receiving_drafts WHERE id={c.DraftId} FOR UPDATE").SingleAsync(ct);
        await (finalizationAuthorization ?? DefaultReceivingFinalizationAuthorization.Instance).RequireAsync(c.TenantId, draft.StoreId, c.Actor, c.ActorRole, ct);
        // The version and status are checked after the lock, so they reflect the latest committed
        // state.
        if (draft.Version != c.ExpectedVersion) throw new DbUpdateConcurrencyException("Stale Receiving Draft version.");
        if (draft.Status != ReceivingDraftStatus.READY) throw new InvalidOperationException("DRAFT_NOT_READY");
        var supplier = await db.Suppliers.SingleAsync(x => x.Id == draft.SupplierId, ct);
        if (supplier.Status != SupplierStatus.ACTIVE) throw new InvalidOperationException("SUPPLIER_INACTIVE");
        // This order fixes the order of the final lines, and the position-based pairing further
        // down depends on it.
        var lines = await db.ReceivingDraftLines.Where(x => x.DraftId == draft.Id).OrderBy(x => x.SourceLineKey).ThenBy(x => x.Id).ToListAsync(ct);
        var lineIds = lines.Select(x => x.Id).ToArray();
        var draftLots = await db.ReceivingDraftLots.Where(x => lineIds.Contains(x.DraftLineId)).OrderBy(x => x.Id).ToListAsync(ct);
        // One timestamp is shared by every row written in this finalization.
        var at = clock.UtcNow;

        // The store's receiving number is taken under a row lock; the first receiving of a store
        // is number 1.
        var sequence = await db.ReceivingNumberSequences.FromSqlInterpolated($"SELECT * FROM jallavan.receiving_number_sequences WHERE tenant_id={c.TenantId} AND store_id={draft.StoreId} FOR UPDATE").SingleOrDefaultAsync(ct);
        if (sequence is null) { sequence = new ReceivingNumberSequence(c.TenantId, draft.StoreId); db.Add(sequence); }
        var number = sequence.Next();
        await Hit(ReceivingFailurePoint.AFTER_SEQUENCE, ct);

        // A null amount counts as zero, so a line with no total adds nothing.
        decimal Sum(Func<ReceivingDraftLine, bool> which, Func<ReceivingDraftLine, decimal?> value) => lines.Where(which).Sum(x => value(x) ?? 0m);
        // Informational lines are left out of the net, VAT and gross totals; the per-class sums
        // below use the gross total of that class only.
        bool Counted(ReceivingDraftLine x) => x.AcceptedClassification != ReceivingLineClassification.INFORMATIONAL;
        // The reference is "BEV-", the first four hex digits of the store id in upper case, and
        // the number padded to six digits: a store id starting "3fa8" with number 42 gives
        // "BEV-3FA8-000042".
        var receiving = new GoodsReceiving(draft, supplier, $"BEV-{draft.StoreId.ToString("N")[..4].ToUpperInvariant()}-{number:000000}", number,
            JsonSerializer.Serialize(new { SupplierId = supplier.Id, supplier.LegalName, supplier.DisplayName, supplier.TaxIdentifier }),
            c.OperationId, c.Actor, c.ActorRole, at,
            Sum(Counted, x => x.NetTotal), Sum(Counted, x => x.VatTotal), Sum(Counted, x => x.BruttoTotal),
            Sum(x => x.AcceptedClassification == ReceivingLineClassification.DRS_DEPOSIT, x => x.BruttoTotal),
            Sum(x => x.AcceptedClassification == ReceivingLineClassification.DISCOUNT, x => x.BruttoTotal),
            Sum(x => x.AcceptedClassification == ReceivingLineClassification.FREIGHT_SERVICE, x => x.BruttoTotal),
            Sum(x => x.AcceptedClassification == ReceivingLineClassification.OTHER_CHARGE, x => x.BruttoTotal));
        db.Add(receiving);
        await Hit(ReceivingFailurePoint.AFTER_RECEIVING_HEADER, ct);

        var productIds = lines.Where(x => x.ProductId is not null).Select(x => x.ProductId!.Value).Distinct().ToArray();
        var products = await db.Products.AsNoTracking().Where(x => productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        var finalLines = new List<GoodsReceivingLine>();
        foreach (var line in lines)
        {
            // A line whose product id was not loaded makes the dictionary indexer throw, which
            // aborts the finalization.
            var product = line.ProductId is { } pid ? products[pid] : null;
            // The product snapshot is serialized with null fields when the line has no product.
            var final = new GoodsReceivingLine(receiving, line, JsonSerializer.Serialize(new { product?.Id, product?.Name, product?.Amount, product?.Unit }));
            db.Add(final); finalLines.Add(final);
        }
        await Hit(ReceivingFailurePoint.AFTER_RECEIVING_LINES, ct);

        // Allocation uses the same context and transaction, so its writes commit or roll back with
        // the receiving.
        var allocations = await new EfPurchaseOrderService(db, clock).AllocateIntegratedAsync(draft, receiving, finalLines, c.OperationId, c.Actor, c.ActorRole, ct);
        await Hit(ReceivingFailurePoint.AFTER_PO_ALLOCATION, ct);

        // Zip pairs each draft line with the final line created from it; this holds because
        // finalLines was filled in the same loop order.
        var merchandise = lines.Zip(finalLines).Where(x => x.First.AcceptedClassification == ReceivingLineClassification.MERCHANDISE && x.First.ProductId is not null).ToList();
        var lots = new Dictionary<Guid, List<ReceivedLot>>();
        foreach (var (line, final) in merchandise)
        {
            // Each draft lot of the line becomes one received lot linked to the final line and the
            // supplier.
            var own = draftLots.Where(x => x.DraftLineId == line.Id).Select(x => new ReceivedLot(receiving, final, line.ProductId!.Value, supplier.Id, x, at)).ToList();
            db.AddRange(own); lots[final.Id] = own;
        }
        await Hit(ReceivingFailurePoint.AFTER_LOTS, ct);

        // Only merchandise of a product whose inventory is tracked moves stock; the sellable
        // quantity accepted on the line is what enters the balance.
        var movementIds = new List<Guid>(); var lotWrites = false;
        var stocked = merchandise.Select(x => x.First.ProductId!.Value).Distinct().ToArray();
        var modes = await new EfInventoryPolicyResolver(db).ResolveAsync(c.TenantId, draft.StoreId, stocked, ct);
        // Products whose mode is NOT_TRACKED get no balance lock, movement or lot effect.
        var tracked = stocked.Where(x => modes[x].Mode != InventoryTrackingMode.NOT_TRACKED).ToArray();
        var balances = await InventoryCoordinator.LockAsync(db, draft.StoreId, tracked, ct);
        var lotPolicies = await new EfLotPolicyResolver(db).ResolveAsync(c.TenantId, draft.StoreId, tracked, ct);
        foreach (var (line, final) in merchandise.Where(x => tracked.Contains(x.First.ProductId!.Value)))
        {
            var quantity = line.AcceptedSellableQuantity ?? 0m;
            // A null or non-positive accepted quantity produces no movement and no lot effect.
            if (quantity <= 0m) continue;
            var productId = line.ProductId!.Value;
            var movement = InventoryCoordinator.Apply(balances[productId], InventoryMovementType.RECEIVING_IN, InventoryDirection.IN, quantity,
                InventoryOrigin.RECEIVING, InventorySourceType.RECEIVING_LINE, final.Id, receiving.Id, c.OperationId, receiving.Reference,
                c.Actor, at, productId, null);
            db.Add(movement); movementIds.Add(movement.Id);
            // The flag stays true once any product reports lot writes; a line with no received
            // lots passes an empty list.
            lotWrites |= await LotCoordinator.ApplyReceivingAsync(db, c.TenantId, draft.StoreId, productId, final.Id,
                lots.GetValueOrDefault(final.Id) ?? [], quantity, lotPolicies[productId], balances[productId], c.OperationId, c.Actor, at, ct);
        }
        await Hit(ReceivingFailurePoint.AFTER_INVENTORY, ct);
        // This failure point is reached only when some lot write happened.
        if (lotWrites) await Hit(ReceivingFailurePoint.AFTER_LOT_AUTHORITY, ct);

        await Hit(ReceivingFailurePoint.BEFORE_DRAFT_FINALIZED, ct);
        draft.Finalize(receiving.Id);
        db.Add(new ReceivingMutation(receiving, c.OperationId, ReceivingMutationAction.FINALIZED, c.Actor, c.ActorRole, c.Evidence, at));
        // The write authorizations are requested only for the kinds of rows actually written.
        if (movementIds.Count > 0) await InventoryCoordinator.AuthorizeWrite(db, ct);
        if (lotWrites) await LotCoordinator.AuthorizeWrite(db, ct);
        await db.SaveChangesAsync(ct);
        // The balances that received stock, as devices receive them (PRODUCT_INVENTORY), saved after
        // the movements so each carries its balance's new version.
        foreach (var (productId, balance) in balances.Where(x => merchandise.Any(m => m.First.ProductId == x.Key && (m.First.AcceptedSellableQuantity ?? 0m) > 0m)))
            db.Add(new CentralSyncChange(c.TenantId, "PRODUCT_INVENTORY", productId, balance.Version,
                JsonSerializer.Serialize(new { StoreId = draft.StoreId, Quantity = balance.Quantity }), at, c.OperationId, draft.StoreId, businessOccurredAt: at));
        await db.SaveChangesAsync(ct);
        // If anything throws before this commit, disposing the transaction discards all of its
        // writes.
        await tx.CommitAsync(ct);
        // The false flag marks a first finalization rather than a replay.
        return new(receiving, false, movementIds, lots.Values.SelectMany(x => x).Select(x => x.Id).ToList());
    }
    private static Guid Child(Guid a, Guid b)
    {
        // Combines two ids with a byte-wise XOR, so the result does not depend on argument order
        // and an id combined with itself gives the empty Guid.
        var x = a.ToByteArray(); var y = b.ToByteArray(); for (var i = 0; i < 16; i++) x[i] = (byte)(x[i] ^ y[i]); return new(x);
    }
    /// <summary>
    /// With no injector, a failure point is an already completed task.
    /// </summary>
    private Task Hit(ReceivingFailurePoint p, CancellationToken ct) => failures?.HitAsync(p, ct) ?? Task.CompletedTask;
    /// <summary>
    /// Rejects the empty tenant id and any id that differs from the tenant bound to the database
    /// context.
    /// </summary>
    private void Scope(Guid id)
    { if (id == Guid.Empty || db.TenantId != id) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
}
