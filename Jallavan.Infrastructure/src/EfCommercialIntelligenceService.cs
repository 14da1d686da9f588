/*
 * Serves commercial analysis for one tenant's products from finalized goods-receiving data:
 * purchase-cost history, supplier comparison, operational margin, latest cost change and stored
 * advisories. GetPurchaseHistoryAsync is the base query, and Observe turns each receiving line
 * into an observation that it dates, ages against the clock and grades for freshness and
 * comparability under the tenant's policy. Comparison, margin and cost change each reread that
 * history. EvaluateAsync combines all three into advisory candidates and reconciles them with
 * stored advisories inside a transaction under a PostgreSQL advisory lock. Entry points check the
 * tenant against the database context and require a manager actor, either directly or through the
 * history call they make; SuggestedSellingPrice does only arithmetic and checks nothing.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Depends on a tenant-scoped database context, a clock for ages and timestamps, and an optional
/// failure injector that is consulted only after the saves in EvaluateAsync and DismissAsync.
/// </summary>
public sealed class EfCommercialIntelligenceService(FoundationDbContext db, IClock clock, ICommercialFailureInjector? failures = null)
{
    /// <summary>
    /// The three fields hold the constructor parameters, and the service keeps no other state
    /// between calls.
    /// </summary>
    FoundationDbContext ctx = db; IClock now = clock; ICommercialFailureInjector? fail = failures;

    /// <summary>
    /// Returns a product's merchandise receiving lines as cost observations, oldest first.
    /// Supplier, store and currency filters run in the database. The date range and ComparableOnly
    /// run in memory on each observation, so Skip and Take page over the observations that survive
    /// those filters.
    /// </summary>
    public async Task<IReadOnlyList<PurchaseCostObservation>> GetPurchaseHistoryAsync(PurchaseHistoryQuery q, CancellationToken ct = default)
    {
        Scope(q.TenantId); CommercialPolicy.RequireManager(q.Actor);
        // Skip must be non-negative and Take must be 1 to 500; any other value throws before a
        // query runs.
        if (q.Skip < 0 || q.Take is < 1 or > 500) throw new ArgumentOutOfRangeException();
        // Only the policy values are needed here; the policy version matters only for advisory
        // fingerprints.
        var p = (await Policy(ct)).Values;
        // Lines are joined to their receiving header on both tenant and receiving id, and only
        // MERCHANDISE lines of the requested product are kept.
        var query = ctx.GoodsReceivingLines.AsNoTracking().Join(ctx.GoodsReceivings.AsNoTracking(), l => new { l.TenantId, l.ReceivingId }, r => new { r.TenantId, ReceivingId = r.Id }, (l, r) => new { l, r })
            .Where(x => x.l.ProductId == q.ProductId && x.l.Classification == ReceivingLineClassification.MERCHANDISE);
        if (q.SupplierId is { } s) query = query.Where(x => x.r.SupplierId == s);
        if (q.StoreId is { } st) query = query.Where(x => x.r.StoreId == st);
        // The requested currency is upper-cased, so callers may pass any case, while stored header
        // currencies are compared as stored.
        if (q.Currency is not null) query = query.Where(x => x.r.Currency == q.Currency.ToUpper());
        // Rows are sorted by receiving date, document date, finalization time and line id. At most
        // 5000 rows are read, and From, To and ComparableOnly apply only after that cap.
        var rows = await query.OrderBy(x => x.r.ReceivingDate).ThenBy(x => x.r.DocumentDate).ThenBy(x => x.r.FinalizedAtUtc).ThenBy(x => x.l.Id).Take(5000).ToListAsync(ct);
        // From and To compare the UTC date of ObservedAt and include both ends.
        var result = rows.Select(x => Observe(x.l, x.r, p)).Where(x => (!q.From.HasValue || DateOnly.FromDateTime(x.ObservedAt.UtcDateTime) >= q.From) && (!q.To.HasValue || DateOnly.FromDateTime(x.ObservedAt.UtcDateTime) <= q.To) && (!q.ComparableOnly || x.Comparability == PurchaseCostComparability.COMPARABLE)).Skip(q.Skip).Take(q.Take).ToArray();
        return result;
    }

    /// <summary>
    /// Takes each supplier mapping's latest comparable observation and ranks the results by brutto
    /// unit cost. It then picks a reference among active, fresh items: the explicit mapping, else
    /// the preferred mapping, else the most recently observed item. Every item in the reference's
    /// currency then gets its savings against the reference.
    /// </summary>
    public async Task<SupplierComparisonResult> CompareSuppliersAsync(Guid tenantId, Guid productId, CommercialActor actor, Guid? storeId = null, Guid? explicitReferenceMappingId = null, CancellationToken ct = default)
    {
        Scope(tenantId); CommercialPolicy.RequireManager(actor);
        // The latest observation per mapping is chosen by ObservedAt descending, with receiving
        // line id descending as the tie-break.
        var r = (await GetPurchaseHistoryAsync(new(tenantId, productId, actor, StoreId: storeId), ct)).Where(x => x.Comparability == PurchaseCostComparability.COMPARABLE).GroupBy(x => x.MappingId).Select(g => g.OrderByDescending(x => x.ObservedAt).ThenByDescending(x => x.ReceivingLineId).First()).ToArray();
        var ids = r.Select(x => x.MappingId).Distinct().ToArray();
        var sids = r.Select(x => x.SupplierId).Distinct().ToArray();
        // Suppliers and mappings are each loaded in one query, only to read their status below.
        var suppliers = await ctx.Suppliers.AsNoTracking().Where(x => sids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        var mappings = await ctx.SupplierProductMappings.AsNoTracking().Where(x => ids.Contains(x.Id)).ToDictionaryAsync(x => x.Id, ct);
        // Only an ACTIVE preferred mapping counts; the value is null when no such mapping exists.
        var preferred = (await ctx.SupplierProductMappings.AsNoTracking().SingleOrDefaultAsync(x => x.ProductId == productId && x.IsPreferred && x.Status == SupplierMappingStatus.ACTIVE, ct))?.Id;
        // Savings start as null. SupplierActive or MappingActive is false when that row is
        // inactive or not found. BruttoUnitCost is non-null here because Observe grants COMPARABLE
        // only to lines that have a brutto cost.
        var items = r.Select(x => new SupplierComparisonItem(x.SupplierId, x.MappingId, x.ReceivingLineId, x.BruttoUnitCost!.Value, x.Currency, x.ObservedAt, x.AgeDays, x.Freshness, suppliers.TryGetValue(x.SupplierId, out var s) && s.Status == SupplierStatus.ACTIVE, mappings.TryGetValue(x.MappingId, out var m) && m.Status == SupplierMappingStatus.ACTIVE, null, null, x.Limitation)).OrderBy(x => x.Cost).ThenBy(x => x.MappingId).ToArray();
        // An explicit mapping with no comparable observation returns early, with no reference and
        // QualifiesForSuggestion false.
        if (explicitReferenceMappingId is { } explicitMapping && items.All(x => x.MappingId != explicitMapping)) return new(productId, storeId, "Explicit reference mapping has no comparable accepted history.", null, null, items, false);
        SupplierComparisonItem? reference = null;
        // While reference is still null the currency clause passes. Once reference is assigned,
        // the function also requires the reference's currency, which is why reference is declared
        // before it.
        bool Qualified(SupplierComparisonItem x) => x.SupplierActive && x.MappingActive && x.Freshness == ObservationFreshness.FRESH && (reference is null || x.Currency == reference.Currency);
        // When an explicit mapping exists but is inactive or stale, reference stays null and the
        // next line returns; in that case there is no fallback to the preferred or latest mapping.
        reference = explicitReferenceMappingId is not null ? items.Where(Qualified).FirstOrDefault(x => x.MappingId == explicitReferenceMappingId) : items.Where(Qualified).FirstOrDefault(x => x.MappingId == preferred) ?? items.Where(Qualified).OrderByDescending(x => x.ObservedAt).ThenBy(x => x.MappingId).FirstOrDefault();
        if (reference is null) return new(productId, storeId, items.Length == 0 ? "No comparable merchandise cost history." : "No fresh active comparable supplier cost.", null, null, items, false);
        // Lowest is picked after reference is set, so it considers only qualified items in the
        // reference currency. The reference itself qualifies, so First cannot fail.
        var lowest = items.Where(Qualified).OrderBy(x => x.Cost).ThenBy(x => x.MappingId).First();
        // Example: a reference cost of 10.00 and an item cost of 8.00 give SavingsPerUnit 2.00 and
        // SavingsPercent 0.2, and a dearer item gets negative savings. Items in another currency
        // keep null savings, and so do all items when the reference cost is zero or below.
        items = items.Select(x => reference is null || x.Currency != reference.Currency || reference.Cost <= 0 ? x : x with { SavingsPerUnit = reference.Cost - x.Cost, SavingsPercent = (reference.Cost - x.Cost) / reference.Cost }).ToArray();
        // Records are immutable, so reference and lowest are fetched again from the updated array
        // to pick up their savings fields.
        reference = items.First(x => x.MappingId == reference!.MappingId); lowest = items.First(x => x.MappingId == lowest.MappingId);
        // Lowest is reported only when it differs from the reference.
        // The strategy names how the reference was chosen: the explicit mapping, the preferred one, or
        // the most recently observed.
        var strategy = explicitReferenceMappingId is not null ? "EXPLICIT_MAPPING" : reference.MappingId == preferred ? "PREFERRED_MAPPING" : "LATEST_OBSERVED";
        return new(productId, storeId, strategy, reference, lowest.MappingId == reference.MappingId ? null : lowest, items, true);
    }

    /// <summary>
    /// Resolves a purchase cost by the requested basis, or else the policy default, and compares it
    /// with the product's base selling price. A missing cost, or a currency other than the
    /// tenant's, returns early without profit figures; otherwise one state is chosen by priority.
    /// </summary>
    public async Task<MarginResult> CalculateMarginAsync(MarginRequest q, CancellationToken ct = default)
    {
        Scope(q.TenantId); CommercialPolicy.RequireManager(q.Actor);
        // SingleAsync throws when the product or tenant row is absent.
        var product = await ctx.Products.AsNoTracking().SingleAsync(x => x.Id == q.ProductId, ct); var tenant = await ctx.Tenants.AsNoTracking().SingleAsync(x => x.Id == q.TenantId, ct);
        var (policy, _) = await Policy(ct); var requested = q.CostBasis ?? policy.DefaultCostBasis;
        // The defaults fit the PRODUCT_CURRENT_COST path: tenant currency, source equal to the
        // basis name, no receiving line and no fallback.
        decimal? cost = null; Guid? lineId = null, supplierId = null; DateTimeOffset? observed = null; var currency = tenant.Currency; var source = requested.ToString(); var fallback = false; var stale = false;
        if (requested == CommercialCostBasis.PRODUCT_CURRENT_COST) cost = product.CurrentPurchaseCostBrutto;
        else
        {
            PurchaseCostObservation? o = null;
            if (requested == CommercialCostBasis.EXPLICIT_RECEIVING_LINE)
            {
                if (q.ExplicitReceivingLineId is not { } explicitLine) throw new ArgumentException("Explicit Receiving Line is required.");
                // ComparableOnly is false, so an explicit line is used even when it is not
                // comparable. Its BruttoUnitCost may then be null, which ends in UNKNOWN_COST. A
                // line beyond the history's 5000-row cap yields no observation.
                o = (await GetPurchaseHistoryAsync(new(q.TenantId, q.ProductId, q.Actor, StoreId: q.StoreId, ComparableOnly: false), ct)).SingleOrDefault(x => x.ReceivingLineId == q.ExplicitReceivingLineId);
            }
            else
            {
                // For the preferred-supplier basis, the SupplierId of the active preferred mapping
                // becomes the history's supplier filter. For other bases, or when there is no
                // preferred mapping, no supplier filter applies.
                Guid? mapping = requested == CommercialCostBasis.PREFERRED_SUPPLIER_LATEST_COST ? (await ctx.SupplierProductMappings.AsNoTracking().SingleOrDefaultAsync(x => x.ProductId == q.ProductId && x.IsPreferred && x.Status == SupplierMappingStatus.ACTIVE, ct))?.SupplierId : null;
                // Takes the latest observation that is not STALE_EXCLUDED, so a STALE_VISIBLE cost
                // can still be used and then marks the margin as stale.
                o = (await GetPurchaseHistoryAsync(new(q.TenantId, q.ProductId, q.Actor, mapping, q.StoreId), ct)).Where(x => x.Freshness != ObservationFreshness.STALE_EXCLUDED).OrderByDescending(x => x.ObservedAt).ThenByDescending(x => x.ReceivingLineId).FirstOrDefault();
            }
            // When an observation is used, the source takes the form "BASIS:lineId", which ties
            // the margin to its receiving line.
            if (o is not null) { cost = o.BruttoUnitCost; lineId = o.ReceivingLineId; supplierId = o.SupplierId; observed = o.ObservedAt; currency = o.Currency; stale = o.Freshness != ObservationFreshness.FRESH; source = $"{requested}:{o.ReceivingLineId}"; }
            else if (policy.AllowProductCostFallback) { cost = product.CurrentPurchaseCostBrutto; currency = tenant.Currency; source = "PRODUCT_CURRENT_COST_FALLBACK"; fallback = true; }
        }
        // Fallback to product cost happens only when no observation was found; an observation
        // found with a null cost is not replaced.
        if (cost is null) return new(product.Id, product.BaseSellingPriceBrutto, tenant.Currency, null, requested, source, lineId, supplierId, observed, fallback, stale, null, null, product.TargetGrossMargin, null, MarginState.UNKNOWN_COST, "No usable purchase cost.");
        // An observation in a foreign currency never falls back to product cost; it ends here as
        // CURRENCY_MISMATCH.
        if (currency != tenant.Currency) return new(product.Id, product.BaseSellingPriceBrutto, tenant.Currency, cost, requested, source, lineId, supplierId, observed, fallback, stale, null, null, product.TargetGrossMargin, null, MarginState.CURRENCY_MISMATCH, "Purchase and selling currencies differ; no FX was guessed.");
        // Gap is the margin minus the product's target margin; it is null when
        // CommercialMath.Margin returns no margin.
        var (profit, pct) = CommercialMath.Margin(product.BaseSellingPriceBrutto, cost.Value); var gap = pct is null ? null : (decimal?)(pct.Value - product.TargetGrossMargin);
        // The first match wins: zero price, cost above price, zero margin, below target by more
        // than the warning gap (when the policy uses targets), stale cost, and otherwise NORMAL.
        // Example: a margin of 0.20, a target of 0.30 and a gap limit of 0.05 give a gap of -0.10,
        // which yields BELOW_TARGET even when the cost is also stale. A null gap never compares as
        // below target.
        var state = product.BaseSellingPriceBrutto == 0 ? MarginState.ZERO_SELLING_PRICE : cost > product.BaseSellingPriceBrutto ? MarginState.NEGATIVE_MARGIN : pct == 0 ? MarginState.ZERO_MARGIN : policy.UseTargetMargin && gap < -policy.MarginWarningGap ? MarginState.BELOW_TARGET : stale ? MarginState.STALE_COST : MarginState.NORMAL;
        return new(product.Id, product.BaseSellingPriceBrutto, tenant.Currency, cost, requested, source, lineId, supplierId, observed, fallback, stale, profit, pct, product.TargetGrossMargin, gap, state, "Operational BRUTTO margin; excludes accounting overhead and unallocated charges.");
    }

    /// <summary>
    /// Compares the two most recent observations, optionally per store and supplier, and returns
    /// null when there are fewer than two or their currencies differ. Example: an old cost of 4.00
    /// and a new cost of 5.00 give a delta of 1.00 and a percent of 0.25; an old cost of zero
    /// leaves the percent null.
    /// </summary>
    public async Task<CostChangeResult?> GetCostChangeAsync(Guid tenantId, Guid productId, CommercialActor actor, Guid? storeId = null, Guid? supplierId = null, CancellationToken ct = default)
    {
        var x = (await GetPurchaseHistoryAsync(new(tenantId, productId, actor, supplierId, storeId), ct)).OrderByDescending(x => x.ObservedAt).ThenByDescending(x => x.ReceivingLineId).Take(2).ToArray();
        if (x.Length < 2 || x[0].Currency != x[1].Currency) return null; decimal n = x[0].BruttoUnitCost!.Value, o = x[1].BruttoUnitCost!.Value, d = n - o;
        return new(productId, x[1].ReceivingLineId, x[0].ReceivingLineId, o, n, d, o == 0 ? null : d / o, x[1].SupplierId, x[0].SupplierId, x[1].ObservedAt, x[0].ObservedAt);
    }

    /// <summary>
    /// Delegates straight to CommercialMath, with no tenant or role check.
    /// </summary>
    public SuggestedSellingPriceResult SuggestedSellingPrice(decimal cost, decimal? target, string currency) => CommercialMath.SuggestedPrice(cost, target, currency);

    /// <summary>
    /// Recomputes comparison, margin and cost change and makes at most one candidate per advisory
    /// type. It then reconciles these with the stored advisories for the product and store: a
    /// matching fingerprint is kept, other active advisories of that type are obsoleted, and a new
    /// advisory is created when nothing matches. Active types with no candidate are obsoleted, and
    /// each change writes a mutation row with a deterministic operation id.
    /// </summary>
    public async Task<IReadOnlyList<CommercialAdvisory>> EvaluateAsync(EvaluateCommercialAdvisoriesCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId); CommercialPolicy.RequireManager(c.Actor);
        // An inactive product gets no advisories, and its stored advisories are left untouched.
        if (await ctx.Products.AsNoTracking().Where(x => x.Id == c.ProductId).Select(x => x.Status).SingleAsync(ct) != ProductStatus.ACTIVE) return [];
        var policyState = await Policy(ct); var policy = policyState.Values;
        // All three computations reread purchase history, and they run before the transaction
        // opens.
        var comparison = await CompareSuppliersAsync(c.TenantId, c.ProductId, c.Actor, c.StoreId, ct: ct);
        var margin = await CalculateMarginAsync(new(c.TenantId, c.ProductId, c.Actor, c.StoreId), ct);
        var b = await GetCostChangeAsync(c.TenantId, c.ProductId, c.Actor, c.StoreId, ct: ct);
        var candidates = new List<Candidate>();
        // Lowest is non-null only when a different qualified mapping ranks first by cost, so only
        // then is a CHEAPER_SUPPLIER candidate added.
        if (comparison.QualifiesForSuggestion && comparison.Reference is { } r && comparison.Lowest is { } l)
        {
            // The fingerprint covers both receiving lines, both costs and the policy version, so a
            // new receipt or a policy change yields a new advisory instead of reusing the old one.
            var fp = CommercialMath.Fingerprint(CommercialAdvisoryType.CHEAPER_SUPPLIER, c.ProductId, c.StoreId, r.ReceivingLineId, l.ReceivingLineId, r.Cost, l.Cost, policyState.Version);
            candidates.Add(new(CommercialAdvisoryType.CHEAPER_SUPPLIER, CommercialAdvisorySeverity.INFO, fp, r.SupplierId, r.MappingId, l.SupplierId, l.MappingId, new(r.ReceivingLineId, l.ReceivingLineId, r.Cost, l.Cost, r.Currency, l.SavingsPerUnit, l.SavingsPercent, null, null, null, null, "LATEST_COMPARABLE_RECEIVING_COST", JsonSerializer.Serialize(new { SupplierActive = true, MappingActive = true, Fresh = true, ReferenceObservedAt = r.ObservedAt, SuggestedObservedAt = l.ObservedAt }))));
        }
        // A negative margin uses the policy's severity, and a below-target margin is always
        // WARNING; both cannot occur together because the margin has a single state.
        if (margin.State == MarginState.NEGATIVE_MARGIN) candidates.Add(MarginCandidate(CommercialAdvisoryType.NEGATIVE_MARGIN, policy.NegativeMarginSeverity, margin, policyState.Version));
        else if (margin.State == MarginState.BELOW_TARGET) candidates.Add(MarginCandidate(CommercialAdvisoryType.MARGIN_BELOW_TARGET, CommercialAdvisorySeverity.WARNING, margin, policyState.Version));
        // Only increases count, and the percent must reach the policy threshold; a null percent,
        // which occurs when the old cost is zero, never passes.
        if (b is not null && b.Delta > 0 && b.Percent >= policy.CostIncreaseThresholdPercent)
        {
            var fp = CommercialMath.Fingerprint(CommercialAdvisoryType.PURCHASE_COST_INCREASED, c.ProductId, c.StoreId, b.OldReceivingLineId, b.NewReceivingLineId, b.OldCost, b.NewCost);
            candidates.Add(new(CommercialAdvisoryType.PURCHASE_COST_INCREASED, CommercialAdvisorySeverity.WARNING, fp, b.OldSupplierId, null, b.NewSupplierId, null, new(b.OldReceivingLineId, b.NewReceivingLineId, b.OldCost, b.NewCost, null, b.Delta, b.Percent, null, null, null, null, "RECEIVING_COST_CHANGE", JsonSerializer.Serialize(b))));
        }
        // The transaction covers only the reconciliation and the writes; every computation above
        // ran outside it.
        await using var tx = await ctx.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // The PostgreSQL transaction-level advisory lock is keyed on a hash of the tenant, product
        // and store ids. It is released at commit or rollback, so concurrent evaluations of the
        // same key reconcile one after another.
        await ctx.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({c.TenantId.ToString() + c.ProductId.ToString() + (c.StoreId?.ToString() ?? "")},0))", ct);
        // Loads every stored advisory for the product and store, in any status, with tracking so
        // that calls to Obsolete are saved.
        var existing = await ctx.CommercialAdvisories.Where(x => x.ProductId == c.ProductId && x.StoreId == c.StoreId).ToListAsync(ct);
        var result = new List<CommercialAdvisory>();
        foreach (var candidate in candidates)
        {
            // SingleOrDefault throws if several stored advisories share a type and fingerprint.
            var same = existing.SingleOrDefault(x => x.Type == candidate.Type && x.EvidenceFingerprint == candidate.Fingerprint);
            // Every other active advisory of that type is obsoleted, whether the candidate matches an
            // earlier advisory or a replacement is added, keeping at most one active advisory per
            // type for this product and store.
            foreach (var old in existing.Where(x => x.Type == candidate.Type && x.Status == CommercialAdvisoryStatus.ACTIVE && x != same)) { old.Obsolete(now.UtcNow); ctx.Add(new CommercialAdvisoryMutation(old, Operation(candidate.Fingerprint, "obsolete", old.Id), CommercialAdvisoryMutationAction.OBSOLETED, "system:commercial-evaluator", PlatformRole.MANAGER, "Superseded by material evidence", CommercialAdvisoryStatus.ACTIVE, CommercialAdvisoryStatus.OBSOLETE, now.UtcNow)); }
            // A non-active match, such as a dismissed advisory, is neither returned nor created
            // again, so a dismissal holds until the evidence changes.
            if (same is not null) { if (same.Status == CommercialAdvisoryStatus.ACTIVE) result.Add(same); continue; }
            // A new advisory records the policy version it was created under.
            var adv = new CommercialAdvisory(c.TenantId, c.StoreId, c.ProductId, candidate.Type, candidate.Severity, candidate.Fingerprint, policyState.Version, candidate.ReferenceSupplier, candidate.ReferenceMapping, candidate.SuggestedSupplier, candidate.SuggestedMapping, candidate.Evidence, now.UtcNow);
            ctx.Add(adv);
            // Operation ids hash the fingerprint, the action and the advisory id, so a given
            // advisory and action always map to the same id.
            ctx.Add(new CommercialAdvisoryMutation(adv, Operation(candidate.Fingerprint, "create", adv.Id), CommercialAdvisoryMutationAction.CREATED, "system:commercial-evaluator", PlatformRole.MANAGER, null, null, CommercialAdvisoryStatus.ACTIVE, now.UtcNow));
            result.Add(adv);
        }
        var candidateTypes = candidates.Select(x => x.Type).ToHashSet();
        // Active advisories whose type has no candidate in this run, for example after a margin
        // returns to NORMAL, are obsoleted.
        foreach (var old in existing.Where(x => x.Status == CommercialAdvisoryStatus.ACTIVE && !candidateTypes.Contains(x.Type))) { old.Obsolete(now.UtcNow); ctx.Add(new CommercialAdvisoryMutation(old, Operation(old.EvidenceFingerprint, "obsolete-no-condition", old.Id), CommercialAdvisoryMutationAction.OBSOLETED, "system:commercial-evaluator", PlatformRole.MANAGER, "Condition no longer holds", CommercialAdvisoryStatus.ACTIVE, CommercialAdvisoryStatus.OBSOLETE, now.UtcNow)); }
        // The failure hook runs after SaveChanges but before commit, so an injected failure leaves
        // the transaction uncommitted when it is disposed.
        await ctx.SaveChangesAsync(ct); await Hit(CommercialFailurePoint.AFTER_ADVISORY_WRITE, ct); await tx.CommitAsync(ct);
        return result;
    }

    /// <summary>
    /// Idempotent by OperationId: a replay for the same advisory returns the stored advisory
    /// unchanged, while reusing the id for another advisory or action throws. A first call locks
    /// the row, dismisses it if it is ACTIVE and records a DISMISSED mutation.
    /// </summary>
    public async Task<CommercialAdvisory> DismissAsync(DismissCommercialAdvisoryCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId); CommercialPolicy.RequireManager(c.Actor);
        var prior = await ctx.CommercialAdvisoryMutations.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        if (prior is not null) { if (prior.AdvisoryId != c.AdvisoryId || prior.Action != CommercialAdvisoryMutationAction.DISMISSED) throw new UnauthorizedAccessException("Dismiss operation replay context mismatch."); return await ctx.CommercialAdvisories.AsNoTracking().SingleAsync(x => x.Id == c.AdvisoryId, ct); }
        await using var tx = await ctx.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        // FOR UPDATE holds the row until the transaction ends, so concurrent dismissals of one
        // advisory run in turn, and the later one sees a non-active status.
        var a = await ctx.CommercialAdvisories.FromSqlInterpolated($"SELECT * FROM jallavan.commercial_advisories WHERE id={c.AdvisoryId} FOR UPDATE").SingleAsync(ct);
        // An advisory that is already not active is returned as it is and no mutation row is
        // written, so the operation id is not recorded.
        if (a.Status != CommercialAdvisoryStatus.ACTIVE) return a;
        var previous = a.Status; a.Dismiss(now.UtcNow);
        ctx.Add(new CommercialAdvisoryMutation(a, c.OperationId, CommercialAdvisoryMutationAction.DISMISSED, c.Actor.Reference, c.Actor.Role, c.Reason, previous, a.Status, now.UtcNow));
        // As in EvaluateAsync, an injected failure after the save leaves the dismissal
        // uncommitted.
        await ctx.SaveChangesAsync(ct); await Hit(CommercialFailurePoint.AFTER_ADVISORY_STATUS, ct); await tx.CommitAsync(ct);
        return a;
    }

    /// <summary>
    /// Uses the same paging limits as the history query. Higher severity enum values sort first,
    /// then the newest advisories, with type and product as tie-breaks so that pages stay stable.
    /// </summary>
    public async Task<IReadOnlyList<CommercialAdvisory>> GetActiveAsync(Guid tenantId, CommercialActor actor, Guid? storeId = null, Guid? productId = null, CommercialAdvisoryType? type = null, CommercialAdvisorySeverity? severity = null, int skip = 0, int take = 100, CancellationToken ct = default)
    {
        Scope(tenantId); CommercialPolicy.RequireManager(actor);
        if (skip < 0 || take is < 1 or > 500) throw new ArgumentOutOfRangeException();
        var q = ctx.CommercialAdvisories.AsNoTracking().Where(x => x.Status == CommercialAdvisoryStatus.ACTIVE);
        if (storeId is not null) q = q.Where(x => x.StoreId == storeId); if (productId is not null) q = q.Where(x => x.ProductId == productId); if (type is not null) q = q.Where(x => x.Type == type); if (severity is not null) q = q.Where(x => x.Severity == severity);
        return await q.OrderByDescending(x => x.Severity).ThenByDescending(x => x.CreatedAtUtc).ThenBy(x => x.Type).ThenBy(x => x.ProductId).Skip(skip).Take(take).ToListAsync(ct);
    }
    /// <summary>
    /// Filters by store, type and severity only; there is no product filter.
    /// </summary>
    public async Task<int> CountActiveAsync(Guid tenantId, CommercialActor actor, Guid? storeId = null, CommercialAdvisoryType? type = null, CommercialAdvisorySeverity? severity = null, CancellationToken ct = default)
    { Scope(tenantId); CommercialPolicy.RequireManager(actor); var q = ctx.CommercialAdvisories.AsNoTracking().Where(x => x.Status == CommercialAdvisoryStatus.ACTIVE); if (storeId is not null) q = q.Where(x => x.StoreId == storeId); if (type is not null) q = q.Where(x => x.Type == type); if (severity is not null) q = q.Where(x => x.Severity == severity); return await q.CountAsync(ct); }
    /// <summary>
    /// Combines history, margin, comparison, the product's stored prices and up to 50 active
    /// advisories. It only reads and never runs EvaluateAsync, so the advisories reflect the last
    /// evaluation.
    /// </summary>
    public async Task<CommercialSummary> GetSummaryAsync(Guid tenantId, Guid productId, CommercialActor actor, Guid? storeId = null, CancellationToken ct = default)
    {
        var history = await GetPurchaseHistoryAsync(new(tenantId, productId, actor, StoreId: storeId), ct);
        var margin = await CalculateMarginAsync(new(tenantId, productId, actor, StoreId: storeId), ct);
        var compare = await CompareSuppliersAsync(tenantId, productId, actor, storeId, ct: ct);
        var product = await ctx.Products.AsNoTracking().SingleAsync(x => x.Id == productId, ct);
        return new(productId, product.BaseSellingPriceBrutto, product.CurrentPurchaseCostBrutto, history.OrderByDescending(x => x.ObservedAt).FirstOrDefault(), margin, compare, await GetActiveAsync(tenantId, actor, storeId, productId, null, null, 0, 50, ct));
    }

    /// <summary>
    /// Turns one receiving line and its header into an observation. The date comes from the
    /// receiving date, else the document date (both taken as UTC midnight), else the finalization
    /// time, and the date source records which one was used.
    /// </summary>
    private PurchaseCostObservation Observe(GoodsReceivingLine l, GoodsReceiving r, CommercialPolicyValues p)
    {
        var observed = r.ReceivingDate.HasValue ? new DateTimeOffset(r.ReceivingDate.Value.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : r.DocumentDate.HasValue ? new DateTimeOffset(r.DocumentDate.Value.ToDateTime(TimeOnly.MinValue), TimeSpan.Zero) : r.FinalizedAtUtc;
        var source = r.ReceivingDate.HasValue ? ObservationDateSource.RECEIVING_DATE : r.DocumentDate.HasValue ? ObservationDateSource.DOCUMENT_DATE : ObservationDateSource.FINALIZED_AT;
        // Age is clamped at zero so future-dated receipts count as fresh. Past the freshness
        // window the observation is STALE_VISIBLE only when policy allows it with a warning, otherwise
        // STALE_EXCLUDED.
        int age = Math.Max(0, (now.UtcNow.Date - observed.Date).Days); var freshness = age <= p.FreshnessDays ? ObservationFreshness.FRESH : p.StaleBehavior == CommercialStaleBehavior.VISIBLE ? ObservationFreshness.STALE_VISIBLE : ObservationFreshness.STALE_EXCLUDED;
        // The checks run in order, so a line missing both multiplier and brutto cost reports
        // UNKNOWN_PACKAGE_MULTIPLIER. Only COMPARABLE lines reach supplier comparison and cost change.
        var comparability = l.PackageMultiplier is null ? PurchaseCostComparability.UNKNOWN_PACKAGE_MULTIPLIER : l.BruttoUnit is null ? PurchaseCostComparability.MISSING_BRUTTO_COST : l.AcceptedPhysicalQuantity is null or <= 0 || l.PackageMultiplier <= 0 ? PurchaseCostComparability.INVALID_QUANTITY : l.BruttoUnit < 0 ? PurchaseCostComparability.COMMERCIAL_CONFLICT : PurchaseCostComparability.COMPARABLE;
        // A non-comparable observation carries its comparability name as its limitation text.
        var limitation = comparability == PurchaseCostComparability.COMPARABLE ? "Historical merchandise BRUTTO unit cost; not a live quote; unallocated freight/discount excluded." : comparability.ToString();
        // The observation also carries netto cost, VAT rate, supplier quantity, unit and package
        // data, so callers can show why a line is not comparable.
        return new(l.ReceivingId, r.Reference, l.Id, l.ProductId!.Value, r.SupplierId, l.MappingId!.Value, r.StoreId, observed, source, age, freshness, r.Currency, l.BruttoUnit, l.NetUnit, l.VatRate, l.SupplierQuantity, l.SupplierUnit, l.PackageMultiplier, l.AcceptedPhysicalQuantity, comparability, limitation);
    }
    /// <summary>
    /// One proposed advisory before reconciliation; EvaluateAsync matches its Fingerprint against
    /// stored advisories of the same type.
    /// </summary>
    private sealed record Candidate(CommercialAdvisoryType Type, CommercialAdvisorySeverity Severity, string Fingerprint, Guid? ReferenceSupplier, Guid? ReferenceMapping, Guid? SuggestedSupplier, Guid? SuggestedMapping, CommercialAdvisoryEvidence Evidence);
    /// <summary>
    /// The margin fingerprint covers product, price, cost source, line, cost, target, state and
    /// policy version, so a change in any of these replaces the advisory.
    /// </summary>
    private Candidate MarginCandidate(CommercialAdvisoryType type, CommercialAdvisorySeverity severity, MarginResult m, long pv)
    { var fp = CommercialMath.Fingerprint(type, m.ProductId, m.SellingPrice, m.CostSource, m.ReceivingLineId, m.PurchaseCost, m.TargetMargin, m.State, pv); return new(type, severity, fp, m.SupplierId, null, null, null, new(m.ReceivingLineId, null, m.PurchaseCost, null, m.Currency, null, null, m.SellingPrice, m.GrossProfit, m.GrossMargin, m.TargetMargin, m.CostSource, JsonSerializer.Serialize(new { m.State, m.Limitation, m.Stale, m.UsedFallback }))); }
    /// <summary>
    /// Reads the tenant's single policy row; when none exists, SafeDefault and version 0 are used.
    /// </summary>
    private async Task<(CommercialPolicyValues Values, long Version)> Policy(CancellationToken ct) => await ctx.CommercialIntelligencePolicies.AsNoTracking().SingleOrDefaultAsync(ct) is { } p ? (p.Values, p.Version) : (CommercialPolicyValues.SafeDefault, 0);
    /// <summary>
    /// Uses the first 16 bytes of a SHA-256 hash over "fingerprint|action|id" as a Guid, so a retry
    /// of the same step produces the same operation id.
    /// </summary>
    private static Guid Operation(string fingerprint, string action, Guid id) => new(SHA256.HashData(Encoding.UTF8.GetBytes(fingerprint + "|" + action + "|" + id)).AsSpan(0, 16));
    /// <summary>
    /// Rejects the empty Guid and any tenant other than the one the context is scoped to.
    /// </summary>
    private void Scope(Guid t) { if (t == Guid.Empty || ctx.TenantId != t) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
    /// <summary>
    /// With no injector this returns an already completed task, so the hook does nothing in normal
    /// use.
    /// </summary>
    private Task Hit(CommercialFailurePoint p, CancellationToken ct) => fail?.HitAsync(p, ct) ?? Task.CompletedTask;
}
