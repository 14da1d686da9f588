/*
 * Works out the lot policy that applies to each requested product in one store. It first checks
 * that the database context belongs to the given tenant. It then loads, in one query, every policy
 * row at tenant, store, product or store-product scope that could apply, and layers those rows
 * separately for each product. For each setting, the most specific row with a non-null value wins,
 * and settings no row sets fall back to the built-in implicit values.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfLotPolicyResolver
{
    private FoundationDbContext _db;
    public EfLotPolicyResolver(FoundationDbContext db) { _db = db; }

    public async Task<IReadOnlyDictionary<Guid, EffectiveLotPolicy>> ResolveAsync(
        Guid tenantId, Guid storeId, IEnumerable<Guid> productIds,
        CancellationToken ct = default)
    {
        if (tenantId == Guid.Empty || storeId == Guid.Empty)
            throw new ArgumentException("Tenant and store are required.");
        // Runs before any query, so a context bound to another tenant fails with no database read.
        Scope(tenantId);
        var ids = productIds.Distinct().ToArray();
        // Returns empty without a round-trip; duplicate product ids collapse to one key.
        if (ids.Length == 0) return new Dictionary<Guid, EffectiveLotPolicy>();

        // Tenant-scoped rows match without a store or product filter, so every one of them is
        // fetched.
        var all = await _db.LotPolicies.AsNoTracking()
            .Where(x =>
                (x.Scope == LotPolicyScope.TENANT) ||
                (x.Scope == LotPolicyScope.STORE && x.StoreId == storeId) ||
                (x.Scope == LotPolicyScope.PRODUCT && x.ProductId != null && ids.Contains(x.ProductId.Value)) ||
                (x.Scope == LotPolicyScope.STORE_PRODUCT && x.StoreId == storeId && x.ProductId != null &&
                 ids.Contains(x.ProductId.Value)))
            .ToListAsync(ct);

        if (all.Count == 0) return ids.Distinct().ToDictionary(id => id, _ => Implicit());
        return ids.Distinct().ToDictionary(id => id, id => Resolve(id, storeId, all));
    }

    /// <summary>
    /// The version 17 equals what Resolve's hash gives when no layers exist, and every layer id is
    /// null.
    /// </summary>
    private static EffectiveLotPolicy Implicit()
    {
        var f = LotPolicyValues.Implicit;
        return new EffectiveLotPolicy(
            f.TrackingMode!.Value, f.ExpiryEnabled!.Value, f.FefoEnabled!.Value,
            f.WarningDays!.Value, f.CriticalDays!.Value, f.ExpiredSalePolicy!.Value,
            f.UnlottedSalePolicy!.Value, f.RequireExpiryOnReceiving!.Value,
            f.RequireBaselineBeforeWarnings!.Value, f.StaffExpiryVisibility!.Value,
            f.StaffDismissPermission!.Value, null, null, null, null, 17, "IMPLICIT:NOT_USED");
    }

    private static EffectiveLotPolicy Resolve(Guid productId, Guid storeId, IReadOnlyList<LotPolicy> all)
    {
        // SingleOrDefault throws if two rows share the same scope and key, rather than picking
        // one.
        var org = all.SingleOrDefault(x => x.Scope == LotPolicyScope.TENANT);
        var store = all.SingleOrDefault(x => x.Scope == LotPolicyScope.STORE && x.StoreId == storeId);
        var product = all.SingleOrDefault(x =>
            x.Scope == LotPolicyScope.PRODUCT && x.ProductId == productId);
        var productStore = all.SingleOrDefault(x =>
            x.Scope == LotPolicyScope.STORE_PRODUCT && x.StoreId == storeId && x.ProductId == productId);

        // Most specific first, so the first non-null value in this order wins each setting.
        var ordered = new[] { productStore, product, store, org }.Where(x => x != null).Cast<LotPolicy>().ToArray();
        var fb = LotPolicyValues.Implicit;
        T value<T>(Func<LotPolicy, T?> f, T fallback) where T: struct =>
            ordered.Select(f).FirstOrDefault(x => x.HasValue) ?? fallback;

        var tracking = value(x => x.TrackingMode, fb.TrackingMode!.Value);
        var expiry = value(x => x.ExpiryEnabled, fb.ExpiryEnabled!.Value);
        var fefo = value(x => x.FefoEnabled, fb.FefoEnabled!.Value);
        var warn = value(x => x.WarningDays, fb.WarningDays!.Value);
        var crit = value(x => x.CriticalDays, fb.CriticalDays!.Value);
        // For example, warning 30 and critical 7 pass, but warning 5 and critical 7 throw.
        if (warn < crit) throw new InvalidOperationException("Resolved Lot warning policy is invalid.");
        // Folds each layer's version in order, e.g. store v2 then tenant v5 gives (17·31+2)·31+5 =
        // 16404.
        var version = ordered.Aggregate(17L, (a, x) => a * 31 + x.Version);
        return new EffectiveLotPolicy(
            tracking, expiry, fefo, warn, crit,
            value(x => x.ExpiredSalePolicy, fb.ExpiredSalePolicy!.Value),
            value(x => x.UnlottedSalePolicy, fb.UnlottedSalePolicy!.Value),
            value(x => x.RequireExpiryOnReceiving, fb.RequireExpiryOnReceiving!.Value),
            value(x => x.RequireBaselineBeforeWarnings, fb.RequireBaselineBeforeWarnings!.Value),
            value(x => x.StaffExpiryVisibility, fb.StaffExpiryVisibility!.Value),
            value(x => x.StaffDismissPermission, fb.StaffDismissPermission!.Value),
            org?.Id, store?.Id, product?.Id, productStore?.Id,
            version, string.Join(">", ordered.Select(x => $"{x.Scope}:{x.Id}:{x.Version}")));
    }

    private void Scope(Guid id)
    {
        // An empty id is rejected even if the context's tenant is also empty.
        if (id == Guid.Empty || _db.TenantId != id)
            throw new UnauthorizedAccessException("Tenant scope mismatch.");
    }
}
