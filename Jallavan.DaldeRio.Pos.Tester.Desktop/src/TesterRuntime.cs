/*
 * Builds a point-of-sale test runtime on top of one central session and a swappable set of sale,
 * inventory, cash and product gateways taken from an operational composition. The constructor and
 * Update copy the gateways and the cash-session flags from each composition, while the identity
 * stays fixed for the runtime's life. Opening a cash session enables local sale authority through
 * the session, feeds the resulting composition back into Update and then starts a background sale
 * catch-up. Sales are committed only once both cash flags are set, and committed drafts and
 * fetched receipts are both turned into SaleRecord values for display and printing. Category and
 * tax-class lookups share one cached load per kind, guarded by a lock and cleared on failure or on
 * Update.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public sealed class TesterRuntime : ITesterRuntime
{
    /// <summary>
    /// Used for catalogue loads, transaction queries, enabling offline operation and catching up
    /// sales; it is never replaced.
    /// </summary>
    private readonly TesterCentralRuntimeSession session;
    /// <summary>
    /// These gateways and the composition are reassigned by Update, so a reference captured before
    /// an Update can point at the previous gateway.
    /// </summary>
    private IPosSaleGateway sales;
    private IPosInventoryGateway inventory;
    private IPosCashGateway cash;
    private IPosProductGateway products;
    private TesterOperationalComposition composition;
    /// <summary>
    /// Fixed at construction; Update rejects any composition whose tenant, store, terminal or
    /// device id differs from it.
    /// </summary>
    private readonly DeviceBootstrapIdentity identity;
    /// <summary>
    /// Set from the composition: true when a cash session is active or offline sales are available,
    /// so an offline-capable composition counts as an active session.
    /// </summary>
    private bool hasActiveCashSession;
    private bool localCashSalesAvailable;
    /// <summary>
    /// In-flight or completed loads shared by every caller until a load fails or Update clears
    /// them; both fields are read and written only under productCacheGate.
    /// </summary>
    private Task<IReadOnlyList<TesterProductCategory>>? categoryLoad;
    private Task<IReadOnlyList<TesterProductTaxClass>>? taxLoad;
    private readonly TesterLocalOperationalStore? localOperational;
    /// <summary>
    /// Wraps whichever offline convergence store the current composition supplies; Set switches the
    /// inner store without replacing this instance.
    /// </summary>
    private readonly SwitchingOfflineConvergenceStore saleConvergence;
    private readonly object productCacheGate = new();
    public TesterRuntime(TesterCentralRuntimeSession session, TesterOperationalComposition composition, TesterLocalOperationalStore? localOperational = null, SwitchingOfflineConvergenceStore? saleConvergence = null)
    {
        this.session = session;
        this.composition = composition;
        sales = composition.Sales; inventory = composition.InventoryManagement; cash = composition.CashManagement;
        products = composition.ProductManagement; identity = composition.Identity; this.localOperational = localOperational;
        this.saleConvergence = saleConvergence ?? new SwitchingOfflineConvergenceStore();
        this.saleConvergence.Set(composition.OfflineConvergence);
        hasActiveCashSession = composition.ActiveCashSession is not null || composition.OfflineSalesAvailable;
        localCashSalesAvailable = composition.OfflineSalesAvailable;
    }
    public string StoreName => identity.StoreName;
    public string TerminalCode => identity.TerminalCode;
    /// <summary>
    /// The N format writes each Guid as 32 hex digits without hyphens, giving "terminal:device";
    /// PrinterScope uses the same format.
    /// </summary>
    public string ScannerScope => $"{identity.TerminalId:N}:{identity.DeviceId:N}";
    public bool HasActiveCashSession => hasActiveCashSession;
    public bool HasLocalSaleAuthority => localCashSalesAvailable;
    public Task<bool> VerifySequenceAsync(CancellationToken ct = default) => saleConvergence.VerifyOwnSequenceAsync(identity.TerminalId, ct);
    public Task<ProductEditorSnapshot> ProductAsync(Guid productId, CancellationToken ct = default) => products.GetAsync(productId, ct);
    public Task<PosBarcodeOwner?> ResolveBarcodeAsync(string barcode, CancellationToken ct = default) => products.ResolveBarcodeAsync(barcode, ct);
    public Task<bool> ProductWebshopAsync(Guid productId, CancellationToken ct = default) => products.GetWebshopEnabledAsync(productId, ct);
    /// <summary>
    /// The first caller starts the load and every later caller receives the same task, so the token
    /// of the first caller governs cancellation for all of them.
    /// </summary>
    public Task<IReadOnlyList<TesterProductCategory>> ProductCategoriesAsync(CancellationToken ct = default)
    {
        Task<IReadOnlyList<TesterProductCategory>> task;
        lock (productCacheGate)
        {
            if (categoryLoad is null) categoryLoad = task = LoadCategoriesRecoverable(ct);
            else task = categoryLoad;
        }
        return task;
    }
    /// <summary>
    /// When the load fails, the cached task is cleared so the next call retries instead of
    /// returning the faulted task forever; the exception is still rethrown to current awaiters.
    /// </summary>
    private async Task<IReadOnlyList<TesterProductCategory>> LoadCategoriesRecoverable(CancellationToken ct)
    {
        try { return await LoadCategories(ct); }
        catch { lock (productCacheGate) categoryLoad = null; throw; }
    }
    /// <summary>
    /// Only categories whose status is exactly "ACTIVE" are kept, as id and name pairs.
    /// </summary>
    private async Task<IReadOnlyList<TesterProductCategory>> LoadCategories(CancellationToken ct) => (await products.CategoriesAsync(ct)).Where(x => x.Status == "ACTIVE").Select(x => new TesterProductCategory(x.Id, x.Name)).ToArray();
    public Task<IReadOnlyList<TesterProductTaxClass>> ProductTaxClassesAsync(CancellationToken ct = default)
    {
        Task<IReadOnlyList<TesterProductTaxClass>> task;
        lock (productCacheGate)
        {
            if (taxLoad is null) taxLoad = task = LoadTaxesRecoverable(ct);
            else task = taxLoad;
        }
        return task;
    }
    private async Task<IReadOnlyList<TesterProductTaxClass>> LoadTaxesRecoverable(CancellationToken ct)
    {
        try { return await LoadTaxes(ct); }
        catch { lock (productCacheGate) taxLoad = null; throw; }
    }
    /// <summary>
    /// Tax classes without a current rate are dropped, so a class that has no rate in force is not
    /// offered.
    /// </summary>
    private async Task<IReadOnlyList<TesterProductTaxClass>> LoadTaxes(CancellationToken ct) => (await products.TaxClassesAsync(ct)).Where(x => x.CurrentRate.HasValue).Select(x => new TesterProductTaxClass(x.Id, x.Display)).ToArray();
    /// <summary>
    /// Sends zero for two of the request's decimal fields and maps the created snapshot's product,
    /// barcodes, package quantity, stock and webshop flag into the tester result.
    /// </summary>
    public async Task<TesterProductCreateResult> CreateProductAsync(string name, string? ean, string? packageEan, decimal? packageQuantity, decimal amount, string unit, decimal price, decimal cost, Guid? taxClassId, bool ageRestricted, Guid? categoryId, bool webshopEnabled, Guid operationId, IReadOnlyList<ProductBarcodeBinding>? barcodes = null, bool drsApplicable = false, Guid? drsConfigurationId = null, decimal drsQuantity = 0, CancellationToken ct = default)
        => await products.CreateAsync(new(name, ean, packageEan, packageQuantity, amount, unit, price, cost, 0m, taxClassId, ageRestricted, drsApplicable, drsConfigurationId, categoryId, 0m, webshopEnabled, operationId, barcodes, drsQuantity), ct) is var created
            ? new(created.Product, created.Ean, created.PackageEan, created.PackageQuantity, created.Stock, created.WebshopEnabled) : default!;
    /// <summary>
    /// The expected version and target margin are passed straight through to the save request; note
    /// that its argument order differs from the create request above.
    /// </summary>
    public Task<ProductEditorSnapshot> SaveProductAsync(Guid productId, string name, string? ean, string? packageEan, decimal? packageQuantity, decimal amount, string unit, decimal price, decimal cost, Guid? taxClassId, bool ageRestricted, bool drsApplicable, Guid? drsConfigurationId, Guid? categoryId, bool webshopEnabled, long expectedVersion, decimal targetMargin, decimal drsQuantity, Guid operationId, IReadOnlyList<ProductBarcodeBinding>? barcodes = null, CancellationToken ct = default)
        => products.SaveAsync(productId, new(name, amount, unit, price, ageRestricted, drsApplicable, drsConfigurationId, categoryId, expectedVersion, operationId, webshopEnabled, ean, packageEan, packageQuantity, taxClassId, cost, targetMargin, drsQuantity, barcodes), ct);
    /// <summary>
    /// Replaces the gateways and cash flags after checking the identity; an identity mismatch
    /// throws before any field changes.
    /// </summary>
    public void Update(TesterOperationalComposition composition)
    {
        if (composition.Identity.TenantId != identity.TenantId || composition.Identity.StoreId != identity.StoreId || composition.Identity.TerminalId != identity.TerminalId || composition.Identity.DeviceId != identity.DeviceId) throw new InvalidOperationException("TESTER_RUNTIME_IDENTITY_MISMATCH");
        sales = composition.Sales;
        inventory = composition.InventoryManagement;
        cash = composition.CashManagement;
        // With a local operational store the existing product gateway is kept, so product edits
        // keep going through the same gateway across compositions.
        if (localOperational is null) products = composition.ProductManagement;
        // The stored composition carries the kept product gateway, so later calls that pass this
        // composition on (such as enabling local sale authority) see the same one.
        this.composition = composition with { ProductManagement = products };
        hasActiveCashSession = composition.ActiveCashSession is not null || composition.OfflineSalesAvailable;
        localCashSalesAvailable = composition.OfflineSalesAvailable;
        // Cached category and tax loads came from the previous gateways, so they are dropped and
        // the next lookup reloads.
        lock (productCacheGate) { categoryLoad = null; taxLoad = null; }
    }

    private string PrinterScope => $"{identity.TerminalId:N}:{identity.DeviceId:N}";
    public IReadOnlyList<string> InstalledReceiptPrinters => TesterReceiptPrinterSettings.Installed();
    public string? SelectedReceiptPrinter => TesterReceiptPrinterSettings.Load(PrinterScope);
    public void SelectReceiptPrinter(string? printerName) => TesterReceiptPrinterSettings.Save(PrinterScope, printerName);
    public Task TestReceiptPrinterAsync(CancellationToken ct = default) => TesterLocalReceiptPrinter.TestAsync(PrinterScope, ct);
    /// <summary>
    /// Requires a central sale id, resolves the printer for this terminal and device, fetches the
    /// authoritative receipt, and runs the blocking print on the thread pool; a false result from
    /// the printer becomes an exception.
    /// </summary>
    public async Task PrintReceiptAsync(SaleRecord sale, CancellationToken ct = default)
    {
        if (sale.CentralSaleId == Guid.Empty)
            throw new InvalidOperationException("TESTER_AUTHORITATIVE_SALE_REQUIRED");
        var printer = TesterReceiptPrinterSettings.Resolve(PrinterScope);
        var authoritative = await AuthoritativeSaleAsync(sale, ct);
        if (!await Task.Run(() => ReceiptPrinter.Print(authoritative, printer), ct)) throw new InvalidOperationException("TESTER_RECEIPT_PRINTER_UNAVAILABLE");
    }

    public async Task<string> RenderAuthoritativeReceiptAsync(SaleRecord sale, CancellationToken ct = default)
        => ReceiptPrinter.BuildText(await AuthoritativeSaleAsync(sale, ct));
    /// <summary>
    /// Fetches the receipt by central sale id and projects it, building a commit result from the
    /// draft's ids and the receipt's number, total and currency; passing the draft keeps its
    /// operation id and cash received.
    /// </summary>
    private async Task<SaleRecord> AuthoritativeSaleAsync(SaleRecord sale, CancellationToken ct)
    {
        if (sale.CentralSaleId == Guid.Empty)
            throw new InvalidOperationException("TESTER_AUTHORITATIVE_SALE_REQUIRED");
        var receipt = await sales.ReceiptAsync(sale.CentralSaleId, ct);
        return ProjectReceipt(receipt, sale, new(sale.CentralSaleId, sale.Id, sale.CentralReceiptId, receipt.ReceiptNumber, receipt.FinalPayableTotal, receipt.Currency, true, 0, false));
    }
    /// <summary>
    /// Reloads the catalogue from the central session and converts every product, without touching
    /// the cached categories or tax classes.
    /// </summary>
    public async Task<IReadOnlyList<Product>> RefreshProductsAsync(CancellationToken ct = default)
        => (await session.LoadCatalogueAsync(ct)).Products.Select(App.ToDaldeRioProduct).ToArray();

    /// <summary>
    /// Moves stock to zero through one inventory adjustment: a stock of 5 posts OUT 5, a stock of
    /// -3 posts IN 3, and zero returns at once without a call.
    /// </summary>
    public async Task<decimal> AdjustToZeroAsync(Product product, CancellationToken ct = default)
    {
        if (product.CentralId == Guid.Empty) throw new InvalidOperationException("TESTER_PRODUCT_ID_REQUIRED");
        if (product.Stock == 0) return 0;
        var result = await inventory.AdjustAsync(new(product.CentralId, product.Stock > 0 ? "OUT" : "IN", Math.Abs(product.Stock), "DATA_CORRECTION", "PHYSICAL_TEST: authoritative stock preparation N to 0", Guid.NewGuid()), ct);
        // The reported post-adjustment stock must be exactly zero; only then are the local stock
        // fields on the product overwritten.
        if (result.After != 0) throw new InvalidOperationException("TESTER_STOCK_ZERO_PREPARATION_FAILED");
        product.Stock = 0;
        product.SyncedStock = 0;
        return result.After;
    }

    /// <summary>
    /// Reuses an already active session when present; otherwise opens one with a fresh operation
    /// id.
    /// </summary>
    public async Task OpenCashSessionAsync(decimal openingFloat, CancellationToken ct = default)
    {
        if (openingFloat < 0) throw new ArgumentOutOfRangeException(nameof(openingFloat));
        var active = await cash.ActiveAsync(ct);
        if (active is not null) { await EnableLocalSaleAuthorityAsync(active, ct); return; }
        try
        {
            active = await cash.OpenAsync(openingFloat, Guid.NewGuid(), ct);
            await EnableLocalSaleAuthorityAsync(active, ct);
        }
        catch (HttpRequestException ex) when (ex.StatusCode == HttpStatusCode.Conflict)
        {
            // A 409 conflict means a session exists after all, so it is read again; if still none
            // is found the original exception is rethrown.
            active = await cash.ActiveAsync(ct);
            if (active is null) throw;
            await EnableLocalSaleAuthorityAsync(active, ct);
        }
    }

    /// <summary>
    /// Enables offline operation with the active session, switches the convergence store, tries to
    /// cache the catalogue, then applies the new composition through Update.
    /// </summary>
    private async Task EnableLocalSaleAuthorityAsync(PosCashSessionProjection active, CancellationToken ct)
    {
        var prepared = await session.EnableOfflineAsync(composition with { ActiveCashSession = active }, null, ct, localOperational, true);
        saleConvergence.Set(prepared.Composition.OfflineConvergence);
        try { TesterCatalogueCache.Save(prepared.Composition, prepared.Authority); }
        catch (Exception ex) { TesterStartupAudit.Write("cash-session-local-authority-cache", "DEGRADED", ex.GetType().Name); }
        Update(prepared.Composition);
        // Checked after Update, so the runtime already holds the new gateways even when this
        // throws; the message is the composition's offline status reference.
        if (!localCashSalesAvailable) throw new InvalidOperationException(prepared.Composition.OfflineStatusReference);
        // Catch-up runs without being awaited; its helper catches every exception, so a failure
        // only shows in the audit.
        _ = CatchUpSalesSafelyAsync();
    }
    private async Task CatchUpSalesSafelyAsync()
    {
        try { await session.CatchUpSalesAsync(saleConvergence); TesterStartupAudit.Write("cash-session-sale-catchup", "PASS"); }
        catch (Exception ex) { TesterStartupAudit.Write("cash-session-sale-catchup", "DEGRADED", ex.GetType().Name); }
    }

    /// <summary>
    /// Commits a cart only when both the cash-session flag and the local sale authority flag are
    /// set, then projects the result back onto the same draft.
    /// </summary>
    public async Task<SaleRecord> CommitAsync(SaleRecord draft, CancellationToken ct = default)
    {
        var timer = Stopwatch.StartNew();
        if (!hasActiveCashSession) throw new InvalidOperationException("ACTIVE_CASH_SESSION_REQUIRED");
        if (!localCashSalesAvailable) throw new InvalidOperationException("TESTER_LOCAL_SALE_AUTHORITY_REQUIRED");
        // The generated id is written onto the draft, so committing the same draft again sends the
        // same operation id.
        if (draft.OperationId == Guid.Empty) draft.OperationId = Guid.NewGuid();
        // Deposit lines are excluded because the deposit is derived from the products; open items
        // carry their own price while catalogue items are identified by barcode. A line without its
        // own discount takes the cart percent, as the cart total prices it.
        decimal? cartPercent = draft.CartDiscountPercent > 0 ? draft.CartDiscountPercent : null;
        var lines = draft.Lines.Where(x => !x.IsDrs).Select(x => x.IsOpenItem
            ? new PosSaleLineSubmission(null, x.Quantity, x.OpenItemType, x.OpenItemCategory, x.Name, x.DiscountedPrice, x.IsAgeRestricted, x.HasDiscount ? null : cartPercent)
            : new PosSaleLineSubmission(x.Ean, x.Quantity, DiscountPercent: x.HasDiscount ? x.DiscountPercent : cartPercent)).ToArray();
        // Only the cash payment label maps to CASH; any other label, including an empty one, is
        // sent as CARD.
        var method = draft.PaymentMethod == "Készpénz" ? "CASH" : "CARD";
        var committed = await sales.CommitAsync(new(draft.OperationId, method, draft.Total, lines, string.IsNullOrWhiteSpace(draft.EmployeeName) ? "TESTER" : draft.EmployeeName), ct);
        // The first audit entry records elapsed milliseconds and the shortage count; the second,
        // after local stock is applied, records the pending-sync count.
        TesterStartupAudit.Write("sale-t1-t2-local-atomic", "PASS", $"durationms_{timer.ElapsedMilliseconds}_shortages_{committed.ShortageCount}");
        var result = ProjectCommittedDraft(draft, committed);
        // Only catalogue lines with a barcode reduce local stock; DRS and open-item lines have no
        // local stock card to move.
        if (localOperational is not null)
            await localOperational.ApplyLocalSaleAsync(draft.OperationId, result.Lines.Where(x => !x.IsDrs && !x.IsOpenItem && !string.IsNullOrWhiteSpace(x.Ean)).Select(x => (x.Ean, (decimal)x.Quantity)), ct);
        TesterStartupAudit.Write("sale-t1-local-durable", "PASS", $"durationms_{timer.ElapsedMilliseconds}_pending_sync_{committed.PendingSync}");
        return result;
    }

    /// <summary>
    /// Mutates and returns the same draft instance, so the caller's object now carries the central
    /// ids and committed totals.
    /// </summary>
    internal SaleRecord ProjectCommittedDraft(SaleRecord draft, PosSaleCommitResult committed)
    {
        draft.CentralSaleId = committed.SaleId;
        draft.CentralReceiptId = committed.ReceiptId;
        // The display id takes the sale number, while the receipt number is kept in its own field.
        draft.Id = committed.SaleNumber;
        draft.ReceiptNumber = committed.ReceiptNumber;
        draft.StoreName = identity.StoreName;
        draft.TerminalId = identity.TerminalCode;
        draft.OriginTerminalName = identity.TerminalName;
        draft.IsRemoteOrigin = false;
        // Preserve the committed monetary facts even when they differ
        // from the local draft (product discounts, cart discount, DRS, rounding).
        draft.Total = committed.FinalPayableTotal;
        // Change is worked from the committed total: received 5000 against 4990 gives 10, and
        // received less than the total gives 0; card payments always give 0.
        draft.Change = draft.PaymentMethod == "Készpénz" ? Math.Max(0m, draft.CashReceived - committed.FinalPayableTotal) : 0m;
        return draft;
    }

    /// <summary>
    /// Local receipts are preferred when the sale gateway can read them; a non-empty page of up to
    /// 200 is returned without contacting the central session.
    /// </summary>
    public async Task<IReadOnlyList<SaleRecord>> TransactionsAsync(CancellationToken ct = default)
    {
        if (sales is ILocalPosSaleReadGateway localSales)
        {
            var localRows = await localSales.LocalReceiptsAsync(200, ct);
            if (localRows.Count > 0)
                return localRows.Select(x => MarkOrigin(ProjectReceipt(x, null, new(x.SaleId, x.ReceiptNumber, x.ReceiptId, x.ReceiptNumber, x.FinalPayableTotal, x.Currency, true, 0, false)))).ToArray();
        }
        var rows = await session.QueryTransactionsAsync(ct);
        // Limits receipt fetches to four at a time, so a long transaction list does not issue
        // every request at once.
        using var concurrency = new SemaphoreSlim(4, 4);
        var records = await Task.WhenAll(rows.Select(async row =>
        {
            await concurrency.WaitAsync(ct);
            try
            {
                var receipt = await this.sales.ReceiptAsync(row.SaleId, ct);
                return ProjectReceipt(receipt, null, new(row.SaleId, row.SaleNumber, receipt.ReceiptId, receipt.ReceiptNumber, receipt.FinalPayableTotal, receipt.Currency, true, 0, false));
            }
            finally { concurrency.Release(); }
        }));
        return records.Select(MarkOrigin).ToArray();
    }
    public async Task<SaleRecord> TransactionAsync(Guid saleId, CancellationToken ct = default)
    {
        var receipt = await sales.ReceiptAsync(saleId, ct);
        return MarkOrigin(ProjectReceipt(receipt, null, new(receipt.SaleId, receipt.ReceiptNumber, receipt.ReceiptId, receipt.ReceiptNumber, receipt.FinalPayableTotal, receipt.Currency, true, 0, false)));
    }
    /// <summary>
    /// Reads up to 1000 local receipts first and falls back to the central transaction query only
    /// when none exist locally.
    /// </summary>
    public async Task<IReadOnlySet<Guid>> TransactionIdsAsync(CancellationToken ct = default)
    {
        if (sales is ILocalPosSaleReadGateway localSales)
        {
            var local = await localSales.LocalReceiptsAsync(1000, ct);
            if (local.Count > 0) return local.Select(x => x.SaleId).ToHashSet();
        }
        return (await session.QueryTransactionsAsync(ct)).Select(x => x.SaleId).ToHashSet();
    }
    /// <summary>
    /// Returns null when there is no local store, the barcode has no owner, or the owner has no
    /// stock card.
    /// </summary>
    public async Task<TesterLocalStockProjection?> LocalStockForBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        if (localOperational is null) return null;
        var owner = await localOperational.ResolveBarcodeAsync(barcode, ct);
        if (owner is null) return null;
        var card = await localOperational.GetCardAsync(owner.Product.ProductId, ct);
        return card is null ? null : new(card.Id, card.AvailableQuantity);
    }

    /// <summary>
    /// Without a local-first product gateway there are no local conflicts, so an empty list is
    /// returned.
    /// </summary>
    public Task<IReadOnlyList<LocalProductConflict>> ProductConflictsAsync(CancellationToken ct = default)
        => products is LocalFirstProductGateway localProducts
            ? localProducts.ConflictsAsync(ct)
            : Task.FromResult<IReadOnlyList<LocalProductConflict>>(Array.Empty<LocalProductConflict>());

    public Task<IReadOnlyList<LocalProductOutboxDiagnostic>> ProductOutboxDiagnosticsAsync(CancellationToken ct = default)
        => products is LocalFirstProductGateway localProducts
            ? localProducts.PendingDiagnosticsAsync(ct)
            : Task.FromResult<IReadOnlyList<LocalProductOutboxDiagnostic>>(Array.Empty<LocalProductOutboxDiagnostic>());

    /// <summary>
    /// The throw expression runs when the method is called, so callers see NotSupportedException
    /// synchronously rather than as a faulted task.
    /// </summary>
    public Task ResolveProductConflictAsync(Guid operationId, Guid productId, bool keepLocal, CancellationToken ct = default)
        => products is LocalFirstProductGateway localProducts
            ? localProducts.ResolveConflictAsync(operationId, productId, keepLocal, ct)
            : throw new NotSupportedException("LOCAL_PRODUCT_CONFLICT_RESOLUTION_UNAVAILABLE");
    /// <summary>
    /// Returns zero flushed sales when the sale gateway cannot queue offline.
    /// </summary>
    public Task<int> DrainPendingSalesAsync(CancellationToken ct = default)
        => sales is OfflineCapableSaleGateway local ? local.FlushAsync(ct) : Task.FromResult(0);
    /// <summary>
    /// A gateway without local reads yields an all-zero summary with no timestamp.
    /// </summary>
    public Task<OfflineQueueSummary> SaleLifecycleSummaryAsync(CancellationToken ct = default)
        => sales is ILocalPosSaleReadGateway local ? local.SaleLifecycleSummaryAsync(ct) : Task.FromResult(new OfflineQueueSummary(0,0,0,0,0,0,null,0,0));
    /// <summary>
    /// A sale counts as remote when its terminal code differs from this terminal's code, ignoring
    /// case.
    /// </summary>
    private SaleRecord MarkOrigin(SaleRecord sale)
    {
        sale.IsRemoteOrigin = !string.Equals(sale.TerminalId, identity.TerminalCode, StringComparison.OrdinalIgnoreCase);
        return sale;
    }
    /// <summary>
    /// Rebuilds a SaleRecord from a receipt, working each line's unit and discounted prices and
    /// discount percent back from its pricing portions and final contribution.
    /// </summary>
    internal static SaleRecord ProjectReceipt(ReceiptDocument receipt, SaleRecord? draft, PosSaleCommitResult committed)
    {
        var lines = new List<CartLine>();
        decimal drs = 0;
        foreach (var line in receipt.Lines)
        {
            // DRS is removed from the line contribution so discounts are measured on merchandise
            // only.
            var merchandiseContribution = line.FinalContribution - line.DrsTotal;
            var baseMerchandiseTotal = line.PricingPortions.Sum(x => x.BaseUnitPriceBrutto * x.Quantity);
            var unit = line.Quantity == 0 ? 0m : baseMerchandiseTotal / line.Quantity;
            var discountedUnit = line.Quantity == 0 ? 0m : merchandiseContribution / line.Quantity;
            // For a base total of 1000 and a contribution of 850, the discount is 150 * 100 / 1000
            // = 15 percent, clamped to 0 through 100.
            var lineDiscount = baseMerchandiseTotal > 0 ? Math.Clamp((baseMerchandiseTotal - merchandiseContribution) * 100m / baseMerchandiseTotal, 0m, 100m) : 0m;
            var roundedLineDiscount = Math.Round(lineDiscount, 0, MidpointRounding.AwayFromZero);
            // Percentages within 0.1 of a whole number snap to it: 14.95 becomes 15, while 14.8
            // stays as it is.
            if (Math.Abs(lineDiscount - roundedLineDiscount) < 0.1m) lineDiscount = roundedLineDiscount;
            // Quantities are truncated to whole units with a minimum of one, so 0.5 shows as 1 and
            // 2.7 as 2.
            lines.Add(new()
            {
                Ean = line.Barcode ?? "",
                IsOpenItem = line.ProductId is null,
                OpenItemType = line.ProductId is null ? line.Display.ToUpperInvariant() : "",
                OpenItemCategory = line.Category ?? (line.ProductId is null ? line.Display : ""),
                Name = line.Display,
                OriginalPrice = unit,
                AuthoritativeDiscountedPrice = discountedUnit,
                DiscountPercent = lineDiscount,
                Quantity = Math.Max(1, (int)line.Quantity),
                HasDrsFee = line.DrsApplicable,
                DrsUnitsPerItem = Math.Max(1, (int)(line.DrsQuantity / Math.Max(1, line.Quantity))),
                IsAgeRestricted = line.AgeRestricted
            });
            drs += line.DrsTotal;
        }
        // DRS totals from all lines are gathered into one synthesized line priced at 50 per unit;
        // a total of 150 gives 3 units and 120 gives 2 after truncation.
        if (drs > 0) lines.Add(new() { Ean = "DRS", Name = "DRS visszaváltási díj", OriginalPrice = 50m, Quantity = Math.Max(1, (int)(drs / 50m)), IsDrs = true });
        // The cart discount is left at zero because each line's percent already reflects the
        // receipt's discounts; cash received and change come from the draft when one is given.
        return new()
        {
            CentralSaleId = committed.SaleId,
            CentralReceiptId = committed.ReceiptId,
            OperationId = draft?.OperationId ?? Guid.Empty,
            StoreName = receipt.StoreDisplayName,
            TerminalId = receipt.TerminalCode, OriginTerminalName = receipt.TerminalName,
            ReceiptNumber = receipt.ReceiptNumber, Id = receipt.ReceiptNumber, CreatedAt = receipt.LocalOccurrence,
            EmployeeName = receipt.OperatorReference ?? "TESTER", PaymentMethod = receipt.PaymentMethod == PaymentMethod.CASH ? "Készpénz" : "Bankkártya",
            Subtotal = receipt.BaseMerchandiseTotal + receipt.DrsTotal,
            MerchandisePayableTotal = receipt.MerchandisePayableTotal, DrsTotal = receipt.DrsTotal,
            CalculatedTotal = receipt.CalculatedTotal, RoundingAdjustment = receipt.RoundingAdjustment,
            CartDiscountPercent = 0, Total = receipt.FinalPayableTotal,
            CashReceived = draft?.CashReceived ?? 0,
            Change = draft is null ? 0 : Math.Max(0, draft.CashReceived - receipt.FinalPayableTotal), Lines = lines
        };
    }
}
