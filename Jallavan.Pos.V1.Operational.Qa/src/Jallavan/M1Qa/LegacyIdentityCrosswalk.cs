/*
 * Checks proposed legacy-to-product identity links for scope, shape and package multipliers, for
 * clashes with retained links and for clashes among themselves, and collects BLOCKED issues
 * instead of throwing. Retained rows are indexed once, then each proposed link probes those
 * indexes. The same issue can be added more than once.
 */
namespace Jallavan.M1Qa;

public sealed record IdentityLink(
    Guid TenantId, string LegacyId, Guid ProductId, string Ean,
    string? PackageEan, decimal PackageMultiplier);

public static class LegacyIdentityCrosswalk
{
    public static IReadOnlyList<Issue> Validate(
        Scope scope, IReadOnlyList<IdentityLink> proposed, IReadOnlyList<IdentityLink> retained)
    {
        var issues = new List<Issue>();
        var indexes = new Dictionary<Guid, List<int>>();
        // Keys are prefixed L: for legacy ids and B: for barcodes so that equal text in the two
        // kinds never collides, and the tenant is part of each key.
        var codeIndexes = new Dictionary<(Guid Tenant, string Key), List<int>>();
        for (var i = 0; i < retained.Count; i++)
        {
            var row = retained[i];
            if (!indexes.TryGetValue(row.ProductId, out var list)) indexes[row.ProductId] = list = [];
            list.Add(i);
            foreach (var key in new[] { "L:" + row.LegacyId }.Concat(Codes(row).Select(c => "B:" + c)))
            {
                var composite = (row.TenantId, key);
                if (!codeIndexes.TryGetValue(composite, out var codeList)) codeIndexes[composite] = codeList = [];
                codeList.Add(i);
            }
        }
        foreach (var p in proposed)
        {
            if (p.TenantId != scope.TenantId || p.TenantId == Guid.Empty || scope.StoreId == Guid.Empty) issues.Add(new(p.LegacyId, "BLOCKED", "TENANT_SCOPE_CONFLICT"));
            if (p.ProductId == Guid.Empty || string.IsNullOrWhiteSpace(p.LegacyId) || !Code(p.Ean) || (p.PackageEan is not null && !Code(p.PackageEan)))
                issues.Add(new(p.LegacyId, "BLOCKED", "INVALID_IDENTITY"));
            // The multiplier must be a whole number from 1 to int.MaxValue, and exactly 1 when
            // there is no package barcode: 2.5 fails truncation, and 6 without a PackageEan fails.
            if (p.PackageMultiplier < 1 || decimal.Truncate(p.PackageMultiplier) != p.PackageMultiplier || p.PackageMultiplier > int.MaxValue || (p.PackageEan is null && p.PackageMultiplier != 1))
                issues.Add(new(p.LegacyId, "BLOCKED", "PACKAGE_MULTIPLIER_CONFLICT"));
            var matches = new HashSet<int>();
            // UUID matches come from every tenant, while code matches are looked up only under the
            // scope tenant, so rows from other tenants can conflict only by UUID.
            if (indexes.TryGetValue(p.ProductId, out var uuidMatches)) matches.UnionWith(uuidMatches);
            foreach (var key in new[] { "L:" + p.LegacyId }.Concat(Codes(p).Select(c => "B:" + c)))
                if (codeIndexes.TryGetValue((scope.TenantId, key), out var codeMatches)) matches.UnionWith(codeMatches);
            foreach (var index in matches.OrderBy(i => i))
            {
                var row = retained[index];
                if (row.TenantId != scope.TenantId)
                {
                    if (row.ProductId == p.ProductId) issues.Add(new(p.LegacyId, "BLOCKED", "CROSS_TENANT_CANONICAL_UUID_CONFLICT"));
                    continue;
                }
                // A retained row equal in every field to the proposal is treated as a
                // re-submission, not a conflict.
                if ((row.LegacyId == p.LegacyId || row.ProductId == p.ProductId || Codes(row).Intersect(Codes(p), StringComparer.Ordinal).Any()) && row != p)
                    issues.Add(new(p.LegacyId, "BLOCKED", "RETAINED_IDENTITY_CONFLICT"));
            }
        }
        if (retained.Where(r => r.TenantId == scope.TenantId).GroupBy(r => r.LegacyId, StringComparer.Ordinal).Any(g => g.Count() > 1))
            issues.Add(new(string.Empty, "BLOCKED", "RETAINED_MAPPING_AMBIGUOUS"));
        var legacy = new Dictionary<string, IdentityLink>(StringComparer.Ordinal);
        foreach (var p in proposed)
            foreach (var key in new[] { "L:" + p.LegacyId, "P:" + p.ProductId.ToString("D") }.Concat(Codes(p).Select(c => "B:" + c)))
            {
                // Legacy, product and barcode keys share one dictionary, so the first proposal to
                // claim a key owns it and each later claim adds an issue; a link whose PackageEan
                // equals its Ean collides with itself.
                if (legacy.ContainsKey(key)) issues.Add(new(p.LegacyId, "BLOCKED", "DUPLICATE_OR_AMBIGUOUS_IDENTITY"));
                else legacy.Add(key, p);
            }
        return issues;
    }
    /// <summary>
    /// Accepts any non-blank text with no surrounding whitespace or control characters, with no
    /// digit or length check.
    /// </summary>
    private static bool Code(string v) => !string.IsNullOrWhiteSpace(v) && v == v.Trim() && !v.Any(char.IsControl);
    private static IEnumerable<string> Codes(IdentityLink x) { yield return x.Ean; if (x.PackageEan is not null) yield return x.PackageEan; }
}
