/*
 * Defines the contract a tester desktop uses to drive a point-of-sale runtime: refreshing
 * products, opening a cash session, committing sales and reading them back, looking up local
 * stock, editing products and printing receipts. Members without a body must be supplied by each
 * implementation. The rest carry defaults, so an implementation can leave the product-editing,
 * conflict and printer members it does not support as they are. Those defaults either derive from
 * other properties, return empty or zero results, or throw NotSupportedException, which callers
 * must be ready for.
 */
using System.Threading;
using Jallavan.Domain;
using Jallavan.Application;

namespace DorleNix;

public interface ITesterRuntime
{
    string StoreName { get; }
    string TerminalCode { get; }
    /// <summary>
    /// Unless overridden, the scanner scope is the same value as TerminalCode.
    /// </summary>
    string ScannerScope => TerminalCode;
    bool HasActiveCashSession { get; }
    /// <summary>
    /// By default, local sale authority follows the cash session: with no active session this
    /// reports false.
    /// </summary>
    bool HasLocalSaleAuthority => HasActiveCashSession;
    Task<IReadOnlyList<Product>> RefreshProductsAsync(CancellationToken ct = default);
    Task<decimal> AdjustToZeroAsync(Product product, CancellationToken ct = default);
    Task OpenCashSessionAsync(decimal openingFloat, CancellationToken ct = default);
    Task<SaleRecord> CommitAsync(SaleRecord draft, CancellationToken ct = default);
    Task<IReadOnlyList<SaleRecord>> TransactionsAsync(CancellationToken ct = default);
    Task<SaleRecord?> TransactionAsync(Guid saleId, CancellationToken ct = default);
    Task<IReadOnlySet<Guid>> TransactionIdsAsync(CancellationToken ct = default);
    Task<TesterLocalStockProjection?> LocalStockForBarcodeAsync(string barcode, CancellationToken ct = default);
    /// <summary>
    /// The throwing defaults from here on raise NotSupportedException on any implementation that
    /// does not override them, so product editing is opt-in per runtime.
    /// </summary>
    Task<ProductEditorSnapshot?> ProductAsync(Guid productId, CancellationToken ct = default) => throw new NotSupportedException();
    Task<Jallavan.Pos.Desktop.Runtime.PosBarcodeOwner?> ResolveBarcodeAsync(string barcode, CancellationToken ct = default) => throw new NotSupportedException();
    Task<bool> ProductWebshopAsync(Guid productId, CancellationToken ct = default) => throw new NotSupportedException();
    Task<IReadOnlyList<TesterProductCategory>> ProductCategoriesAsync(CancellationToken ct = default) => throw new NotSupportedException();
    Task<IReadOnlyList<TesterProductTaxClass>> ProductTaxClassesAsync(CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// Barcodes default to null, and DRS defaults to not applicable with zero quantity, so a caller
    /// can create a plain product by passing only the required arguments.
    /// </summary>
    Task<TesterProductCreateResult> CreateProductAsync(string name, string ean, string? packageEan, decimal? packageQuantity, decimal amount, string unit, decimal price, decimal cost, Guid? taxClassId, bool ageRestricted, Guid? categoryId, bool webshopEnabled, Guid operationId, IReadOnlyList<ProductBarcodeBinding>? barcodes = null, bool drsApplicable = false, Guid? drsConfigurationId = null, decimal drsQuantity = 0, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// Unlike CreateProductAsync, packageEan is non-nullable here and drsApplicable has no default.
    /// The caller also passes the expectedVersion of the product it is editing.
    /// </summary>
    Task<ProductEditorSnapshot> SaveProductAsync(Guid productId, string name, string ean, string packageEan, decimal? packageQuantity, decimal amount, string unit, decimal price, decimal cost, Guid? taxClassId, bool ageRestricted, bool drsApplicable, Guid? drsConfigurationId, Guid? categoryId, bool webshopEnabled, long expectedVersion, decimal targetMargin, decimal drsQuantity, Guid operationId, IReadOnlyList<ProductBarcodeBinding>? barcodes = null, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// Conflict and outbox diagnostics default to empty arrays rather than throwing, so a runtime
    /// without them simply reports nothing to resolve.
    /// </summary>
    Task<IReadOnlyList<Jallavan.Pos.Desktop.Runtime.LocalProductConflict>> ProductConflictsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<Jallavan.Pos.Desktop.Runtime.LocalProductConflict>>(Array.Empty<Jallavan.Pos.Desktop.Runtime.LocalProductConflict>());
    Task<IReadOnlyList<Jallavan.Pos.Desktop.Runtime.LocalProductOutboxDiagnostic>> ProductOutboxDiagnosticsAsync(CancellationToken ct = default) => Task.FromResult<IReadOnlyList<Jallavan.Pos.Desktop.Runtime.LocalProductOutboxDiagnostic>>(Array.Empty<Jallavan.Pos.Desktop.Runtime.LocalProductOutboxDiagnostic>());
    Task ResolveProductConflictAsync(Guid operationId, Guid productId, bool keepLocal, CancellationToken ct = default) => throw new NotSupportedException();
    /// <summary>
    /// The default does no work and reports zero drained sales.
    /// </summary>
    Task<int> DrainPendingSalesAsync(CancellationToken ct = default) => Task.FromResult(0);
    /// <summary>
    /// Printer defaults report no installed printers and none selected. Selecting, testing,
    /// printing and rendering a receipt throw until overridden.
    /// </summary>
    IReadOnlyList<string> InstalledReceiptPrinters => Array.Empty<string>();
    string? SelectedReceiptPrinter => null;
    void SelectReceiptPrinter(string printerName) => throw new NotSupportedException();
    Task TestReceiptPrinterAsync(CancellationToken ct = default) => throw new NotSupportedException();
    Task PrintReceiptAsync(SaleRecord sale, CancellationToken ct = default) => throw new NotSupportedException();
    Task<string> RenderAuthoritativeReceiptAsync(SaleRecord sale, CancellationToken ct = default) => throw new NotSupportedException();
}

public sealed record TesterProductTaxClass(Guid Id, string Display);
/// <summary>
/// Returned by CreateProductAsync: the editor snapshot together with the codes, package quantity,
/// stock and webshop flag recorded for the new product.
/// </summary>
public sealed record TesterProductCreateResult(ProductEditorSnapshot Product, string Ean, string? PackageEan, decimal? PackageQuantity, decimal Stock, bool WebshopEnabled);
/// <summary>
/// Nullable result of LocalStockForBarcodeAsync, pairing a product id with its local quantity.
/// </summary>
public sealed record TesterLocalStockProjection(Guid ProductId, decimal Quantity);
