/*
 * Runs in-app self-checks for sales-package search and the payment screen, wires invoice options
 * into payment windows, and loads per-catalogue edits from disk. The package check temporarily
 * rewrites one product, the package index and the central catalogue maps. It drives the search
 * list by raising button clicks, then restores every snapshot in finally blocks. The payment check
 * clicks cash and card controls, tests overview grouping and chart hover, and renders thermal
 * labels to PNG files. Invoice setup fetches test configuration and customers, applying them only
 * to the payment window that is still current.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using Jallavan.M2;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

namespace DorleNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Reports each outcome through assert(name, passed). Product fields, package index, cart
    /// lines, their quantities, search text, search state, stock and product count are snapshotted
    /// first so both finally blocks can put them back.
    /// </summary>
    async Task VerifyPackageSearchForQa(Action<string, bool> assert)
    {
        const int packageQuantity = 6;
        // First throws if no product has a DRS store record, so the check needs at least one such
        // product.
        var product = _products.First(p => Jallavan.QaCheckout.QaSession.Store.Products.TryGetValue(p.Ean, out var record) && record.Drs);
        var (originalName, originalPackageCode, originalQuantity, originalCodes) =
            (product.Name, product.PackageEan, product.PackageQuantity, product.SearchBarcodes);
        var priorPackages = qaPackages;
        var previousCart = _cart.ToArray();
        // Quantities are kept apart from the line objects because clicks change Quantity on those
        // same objects; the outer finally writes these values back.
        var previousQuantities = previousCart.ToDictionary(line => line, line => line.Quantity);
        var previousQuery = ScannerBox.Text;
        var wasSearchOpen = _searchOpen;
        var stock = Jallavan.QaCheckout.QaSession.Store.Stock(product.Ean);
        var productCount = _products.Count;
        try
        {
            product.Name = "Mizse mentes 1.5L";
            product.PackageEan = "MIZSE-PACK-006";
            product.PackageQuantity = 6;
            product.SearchBarcodes = ["MIZSE-PACK-006", "MIZSE-CRATE-024"];
            // Case-insensitive keys let lower-case or mixed-case package codes find the same
            // entry.
            qaPackages = new(StringComparer.OrdinalIgnoreCase)
            {
                ["MIZSE-PACK-006"] = new(product.Ean, "MIZSE-PACK-006", 6, "pack"),
                ["MIZSE-CRATE-024"] = new(product.Ean, "MIZSE-CRATE-024", 24, "crate")
            };
            OpenSearch();
            ScannerBox.Text = "mizse mentes";
            RefreshProducts();
            // The pause and UpdateLayout give the list time to build its item containers before
            // tiles and buttons are read.
            await Task.Delay(200);
            ProductList.UpdateLayout();
            var packages = ProductList.Items.OfType<SalesPackageTile>().ToList();
            assert("sales name search shows primary unit plus distinct six and twenty-four packs",
                ProductList.Items.OfType<Product>().Single() == product &&
                packages.Count == 2 && packages.Select(p => p.Quantity).Order().SequenceEqual([6, 24]));
            assert("package tiles show aggregate package price and unit count",
                packages.All(p => p.PriceText == $"{product.Price * p.Quantity:N0} Ft" &&
                    p.Caption.Contains(p.Quantity.ToString())));
            // The menu path (final argument false) must still yield only the unit product, and the
            // product list must not have grown from the package tiles.
            assert("product menu search still contains only the primary product",
                ProductBrowserRules.Select(_products, _sales, new HashSet<string>(), "mizse mentes", false)
                    .Single() == product && _products.Count == productCount);
            CaptureQaPresentation((FrameworkElement)Content, "sales-search-unit-pack-crate");

            // The tile button is found by its Tag reference and 196 width. Clicking the 6-pack,
            // the 24-crate and then the unit adds 6 + 24 + 1 = 31 units.
            foreach (var choice in packages)
                LayoutChildren<Button>(ProductList).First(b => ReferenceEquals(b.Tag, choice) && b.Width == 196).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            LayoutChildren<Button>(ProductList).First(b => ReferenceEquals(b.Tag, product) && b.Width == 196).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            // The baseline comes from the snapshot quantities, because the live lines already hold
            // the post-click counts.
            var previousCount = previousCart.Where(l => !l.IsDrs && l.Ean == product.Ean).Sum(l => previousQuantities[l]);
            assert("clicking both packs and unit adds thirty-one units to original SKU",
                _cart.Where(l => !l.IsDrs && l.Ean == product.Ean).Sum(l => l.Quantity) == previousCount + 31 &&
                !_cart.Any(l => l.Ean == "MIZSE-PACK-006" || l.Ean == "MIZSE-CRATE-024"));
            var drs = Jallavan.QaCheckout.QaSession.Store.Products[product.Ean];
            // With DrsUnits 1, at least 31 fee units are expected; ">=" allows DRS lines at that
            // fee that were already in the cart.
            assert("package selection uses existing DRS calculation and keeps search keyword",
                _cart.Where(l => l.IsDrs && l.OriginalPrice == drs.Fee).Sum(l => l.Quantity) >= 31 * drs.DrsUnits &&
                ScannerBox.Text == "mizse mentes");
            assert("basket package selection does not prematurely move durable stock",
                Jallavan.QaCheckout.QaSession.Store.Stock(product.Ean) == stock);
            ScannerBox.Text = "MIZSE-PACK-006";
            RefreshProducts();
            assert("exact package code search selects only that package",
                ProductList.Items.Count == 1 && ProductList.Items[0] is SalesPackageTile tile &&
                tile.Quantity == 6);
            ScannerBox.Text = product.Ean;
            RefreshProducts();
            assert("exact primary code search remains one unit result",
                ProductList.Items.Count == 1 && ReferenceEquals(ProductList.Items[0], product));
            assert("package edit action resolves to original product editor",
                SalesTileProduct(packages[0]) == product);
            // The nested block switches to the central catalogue. It empties qaPackages so that
            // only centralCards and centralScans can produce package tiles.
            var previousCentralCard = centralCards.GetValueOrDefault(product.Ean);
            var previousCentralScans = new Dictionary<string, (Product Product, int Multiplier)>(centralScans,
                StringComparer.OrdinalIgnoreCase);
            var previousOverrides = qaPackages;
            try
            {
                qaPackages = [];
                // The card declares a UNIT mapping plus two PACK mappings (6 and 24), which search
                // must expand into exactly two tiles.
                centralCards[product.Ean] = new(Guid.NewGuid(), product.Name, product.Price, product.Category, product.Ean,
                    product.HasDrs, null, 50, 0, 1, "db", 1, null, "MIZSE-PACK-006", packageQuantity, 1,
                    [new(product.Ean, "UNIT", 1, true), new("MIZSE-PACK-006", "PACK", 6, true),
                     new("MIZSE-CRATE-024", "PACK", 24, true)],
                    false, null, null, null, 0, 0, false);
                centralScans["MIZSE-PACK-006"] = (product, 6);
                centralScans["MIZSE-CRATE-024"] = (product, 24);
                var liveMapped = SalesSearchResults("mizse mentes").OfType<SalesPackageTile>().ToArray();
                assert("live catalogue multiple PACK mappings expand once alongside the unit",
                    liveMapped.Length == 2 && liveMapped.Select(t => t.Quantity).Order().SequenceEqual([6, 24]));
                // After the earlier 31 units, one more 6-pack gives previousCount + 37. Single
                // also requires that a single non-DRS line holds this EAN.
                AddSalesPackage(liveMapped.Single(t => t.ScanCode == "MIZSE-PACK-006"));
                assert("live catalogue pack tile follows same quantity as barcode scanner",
                    _cart.Single(l => !l.IsDrs && l.Ean == product.Ean).Quantity == previousCount + 37);
                // Remapping the pack code to 12 while the card still says 6 shows that the tile
                // quantity and price follow centralScans.
                centralScans["MIZSE-PACK-006"] = (product, 12);
                var reconciledPackage = SalesSearchResults("mizse mentes").OfType<SalesPackageTile>()
                    .Single(t => t.ScanCode == "MIZSE-PACK-006");
                assert("package display uses current scanner mapping after quantity refresh",
                    reconciledPackage.Quantity == 12 && reconciledPackage.PriceText == $"{product.Price * 12:N0} Ft");
            }
            finally
            {
                // Restores the original card, or removes it if there was none before.
                if (previousCentralCard == null) centralCards.Remove(product.Ean);
                else centralCards[product.Ean] = previousCentralCard;
                // Restores the contents in place, which drops the two test codes.
                centralScans.Clear();
                foreach (var scan in previousCentralScans) centralScans[scan.Key] = scan.Value;
                qaPackages = previousOverrides;
            }
        }
        finally
        {
            (product.Name, product.PackageEan, product.PackageQuantity, product.SearchBarcodes) =
                (originalName, originalPackageCode, originalQuantity, originalCodes);
            qaPackages = priorPackages;
            // Rebuilds the cart from the snapshot lines, resetting each quantity changed by the
            // clicks.
            _cart.Clear();
            foreach (var previousLine in previousCart)
            {
                previousLine.Quantity = previousQuantities[previousLine];
                _cart.Add(previousLine);
            }
            // Closes search only if it was closed before the check began.
            if (!wasSearchOpen) CloseSearch();
            ScannerBox.Text = previousQuery;
            RefreshProducts();
            RefreshTotals();
        }
    }

    /// <summary>
    /// Does nothing unless all three central services are present. Both lists are fetched first,
    /// then applied only if this window is still _payment, since a newer payment may have opened
    /// during the awaits. Any failure is logged as a smoke event with the exception type name, and
    /// the window is left unconfigured.
    /// </summary>
    async Task ConfigurePaymentInvoices(PaymentWindow payment)
    {
        if (centralQa == null || centralScope == null || centralSales == null) return;
        try
        {
            var cachedTests = await centralQa.InvoiceTestsAsync(centralScope, "LIST", null, null, default, false, null, null);
            var customers = await centralQa.CustomersAsync(centralScope, "LIST", null);
            if (ReferenceEquals(_payment, payment))
            {
                // The invoice step of this payment checks its buyer against these lists.
                cache = cachedTests; this.customers = customers;
                // Delivery invoices need Enabled and DeliveryEnabled, plus either LIVE mode or
                // CartTrialEnabled. Buyers are the companies that are not deleted, sorted by name.
                payment.ConfigureDeliveryInvoices(cachedTests.Config.Enabled && (cachedTests.Config.Mode == "LIVE" || cachedTests.Config.CartTrialEnabled) && cachedTests.Config.DeliveryEnabled,
                    customers.Items.Select(c => c.Customer).Where(c => !c.IsDeleted && c.IsCompany).OrderBy(c => c.Name).ToArray(),
                    (sale, buyer, delivery, saveNew) => PrepareInvoiceAsync(buyer, saveNew, sale, delivery),
                    CustomerTax);
                payment.SetInvoiceMode(cachedTests.Config.Mode, cachedTests.Config.LiveTransferEnabled);
            }
        }
        catch (Exception exception) { Jallavan.M2.Smoke.Event("PAYMENT_INVOICE_OPTIONS_UNAVAILABLE", exception.GetType().Name); }
    }
    /// <summary>
    /// Awaits each owned payment window in turn, so their fetches do not overlap.
    /// </summary>
    async Task SyncPaymentInvoices()
    {
        foreach (var window in OwnedWindows.OfType<PaymentWindow>()) await ConfigurePaymentInvoices(window);
    }
    /// <summary>
    /// Each step fails through QaStore.Require with the given code. The theme is switched to dark
    /// part way through and set back to light before the revenue and label checks.
    /// </summary>
    async Task VerifyPaymentPolishAndLabels(PaymentWindow payment)
    {
        const int roundingAdjustment = 2;
        // A preview click on "12345" must select all five characters, so the first keypad digit
        // replaces the amount ("7") and the next one appends ("78").
        payment.CashButton.RaiseEvent(new(Button.ClickEvent)); payment.CashInput.Text = "12345";
        payment.CashInput.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, 0, MouseButton.Left){RoutedEvent=UIElement.PreviewMouseLeftButtonDownEvent});
        Jallavan.QaCheckout.QaStore.Require(payment.CashInput.SelectionLength == 5,"CASH_AMOUNT_SINGLE_CLICK_SELECTS_ALL");
        ((Button)payment.CashKeypad.Children[0]).RaiseEvent(new(Button.ClickEvent));
        Jallavan.QaCheckout.QaStore.Require(payment.CashInput.Text=="7","ONSCREEN_DIGIT_REPLACES_SELECTED_AMOUNT");
        ((Button)payment.CashKeypad.Children[1]).RaiseEvent(new(Button.ClickEvent));
        Jallavan.QaCheckout.QaStore.Require(payment.CashInput.Text=="78","FOLLOWING_ONSCREEN_DIGIT_APPENDS_NORMALLY");
        payment.CashInput.Clear();
        // An empty amount must leave Confirm disabled rather than reuse the earlier received
        // value.
        Jallavan.QaCheckout.QaStore.Require(!payment.ConfirmButton.IsEnabled,"EMPTY_CASH_AMOUNT_CANNOT_REUSE_PREVIOUS_RECEIVED_VALUE");
        payment.CardButton.RaiseEvent(new(Button.ClickEvent));
        // The selected method shares Confirm's background, and the other one uses the neutral
        // #293747 brush.
        Jallavan.QaCheckout.QaStore.Require(payment.CardButton.Background==payment.ConfirmButton.Background &&
            payment.CashButton.Background==PosDesign.Brush("#293747"),"LIGHT_SELECTED_CARD_GREEN_AND_INACTIVE_CASH_THEME_NEUTRAL");
        PosTheme.SetLight(false); payment.CashButton.RaiseEvent(new(Button.ClickEvent));
        Jallavan.QaCheckout.QaStore.Require(payment.CashButton.Background==payment.ConfirmButton.Background &&
            payment.CardButton.Background==PosDesign.Brush("#293747"),"DARK_SELECTED_CASH_GREEN_AND_INACTIVE_CARD_THEME_NEUTRAL");
        payment.CardButton.RaiseEvent(new(Button.ClickEvent));
        Jallavan.QaCheckout.QaStore.Require(payment.CardButton.Background == payment.ConfirmButton.Background,"DARK_SELECTED_CARD_USES_SAME_PAYMENT_GREEN");
        PosTheme.SetLight(true);
        // DRS lines of 3 and -1 at 50 net to quantity 2 and revenue 100. The rounding adjustment
        // of 2 must not show up in the DRS group.
        var cashRounded = new SaleRecord { Total = 403, RoundingAdjustment = roundingAdjustment, Lines =
        [
            new CartLine { Ean = "P", Quantity = 1, OriginalPrice = 301 },
            new() { IsDrs = true, Quantity = 3, OriginalPrice = 50 },
            new() { IsDrs = true, Quantity = -1, OriginalPrice = 50 }
        ]};
        var groups = OverviewGroupRevenue.Calculate([cashRounded], [new Product { Ean = "P", Category = "QA" }]);
        Jallavan.QaCheckout.QaStore.Require(groups.Single(x => x.Fee).Name == "DRS" &&
            groups.Single(x => x.Fee).Quantity == 2 && groups.Single(x => x.Fee).Revenue == 100,
            "DRS_GROUP_SHOWS_NET_QUANTITY_AND_EXCLUDES_CASH_ROUNDING");
        // By revenue "Expensive" wins (1000 against 100), but by quantity "Many" wins (10 against
        // 1); the check expects "Many" first.
        var volume = new SaleRecord { Total = 1100, Lines =
        [
            new() { Ean = "HIGH_PRICE", Quantity = 1, OriginalPrice = 1000 },
            new() { Ean = "HIGH_COUNT", Quantity = 10, OriginalPrice = 10 }
        ]};
        var volumeGroups = OverviewGroupRevenue.Calculate([volume],
            [new Product { Ean = "HIGH_PRICE", Category = "Expensive" }, new Product { Ean = "HIGH_COUNT", Category = "Many" }]);
        Jallavan.QaCheckout.QaStore.Require(volumeGroups[0].Name == "Many" && volumeGroups[0].Quantity == 10,
            "OVERVIEW_GROUPS_RANK_BY_QUANTITY_RATHER_THAN_REVENUE");
        // Slice values 10 and 30; one probe point lands in each slice and one in the hole, which
        // must return null.
        var chart = new DonutChart(new List<(string, double)> { ("A", 10d), ("B", 30d) }, false, "Ft");
        EnsureDesignPreviewMeasured(chart);
        Jallavan.QaCheckout.QaStore.Require(chart.HoverDescriptionAt(new(215, 65)) == "A\n10 Ft" &&
            chart.HoverDescriptionAt(new(80, 120)) == "B\n30 Ft" && chart.HoverDescriptionAt(new(160, 120)) == null,
            "DONUT_HOVER_IDENTIFIES_GROUP_REVENUE_AND_IGNORES_CENTER_HOLE");
        var hourly = new HourChart([new SaleRecord{CreatedAt=DateTime.Today.AddHours(8),Total=100}]);
        EnsureDesignPreviewMeasured(hourly);
        // The probes fall at half a bar width past barX (the revenue bar) and at one and a half
        // widths (the order-count bar next to it).
        var barX = 126.66666666666667;
        var barWidth = 3.2583333333333337;
        Jallavan.QaCheckout.QaStore.Require(hourly.HoverDescriptionAt(new(barX + barWidth / 2, 110))?.Contains("100 Ft") == true &&
            hourly.HoverDescriptionAt(new(barX + barWidth * 1.5, 110))?.Contains("1") == true &&
            hourly.HoverDescriptionAt(new(0, 0)) == null, "HOURLY_HOVER_DISTINGUISHES_REVENUE_AND_ORDER_BARS");
        await MenuWindow.VerifyQuickNumbersForQa(this, _storage);
        // The cases cover a plain item, a DRS item, a very long accented name and a negative
        // price.
        foreach(var (fileName,productName,ean,price,grams,unit,drs) in new (string,string,string?,decimal,decimal,string,bool)[]
        {
            ("label-baci","baci meggyes","5998400315327",3250,250,"g",false),
            ("label-drs","Coca Cola Original 0.5L DRS","59969259",440,500,"ml",true),
            ("label-long","NAGYON HOSSZÚ TERMÉKNÉV ÁRVÍZTŰRŐ TÜKÖRFÚRÓGÉP DRS","5993330000145",123456,1500,"ml",true),
            ("label-negative","Visszaváltható üveg","999990099999",-150,1,"db",false)
        })
        {
            var card=ThermalLabelPrinter.CreateLabel(productName,ean,price,grams,unit,drs);
            // The print visual is 272 wide and as tall as the card.
            var visual=ThermalLabelPrinter.CreatePrintVisual(card,272d,card.Height);
            var body=(Grid)card.Children[0];
            var bodyBounds = body.TransformToAncestor(visual).TransformBounds(new Rect(0,0,body.ActualWidth,body.ActualHeight));
            // The body's centre must sit within 0.01 of the visual's centre on both axes, and the
            // body must stay inside the visual's width.
            Jallavan.QaCheckout.QaStore.Require(Math.Abs(bodyBounds.X+bodyBounds.Width/2-visual.Width/2)<.01 &&
                Math.Abs(bodyBounds.Y+bodyBounds.Height/2-visual.Height/2)<.01 &&
                bodyBounds.Left>=0 && bodyBounds.Right<=visual.Width+.01,
                "LABEL_CENTERED_WITH_PRINTER_HARD_MARGINS_"+fileName);
            // Three times the pixel size at 288 DPI (3 × 96) keeps the layout scale while
            // rendering a sharper preview image.
            var bitmap=new System.Windows.Media.Imaging.RenderTargetBitmap((int)Math.Ceiling(visual.Width*3),(int)Math.Ceiling(visual.Height*3),288,288,PixelFormats.Pbgra32);
            bitmap.Render(visual);
            var encoder=new System.Windows.Media.Imaging.PngBitmapEncoder();encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
            // The PNG goes into the directory of the categories file; an existing file of the same
            // name is replaced.
            using(var stream=File.Create(Path.Combine(Path.GetDirectoryName(_storage.CategoriesPath)!,fileName+".png")))encoder.Save(stream);
        }
    }
    /// <summary>
    /// Both file names are built from the digest in the application directory. The newer
    /// catalogue-edits file wins; the legacy file is read only when it is absent. If neither
    /// exists, qaEdits keeps its current value. After loading, the package index is rebuilt,
    /// renames are applied, categories are resolved and details are replayed, in that order.
    /// </summary>
    internal void LoadQaPackages(string catalogueDigest)
    {
        var legacyPath = Path.Combine(AppContext.BaseDirectory, "package-overrides-" + catalogueDigest + ".json");
        qaPackagePath = Path.Combine(AppContext.BaseDirectory, "catalogue-edits-" + catalogueDigest + ".json");
        MenuLogoButton.IsEnabled = true;
        if (File.Exists(qaPackagePath))
        {
            // A file that deserializes to null stops loading with InvalidDataException.
            qaEdits = JsonSerializer.Deserialize<QaCatalogueEdits>(File.ReadAllText(qaPackagePath))
                      ?? throw new InvalidDataException("Catalogue settings are empty.");
        }
        else if (File.Exists(legacyPath))
        {
            var legacy = JsonSerializer.Deserialize<QaPackage[]>(File.ReadAllText(legacyPath)) ?? [];
            // The legacy file keeps only entries of kind "pack"; with leaves the other edit fields
            // unchanged.
            qaEdits = qaEdits with { Packages = legacy.Where(package => package.Kind == "pack").ToArray() };
        }
        qaPackages = BuildQaPackageIndex(qaEdits.Packages);
        RecoverQaIllatszerGroup();
        ApplyQaGroupRenames(qaEdits.GroupRenames ?? []);
        // Each category is replaced in its own slot, so order and count stay the same.
        for (var index = 0; index < _categories.Count; index++)
            _categories[index] = ResolveQaGroup(_categories[index], qaEdits.GroupRenames ?? []);
        foreach (var detail in qaEdits.Details) ApplyQaDetails(detail, true);
    }
}
