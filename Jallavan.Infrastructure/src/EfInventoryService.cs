/*
 * Opens, reads and audits a per-store, per-product inventory ledger through an EF Core context.
 * Each public method first checks the caller's tenant against the context's TenantId. OpenAsync
 * writes the balance, its opening tracking epoch, the first ledger movement and a device sync
 * change inside one serializable transaction. A repeated operation id is replayed rather than
 * applied twice. The read methods return the balance, the movement history and the epoch history,
 * while ReconcileAsync replays the active epoch's movements and compares the result with the
 * stored quantity without writing anything.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfInventoryService
{
    private readonly FoundationDbContext db;
    /// <summary>
    /// Optional; when null, Hit completes immediately, so no failure point fires.
    /// </summary>
    private readonly IInventoryFailureInjector? failures;

    public EfInventoryService(FoundationDbContext db, IInventoryFailureInjector? failures = null)
    {
        this.db = db;
        this.failures = failures;
    }

    public async Task<InventoryBalance> OpenAsync(OpenInventoryCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        InventoryQuantity.ValidateNonNegative(c.Quantity);
        // The operation id is the replay key searched for below, so an empty id is rejected before
        // any lookup.
        if (c.OperationId == Guid.Empty)
            throw new ArgumentException();
        // This replay check runs before the transaction. An earlier opening with the same
        // operation id returns its existing balance, but only when store, product, quantity and
        // source reference all match; any difference throws instead.
        var replay = await db.InventoryMovements.AsNoTracking()
            .SingleOrDefaultAsync(x => x.OperationId == c.OperationId && x.Type == InventoryMovementType.OPENING_BALANCE, ct);
        if (replay is not null)
        {
            if (replay.StoreId != c.StoreId || replay.ProductId != c.ProductId
                || replay.Quantity != c.Quantity || replay.SourceReference != c.SourceReference)
                throw new UnauthorizedAccessException("Opening operation context mismatch.");
            return await db.InventoryBalances
                .SingleAsync(x => x.Id == replay.InventoryBalanceId, ct);
        }
        // The duplicate-balance check and all inserts share this serializable transaction.
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // SingleAsync throws when the tenant, store or product row is missing, so nothing has been
        // added at that point.
        var tenant = await db.Tenants.SingleAsync(x => x.Id == c.TenantId, ct);
        var store = await db.Stores.SingleAsync(x => x.Id == c.StoreId, ct);
        var product = await db.Products.SingleAsync(x => x.Id == c.ProductId, ct);
        if (await db.InventoryBalances.SingleOrDefaultAsync(
            x => x.StoreId == c.StoreId && x.ProductId == c.ProductId, ct) is not null)
            throw new InvalidOperationException("INVENTORY_ALREADY_INITIALIZED");

        var balance = new InventoryBalance(tenant, store, product, c.Quantity);
        // The ids of the new balance, epoch and movement are read from the objects before any
        // save. The epoch, the balance's opening epoch link and the movement all refer to each
        // other this way.
        var epoch = new InventoryTrackingEpoch(
            balance, InventoryTrackingEpochKind.OPENING, c.Quantity, c.OperationId,
            c.Actor, c.SourceReference, c.EffectiveAt, null);
        balance.AttachOpeningEpoch(epoch.Id);
        // The baseline movement is the epoch's first ledger entry, with sequence 1 and before
        // quantity 0. Its after quantity equals the opening quantity, which is the shape
        // ReconcileAsync demands of a baseline row.
        var movement = new InventoryMovement(
            balance, InventoryMovementType.OPENING_BALANCE, InventoryDirection.IN, c.Quantity, true,
            c.Origin, InventorySourceType.OPENING, balance.Id, balance.Id, c.OperationId, c.SourceReference,
            c.Actor, c.EffectiveAt, 0m, c.Quantity, product.Id,
            trackingEpochId: epoch.Id, ledgerSequence: 1);
        epoch.LinkBaseline(movement.Id);
        db.AddRange(balance, epoch, movement);
        await InventoryCoordinator.AuthorizeWrite(db, ct);
        await db.SaveChangesAsync(ct);
        // The opening balance as devices receive it (PRODUCT_INVENTORY), in the same transaction.
        db.Add(new CentralSyncChange(c.TenantId, "PRODUCT_INVENTORY", c.ProductId, balance.Version,
            System.Text.Json.JsonSerializer.Serialize(new { StoreId = c.StoreId, Quantity = balance.Quantity }), DateTimeOffset.UtcNow, c.OperationId, c.StoreId, businessOccurredAt: c.EffectiveAt));
        // The sync change is saved after the first SaveChanges, and balance.Version is read from
        // the tracked balance only at that point.
        await db.SaveChangesAsync(ct);
        // If the injected failure throws here, the transaction is disposed without commit, so both
        // saves are rolled back.
        await Hit(InventoryFailurePoint.AFTER_OPENING_EVIDENCE, ct);
        await transaction.CommitAsync(ct);
        return balance;
    }


    public async Task<InventoryBalanceResult> GetBalanceAsync(Guid tenantId, Guid storeId, Guid productId, CancellationToken ct = default)
    {
        Scope(tenantId);
        var x = await db.InventoryBalances.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == storeId && x.ProductId == productId, ct);
        // A missing balance row yields (false, null, null) rather than an exception.
        return x is null ? new(false, null, null) : new(true, x.Quantity, x.Version);
    }

    /// <summary>
    /// Each entry's signed delta is negative for OUT and positive for IN. Any other direction gives
    /// 0. CreatedAt ties are broken by Id for a stable order.
    /// </summary>
    public async Task<IReadOnlyList<InventoryHistoryEntry>> GetHistoryAsync(Guid tenantId, Guid storeId, Guid productId, CancellationToken ct = default)
    {
        Scope(tenantId);
        return await db.InventoryMovements.AsNoTracking()
            .Where(x => x.StoreId == storeId && x.ProductId == productId)
            .OrderBy(x => x.CreatedAt).ThenBy(x => x.Id)
            .Select(x => new InventoryHistoryEntry(
                x.Id, x.Type, x.Direction, x.Quantity,
                x.Direction == InventoryDirection.OUT ? -x.Quantity : x.Direction == InventoryDirection.IN ? x.Quantity : 0m,
                x.BeforeQuantity, x.AfterQuantity, x.SourceReference, x.OccurredAt,
                x.TrackingEpochId, x.LedgerSequence))
            .ToListAsync(ct);
    }


    public async Task<IReadOnlyList<InventoryEpochHistory>> GetEpochHistoryAsync(Guid tenantId, Guid storeId, Guid productId, CancellationToken ct = default)
    {
        Scope(tenantId);
        return await db.InventoryTrackingEpochs.AsNoTracking()
            .Where(x => x.StoreId == storeId && x.ProductId == productId)
            .OrderBy(x => x.EffectiveAt).ThenBy(x => x.Id)
            .Select(x => new InventoryEpochHistory(x.Id, x.Kind, x.Status, x.BaselineQuantity,
                x.PriorEpochId, x.BaselineMovementId, x.EffectiveAt, x.ClosedAt,
                db.InventoryMovements.Count(m => m.TrackingEpochId == x.Id)))
            .ToListAsync(ct);
    }



    /// <summary>
    /// Replays the current epoch in ledger order. For example, opening 10 at sequence 1, OUT 3
    /// (10→7) at sequence 2 and IN 5 (7→12) at sequence 3 evaluate to 12. That result is compared
    /// with the stored quantity.
    /// </summary>
    public async Task<InventoryReconciliationResult> ReconcileAsync(Guid tenantId, Guid storeId, Guid productId, CancellationToken ct = default)
    {
        Scope(tenantId);
        var balance = await db.InventoryBalances.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == storeId && x.ProductId == productId, ct);
        if (balance is null || balance.CurrentTrackingEpochId is null)
            return new(InventoryReconciliationStatus.NOT_INITIALIZED, null, balance?.Quantity, null, 0, "No active tracking epoch exists.");
        var epochId = balance.CurrentTrackingEpochId.Value;
        var rows = await db.InventoryMovements.AsNoTracking()
            .Where(x => x.StoreId == storeId && x.ProductId == productId && x.TrackingEpochId == epochId)
            .OrderBy(x => x.LedgerSequence).ToListAsync(ct);
        decimal evaluated = 0m;
        bool baseline = false;
        long previous = 0;
        foreach (var row in rows)
        {
            // Sequences must run 1, 2, 3 with no gap or repeat, so the first row must be 1.
            if (row.LedgerSequence != previous + 1)
                return Invalid(balance, rows.Count, $"Ledger sequence discontinuity at {row.Id}.");
            previous = row.LedgerSequence;
            if (row.Type is InventoryMovementType.OPENING_BALANCE or InventoryMovementType.REBASELINE)
            {
                // Exactly one baseline row is allowed, and its after quantity must equal its own
                // quantity.
                if (baseline || row.AfterQuantity != row.Quantity) return Invalid(balance, rows.Count, "Invalid or repeated epoch baseline.");
                baseline = true;
                evaluated = row.AfterQuantity;
                continue;
            }
            // Every other row must follow the baseline and start from the running total.
            if (!baseline || row.BeforeQuantity != evaluated)
                return Invalid(balance, rows.Count, $"Ledger discontinuity at {row.Id}.");
            // A movement that does not affect sellable stock must leave the after quantity equal
            // to the running total.
            var calculated = row.AffectsSellable
                ? row.Direction == InventoryDirection.IN ? evaluated + row.Quantity : evaluated - row.Quantity
                : evaluated;
            if (calculated != row.AfterQuantity)
                return Invalid(balance, rows.Count, $"Invalid movement arithmetic at {row.Id}.");
            evaluated = calculated;
        }
        // An epoch with no rows also lands here, since baseline stays false.
        if (!baseline) return Invalid(balance, rows.Count, "Active epoch has no baseline Movement.");
        // The last replayed sequence must equal the balance's own ledger sequence. For example, a
        // balance at 4 with rows only up to 3 is invalid.
        if (previous != balance.LedgerSequence) return Invalid(balance, rows.Count, "Balance ledger sequence differs from active epoch.");
        // A nonzero divergence is only reported, e.g. stored 12 against replayed 10 gives 2 and
        // MISMATCH; nothing is written back.
        var divergence = balance.Quantity - evaluated;
        return new(divergence == 0m ? InventoryReconciliationStatus.MATCH : InventoryReconciliationStatus.MISMATCH,
            evaluated, balance.Quantity, divergence, rows.Count,
            divergence == 0m ? null : "Diagnostic only; no repair performed.");
    }

    /// <summary>
    /// Reports the stored quantity and row count, with no evaluated quantity or divergence.
    /// </summary>
    private static InventoryReconciliationResult Invalid(InventoryBalance b, int count, string evidence)
        => new(InventoryReconciliationStatus.INVALID_HISTORY, null, b.Quantity, null, count, evidence);

    private Task Hit(InventoryFailurePoint p, CancellationToken ct)
        => failures?.HitAsync(p, ct) ?? Task.CompletedTask;

    private void Scope(Guid tenant)
    {
        // An empty tenant id never matches, even if the context's TenantId is also empty.
        if (tenant == Guid.Empty || db.TenantId != tenant) throw new UnauthorizedAccessException("Tenant scope mismatch.");
    }
}
