/*
 * Drives the sales, customer, invoice, payment, printer and product editor screens with synthetic
 * data, reporting each expectation through the check callback as a name plus a pass flag and
 * saving named captures of the screens at fixed window sizes and in dark and light themes. A
 * receipt profile is cached first, so the store name it carries can be compared on the main window
 * and in a MenuWindow that is then hosted in a borderless 1920x1080 window for the customer and
 * invoice overview steps. The theme is global state in PosTheme, so the starting value is
 * remembered and put back after each theme loop. Before any capture or size check, a window is
 * shown, given a short awaited delay and, in most steps, a forced UpdateLayout, so measurements
 * reflect the finished layout.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
namespace DorleNix;
public partial class MainWindow : Window
{
    /// <summary>
    /// Steps run strictly in sequence and share the global theme and owned windows, so reordering
    /// them changes which theme and size each capture sees.
    /// </summary>
    public async Task QaPresentationProof(Action<string, bool> check)
    {
        PosPreferences.CacheReceipt(new((PosPreferences.Receipt?.Version ?? 0) + 1, "Sample Shop preview",
            "Synthetic company", "Synthetic address", "13421739-2-41", null, ""));
        check("sales logo uses configured store name",
            SalesStoreName.Text == "Sample Shop preview");
        // Empty sales and catalog lists give the menu no data of its own, and the manager role is
        // passed as the test user.
        var records = new List<SaleRecord>();
        var catalog = new List<Product>();
        var menu = new MenuWindow(records, catalog, storage: _storage,
            testUser: new PosUser { Role = "manager" });
        check("menu logo uses same store name without QA Central",
            menu.CentralMenuCaption.Text == "Sample Shop preview");
        // The cast assumes CustomersHost holds a CustomersPanel and would throw
        // InvalidCastException otherwise.
        var panel = (CustomersPanel)menu.CustomersHost.Content;
        panel.PreviewProof(check);
        panel.ReceivableUiProof(check);
        menu.ProductSalesProof(check);
        menu.InvoiceOverviewProof(check);
        new SharedReceiptsPanel(null, null, null).InvoiceHistoryProof(check);
        var tabs = (TabControl)menu.OverviewTab.Parent;
        // The tab control is reached through OverviewTab's parent, and the tab whose header string
        // is "Bevételek" is selected. First throws InvalidOperationException if no header matches.
        tabs.SelectedItem = tabs.Items.OfType<TabItem>().First(x => x.Header as string == "Bevételek");
        var window = new Window { Owner = this, Content = menu, Width = 1920, Height = 1080,
            WindowStyle = WindowStyle.None, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        window.Show();
        var restoreLight = PosTheme.IsLight;
        panel.DebtLayoutProof();
        try
        {
            foreach (var light in new[] { false, true })
            {
                PosTheme.SetLight(light);
                // The 180 ms wait followed by UpdateLayout lets the theme switch take effect
                // before the capture and the ActualHeight and ActualWidth reads.
                await Task.Delay(180); window.UpdateLayout();
                CaptureQaPresentation(menu, "customers-fullhd-" + (light ? "light" : "dark"));
                // Passes only when the panel is taller than 600 and wider than 1000 inside the
                // 1920x1080 host.
                check($"customer content stays inside POS menu {light}",
                    panel.ActualHeight > 600 && panel.ActualWidth > 1000);
            }
            menu.ProductsTab.IsSelected = true;
            await Task.Delay(100);
            window.UpdateLayout();
            CaptureQaPresentation(menu, "sold-header-single-line");
            await menu.ProductSalesDropdownProof(check);
            menu.InvoiceOverviewLayoutProof();
            await Task.Delay(100);
            window.UpdateLayout();
            CaptureQaPresentation(menu, "invoice-overview-unpaid");
            menu.InvoiceOverviewPaidLayoutProof();
            await Task.Delay(100);
            window.UpdateLayout();
            CaptureQaPresentation(menu, "invoice-overview-paid");
            // Shrinks the same host to 1280x720 and forces dark theme, so the unpaid overview is
            // captured at the small POS size.
            window.Width = 1280;
            window.Height = 720;
            PosTheme.SetLight(false);
            menu.InvoiceOverviewLayoutProof();
            await Task.Delay(100);
            window.UpdateLayout();
            CaptureQaPresentation(menu, "invoice-overview-unpaid-1280-dark");
            // Both text origins are translated into OverviewLeft coordinates; a vertical gap under
            // 5 units counts as the same line.
            check("trial debt view fits small POS with debt beside card on one line",
                menu.CardDebtText.IsVisible && menu.CardDebtText.ActualHeight > 0 &&
                Math.Abs(menu.CardDebtText.TranslatePoint(new(), menu.OverviewLeft).Y -
                    menu.CardText.TranslatePoint(new(), menu.OverviewLeft).Y) < 5);
        }
        finally { window.Close(); PosTheme.SetLight(restoreLight); }
        IReadOnlyList<SaleRecord> invoiceRows = Array.Empty<SaleRecord>();
        var invoiceCatalog = Array.Empty<Product>();
        var receipts = new SharedReceiptsPanel(invoiceCatalog,
            () => invoiceRows, _ => true);
        invoiceRows = receipts.InvoiceHistoryLayoutProof();
        var invoiceWindow = new Window { Owner = this, Content = receipts,
            Width = 1200, Height = 800, Background = PosDesign.Brush("#151D27") };
        invoiceWindow.Show();
        await Task.Delay(120);
        CaptureQaPresentation(receipts, "combined-invoice-transaction-history");
        invoiceWindow.Close();
        // The two ink bounds used below, 33.070625 and 268.8169375, are scaled by Scale and moved
        // by Offset; the check requires a shrink of at most 15 percent (Scale between 0.85 and 1)
        // while the scaled ink stays within 0 to 271.9.
        var shifted = InvoicePdfWindow.HorizontalPlacement(302.36, 640, 70, 568, 0, 271.9);
        // At Scale 1 this requires Offset between -33.070625 and 3.0830625 (271.9 minus
        // 268.8169375).
        check("invoice shifts left six mm while fitting all ink inside printer area",
            shifted.Scale <= 1 && shifted.Scale >= 0.85 &&
                shifted.Offset + 33.070625 * shifted.Scale >= 0 &&
                shifted.Offset + 268.8169375 * shifted.Scale <= 271.9);
        // Each PaymentWindow gets one cart line priced 1270 with quantity 1, 0 and 1270 as the
        // next arguments, and a distinct tag string.
        var paymentWindow = new PaymentWindow(
            new List<CartLine> { new() { Name = "Payment invoice preview",
                OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m,
            "INVOICE-PAYMENT-PROOF") { Owner = this };
        paymentWindow.InvoiceProof(check);
        paymentWindow.Show();
        await Task.Delay(100);
        CaptureQaPresentation(paymentWindow, "payment-invoice-selection");
        paymentWindow.Close();
        // Four runs: trial false or true (captured as "company" or "private"), each in dark and
        // then light theme.
        foreach (var trial in new[] { false, true })
            foreach (var light in new[] { false, true })
            {
                var trialWindow = new PaymentWindow(
                    new List<CartLine> { new() { Name = "Trial checkout",
                    OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m, "TRIAL-CART-PROOF") { Owner = this };
                trialWindow.InvoiceProof(check);
                trialWindow.TrialLayoutProof(trial);
                // The theme is set before Show so the window first renders in that theme.
                PosTheme.SetLight(light);
                trialWindow.Show();
                await Task.Delay(100);
                CaptureQaPresentation(trialWindow, "payment-trial-" + (trial ? "private" : "company") + "-" + (light ? "light" : "dark"));
                trialWindow.Close();
            }
        // This nested loop has no finally, so the theme is restored explicitly here.
        PosTheme.SetLight(restoreLight);
        var savedBuyerWindow = new PaymentWindow(
            new List<CartLine> { new() { Name = "Saved buyer trial",
                OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m, "SAVED-BUYER-PROOF") { Owner = this };
        savedBuyerWindow.SavedInvoiceLayoutProof();
        savedBuyerWindow.Show();
        await Task.Delay(100);
        CaptureQaPresentation(savedBuyerWindow, "payment-saved-buyer-email");
        savedBuyerWindow.Close();
        var transferWindow = new PaymentWindow(
            new List<CartLine> { new() { Name = "Transfer trial",
                OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m, "TRANSFER-LAYOUT") { Owner = this };
        transferWindow.TransferLayoutProof();
        transferWindow.Show();
        await Task.Delay(100);
        CaptureQaPresentation(transferWindow, "payment-transfer-trial");
        transferWindow.Close();
        var transferPrintWindow = new PaymentWindow(
            new List<CartLine> { new() { Name = "Transfer trial",
                OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m, "TRANSFER-PROOF") { Owner = this };
        transferPrintWindow.Show();
        await transferPrintWindow.TransferTrialProof(check);
        // 793.7 by 1122.5 is A4 in 96-per-inch units (210 and 297 mm), and a 302 wide page must
        // also pass. A width of 800 and a NaN width must both fail.
        check("invoice preview supports A4 and thermal pages and rejects unsupported sizes",
            InvoicePdfWindow.SupportedPage(793.7, 1122.5) && InvoicePdfWindow.SupportedPage(302, 900) &&
                !InvoicePdfWindow.SupportedPage(800, 900) && !InvoicePdfWindow.SupportedPage(double.NaN, 500));
        InvoicePdfWindow.ReadOnlyProof(this, check);
        // Three payment methods times two destinations give six live windows. Each tag joins
        // method and destination, for example LIVE-PROOF-CARDEMAIL.
        foreach (var method in new[] { "CASH", "CARD", "TRANSFER" })
            foreach (var destination in new[] { "PRINT", "EMAIL" })
            {
                var liveWindow = new PaymentWindow(
                    new List<CartLine> { new() { Name = "Synthetic live path",
                        OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m, $"LIVE-PROOF-{method}{destination}", null, true) { Owner = this };
                liveWindow.Show();
                await liveWindow.LiveInvoiceFlowProof(check, method, destination);
            }
        // CentralPrint is replaced by a stub that counts calls and returns false. The flow proof
        // reads the count through the lambda.
        var trialPrints = 0;
        var trialInvoice = new PaymentWindow(
            new List<CartLine> { new() { Name = "Trial checkout",
                OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m, "TRIAL-CONFIRM-PROOF") { Owner = this,
            CentralPrint = _ => { trialPrints++; return false; } };
        trialInvoice.Show();
        await trialInvoice.InvoiceTrialFlowProof(check, () => trialPrints);
        var trialEmail = new PaymentWindow(
            new List<CartLine> { new() { Name = "Email trial",
                OriginalPrice = 1270m, Quantity = 1 } }, 0, 1270m, "EMAIL-PROOF") { Owner = this };
        trialEmail.Show();
        await trialEmail.InvoiceEmailFlowProof(check);
        // With an empty saved name, the expected result is the only choice whose two flags are
        // both true.
        check("invoice auto printer reuses unique ready receipt queue",
            InvoicePdfWindow.ResolvePrinter("", new[] { new InvoicePdfWindow.PrinterChoice("POS02 80mm", true, true),
                new InvoicePdfWindow.PrinterChoice("Microsoft Print to PDF", true, false) }, null) == "POS02 80mm");
        // The saved name must win even though the third argument names a different printer.
        check("invoice respects explicitly saved printer over default",
            InvoicePdfWindow.ResolvePrinter("POS02 80mm", new[] { new InvoicePdfWindow.PrinterChoice("POS02 80mm", true, true),
                new InvoicePdfWindow.PrinterChoice("Other 80mm", true, true) }, "Other 80mm") == "POS02 80mm");
        // With an empty saved name and two candidates flagged alike, the third argument decides
        // between them.
        check("invoice auto detection uses default only among receipt printers",
            InvoicePdfWindow.ResolvePrinter("", new[] { new InvoicePdfWindow.PrinterChoice("First 80mm", true, true),
                new InvoicePdfWindow.PrinterChoice("POS02 80mm", true, true) }, "POS02 80mm") == "POS02 80mm");
        // Each of the three cases must be reported invalid: the PDF queue as the saved name, two
        // equal candidates with no saved name, and a saved name that is not in the list.
        check("invoice refuses virtual or ambiguous printer rather than sending elsewhere",
            PrinterSelectionIsInvalid("Microsoft Print to PDF",
                new[] { new InvoicePdfWindow.PrinterChoice("Microsoft Print to PDF", true, true) }) &&
            PrinterSelectionIsInvalid("", new[] { new InvoicePdfWindow.PrinterChoice("A", true, true),
                new InvoicePdfWindow.PrinterChoice("B", true, true) }) &&
            PrinterSelectionIsInvalid("Missing", new[] { new InvoicePdfWindow.PrinterChoice("Other", true, true) }));
        var rows = new bool[1500];
        // Each block of 100 rows has 70 true rows followed by 30 false ones, so the 1500 rows hold
        // 1050 true values.
        for (var i = 0; i < rows.Length; i++) rows[i] = i % 100 < 70;
        var invoiceSlices = InvoicePdfWindow.SliceRows(rows, 500);
        // The slices must cover all 1500 rows, none may exceed 500, and every slice after the
        // first must start between 99 and 160.
        check("short driver paper paginates all invoice rows without clipping",
            invoiceSlices.Sum(x => x.Rows) == rows.Length && invoiceSlices.All(x => x.Rows <= 500) &&
            invoiceSlices.Skip(1).All(x => x.Start >= 99 && x.Start <= 160));
        // A limit of 2000 exceeds the 1500 rows, so one slice is expected.
        check("long roll paper retains a single invoice page",
            InvoicePdfWindow.SliceRows(rows, 2000).Length == 1);
        // 72 mm converted to 96-per-inch units is about 272.13.
        InvoicePdfWindow.ValidateRollMedia(72 / 25.4 * 96, 200);
        check("POS-80C supported 72mm driver media accepts an 80mm invoice",
            true);
        // 210 mm, the A4 width, is about 793.7 units. A NaN width and an infinite length are
        // expected to be rejected as well.
        check("invoice rejects A4 substitution and nonfinite roll geometry",
            RollMediaIsRejected(210 / 25.4 * 96, 1100) &&
            RollMediaIsRejected(double.NaN, 500) &&
            RollMediaIsRejected(302, double.PositiveInfinity));
        // With the imageable area starting at 4 and 245 wide, the scaled ink must stay between 4
        // and 249.01 while Scale stays at 0.85 or more.
        var narrowPlacement = InvoicePdfWindow.HorizontalPlacement(302.36, 640, 70, 568, 4, 245);
        // The upper bound 249.01 is the imageable start 4 plus its width 245, with 0.01 of slack.
        check("narrow driver imageable area reduces shift before clipping ink",
            narrowPlacement.Scale >= .85 &&
                narrowPlacement.Offset + 33.070625 * narrowPlacement.Scale >= 4 &&
                narrowPlacement.Offset + 268.8169375 * narrowPlacement.Scale <= 249.01);
        var invoiceTests = new InvoiceTestsPanel();
        invoiceTests.PreviewProof(check);
        // The invoice test workspace is sized to 1280x720 and checked in both themes, and the
        // finally block restores the saved theme.
        var invoiceTestWindow = new Window { Owner = this, Content = invoiceTests,
            Width = 1280, Height = 720, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        invoiceTestWindow.Show();
        try
        {
            foreach (var light in new[] { false, true })
            {
                PosTheme.SetLight(light);
                await Task.Delay(180);
                invoiceTestWindow.UpdateLayout();
                CaptureQaPresentation(invoiceTests, "invoice-tests-" + (light ? "light" : "dark"));
                check($"test invoice workspace fits 1280 pixel POS {light}",
                    invoiceTests.ActualWidth > 1000 && invoiceTests.ActualHeight > 600);
            }
        }
        finally
        {
            invoiceTestWindow.Close();
            PosTheme.SetLight(restoreLight);
        }
        var editor = new ProductEditorWindow(new() { Ean = "ENTER-TEST", Name = "Test", Price = 100, Amount = 1,
            Unit = "db", Category = "Test" }, false, new[] { "Test" }, new PosUser { Role = "chief" }) { Owner = this };
        var saves = 0;
        // The editor's save action is replaced with a counter, so Enter can be tested without
        // saving anything.
        editor.SetSaveForProof(() => { saves++; return Task.CompletedTask; });
        editor.Show();
        await Task.Delay(50);
        // Focus is put on the name field before the synthetic key press, so the event starts from
        // an editable field.
        editor.FocusNameForProof();
        // The KeyEventArgs is built by hand and routed as KeyDownEvent through the editor. Handled
        // must be true after it is raised.
        var enter = new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(editor), Environment.TickCount, Key.Enter)
            { RoutedEvent = Keyboard.KeyDownEvent };
        editor.RaiseEvent(enter);
        check("Enter in product editor invokes existing save path once", saves == 1 && enter.Handled);
        // Once saving is disabled, a second Enter must leave the count at 1.
        editor.DisableSaveForProof();
        editor.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(editor), Environment.TickCount, Key.Enter)
            { RoutedEvent = Keyboard.KeyDownEvent });
        check("Enter with no editable changes cannot save again", saves == 1);
        // The draft is discarded before Close.
        editor.DiscardDraft();
        editor.Close();
    }
}
