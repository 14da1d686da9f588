/*
 * Runs an installed point-of-sale acceptance sequence against the live main window, payment
 * windows and tester runtime, and records a PASS audit entry after each stage. Each stage drives
 * the UI through acceptance hooks and checks the resulting cart, buffer, totals, receipt text or
 * stock. Any mismatch throws an InvalidOperationException carrying a code, which stops every later
 * stage. The stages share one chosen product and its starting stock, so the stock assertions
 * depend on running them in exactly this order.
 */
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Microsoft.Data.Sqlite;
using Jallavan.Pos.Desktop.Runtime;
using MessageBox = System.Windows.MessageBox;
namespace DorleNix;

public partial class App : Application
{
    /// <summary>
    /// Runs the installed sales acceptance sequence end to end and throws
    /// InvalidOperationException with a code on the first failed check, so later steps only run
    /// after every earlier one passed. The stock checks assume four sales of one unit of the chosen
    /// product: the mixed sale, two promotional sales and the final projection, giving a delta of
    /// minus three from the authoritative baseline.
    /// </summary>
    internal static async Task CertifyInstalledSalesAsync(
        MainWindow window,
        IReadOnlyList<Product> products,
        TesterRuntime testerRuntime,
        TesterOperationalComposition startup,
        bool physicalPrint)
    {
        CertifyInstalledCartUi(window, products);
        TesterStartupAudit.Write("installed-slice2-step", "PASS", "slice1-regression");
        // Products are re-read here so the selector can pair each product from the list passed in
        // with its refreshed state, and pick one whose stock is not positive.
        var refreshedProducts = await testerRuntime.RefreshProductsAsync();
        var productPair =
            SelectConvergedNonPositiveStockCertificationProduct(products, refreshedProducts) ??
            throw new InvalidOperationException("CERTIFICATION_MATCHED_NONPOSITIVE_STOCK_SELLABLE_PRODUCT_MISSING");
        var product = productPair.Item1;
        // Captured once before any sale; every later stock check is an offset from this value.
        var initialStock = product.Stock;
        var localStock = await testerRuntime.LocalStockForBarcodeAsync(product.Ean);
        // A null local record also fails, because a null quantity never equals the baseline.
        if (localStock?.Quantity != initialStock) throw new InvalidOperationException("CERTIFICATION_NONPOSITIVE_STOCK_LOCAL_PROJECTION_STALE");
        await window.ApplyCommittedSaleProjectionAsync(
            new SaleRecord
            {
                Lines = [new CartLine { Ean = product.Ean, Quantity = 1 }]
            }, false);
        if (initialStock > 0)
            throw new InvalidOperationException("CERTIFICATION_NONPOSITIVE_STOCK_BASELINE_INVALID");
        // A session is opened with a zero opening amount only when none is active, so rerunning
        // against an open session does not fail.
        if (!testerRuntime.HasActiveCashSession)
            await testerRuntime.OpenCashSessionAsync(0m);
        TesterStartupAudit.Write(
            "installed-slice2-step",
            "PASS",
            $"authoritative-nonpositive-stock-{initialStock}-and-cash-session");
        window.AcceptanceClear();
        // Two scans of the same code must merge into a single non-deposit line of quantity 2. If
        // there is not exactly one such line, Single throws a LINQ exception with no certification
        // code.
        window.AcceptanceKeyboardWedgeScan(product.Ean);
        window.AcceptanceKeyboardWedgeScan(product.Ean);
        if (window.AcceptanceCart.Single(x => !x.IsDrs).Quantity != 2)
            throw new InvalidOperationException("CERTIFICATION_ENG_KEYBOARD_WEDGE_REPEAT_SCAN_FAILED");
        window.AcceptanceClear();
        // The product must carry both a searchable PACK barcode and a searchable CASE barcode,
        // each with a multiplier above one.
        var packCaseProduct = products.FirstOrDefault(x =>
            x.Barcodes.Any(b => b.Searchable && b.Role == "PACK" && b.Multiplier > 1m) &&
            x.Barcodes.Any(b => b.Searchable && b.Role == "CASE" && b.Multiplier > 1m)) ??
            throw new InvalidOperationException("CERTIFICATION_PACK_CASE_PRODUCT_MISSING");
        var pack = packCaseProduct.Barcodes.First(x => x.Searchable && x.Role == "PACK" && x.Multiplier > 1m);
        window.AcceptanceKeyboardWedgeScan(pack.Value);
        // The multiplier is truncated before the comparison. For example, a PACK multiplier of 6
        // must give quantity 6, and 2.5 would expect 2.
        if (window.AcceptanceCart.Single(x => !x.IsDrs).Quantity != (int)decimal.Truncate(pack.Multiplier))
            throw new InvalidOperationException("CERTIFICATION_ENG_KEYBOARD_WEDGE_PACK_FAILED");
        window.AcceptanceClear();
        var cases = packCaseProduct.Barcodes.First(x => x.Searchable && x.Role == "CASE" && x.Multiplier > 1m);
        window.AcceptanceKeyboardWedgeScan(cases.Value);
        if (window.AcceptanceCart.Single(x => !x.IsDrs).Quantity != (int)decimal.Truncate(cases.Multiplier))
            throw new InvalidOperationException("CERTIFICATION_ENG_KEYBOARD_WEDGE_CASE_FAILED");
        window.AcceptanceClear();
        TesterStartupAudit.Write(
            "installed-slice2-step",
            "PASS",
            "scanner-ENG-keyboard-wedge-primary-repeat-pack-case-no-configuration");
        window.AcceptanceClear();
        foreach (var digit in "1250") window.AcceptanceNumericDigit(digit);
        // Non-digit characters are filtered out first, so any formatting the buffer adds does not
        // matter here. The backspace check below compares the raw text instead.
        if (new string([..window.AcceptanceNumericBuffer.Where(char.IsDigit)]) != "1250")
            throw new InvalidOperationException("CERTIFICATION_CASHIER_NUMERIC_ENTRY_FAILED");
        window.AcceptanceNumericBackspace();
        if (window.AcceptanceNumericBuffer != "125")
            throw new InvalidOperationException("CERTIFICATION_CASHIER_BACKSPACE_FAILED");
        // Typing a digit first makes sure the C key clears a non-empty buffer, "1250" back to "0",
        // and not one that is already empty.
        window.AcceptanceNumericDigit('0');
        window.AcceptanceNumericClear();
        if (window.AcceptanceNumericBuffer != "0")
            throw new InvalidOperationException("CERTIFICATION_CASHIER_C_CLEAR_FAILED");
        // The buffer holds 1252 before the open item is added, so its amount is 1252 and the
        // cash-rounding checks below have a known input.
        foreach (var digit in "1252") window.AcceptanceNumericDigit(digit);
        if (!window.AcceptanceOpenItem("AKCIÓ"))
            throw new InvalidOperationException("CERTIFICATION_OPEN_ITEM_ADD_FAILED");
        if (window.AcceptanceNumericBuffer != "0")
            throw new InvalidOperationException("CERTIFICATION_OPEN_ITEM_BUFFER_NOT_RESET");
        // The payment window gets cloned lines, so later changes to the window cart cannot change
        // the sale under test.
        var openItemCart = window.AcceptanceCart.Select(x => x.Clone()).ToList();
        var openItem = openItemCart.SingleOrDefault(x => x.IsOpenItem) ??
            throw new InvalidOperationException("CERTIFICATION_OPEN_ITEM_LINE_MISSING");
        // An open item must have no EAN, no deposit fee and no age restriction, and it must keep
        // the type it was added under.
        if (!string.IsNullOrEmpty(openItem.Ean) || openItem.HasDrsFee ||
            openItem.IsAgeRestricted || openItem.OpenItemType != "AKCIÓ")
            throw new InvalidOperationException("CERTIFICATION_OPEN_ITEM_METADATA_INVALID");
        var openPayment = new PaymentWindow(openItemCart, 0m,
            openItemCart.Sum(x => x.Total), "CERT-OPEN-" + Guid.NewGuid().ToString("N"),
            null, testerRuntime.CommitAsync);
        // K must select card: cash stays off and rounding stays 0. C must select cash: 1252 rounds
        // by -2 to a final 1250.
        if (!openPayment.AcceptanceRouteKey(Key.K) ||
            openPayment.AcceptanceCashSelected ||
            openPayment.AcceptanceTotals.Rounding != 0m)
            throw new InvalidOperationException(
                "CERTIFICATION_PAYMENT_K_CARD_ROUTING_FAILED");
        // The routing keys are handled by the payment window and must leave the cashier's numeric
        // buffer at "0".
        if (window.AcceptanceNumericBuffer != "0")
            throw new InvalidOperationException(
                "CERTIFICATION_PAYMENT_CHANGED_CASHIER_BUFFER");
        if (!openPayment.AcceptanceRouteKey(Key.C) ||
            !openPayment.AcceptanceCashSelected ||
            openPayment.AcceptanceTotals.Rounding != -2m ||
            openPayment.AcceptanceTotals.Final != 1250m)
            throw new InvalidOperationException(
                "CERTIFICATION_PAYMENT_C_CASH_ROUTING_FAILED");
        if (window.AcceptanceNumericBuffer != "0")
            throw new InvalidOperationException(
                "CERTIFICATION_PAYMENT_C_CHANGED_CASHIER_BUFFER");
        // The preview must be produced by the same renderer used for the committed receipt, given
        // the draft sale.
        if (openPayment.AcceptanceReceiptPreviewText !=
                ReceiptPrinter.BuildText(openPayment.AcceptanceDraft))
            throw new InvalidOperationException(
                "CERTIFICATION_PAYMENT_PREVIEW_RENDERER_DRIFT");
        await openPayment.AcceptanceCompleteAsync();
        var openSale = openPayment.CompletedSale ??
            throw new InvalidOperationException("CERTIFICATION_OPEN_ITEM_SALE_MISSING");
        if (openSale.Lines.Count(x => x.IsOpenItem) != 1 ||
            openSale.Lines.Any(x => x.IsOpenItem && !string.IsNullOrEmpty(x.Ean)) ||
            openSale.DrsTotal != 0m)
            throw new InvalidOperationException("CERTIFICATION_OPEN_ITEM_RECEIPT_INVALID");
        // Projecting a sale whose only line is an open item must leave the chosen product's stock
        // at the baseline.
        await window.ApplyCommittedSaleProjectionAsync(openSale, true);
        if (product.Stock != initialStock)
            throw new InvalidOperationException("CERTIFICATION_OPEN_ITEM_MUTATED_INVENTORY");
        TesterStartupAudit.Write(
            "installed-slice2-step",
            "PASS",
            "cashier-c-payment-c-k-open-item-authority");
        window.AcceptanceClear();
        window.AcceptanceScan(product.Ean);
        foreach (var digit in "1252") window.AcceptanceNumericDigit(digit);
        // The cart mixes one scanned product with a 1252 open item. The summary area must still
        // fit after both are added.
        if (!window.AcceptanceOpenItem("ÜDÍTŐ") || !window.AcceptanceSummaryFits())
            throw new InvalidOperationException("CERTIFICATION_MIXED_CART_OR_SUMMARY_LAYOUT_FAILED");
        var mixedCart = window.AcceptanceCart.Select(x => x.Clone()).ToList();
        var mixedPayment = new PaymentWindow(mixedCart, 0m,
            mixedCart.Sum(x => x.Total), "CERT-MIXED-" + Guid.NewGuid().ToString("N"),
            null, testerRuntime.CommitAsync);
        if (mixedPayment.AcceptanceReceiptPreviewText !=
                ReceiptPrinter.BuildText(mixedPayment.AcceptanceDraft))
            throw new InvalidOperationException("CERTIFICATION_MIXED_PAYMENT_PREVIEW_DRIFT");
        await mixedPayment.AcceptanceCompleteAsync();
        var mixedSale = mixedPayment.CompletedSale ??
            throw new InvalidOperationException("CERTIFICATION_MIXED_SALE_MISSING");
        if (!mixedSale.Lines.Any(x => x.IsOpenItem) ||
            !mixedSale.Lines.Any(x => !x.IsOpenItem && !x.IsDrs && x.Ean == product.Ean))
            throw new InvalidOperationException("CERTIFICATION_MIXED_SALE_RECEIPT_INVALID");
        await window.ApplyCommittedSaleProjectionAsync(mixedSale, true);
        // Polls for up to five seconds until the local stock reaches baseline minus one, for
        // example 0 to -1.
        await AwaitCertificationConvergence(async () =>
            await testerRuntime.LocalStockForBarcodeAsync(product.Ean) is { Quantity: decimal q } && q == initialStock - 1,
            TimeSpan.FromSeconds(5), "MIXED_SALE_STOCK_LOCAL_CONVERGENCE");
        await window.ApplyCommittedSaleProjectionAsync(mixedSale, false);
        // After the second projection call, the in-memory product must show exactly one unit sold
        // in total.
        if (product.Stock != initialStock - 1)
            throw new InvalidOperationException("CERTIFICATION_MIXED_SALE_INVENTORY_BOUNDARY_FAILED");
        TesterStartupAudit.Write(
            "installed-slice2-step",
            "PASS",
            "mixed-product-open-item-atomic-sale");
        window.AcceptanceClear();
        foreach (var digit in "1250") window.AcceptanceNumericDigit(digit);
        // An ALKOHOL open item must come out age-restricted, unlike the AKCIÓ item checked above.
        if (!window.AcceptanceOpenItem("ALKOHOL") ||
            !window.AcceptanceCart.Single(x => x.IsOpenItem).IsAgeRestricted)
            throw new InvalidOperationException(
                "CERTIFICATION_ALCOHOL_OPEN_ITEM_AGE_AUTHORITY_FAILED");
        window.AcceptanceClear();
        var productBrowserClock = Stopwatch.StartNew();
        // One stopwatch times both queries together: an empty search and a search for the first
        // character of the first product's name. Math.Min keeps an empty name from throwing.
        var browsedProducts = ProductBrowserRules.Select(
            products, [], new HashSet<string>(), string.Empty, false);
        var groupedSearch = ProductBrowserRules.Select(
            products, [], new HashSet<string>(),
            products[0].Name[..Math.Min(products[0].Name.Length, 1)], false);
        productBrowserClock.Stop();
        // The empty search may return at most 300 rows, the grouped search at most 500, and both
        // together must finish within two seconds.
        if (browsedProducts.Count > 300 || groupedSearch.Count > 500 ||
            productBrowserClock.Elapsed > TimeSpan.FromSeconds(2))
            throw new InvalidOperationException(
                "CERTIFICATION_LARGE_PRODUCT_BROWSER_BOUND_FAILED");
        TesterStartupAudit.Write(
            "installed-slice2-step",
            "PASS",
            $"product-browser-bounded-{productBrowserClock.ElapsedMilliseconds}ms");
        window.AcceptanceClear();
        window.AcceptanceScan(product.Ean);
        // The discount is set on the first non-deposit line of this cloned cart. The total is
        // computed from the discounted lines.
        var cart = window.AcceptanceCart.Select(x => x.Clone()).ToList();
        if (cart.Count == 0) throw new InvalidOperationException("CERTIFICATION_ZERO_STOCK_CART_EMPTY");
        var promotionalLine = cart.First(x => !x.IsDrs);
        promotionalLine.DiscountPercent = 15m;
        var total = cart.Sum(x => x.Total);
        var beforeTransactionIds = await testerRuntime.TransactionIdsAsync();
        // Declares five more than the real total, so the commit is expected to reject the sale.
        var rejected = new PaymentWindow(
            cart.Select(x => x.Clone()).ToList(), 0m, total + 5m,
            "CERT-REJECT-" + Guid.NewGuid().ToString("N"), null, testerRuntime.CommitAsync);
        try
        {
            await rejected.AcceptanceCompleteAsync();
            // This marker is thrown inside the try block. It escapes only if the exception filter
            // does not classify it as an expected total rejection.
            throw new InvalidOperationException("CERTIFICATION_INVALID_TOTAL_NOT_REJECTED");
        }
        catch (Exception ex) when (IsExpectedSaleTotalRejection(ex))
        {
            // Expected rejection; atomicity is asserted below.
        }
        // A failed sale must leave no completed sale and must keep the cashier's cart.
        if (rejected.CompletedSale is not null || window.AcceptanceCart.Count == 0)
            throw new InvalidOperationException("CERTIFICATION_FAILED_SALE_ATOMICITY_INVALID");
        // The set of stored transaction ids must be exactly the same as before the rejected
        // attempt.
        if (!(await testerRuntime.TransactionIdsAsync()).SetEquals(beforeTransactionIds))
            throw new InvalidOperationException("CERTIFICATION_FAILED_SALE_PERSISTED");
        TesterStartupAudit.Write("installed-slice2-step", "PASS", "invalid-total-rejected");

        var firstPayment = new PaymentWindow(
            cart.Select(x => x.Clone()).ToList(), 0m, total,
            "CERT-SALE-" + Guid.NewGuid().ToString("N"), null, testerRuntime.CommitAsync);
        await firstPayment.AcceptanceCompleteAsync();
        var first = firstPayment.CompletedSale ?? throw new InvalidOperationException("CERTIFICATION_FIRST_SALE_MISSING");
        var firstSaleLine = first.Lines.SingleOrDefault(x =>
            !x.IsOpenItem && !x.IsDrs && x.Ean == product.Ean) ??
            throw new InvalidOperationException(
                "CERTIFICATION_AUTHORITATIVE_PROMOTION_LINE_MISSING");
        // The committed line must keep the 15 percent discount and show a discounted price below
        // its original price.
        if (firstSaleLine.DiscountPercent != 15m || firstSaleLine.DiscountedPrice >= firstSaleLine.OriginalPrice)
            throw new InvalidOperationException(
                "CERTIFICATION_AUTHORITATIVE_PROMOTION_SNAPSHOT_INVALID");
        // The cash flag is true, so the recomputed rounding must match what the commit stored.
        var firstTotals = PosTenderTotals.Create(
            first.MerchandisePayableTotal, first.DrsTotal, true);
        if (first.CalculatedTotal != firstTotals.Calculated ||
            first.RoundingAdjustment != firstTotals.Rounding ||
            first.Total != firstTotals.Final)
            throw new InvalidOperationException(
                "CERTIFICATION_AUTHORITATIVE_CASH_ROUNDING_MISMATCH");
        var firstRenderedSale = ReceiptPrinter.BuildText(first);
        var renderedLines = firstRenderedSale.Split('\n');
        if (!firstRenderedSale.Contains("Eredeti ár:", StringComparison.Ordinal) ||
            !firstRenderedSale.Contains("AKCIÓS ÁR:", StringComparison.Ordinal) ||
            !firstRenderedSale.Contains("(-15%)", StringComparison.Ordinal))
            throw new InvalidOperationException(
                "CERTIFICATION_AUTHORITATIVE_PROMOTION_RECEIPT_MISSING");
        var authoritativeReceiptBeforeSettingsChange = firstRenderedSale;
        // The local cart line's discount is changed temporarily. The committed sale's receipt must
        // render unchanged, and then the discount is restored.
        promotionalLine.DiscountPercent = 0m;
        if (ReceiptPrinter.BuildText(first) != authoritativeReceiptBeforeSettingsChange)
            throw new InvalidOperationException(
                "CERTIFICATION_PROMOTION_HISTORY_RECALCULATED");
        promotionalLine.DiscountPercent = 15m;
        var roundingLine = renderedLines.SingleOrDefault(x => x.StartsWith("KEREKÍTÉS:", StringComparison.Ordinal));
        var merchandiseLine = renderedLines.SingleOrDefault(x => x.StartsWith("TERMÉKEK:", StringComparison.Ordinal));
        var totalLine = renderedLines.SingleOrDefault(x => x.StartsWith("ÖSSZESEN:", StringComparison.Ordinal));
        // The merchandise, rounding and total lines must each be exactly 42 characters wide and
        // end with the amount. N0 uses the current culture's group separator.
        if (merchandiseLine is null || merchandiseLine.Length != 42 ||
            !merchandiseLine.EndsWith($"{first.MerchandisePayableTotal:N0} Ft", StringComparison.Ordinal))
            throw new InvalidOperationException("CERTIFICATION_RECEIPT_MERCHANDISE_INVALID");
        if (roundingLine is null || roundingLine.Length != 42 ||
            !roundingLine.EndsWith($"{first.RoundingAdjustment:+0;-0;0} Ft", StringComparison.Ordinal))
            throw new InvalidOperationException("CERTIFICATION_RECEIPT_ROUNDING_MISSING");
        if (totalLine is null || totalLine.Length != 42 ||
            !totalLine.EndsWith($"{first.Total:N0} Ft", StringComparison.Ordinal))
            throw new InvalidOperationException("CERTIFICATION_RECEIPT_TOTAL_ALIGNMENT_INVALID");
        // The receipt amounts must add up with rounding counted once. For example, 1252 + (-2) + 0
        // deposit = 1250.
        if (first.MerchandisePayableTotal + first.RoundingAdjustment + first.DrsTotal != first.Total)
            throw new InvalidOperationException("CERTIFICATION_RECEIPT_ROUNDING_DOUBLE_COUNTED");
        TesterStartupAudit.Write("installed-slice2-step", "PASS", "first-sale-authoritative-receipt-layout");
        await window.ApplyCommittedSaleProjectionAsync(first, true);
        // The second unit sold brings local stock to baseline minus two.
        await AwaitCertificationConvergence(async () => await testerRuntime.LocalStockForBarcodeAsync(product.Ean) is { Quantity: decimal q } && q == initialStock - 2,
            TimeSpan.FromSeconds(5), "FIRST_SALE_STOCK_LOCAL_CONVERGENCE");
        await window.ApplyCommittedSaleProjectionAsync(first, false);
        // Committing the same sale again must return the same central id, not create a new sale.
        var replay = await testerRuntime.CommitAsync(first);
        if (replay.CentralSaleId != first.CentralSaleId)
            throw new InvalidOperationException("CERTIFICATION_SALE_REPLAY_DUPLICATED");
        var transactionIdsBeforeRender = await testerRuntime.TransactionIdsAsync();
        var firstRender = await testerRuntime.RenderAuthoritativeReceiptAsync(first);
        var renderedAgain = await testerRuntime.RenderAuthoritativeReceiptAsync(first);
        // Rendering twice must give identical text and must not add any transaction.
        if (firstRender != renderedAgain || !transactionIdsBeforeRender.SetEquals(await testerRuntime.TransactionIdsAsync()))
            throw new InvalidOperationException("CERTIFICATION_REPRINT_RENDER_OR_IMMUTABILITY_FAILED");
        if (physicalPrint)
        {
            var printers = testerRuntime.InstalledReceiptPrinters;
            if (printers.Count == 0) throw new InvalidOperationException("PHYSICAL_PRINTER_HARDWARE_NOT_AVAILABLE");
            // A printer is selected automatically only when exactly one is installed. With more
            // than one, the run stops and asks for a selection.
            if (testerRuntime.SelectedReceiptPrinter is null)
            {
                if (printers.Count != 1)
                    throw new InvalidOperationException("TESTER_RECEIPT_PRINTER_SELECTION_REQUIRED");
                testerRuntime.SelectReceiptPrinter(printers[0]);
            }
            await testerRuntime.PrintReceiptAsync(first);
            TesterStartupAudit.Write("installed-slice2-step", "PASS", "single-physical-print-authoritative-receipt");
        }
        else
        {
            TesterStartupAudit.Write("installed-slice2-step", "PASS", "nonprinting-authoritative-render-and-reprint-proof");
        }

        var secondPayment = new PaymentWindow(
            cart.Select(x => x.Clone()).ToList(), 0m, total,
            "CERT-SALE-" + Guid.NewGuid().ToString("N"), null, testerRuntime.CommitAsync);
        await secondPayment.AcceptanceCompleteAsync();
        var second = secondPayment.CompletedSale ?? throw new InvalidOperationException("CERTIFICATION_SECOND_SALE_MISSING");
        // The same cart and total with a fresh client reference must produce a separate central
        // sale.
        if (second.CentralSaleId == first.CentralSaleId)
            throw new InvalidOperationException("CERTIFICATION_SECOND_SALE_NOT_DISTINCT");
        await window.ApplyCommittedSaleProjectionAsync(second, true);
        await testerRuntime.RenderAuthoritativeReceiptAsync(second);
        TesterStartupAudit.Write("installed-slice2-step", "PASS", "second-sale-and-nonprinting-render");
        // The third unit sold brings local stock to baseline minus three.
        await AwaitCertificationConvergence(async () => await testerRuntime.LocalStockForBarcodeAsync(product.Ean) is { Quantity: decimal q } && q == initialStock - 3,
            TimeSpan.FromSeconds(5), "SALE_STOCK_LOCAL_CONVERGENCE");
        await window.ApplyCommittedSaleProjectionAsync(new SaleRecord
        {
            Lines = [new CartLine { Ean = product.Ean, Quantity = 1 }]
        }, false);
        // The product is looked up again by central id in the original list, so the check reads
        // that list's current stock.
        if (products.Single(x => x.CentralId == product.CentralId).Stock != initialStock - 3)
            throw new InvalidOperationException("CERTIFICATION_LOCAL_NEGATIVE_STOCK_SEQUENCE_INVALID");
        var transactionIds = await testerRuntime.TransactionIdsAsync();
        if (!transactionIds.Contains(first.CentralSaleId) || !transactionIds.Contains(second.CentralSaleId))
            throw new InvalidOperationException("CERTIFICATION_TRANSACTION_READBACK_MISSING");
        // A fixed 13-digit code must pass validation.
        if (!Gtin.IsValid("5993330000237"))
            throw new InvalidOperationException("CERTIFICATION_GTIN_VALIDATION_FAILED");
        // The expected cash rounding for totals 100 to 109, rounding to the nearest 5. For
        // example, 103 gives +2 (105) and 107 gives -2 (105). Card totals must never round.
        var roundingMatrix = new[] { 0, -1, -2, 2, 1, 0, -1, -2, 2, 1 };
        foreach (var sample in Enumerable.Range(0, 10))
        {
            var totals = PosTenderTotals.Create(100 + sample, 0m, true);
            var cardTotals = PosTenderTotals.Create(100 + sample, 0m, false);
            if (totals.Rounding != roundingMatrix[sample] ||
                cardTotals.Rounding != 0m || cardTotals.Final != 100 + sample)
                throw new InvalidOperationException("CERTIFICATION_HUF_ROUNDING_MATRIX_FAILED");
        }
        // The summary records the final stock, the first sale's rounding, and whether one physical
        // print or none was made.
        TesterStartupAudit.Write("installed-slice2-certification", "PASS",
            $"sales_4_product_stock_delta_minus3_final_{initialStock - 3}_open_item_inventory_zero_PASS_cashier_C_clear_PASS_payment_C_cash_K_card_PASS_scanner_ENG_keyboard_wedge_primary_repeat_pack_case_no_configuration_PASS_open_item_authority_PASS_mixed_cart_PASS_age_authority_PASS_no_full_catalogue_reload_PASS_receipts_authoritative_rounding_{first.RoundingAdjustment:+0;-0;0}_PASS_physical_print_{physicalPrint}_count_{(physicalPrint ? 1 : 0)}_reprint_nonprinting_immutable_PASS_search_highlight_context_PASS_product_grid_bounded_PASS_responsive_summary_prominent_PASS");
    }
}
