/*
 * Loads a JSON authority bundle pinned to a SHA-256 hash and validates it once, at construction:
 * size, hash, duplicate-free JSON, approved source and unique inputs. Each Resolve call then
 * checks tenant, store, snapshot digest, freshness and per-field proof linkage before returning
 * the same bundle. LegacyProjectionSource captures rows from a wrapped source, then hands them to
 * ProjectionBridge.Project with the authority and a single reading of the clock.
 */
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jallavan.M4;

public sealed class PinnedProjectionAuthority : IProjectionAuthority
{
    private readonly ProjectionAuthorityBundle bundle;

    private PinnedProjectionAuthority(byte[] bytes, string expectedHash, bool offlineSynthetic)
    {
        // The computed hash is lowercase hex compared ordinally, so an uppercase pin is refused
        // even when its bytes match. Input above 64 MiB is refused before any hashing.
        if (bytes.Length > 64 * 1024 * 1024 || expectedHash.Length != 64 || Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant() != expectedHash)
            throw new Jallavan.M1Qa.MappingRefusal("BLOCKED", "AUTHORITY_PIN_MISMATCH");
        // Repeated members are refused at any depth before deserialization, so no single value of
        // a duplicated member can be picked silently.
        using var doc = JsonDocument.Parse(bytes); StrictJson.NoDuplicates(doc.RootElement);
        bundle = JsonSerializer.Deserialize<ProjectionAuthorityBundle>(bytes) ?? throw new Jallavan.M1Qa.MappingRefusal("UNKNOWN", "AUTHORITY_REQUIRED");
        // The default enum value is only accepted for offline synthetic bundles; JalnoVex and
        // undefined values are always refused.
        if (bundle.Source == Jallavan.M1Qa.EvidenceSource.JalnoVex || !Enum.IsDefined(bundle.Source) || (!offlineSynthetic && bundle.Source == default(Jallavan.M1Qa.EvidenceSource)))
            throw new Jallavan.M1Qa.MappingRefusal("BLOCKED", "AUTHORITY_SOURCE_NOT_APPROVED");
        // Product ids must be unique across inputs. For example, three inputs where two share an
        // id give a distinct count of 2, not 3, and are refused. An empty Inputs array passes.
        if (bundle.Revision <= 0 || string.IsNullOrWhiteSpace(bundle.ReceiptId) || string.IsNullOrWhiteSpace(bundle.LegacySource) || string.IsNullOrWhiteSpace(bundle.LegacyInstance) || bundle.Inputs is null || bundle.Inputs.Select(x => x.Identity.ProductId).Distinct().Count() != bundle.Inputs.Length)
            throw new Jallavan.M1Qa.MappingRefusal("BLOCKED", "AUTHORITY_AMBIGUOUS");
    }
    /// <summary>
    /// Approved refuses a bundle whose source is the default enum value. SyntheticForOfflineTests
    /// accepts it.
    /// </summary>
    public static PinnedProjectionAuthority Approved(byte[] bytes, string trustedSha256) => new(bytes, trustedSha256, false);
    public static PinnedProjectionAuthority SyntheticForOfflineTests(byte[] bytes, string sha256) => new(bytes, sha256, true);
    public ProjectionAuthorityBundle Resolve(Jallavan.M2Correction.ReaderScope scope, string digest, DateTimeOffset now)
    {
        if (bundle.TenantId != scope.TenantId || bundle.StoreId != scope.StoreId) throw new Jallavan.M1Qa.MappingRefusal("BLOCKED", "AUTHORITY_TENANT_STORE_MISMATCH");
        // Observed at 10:00, the bundle is still fresh at 10:10 because a gap of exactly ten
        // minutes is allowed, but stale at 10:10:01. ExpiresAt must be strictly later than now.
        if (bundle.RawDigest != digest || bundle.ObservedAt > now || now - bundle.ObservedAt > TimeSpan.FromMinutes(10) || bundle.ExpiresAt <= now) throw new Jallavan.M1Qa.MappingRefusal("UNKNOWN", "AUTHORITY_STALE_OR_SNAPSHOT_MISMATCH");
        // Every input needs all five proofs, each matching the bundle's source, receipt,
        // observation time, tenant and store.
        foreach (var input in bundle.Inputs) foreach (var p in new[] { input.PriceProof, input.VatProof, input.DrsProof, input.StockProof, input.MetadataProof }) if (p is null || p.Source != bundle.Source || p.ReceiptId != bundle.ReceiptId || p.ObservedAt != bundle.ObservedAt || p.TenantId != bundle.TenantId || p.StoreId != bundle.StoreId) throw new Jallavan.M1Qa.MappingRefusal("UNKNOWN", "FIELD_AUTHORITY_NOT_LINKED");
        return bundle;
    }
}
/// <summary>
/// Names are compared ordinally, so "Id" and "id" count as different members. A failure throws
/// InvalidDataException, not MappingRefusal.
/// </summary>
public static class StrictJson { public static void NoDuplicates(JsonElement j) { if (j.ValueKind == JsonValueKind.Object) { var names = new HashSet<string>(StringComparer.Ordinal); foreach (var p in j.EnumerateObject()) { if (!names.Add(p.Name)) throw new InvalidDataException("DUPLICATE_JSON_MEMBER"); NoDuplicates(p.Value); } } else if (j.ValueKind == JsonValueKind.Array) foreach (var x in j.EnumerateArray()) NoDuplicates(x); } }
public sealed class LegacyProjectionSource : Jallavan.M2Correction.IAtomicCatalogueSource
{
    private Jallavan.M2Correction.IAtomicCatalogueSource raw;
    private IProjectionAuthority authority;
    private Func<DateTimeOffset> now;
    public LegacyProjectionSource(Jallavan.M2Correction.IAtomicCatalogueSource raw, IProjectionAuthority authority, Func<DateTimeOffset> now) => (this.raw, this.authority, this.now) = (raw, authority, now);
    /// <summary>
    /// Cancellation is checked after capture so that a cancelled call never projects. The clock is
    /// read only after the rows arrive.
    /// </summary>
    public async Task<IReadOnlyList<Jallavan.M2Correction.Row>> CaptureAsync(Jallavan.M2Correction.ReaderScope scope, CancellationToken ct) { var rows = await raw.CaptureAsync(scope, ct); ct.ThrowIfCancellationRequested(); return ProjectionBridge.Project(scope, rows, authority, now()); }
}
