/*
 * Computes reorder suggestions for the products of one store and persists what follows from them:
 * layered reorder policies, reorder advisories and draft purchase orders, all through one
 * FoundationDbContext. Most public entry points first check the tenant with Scope, then the
 * actor's role, then the SMART_REORDER feature when a feature service is injected. ResolvePolicies
 * layers tenant, store, product and store-product policy rows. LoadCalculations combines those
 * policies with demand, stock, open orders, supplier mappings and receiving costs into one
 * ReorderSuggestionResult per product. EvaluateAsync and CreatePurchaseOrderDraftAsync recompute
 * that result and compare its Fingerprint with a stored advisory, so an advisory only counts while
 * its evidence is unchanged. Writes run in explicit transactions, with an optional failure hook
 * between SaveChanges and commit.
 */
using System.Data;
using System.Data.Common;
using System.Linq.Expressions;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Npgsql;
using NpgsqlTypes;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Stateless apart from its injected services, so each call reads fresh data from the context and
/// recomputes its results.
/// </summary>
public sealed class EfReorderService
{
    /// <summary>
    /// One row per product and local business day from ReadDailyDemand, holding the quantities
    /// summed over that day's sales, returns and promotion-priced portions.
    /// </summary>
    private sealed record DemandRow(Guid ProductId, DateOnly Day, decimal Sold, decimal Returned, decimal Promotion);

    /// <summary>
    /// Latest priced merchandise receiving line for one supplier mapping, with its BruttoUnit cost,
    /// the receiving's currency and finalization time, and Stale set when that time is more than 90
    /// days before clock.UtcNow.
    /// </summary>
    private sealed record CostRow(Guid ReceivingLineId, decimal Cost, string Currency, DateTimeOffset ObservedAt, bool Stale);

    /// <summary>
    /// Every query goes through this context; Scope compares its TenantId with the tenant of each
    /// request.
    /// </summary>
    private readonly FoundationDbContext db;
    private readonly IClock clock;
    /// <summary>
    /// Optional hook called by Hit after a SaveChanges and before the matching commit; when it is
    /// null, Hit returns a completed task.
    /// </summary>
    private readonly IReorderFailureInjector? failures;
    /// <summary>
    /// When this is null, no feature gating is done and every call proceeds past the role check.
    /// </summary>
    private readonly IEffectiveFeatureService? features;

    public EfReorderService(
        FoundationDbContext db,
        IClock clock,
        IReorderFailureInjector? failures = null,
        IEffectiveFeatureService? features = null)
    {
        this.db = db;
        this.clock = clock;
        this.failures = failures;
        this.features = features;
    }

    /// <summary>Create or update one Reorder Policy at its exact scope, idempotent per operation.</summary>
    public async Task<ReorderPolicy> SetPolicyAsync(SetReorderPolicyCommand c, CancellationToken ct = default)
    {
        // The tenant check runs before any read, so a request for another tenant fails before
        // touching data.
        Scope(c.TenantId);
        ReorderAuthorization.RequireManager(c.Actor);
        if (features is not null) await features.RequireEnabledAsync(c.TenantId, c.StoreId, "SMART_REORDER", clock.UtcNow, ct);
        ReorderPolicy.ValidateScope(c.Scope, c.StoreId, c.ProductId);
        c.Values.Validate(true);
        // OperationId is the idempotency key looked up below, so an empty value is refused before
        // any lookup.
        if (c.OperationId == Guid.Empty) throw new ArgumentException();
        // Fingerprint of the request content; a replay with the same OperationId must produce the
        // same hash, otherwise Match rejects it.
        var fp = Hash(new { c.Scope, c.StoreId, c.ProductId, c.Values, c.Actor, c.Reason });
        // The replay lookup runs before the transaction opens; a repeated operation returns the
        // stored policy without writing anything.
        var prior = await db.ReorderPolicyMutations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (prior is not null)
        {
            // Throws when the same OperationId arrives with different scope, values, actor or
            // reason.
            Match(prior.ContextFingerprint, fp);
            return await db.ReorderPolicies.AsNoTracking().SingleAsync(x => x.Id == prior.PolicyId, ct);
        }
        // Serializable isolation keeps the existence checks, the policy read and the write below
        // consistent against concurrent writers.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // A store or product id that the context cannot find is reported as outside the tenant,
        // not as missing.
        if ((c.StoreId.HasValue && !await db.Stores.AnyAsync(x => x.Id == c.StoreId, ct)) ||
            (c.ProductId.HasValue && !await db.Products.AnyAsync(x => x.Id == c.ProductId, ct)))
            throw new UnauthorizedAccessException("Reorder policy scope does not belong to Tenant.");
        // At most one policy is expected per exact combination of scope, store and product;
        // SingleOrDefault throws if several match.
        var policy = await db.ReorderPolicies.SingleOrDefaultAsync(x =>
            x.Scope == c.Scope && x.StoreId == c.StoreId && x.ProductId == c.ProductId, ct);
        // The previous values are stored in the mutation as JSON, or as the literal text null when
        // the policy is being created.
        var before = policy is null ? "null" : JsonSerializer.Serialize(policy.Values);
        var action = policy is null ? ReorderPolicyMutationAction.CREATED : ReorderPolicyMutationAction.UPDATED;
        if (policy is null)
        {
            // A caller that sends an ExpectedVersion is asserting that the policy already exists,
            // so a create with one fails as a concurrency conflict.
            if (c.ExpectedVersion.HasValue) throw new DbUpdateConcurrencyException("Policy does not yet exist.");
            policy = new ReorderPolicy(c.TenantId, c.Scope, c.StoreId, c.ProductId, c.Values, c.OperationId, c.Actor.Reference, clock.UtcNow);
            db.Add(policy);
        }
        else
        {
            // An update needs the exact current version: a null ExpectedVersion never equals a
            // stored version, so an update sent without one also throws.
            if (c.ExpectedVersion != policy.Version) throw new DbUpdateConcurrencyException("Stale Reorder Policy version.");
            policy.Update(c.Values, c.OperationId, c.Actor.Reference, clock.UtcNow);
        }
        // Each change adds an audit row with the action, the actor, the before and after values
        // and the request fingerprint that the replay check reads.
        db.Add(new ReorderPolicyMutation(policy, c.OperationId, action, c.Actor.Reference, c.Actor.Role, c.Reason, fp,
            before, JsonSerializer.Serialize(policy.Values), clock.UtcNow));
        // The order is save, then failure hook, then commit; if the hook throws, the transaction
        // is disposed without a commit and the writes are rolled back.
        await db.SaveChangesAsync(ct); await Hit(ReorderFailurePoint.AFTER_POLICY_WRITE, ct); await tx.CommitAsync(ct);
        return policy;
    }

    /// <summary>Evaluate the current reorder need and keep one persisted advisory in line with its evidence.</summary>
    public async Task<(ReorderSuggestionResult Result, CommercialAdvisory? Advisory)> EvaluateAsync(
        EvaluateReorderAdvisoryCommand c,
        CancellationToken ct = default)
    {
        Scope(c.TenantId);
        ReorderAuthorization.RequireManager(c.Actor);
        if (features is not null) await features.RequireEnabledAsync(c.TenantId, c.StoreId, "SMART_REORDER", clock.UtcNow, ct);
        // The suggestion is computed through the public CalculateAsync, which repeats the scope,
        // role and feature checks before evaluating at the current time.
        var result = await CalculateAsync(new CalculateReorderSuggestionCommand(
            c.TenantId, c.StoreId, c.ProductId, c.Actor), ct);
        // Only these three states lead to a persisted advisory; every other state clears the
        // active advisories instead.
        bool actionable = result.State is ReorderResultState.SUGGEST_ORDER or ReorderResultState.SUPPLIER_SELECTION_REQUIRED or ReorderResultState.PACKAGE_REVIEW_REQUIRED;
        // The fingerprint covers the evidence fields listed in Fingerprint, so a change in any of
        // them leads to a new advisory.
        var fp = Fingerprint(result);
        // ReadCommitted is enough here because the advisory lock below serializes evaluations of
        // the same tenant, store and product.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The transaction-scoped Postgres advisory lock is keyed on a hash of tenant, store,
        // product and a fixed suffix, and it is released when the transaction ends, so concurrent
        // evaluations of one product queue behind each other.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtextextended({c.TenantId.ToString() + c.StoreId + c.ProductId + "REORDER"},0))", ct);
        // All reorder advisories for the product are loaded, including dismissed and obsolete
        // ones, so a matching fingerprint is found whatever its status.
        var current = await db.CommercialAdvisories.Where(x =>
            x.StoreId == c.StoreId && x.ProductId == c.ProductId &&
            x.Type == CommercialAdvisoryType.REORDER_SUGGESTION).ToListAsync(ct);
        // Marks one advisory obsolete and records a system mutation; the mutation id is derived
        // from the operation id and the advisory id, so each advisory obsoleted in one operation
        // gets its own id.
        void Obsolete(CommercialAdvisory old, string reason)
        {
            old.Obsolete(clock.UtcNow);
            db.Add(new CommercialAdvisoryMutation(old, Child(c.OperationId, old.Id), CommercialAdvisoryMutationAction.OBSOLETE,
                "system:reorder-evaluator", PlatformRole.ADMIN, reason,
                CommercialAdvisoryStatus.ACTIVE, CommercialAdvisoryStatus.OBSOLETE, clock.UtcNow));
        }
        // With no actionable need, every active advisory is retired and no advisory is returned.
        if (!actionable)
        {
            foreach (var old in current.Where(x => x.Status == CommercialAdvisoryStatus.ACTIVE)) Obsolete(old, "No current actionable reorder need");
            await db.SaveChangesAsync(ct); await Hit(ReorderFailurePoint.AFTER_ADVISORY_OBSOLETE, ct); await tx.CommitAsync(ct);
            return (result, null);
        }
        // SingleOrDefault throws if two stored advisories share this fingerprint.
        var sameCurrent = current.SingleOrDefault(x => x.EvidenceFingerprint == fp);
        // Unchanged evidence writes nothing. A matching advisory that is no longer active, for
        // example one that was dismissed, is not regenerated, so the caller gets null instead of a
        // new advisory; an active advisory raised on other evidence since is still superseded.
        if (sameCurrent is not null)
        {
            foreach (var old in current.Where(x => x.Status == CommercialAdvisoryStatus.ACTIVE && x != sameCurrent))
                Obsolete(old, "Superseded by materially changed reorder evidence");
            // Saves only the obsoletions of other active advisories; no new advisory is written
            // for unchanged evidence.
            await db.SaveChangesAsync(ct);
            if (sameCurrent.Status == CommercialAdvisoryStatus.ACTIVE) await tx.CommitAsync(ct);
            else await tx.CommitAsync(ct);
            return (result, sameCurrent.Status == CommercialAdvisoryStatus.ACTIVE ? sameCurrent : null);
        }
        // From here on the evidence is new, so every active advisory is retired before the
        // replacement is added.
        foreach (var old in current.Where(x => x.Status == CommercialAdvisoryStatus.ACTIVE))
            Obsolete(old, "Superseded by materially changed reorder evidence");
        // The supplier option that the calculation selected, or null when it selected no mapping.
        var selectedSupplier = result.SupplierAlternatives.SingleOrDefault(x => x.MappingId == result.MappingId);
        // A versioned JSON snapshot of the calculation, kept in the advisory's evidence so the
        // advisory shows what it was raised on.
        var envelope = JsonSerializer.Serialize(new
        {
            version = "jallavan.reorder-advisory.v1", result.StoreId, result.ProductId, result.Policy,
            result.Velocity, result.InventoryMode, result.OnHand, result.BalanceVersion, result.OnOrder,
            result.PreparedOrderQuantity, result.LeadTimeDays, result.TargetCoverageDays, result.ProjectedDemand,
            result.RawReorderNeed, result.RawSuggestedMerchandiseQuantity, result.SupplierId, result.MappingId,
            result.PackageMultiplier, result.SuggestedSupplierQuantity, result.SuggestedMerchandiseQuantity,
            result.PackageOvershoot, result.DaysOfCover, result.EffectiveDaysOfCover, result.Urgency,
            result.Limitations, result.EvaluatedAt
        });
        // The receiving line reference is looked up only when the selected option carries a cost;
        // the option was found by MappingId, so MappingId is non-null whenever this lookup runs.
        var evidence = new CommercialAdvisoryEvidence(
            selectedSupplier?.HistoricalUnitCost is null ? null : (await LatestReceivingLine(result.MappingId!.Value, ct)),
            null, selectedSupplier?.HistoricalUnitCost, null, selectedSupplier?.Currency,
            null, null, null, null, null, null, "SMART_REORDER_HISTORICAL_COST", envelope);
        // Severity follows urgency, and the fingerprint stored here is what later evaluations and
        // draft creation compare against.
        var advisory = new CommercialAdvisory(c.TenantId, c.StoreId, c.ProductId, CommercialAdvisoryType.REORDER_SUGGESTION,
            Severity(result), fp, result.Policy.MaterialVersion, null, null, result.SupplierId, result.MappingId, evidence, clock.UtcNow);
        // The creation mutation is attributed to the calling actor, while obsoletions are
        // attributed to the system evaluator.
        db.AddRange(advisory, new CommercialAdvisoryMutation(
            advisory, Child(c.OperationId, advisory.Id), CommercialAdvisoryMutationAction.CREATED,
            c.Actor.Reference, c.Actor.Role, null, null, CommercialAdvisoryStatus.ACTIVE, clock.UtcNow));
        // The same save, failure hook and commit order as the other writes, so a failing hook
        // leaves neither the obsoletions nor the new advisory behind.
        await db.SaveChangesAsync(ct); await Hit(ReorderFailurePoint.AFTER_ADVISORY_WRITE, ct); await tx.CommitAsync(ct);
        return (result, advisory);
    }

    /// <summary>
    /// Uses the same filter and ordering as ReadLatestCosts: the newest finalized merchandise line
    /// with a BruttoUnit for the mapping, ties broken by the higher line id, or null when there is
    /// none.
    /// </summary>
    private async Task<Guid?> LatestReceivingLine(Guid mapping, CancellationToken ct) =>
        await db.GoodsReceivingLines.AsNoTracking()
            .Join(db.GoodsReceivings.AsNoTracking(), l => l.ReceivingId, h => h.Id, (l, h) => new { l, h })
            .Where(x => x.l.MappingId == mapping && x.l.Classification == ReceivingLineClassification.MERCHANDISE && x.l.BruttoUnit != null)
            .OrderByDescending(x => x.h.FinalizedAtUtc).ThenByDescending(x => x.l.Id)
            .Select(x => (Guid?)x.l.Id).FirstOrDefaultAsync(ct);

    /// <summary>Dismiss one visible advisory through the commercial advisory lifecycle.</summary>
    public Task<CommercialAdvisory> DismissAsync(DismissCommercialAdvisoryCommand c, CancellationToken ct = default) =>
        new EfCommercialIntelligenceService(db, clock).DismissAsync(c, ct);

    /// <summary>Create one explicit Draft Purchase Order from a current Supplier-specific reorder calculation.</summary>
    public async Task<(PurchaseOrder? Order, ReorderSuggestionResult Current, bool OutcomeChanged)> CreatePurchaseOrderDraftAsync(
        CreatePurchaseOrderDraftFromReorderCommand c, CancellationToken ct = default)
    {
        // Draft creation is gated on both features when a feature service is present.
        Scope(c.TenantId);
        ReorderAuthorization.RequireManager(c.Actor);
        if (features is not null)
        {
            await features.RequireEnabledAsync(c.TenantId, c.StoreId, "SMART_REORDER", clock.UtcNow, ct);
            await features.RequireEnabledAsync(c.TenantId, c.StoreId, "PURCHASE_ORDERS", clock.UtcNow, ct);
        }
        // The requested mapping is passed as the explicit mapping, so only that mapping is loaded
        // and the supplier alternatives hold at most this one option.
        var current = await CalculateAsync(new(c.TenantId, c.StoreId, c.ProductId, c.Actor, c.MappingId), ct);
        // SingleAsync throws when the advisory does not exist for this store, product and type.
        var advisory = await db.CommercialAdvisories.AsNoTracking().SingleAsync(x =>
            x.Id == c.AdvisoryId && x.Type == CommercialAdvisoryType.REORDER_SUGGESTION &&
            x.StoreId == c.StoreId && x.ProductId == c.ProductId, ct);
        // The draft is refused, with OutcomeChanged set to true, unless the advisory is still
        // active, its fingerprint matches a fresh calculation, and the state is SUGGEST_ORDER.
        // Limitations or review states do not qualify here.
        if (advisory.Status != CommercialAdvisoryStatus.ACTIVE || advisory.EvidenceFingerprint != Fingerprint(current) || current.State != ReorderResultState.SUGGEST_ORDER)
            return (null, current, true);
        // An earlier order created with the same OperationId is returned rather than creating a
        // second one, provided it was made for the same advisory, store, product and mapping.
        var replay = await db.PurchaseOrders.SingleOrDefaultAsync(x => x.CreateOperationId == c.OperationId, ct);
        if (replay is not null)
        {
            // The replayed order is expected to have a single line that has not been removed.
            var replayLine = await db.PurchaseOrderLines.AsNoTracking()
                .SingleOrDefaultAsync(x => x.PurchaseOrderId == replay.Id && !x.Removed, ct);
            // A context mismatch returns no order with OutcomeChanged set to true instead of
            // throwing; a missing line also lands here, because its null ProductId never equals
            // the requested one.
            if (replay.Source != PurchaseOrderSource.SMART_REORDER || replay.SourceAdvisoryId != c.AdvisoryId ||
                replay.StoreId != c.StoreId || replayLine?.ProductId != c.ProductId || replayLine.MappingId != c.MappingId)
                return (null, current, true);
            return (replay, current, false);
        }
        // Single throws if the requested mapping is not among the recalculated alternatives.
        var option = current.SupplierAlternatives.Single(x => x.MappingId == c.MappingId);
        // Serializable so the active-status reads below and the inserts see one consistent state.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Mapping, supplier and store are read again inside the transaction and must still be
        // active; SingleAsync throws otherwise.
        var mapping = await db.SupplierProductMappings.SingleAsync(x =>
            x.Id == c.MappingId && x.ProductId == c.ProductId && x.Status == SupplierMappingStatus.ACTIVE, ct);
        var supplier = await db.Suppliers.SingleAsync(x => x.Id == mapping.SupplierId && x.Status == SupplierStatus.ACTIVE, ct);
        var store = await db.Stores.SingleAsync(x => x.Id == c.StoreId && x.Status == RecordStatus.ACTIVE, ct);
        // The order is created in the tenant's currency.
        var tenant = await db.Tenants.SingleAsync(x => x.Id == c.TenantId, ct);
        // The supplier and store details are serialized into the order as snapshots taken at
        // creation time.
        var po = new PurchaseOrder(
            c.TenantId, c.StoreId, supplier.Id, PurchaseOrderSource.SMART_REORDER, c.AdvisoryId, tenant.Currency,
            c.OperationId, c.Actor.Reference, clock.UtcNow, null, internalNote: c.Note, supplierNote: null,
            supplierSnapshot: JsonSerializer.Serialize(new { id = supplier.Id, legal = supplier.LegalName, display = supplier.DisplayName, account = supplier.AccountReference }),
            storeSnapshot: JsonSerializer.Serialize(new { id = store.Id, name = store.Name, address = store.Address }));
        // The header mutation uses the client OperationId, and its hash covers store, product,
        // advisory and mapping.
        db.AddRange(po, new PurchaseOrderMutation(po, c.OperationId, PurchaseOrderMutationAction.CREATED, c.Actor.Reference, c.Actor.Role, "Explicit Draft from Smart Reorder", Hash(new { c.StoreId, c.ProductId, c.AdvisoryId, c.MappingId }), clock.UtcNow));
        // The cost row is read only when the option has a historical cost; GetValueOrDefault
        // yields null when the mapping has no priced receiving.
        var cost = option.HistoricalUnitCost.HasValue ? (await ReadLatestCosts([mapping.Id], ct)).GetValueOrDefault(mapping.Id) : null;
        // The quantities can be dereferenced because SUGGEST_ORDER is only reached when the
        // selected option has a supplier quantity, and the merchandise quantity is set together
        // with it. The price source is HISTORICAL_RECEIVING only when a receiving line was found.
        var line = new PurchaseOrderLine(
            po, mapping.Id, mapping.Version, c.ProductId, c.ProductId, mapping.SupplierItemCode,
            JsonSerializer.Serialize(new { id = c.ProductId }), mapping.SupplierDescription, mapping.SupplierBarcode,
            current.SuggestedSupplierQuantity!.Value, mapping.OrderUnit, mapping.PackageMultiplier,
            current.SuggestedMerchandiseQuantity!.Value, null, null, option.HistoricalUnitCost,
            cost?.ReceivingLineId is null ? ExpectedPriceSource.MANUAL : ExpectedPriceSource.HISTORICAL_RECEIVING,
            cost?.ReceivingLineId, cost?.ObservedAt, option.HistoricalCostStale ? "STALE" : "HISTORICAL",
            mapping.DrsEvidence,
            $"Smart Reorder advisory {c.AdvisoryId}; policy {current.Policy.MaterialVersion}");
        // The line mutation id combines the operation id and the new line id through Child, so it
        // differs from the header mutation's id.
        db.AddRange(line, new PurchaseOrderMutation(po, Child(c.OperationId, line.Id), PurchaseOrderMutationAction.LINE_ADDED,
            c.Actor.Reference, c.Actor.Role, "Smart Reorder quantity prefill", Hash(new { line.Id, current.SuggestedSupplierQuantity, current.SuggestedMerchandiseQuantity }),
            clock.UtcNow, line.Id));
        // Header, line and both mutations are saved together; a throwing failure hook leaves the
        // transaction uncommitted, so none of them remain.
        await db.SaveChangesAsync(ct); await Hit(ReorderFailurePoint.AFTER_PO_DRAFT_HEADER, ct); await tx.CommitAsync(ct);
        return (po, current, false);
    }

    /// <summary>Resolve the effective reorder policy for one Product in one Store.</summary>
    public async Task<EffectiveReorderPolicy> ResolvePolicyAsync(
        Guid tenantId, Guid storeId, Guid productId, ReorderActor actor, CancellationToken ct = default)
    {
        Scope(tenantId);
        ReorderAuthorization.RequireManager(actor);
        if (features is not null) await features.RequireEnabledAsync(tenantId, storeId, "SMART_REORDER", clock.UtcNow, ct);
        // ResolvePolicies adds an entry for every requested id, so the indexer below finds this
        // product.
        var dictionary = await ResolvePolicies(tenantId, storeId, [productId], ct);
        return dictionary[productId];
    }

    /// <summary>Deterministically calculate complete product-local Decimal sales velocity.</summary>
    public async Task<SalesVelocityResult> GetProductSalesVelocityAsync(
        Guid tenantId, Guid storeId, Guid productId, ReorderActor actor,
        DateTimeOffset? at = null, ReorderDemandBasis? basis = null, int? lookbackDays = null,
        int? minimumHistoryDays = null, bool? includeCurrentDay = null, CancellationToken ct = default)
    {
        Scope(tenantId);
        // Reading velocity needs only staff rights, while policy changes, evaluation and drafting
        // require a manager.
        ReorderAuthorization.RequireStaff(actor);
        if (features is not null) await features.RequireEnabledAsync(tenantId, storeId, "SMART_REORDER", clock.UtcNow, ct);
        var resolved = (await ResolvePolicies(tenantId, storeId, [productId], ct))[productId];
        // The optional arguments override only these four fields; MaterialVersion and provenance
        // still describe the stored policies.
        var policy = resolved with
        {
            DemandBasis = basis ?? resolved.DemandBasis,
            LookbackDays = lookbackDays ?? resolved.LookbackDays,
            MinimumHistoryDays = minimumHistoryDays ?? resolved.MinimumHistoryDays,
            IncludeCurrentIncompleteDay = includeCurrentDay ?? resolved.IncludeCurrentIncompleteDay
        };
        // Passing the adjusted policy means LoadCalculations does not resolve policies again.
        var result = await LoadCalculations(tenantId, storeId, [productId], actor, at ?? clock.UtcNow,
            new Dictionary<Guid, EffectiveReorderPolicy> { [productId] = policy }, null, ct);
        return result[productId].Velocity;
    }

    /// <summary>Calculate one fully explained, non-mutating reorder suggestion for a Product.</summary>
    public async Task<ReorderSuggestionResult> CalculateAsync(
        CalculateReorderSuggestionCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        ReorderAuthorization.RequireStaff(c.Actor);
        if (features is not null)
            await features.RequireEnabledAsync(c.TenantId, c.StoreId, "SMART_REORDER", clock.UtcNow, ct);
        var policies = await ResolvePolicies(c.TenantId, c.StoreId, [c.ProductId], ct);
        // The evaluation time defaults to now; a supplied time moves the local day and therefore
        // the demand window.
        return (await LoadCalculations(c.TenantId, c.StoreId, [c.ProductId], c.Actor, c.EvaluationTime ?? clock.UtcNow, policies, c.MappingId, ct))[c.ProductId];
    }

    /// <summary>Project the paged Store reorder list.</summary>
    public async Task<IReadOnlyList<StoreReorderItem>> GetStoreReorderListAsync(
        Guid tenantId, Guid storeId, ReorderActor actor, int skip = 0, int take = 500,
        DateTimeOffset? at = null, CancellationToken ct = default)
    {
        Scope(tenantId);
        ReorderAuthorization.RequireStaff(actor);
        if (features is not null)
            await features.RequireEnabledAsync(tenantId, storeId, "SMART_REORDER", clock.UtcNow, ct);
        // One instant is used for the whole list, so every row is computed against the same local
        // day.
        var moment = at ?? clock.UtcNow;
        // Only products with an inventory balance in this store are listed.
        var waiting = db.InventoryBalances.AsNoTracking()
            .Where(x => x.StoreId == storeId)
            .Select(x => x.ProductId);
        // A product is listed only if it is active, has a balance in this store, and has an active
        // mapping to an active supplier with at least one priced merchandise receiving line.
        // Ordering by id gives stable paging; the state filter is applied after paging, so a page
        // can return fewer than take items.
        var eligible = await db.Products.AsNoTracking().Where(x =>
            x.Status == ProductStatus.ACTIVE && waiting.Contains(x.Id) &&
            db.SupplierProductMappings.Any(m => m.ProductId == x.Id &&
                m.Status == SupplierMappingStatus.ACTIVE &&
                db.Suppliers.Any(s => s.Id == m.SupplierId && s.Status == SupplierStatus.ACTIVE) &&
                db.GoodsReceivingLines.AsNoTracking().Join(db.GoodsReceivings.AsNoTracking(), l => l.ReceivingId, h => h.Id,
                    (l, h) => new { l, h }).Any(j => j.l.MappingId == m.Id &&
                        j.l.Classification == ReceivingLineClassification.MERCHANDISE && j.l.BruttoUnit != null)))
            .OrderBy(x => x.Id).Skip(skip).Take(take).Select(x => x.Id).ToArrayAsync(ct);
        // Policies and calculations are loaded once for the whole page rather than per product.
        var policies = await ResolvePolicies(tenantId, storeId, eligible, ct);
        var allEvaluationResults = await LoadCalculations(tenantId, storeId, eligible, actor, moment, policies, null, ct);
        // Advisories of every status are read, so a dismissed advisory is still shown alongside
        // its product.
        var advisories = await db.CommercialAdvisories.AsNoTracking().Where(x =>
            x.StoreId == storeId && eligible.Contains(x.ProductId) &&
            x.Type == CommercialAdvisoryType.REORDER_SUGGESTION).ToListAsync(ct);
        // Only actionable states are returned, matching the states for which EvaluateAsync keeps
        // an advisory.
        return allEvaluationResults.Values
            .Where(x => x.State is ReorderResultState.SUGGEST_ORDER or ReorderResultState.SUPPLIER_SELECTION_REQUIRED or ReorderResultState.PACKAGE_REVIEW_REQUIRED)
            .Select(x =>
            {
                // The newest advisory by creation time is attached, whatever its status.
                var advisory = advisories.Where(y => y.ProductId == x.ProductId)
                    .OrderByDescending(y => y.CreatedAtUtc).FirstOrDefault();
                return new StoreReorderItem(x, advisory?.Id, advisory?.Status);
            })
            .OrderByDescending(x => x.Suggestion.Urgency)
            .ThenBy(x => x.Suggestion.DaysOfCover ?? decimal.MaxValue)
            .ThenBy(x => x.Suggestion.ProductId)
            .ToList();
    }

    /// <summary>
    /// Calculates the suggestion of each product from the store's own records: daily sales and
    /// returns in the policy's lookback window (ReadDailyDemand), the inventory balance and
    /// policy, quantities already on order (submitted orders) and prepared (draft or ready orders),
    /// and the active supplier mappings with their latest accepted receiving cost. The raw need is
    /// the demand over lead time plus coverage, plus safety stock, minus everything on hand or
    /// coming; each supplier option rounds it to whole packages under the policy's rules, and the
    /// policy's supplier resolution picks one option.
    /// </summary>
    private async Task<Dictionary<Guid, ReorderSuggestionResult>> LoadCalculations(
        Guid tenantId, Guid storeId, Guid[] productIds, ReorderActor actor, DateTimeOffset at,
        IReadOnlyDictionary<Guid, EffectiveReorderPolicy>? policies, Guid? explicitMapping, CancellationToken ct)
    {
        // The store must belong to the tenant; SingleAsync throws otherwise.
        var store = await db.Stores.AsNoTracking().SingleAsync(x => x.TenantId == tenantId && x.Id == storeId, ct);
        var tenant = await db.Tenants.AsNoTracking().SingleAsync(x => x.Id == tenantId, ct);
        // The local business day comes from the store's time zone, so an instant late in the UTC
        // evening can already fall on the next local day; an unknown time zone id makes
        // FindSystemTimeZoneById throw.
        var localDay = DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(at, TimeZoneInfo.FindSystemTimeZoneById(store.Timezone)).DateTime);
        // A product missing from this dictionary later yields PRODUCT_INACTIVE.
        var products = await db.Products.AsNoTracking().Where(x => x.TenantId == tenantId && productIds.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        // Policies are resolved here only when the caller did not pass them.
        policies ??= await ResolvePolicies(tenantId, storeId, productIds, ct);
        // The demand window of each product ends at the start of the local business day, or at
        // its end when the policy counts the current incomplete day.
        var windows = productIds.ToDictionary(id => id, id =>
        {
            var p = policies[id];
            var end = p.IncludeCurrentIncompleteDay ? localDay.AddDays(1) : localDay;
            return (Start: end.AddDays(-p.LookbackDays), End: end);
        });
        // A single query covers the union of all windows, and each product's rows are filtered to
        // its own window below. The empty-array guard is needed because Min and Max throw on an
        // empty sequence.
        var demand = productIds.Length == 0 ? [] : await ReadDailyDemand(tenantId, storeId, productIds,
            windows.Values.Min(x => x.Start), windows.Values.Max(x => x.End), store.Timezone, ct);
        // The earliest stock movement per product marks where its usable history begins.
        var firstMovement = await db.InventoryMovements.AsNoTracking().Where(x => x.StoreId == storeId && productIds.Contains(x.ProductId))
            .GroupBy(x => x.ProductId).Select(g => new { ProductId = g.Key, First = g.Min(x => x.OccurredAt) }).ToDictionaryAsync(x => x.ProductId, x => x.First, ct);
        var balances = await db.InventoryBalances.AsNoTracking().Where(x => x.StoreId == storeId && productIds.Contains(x.ProductId)).ToDictionaryAsync(x => x.ProductId, ct);
        var modes = await new EfInventoryPolicyResolver(db).ResolveAsync(tenantId, storeId, productIds, ct);
        // Lines on DRAFT or READY orders count as prepared quantity, separate from the on-order
        // quantity, so stock already being drafted lowers the need.
        var prepared = await (from o in db.PurchaseOrders.AsNoTracking()
                              join l in db.PurchaseOrderLines.AsNoTracking() on o.Id equals l.PurchaseOrderId
                              where o.StoreId == storeId && productIds.Contains(l.ProductId) && !l.Removed &&
                                    (o.Status == PurchaseOrderStatus.DRAFT || o.Status == PurchaseOrderStatus.READY)
                              select new { l.ProductId, l.OrderedMerchandiseQuantity }).ToListAsync(ct);
        // When an explicit mapping is given, only that mapping is loaded, which narrows both the
        // options and the cost lookup.
        var mappings = await (from m in db.SupplierProductMappings.AsNoTracking()
                              join s in db.Suppliers.AsNoTracking() on m.SupplierId equals s.Id
                              where productIds.Contains(m.ProductId) && m.Status == SupplierMappingStatus.ACTIVE && s.Status == SupplierStatus.ACTIVE &&
                                    (explicitMapping == null || m.Id == explicitMapping)
                              select m).ToListAsync(ct);
        var costs = await ReadLatestCosts(mappings.Select(x => x.Id).ToArray(), ct);
        var result = new Dictionary<Guid, ReorderSuggestionResult>();
        foreach (var id in productIds)
        {
            var p = policies[id];
            var (start, end) = windows[id];
            // The end bound is exclusive, so the window covers exactly LookbackDays days.
            var rows = demand.Where(x => x.ProductId == id && x.Day >= start && x.Day < end).ToList();
            var sold = rows.Sum(x => x.Sold); var returned = rows.Sum(x => x.Returned); var promotion = rows.Sum(x => x.Promotion);
            // Under any basis other than gross sales, returns are subtracted and floored at zero;
            // for example, 30 sold and 5 returned plan on 25, while 3 sold and 5 returned plan on
            // 0.
            var planning = p.DemandBasis == ReorderDemandBasis.GROSS_SALES_QUANTITY ? sold : Math.Max(0m, sold - returned);
            // Only days since the product's first stock movement in this store count as history.
            var historyStart = firstMovement.TryGetValue(id, out var first)
                ? DateOnly.FromDateTime(TimeZoneInfo.ConvertTime(first, TimeZoneInfo.FindSystemTimeZoneById(store.Timezone)).DateTime) : end;
            // History counts from the later of the window start and the first movement; for
            // example, a window from D minus 28 to D with the first movement at D minus 10 gives
            // 10 eligible days.
            var eligibleDays = Math.Max(0, end.DayNumber - (historyStart > start ? historyStart : start).DayNumber);
            var velocityState = eligibleDays >= p.MinimumHistoryDays ? ReorderVelocityState.ELIGIBLE : ReorderVelocityState.INSUFFICIENT_HISTORY;
            // Demand is averaged over eligible days, not over the whole lookback; 25 units over 10
            // days gives 2.5 a day.
            var average = eligibleDays > 0 ? planning / eligibleDays : 0m;
            var velocityLimitations = velocityState == ReorderVelocityState.ELIGIBLE ? new List<string>() : [$"HISTORY_DAYS:{eligibleDays}<{p.MinimumHistoryDays}"];
            var velocity = new SalesVelocityResult(tenantId, storeId, id, p.DemandBasis, start, end, eligibleDays, sold, returned,
                sold - returned, planning, average, promotion, velocityState, velocityLimitations);

            var balance = balances.GetValueOrDefault(id);
            var mode = modes[id].Mode;
            decimal? onHand = balance?.Quantity;
            // Incoming quantity is resolved one product at a time, so this is one resolver call
            // per product.
            var onOrder = await ReceivingQuantityResolver.ActiveReservedIncomingQuantityAsync(db, tenantId, storeId, id, ct);
            var preparedQuantity = prepared.Where(x => x.ProductId == id).Sum(x => x.OrderedMerchandiseQuantity);
            // The horizon is lead time plus coverage; with lead time unknown it is null and the
            // projection uses the coverage days alone.
            var horizon = p.LeadTimeDays is { } lead ? lead + p.TargetCoverageDays : (int?)null;
            var projected = average * (horizon ?? p.TargetCoverageDays);
            var available = (onHand ?? 0m) + onOrder + preparedQuantity;
            // Example: 2.5 a day over 5 lead plus 14 coverage days projects 47.5; adding safety
            // stock 10 and subtracting 12 on hand, 0 on order and 6 prepared (18 available) gives
            // a raw need of 39.5.
            var rawNeed = projected + p.SafetyStockQuantity - available;
            // Any positive need is raised to the policy minimum; with a minimum of 50 the 39.5
            // above becomes 50, while a need of zero or less suggests nothing.
            var rawSuggested = rawNeed <= 0m ? 0m : Math.Max(rawNeed, p.MinimumSuggestedMerchandiseQuantity);
            // A maximum stock caps the suggestion at the room left; with a maximum of 60 and 18
            // available, 50 becomes 42, and it never goes below zero.
            if (p.MaximumStockQuantity is { } maximum) rawSuggested = Math.Max(0m, Math.Min(rawSuggested, maximum - available));

            // Options list preferred mappings first, then by mapping id, which decides the first
            // preferred option taken by the default resolution below.
            var options = mappings.Where(x => x.ProductId == id).OrderByDescending(x => x.IsPreferred).ThenBy(x => x.Id).Select(m =>
            {
                var limitations = new List<string>();
                var cost = costs.GetValueOrDefault(m.Id);
                // A cost in a foreign currency is reported as a limitation and gives the option no
                // unit cost.
                if (cost is null) limitations.Add("NO_ACCEPTED_RECEIVING_COST");
                else if (cost.Currency != tenant.Currency) limitations.Add("COST_CURRENCY_" + cost.Currency);
                if (m.PackageMultiplier is null) limitations.Add("PACKAGE_MULTIPLIER_UNKNOWN");
                decimal? supplierQuantity = null, merchandiseQuantity = null, overshoot = null;
                // Package quantities are computed only for a positive suggestion and a known,
                // positive multiplier; otherwise they stay null, which later leads to
                // PACKAGE_REVIEW_REQUIRED.
                if (rawSuggested > 0m && m.PackageMultiplier is { } multiplier && multiplier > 0m)
                {
                    // Example: 42 units in packages of 12 is exactly 3.5 packages. Ceiling gives
                    // 4; ROUND_NEAREST rounds half away from zero to 4 and never goes below 1;
                    // EXACT_IF_ALLOWED keeps 3.5 only when fractional orders are allowed, and
                    // otherwise falls back to ceiling.
                    var exact = rawSuggested / multiplier;
                    var packages = p.PackageRoundingMode switch
                    {
                        ReorderPackageRoundingMode.ROUND_NEAREST => Math.Max(1m, Math.Round(exact, MidpointRounding.AwayFromZero)),
                        ReorderPackageRoundingMode.EXACT_IF_ALLOWED when p.AllowFractionalOrderQuantity => exact,
                        _ => Math.Ceiling(exact)
                    };
                    // The supplier minimum is applied after rounding.
                    if (p.MinimumSupplierOrderQuantity is { } minimum) packages = Math.Max(packages, minimum);
                    // The order multiple rounds up last; with a step of 3, 4 packages become 6.
                    if (p.SupplierOrderMultiple is { } step && step > 0m) packages = Math.Ceiling(packages / step) * step;
                    // Continuing the example, 6 packages of 12 give 72 units, an overshoot of 30
                    // over the 42 suggested.
                    supplierQuantity = packages; merchandiseQuantity = packages * multiplier; overshoot = merchandiseQuantity - rawSuggested;
                }
                var unitCost = cost is not null && cost.Currency == tenant.Currency ? cost.Cost : (decimal?)null;
                // The estimated purchase value is the unit cost times the supplier quantity, and
                // it is null when either one is unknown.
                return new ReorderSupplierOption(m.SupplierId, m.Id, m.IsPreferred, m.OrderUnit, m.PackageMultiplier, supplierQuantity,
                    merchandiseQuantity, overshoot, unitCost, cost?.Currency, cost?.Stale ?? false,
                    unitCost is { } c && supplierQuantity is { } q ? c * q : null, limitations);
            }).ToList();
            // EXPLICIT_ONLY selects nothing without an explicit mapping. PREFERRED_ONLY takes the
            // single preferred option and throws if more than one is preferred. The default takes
            // the explicit mapping, then the first preferred option, then the cheapest option with
            // a cost, with ties broken by mapping id.
            var selected = p.SupplierResolutionMode switch
            {
                ReorderSupplierResolutionMode.EXPLICIT_ONLY => explicitMapping is null ? null : options.SingleOrDefault(x => x.MappingId == explicitMapping),
                ReorderSupplierResolutionMode.PREFERRED_ONLY => explicitMapping is null ? options.SingleOrDefault(x => x.Preferred) : options.SingleOrDefault(x => x.MappingId == explicitMapping),
                _ => explicitMapping is not null ? options.SingleOrDefault(x => x.MappingId == explicitMapping)
                    : options.FirstOrDefault(x => x.Preferred) ?? options.Where(x => x.HistoricalUnitCost is not null).OrderBy(x => x.HistoricalUnitCost).ThenBy(x => x.MappingId).FirstOrDefault()
            };
            var product = products.GetValueOrDefault(id);
            // The first matching condition decides the state, so a disabled policy hides a stock
            // problem, a missing balance hides short history, and so on down the list.
            var state = product is null || product.Status != ProductStatus.ACTIVE ? ReorderResultState.PRODUCT_INACTIVE
                : !p.Enabled ? ReorderResultState.PRODUCT_DISABLED
                : mode == InventoryTrackingMode.NOT_TRACKED || mode == InventoryTrackingMode.UNSET ? ReorderResultState.STOCK_UNKNOWN
                : balance is null ? ReorderResultState.STOCK_NOT_INITIALIZED
                : velocityState != ReorderVelocityState.ELIGIBLE ? ReorderResultState.INSUFFICIENT_HISTORY
                : p.LeadTimeDays is null ? ReorderResultState.LEAD_TIME_UNKNOWN
                : rawSuggested <= 0m ? ReorderResultState.NO_ORDER_NEEDED
                : options.Count == 0 ? ReorderResultState.NO_ELIGIBLE_SUPPLIER
                : selected is null ? ReorderResultState.SUPPLIER_SELECTION_REQUIRED
                : selected.SuggestedSupplierQuantity is null ? ReorderResultState.PACKAGE_REVIEW_REQUIRED
                : ReorderResultState.SUGGEST_ORDER;
            // Days of cover use stock on hand only, while effective cover also counts on-order and
            // prepared quantities; with 12 on hand, 18 available and 2.5 a day these are 4.8 and
            // 7.2. Both are null when the average is zero.
            decimal? daysOfCover = average > 0m && onHand is { } hand ? Math.Round(hand / average, 2) : null;
            decimal? effectiveCover = average > 0m ? Math.Round(available / average, 2) : null;
            // Urgency is set only for SUGGEST_ORDER: no stock is CRITICAL, and cover within the
            // lead time is HIGH, so 4.8 days against a 5-day lead is HIGH.
            var urgency = state != ReorderResultState.SUGGEST_ORDER ? ReorderUrgency.NONE
                : (onHand ?? 0m) <= 0m ? ReorderUrgency.CRITICAL
                : daysOfCover is { } days && p.LeadTimeDays is { } leadDays && days <= leadDays ? ReorderUrgency.HIGH
                : ReorderUrgency.NORMAL;
            // Velocity limitations come first, followed by those of the selected option, with
            // duplicates removed; the limitations of options that were not selected are left out.
            var limitationsAll = velocityLimitations.Concat(selected?.Limitations ?? []).Distinct().ToList();
            // The explanation string shows the raw-need arithmetic with the same inputs as above,
            // in the form demand over days, times horizon, plus safety, minus available.
            var explanation = $"{p.DemandBasis} {planning:0.######} over {eligibleDays} days ({average:0.######}/day) x {(horizon ?? p.TargetCoverageDays)} days + safety {p.SafetyStockQuantity:0.######} - available {available:0.######} = {rawNeed:0.######}";
            result[id] = new ReorderSuggestionResult(tenantId, storeId, id, state, p, velocity, mode, onHand, balance?.Version,
                onOrder, preparedQuantity, p.LeadTimeDays, p.TargetCoverageDays, horizon, projected, rawNeed, rawSuggested,
                selected?.SupplierId, selected?.MappingId, selected?.PackageMultiplier, selected?.SuggestedSupplierQuantity,
                selected?.SuggestedMerchandiseQuantity, selected?.PackageOvershoot, daysOfCover, effectiveCover, urgency,
                selected?.EstimatedPurchaseValue, selected?.Currency, selected?.HistoricalCostStale ?? false,
                options, limitationsAll, explanation, at);
        }
        return result;
    }

    /// <summary>
    /// Reads daily demand with raw SQL on the context's Npgsql connection, returning one row per
    /// product and local day in the half-open range from start to end.
    /// </summary>
    private async Task<List<DemandRow>> ReadDailyDemand(
        Guid tenantId, Guid storeId, Guid[] productIds, DateOnly start, DateOnly end, string timezone, CancellationToken ct)
    {
        // The context's own connection is used; it is opened only if closed, and the flag ensures
        // this method closes only a connection it opened.
        var connection = (NpgsqlConnection)db.Database.GetDbConnection();
        var close = connection.State == ConnectionState.Closed;
        if (close) await connection.OpenAsync(ct);
        try
        {
            await using var cmd = connection.CreateCommand();
            // Committed sale lines count as sold, with the promotion-priced quantity taken from
            // pricing portions. New lines in committed exchanges also count as sold. Committed
            // return lines count as returned under their current operational product. Days are
            // taken in the store time zone, the end date is exclusive, and the three parts are
            // summed per product and day.
            cmd.CommandText =
                "WITH promoted AS (SELECT sale_line_id, SUM(quantity) quantity FROM jallavan.sale_pricing_portions WHERE tenant_id=@tenant AND promotion_id IS NOT NULL GROUP BY sale_line_id),\n" +
                "d AS (\n" +
                " SELECT sl.product_id,(s.occurred_at AT TIME ZONE @tz)::date business_day,SUM(sl.quantity) sold,0::numeric returned,SUM(COALESCE(p.quantity,0)) promotion FROM jallavan.sale_lines sl JOIN jallavan.sales s ON s.id=sl.sale_id AND s.tenant_id=sl.tenant_id LEFT JOIN promoted p ON p.sale_line_id=sl.id WHERE s.tenant_id=@tenant AND s.store_id=@store AND sl.product_id=ANY(@products) AND s.status='COMMITTED' AND (s.occurred_at AT TIME ZONE @tz)::date>=@start AND (s.occurred_at AT TIME ZONE @tz)::date<@end GROUP BY sl.product_id,business_day\n" +
                " UNION ALL SELECT en.product_id,(rt.occurred_at AT TIME ZONE @tz)::date,SUM(en.quantity),0::numeric,0::numeric FROM jallavan.exchange_new_lines en JOIN jallavan.return_transactions rt ON rt.id=en.return_transaction_id AND rt.tenant_id=en.tenant_id WHERE rt.tenant_id=@tenant AND rt.store_id=@store AND en.product_id=ANY(@products) AND rt.status='COMMITTED' AND (rt.occurred_at AT TIME ZONE @tz)::date>=@start AND (rt.occurred_at AT TIME ZONE @tz)::date<@end GROUP BY en.product_id,(rt.occurred_at AT TIME ZONE @tz)::date\n" +
                " UNION ALL SELECT rl.current_operational_product_id,(rt.occurred_at AT TIME ZONE @tz)::date,0::numeric,SUM(rl.quantity),0::numeric FROM jallavan.return_lines rl JOIN jallavan.return_transactions rt ON rt.id=rl.return_transaction_id AND rt.tenant_id=rl.tenant_id WHERE rt.tenant_id=@tenant AND rt.store_id=@store AND rl.current_operational_product_id=ANY(@products) AND rt.status='COMMITTED' AND (rt.occurred_at AT TIME ZONE @tz)::date>=@start AND (rt.occurred_at AT TIME ZONE @tz)::date<@end GROUP BY rl.current_operational_product_id,(rt.occurred_at AT TIME ZONE @tz)::date)\n" +
                "SELECT product_id,business_day,SUM(sold),SUM(returned),SUM(promotion) FROM d GROUP BY product_id,business_day";
            cmd.Parameters.Add(new NpgsqlParameter("tenant", NpgsqlDbType.Uuid) { Value = tenantId });
            // Product ids are passed as a uuid array so that a single query serves the whole batch
            // through ANY.
            cmd.Parameters.Add(new NpgsqlParameter("products", NpgsqlDbType.Array | NpgsqlDbType.Uuid) { Value = productIds });
            cmd.Parameters.Add(new NpgsqlParameter("tz", NpgsqlDbType.Text) { Value = timezone });
            cmd.Parameters.Add(new NpgsqlParameter("store", NpgsqlDbType.Uuid) { Value = storeId });
            cmd.Parameters.Add(new NpgsqlParameter("start", NpgsqlDbType.Date) { Value = start });
            cmd.Parameters.Add(new NpgsqlParameter("end", NpgsqlDbType.Date) { Value = end });
            var result = new List<DemandRow>();
            await using var reader = await cmd.ExecuteReaderAsync(ct);
            // The columns are read by position, in the order of the final SELECT.
            while (await reader.ReadAsync(ct))
                result.Add(new DemandRow(reader.GetGuid(0), reader.GetFieldValue<DateOnly>(1), reader.GetDecimal(2), reader.GetDecimal(3), reader.GetDecimal(4)));
            return result;
        }
        finally
        {
            if (close) await connection.CloseAsync();
        }
    }

    /// <summary>
    /// Loads every priced merchandise line for the given mappings and keeps the newest per mapping
    /// in memory; the newest is chosen by finalization time and then by the higher line id. An
    /// empty mapping list yields an empty dictionary.
    /// </summary>
    private async Task<Dictionary<Guid, CostRow>> ReadLatestCosts(Guid[] mappings, CancellationToken ct)
    {
        var rows = await db.GoodsReceivingLines.AsNoTracking().Join(db.GoodsReceivings.AsNoTracking(),
                l => l.ReceivingId, h => h.Id, (l, h) => new { l, h })
            .Where(x => mappings.Contains(x.l.MappingId!.Value) && x.l.Classification == ReceivingLineClassification.MERCHANDISE && x.l.BruttoUnit != null)
            .Select(x => new { MappingId = x.l.MappingId!.Value, x.l.Id, x.l.BruttoUnit, x.h.Currency, x.h.FinalizedAtUtc }).ToListAsync(ct);
        // Staleness is measured against the current clock, not against the evaluation time of the
        // calculation.
        return rows.GroupBy(x => x.MappingId).Select(g => g.OrderByDescending(x => x.FinalizedAtUtc).ThenByDescending(x => x.Id).First())
            .ToDictionary(x => x.MappingId, x => new CostRow(x.Id, x.BruttoUnit!.Value, x.Currency, x.FinalizedAtUtc, (clock.UtcNow - x.FinalizedAtUtc).TotalDays > 90));
    }

    private async Task<Dictionary<Guid, EffectiveReorderPolicy>> ResolvePolicies(Guid tenantId, Guid storeId, Guid[] ids, CancellationToken ct) {
        // Loads the tenant-wide rows plus the rows for this store and for the requested products,
        // so one query covers every scope.
        var rows = await db.ReorderPolicies.AsNoTracking().Where(x =>
            (x.StoreId == null || x.StoreId == storeId) &&
            (x.ProductId == null || ids.Contains(x.ProductId.Value))).ToListAsync(ct);
        // One tenant row and one store row are shared by all products; SingleOrDefault throws if
        // the loaded rows hold more than one of either.
        var tenant = rows.SingleOrDefault(x => x.Scope == ReorderPolicyScope.TENANT);
        var store = rows.SingleOrDefault(x => x.Scope == ReorderPolicyScope.STORE);
        var result = new Dictionary<Guid, EffectiveReorderPolicy>();
        foreach (var id in ids) {
            // The product and store-product rows are picked per product from the same loaded set.
            var product = rows.SingleOrDefault(x => x.Scope == ReorderPolicyScope.PRODUCT && x.ProductId == id);
            var storeProduct = rows.SingleOrDefault(x => x.Scope == ReorderPolicyScope.STORE_PRODUCT && x.ProductId == id);
            // Layers run from broadest to narrowest over an implicitly disabled base, so the
            // narrowest scope that sets a field wins; for example, a tenant LookbackDays of 28
            // under a store-product value of 14 gives 14.
            var values = Overlay(Overlay(Overlay(Overlay(ReorderPolicyValues.ImplicitDisabled, tenant?.Values ?? new()),
                store?.Values ?? new()), product?.Values ?? new()), storeProduct?.Values ?? new());
            // The merged values are validated before the non-nullable fields are read below.
            values.Validate(true);
            // Provenance names the scopes that contributed, broadest first, or IMPLICIT_DISABLED when
            // none did.
            var provenance = string.Join(">", new[] { (tenant, "TENANT"), (store, "STORE"), (product, "PRODUCT"), (storeProduct, "STORE_PRODUCT") }
                .Where(x => x.Item1 is not null).Select(x => x.Item2));
            // The null-forgiving reads depend on the merged values carrying these fields, and
            // MaterialVersion identifies the exact set of policy rows and versions used.
            result[id] = new EffectiveReorderPolicy(
                values.Enabled!.Value,
                values.DemandBasis!.Value, values.LookbackDays!.Value, values.MinimumHistoryDays!.Value,
                values.TargetCoverageDays!.Value, values.SafetyStockQuantity!.Value, values.DefaultLeadTimeDays,
                values.PackageRoundingMode!.Value, values.MinimumSuggestedMerchandiseQuantity!.Value,
                values.SupplierResolutionMode!.Value, values.IncludeCurrentIncompleteDay!.Value,
                values.MinimumSupplierOrderQuantity, values.SupplierOrderMultiple,
                values.MaximumStockQuantity, values.AllowFractionalOrderQuantity!.Value,
                tenant?.Id, store?.Id, product?.Id, storeProduct?.Id,
                MaterialVersion(tenant, store, product, storeProduct), provenance.Length == 0 ? "IMPLICIT_DISABLED" : provenance);
        }
        return result;
    }

    /// <summary>
    /// Field-by-field merge in which each non-null field of b replaces a's field and each null
    /// field of b keeps a's.
    /// </summary>
    private static ReorderPolicyValues Overlay(ReorderPolicyValues a, ReorderPolicyValues b) => new(
        b.Enabled ?? a.Enabled, b.DemandBasis ?? a.DemandBasis, b.LookbackDays ?? a.LookbackDays,
        b.MinimumHistoryDays ?? a.MinimumHistoryDays, b.TargetCoverageDays ?? a.TargetCoverageDays,
        b.SafetyStockQuantity ?? a.SafetyStockQuantity, b.DefaultLeadTimeDays ?? a.DefaultLeadTimeDays,
        b.PackageRoundingMode ?? a.PackageRoundingMode, b.MinimumSuggestedMerchandiseQuantity ?? a.MinimumSuggestedMerchandiseQuantity,
        b.SupplierResolutionMode ?? a.SupplierResolutionMode, b.IncludeCurrentIncompleteDay ?? a.IncludeCurrentIncompleteDay,
        b.MinimumSupplierOrderQuantity ?? a.MinimumSupplierOrderQuantity, b.SupplierOrderMultiple ?? a.SupplierOrderMultiple,
        b.MaximumStockQuantity ?? a.MaximumStockQuantity, b.AllowFractionalOrderQuantity ?? a.AllowFractionalOrderQuantity);
    /// <summary>
    /// Joins the id and version of each present policy, hashes the result with SHA-256, and takes
    /// the first 8 bytes as an Int64 masked to be non-negative. It is 0 when no policy applies, and
    /// any version change in a contributing row gives a new value.
    /// </summary>
    private static long MaterialVersion(params ReorderPolicy?[] policies) {
        var v = string.Join("|", policies.Where(x => x is not null).Select(x => $"{x!.Id}:{x.Version}"));
        return v.Length == 0 ? 0 : BitConverter.ToInt64(SHA256.HashData(Encoding.UTF8.GetBytes(v)), 0) & long.MaxValue;
    }
    /// <summary>
    /// Only the listed inputs feed the fingerprint; fields not listed, such as EvaluatedAt, Urgency
    /// and PreparedOrderQuantity, do not change it by themselves.
    /// </summary>
    private static string Fingerprint(ReorderSuggestionResult r) => CommercialMath.Fingerprint([
        CommercialAdvisoryType.REORDER_SUGGESTION, r.TenantId, r.StoreId, r.ProductId, r.Policy.MaterialVersion,
        r.Velocity.DemandBasis, r.Velocity.AnalysisStart, r.Velocity.AnalysisEndExclusive,
        r.Velocity.PlanningDemandQuantity, r.Velocity.EligibleDemandDays, r.OnHand, r.OnOrder, r.LeadTimeDays,
        r.TargetCoverageDays, r.Policy.SafetyStockQuantity, r.SupplierId, r.MappingId, r.PackageMultiplier,
        r.SuggestedSupplierQuantity, r.SuggestedMerchandiseQuantity, r.State]);
    /// <summary>
    /// Maps urgency to advisory severity, with every other urgency becoming ATTENTION.
    /// </summary>
    private static CommercialAdvisorySeverity Severity(ReorderSuggestionResult r) => r.Urgency switch {
        ReorderUrgency.CRITICAL => CommercialAdvisorySeverity.CRITICAL,
        ReorderUrgency.HIGH => CommercialAdvisorySeverity.HIGH,
        _ => CommercialAdvisorySeverity.ATTENTION
    };
    /// <summary>
    /// Hex SHA-256 of the JSON serialization, so two values that serialize the same way hash the
    /// same.
    /// </summary>
    private static string Hash(object value) => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
    private static void Match(string a, string b) { if (a != b) throw new UnauthorizedAccessException("Operation replay context mismatch."); }
    /// <summary>
    /// XORs the bytes of two GUIDs into a new GUID; the result is deterministic and symmetric, so
    /// the same pair always gives the same child id.
    /// </summary>
    private static Guid Child(Guid a, Guid b) { Span<byte> x = stackalloc byte[16], y = stackalloc byte[16]; a.TryWriteBytes(x); b.TryWriteBytes(y); for (var i = 0; i < 16; i++) x[i] ^= y[i]; return new(x); }
    /// <summary>
    /// Rejects an empty tenant id and any tenant other than the one the context is bound to.
    /// </summary>
    private void Scope(Guid t) { if (t == Guid.Empty || db.TenantId != t) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
    private Task Hit(ReorderFailurePoint p, CancellationToken ct) => failures?.HitAsync(p, ct) ?? Task.CompletedTask;
    /// <summary>
    /// A lot chain matches when its ledger sequences run 1, 2, 3 and so on without gaps, each entry
    /// starts from the previous entry's after quantity (starting at 0), and the final quantity
    /// equals the projection; an empty chain matches only a projection of 0.
    /// </summary>
    internal static bool LotChainMatches(IEnumerable<LotQuantityEffect> chain, decimal projection) {
        decimal before = 0; long sequence = 0;
        foreach (var e in chain.OrderBy(x => x.LedgerSequence)) { if (e.LedgerSequence != ++sequence || e.BeforeQuantity != before) return false; before = e.AfterQuantity; }
        return before == projection;
    }
}
