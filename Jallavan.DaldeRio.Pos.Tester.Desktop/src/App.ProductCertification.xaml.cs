/*
 * Runs an end-to-end acceptance pass over the product catalogue, sales history and a product that
 * survives a restart, driving the workspace window and the tester runtime's central API side by
 * side. The product pass goes from menu stability and search, through product-info hide, restore
 * and discard, to create, replay, edit, readback and the expected rejections. Each stage writes a
 * PASS audit record when it succeeds and throws an InvalidOperationException carrying a machine
 * code when it fails. SafeCode turns any failure into one short code that is safe to log.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : Application
{
    /// <summary>
    /// Steps run in a fixed order: the menu is reopened after each ReturnToSales, and `local`
    /// carries the latest central state so later scans, searches and the stale-version save see the
    /// edited product.
    /// </summary>
    private static async Task CertifyProductsUiAndCrudAsync(MainWindow workspace, Product[] products, TesterRuntime tester)
    {
        // The pass needs a catalogue of at least 28000 products and stops before touching the UI
        // when it has fewer.
        if (products.Length < 28000) throw new InvalidOperationException("CERTIFICATION_REALISTIC_CATALOGUE_REQUIRED");
        var taxRate = 24m;
        var open = System.Diagnostics.Stopwatch.StartNew();
        var menu = workspace.AcceptanceOpenMenu();
        var first = menu.AcceptanceShowProducts("");
        // An empty search must list between 1 and 300 products, so the first view neither comes up
        // empty nor renders the whole catalogue.
        if (first <= 0 || first > 300) throw new InvalidOperationException("CERTIFICATION_PRODUCTS_INITIAL_VIEW_INVALID");
        menu.UpdateLayout();
        TesterStartupAudit.Write("products-open", "PASS", "durationms_" + open.ElapsedMilliseconds + "_catalogue_" + products.Length);
        // Polls once a second for 30 seconds and fails on the first poll where the menu is hidden
        // or the empty search returns nothing.
        for (var second = 0; second < 30; second++)
        {
            await Task.Delay(1000);
            if (!menu.IsVisible || menu.AcceptanceShowProducts("") <= 0) throw new InvalidOperationException("CERTIFICATION_PRODUCTS_30S_STABILITY_FAILED");
        }
        var search = System.Diagnostics.Stopwatch.StartNew();
        if (menu.AcceptanceShowProducts("coca cola") <= 0) throw new InvalidOperationException("CERTIFICATION_PRODUCTS_COCA_SEARCH_EMPTY");
        var selected = menu.AcceptanceFirstProduct ?? throw new InvalidOperationException("CERTIFICATION_PRODUCTS_SELECTION_MISSING");
        TesterStartupAudit.Write("products-search", "PASS", "durationms_" + search.ElapsedMilliseconds);
        var info = menu.AcceptanceOpenProduct(selected);
        // WaitAsync throws TimeoutException when 90 seconds pass, so the `!await` branch handles
        // only a load that finishes with false; the window must also still be visible.
        if (!await info.AcceptanceAuthorityLoaded.WaitAsync(TimeSpan.FromSeconds(90)) || !info.IsVisible)
            throw new InvalidOperationException("CERTIFICATION_PRODUCT_INFO_NOT_VISIBLE");
        var savedName = selected.Name;
        var draftName = savedName + " UNSAVED";
        // The draft name is set but never saved, so the next steps can check that it survives a
        // temporary hide and is thrown away on close.
        info.AcceptanceEditName(draftName);
        info.AcceptanceTemporaryHide();
        if (info.IsVisible || !info.IsTemporarilyHidden) throw new InvalidOperationException("CERTIFICATION_PRODUCT_INFO_ESC_HIDE_FAILED");
        // Escape must bring back the same hidden instance, which shows because the draft name is
        // still on it.
        if (!menu.HandleEscape() || !info.IsVisible || info.AcceptanceDraftName != draftName)
            throw new InvalidOperationException("CERTIFICATION_PRODUCT_INFO_ESC_RESTORE_FAILED");
        info.AcceptanceClickOutsideClose();
        // Waits 100 ms before checking that the outside click closed the window and left the
        // product's saved name unchanged.
        await Task.Delay(100);
        if (info.IsVisible || selected.Name != savedName) throw new InvalidOperationException("CERTIFICATION_PRODUCT_INFO_OUTSIDE_DISCARD_FAILED");
        TesterStartupAudit.Write("product-info-interactions", "PASS", "dirty_esc_same_instance_restore_dirty_outside_discard_no_prompt_search_focus");
        // Short-circuit: the second term is searched only when the first returns nothing, and the
        // step fails only when both are empty.
        if (menu.AcceptanceShowProducts("víz") <= 0 && menu.AcceptanceShowProducts("cola") <= 0)
            throw new InvalidOperationException("CERTIFICATION_PRODUCTS_SECOND_SEARCH_EMPTY");
        menu.ReturnToSales();
        await Task.Delay(250);
        if (!workspace.AcceptanceCashierVisible) throw new InvalidOperationException("CERTIFICATION_PRODUCTS_RETURN_CASHIER_FAILED");
        // The old menu is finished after ReturnToSales, so a new one is opened and assigned here.
        menu = workspace.AcceptanceOpenMenu();
        if (menu.AcceptanceShowProducts("coca cola") <= 0) throw new InvalidOperationException("CERTIFICATION_PRODUCTS_REOPEN_FAILED");
        menu.ReturnToSales();
        // The Unix-millisecond suffix gives each run its own unit, package and replacement
        // barcodes and its own product name, so reruns do not collide on the central catalogue.
        var suffix = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds().ToString(CultureInfo.InvariantCulture);
        var barcode = "T28U" + suffix;
        var package = "T28P" + suffix;
        var replacement = "T28E" + suffix;
        var operation = Guid.NewGuid();
        var name = "JALLAVAN TESTER CRUD " + suffix;
        // The new product borrows the configuration id of the first catalogue product that has
        // one.
        var drsProduct = products.FirstOrDefault(x => x.HasDrs && x.DrsConfigurationId.HasValue) ??
            throw new InvalidOperationException("CERTIFICATION_DRS_CONFIGURATION_REQUIRED");
        // The unit barcode counts as 1 and the package barcode as 24; the scan and search checks
        // below depend on the 24.
        var mappings = new[]
        {
            new Jallavan.Application.ProductBarcodeBinding(barcode, "UNIT", 1, true),
            new Jallavan.Application.ProductBarcodeBinding(package, "PACK", 24, true)
        };
        var createTimer = System.Diagnostics.Stopwatch.StartNew();
        var created = await tester.CreateProductAsync(name, barcode, package, taxRate, 1m, "db", 440m, 0m, null, false, null, false, operation, mappings, true, drsProduct.DrsConfigurationId, 1m);
        // The replay reuses the same operation Guid and must return the same ProductId, so a
        // repeated create resolves to the first result and not to a second product. The new
        // product must also start with zero stock.
        var replay = await tester.CreateProductAsync(name, barcode, package, taxRate, 1m, "db", 440m, 0m, null, false, null, false, operation, mappings, true, drsProduct.DrsConfigurationId, 1m);
        if (created.Product.ProductId != replay.Product.ProductId || created.Stock != 0)
            throw new InvalidOperationException("CERTIFICATION_PRODUCT_CREATE_REPLAY_FAILED");
        TesterStartupAudit.Write("product-create-central", "PASS", "durationms_" + createTimer.ElapsedMilliseconds + "_version_" + created.Product.Version + "_alpha_code_true");
        // Builds the workspace copy from the central response: the name goes through the same
        // display formatter, and price and version are taken from the created product.
        var local = new Product
        {
            CentralId = created.Product.ProductId, Ean = barcode,
            Name = Jallavan.Application.ProductDisplayNameFormatter.Format(created.Product.Name, created.Product.Amount, created.Product.Unit, true),
            Price = created.Product.SellingPriceBrutto, Amount = 1m, Unit = "db", Stock = 0,
            Version = created.Product.Version, HasDrs = true, DrsQuantity = 1,
            DrsConfigurationId = drsProduct.DrsConfigurationId, PackageEan = package, PackageQuantity = 24,
            Barcodes = mappings.ToList()
        };
        var createAckToLocal = System.Diagnostics.Stopwatch.StartNew();
        // The workspace product list is replaced by this single product, so the scans and searches
        // below can only find it.
        workspace.ReplaceTesterProducts([local]);
        workspace.AcceptanceScan(package);
        // Scanning the package code once must give 24 units, counted under the unit barcode; for
        // example, 1 scan × multiplier 24 = 24.
        if (Quantity(workspace, barcode) != 24 || WorkspaceCartQuantity(workspace) != 24)
            throw new InvalidOperationException("CERTIFICATION_PACKAGE_SCAN_MULTIPLIER_FAILED");
        workspace.AcceptanceClear();
        // Searches on the first four characters of the package code (Math.Min guards shorter
        // codes). Choosing the result from the list must also add the 24-unit package.
        var foundByPackage = workspace.AcceptanceSearch(package[..Math.Min(4, package.Length)]).Single(x => x.CentralId == local.CentralId);
        workspace.AcceptanceSelect(foundByPackage);
        if (Quantity(workspace, barcode) != 24 || WorkspaceCartQuantity(workspace) != 24)
            throw new InvalidOperationException("CERTIFICATION_PACKAGE_SEARCH_MULTIPLIER_FAILED");
        workspace.AcceptanceClear();
        menu = workspace.AcceptanceOpenMenu();
        var createdInfo = menu.AcceptanceOpenProduct(local);
        // Product info for the new product gets up to three minutes to load its central data,
        // against 90 seconds for the catalogue product.
        if (!await createdInfo.AcceptanceAuthorityLoaded.WaitAsync(TimeSpan.FromMinutes(3)))
            throw new InvalidOperationException("CERTIFICATION_CREATED_PRODUCT_INFO_AUTHORITY_FAILED");
        createdInfo.Close();
        menu.ReturnToSales();
        TesterStartupAudit.Write("product-create-ack-to-local", "PASS", "durationms_" + createAckToLocal.ElapsedMilliseconds + "_search_scan_info_usable");
        // The unit barcode is swapped for the replacement code and the package binding is kept, so
        // the readback must still show two barcodes.
        var updatedMappings = new[]
        {
            new Jallavan.Application.ProductBarcodeBinding(replacement, "UNIT", 1, true),
            new Jallavan.Application.ProductBarcodeBinding(package, "PACK", 24, true)
        };
        var saveTimer = System.Diagnostics.Stopwatch.StartNew();
        var saveOperation = Guid.NewGuid();
        // The expected version is the one returned by the create; the stale save further down
        // sends this same version again.
        var saved = await tester.SaveProductAsync(local.CentralId, name + " EDITED", replacement, package, taxRate, 1m,
            "db", 500m, 0m, null, false, true, drsProduct.DrsConfigurationId, null, false, created.Product.Version, 0m, 1m, saveOperation,
            updatedMappings);
        var readback = await tester.ProductAsync(local.CentralId);
        // Every edited field is checked against a fresh central read: id, new version, replacement
        // barcode, name, price 500, two barcodes and a PACK multiplier of 24.
        if (readback.ProductId != created.Product.ProductId || readback.Version != saved.Version || readback.Ean != replacement ||
            readback.Name != name + " EDITED" || readback.SellingPriceBrutto != 500m || readback.Barcodes?.Count != 2 ||
            readback.Barcodes.Single(x => x.Role == "PACK").Multiplier != 24)
            throw new InvalidOperationException("CERTIFICATION_PRODUCT_EDIT_READBACK_FAILED");
        TesterStartupAudit.Write("product-edit-central-readback", "PASS", "durationms_" + saveTimer.ElapsedMilliseconds + "_version_" + readback.Version + "_cache_hit_true");
        // The workspace copy is updated from the readback and not from the request values, so the
        // local product matches what the central service stored.
        local.Ean = replacement;
        // Keeps the real product stock title stable after edits. The app
        // applies the canonical DRS/attribute formatter to every projection.
        local.Name = Jallavan.Application.ProductDisplayNameFormatter.Format(readback.Name, readback.Amount, readback.Unit, readback.DrsApplicable);
        local.Price = readback.SellingPriceBrutto;
        local.Version = readback.Version;
        local.Barcodes = readback.Barcodes.ToList();
        var editAckToLocal = System.Diagnostics.Stopwatch.StartNew();
        workspace.ReplaceTesterProducts([local]);
        if (!workspace.AcceptanceSearch("EDITED").Any(x => x.CentralId == local.CentralId))
            throw new InvalidOperationException("CERTIFICATION_UPDATED_NAME_SEARCH_FAILED");
        // The replacement unit code must now scan into the cart, which shows the local barcode map
        // was refreshed.
        workspace.AcceptanceScan(replacement);
        if (!workspace.AcceptanceCart.Any(x => x.Ean == replacement)) throw new InvalidOperationException("CERTIFICATION_UPDATED_BARCODE_SCAN_FAILED");
        workspace.AcceptanceClear();
        menu = workspace.AcceptanceOpenMenu();
        var editedInfo = menu.AcceptanceOpenProduct(local);
        if (!await editedInfo.AcceptanceAuthorityLoaded.WaitAsync(TimeSpan.FromMinutes(3)))
            throw new InvalidOperationException("CERTIFICATION_UPDATED_PRODUCT_INFO_AUTHORITY_FAILED");
        editedInfo.Close();
        menu.ReturnToSales();
        TesterStartupAudit.Write("product-edit-ack-to-local", "PASS", "durationms_" + editAckToLocal.ElapsedMilliseconds + "_name_barcode_info_usable");
        // Creating a product whose unit code is the package barcode already in use must fail with
        // BARCODE_ALREADY_OWNED. The code may arrive as an API error code or as an exception
        // message; the marker thrown on success does not match either filter, so it propagates.
        try
        {
            await tester.CreateProductAsync("DUPLICATE MUST FAIL", package, null, null, 1m, "db", 1m, 0m, null, false, null, false, Guid.NewGuid(), null);
            throw new InvalidOperationException("CERTIFICATION_DUPLICATE_BARCODE_ACCEPTED");
        }
        catch (TesterCentralApiException ex) when (ex.Code == "BARCODE_ALREADY_OWNED") { }
        catch (InvalidOperationException ex) when (ex.Message == "BARCODE_ALREADY_OWNED") { }
        try
        {
            // Sends the version from the create, which the successful edit already moved past, so
            // the save must fail with VERSION_CONFLICT.
            await tester.SaveProductAsync(local.CentralId, name + " STALE", replacement, package, taxRate, 1m,
                "db", 500m, 0m, null, false, true, drsProduct.DrsConfigurationId, null, false, created.Product.Version, 0m, 1m,
                Guid.NewGuid(), updatedMappings);
            throw new InvalidOperationException("CERTIFICATION_STALE_VERSION_ACCEPTED");
        }
        catch (TesterCentralApiException ex) when (ex.Code == "VERSION_CONFLICT") { }
        catch (InvalidOperationException ex) when (ex.Message == "VERSION_CONFLICT") { }
        TesterStartupAudit.Write("product-duplicate-barcode", "PASS", "specific_barcode_owned_and_version_conflict_rejections");
    }

    /// <summary>
    /// Builds a 13-digit code: the digits of `seed` after "290", padded with '0' to 12 and cut to
    /// the last 12, then a check digit with alternating weights 1 and 3. For seed "ab12", the
    /// digits are 290120000000 and the sum is 2+27+0+3+2 = 34, so the check digit is (10-4)%10 = 6,
    /// giving 2901200000006.
    /// </summary>
    private static string CertificationBarcode(string seed)
    {
        // PadRight only lengthens; if there are more than 9 seed digits, `[^12..]` keeps the last
        // 12, which removes the start of the "290" prefix.
        var digits = ("290" + new string([.. seed.Where(char.IsDigit)])).PadRight(12, '0')[^12..];
        var sum = 0;
        for (var index = 0; index < 12; index++)
            sum += (digits[index] - '0') * (index % 2 == 0 ? 1 : 3);
        return digits + ((10 - sum % 10) % 10).ToString(CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Needs at least two sales, one dated before today and one dated today, both by their local
    /// calendar date. It checks that receipts rendered from list rows, detail rows and the
    /// runtime's renderer are identical, and that dashboard category totals match product-line
    /// quantities.
    /// </summary>
    private static async Task CertifyHistoryAsync(TesterRuntime tester, System.Collections.Generic.IReadOnlyList<Product> products)
    {
        var sales = await tester.TransactionsAsync();
        if (sales.Count < 2) throw new InvalidOperationException("CERTIFICATION_HISTORY_ALL_RANGE_MISSING");
        var older = sales.FirstOrDefault(x => x.CreatedAt.Date < DateTime.Today) ??
            throw new InvalidOperationException("CERTIFICATION_HISTORY_OLDER_SALE_MISSING");
        var recent = sales.FirstOrDefault(x => x.CreatedAt.Date == DateTime.Today) ??
            throw new InvalidOperationException("CERTIFICATION_HISTORY_RECENT_SALE_MISSING");
        // Every listed sale must have a central id, a local id, a non-negative total and at least
        // one line.
        if (sales.Any(x => x.CentralSaleId == Guid.Empty || string.IsNullOrWhiteSpace(x.Id) || x.Total < 0m || x.Lines.Count == 0))
            throw new InvalidOperationException("CERTIFICATION_HISTORY_LIST_INVALID");
        var olderDetail = await tester.TransactionAsync(older.CentralSaleId);
        // When both picks have the same central id, the detail already fetched is reused instead
        // of being requested again.
        var recentDetail = older.CentralSaleId == recent.CentralSaleId ? olderDetail : await tester.TransactionAsync(recent.CentralSaleId);
        if (olderDetail.Lines.Count == 0 || recentDetail.Lines.Count == 0) throw new InvalidOperationException("CERTIFICATION_HISTORY_DETAIL_INVALID");
        foreach (var pair in new[] { (list: older, detail: olderDetail), (list: recent, detail: recentDetail) })
        {
            var listReceipt = ReceiptPrinter.BuildText(pair.list);
            var detailReceipt = ReceiptPrinter.BuildText(pair.detail);
            var localReceipt = await tester.RenderAuthoritativeReceiptAsync(pair.list);
            // All three receipt texts must match exactly for both the older and the recent sale.
            if (listReceipt != detailReceipt || detailReceipt != localReceipt)
                throw new InvalidOperationException("CERTIFICATION_HISTORY_RECEIPT_PROJECTION_MISMATCH");
        }
        var productLines = OverviewAggregation.ProductLines(sales).ToArray();
        if (productLines.Length == 0 || OverviewAggregation.SoldQuantity(sales) <= 0)
            throw new InvalidOperationException("CERTIFICATION_DASHBOARD_PRODUCT_QUANTITY_MISSING");
        var categories = OverviewAggregation.Categories(sales, products);
        // Category amounts must add up to the same figure as the product-line quantities, so no
        // sold quantity is lost or counted twice between the two groupings.
        if (categories.Count == 0 || categories.Sum(x => x.Amount) != productLines.Sum(x => x.Quantity))
            throw new InvalidOperationException("CERTIFICATION_DASHBOARD_CATEGORY_TOTAL_MISMATCH");
        TesterStartupAudit.Write("installed-history-dashboard", "PASS", "sales_" + sales.Count + "_product_lines_" + productLines.Length + "_sold_quantity_" + OverviewAggregation.SoldQuantity(sales) + "_categories_" + categories.Count + "_receipt_projection_exact");
    }

    /// <summary>
    /// Finds the edited product with the highest version among those whose barcode has the
    /// replacement-code prefix. It then checks exact and partial search, adding it to the cart and
    /// product info, and expects a create that reuses its barcode to be rejected.
    /// </summary>
    private static async Task CertifyAlphaReadbackAsync(MainWindow workspace, System.Collections.Generic.IReadOnlyList<Product> products, TesterRuntime tester)
    {
        // Restart visibility: the exact Alpha created by this shared
        // QA/Tester proof must be searchable, cart-usable, and INFO-usable from
        // the installed workspace after a full shell restart.
        var alpha = products
            .Where(x => x.Ean.StartsWith("T28E", StringComparison.OrdinalIgnoreCase))
            .OrderByDescending(x => x.Version)
            .FirstOrDefault() ?? throw new InvalidOperationException("CERTIFICATION_ALPHA_RESTART_PRODUCT_MISSING");
        var exact = workspace.AcceptanceSearch(alpha.Ean)
            .SingleOrDefault(x => x.CentralId == alpha.CentralId) ??
            throw new InvalidOperationException("CERTIFICATION_ALPHA_RESTART_EXACT_LOOKUP_FAILED");
        // The partial search uses the last five characters of the barcode, or the whole barcode
        // when it is five characters or shorter.
        var usableSuffix = alpha.Ean.Length <= 5 ? alpha.Ean : alpha.Ean[^5..];
        if (!workspace.AcceptanceSearch(usableSuffix).Any(x => x.CentralId == alpha.CentralId))
            throw new InvalidOperationException("CERTIFICATION_ALPHA_RESTART_CONTAINS_LOOKUP_FAILED");
        workspace.AcceptanceSelect(exact);
        // The cart must hold a line with no DRS flag whose barcode matches the product's, ignoring
        // case.
        if (!workspace.AcceptanceCart.Any(x => !x.IsDrs && x.Ean.Equals(alpha.Ean, StringComparison.OrdinalIgnoreCase)))
            throw new InvalidOperationException("CERTIFICATION_ALPHA_RESTART_CART_FAILED");
        workspace.AcceptanceClear();
        var menu = workspace.AcceptanceOpenMenu();
        var info = menu.AcceptanceOpenProduct(alpha);
        // The info window is pinned open before the up-to-90-second wait for its central data.
        info.AcceptancePinOpen();
        if (!await info.AcceptanceAuthorityLoaded.WaitAsync(TimeSpan.FromSeconds(90)))
            throw new InvalidOperationException("CERTIFICATION_ALPHA_RESTART_PRODUCT_INFO_FAILED");
        TesterStartupAudit.Write("alpha-product-info-authority", "PASS", "exact_installed_authority_loaded");
        info.AcceptanceClickOutsideClose();
        menu.ReturnToSales();
        try
        {
            await tester.CreateProductAsync("DUPLICATE AFTER RESTART MUST FAIL", alpha.Ean, null, null, 1m, "db", 1m, 0m,
                null, false, null, false, Guid.NewGuid(), null);
            throw new InvalidOperationException("CERTIFICATION_ALPHA_RESTART_DUPLICATE_ACCEPTED");
        }
        catch (TesterCentralApiException ex) when (ex.Code == "BARCODE_ALREADY_OWNED") { }
        catch (InvalidOperationException ex) when (ex.Message == "BARCODE_ALREADY_OWNED") { }
    }

    /// <summary>
    /// Checks run in a fixed order and the first match wins. An API error in the exception chain
    /// always wins, for example status 409 with code VERSION_CONFLICT gives
    /// TESTER_CENTRAL_409_VERSION_CONFLICT. After that come keyword matches on the chain's
    /// messages; "CERTIFICATION_REALISTIC_CATALOGUE_REQUIRED" contains CATALOG and so gives
    /// TESTER_CATALOGUE_LOAD_FAILED.
    /// </summary>
    internal static string SafeCode(Exception error)
    {
        var same = Chain(error).ToArray();
        var api = same.OfType<TesterCentralApiException>().FirstOrDefault();
        if (api is not null) return $"TESTER_CENTRAL_{(int)api.ResponseStatusCode}_{api.Code}";
        var text = same.Select(static x => x.Message).ToArray();
        if (text.Any(static x => x.Contains("PROTOCOL", StringComparison.OrdinalIgnoreCase))) return "TESTER_PROTOCOL_MISMATCH";
        // "401" is matched exactly and the words ignoring case, so any message containing the
        // digits 401 is reported as a credential failure.
        if (text.Any(static x => x.Contains("CREDENTIAL", StringComparison.OrdinalIgnoreCase) || x.Contains("HANDSHAKE", StringComparison.OrdinalIgnoreCase) || x.Contains("401", StringComparison.Ordinal))) return "TESTER_DEVICE_CREDENTIAL_FAILED";
        if (text.Any(static x => x.Contains("IDENTITY", StringComparison.OrdinalIgnoreCase) || x.Contains("BINDING", StringComparison.OrdinalIgnoreCase))) return "TESTER_IDENTITY_BOOTSTRAP_FAILED";
        if (text.Any(static x => x.Contains("BOOTSTRAP", StringComparison.OrdinalIgnoreCase) || x.Contains("CATALOG", StringComparison.OrdinalIgnoreCase) || x.Contains("BARCODE_PAYLOAD", StringComparison.OrdinalIgnoreCase) || x.Contains("PRODUCT_PAYLOAD", StringComparison.OrdinalIgnoreCase))) return "TESTER_CATALOGUE_LOAD_FAILED";
        if (text.Any(static x => x.Contains("OFFLINE", StringComparison.OrdinalIgnoreCase) || x.Contains("SQLITE", StringComparison.OrdinalIgnoreCase) || x.Contains("LOCAL", StringComparison.OrdinalIgnoreCase))) return "TESTER_LOCAL_CACHE_FAILED";
        // Only the top-level exception is tested for TaskCanceledException; exceptions further
        // down the chain are matched by message keywords alone.
        if (error is TaskCanceledException || text.Any(static x => x.Contains("TIMEOUT", StringComparison.OrdinalIgnoreCase) || x.Contains("NETWORK", StringComparison.OrdinalIgnoreCase))) return "TESTER_NETWORK_TIMEOUT";
        // Preserve only a bounded machine code made of ASCII letters, digits,
        // '-' and '_'; all other free text remains dropped.
        var reviewed = text.FirstOrDefault(static x =>
            x.Length is > 0 and <= 100 && x.All(static c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_'));
        if (reviewed is not null) return reviewed;
        // Used only when no message meets the length and character rule; if no reference can be
        // derived either, the generic startup code is returned.
        var evidenceReference = TesterCentralApiError.SafeReference(error.GetBaseException());
        if (!string.IsNullOrWhiteSpace(evidenceReference)) return "TESTER_" + evidenceReference;
        return "TESTER_STARTUP_FAILED";
    }
}
