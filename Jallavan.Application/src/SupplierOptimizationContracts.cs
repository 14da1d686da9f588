/*
 * Supplier-mapping commands, authorization and validation rules, plus endpoint host pinning and
 * release metadata. The static helpers hold no state of their own and reject bad input by
 * throwing, except the evidence comparer, which reports mismatches as a list of conflicts. The
 * endpoint checks accept a URI only when it is a bare https root on one configured host, and they
 * read those hosts from environment variables once, when the class is first used.
 */
namespace Jallavan.Application;

public sealed record OpenSupplierMappingReviewCommand(Guid TenantId, Guid SupplierId, SupplierItemProbe Probe, SupplierActor Actor, Guid OperationId);
/// <summary>
/// ExpectedVersion carries the version the caller last saw, for optimistic concurrency.
/// </summary>
public sealed record DecideSupplierMappingReviewCommand(Guid TenantId, Guid ReviewId, long ExpectedVersion, SupplierReviewDecision Decision, Guid? ProductId, SupplierMappingEvidence? MappingEvidence, SupplierActor Actor, string Reason, string EvidenceAndConflicts, Guid OperationId);
public static class SupplierPolicy
{
    /// <summary>
    /// The role check relies on the order of PlatformRole values, so any role ordered after MANAGER
    /// passes.
    /// </summary>
    public static void RequireManager(SupplierActor actor) { if (actor.Role < Jallavan.Domain.PlatformRole.MANAGER) throw new UnauthorizedAccessException("Manager role or above required."); Jallavan.Domain.Guard.Text(actor.Reference,256); }
    /// <summary>
    /// The value is rejected, not trimmed, when it has surrounding whitespace, so the stored code
    /// stays exactly as the supplier sent it.
    /// </summary>
    public static string ExactItemCode(string value){value=Jallavan.Domain.Guard.Text(value,256); if(value!=value.Trim()) throw new ArgumentException("Supplier Item Code cannot have leading or trailing whitespace.");return value;}
}
public static class SupplierEvidenceComparer
{
    /// <summary>
    /// Each check runs only when the probe has that field, so an all-null probe yields an empty
    /// list. Every conflict found is CRITICAL.
    /// </summary>
    public static IReadOnlyList<SupplierCandidateConflict> Compare(SupplierItemProbe probe, Jallavan.Domain.TenantProduct product)
    {
        var conflicts=new List<SupplierCandidateConflict>();
        if(probe.Amount is not null&&probe.Amount!=product.Amount)conflicts.Add(new SupplierCandidateConflict("AMOUNT",SupplierConflictSeverity.CRITICAL,$"Supplier amount {probe.Amount} differs from Product amount {product.Amount}."));
        // Units compare ordinally and ignore case, so "KG" matches "kg".
        if(probe.Unit is not null&&!string.Equals(probe.Unit,product.Unit,StringComparison.OrdinalIgnoreCase))conflicts.Add(new SupplierCandidateConflict("UNIT",SupplierConflictSeverity.CRITICAL,$"Supplier unit {probe.Unit} differs from Product unit {product.Unit}."));
        // Only DrsState.ON counts as true, so every other state conflicts with a probe value of
        // true.
        if(probe.Drs is not null&&probe.Drs!=(product.DrsState==Jallavan.Domain.DrsState.ON))conflicts.Add(new SupplierCandidateConflict("DRS",SupplierConflictSeverity.CRITICAL,"Supplier DRS evidence differs from Product DRS state."));
        if(probe.VatClassId is not null&&probe.VatClassId!=product.TaxClassId)conflicts.Add(new SupplierCandidateConflict("VAT",SupplierConflictSeverity.CRITICAL,"Supplier VAT evidence differs from Product tax class."));
        return conflicts;
    }
}
public static class SupplierQuantityConversion
{
    /// <summary>
    /// Both inputs and the result may have at most six decimal places. For example, 2.5 × 0.001
    /// gives 0.0025 and passes, but 0.000001 × 0.5 gives 0.0000005 and is rejected at the result
    /// check.
    /// </summary>
    public static decimal Convert(decimal supplierQuantity,decimal? packageMultiplier)
    {
        if(supplierQuantity<0m||decimal.Round(supplierQuantity,6)!=supplierQuantity)throw new ArgumentOutOfRangeException(nameof(supplierQuantity));
        // A missing multiplier means the package size is unknown, so conversion is refused rather
        // than assumed to be 1.
        if(packageMultiplier is null)throw new InvalidOperationException("PACKAGE_REVIEW_REQUIRED");
        if(packageMultiplier<=0m||decimal.Round(packageMultiplier.Value,6)!=packageMultiplier)throw new ArgumentOutOfRangeException(nameof(packageMultiplier));
        var result=supplierQuantity*packageMultiplier.Value;
        if(decimal.Round(result,6)!=result)throw new InvalidOperationException("Unsupported merchandise quantity precision.");
        return result;
    }
}
public static class JallavanEndpointAuthority{
 /// <summary>
 /// The one setting for each host: JALLAVAN_LIVE_CENTRAL_HOST, JALLAVAN_TESTER_CENTRAL_HOST and
 /// JALLAVAN_TESTER_WEBSHOP_HOST override the defaults.
 /// </summary>
 public static readonly string LiveCentralHost=Setting("JALLAVAN_LIVE_CENTRAL_HOST","api.jallavan.example");public static readonly string TesterCentralHost=Setting("JALLAVAN_TESTER_CENTRAL_HOST","api.test.jallavan.example");public static readonly string TesterWebshopHost=Setting("JALLAVAN_TESTER_WEBSHOP_HOST","shop.test.central.example");
 /// <summary>
 /// An unset or empty variable falls back to the default. Because the fields are static readonly,
 /// changes made after the class is first used are not seen.
 /// </summary>
 static string Setting(string name,string fallback)=>Environment.GetEnvironmentVariable(name) is { Length: > 0 } value?value:fallback;
 /// <summary>
 /// Any environment other than Tester is checked against the live host.
 /// </summary>
 public static Uri RequireCentral(JallavanEnvironment environment,Uri endpoint)=>RequireExactHttps(endpoint,environment==JallavanEnvironment.Tester?TesterCentralHost:LiveCentralHost,environment==JallavanEnvironment.Tester?"TESTER_CENTRAL_ENDPOINT_BLOCKED":"LIVE_CENTRAL_ENDPOINT_BLOCKED");
 public static Uri RequireTesterWebshop(Uri endpoint)=>RequireExactHttps(endpoint,TesterWebshopHost,"TESTER_WEBSHOP_ENDPOINT_BLOCKED");
 static Uri RequireExactHttps(Uri? endpoint,string expectedHost,string blockedCode){if(endpoint is null||!endpoint.IsAbsoluteUri||endpoint.UserInfo.Length>0||!endpoint.IsDefaultPort||endpoint.AbsolutePath!="/"||endpoint.Query.Length!=0||endpoint.Fragment.Length!=0)throw new InvalidOperationException("ENDPOINT_AUTHORITY_INVALID");if(!string.Equals(endpoint.Scheme,Uri.UriSchemeHttps,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException("ENDPOINT_TLS_REQUIRED");if(!string.Equals(endpoint.IdnHost,expectedHost,StringComparison.OrdinalIgnoreCase))throw new InvalidOperationException(blockedCode);return endpoint;}
}
public sealed record SoftwareReleaseMetadata(Guid ReleaseId,string Product,string Version,SoftwareChannel Channel,string Architecture,string Notes,int MinimumLocalSchema,int MaximumLocalSchema,string MinimumVersion,string ApiVersion,string ProtocolVersion,DateTimeOffset PublishedAtUtc);
