/*
 * Persists a per-device product catalogue as JSON under local application data, and reads it back
 * only while it still matches the device activation binding file. TryLoad keeps one parsed
 * snapshot in memory, keyed by the cache file's write time and length plus the binding file's
 * write time, so repeated loads skip parsing until either file changes. ApplyCommittedSale and
 * ApplyAuthoritativeProduct each load the current snapshot, derive a new product list from it and
 * write it back through the private Save. Both update paths do nothing when no valid snapshot
 * loads.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using Jallavan.Infrastructure;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

/// <summary>
/// The four ids are stored beside Identity so TryLoad can check both copies against the binding;
/// FormatVersion defaults to 1, the only value TryLoad accepts.
/// </summary>
internal sealed record TesterCatalogueCacheSnapshot(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    Jallavan.Application.DeviceBootstrapIdentity Identity,
    IReadOnlyList<ProductCardModel> Products,
    string ResumeCursor,
    DateTimeOffset SavedAtUtc,
    PosOfflineAuthorityProjection? OfflineAuthority = null,
    int FormatVersion = 1);

internal static class TesterCatalogueCache
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly object MemoryGate = new();
    private static TesterCatalogueCacheSnapshot? memory;
    /// <summary>
    /// Describes the files that produced memory; any change in cache write time, cache length or
    /// binding write time makes the tuple differ and forces a re-read.
    /// </summary>
    private static (long Ticks, long Length, long BindingTicks) memoryStamp;
    private static string PathName => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JALLAVAN", "POS", PosReleaseIdentity.Current.Namespace, "catalogue-cache-v1.json");

    public static TesterCatalogueCacheSnapshot? TryLoad()
    {
        // Any IO or JSON failure below falls through to the catch and reports no cache.
        try
        {
            // Without the binding file the snapshot cannot be validated, so it counts as absent.
            if (!File.Exists(PathName) || !File.Exists(DeviceFirstRunState.BindingPath)) { return null; }
            var ticks = File.GetLastWriteTimeUtc(PathName).Ticks;
            var length = new FileInfo(PathName).Length;
            var bindingTicks = File.GetLastWriteTimeUtc(DeviceFirstRunState.BindingPath).Ticks;
            var stamp = (ticks, length, bindingTicks);
            // The lock keeps memory and memoryStamp read and written as a matching pair.
            lock (MemoryGate)
            {
                if (memory is not null && stamp == memoryStamp)
                {
                    return memory;
                }
            }
            var binding = JsonSerializer.Deserialize<LocalDeviceActivationBinding>(File.ReadAllText(DeviceFirstRunState.BindingPath), Json);
            var snapshot = JsonSerializer.Deserialize<TesterCatalogueCacheSnapshot>(File.ReadAllText(PathName), Json);
            // An empty product list is rejected, the same rule Save enforces before writing.
            if (binding is null || snapshot is null || snapshot.FormatVersion != 1 || snapshot.Products.Count == 0) { return null; }
            // Both the top-level ids and the nested Identity must equal the binding, so a cache
            // left from an earlier binding is ignored.
            if (snapshot.TenantId != binding.TenantId || snapshot.StoreId != binding.StoreId
                || snapshot.TerminalId != binding.TerminalId || snapshot.DeviceId != binding.DeviceId) { return null; }
            var identityMatchesBinding = snapshot.Identity.TenantId == binding.TenantId
                && snapshot.Identity.StoreId == binding.StoreId
                && snapshot.Identity.TerminalId == binding.TerminalId
                && snapshot.Identity.DeviceId == binding.DeviceId;
            if (!identityMatchesBinding) { return null; }
            lock (MemoryGate)
            {
                memory = snapshot;
                memoryStamp = stamp;
            }
            return snapshot;
        }
        catch { return null; }
    }

    public static void Save(TesterOperationalComposition composition, PosOfflineAuthorityProjection? offlineAuthority = null) =>
        Save(composition.Identity, composition.Products, composition.ResumeCursor, offlineAuthority);

    public static void Save(TesterCatalogueComposition composition, PosOfflineAuthorityProjection? offlineAuthority = null) =>
        Save(composition.Identity, composition.Products, composition.ResumeCursor, offlineAuthority);

    public static void ApplyCommittedSale(SaleRecord sale)
    {
        var snapshot = TryLoad();
        if (snapshot is null) { return; }
        // Sums quantities per EAN, skipping DRS lines and lines without an EAN. Example: two lines
        // with EAN "A" and quantities 2 and 3 give A = 5, so a product with barcode "A" and 10
        // available becomes 5.
        var quantities = sale.Lines.Where(x => !x.IsDrs && !string.IsNullOrWhiteSpace(x.Ean))
            .GroupBy(x => x.Ean, StringComparer.Ordinal).ToDictionary(x => x.Key, x => x.Sum(y => (decimal)y.Quantity), StringComparer.Ordinal);
        if (quantities.Count == 0) { return; }
        var products = snapshot.Products.Select(x => x.Barcode is not null && quantities.TryGetValue(x.Barcode, out var q)
            ? x with { AvailableQuantity = x.AvailableQuantity - q } : x).ToArray();
        // The offline authority list gets the same per-barcode deduction on KnownQuantity.
        var authority = snapshot.OfflineAuthority is null ? null : snapshot.OfflineAuthority with
        {
            Products = snapshot.OfflineAuthority.Products.Select(x => x.Barcode is not null && quantities.TryGetValue(x.Barcode, out var q)
                ? x with { KnownQuantity = x.KnownQuantity - q } : x).ToArray()
        };
        // Rewriting the file changes its write time, so the next TryLoad re-reads instead of
        // returning the old in-memory snapshot.
        Save(snapshot.Identity, products, snapshot.ResumeCursor, authority);
    }

    public static void ApplyAuthoritativeProduct(Product product)
    {
        var snapshot = TryLoad();
        // Products are matched by Id below, so an empty CentralId cannot be placed.
        if (snapshot is null || product.CentralId == Guid.Empty) { return; }
        // A blank AuthorityName falls back to Name, a blank PackageEan becomes null, and a
        // PackageQuantity of 1 or less becomes null.
        var mapped = new ProductCardModel(
            product.CentralId,
            product.Name,
            product.Price,
            product.Category,
            product.Ean,
            product.HasDrs,
            product.AgeRestricted,
            product.ImagePath,
            AvailableQuantity: product.Stock,
            Amount: product.Amount,
            Unit: product.Unit,
            Version: product.Version,
            PrimaryCategoryId: product.PrimaryCategoryId,
            DrsConfigurationId: product.DrsConfigurationId,
            AuthorityName: string.IsNullOrWhiteSpace(product.AuthorityName) ? product.Name : product.AuthorityName,
            PackageEan: string.IsNullOrWhiteSpace(product.PackageEan) ? null : product.PackageEan,
            PackageQuantity: product.PackageQuantity <= 1 ? null : product.PackageQuantity,
            TaxClassId: product.TaxClassId,
            PurchaseCostBrutto: product.PurchaseCostBrutto,
            TargetGrossMargin: product.TargetGrossMargin,
            DrsQuantityPerMerchandiseUnit: product.DrsQuantity,
            Barcodes: product.Barcodes);
        // Set inside the Select; ToList enumerates it fully before found is checked.
        var found = false;
        var products = snapshot.Products.Select(x =>
        {
            if (x.Id != product.CentralId) { return x; }
            found = true;
            return mapped;
        }).ToList();
        if (!found)
        {
            // A product not already cached is appended at the end.
            products.Add(mapped);
        }
        Save(snapshot.Identity, products, snapshot.ResumeCursor, snapshot.OfflineAuthority);
    }

    private static void Save(
        Jallavan.Application.DeviceBootstrapIdentity identity,
        IReadOnlyList<ProductCardModel> products,
        string cursor,
        PosOfflineAuthorityProjection? offlineAuthority)
    {
        // Refuses to write a snapshot that TryLoad would reject anyway.
        if (products.Count == 0) { throw new InvalidOperationException("TESTER_CATALOG_EMPTY"); }
        var snapshot = new TesterCatalogueCacheSnapshot(identity.TenantId, identity.StoreId,
            identity.TerminalId, identity.DeviceId, identity, products, cursor, DateTimeOffset.UtcNow, offlineAuthority);
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // The unique temporary name sits in the same folder, and the overwriting move swaps in the
        // complete file at once.
        var temporary = PathName + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(snapshot, Json), new UTF8Encoding(false));
        File.Move(temporary, PathName, overwrite: true);
    }
}
