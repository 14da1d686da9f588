/*
 * Runs an import dry run for one scope. Inputs are sorted, their identity links are validated by
 * the crosswalk, and each item is mapped, with mapping refusals turned into issues. The status and
 * a SHA-256 fingerprint over the scope, the inputs, the retained links, the status and the issues
 * come from the sorted issue list. Guards throws MappingRefusal, with BLOCKED for rule violations
 * and UNKNOWN for missing or stale evidence.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using DorleNix;

namespace Jallavan.M1Qa;

public sealed record Issue(string LegacyId, string Status, string Code);

public sealed record Projection(
    IdentityLink Identity, Product CatalogueProduct, Guid TaxClassId, decimal VatRate,
    Guid? DrsConfigurationId, string CanonicalImageReference, string WooProductId, bool AgeRestricted);

public sealed record DryRunResult(
    string Status, IReadOnlyList<Issue> Issues, IReadOnlyList<Projection> Products, string Fingerprint,
    string Authority = "QA_ONLY_NOT_RUNTIME_AUTHORIZATION");

/// <summary>
/// Pure fail-closed migration validator.
/// </summary>
public static class DaldeRioTenantImportDryRun
{
    public static DryRunResult Run(Scope scope, IReadOnlyList<Input> input, IReadOnlyList<IdentityLink> retained)
    {
        // Sorting first makes issues, projections and the fingerprint independent of input order.
        var ordered = input.OrderBy(i => i.Identity.LegacyId, StringComparer.Ordinal).ThenBy(i => i.Identity.ProductId).ToArray();
        var issues = LegacyIdentityCrosswalk.Validate(scope, ordered.Select(i => i.Identity).ToArray(), retained).ToList();
        var products = new List<Projection>();
        foreach (var item in ordered)
        {
            try { products.Add(LegacyProductProjectionMapper.Map(scope, item)); }
            catch (MappingRefusal ex) { issues.Add(new Issue(item.Identity.LegacyId, ex.Status, ex.Message)); }
        }
        // Empty input yields UNKNOWN, never QA_READY.
        if (input.Count == 0) issues.Add(new Issue(string.Empty, "UNKNOWN", "EMPTY_INPUT_NOT_MIGRATION_PROOF"));
        // Issue is a record, so Distinct removes repeats with equal fields, such as several
        // identical duplicate-key issues.
        issues = issues.Distinct().OrderBy(i => i.LegacyId, StringComparer.Ordinal).ThenBy(i => i.Code, StringComparer.Ordinal).ToList();
        var status = issues.Count == 0 ? "QA_READY" : issues.Any(i => i.Status == "BLOCKED") ? "BLOCKED" : "UNKNOWN";
        var fingerprint = Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(new {
            scope, inputs = ordered, retained = retained.OrderBy(i => i.LegacyId, StringComparer.Ordinal).ThenBy(i => i.ProductId).ToArray(), status, issues })))).ToLowerInvariant();
        // Projections are withheld whenever any issue exists, even one that is only UNKNOWN.
        return new DryRunResult(status, issues,
            issues.Count == 0 ? products : Array.Empty<Projection>(), fingerprint);
    }
}

public sealed class MappingRefusal(string status, string code) : Exception(code)
{
    public string Status => status;
}

internal static class Guards
{
    public static void Require(bool ok, string code) { if (!ok) throw new MappingRefusal("BLOCKED", code); }
    public static void Known(bool ok, string code) { if (!ok) throw new MappingRefusal("UNKNOWN", code); }
    /// <summary>
    /// Checks run in order and stop at the first failure, so a missing proof reports UNKNOWN before
    /// the scope is examined, and proof is non-null after the first check.
    /// </summary>
    public static void Evidence(Scope scope, Proof? proof, string field)
    {
        Known(proof is not null, field + "_AUTHORITY_MISSING");
        Require(scope.TenantId != Guid.Empty && scope.StoreId != Guid.Empty && scope.MaxAge > TimeSpan.Zero, "INVALID_SCOPE");
        Require(proof!.TenantId == scope.TenantId && proof.StoreId == scope.StoreId, field + "_SCOPE_CONFLICT");
        Require(Enum.IsDefined(proof.Source) && proof.Source != EvidenceSource.JalnoVex, field + "_SOURCE_NOT_COMMERCIAL_AUTHORITY");
        Known(!string.IsNullOrWhiteSpace(proof.ReceiptId), field + "_EVIDENCE_RECEIPT_MISSING");
        // With a MaxAge of 24 hours, evidence observed 25 hours before AsOf is stale, and any
        // ObservedAt later than AsOf is rejected.
        Known(proof.ObservedAt <= scope.AsOf && scope.AsOf - proof.ObservedAt <= scope.MaxAge, field + "_EVIDENCE_STALE_OR_FUTURE");
    }
    public static int SignedWhole(decimal n, string field)
    {
        // Range and truncation are checked before the cast so it cannot overflow or drop a
        // fraction: 3.0 gives 3, while 3.5 is blocked.
        Require(n >= int.MinValue && n <= int.MaxValue && decimal.Truncate(n) == n, field + "_NOT_LEGACY_REPRESENTABLE");
        return (int)n;
    }
    public static int Whole(decimal n, string field)
    {
        // Same as SignedWhole, but negatives are also rejected.
        Require(n >= 0 && n <= int.MaxValue && decimal.Truncate(n) == n, field + "_NOT_LEGACY_REPRESENTABLE");
        return (int)n;
    }
}
