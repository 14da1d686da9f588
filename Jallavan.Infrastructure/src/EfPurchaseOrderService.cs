/*
 * Runs the purchase order lifecycle against the EF Core context and PostgreSQL: drafting and
 * editing headers, adding, changing and removing lines, marking ready, submitting with a per-store
 * number, recording operational details, cancelling and closing, matching goods receiving lines to
 * order lines, and read-only reports. Each public method first checks the tenant against the
 * context and the actor's role. Mutating commands then look up their OperationId among stored
 * audit rows, orders or allocations, and on a hit return the earlier result after checking it was
 * issued with the same content. Changes to an existing order lock its row with SELECT ... FOR
 * UPDATE, usually check the caller's expected version, apply domain methods and add a
 * PurchaseOrderMutation audit row. Fulfillment rows created at submission carry ordered and
 * received quantities; allocations update them, and their sums drive the order's status.
 */
using System.Data;
using System.Runtime.CompilerServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfPurchaseOrderService
{
    /// <summary>
    /// The context carries the TenantId that Scope compares every request against; all reads and
    /// writes in the class go through it, so they share one change tracker and whichever
    /// transaction is open on it.
    /// </summary>
    private readonly FoundationDbContext db;
    /// <summary>
    /// Source of business timestamps and of the date part of submitted references; audit rows are
    /// stamped separately in Audit.
    /// </summary>
    private readonly IClock clock;
    /// <summary>
    /// Optional hook called at named failure points after writes and before commit; when null, Hit
    /// completes immediately.
    /// </summary>
    private readonly IPurchaseOrderFailureInjector? failures;
    /// <summary>
    /// Optional; when present, CreateDraftAsync requires the PURCHASE_ORDERS feature to be enabled
    /// for the tenant and store before drafting.
    /// </summary>
    private readonly IEffectiveFeatureService? features;

    public EfPurchaseOrderService(FoundationDbContext db, IClock clock, IPurchaseOrderFailureInjector? failures = null, IEffectiveFeatureService? features = null)
    {
        this.db = db;
        this.clock = clock;
        this.failures = failures;
        this.features = features;
    }

    /// <summary>
    /// Replay is keyed on CreateOperationId on the order itself rather than on audit rows, and only
    /// store, supplier, source and uppercased currency are compared, so a retry with different
    /// notes or delivery date returns the existing order unchanged.
    /// </summary>
    public async Task<PurchaseOrder> CreateDraftAsync(CreatePurchaseOrderDraftCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireStaff(c.ActorRole);
        if (features is not null)
            await features.RequireEnabledAsync(c.TenantId, c.StoreId, "PURCHASE_ORDERS", clock.UtcNow, ct);
        // The fingerprint is stored on the CREATED audit row; the replay check below does not
        // compare it.
        var fp = Hash(c);
        // Looked up before the transaction opens; SingleOrDefault throws if more than one order
        // carries the same create operation id.
        var prior = await db.PurchaseOrders.SingleOrDefaultAsync(x => x.CreateOperationId == c.OperationId, ct);
        if (prior is not null)
        {
            MatchCreate(prior, c);
            return prior;
        }

        // Explicit transaction so the order and its audit row commit together; disposing it in the
        // finally without reaching CommitAsync rolls both back.
        var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        try
        {
            // SingleAsync throws when the store or supplier id does not exist, which aborts the
            // draft before anything is written.
            var store = await db.Stores.AsNoTracking().SingleAsync(x => x.Id == c.StoreId, ct);
            var supplier = await db.Suppliers.AsNoTracking().SingleAsync(x => x.Id == c.SupplierId, ct);
            if (store.Status != RecordStatus.ACTIVE || supplier.Status != SupplierStatus.ACTIVE)
                throw new InvalidOperationException("STORE_OR_SUPPLIER_INACTIVE");

            // Smart-reorder drafts need a manager and must point at an existing REORDER_SUGGESTION
            // advisory; any other source must leave SourceAdvisoryId empty.
            if (c.Source == PurchaseOrderSource.SMART_REORDER)
            {
                PurchaseOrderAuthorization.RequireManager(c.ActorRole);
                if (!c.SourceAdvisoryId.HasValue || !await db.CommercialAdvisories.AnyAsync(
                    x => x.Id == c.SourceAdvisoryId && x.Type == CommercialAdvisoryType.REORDER_SUGGESTION, ct))
                    throw new InvalidOperationException("SOURCE_ADVISORY_REQUIRED");
            }
            else if (c.SourceAdvisoryId.HasValue)
            {
                throw new InvalidOperationException("ADVISORY_SOURCE_MISMATCH");
            }

            // Supplier and store details are serialized into JSON snapshots at creation, so later
            // edits to those records do not change what the order carries.
            var po = new PurchaseOrder(c.TenantId, store.Id, supplier.Id, c.Source, c.SourceAdvisoryId, c.Currency,
                c.OperationId, c.Actor, clock.UtcNow, c.RequestedDeliveryDate, c.InternalNote, c.SupplierFacingNote,
                JsonSerializer.Serialize(new { SupplierId = supplier.Id, supplier.LegalName, supplier.DisplayName, supplier.AccountReference }),
                JsonSerializer.Serialize(new { StoreId = store.Id, store.Name, store.Address }));
            db.AddRange(po, Audit(po, c.OperationId, PurchaseOrderMutationAction.CREATED, c.Actor,
                c.ActorRole, "Draft created", fp));
            await db.SaveChangesAsync(ct);
            // A failure injected here comes after the save but before commit, so nothing from this
            // draft is committed.
            await Hit(PurchaseOrderFailurePoint.AFTER_HEADER, ct);
            await tx.CommitAsync(ct);
            return po;
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Replaces the header of a DRAFT order under a row lock and version check. Changing supplier
    /// removes every active line, since ValidateMapping only accepts mappings of the order's
    /// supplier; changing only the currency keeps quantities but clears the expected prices and
    /// sets their source to MANUAL.
    /// </summary>
    public async Task<PurchaseOrder> EditHeaderAsync(EditPurchaseOrderHeaderCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireStaff(c.ActorRole);
        var fp = Hash(c);
        var prior = await Replay(c.OperationId, fp, ct);
        if (prior is not null) return prior;
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var po = await LockPo(c.PurchaseOrderId, ct);
        // Optimistic check against the caller's ExpectedVersion; a mismatch throws
        // DbUpdateConcurrencyException before anything is changed.
        Version(po.Version, c.ExpectedVersion);
        po.EnsureDraft();
        // Both records must exist, or SingleAsync throws, and both must be ACTIVE for the edit to
        // proceed.
        var supplier = await db.Suppliers.SingleAsync(x => x.Id == c.SupplierId, ct);
        var store = await db.Stores.SingleAsync(x => x.Id == c.StoreId, ct);
        if (supplier.Status != SupplierStatus.ACTIVE || store.Status != RecordStatus.ACTIVE)
            throw new InvalidOperationException("STORE_OR_SUPPLIER_INACTIVE");
        var supplierChanged = po.SupplierId != c.SupplierId;
        // Compared against the uppercased input, so stored EUR with input eur counts as unchanged.
        var currencyChanged = po.Currency != c.Currency.ToUpperInvariant();
        // When a contact id is given it must belong to the new supplier and its full record is
        // serialized as a snapshot; otherwise null is passed for both.
        po.EditHeader(store.Id, supplier.Id, c.Currency, c.RequestedDeliveryDate, c.InternalNote, c.SupplierFacingNote,
            c.SupplierContactId,
            c.SupplierContactId is null ? null : JsonSerializer.Serialize(await db.SupplierContacts.AsNoTracking()
                .SingleAsync(x => x.Id == c.SupplierContactId && x.SupplierId == supplier.Id, ct)));
        var lines = await db.PurchaseOrderLines.Where(x => x.PurchaseOrderId == po.Id && !x.Removed).ToListAsync(ct);
        // Supplier change takes precedence: if supplier and currency both change, lines are
        // removed and their prices are left as they were.
        if (supplierChanged) foreach (var line in lines) line.Remove();
        else if (currencyChanged)
            foreach (var line in lines)
                line.Update(line.SupplierOrderQuantity, line.SupplierOrderUnit, line.PackageMultiplier,
                    line.OrderedMerchandiseQuantity, null, null, null, ExpectedPriceSource.MANUAL, null, null, null,
                    line.ExpectedDrs, line.Note);
        db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.HEADER_UPDATED, c.Actor, c.ActorRole,
            supplierChanged ? "Supplier changed; prior lines invalidated" : currencyChanged ?
                "Currency changed; expected prices invalidated" : "Header updated", fp));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return po;
    }

    /// <summary>
    /// Adds a line to a DRAFT order. Any expected price or a non-MANUAL price source needs a
    /// manager, checked by CommercialAuth. Replay returns the line named on the earlier LINE_ADDED
    /// audit row.
    /// </summary>
    public async Task<PurchaseOrderLine> AddLineAsync(AddPurchaseOrderLineCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireStaff(c.ActorRole);
        CommercialAuth(c.ActorRole, c.Line);
        var fp = Hash(c);
        var priorMutation = await db.PurchaseOrderMutations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (priorMutation is not null) { Match(priorMutation.ContextFingerprint, fp); return await db.PurchaseOrderLines.SingleAsync(x => x.Id == priorMutation.PurchaseOrderLineId, ct); }
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var po = await LockPo(c.PurchaseOrderId, ct); po.EnsureDraft();
        // Called before BuildLine, which may still throw; such a throw leaves the transaction
        // uncommitted, so the demotion is rolled back with it.
        po.Demote();
        var line = await BuildLine(po, c.Line, ct);
        db.Add(line);
        // The line is saved first, and the audit row carrying line.Id is added and saved second,
        // both inside the same transaction.
        await db.SaveChangesAsync(ct);
        db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.LINE_ADDED, c.Actor, c.ActorRole, "Line added", fp, line.Id));
        await db.SaveChangesAsync(ct);
        await Hit(PurchaseOrderFailurePoint.AFTER_LINE, ct);
        await tx.CommitAsync(ct);
        return line;
    }

    /// <summary>
    /// Rewrites a line's quantities, prices and note, checking the line's own version rather than
    /// the order's. On replay it returns the current state of c.LineId; a matching fingerprint
    /// implies the same LineId because the whole command is hashed.
    /// </summary>
    public async Task<PurchaseOrderLine> UpdateLineAsync(UpdatePurchaseOrderLineCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireStaff(c.ActorRole);
        CommercialAuth(c.ActorRole, c.Line);
        var fp = Hash(c);
        var priorMutation = await db.PurchaseOrderMutations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (priorMutation is not null) { Match(priorMutation.ContextFingerprint, fp); return await db.PurchaseOrderLines.SingleAsync(x => x.Id == c.LineId, ct); }
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var po = await LockPo(c.PurchaseOrderId, ct);
        po.EnsureDraft();
        // The line lock is taken after the order lock, so two updates to lines of the same order
        // queue on the order row first.
        var line = await db.PurchaseOrderLines.FromSqlInterpolated(
            $"SELECT * FROM jallavan.purchase_order_lines WHERE id={c.LineId} FOR UPDATE").SingleAsync(ct);
        Version(line.Version, c.ExpectedVersion);
        // Revalidates quantity conversion and mapping against the order's current supplier and
        // currency; Update takes no mapping arguments, so the mapping id and version stored on the
        // line stay as they were.
        await ValidateMapping(po, c.Line, ct);
        line.Update(c.Line.SupplierOrderQuantity, c.Line.SupplierOrderUnit, c.Line.PackageMultiplier,
            c.Line.OrderedMerchandiseQuantity, c.Line.ExpectedNetUnit, c.Line.ExpectedVatRate, c.Line.ExpectedBruttoUnit,
            c.Line.PriceSource, c.Line.PriceSourceReceivingLineId, c.Line.PriceObservedAt, c.Line.PriceFreshness,
            c.Line.ExpectedDrs, c.Line.Note);
        po.Demote();
        db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.LINE_UPDATED, c.Actor, c.ActorRole, "Line updated", fp, line.Id));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return line;
    }

    /// <summary>
    /// Marks a line removed and demotes the order; removed lines drop out of every later query here
    /// through the !Removed filter. The line change, the demotion and the audit row are written by
    /// a single SaveChangesAsync.
    /// </summary>
    public async Task<PurchaseOrder> RemoveLineAsync(RemovePurchaseOrderLineCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireStaff(c.ActorRole);
        var fp = Hash(c);
        var prior = await Replay(c.OperationId, fp, ct);
        if (prior is not null) return prior;
        var po = await LockPo(c.PurchaseOrderId, ct);
        po.EnsureDraft();
        // The line must belong to this order; an id from another order fails SingleAsync.
        var line = await db.PurchaseOrderLines.SingleAsync(x => x.Id == c.LineId && x.PurchaseOrderId == po.Id, ct);
        // The version checked is the line's, so a stale view of that line is rejected even when
        // the order header is current.
        Version(line.Version, c.ExpectedVersion);
        line.Remove(); po.Demote();
        db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.LINE_REMOVED, c.Actor, c.ActorRole, "Line removed", fp, line.Id));
        await db.SaveChangesAsync(ct);
        return po;
    }

    /// <summary>
    /// Moves the order to READY after ValidateReady confirms that the supplier, mappings, products
    /// and quantities are still current; the Ready call on the domain model applies the transition.
    /// </summary>
    public async Task<PurchaseOrder> MarkReadyAsync(MarkPurchaseOrderReadyCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireStaff(c.ActorRole);
        var fp = Hash(c);
        var prior = await Replay(c.OperationId, fp, ct);
        if (prior is not null) return prior;
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var po = await LockPo(c.PurchaseOrderId, ct);
        Version(po.Version, c.ExpectedVersion);
        await ValidateReady(po, ct);
        po.Ready();
        db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.READY, c.Actor, c.ActorRole, "READY validation passed", fp));
        await db.SaveChangesAsync(ct);
        await Hit(PurchaseOrderFailurePoint.AFTER_READY, ct);
        await tx.CommitAsync(ct);
        return po;
    }

    /// <summary>
    /// Submits a READY order under SERIALIZABLE isolation: repeats the readiness checks, draws the
    /// next number from the per-store sequence, writes the reference and creates one fulfillment
    /// row per active line, all committed together.
    /// </summary>
    public async Task<PurchaseOrder> SubmitAsync(SubmitPurchaseOrderCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireManager(c.ActorRole);
        var fp = Hash(c);
        var priorMutation = await db.PurchaseOrderMutations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        // Replay returns the order named on the earlier audit row, not the one in
        // c.PurchaseOrderId.
        if (priorMutation is not null) { Match(priorMutation.ContextFingerprint, fp); return await db.PurchaseOrders.SingleAsync(x => x.Id == priorMutation.PurchaseOrderId, ct); }
        try
        {
            await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
            var po = await LockPo(c.PurchaseOrderId, ct);
            Version(po.Version, c.ExpectedVersion);
            // READY is required explicitly, and ValidateReady runs again because mappings,
            // products or supplier may have changed since MarkReadyAsync.
            if (po.Status != PurchaseOrderStatus.READY) throw new InvalidOperationException("PO_NOT_READY");
            await ValidateReady(po, ct);
            // The sequence row for this tenant and store is locked, so concurrent submissions in
            // the same store draw numbers one at a time while other stores use their own rows.
            var sequence = await db.PurchaseOrderNumberSequences.FromSqlInterpolated(
                $"SELECT * FROM jallavan.purchase_order_number_sequences WHERE tenant_id={c.TenantId} AND store_id={po.StoreId} FOR UPDATE")
                .SingleOrDefaultAsync(ct);
            // The first submission in a store creates the row and saves it before Next is applied.
            if (sequence is null)
            {
                sequence = new PurchaseOrderNumberSequence(c.TenantId, po.StoreId);
                db.Add(sequence);
                await db.SaveChangesAsync(ct);
            }
            var number = sequence.Next();
            // The advanced sequence is saved before the reference is built; the AFTER_SEQUENCE
            // point allows a failure after numbering, which rolls back with everything else.
            await db.SaveChangesAsync(ct);
            await Hit(PurchaseOrderFailurePoint.AFTER_SEQUENCE, ct);
            // The date in yyMMdd followed by the number padded to at least six digits: number 42
            // gives PO-yyMMdd-000042, while 1234567 keeps all seven digits.
            var reference = $"PO-{clock.UtcNow:yyMMdd}-{number:000000}";
            po.Submit(c.OperationId, c.Actor, c.Channel, reference, number, clock.UtcNow);
            // Fulfillment rows are created from the active lines ordered by Id; from here on they
            // hold the ordered and received quantities that allocations update and Totals sums.
            var lines = await db.PurchaseOrderLines.Where(x => x.PurchaseOrderId == po.Id && !x.Removed)
                .OrderBy(x => x.Id).ToListAsync(ct);
            foreach (var line in lines) db.Add(new PurchaseOrderLineFulfillment(line));
            // The audit reason is the caller's Evidence text.
            db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.SUBMITTED, c.Actor, c.ActorRole, c.Evidence, fp));
            await db.SaveChangesAsync(ct);
            await Hit(PurchaseOrderFailurePoint.AFTER_SUBMIT, ct);
            await tx.CommitAsync(ct);
            return po;
        }
        catch (PostgresException e) when (e.SqlState is "40001" or "40P01" or "23505")
        {
            throw new DbUpdateConcurrencyException("Concurrent Purchase Order submission lost the database race.", e);
        }
    }

    /// <summary>
    /// Records the supplier reference, expected delivery date and internal note without any status
    /// check here; which states are accepted is decided by UpdateOperational. The audit action is
    /// EXPECTED_DELIVERY_UPDATED whenever a date is supplied, and SUPPLIER_REFERENCE_RECORDED
    /// otherwise.
    /// </summary>
    public async Task<PurchaseOrder> UpdateOperationalAsync(UpdatePurchaseOrderOperationalCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireManager(c.ActorRole);
        var fp = Hash(c);
        var prior = await Replay(c.OperationId, fp, ct);
        if (prior is not null) return prior;
        var po = await LockPo(c.PurchaseOrderId, ct);
        Version(po.Version, c.ExpectedVersion);
        po.UpdateOperational(c.SupplierExternalReference, c.ExpectedDeliveryDate, c.InternalNote);
        db.Add(Audit(po, c.OperationId, c.ExpectedDeliveryDate.HasValue ? PurchaseOrderMutationAction.EXPECTED_DELIVERY_UPDATED : PurchaseOrderMutationAction.SUPPLIER_REFERENCE_RECORDED,
            c.Actor, c.ActorRole, "Operational evidence updated", fp));
        await db.SaveChangesAsync(ct);
        return po;
    }

    /// <summary>
    /// Builds a manual receiving draft prefilled from an open order: one draft line per active
    /// order line, each paired with a ReceivingDraftPurchaseOrderAllocation that proposes the
    /// quantity to receive. AllocateIntegratedAsync reads these proposals back by draft id.
    /// </summary>
    public async Task<ReceivingDraft> CreateReceivingDraftAsync(CreateReceivingDraftFromPurchaseOrderCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireStaff(c.ActorRole);
        // All proposals from one call share the OperationId, so FirstOrDefault is used and any one
        // of them identifies the draft to return; no other command field is compared on replay.
        var existing = await db.ReceivingDraftPurchaseOrderAllocations.AsNoTracking().FirstOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (existing is not null) return await db.ReceivingDrafts.SingleAsync(x => x.Id == existing.ReceivingDraftId, ct);
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var po = await LockPo(c.PurchaseOrderId, ct);
        // Only SUBMITTED or PARTIALLY_RECEIVED orders can be received against; these are also the
        // only states in which allocation is accepted.
        if (po.Status is not (PurchaseOrderStatus.SUBMITTED or PurchaseOrderStatus.PARTIALLY_RECEIVED)) throw new InvalidOperationException("PO_NOT_OPEN_FOR_RECEIVING");
        var supplier = await db.Suppliers.SingleAsync(x => x.Id == po.SupplierId, ct);
        var draft = new ReceivingDraft(c.TenantId, po.StoreId, ReceivingSourceType.MANUAL, c.OperationId, c.Actor, clock.UtcNow);
        // The header takes the supplier's display name, falling back to the legal name, a PO:
        // reference, the current UTC date and the order's currency.
        draft.SetHeader(po.SupplierId, supplier.DisplayName ?? supplier.LegalName, null, "PO:" + po.Reference, null, null, DateOnly.FromDateTime(clock.UtcNow.UtcDateTime), po.Currency);
        db.Add(draft); await db.SaveChangesAsync(ct);
        var lines = await db.PurchaseOrderLines.Where(x => x.PurchaseOrderId == po.Id && !x.Removed).OrderBy(x => x.Id).ToListAsync(ct);
        // Keyed by order line; a line without a fulfillment row makes the indexer below throw
        // KeyNotFoundException.
        var fulfillments = await db.PurchaseOrderLineFulfillments.Where(x => x.PurchaseOrderId == po.Id).ToDictionaryAsync(x => x.PurchaseOrderLineId, ct);
        foreach (var source in lines)
        {
            var outstanding = fulfillments[source.Id].Outstanding;
            // Without an entry the whole outstanding amount is requested. With outstanding 5, no
            // entry gives 5 and an entry of 7 throws; an entry of 0, or a fully received line with
            // no entry, also throws and aborts the whole draft.
            var requested = c.RequestedQuantities is not null && c.RequestedQuantities.TryGetValue(source.Id, out var listed) ? listed : outstanding;
            if (requested <= 0 || requested > outstanding) throw new InvalidOperationException("INVALID_REQUESTED_RECEIVING_QUANTITY");
            // Only checks that the product exists; the loaded product is discarded.
            await db.Products.SingleAsync(x => x.Id == source.ProductId, ct);
            // The inventory policy is resolved one product at a time, and its mode, id and version
            // are stamped on the line by Resolve.
            var policy = (await new EfInventoryPolicyResolver(this.db).ResolveAsync(c.TenantId, po.StoreId, [source.ProductId], ct))[source.ProductId];
            var line = new ReceivingDraftLine(draft, "PO:" + source.Id, ReceivingEvidenceProvenance.MANUAL,
                ReceivingLineClassification.MERCHANDISE, ReceivingLineClassification.MERCHANDISE);
            // Supplier quantity is derived from the merchandise quantity: requested 24 with
            // multiplier 6 gives 4 packages, 10 with multiplier 6 gives a fractional 1.666…, and
            // no multiplier keeps 24. Expected prices are copied only for MANAGER or above, which
            // relies on the ordering of PlatformRole values.
            line.Accept(source.SupplierItemCode, source.SupplierItemCode, source.SupplierDescription, source.SupplierDescription, source.SupplierBarcode, source.SupplierBarcode,
                source.PackageMultiplier is null ? requested : requested / source.PackageMultiplier.Value, source.SupplierOrderUnit, source.PackageMultiplier, requested,
                requested, requested, c.ActorRole >= PlatformRole.MANAGER ? source.ExpectedNetUnit : null, null,
                c.ActorRole >= PlatformRole.MANAGER ? source.ExpectedVatRate : null, null,
                c.ActorRole >= PlatformRole.MANAGER ? source.ExpectedBruttoUnit : null, null, null, source.ExpectedDrs, null);
            line.Resolve(source.MappingId, source.MappingVersion, source.HistoricalProductId, source.ProductId,
                policy.Mode, policy.PolicyId, policy.PolicyVersion, null, false);
            // Saved per line, before the proposal that references line.Id is added.
            db.Add(line);
            await db.SaveChangesAsync(ct);
            db.Add(new ReceivingDraftPurchaseOrderAllocation(c.TenantId, draft.Id, line.Id, po.Id, source.Id, requested, c.OperationId));
        }
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return draft;
    }

    /// <summary>
    /// Manually matches an already finalized receiving line to an order line, inside its own
    /// SERIALIZABLE transaction.
    /// </summary>
    public Task<PurchaseOrderReceivingAllocation> MatchReceivingLineAsync(MatchReceivingLineCommand c, CancellationToken ct = default)
        => AllocateAsync(c, PurchaseOrderAllocationSource.POST_FINALIZATION_MATCH, ownTransaction: true, ct);

    /// <summary>
    /// Turns a receiving draft's proposals into allocations during finalization, inside whatever
    /// transaction the caller holds; it opens none and calls no Scope. Returns an empty list when
    /// the proposals table does not exist or the draft has no proposals.
    /// </summary>
    internal async Task<IReadOnlyList<PurchaseOrderReceivingAllocation>> AllocateIntegratedAsync(ReceivingDraft draft, GoodsReceiving receiving, IReadOnlyList<GoodsReceivingLine> finalLines, Guid finalizationOperationId, string actor, PlatformRole role, CancellationToken ct)
    {
        // to_regclass yields NULL for a relation that does not exist, so the query returns false
        // and no allocation is attempted.
        if (!await db.Database.SqlQueryRaw<bool>("SELECT to_regclass('jallavan.receiving_draft_purchase_order_allocations') IS NOT NULL AS \"Value\"").SingleAsync(ct))
            return [];
        // Ordered by order and then by order line, so concurrent finalizations lock purchase
        // orders in the same sequence.
        var proposals = await db.ReceivingDraftPurchaseOrderAllocations.Where(x => x.ReceivingDraftId == draft.Id)
            .OrderBy(x => x.PurchaseOrderId).ThenBy(x => x.PurchaseOrderLineId).ToListAsync(ct);
        if (proposals.Count == 0) return [];
        var result = new List<PurchaseOrderReceivingAllocation>();
        foreach (var proposal in proposals)
        {
            var poLine = await db.PurchaseOrderLines.AsNoTracking().SingleAsync(x => x.Id == proposal.PurchaseOrderLineId, ct);
            var po = await LockPo(poLine.PurchaseOrderId, ct);
            // Single throws unless exactly one final line came from the proposal's draft line.
            var final = finalLines.Single(x => x.SourceDraftLineId == proposal.ReceivingDraftLineId);
            // Accepting more than was proposed needs a manager, for example proposed 10 and
            // accepted 12.
            if ((final.AcceptedPhysicalQuantity ?? 0) > proposal.ProposedQuantity)
                PurchaseOrderAuthorization.RequireManager(role);
            var fulfillment = await db.PurchaseOrderLineFulfillments.AsNoTracking().SingleAsync(x => x.PurchaseOrderLineId == poLine.Id, ct);
            var existing = await db.PurchaseOrderReceivingAllocations.Where(x => x.GoodsReceivingLineId == final.Id).SumAsync(x => x.Quantity, ct);
            // Capped by what is still open on the order line and by what is still unallocated on
            // the receiving line. Proposed 10 with ordered 12 and received 5 gives 7; accepted 9
            // with 4 already allocated then gives 5. When nothing is left, finalization fails
            // instead of allocating zero.
            var quantity = Math.Min(proposal.ProposedQuantity, fulfillment.OriginalOrderedQuantity - fulfillment.ReceivedQuantity);
            quantity = Math.Min(quantity, (final.AcceptedPhysicalQuantity ?? 0) - existing);
            if (quantity <= 0) throw new InvalidOperationException("PROPOSED_ALLOCATION_HAS_NO_ENTITLEMENT");
            // The operation id is derived from the finalization id and the proposal id, so each
            // proposal gets its own id and a repeated finalization reproduces the same ids.
            result.Add(await AllocateLocked(po, poLine, receiving, final, quantity, PurchaseOrderAllocationSource.INTEGRATED_RECEIVING,
                Child(finalizationOperationId, proposal.Id), actor, role, $"Receiving Draft proposal {proposal.Id}", ct));
        }
        return result;
    }

    /// <summary>
    /// Shared path for manual matching. Replay compares order line, receiving line and quantity;
    /// new work then locks the order, the receiving line and, inside AllocateLocked, the
    /// fulfillment and entitlement rows. With ownTransaction false it relies on a transaction the
    /// caller already opened.
    /// </summary>
    private async Task<PurchaseOrderReceivingAllocation> AllocateAsync(MatchReceivingLineCommand c, PurchaseOrderAllocationSource source, bool ownTransaction, CancellationToken ct)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireManager(c.ActorRole);
        var prior = await db.PurchaseOrderReceivingAllocations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (prior is not null)
        {
            if (prior.PurchaseOrderLineId != c.PurchaseOrderLineId || prior.GoodsReceivingLineId != c.GoodsReceivingLineId || prior.Quantity != c.Quantity)
                throw new UnauthorizedAccessException("Allocation replay context mismatch.");
            return prior;
        }

        // SERIALIZABLE when owning the transaction; the finally disposes it, which rolls back if
        // CommitAsync was not reached.
        IDbContextTransaction? tx = ownTransaction ? await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct) : null;
        try
        {
            // The order line is read untracked only to find its order; the order row lock comes
            // next.
            var poLine = await db.PurchaseOrderLines.AsNoTracking().SingleAsync(x => x.Id == c.PurchaseOrderLineId, ct);
            var po = await LockPo(poLine.PurchaseOrderId, ct);
            var receivingLine = await db.GoodsReceivingLines.FromSqlInterpolated($"SELECT * FROM jallavan.goods_receiving_lines WHERE id={c.GoodsReceivingLineId} FOR UPDATE").SingleAsync(ct);
            var receiving = await db.GoodsReceivings.AsNoTracking().SingleAsync(x => x.Id == receivingLine.ReceivingId, ct);
            var allocation = await AllocateLocked(po, poLine, receiving, receivingLine, c.Quantity, source, c.OperationId, c.Actor, c.ActorRole, c.Evidence, ct);
            await db.SaveChangesAsync(ct);
            await Hit(PurchaseOrderFailurePoint.AFTER_ALLOCATION, ct);
            if (tx is not null) await tx.CommitAsync(ct);
            return allocation;
        }
        finally { if (tx is not null) await tx.DisposeAsync(); }
    }

    /// <summary>
    /// Core allocation under the locks. It checks that the order is open, that store and supplier
    /// match the receiving, that the line is merchandise and that the products match. It then books
    /// the quantity on the order line's fulfillment row and on the receiving line's entitlement
    /// row, records the allocation and recomputes the order's status from the totals.
    /// </summary>
    private async Task<PurchaseOrderReceivingAllocation> AllocateLocked(PurchaseOrder po, PurchaseOrderLine poLine, GoodsReceiving receiving, GoodsReceivingLine receivingLine, decimal quantity, PurchaseOrderAllocationSource source, Guid operationId, string actor, PlatformRole role, string evidence, CancellationToken ct)
    {
        if (po.Status is not (PurchaseOrderStatus.SUBMITTED or PurchaseOrderStatus.PARTIALLY_RECEIVED))
            throw new InvalidOperationException("PO_NOT_OPEN_FOR_FULFILLMENT");
        if (po.StoreId != receiving.StoreId || po.SupplierId != receiving.SupplierId)
            throw new UnauthorizedAccessException("PO_RECEIVING_SCOPE_MISMATCH");
        if (receivingLine.Classification != ReceivingLineClassification.MERCHANDISE)
            throw new InvalidOperationException("NON_MERCHANDISE_ALLOCATION");
        // Products match when equal, or when the order line's historical product was MERGED into
        // the received product; any other case throws PRODUCT_MISMATCH.
        if (poLine.ProductId != receivingLine.ProductId
            && !(await db.Products.AsNoTracking().SingleAsync(x => x.Id == poLine.HistoricalProductId, ct) is { Status: ProductStatus.MERGED } historical
                && historical.MergedIntoProductId == receivingLine.ProductId))
            throw new InvalidOperationException("PRODUCT_MISMATCH");
        // The fulfillment row is locked so that two allocations to the same order line cannot both
        // pass the Outstanding check.
        var fulfillment = await db.PurchaseOrderLineFulfillments.FromSqlInterpolated(
            $"SELECT * FROM jallavan.purchase_order_line_fulfillments WHERE purchase_order_line_id={poLine.Id} FOR UPDATE").SingleAsync(ct);
        InventoryQuantity.ValidatePositive(quantity);
        // The quantity must be positive and no larger than either the line's outstanding amount or
        // the receiving line's accepted physical quantity; a null accepted quantity counts as 0,
        // so nothing can be allocated from it.
        if (quantity > fulfillment.Outstanding || quantity > (receivingLine.AcceptedPhysicalQuantity ?? 0))
            throw new InvalidOperationException("ALLOCATION_EXCEEDS_ENTITLEMENT");
        // The entitlement row of a receiving line is created on its first allocation and saved, so
        // later allocations find it and lock it here.
        var receivingEntitlement = await db.ReceivingLineAllocationEntitlements.FromSqlInterpolated($"SELECT * FROM jallavan.receiving_line_allocation_entitlements WHERE goods_receiving_line_id={receivingLine.Id} FOR UPDATE").SingleOrDefaultAsync(ct);
        if (receivingEntitlement is null)
        {
            receivingEntitlement = new ReceivingLineAllocationEntitlement(receivingLine);
            db.Add(receivingEntitlement);
            await db.SaveChangesAsync(ct);
        }
        fulfillment.Allocate(quantity);
        receivingEntitlement.Allocate(quantity);
        var allocation = new PurchaseOrderReceivingAllocation(po.TenantId, po.StoreId, po.SupplierId, po.Id, poLine.Id, receiving.Id,
            receivingLine.Id, poLine.HistoricalProductId, receivingLine.ProductId!.Value, quantity, source, operationId,
            actor, evidence, clock.UtcNow);
        db.Add(allocation);
        // Saved before Totals reads the fulfillment rows, so the totals are read after this
        // allocation's changes are written.
        await db.SaveChangesAsync(ct);
        var totals = await Totals(po.Id, ct);
        po.ApplyFulfillment(totals.Received, totals.Ordered);
        // The action is RECEIVED once ApplyFulfillment has moved the order to RECEIVED, otherwise
        // RECEIVING_ALLOCATED. The audit operation id is Child(operationId, po.Id), which keeps it
        // apart from the allocation's own operation id.
        db.Add(Audit(po, Child(operationId, po.Id), po.Status == PurchaseOrderStatus.RECEIVED ? PurchaseOrderMutationAction.RECEIVED : PurchaseOrderMutationAction.RECEIVING_ALLOCATED,
            actor, role, $"Allocated {quantity} from Receiving {receiving.Reference}",
            Hash(new { operationId, PurchaseOrderLineId = poLine.Id, GoodsReceivingLineId = receivingLine.Id, quantity }), poLine.Id));
        // The audit row is saved by the next SaveChangesAsync on the context: AllocateAsync calls
        // it right away, and in AllocateIntegratedAsync the saves of the next iteration pick it
        // up.
        return allocation;
    }

    /// <summary>
    /// Creates a line from validated input, taking supplier code, description and barcode from the
    /// mapping and keeping the mapped product as the historical product. If that product is MERGED,
    /// the current product is its merge target, following one hop only; any other status throws
    /// PRODUCT_INVALID.
    /// </summary>
    private async Task<PurchaseOrderLine> BuildLine(PurchaseOrder po, PurchaseOrderLineInput x, CancellationToken ct)
    {
        var mapping = await ValidateMapping(po, x, ct);
        var historical = await db.Products.SingleAsync(p => p.Id == mapping.ProductId, ct);
        var product = historical.Status switch
        {
            ProductStatus.ACTIVE => historical,
            ProductStatus.MERGED when historical.MergedIntoProductId is { } next => await db.Products.SingleAsync(p => p.Id == next, ct),
            _ => throw new InvalidOperationException("PRODUCT_INVALID")
        };
        // The historical product's name, amount, unit and DRS state are frozen as JSON on the
        // line.
        return new PurchaseOrderLine(po, mapping.Id, mapping.Version, historical.Id, product.Id, mapping.SupplierItemCode,
            JsonSerializer.Serialize(new { ProductId = historical.Id, historical.Name, historical.Amount, historical.Unit, historical.DrsState }),
            mapping.SupplierDescription, mapping.SupplierBarcode, x.SupplierOrderQuantity, x.SupplierOrderUnit, x.PackageMultiplier,
            x.OrderedMerchandiseQuantity, x.ExpectedNetUnit, x.ExpectedVatRate, x.ExpectedBruttoUnit, x.PriceSource,
            x.PriceSourceReceivingLineId, x.PriceObservedAt, x.PriceFreshness, x.ExpectedDrs, x.Note);
    }

    /// <summary>
    /// Checks that supplier quantity times package multiplier equals the merchandise quantity (4 ×
    /// 6 must be 24), and skips this when there is no multiplier. It also checks that the mapping
    /// is ACTIVE and belongs to the order's supplier. For a HISTORICAL_RECEIVING price, the source
    /// receiving line must use the same mapping and its receipt the order's currency.
    /// </summary>
    private async Task<SupplierProductMapping> ValidateMapping(PurchaseOrder po, PurchaseOrderLineInput x, CancellationToken ct)
    {
        if (x.PackageMultiplier is not null && x.SupplierOrderQuantity * x.PackageMultiplier.Value != x.OrderedMerchandiseQuantity)
            throw new InvalidOperationException("QUANTITY_CONVERSION_CONFLICT");
        var mapping = await db.SupplierProductMappings.SingleAsync(y => y.Id == x.MappingId, ct);
        if (mapping.SupplierId != po.SupplierId || mapping.Status != SupplierMappingStatus.ACTIVE)
            throw new InvalidOperationException("MAPPING_INVALID");
        if (x.PriceSource == ExpectedPriceSource.HISTORICAL_RECEIVING)
        {
            // A null PriceSourceReceivingLineId matches no row, so SingleAsync throws.
            var source = await db.GoodsReceivingLines.AsNoTracking().SingleAsync(y => y.Id == x.PriceSourceReceivingLineId, ct);
            var receipt = await db.GoodsReceivings.AsNoTracking().SingleAsync(y => y.Id == source.ReceivingId, ct);
            if (source.MappingId != mapping.Id || receipt.Currency != po.Currency)
                throw new InvalidOperationException("HISTORICAL_PRICE_SOURCE_MISMATCH");
        }
        return mapping;
    }

    /// <summary>
    /// Readiness rules shared by MarkReadyAsync and SubmitAsync: an ACTIVE supplier and at least
    /// one active line. Each line needs a mapping that is still ACTIVE, of the same supplier and
    /// version and still pointing at the historical product, an ACTIVE current product and a
    /// consistent quantity conversion. The first failing line stops the check.
    /// </summary>
    private async Task ValidateReady(PurchaseOrder po, CancellationToken ct)
    {
        if ((await db.Suppliers.AsNoTracking().SingleAsync(x => x.Id == po.SupplierId, ct)).Status != SupplierStatus.ACTIVE)
            throw new InvalidOperationException("SUPPLIER_INACTIVE");
        var lines = await db.PurchaseOrderLines.Where(x => x.PurchaseOrderId == po.Id && !x.Removed).ToListAsync(ct);
        if (lines.Count == 0) throw new InvalidOperationException("EMPTY_PURCHASE_ORDER");
        foreach (var line in lines)
        {
            var mapping = await db.SupplierProductMappings.AsNoTracking().SingleAsync(x => x.Id == line.MappingId, ct);
            if (mapping.SupplierId != po.SupplierId || mapping.Status != SupplierMappingStatus.ACTIVE || mapping.Version != line.MappingVersion || mapping.ProductId != line.HistoricalProductId)
                throw new InvalidOperationException("MAPPING_STALE");
            if ((await db.Products.AsNoTracking().SingleAsync(x => x.Id == line.ProductId, ct)).Status != ProductStatus.ACTIVE)
                throw new InvalidOperationException("PRODUCT_INVALID");
            if (line.PackageMultiplier is not null && line.SupplierOrderQuantity * line.PackageMultiplier.Value != line.OrderedMerchandiseQuantity)
                throw new InvalidOperationException("QUANTITY_CONVERSION_CONFLICT");
        }
    }

    /// <summary>
    /// Cancels only while nothing has been received; an order with any received quantity must be
    /// closed instead. Before submission there are no fulfillment rows, so the totals are zero and
    /// the check passes.
    /// </summary>
    public async Task<PurchaseOrder> CancelAsync(CancelPurchaseOrderCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireManager(c.ActorRole);
        var fp = Hash(c);
        var prior = await Replay(c.OperationId, fp, ct);
        if (prior is not null) return prior;
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var po = await LockPo(c.PurchaseOrderId, ct);
        Version(po.Version, c.ExpectedVersion);
        var totals = await Totals(po.Id, ct);
        if (totals.Received > 0) throw new InvalidOperationException("PARTIAL_PO_MUST_CLOSE");
        po.Cancel(c.OperationId, c.Actor, c.Reason, clock.UtcNow);
        db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.CANCELLED, c.Actor, c.ActorRole, c.Reason, fp));
        await db.SaveChangesAsync(ct); await Hit(PurchaseOrderFailurePoint.AFTER_CANCEL, ct); await tx.CommitAsync(ct); return po;
    }

    /// <summary>
    /// Closes an order and passes the still-open quantity to the domain: ordered 10 and received 4
    /// gives 6, while an over-receipt such as 10 and 12 is floored at 0.
    /// </summary>
    public async Task<PurchaseOrder> CloseAsync(ClosePurchaseOrderCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        PurchaseOrderAuthorization.RequireManager(c.ActorRole);
        var fp = Hash(c);
        var prior = await Replay(c.OperationId, fp, ct);
        if (prior is not null) return prior;
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        var po = await LockPo(c.PurchaseOrderId, ct);
        Version(po.Version, c.ExpectedVersion);
        var totals = await Totals(po.Id, ct);
        po.Close(c.OperationId, c.Actor, c.Reason, Math.Max(0, totals.Ordered - totals.Received), clock.UtcNow);
        db.Add(Audit(po, c.OperationId, PurchaseOrderMutationAction.CLOSED, c.Actor, c.ActorRole, c.Reason, fp));
        await db.SaveChangesAsync(ct); await Hit(PurchaseOrderFailurePoint.AFTER_CLOSE, ct); await tx.CommitAsync(ct); return po;
    }


    /// <summary>
    /// Read-only detail for managers: the order, its active lines by Id, its fulfillment rows and
    /// its allocations in allocation-time order.
    /// </summary>
    public async Task<PurchaseOrderDetail> GetAsync(Guid tenantId, Guid id, PlatformRole role, CancellationToken ct = default)
    {
        Scope(tenantId); PurchaseOrderAuthorization.RequireManager(role);
        var po = await db.PurchaseOrders.AsNoTracking().SingleAsync(x => x.Id == id, ct);
        var lines = await db.PurchaseOrderLines.AsNoTracking().Where(x => x.PurchaseOrderId == id && !x.Removed).OrderBy(x => x.Id).ToListAsync(ct);
        var fulfillments = await db.PurchaseOrderLineFulfillments.AsNoTracking().Where(x => x.PurchaseOrderId == id).ToListAsync(ct);
        var allocations = await db.PurchaseOrderReceivingAllocations.AsNoTracking().Where(x => x.PurchaseOrderId == id).OrderBy(x => x.AllocatedAtUtc).ToListAsync(ct);
        return new PurchaseOrderDetail(po, lines, fulfillments, allocations);
    }

    /// <summary>
    /// The on-order quantity for one product in one store is computed entirely by
    /// ReceivingQuantityResolver.
    /// </summary>
    public async Task<ProductOnOrder> GetOnOrderAsync(Guid tenantId, Guid storeId, Guid productId, PlatformRole role, CancellationToken ct = default)
    {
        Scope(tenantId); PurchaseOrderAuthorization.RequireManager(role);
        var reserved = await ReceivingQuantityResolver.ActiveReservedIncomingQuantityAsync(db, tenantId, storeId, productId, ct);
        return new ProductOnOrder(tenantId, storeId, productId, reserved);
    }

    /// <summary>
    /// Lists open orders (SUBMITTED or PARTIALLY_RECEIVED), optionally filtered by store and
    /// supplier, soonest expected delivery first and then by reference. Page size is clamped to
    /// 1..500, so take 0 returns at most one row and take 1000 at most 500.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrder>> OpenAsync(Guid tenantId, Guid? storeId, Guid? supplierId, int skip, int take, PlatformRole role, CancellationToken ct = default)
    {
        Scope(tenantId); PurchaseOrderAuthorization.RequireStaff(role);
        var q = db.PurchaseOrders.AsNoTracking().Where(x => x.Status == PurchaseOrderStatus.SUBMITTED || x.Status == PurchaseOrderStatus.PARTIALLY_RECEIVED);
        if (storeId is not null) q = q.Where(x => x.StoreId == storeId);
        if (supplierId is not null) q = q.Where(x => x.SupplierId == supplierId);
        return await q.OrderBy(x => x.ExpectedDeliveryDate).ThenBy(x => x.Reference).Skip(skip).Take(Math.Clamp(take, 1, 500)).ToListAsync(ct);
    }

    /// <summary>
    /// Produces one row per allocation, comparing the line's expected gross unit price with the
    /// received line's gross unit price. An unknown expected price is reported first, then an
    /// unknown actual price, then a receipt in another currency; a difference is computed only when
    /// none of these apply.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseOrderPriceVariance>> PriceVarianceAsync(Guid tenantId, Guid poId, PlatformRole role, CancellationToken ct = default)
    {
        Scope(tenantId); PurchaseOrderAuthorization.RequireManager(role);
        var po = await db.PurchaseOrders.AsNoTracking().SingleAsync(x => x.Id == poId, ct);
        var rows = await (from allocation in db.PurchaseOrderReceivingAllocations.AsNoTracking()
            join line in db.PurchaseOrderLines.AsNoTracking() on allocation.PurchaseOrderLineId equals line.Id
            join receiving in db.GoodsReceivingLines.AsNoTracking() on allocation.GoodsReceivingLineId equals receiving.Id
            join receipt in db.GoodsReceivings.AsNoTracking() on receiving.ReceivingId equals receipt.Id
            where allocation.PurchaseOrderId == poId select new { allocation, line, receiving, receipt }).ToListAsync(ct);
        return rows.Select(x =>
        {
            if (x.line.ExpectedBruttoUnit is null) return new PurchaseOrderPriceVariance(
                x.line.Id, x.receiving.Id, x.allocation.Quantity, null, x.receiving.BruttoUnit, po.Currency, null, null, "EXPECTED_UNKNOWN");
            if (x.receiving.BruttoUnit is null) return new PurchaseOrderPriceVariance(x.line.Id, x.receiving.Id, x.allocation.Quantity,
                x.line.ExpectedBruttoUnit, null, po.Currency, null, null, "ACTUAL_UNKNOWN");
            if (x.receipt.Currency != po.Currency) return new PurchaseOrderPriceVariance(x.line.Id, x.receiving.Id, x.allocation.Quantity,
                x.line.ExpectedBruttoUnit, x.receiving.BruttoUnit, po.Currency, null, null, "CURRENCY_MISMATCH");
            // The difference is actual minus expected, and the percentage is a fraction of
            // expected, not multiplied by 100: expected 2.00 and actual 2.50 give 0.50 and 0.25,
            // labelled ACTUAL_HIGHER. An expected price of 0 leaves the percentage null.
            var difference = x.receiving.BruttoUnit - x.line.ExpectedBruttoUnit;
            var percentage = x.line.ExpectedBruttoUnit == 0 ? null : difference / x.line.ExpectedBruttoUnit;
            return new PurchaseOrderPriceVariance(x.line.Id, x.receiving.Id, x.allocation.Quantity, x.line.ExpectedBruttoUnit,
                x.receiving.BruttoUnit, po.Currency, difference, percentage,
                difference == 0 ? "MATCH" : difference > 0 ? "ACTUAL_HIGHER" : "ACTUAL_LOWER");
        }).ToArray();
    }

    /// <summary>
    /// Sums expected gross unit price times ordered merchandise quantity over active lines that
    /// have a price. Lines without one are counted, and the total is flagged complete only when
    /// that count is 0: lines of 3 at 2.00 and 5 at an unknown price give 6.00, incomplete, 1
    /// missing.
    /// </summary>
    public async Task<PurchaseOrderCommercialTotal> ExpectedTotalAsync(Guid tenantId, Guid poId, PlatformRole role, CancellationToken ct = default)
    {
        Scope(tenantId); PurchaseOrderAuthorization.RequireManager(role);
        var po = await db.PurchaseOrders.AsNoTracking().SingleAsync(x => x.Id == poId, ct);
        var lines = await db.PurchaseOrderLines.AsNoTracking().Where(x => x.PurchaseOrderId == poId && !x.Removed).ToListAsync(ct);
        var missing = lines.Count(x => x.ExpectedBruttoUnit is null);
        return new PurchaseOrderCommercialTotal(poId, po.Currency, lines.Where(x => x.ExpectedBruttoUnit is not null)
            .Sum(x => x.ExpectedBruttoUnit!.Value * x.OrderedMerchandiseQuantity), missing == 0, missing);
    }

    /// <summary>
    /// Recomputes the ordered quantity from active lines and the received quantity from
    /// allocations, independently of the fulfillment rows, and compares the result with the stored
    /// status.
    /// </summary>
    public async Task<PurchaseOrderReconciliation> ReconcileAsync(Guid tenantId, Guid poId, PlatformRole role, CancellationToken ct = default)
    {
        Scope(tenantId); PurchaseOrderAuthorization.RequireManager(role);
        var po = await db.PurchaseOrders.AsNoTracking().SingleAsync(x => x.Id == poId, ct);
        var lines = await db.PurchaseOrderLines.AsNoTracking().Where(x => x.PurchaseOrderId == poId && !x.Removed).ToListAsync(ct);
        var allocations = await db.PurchaseOrderReceivingAllocations.AsNoTracking().Where(x => x.PurchaseOrderId == poId).ToListAsync(ct);
        var ordered = lines.Sum(x => x.OrderedMerchandiseQuantity);
        var received = allocations.Sum(x => x.Quantity);
        var issues = new List<string>();
        if (received > ordered) issues.Add("OVER_ALLOCATED");
        // Nothing received means SUBMITTED, received at least ordered means RECEIVED, and anything
        // between means PARTIALLY_RECEIVED; ordered 10 and received 4 gives PARTIALLY_RECEIVED.
        // CANCELLED and CLOSED orders are exempt from the status comparison.
        var expected = received <= 0 ? PurchaseOrderStatus.SUBMITTED : received >= ordered ? PurchaseOrderStatus.RECEIVED : PurchaseOrderStatus.PARTIALLY_RECEIVED;
        if (po.Status is not (PurchaseOrderStatus.CANCELLED or PurchaseOrderStatus.CLOSED) && po.Status != expected) issues.Add($"STATUS:{po.Status}!={expected}");
        // OVER_ALLOCATED outranks a status mismatch, and the outstanding quantity is floored at 0.
        return new PurchaseOrderReconciliation(issues.Contains("OVER_ALLOCATED") ? PurchaseOrderReconciliationStatus.OVER_ALLOCATED : issues.Count > 0 ? PurchaseOrderReconciliationStatus.STATUS_MISMATCH : PurchaseOrderReconciliationStatus.MATCH, ordered, received, Math.Max(0, ordered - received), issues);
    }
    /// <summary>
    /// Sums an order's fulfillment rows; with none, as before submission, both totals are 0.
    /// </summary>
    private async Task<(decimal Ordered, decimal Received)> Totals(Guid poId, CancellationToken ct)
    {
        var fulfillments = await db.PurchaseOrderLineFulfillments.Where(x => x.PurchaseOrderId == poId).ToListAsync(ct);
        return (fulfillments.Sum(x => x.OriginalOrderedQuantity), fulfillments.Sum(x => x.ReceivedQuantity));
    }
    /// <summary>
    /// If an earlier audit row has this operation id, its stored fingerprint must equal the new
    /// one, or UnauthorizedAccessException is thrown; the earlier order is then reloaded tracked
    /// and returned.
    /// </summary>
    private async Task<PurchaseOrder?> Replay(Guid op, string fp, CancellationToken ct)
    {
        var prior = await db.PurchaseOrderMutations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == op, ct);
        if (prior is null) return null;
        Match(prior.ContextFingerprint, fp); return await db.PurchaseOrders.SingleAsync(x => x.Id == prior.PurchaseOrderId, ct);
    }
    /// <summary>
    /// The row lock is held until the surrounding transaction ends; SingleAsync throws if the id is
    /// unknown.
    /// </summary>
    private Task<PurchaseOrder> LockPo(Guid id, CancellationToken ct) => db.PurchaseOrders.FromSqlInterpolated($"SELECT * FROM jallavan.purchase_orders WHERE id={id} FOR UPDATE").SingleAsync(ct);
    /// <summary>
    /// SHA-256 over the System.Text.Json serialization of the value, as uppercase hex, so two
    /// commands match only if every serialized property matches.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    /// <summary>
    /// Reusing an operation id with different content is reported as an authorization failure, not
    /// as a conflict.
    /// </summary>
    private static void Match(string a, string b) { if (a != b) throw new UnauthorizedAccessException("Operation replay context mismatch."); }
    private static void MatchCreate(PurchaseOrder p, CreatePurchaseOrderDraftCommand c) { if (p.StoreId != c.StoreId || p.SupplierId != c.SupplierId || p.Source != c.Source || p.Currency != c.Currency.ToUpperInvariant()) throw new UnauthorizedAccessException("Create operation context mismatch."); }
    private static void Version(long actual, long expected) { if (actual != expected) throw new DbUpdateConcurrencyException("Stale Purchase Order version."); }
    /// <summary>
    /// Rejects the empty Guid and any tenant other than the one the context is bound to.
    /// </summary>
    private void Scope(Guid id) { if (id == Guid.Empty || db.TenantId != id) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
    private Task Hit(PurchaseOrderFailurePoint p, CancellationToken ct) => failures?.HitAsync(p, ct) ?? Task.CompletedTask;
    private static void CommercialAuth(PlatformRole role, PurchaseOrderLineInput x) { if (x.ExpectedNetUnit.HasValue || x.ExpectedBruttoUnit.HasValue || x.PriceSource != ExpectedPriceSource.MANUAL) PurchaseOrderAuthorization.RequireManager(role); }
    /// <summary>
    /// Builds the audit row without adding it to the context; its timestamp comes from the system
    /// clock, not from the injected IClock.
    /// </summary>
    private static PurchaseOrderMutation Audit(PurchaseOrder po, Guid op, PurchaseOrderMutationAction action, string actor, PlatformRole role, string reason, string fp, Guid? lineId = null) =>
        new(po, op, action, actor, role, reason, fp, DateTimeOffset.UtcNow, lineId);
    /// <summary>
    /// XORs the bytes of two Guids, so the same inputs always give the same Guid and swapping a and
    /// b gives the same result.
    /// </summary>
    internal static Guid Child(Guid a, Guid b) { Span<byte> left = stackalloc byte[16], right = stackalloc byte[16]; a.TryWriteBytes(left); b.TryWriteBytes(right); for (var i = 0; i < 16; i++) left[i] ^= right[i]; return new Guid(left); }
}
