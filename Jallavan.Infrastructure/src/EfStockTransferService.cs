/*
 * Runs the life of a stock transfer between two stores of one tenant: a draft is created, grown by
 * barcode scans, submitted, dispatched out of the source store's stock, received into the
 * destination store's stock (possibly over several receipts), or cancelled, and read back as
 * views. The write methods share one sequence: tenant scope check, a fingerprint of the request,
 * an idempotency lookup by operation id, a Serializable transaction, a FOR UPDATE lock on the
 * transfer row (create has none yet), authorization, feature gate, version check, the domain
 * change, an audit mutation row, save, commit, and a fresh projection. Dispatch and receive also
 * lock inventory balances and lot rows and must call the coordinators' AuthorizeWrite before
 * SaveChanges. All methods share the one DbContext, and every view comes from Project after the
 * work is done.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// The three optional collaborators change behaviour when null: authorization falls back to a
/// default instance, a missing feature service skips the feature gate, and a missing failure
/// injector makes every failure point a no-op.
/// </summary>
public sealed class EfStockTransferService(FoundationDbContext db,
    IClock clock, IStockTransferAuthorization? authorization = null,
    IEffectiveFeatureService? features = null,
    IStockTransferFailureInjector? failures = null) : IStockTransferOperations
{
    private IStockTransferAuthorization Auth => authorization ??
        DefaultStockTransferAuthorization.Instance;

    /// <summary>
    /// Builds a draft with its lines, each line holding a JSON snapshot of the product taken now,
    /// and gives it a per-source-store sequence number and a reference string. A retry with the
    /// same operation id returns the existing transfer instead of creating another.
    /// </summary>
    public async Task<StockTransferView> CreateAsync(CreateStockTransferCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        // Stores repeats this check later; doing it here rejects the request before any database
        // work or replay lookup.
        if (c.SourceStoreId == c.DestinationStoreId)
            throw new ArgumentException("TRANSFER_STORES_MUST_DIFFER");
        // Duplicate product ids are rejected here because products are later looked up by id.
        // Because of this check, products.Count can only match ids.Length when every requested
        // product exists and is active. A draft may start with no lines (the workspace scans them
        // in); submitting one without lines is refused.
        if (c.Lines.GroupBy(x => x.ProductId).Any(x => x.Count() > 1))
            throw new ArgumentException("LINES_REQUIRED_AND_UNIQUE");
        // Lines are sorted by product id before hashing, so the same lines sent in a different
        // order give the same fingerprint. Tenant, actor and operation id are not part of it, so
        // only the transfer content is compared on replay.
        string fp = Hash(new { c.SourceStoreId, c.DestinationStoreId, c.Note, Lines = c.Lines.OrderBy(x => x.ProductId) });
        // A CREATED mutation with this operation id means the work was already done; a differing
        // fingerprint throws, otherwise the current state of that earlier transfer is returned,
        // which may have moved on since.
        if (await Mutation(c.OperationId, StockTransferMutationAction.CREATED, ct) is { } m)
        { Match(m, fp); return await Project(m.TransferId, ct); }
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        // Create permission is checked against the source store only.
        await Auth.RequireAsync(c.TenantId, c.SourceStoreId, "TRANSFER_CREATE", c.Actor, ct);
        await Feature(c.TenantId, ct);
        await Stores(c.TenantId, c.SourceStoreId, c.DestinationStoreId, ct);
        var ids = c.Lines.Select(x => x.ProductId).Distinct().ToArray();
        var products = await db.Products.AsNoTracking()
            .Where(x => ids.Contains(x.Id) && x.Status == ProductStatus.ACTIVE)
            .ToDictionaryAsync(x => x.Id, ct);
        // With no lines, ids is empty and products is empty, so the check passes and an empty
        // draft is created.
        if (products.Count != ids.Length)
            throw new UnauthorizedAccessException("TRANSFER_PRODUCT_NOT_AVAILABLE");
        // The next number comes from the source store's counter row, locked FOR UPDATE; the first
        // transfer from a store gets 1, and the Serializable transaction guards the case where no
        // row exists yet.
        var sequence = await db.StockTransferNumberSequences
            .FromSqlInterpolated($"SELECT * FROM jallavan.stock_transfer_number_sequences WHERE tenant_id={c.TenantId} AND source_store_id={c.SourceStoreId} FOR UPDATE")
            .SingleOrDefaultAsync(ct);
        if (sequence is null) { sequence = new StockTransferNumberSequence(c.TenantId, c.SourceStoreId); db.Add(sequence); }
        var seq = sequence.Next();
        // The sequence row is saved before the transfer is built. This keeps the reserved number
        // visible to concurrent creators for the same store while the transaction is still open.
        await db.SaveChangesAsync(ct);
        // The reference is "MZ-", the first four hex digits of each store id in "N" form, then the
        // sequence padded to at least six digits; sequence 42 gives a suffix "-000042", and
        // sequences above 999999 simply print more digits.
        var t = new StockTransfer(c.TenantId, c.SourceStoreId, c.DestinationStoreId,
            $"MZ-{c.SourceStoreId.ToString("N")[..4]}-{c.DestinationStoreId.ToString("N")[..4]}-{seq:000000}", seq, c.Actor.Reference, c.OperationId, clock.UtcNow, c.Note);
        db.Add(t);
        foreach (var l in c.Lines)
        {
            var p = products[l.ProductId];
            // The snapshot freezes id, name, amount, unit and DrsState at creation; later product
            // edits do not change it.
            db.Add(new StockTransferLine(t, p.Id, l.Quantity,
                System.Text.Json.JsonSerializer.Serialize(new { p.Id, p.Name, p.Amount, p.Unit, p.DrsState })));
        }
        // The audit row carries the fingerprint that later replays are matched against, and its
        // detail records the line count, for example "Lines:3".
        db.Add(new StockTransferMutation(t, c.OperationId, StockTransferMutationAction.CREATED,
            c.Actor.Reference, fp, $"Lines:{c.Lines.Count}", clock.UtcNow));
        await db.SaveChangesAsync(ct);
        // Project runs after commit so the view reads the saved state.
        await tx.CommitAsync(ct);
        return await Project(t.Id, ct);
    }

    /// <summary>
    /// Adds one scanned barcode to a draft: the barcode's multiplier becomes the quantity of a new
    /// line for its product, or is added to the existing line for that product.
    /// </summary>
    public async Task<StockTransferView> ScanAsync(ScanStockTransferBarcodeCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        // The value returned by Guard.Text is what gets fingerprinted and looked up, so a replay
        // is compared on that value.
        string barcode = Guard.Text(c.Barcode, 256);
        // ExpectedVersion is part of the fingerprint, so a retry under the same operation id must
        // send the same expected version or it is refused as a mismatch.
        string fp = Hash(new { c.TransferId, c.ExpectedVersion, barcode });
        if (await Mutation(c.OperationId, StockTransferMutationAction.LINE_ADDED, ct) is { } m)
        { Match(m, fp); return await Project(c.TransferId, ct); }
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The transfer is locked before authorization because the source store used for the
        // permission check is only known once the row is loaded.
        var transfer = await Lock(c.TransferId, ct);
        await Auth.RequireAsync(c.TenantId, transfer.SourceStoreId, "TRANSFER_CREATE", c.Actor, ct);
        await Feature(c.TenantId, ct);
        Version(transfer, c.ExpectedVersion);
        if (transfer.Status != StockTransferStatus.DRAFT)
            throw new InvalidOperationException("TRANSFER_DRAFT_REQUIRED");
        // Only active barcodes match; SingleOrDefaultAsync also throws if more than one active
        // barcode has this value.
        var code = await db.Barcodes.AsNoTracking()
            .SingleOrDefaultAsync(x => x.Value == barcode &&
                x.Status == RecordStatus.ACTIVE, ct) ??
            throw new InvalidOperationException("UNKNOWN_BARCODE");
        // SingleAsync throws when the barcode's product is not active, so a scan of an inactive
        // product fails without changes.
        var product = await db.Products.AsNoTracking().SingleAsync(x =>
            x.Id == code.ProductId && x.Status == ProductStatus.ACTIVE, ct);
        var line = await db.StockTransferLines.SingleOrDefaultAsync(x =>
            x.TransferId == transfer.Id && x.ProductId == product.Id, ct);
        string snapshot = System.Text.Json.JsonSerializer.Serialize(new
        {
            product.Id,
            product.Name,
            product.Amount,
            product.Unit,
            product.DrsState,
            code.Value,
            code.Type,
            code.Multiplier
        });
        // Merging by product keeps one line per product. For example, a barcode with multiplier 6
        // scanned twice gives a requested quantity of 12; the line keeps the snapshot from its
        // first scan.
        if (line is null) db.Add(new StockTransferLine(
            transfer, product.Id, code.Multiplier, snapshot));
        else line.Change(line.RequestedQuantity + code.Multiplier, line.ProductSnapshot);
        transfer.DraftChanged();
        // The detail records the barcode value, type and multiplier that were applied.
        db.Add(new StockTransferMutation(transfer, c.OperationId,
            StockTransferMutationAction.LINE_ADDED, c.Actor.Reference, fp,
            $"Barcode:{code.Value}; Type:{code.Type}; Multiplier:{code.Multiplier}",
            clock.UtcNow));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await Project(transfer.Id, ct);
    }

    /// <summary>
    /// Moves a transfer to submitted after checking that it has at least one line; any status rule
    /// beyond that is left to transfer.Submit.
    /// </summary>
    public async Task<StockTransferView> SubmitAsync(SubmitStockTransferCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        string fp = Hash(new { c.TransferId, c.ExpectedVersion });
        if (await Mutation(c.OperationId, StockTransferMutationAction.SUBMITTED, ct) is { } m)
        { Match(m, fp); return await Project(c.TransferId, ct); }
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var transfer = await Lock(c.TransferId, ct);
        await Auth.RequireAsync(c.TenantId, transfer.SourceStoreId, "TRANSFER_SUBMIT", c.Actor, ct);
        await Feature(c.TenantId, ct);
        Version(transfer, c.ExpectedVersion);
        // A draft created without lines and never scanned is refused here.
        if (!await db.StockTransferLines.AnyAsync(x => x.TransferId == transfer.Id, ct))
            throw new InvalidOperationException("TRANSFER_LINES_REQUIRED");
        transfer.Submit(c.Actor.Reference, c.OperationId, clock.UtcNow);
        db.Add(new StockTransferMutation(transfer, c.OperationId,
            StockTransferMutationAction.SUBMITTED, c.Actor.Reference, fp, null, clock.UtcNow));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await Project(transfer.Id, ct);
    }

    /// <summary>
    /// Takes stock out of the source store for every line at its full requested quantity,
    /// optionally drawing named lots, and marks the transfer dispatched, all in one transaction.
    /// </summary>
    public async Task<StockTransferView> DispatchAsync(DispatchStockTransferCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        // Lots are sorted by line id then lot id before hashing. A null Lots list hashes as JSON
        // null and an empty list as [], so a retry must repeat the same shape to match.
        string fp = Hash(new { c.TransferId, c.ExpectedVersion,
            Lots = c.Lots?.OrderBy(x => x.TransferLineId).ThenBy(x => x.SourceLotId)
        });
        // Replay for dispatch is keyed on the dispatch record's operation id rather than on the
        // mutation table.
        var replay = await db.StockTransferDispatches.AsNoTracking()
            .SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (replay is not null)
        {
            if (replay.ContextFingerprint != fp) throw new UnauthorizedAccessException(
                "TRANSFER_DISPATCH_REPLAY_MISMATCH");
            return await Project(c.TransferId, ct);
        }
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var transfer = await Lock(c.TransferId, ct);
        await Auth.RequireAsync(c.TenantId, transfer.SourceStoreId, "TRANSFER_DISPATCH", c.Actor, ct);
        await Feature(c.TenantId, ct);
        Version(transfer, c.ExpectedVersion);
        // Only a submitted transfer can be dispatched.
        if (transfer.Status != StockTransferStatus.SUBMITTED)
            throw new InvalidOperationException("TRANSFER_REQUIRES_SUBMITTED");
        // Sorting by product id then line id gives a fixed order for the balance locks and the
        // movements that follow.
        var lines = await db.StockTransferLines.Where(x => x.TransferId == transfer.Id)
            .OrderBy(x => x.ProductId).ThenBy(x => x.Id).ToListAsync(ct);
        var ids = lines.Select(x => x.ProductId).ToArray();
        var modes = await new EfInventoryPolicyResolver(db).ResolveAsync(
            c.TenantId, transfer.SourceStoreId, ids, ct);
        // Any untracked product in the source store stops the whole dispatch.
        if (ids.Any(x => modes[x].Mode == InventoryTrackingMode.NOT_TRACKED))
            throw new InvalidOperationException("TRANSFER_REQUIRES_TRACKED_INVENTORY");
        var balances = await InventoryCoordinator.LockAsync(
            db, transfer.SourceStoreId, ids, ct);
        // All lines are checked before anything changes, so one short line aborts the dispatch; a
        // balance of 5 against a request of 8 throws with that product, 8 and 5.
        foreach (var line in lines)
            if (balances[line.ProductId].Quantity < line.RequestedQuantity)
                throw new InsufficientInventoryException(
                    line.ProductId, line.RequestedQuantity, balances[line.ProductId].Quantity);
        var lotPolicies = await new EfLotPolicyResolver(db).ResolveAsync(
            c.TenantId, transfer.SourceStoreId, ids, ct);
        var dispatch = new StockTransferDispatch(transfer, c.OperationId, c.Actor.Reference,
            clock.UtcNow, fp);
        db.Add(dispatch);
        int index = 0; bool lotWrite = false;
        foreach (var line in lines)
        {
            // line.Dispatch runs before Apply because the movement quantity is read from
            // line.DispatchedQuantity.
            line.Dispatch();
            var movement = InventoryCoordinator.Apply(balances[line.ProductId],
                InventoryMovementType.TRANSFER_OUT, InventoryDirection.OUT, line.DispatchedQuantity,
                InventoryOrigin.TRANSFER, InventorySourceType.TRANSFER, line.Id, transfer.Id,
                c.OperationId, transfer.Reference, c.Actor.Reference, clock.UtcNow,
                line.ProductId, null, $"DestinationStore:{transfer.DestinationStoreId}");
            db.Add(movement);
            db.Add(new StockTransferDispatchLine(dispatch, line, movement.Id));
            // lotWrite records whether any line wrote lot rows, which decides whether lot write
            // authorization is needed below.
            lotWrite |= await DispatchLots(transfer, dispatch, line, c.Lots ?? [],
                lotPolicies[line.ProductId], c.OperationId, c.Actor.Reference, ct);
            // The failure point fires only once, after the first line's movement has been added
            // but before anything is saved.
            if (index++ == 0) await Hit(
                StockTransferFailurePoint.AFTER_FIRST_MOVEMENT, ct);
        }
        transfer.Dispatch(c.Actor.Reference, c.OperationId, clock.UtcNow);
        db.Add(new StockTransferMutation(transfer, c.OperationId,
            StockTransferMutationAction.DISPATCHED, c.Actor.Reference, fp, null, clock.UtcNow));
        // Both authorizations are taken inside the transaction just before SaveChanges; the lot
        // one only when lots were written.
        await InventoryCoordinator.AuthorizeWrite(db, ct);
        if (lotWrite) await LotCoordinator.AuthorizeWrite(db, ct);
        await db.SaveChangesAsync(ct);
        // This point sits after SaveChanges and before commit; a failure here leaves the
        // transaction uncommitted, and disposing it rolls everything back.
        await Hit(StockTransferFailurePoint.BEFORE_COMMIT, ct);
        await tx.CommitAsync(ct);
        return await Project(transfer.Id, ct);
    }

    /// <summary>
    /// Books a receipt at the destination store for some or all remaining quantities, optionally
    /// with lots, and marks the transfer received in full or in part.
    /// </summary>
    public async Task<StockTransferView> ReceiveAsync(ReceiveStockTransferCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        // An empty receipt or two entries for the same transfer line are refused before any
        // database work.
        if (c.Lines.Count == 0 || c.Lines.GroupBy(x => x.TransferLineId).Any(x => x.Count() > 1))
            throw new ArgumentException("RECEIPT_LINES_REQUIRED_AND_UNIQUE");
        // This fingerprint holds the transfer id, the lines sorted by line id and the note; the
        // expected version is not part of it.
        string fp = Hash(new { c.TransferId,
            Lines = c.Lines.OrderBy(x => x.TransferLineId), c.Note });
        var existing = await db.StockTransferReceipts.AsNoTracking()
            .SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (existing is not null)
        {
            if (existing.ContextFingerprint != fp) throw new UnauthorizedAccessException(
                "TRANSFER_RECEIPT_REPLAY_MISMATCH");
            return await Project(c.TransferId, ct);
        }
        await using var tx = await db.Database.BeginTransactionAsync(
            System.Data.IsolationLevel.Serializable, ct);
        var transfer = await Lock(c.TransferId, ct);
        // Receiving is authorized against the destination store, unlike the other writes.
        await Auth.RequireAsync(c.TenantId, transfer.DestinationStoreId, "TRANSFER_RECEIVE", c.Actor, ct);
        await Feature(c.TenantId, ct);
        Version(transfer, c.ExpectedVersion);
        if (transfer.Status is not (StockTransferStatus.DISPATCHED or StockTransferStatus.PARTIALLY_RECEIVED))
            throw new InvalidOperationException("TRANSFER_NOT_RECEIVABLE");
        var lines = await db.StockTransferLines.Where(x => x.TransferId == transfer.Id)
            .OrderBy(x => x.ProductId).ThenBy(x => x.Id).ToListAsync(ct);
        // The join keeps only inputs whose line belongs to this transfer; because input line ids
        // are unique, a shorter result means some id was foreign or unknown.
        var rows = c.Lines.Join(lines, x => x.TransferLineId, x => x.Id, (i, l) => (i, l)).ToArray();
        if (rows.Length != c.Lines.Count) throw new UnauthorizedAccessException(
            "TRANSFER_LINE_SCOPE_MISMATCH");
        // Every quantity is validated before any change: with 4 remaining, receiving 5 throws, and
        // receiving 4 is allowed.
        foreach (var (input, line) in rows)
        {
            InventoryQuantity.ValidatePositive(input.Quantity);
            if (input.Quantity > line.RemainingQuantity)
                throw new InvalidOperationException("TRANSFER_OVER_RECEIVE");
        }
        var ids = rows.Select(x => x.l.ProductId).Distinct().ToArray();
        var modes = await new EfInventoryPolicyResolver(db).ResolveAsync(
            c.TenantId, transfer.DestinationStoreId, ids, ct);
        // Tracking is resolved for the destination store, so the same product must also be tracked
        // there.
        if (ids.Any(x => modes[x].Mode == InventoryTrackingMode.NOT_TRACKED))
            throw new InvalidOperationException("TRANSFER_REQUIRES_TRACKED_INVENTORY");
        var balances = await InventoryCoordinator.LockAsync(
            db, transfer.DestinationStoreId, ids, ct);
        var lotPolicies = await new EfLotPolicyResolver(db).ResolveAsync(
            c.TenantId, transfer.DestinationStoreId, ids, ct);
        var receipt = new StockTransferReceipt(transfer, c.OperationId, c.Actor.Reference,
            clock.UtcNow, fp, c.Note);
        db.Add(receipt);
        int index = 0; bool lotWrite = false;
        // Rows are processed in the same product-then-line order as the balance locks.
        foreach (var (input, line) in rows.OrderBy(x => x.l.ProductId).ThenBy(x => x.l.Id))
        {
            line.Receive(input.Quantity);
            // The movement's source id is the receipt id, with the source type marking it as a
            // receipt line movement.
            var movement = InventoryCoordinator.Apply(balances[line.ProductId],
                InventoryMovementType.TRANSFER_IN, InventoryDirection.IN, input.Quantity,
                InventoryOrigin.TRANSFER, InventorySourceType.TRANSFER_RECEIPT_LINE, receipt.Id,
                transfer.Id, c.OperationId, transfer.Reference, c.Actor.Reference,
                clock.UtcNow, line.ProductId, null,
                $"SourceStore:{transfer.SourceStoreId}; Receipt:{receipt.Id}");
            db.Add(movement);
            db.Add(new StockTransferReceiptLine(
                receipt, line, input.Quantity, movement.Id));
            lotWrite |= await ReceiveLots(transfer, receipt, line, input.Quantity,
                input.Lots ?? [], lotPolicies[line.ProductId],
                c.OperationId, c.Actor.Reference, ct);
            if (index++ == 0) await Hit(
                StockTransferFailurePoint.AFTER_FIRST_MOVEMENT, ct);
        }
        // Completion is judged over all lines of the transfer, not just the ones in this receipt;
        // with two lines where only one is received in full, the result is PARTIAL.
        bool complete = lines.All(x => x.RemainingQuantity == 0);
        transfer.ApplyReceipt(complete, clock.UtcNow);
        db.Add(new StockTransferMutation(transfer, c.OperationId,
            StockTransferMutationAction.RECEIVED, c.Actor.Reference, fp,
            complete ? "COMPLETED" : "PARTIAL", clock.UtcNow));
        await InventoryCoordinator.AuthorizeWrite(db, ct);
        if (lotWrite) await LotCoordinator.AuthorizeWrite(db, ct);
        await db.SaveChangesAsync(ct);
        // As in dispatch, the failure point sits between save and commit, so a failure there
        // leaves nothing committed.
        await Hit(StockTransferFailurePoint.BEFORE_COMMIT, ct);
        await tx.CommitAsync(ct);
        return await Project(transfer.Id, ct);
    }

    /// <summary>
    /// Cancels a transfer; which statuses may be cancelled is decided by t.Cancel, and permission
    /// is checked against the source store.
    /// </summary>
    public async Task<StockTransferView> CancelAsync(CancelStockTransferCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        string fp = Hash(new { c.TransferId, c.ExpectedVersion });
        if (await Mutation(c.OperationId, StockTransferMutationAction.CANCELLED, ct) is { } m)
        { Match(m, fp); return await Project(c.TransferId, ct); }
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        var t = await Lock(c.TransferId, ct);
        await Auth.RequireAsync(c.TenantId, t.SourceStoreId, "TRANSFER_CANCEL", c.Actor, ct);
        await Feature(c.TenantId, ct);
        Version(t, c.ExpectedVersion);
        t.Cancel(c.Actor.Reference, c.OperationId, clock.UtcNow);
        db.Add(new StockTransferMutation(t, c.OperationId, StockTransferMutationAction.CANCELLED,
            c.Actor.Reference, fp, null, clock.UtcNow));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return await Project(t.Id, ct);
    }

    /// <summary>
    /// Reads one transfer without locking; the permission is checked against its source store.
    /// </summary>
    public async Task<StockTransferView> GetAsync(Guid tenantId, Guid transferId,
        StockTransferActor actor, CancellationToken ct = default)
    {
        Scope(tenantId);
        var t = await db.StockTransfers.AsNoTracking().SingleAsync(x => x.Id == transferId, ct);
        await Auth.RequireAsync(tenantId, t.SourceStoreId, "TRANSFER_HISTORY", actor, ct);
        await Feature(tenantId, ct);
        return await Project(transferId, ct);
    }

    /// <summary>
    /// Lists up to take transfers in which the store is either source or destination, newest first
    /// by creation time.
    /// </summary>
    public async Task<IReadOnlyList<StockTransferView>> HistoryAsync(Guid tenantId,
        Guid storeId, StockTransferActor actor, int take = 100,
        CancellationToken ct = default)
    {
        Scope(tenantId);
        await Auth.RequireAsync(tenantId, storeId, "TRANSFER_HISTORY", actor, ct);
        await Feature(tenantId, ct);
        // The range check runs after authorization and the feature gate, so an unauthorized caller
        // is refused before take is looked at.
        if (take is < 1 or > 200) throw new ArgumentOutOfRangeException(nameof(take));
        var ids = await db.StockTransfers.AsNoTracking()
            .Where(x => x.SourceStoreId == storeId || x.DestinationStoreId == storeId)
            .OrderByDescending(x => x.CreatedAtUtc).Take(take).Select(x => x.Id)
            .ToListAsync(ct);
        var result = new List<StockTransferView>();
        // Each view is built by its own Project call, so one history call runs several queries per
        // transfer returned.
        foreach (var id in ids) result.Add(await Project(id, ct));
        return result;
    }

    /// <summary>
    /// Builds a view from the saved rows: store names, lines ordered by id with product name and
    /// size, and for each product the earliest-created active UNIT barcode, or null when it has
    /// none.
    /// </summary>
    private async Task<StockTransferView> Project(Guid id, CancellationToken ct)
    {
        var transfer = await db.StockTransfers.AsNoTracking().SingleAsync(x => x.Id == id, ct);
        var storeNames = await db.Stores.AsNoTracking()
            .Where(x => x.Id == transfer.SourceStoreId || x.Id == transfer.DestinationStoreId)
            .ToDictionaryAsync(x => x.Id, x => x.Name, ct);
        var lines = await db.StockTransferLines.AsNoTracking().Where(x => x.TransferId == id)
            .OrderBy(x => x.Id).ToListAsync(ct);
        var productIds = lines.Select(x => x.ProductId).Distinct().ToArray();
        var products = await db.Products.AsNoTracking()
            .Where(x => productIds.Contains(x.Id))
            .ToDictionaryAsync(x => x.Id, ct);
        var barcodes = await db.Barcodes.AsNoTracking()
            .Where(x => productIds.Contains(x.ProductId) &&
                x.Status == RecordStatus.ACTIVE &&
                x.Type == BarcodeType.UNIT)
            .GroupBy(x => x.ProductId)
            .Select(g => new
            {
                ProductId = g.Key,
                Value = g.OrderBy(b => b.CreatedAt).Select(b => b.Value).FirstOrDefault()
            })
            .ToDictionaryAsync(x => x.ProductId, x => x.Value, ct);
        // The store name indexers throw if either store row cannot be read. Amount uses
        // "0.######", so 2.500000 prints as "2.5" followed by the unit.
        return new StockTransferView(transfer.Id, transfer.Version, transfer.Reference,
            transfer.SourceStoreId, storeNames[transfer.SourceStoreId],
            transfer.DestinationStoreId, storeNames[transfer.DestinationStoreId], transfer.Status,
            transfer.CreatedBy, transfer.SubmittedBy, transfer.DispatchedBy, transfer.CreatedAtUtc,
            transfer.DispatchedAtUtc, lines.Select(x => new StockTransferLineView(x.Id, x.ProductId,
                products[x.ProductId].Name,
                $"{products[x.ProductId].Amount:0.######} {products[x.ProductId].Unit}",
                barcodes.GetValueOrDefault(x.ProductId), x.RequestedQuantity,
                x.DispatchedQuantity, x.ReceivedQuantity, x.RemainingQuantity, x.Version)).ToArray());
    }

    /// <summary>
    /// FOR UPDATE holds the transfer row until the caller's transaction ends; SingleAsync throws
    /// when the id matches no row.
    /// </summary>
    private async Task<StockTransfer> Lock(Guid id, CancellationToken ct) =>
        await db.StockTransfers.FromSqlInterpolated(
            $"SELECT * FROM jallavan.stock_transfers WHERE id={id} FOR UPDATE")
            .SingleAsync(ct);

    private async Task Stores(Guid tenant, Guid source, Guid destination, CancellationToken ct)
    {
        if (source == destination) throw new ArgumentException("TRANSFER_STORES_MUST_DIFFER");
        // Both stores must be active; with source and destination already known to differ,
        // anything short of two rows means one is inactive or cannot be seen.
        int count = (await db.Stores.AsNoTracking().Where(x => (x.Id == source ||
            x.Id == destination) && x.Status == RecordStatus.ACTIVE).Select(x => x.Id).ToListAsync(ct)).Count;
        if (count != 2) throw new UnauthorizedAccessException("TRANSFER_STORE_NOT_ACTIVE_OR_OUT_OF_SCOPE");
    }

    /// <summary>
    /// Replay rows are matched on both operation id and action, so the same operation id under
    /// another action is not found here.
    /// </summary>
    private async Task<StockTransferMutation?> Mutation(Guid op,
        StockTransferMutationAction action, CancellationToken ct) =>
        await db.StockTransferMutations.AsNoTracking().SingleOrDefaultAsync(x =>
            x.OperationId == op && x.Action == action, ct);

    /// <summary>
    /// Draws a dispatched line from named source lots and returns whether any lot rows were
    /// written.
    /// </summary>
    private async Task<bool> DispatchLots(StockTransfer t, StockTransferDispatch d,
        StockTransferLine line, IReadOnlyList<TransferLotInput> inputs,
        EffectiveLotPolicy policy, Guid op, string actor, CancellationToken ct)
    {
        var rows = inputs.Where(x => x.TransferLineId == line.Id).ToArray();
        // When lots are not used for this product, any lot input for the line is an error.
        if (policy.TrackingMode == LotTrackingMode.NOT_USED)
        {
            if (rows.Length > 0) throw new InvalidOperationException("LOT_NOT_MANAGED");
            return false;
        }
        // In required mode the lot quantities must add up to the dispatched quantity; for 10
        // dispatched, lots of 6 and 4 pass while 6 and 3 throw, and no lots at all also throws.
        if (policy.TrackingMode == LotTrackingMode.REQUIRED &&
            rows.Sum(x => x.Quantity) != line.DispatchedQuantity)
            throw new InvalidOperationException("TRANSFER_REQUIRED_LOT_ALLOCATION_MISMATCH");
        // In any other mode, a line without lot inputs writes nothing.
        if (rows.Length == 0) return false;
        // The lot authority row for source store and product is locked so its current epoch cannot
        // change during the dispatch.
        var authority = await db.LotAuthorities.FromSqlInterpolated($"SELECT * FROM jallavan.lot_authorities WHERE store_id={t.SourceStoreId} AND product_id={line.ProductId} FOR UPDATE").SingleOrDefaultAsync(ct);
        if (authority?.State != LotAuthorityState.ACTIVE || authority.CurrentEpochId is null)
            throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
        // Lots are handled in id order so their projection rows are locked in a fixed order.
        foreach (var input in rows.OrderBy(x => x.SourceLotId))
        {
            // The lot must belong to the source store and this line's product, or SingleAsync
            // throws.
            var lot = await db.InventoryLots.SingleAsync(
                x => x.Id == input.SourceLotId && x.StoreId == t.SourceStoreId &&
                    x.ProductId == line.ProductId, ct);
            var projection = await db.LotProjections.FromSqlInterpolated(
                $"SELECT * FROM jallavan.lot_projections WHERE authority_epoch_id={authority.CurrentEpochId.Value} AND lot_id={lot.Id} FOR UPDATE")
                .SingleAsync(ct);
            // Apply returns the effect's sequence and the before and after quantities, which are
            // copied into the effect row below.
            var applied = projection.Apply(InventoryDirection.OUT, input.Quantity);
            db.Add(new LotQuantityEffect(t.TenantId, t.SourceStoreId, line.ProductId,
                authority.CurrentEpochId.Value, LotEffectTarget.LOT, lot.Id,
                applied.Sequence, LotEffectType.TRANSFER_OUT, InventoryDirection.OUT,
                input.Quantity, applied.Before, applied.After, LotEffectSourceType.TRANSFER_DISPATCH_LINE,
                d.Id, line.Id, op, $"TRANSFER_OUT:{d.Id:N}:{line.Id:N}:{lot.Id:N}",
                actor, clock.UtcNow, t.Reference));
            // The dispatch allocation has no destination lot; ReceiveLots later reads these rows
            // to cap what each lot may receive.
            db.Add(new StockTransferLotAllocation(t.TenantId, t.Id, line.Id,
                StockTransferLotEventType.DISPATCH, d.Id, lot.Id, null, input.Quantity,
                lot.ExpiryDate, lot.SupplierLotNumber));
        }
        return true;
    }

    /// <summary>
    /// Books received quantities into destination lots that carry the source lot's expiry and
    /// supplier lot number, and returns whether any lot rows were written.
    /// </summary>
    private async Task<bool> ReceiveLots(StockTransfer t, StockTransferReceipt receipt,
        StockTransferLine line, decimal receiptQuantity, IReadOnlyList<TransferLotInput> inputs,
        EffectiveLotPolicy policy, Guid op, string actor, CancellationToken ct)
    {
        var rows = inputs.Where(x => x.TransferLineId == line.Id).ToArray();
        // Inputs here are the lots of one receipt line, so any entry naming another line is
        // refused; after this, rows holds every input.
        if (inputs.Any(x => x.TransferLineId != line.Id))
            throw new InvalidOperationException("TRANSFER_RECEIPT_LOT_SCOPE");
        if (policy.TrackingMode == LotTrackingMode.NOT_USED)
        {
            if (rows.Length > 0) throw new InvalidOperationException("LOT_NOT_MANAGED");
            return false;
        }
        // Required mode works as in dispatch: lot quantities must add up to this line's received
        // quantity.
        if (policy.TrackingMode == LotTrackingMode.REQUIRED &&
            rows.Sum(x => x.Quantity) != receiptQuantity)
            throw new InvalidOperationException("TRANSFER_REQUIRED_LOT_RECEIPT_MISMATCH");
        if (rows.Length == 0) return false;
        var dispatchedByLot = await db.StockTransferLotAllocations.Where(
            x => x.TransferLineId == line.Id && x.EventType == StockTransferLotEventType.DISPATCH)
            .ToListAsync(ct);
        var receivedByLot = await db.StockTransferLotAllocations.Where(
            x => x.TransferLineId == line.Id && x.EventType == StockTransferLotEventType.RECEIPT)
            .ToListAsync(ct);
        // A lot can be received only up to what was dispatched from it minus what was already
        // received, summed over every row of this receipt that names the lot. For example, 10
        // out and 7 in earlier leaves at most 3.
        foreach (var input in rows)
            if (rows.Where(x => x.SourceLotId == input.SourceLotId).Sum(x => x.Quantity) > dispatchedByLot.Where(x => x.SourceLotId == input.SourceLotId)
                .Sum(x => x.Quantity) - receivedByLot.Where(x => x.SourceLotId == input.SourceLotId)
                .Sum(x => x.Quantity))
                throw new InvalidOperationException("TRANSFER_LOT_OVER_RECEIVE");
        // The destination store's authority for this product is locked and must be active with a
        // current epoch.
        var authority = await db.LotAuthorities.FromSqlInterpolated(
            $"SELECT * FROM jallavan.lot_authorities WHERE store_id={t.DestinationStoreId} AND product_id={line.ProductId} FOR UPDATE")
            .SingleOrDefaultAsync(ct);
        if (authority?.State != LotAuthorityState.ACTIVE || authority.CurrentEpochId is null)
            throw new InvalidOperationException("LOT_BASELINE_REQUIRED");
        var epoch = await db.LotAuthorityEpochs.SingleAsync(
            x => x.Id == authority.CurrentEpochId.Value, ct);
        foreach (var input in rows.OrderBy(x => x.SourceLotId))
        {
            var source = await db.InventoryLots.AsNoTracking().SingleAsync(
                x => x.Id == input.SourceLotId, ct);
            // A destination lot already made for this source lot by an earlier receipt of this
            // line is reused, so repeated partial receipts land in one lot.
            var destinationId = receivedByLot.Where(x => x.SourceLotId == input.SourceLotId &&
                    x.DestinationLotId.HasValue)
                .Select(x => x.DestinationLotId).FirstOrDefault();
            InventoryLot destination;
            if (destinationId is not null)
                destination = await db.InventoryLots.SingleAsync(x => x.Id == destinationId.Value, ct);
            else
            {
                // A new destination lot takes a version 7 guid and copies the source lot's expiry
                // date and supplier lot number.
                destination = new InventoryLot(Guid.CreateVersion7(), t.TenantId,
                    t.DestinationStoreId, line.ProductId, InventoryLotSource.TRANSFER,
                    source.ExpiryDate, source.SupplierLotNumber, null, op, actor);
                db.Add(destination);
            }
            var projection = await db.LotProjections.FromSqlInterpolated(
                $"SELECT * FROM jallavan.lot_projections WHERE authority_epoch_id={authority.CurrentEpochId.Value} AND lot_id={destination.Id} FOR UPDATE")
                .SingleOrDefaultAsync(ct);
            // A lot with no projection in the current epoch starts from 0 before the incoming
            // quantity is applied.
            if (projection is null) { projection = new LotProjection(destination, epoch, 0); db.Add(projection); }
            var applied = projection.Apply(InventoryDirection.IN, input.Quantity);
            db.Add(new LotQuantityEffect(t.TenantId, t.DestinationStoreId, line.ProductId,
                authority.CurrentEpochId.Value, LotEffectTarget.LOT, destination.Id,
                applied.Sequence, LotEffectType.TRANSFER_IN, InventoryDirection.IN,
                input.Quantity, applied.Before, applied.After, LotEffectSourceType.TRANSFER_RECEIPT_LINE,
                receipt.Id, line.Id, op,
                $"TRANSFER_IN:{receipt.Id:N}:{line.Id:N}:{source.Id:N}", actor,
                clock.UtcNow, t.Reference));
            // The receipt allocation links source and destination lots; later receipts of this
            // line read it as already received.
            db.Add(new StockTransferLotAllocation(t.TenantId, t.Id, line.Id,
                StockTransferLotEventType.RECEIPT, receipt.Id, source.Id, destination.Id,
                input.Quantity, source.ExpiryDate, source.SupplierLotNumber));
        }
        return true;
    }

    /// <summary>
    /// The gate is checked at tenant level (store null) at the current clock time.
    /// </summary>
    private Task Feature(Guid tenant, CancellationToken ct) =>
        features?.RequireEnabledAsync(tenant, null, "MULTI_STORE_ADVANCED", clock.UtcNow, ct) ??
            Task.CompletedTask;

    private static void Version(StockTransfer t, long expected)
    {
        // A stale expected version is reported as a concurrency exception carrying the
        // TRANSFER_VERSION_CONFLICT message.
        if (t.Version != expected) throw
                    new DbUpdateConcurrencyException("TRANSFER_VERSION_CONFLICT");
    }
    /// <summary>
    /// SHA-256 of the UTF-8 JSON of the value, as 64 lowercase hex characters. The anonymous types
    /// serialize their properties in declared order, so equal requests hash equally.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexStringLower(
        SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(System.Text.Json.JsonSerializer.Serialize(value))));

    private static void Match(StockTransferMutation m, string fp)
    {
        // Same operation id with a different fingerprint means a reused id carrying another
        // request, which is refused.
        if (m.ContextFingerprint != fp) throw new UnauthorizedAccessException("TRANSFER_OPERATION_REPLAY_MISMATCH");
    }

    private void Scope(Guid tenant)
    {
        // The empty guid is refused outright, and the tenant must equal the one the DbContext was
        // created for.
        if (tenant == Guid.Empty || db.TenantId != tenant) throw new UnauthorizedAccessException("Tenant scope mismatch.");
    }

    /// <summary>
    /// The hook only does something when an injector is supplied.
    /// </summary>
    private Task Hit(StockTransferFailurePoint point, CancellationToken ct) =>
        failures?.HitAsync(point, ct) ?? Task.CompletedTask;
}
