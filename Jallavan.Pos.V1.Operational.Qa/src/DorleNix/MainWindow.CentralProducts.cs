/*
 * Handles the main point-of-sale window's work with central catalogue products. Receipt settings
 * and product deletions are sent through the central mutation call, and a deleted product is then
 * purged from every local lookup table. The file also toggles fullscreen and builds sales search
 * results that mix product tiles with package tiles. A QA routine hosts a MenuWindow over
 * synthetic sales and checks its layout, totals, calendar and ranking paging. The methods share
 * centralCards keyed by scan code, centralScans, qaPackages and _byEan, and centralSavePending
 * keeps deletes from overlapping with another save.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Jallavan.M2;

namespace DorleNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Expected calendar weekday headers in Monday-first order; the QA check keeps the distinct
    /// matching texts in display order and compares them to this array.
    /// </summary>
    private static readonly string[] VietnameseWeekdayLabels = { "T2", "T3", "T4", "T5", "T6", "T7", "CN" };

    /// <summary>
    /// Refuses unless the connection status is exactly ONLINE. Each call sends a fresh operationId,
    /// and it throws if the response carries no receipt settings. The profile that is cached and
    /// returned is the one Central sends back, not the argument.
    /// </summary>
    private async Task<ReceiptProfile> SaveReceiptSettingsAsync(ReceiptProfile profile)
    {
        if (centralConnectionStatus != "ONLINE") throw new InvalidOperationException(UiLanguage.Choose("A beállítás mentéséhez kapcsolódjon a Centralhoz.", "Kết nối Central để lưu cấu hình biên lai dùng chung."));
        var saved = (await centralQa.MutateAsync(centralScope, "RECEIPT_SETTINGS_SAVE", Guid.Empty, new { profile, operationId = Guid.NewGuid() }, null)).ReceiptSettings ?? throw new InvalidOperationException("Central chưa xác nhận cấu hình biên lai.");
        PosPreferences.CacheReceipt(saved);
        // Sets the refresh request, then awaits the offline preparation, so the save completes
        // only after that preparation has run.
        offlineAuthorityRefreshRequested = true;
        await PrepareOfflineAuthorityAsync();
        return saved;
    }

    /// <summary>
    /// Entering fullscreen records the window state, style and resize mode, and leaving restores
    /// all three, so the window returns to exactly its earlier chrome.
    /// </summary>
    private void ToggleFullscreen_Click(object sender, RoutedEventArgs e)
    {
        if (!fullscreen)
        {
            beforeFullscreenState = WindowState;
            beforeFullscreenStyle = WindowStyle;
            beforeFullscreenResize = ResizeMode;
            // Drops to Normal before removing the border and maximizing again, so the maximize is
            // applied while the borderless style is in effect.
            WindowState = WindowState.Normal;
            WindowStyle = WindowStyle.None;
            ResizeMode = ResizeMode.NoResize;
            WindowState = WindowState.Maximized;
        }
        else
        {
            // Leaves maximized through Normal before putting the border back, then reapplies the
            // saved state; a window that was Maximized before fullscreen comes back Maximized with
            // its border.
            WindowState = WindowState.Normal;
            WindowStyle = beforeFullscreenStyle;
            ResizeMode = beforeFullscreenResize;
            WindowState = beforeFullscreenState;
        }
        // The flag flips only after the window properties change, and the button glyph and tooltip
        // below read the new value.
        fullscreen = !fullscreen;
        FullscreenButton.Content = fullscreen ? "\uE73F" : "\uE740";
        FullscreenButton.ToolTip = UiLanguage.Choose(fullscreen ? "Teljes képernyő bezárása (F11)" : "Teljes képernyő (F11)", fullscreen ? "Thoát toàn màn hình (F11)" : "Toàn màn hình (F11)");
    }

    /// <summary>
    /// Guards run in order: user confirmation (skipped when confirm is false), central connection,
    /// card lookup (an unknown EAN returns silently), cart check, then no save already pending. The
    /// pending flag is cleared in finally, so the status display recovers even when the mutation
    /// throws.
    /// </summary>
    private async Task ConfirmDeleteProductAsync(Product product, bool confirm = true)
    {
        if (confirm && MessageBox.Show(this, UiLanguage.Choose("Törli a következő terméket: " + product.Name + "? A régi blokkok megmaradnak.", "Xóa mặt hàng “" + product.Name + "”? Các biên lai đã chốt vẫn được giữ lại."), UiLanguage.Choose("Termék törlése", "Xóa mặt hàng"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        if (centralQa == null || centralScope is null) throw new InvalidOperationException(UiLanguage.Choose("A termék törléséhez Central kapcsolat szükséges.", "Kết nối Central để xóa mặt hàng."));
        if (!centralCards.TryGetValue(product.Ean, out var card)) return;
        if (_cart.Any(line => line.Ean == product.Ean)) throw new InvalidOperationException(UiLanguage.Choose("A termék a jelenlegi kosárban van. Előbb fejezze be a kosarat.", "Mặt hàng đang trong giỏ hiện tại. Hoàn tất giỏ hoặc xóa dòng đó trước khi xóa mặt hàng."));
        if (centralSavePending) throw new InvalidOperationException(UiLanguage.Choose("Várja meg a mentést.", "Đợi thao tác lưu hiện tại hoàn tất."));
        centralSavePending = true;
        RefreshCentralStatus();
        try
        {
            // A card keeps its operation id until a delete succeeds; if the mutation throws, the
            // entry stays, so a retry for the same card resends the same id.
            if (!productRemovalOperations.TryGetValue(card.Id, out var operationId)) productRemovalOperations[card.Id] = operationId = Guid.NewGuid();
            // expectedVersion carries the version known locally for the card.
            await centralQa.MutateAsync(centralScope, "DELETE", card.Id, new { name = "", replacementId = (Guid?)null, quantity = 0, active = false, expectedVersion = card.Version, operationId }, null);
            // Local state changes only after the central call returns without throwing.
            ApplyRemovedProduct(card.Id);
            productRemovalOperations.Remove(card.Id);
            DrainOfflineSalesAsync();
            offlineAuthorityRefreshRequested = true;
            // The offline preparation is started but not awaited, so the delete finishes as soon
            // as the local state is updated.
            _ = PrepareOfflineAuthorityAsync();
        }
        finally
        {
            centralSavePending = false;
            RefreshCentralStatus();
        }
    }

    /// <summary>
    /// One product id can own several scan codes. Every code whose card has this id is handled: the
    /// local product is flagged deleted rather than dropped from _byEan, the card is removed, and
    /// any package keyed by the code or pointing at it is removed too. Indexes and product views
    /// are then rebuilt, including an open MenuWindow.
    /// </summary>
    private void ApplyRemovedProduct(Guid id)
    {
        removedCentralProducts.Add(id);
        centralProducts.Remove(id);
        // The codes are snapshotted with ToArray because the loop removes entries from
        // centralCards, and changing a Dictionary while enumerating it throws.
        var codes = centralCards.Where(x => x.Value.Id == id).Select(x => x.Key).ToArray();
        foreach (var code in codes)
        {
            if (_byEan.TryGetValue(code, out var removed)) removed.IsDeleted = true;
            centralCards.Remove(code);
            qaPackages.Remove(code);
            foreach (var package in qaPackages.Where(x => x.Value.ProductEan == code).Select(x => x.Key).ToArray()) qaPackages.Remove(package);
        }
        // Scans are purged by the deleted flag, not by code, so any scan still pointing at a
        // product flagged deleted is also removed.
        foreach (var scan in centralScans.Where(x => x.Value.Item1.IsDeleted).Select(x => x.Key).ToArray()) centralScans.Remove(scan);
        RebuildBarcodeIndex();
        RefreshProducts();
        if (Content is MenuWindow menu) menu.RefreshRemoteProducts();
    }

    private async Task VerifyOverviewLayoutForQa(Action<string, bool> assert)
    {
        // Builds 72 products across 14 categories, each sold once. Quantity is -1 when i%11==0
        // (seven returns: i=0,11,…,66), otherwise i%6+1, and i%5==0 gives 10% off; for example,
        // i=3 sells 4 at 130. Each sale also carries a DRS line of the same quantity at 50.
        var products = Enumerable.Range(0, 72).Select(i => new Product { Ean = $"OVERVIEW-{i:000}", Name = $"Coca Cola preview {i:00} · long product name", Category = $"Group {i % 14:00}", Price = 100 + i * 10, Amount = 1, Unit = "db" }).ToList();
        var sales = products.Select((p, i) =>
        {
            var line = new CartLine { Ean = p.Ean, Name = p.Name, Quantity = i % 11 == 0 ? -1 : i % 6 + 1, OriginalPrice = p.Price, DiscountPercent = i % 5 == 0 ? 10 : 0 };
            var drs = new CartLine { Ean = "DRS", Name = "DRS", Quantity = line.Quantity, OriginalPrice = 50, IsDrs = true };
            return new SaleRecord
            {
                Id = $"OVERVIEW-SALE-{i}",
                CreatedAt = DateTime.Today.AddHours(7 + i % 13),
                TerminalId = $"POS{i % 3 + 1:00}",
                EmployeeId = i % 9 + 1,
                EmployeeName = $"Employee {i % 9 + 1}",
                PaymentMethod = i % 2 == 0 ? "Készpénz" : "Bankkártya",
                Total = line.Total + drs.Total,
                Lines = [line, drs]
            };
        }).ToList();
        // This serialized snapshot is compared at the end to show that the presentation did not
        // alter the sales.
        var before = JsonSerializer.Serialize(sales);
        var priorTheme = PosTheme.IsLight;
        var menu = new MenuWindow(sales, products, null, null, _storage, new PosUser { Role = "manager" });
        var host = new Window { Owner = this, Content = menu, Width = 1280, Height = 720, WindowStyle = WindowStyle.None, ResizeMode = ResizeMode.NoResize, WindowStartupLocation = WindowStartupLocation.CenterOwner };
        host.Show();
        try
        {
            foreach (var light in new[] { false, true })
            {
                PosTheme.SetLight(light);
                foreach (var size in new[] { new Size(1280, 720), new Size(1920, 1080) })
                {
                    host.Width = size.Width;
                    host.Height = size.Height;
                    // Waits after each resize before measuring so the layout can settle.
                    await Task.Delay(350);
                    host.UpdateLayout();
                    var label = $"{(int)size.Width}x{(int)size.Height}-" + (light ? "light" : "dark");
                    assert("overview scrolls as one page without panel scrollbars " + label, menu.OverviewScroller.VerticalScrollBarVisibility == ScrollBarVisibility.Auto && !LayoutChildren<ScrollViewer>(menu.OverviewLayout).Any(v => v.ScrollableHeight > 1 && v.VerticalScrollBarVisibility == ScrollBarVisibility.Auto));
                    assert("overview halves remain equal " + label, Math.Abs(menu.OverviewLeft.ActualWidth - menu.OverviewRanking.ActualWidth) < 1);
                    // The rows times row height plus the header must fit the grid's actual height,
                    // within 1 pixel.
                    assert("overview table rows have space without clipping " + label, menu.TopProductsGrid.Items.Count * menu.TopProductsGrid.RowHeight + menu.TopProductsGrid.ColumnHeaderHeight <= menu.TopProductsGrid.ActualHeight + 1);
                    // Expected texts are recomputed from the sales with N0 formatting; the item
                    // count leaves out DRS lines and sums EffectiveQuantity.
                    assert("overview revenue cash card and item totals unchanged " + label,
                        menu.RevenueText.Text == $"{sales.Sum(s => s.Total):N0} Ft"
                        && menu.CashText.Text == $"{sales.Where(s => s.PaymentMethod == "Készpénz").Sum(s => s.Total):N0} Ft"
                        && menu.ItemsText.Text == sales.Sum(s => s.Lines.Where(l => !l.IsDrs).Sum(l => l.EffectiveQuantity)).ToString("0.######"));
                    CaptureQaPresentation(menu, "overview-balanced-" + label);
                    CaptureQaPresentation(menu.OverviewLayout, "overview-content-" + label);
                }
                menu.FromDate.IsDropDownOpen = true;
                await Task.Delay(100);
                menu.FromDate.ApplyTemplate();
                // Opens the date picker and finds its popup by the template part name. The
                // calendar is either the popup's direct child or found inside it.
                var popup = (Popup)menu.FromDate.Template.FindName("PART_Popup", menu.FromDate);
                var calendar = popup.Child as Calendar ?? LayoutChildren<Calendar>(popup.Child).Single();
                calendar.UpdateLayout();
                var weekdays = LayoutChildren<TextBlock>(calendar).Select(t => t.Text).Where(t => VietnameseWeekdayLabels.Contains(t)).Distinct().ToArray();
                // Writes the calendar texts and their languages to a JSON file; the light pass
                // overwrites the file from the dark pass.
                File.WriteAllText(Path.Combine(CandidatePaths.Root, "calendar-diagnostic.json"), JsonSerializer.Serialize(new { Vietnamese = UiLanguage.Vietnamese, Language = calendar.Language.IetfLanguageTag, Texts = LayoutChildren<TextBlock>(calendar).Select(t => new { t.Text, Language = t.Language.IetfLanguageTag }).ToArray(), Weekdays = weekdays }));
                assert("Vietnamese calendar weekday labels and Monday first " + light, weekdays.SequenceEqual(VietnameseWeekdayLabels) && calendar.FirstDayOfWeek == DayOfWeek.Monday);
                // The cast requires a ScaleTransform. The scaled size must be at least 300 each
                // way, and DisplayDateEnd must be today.
                var scale = (ScaleTransform)calendar.LayoutTransform;
                assert("large calendar keeps future dates blocked " + light, calendar.ActualWidth * scale.ScaleX >= 300 && calendar.ActualHeight * scale.ScaleY >= 300 && calendar.DisplayDateEnd == DateTime.Today);
                // Renders the calendar through a VisualBrush into a 96 DPI bitmap at its scaled
                // size and saves one PNG per theme.
                var bitmap = new RenderTargetBitmap((int)Math.Ceiling(calendar.ActualWidth * scale.ScaleX), (int)Math.Ceiling(calendar.ActualHeight * scale.ScaleY), 96, 96, PixelFormats.Pbgra32);
                var visual = new DrawingVisual();
                using (var context = visual.RenderOpen())
                {
                    context.DrawRectangle(new VisualBrush(calendar), null, new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight));
                }
                bitmap.Render(visual);
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(Path.Combine(CandidatePaths.Root, "calendar-large-" + (light ? "light" : "dark") + ".png")))
                {
                    encoder.Save(stream);
                }
                menu.FromDate.IsDropDownOpen = false;
            }
            var ranking = new List<MenuWindow.OverviewTopProduct>();
            // Clicks Previous once, then collects pages until Next is disabled; the 100-row cap
            // ends the loop if Next never disables. The check expects exactly 50 rows, ranked 1 to
            // 50, with quantities never increasing.
            menu.TopProductsPrevious.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            do
            {
                ranking.AddRange(menu.TopProductsGrid.Items.Cast<MenuWindow.OverviewTopProduct>());
                if (!menu.TopProductsNext.IsEnabled) break;
                menu.TopProductsNext.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            } while (ranking.Count < 100);
            assert("overview all top fifty rows remain accessible once across pages", ranking.Count == 50 && ranking.Select(e => e.Rank).SequenceEqual(Enumerable.Range(1, 50)) && ranking.Select(e => e.Quantity).SequenceEqual(ranking.Select(e => e.Quantity).OrderByDescending(q => q)));
            // From is set after To to make an inverted range, and the assert expects both dates to
            // end up as the earlier date.
            menu.FromDate.SelectedDate = DateTime.Today.AddDays(-2);
            menu.ToDate.SelectedDate = DateTime.Today.AddDays(-3);
            assert("overview date range keeps original normalization", menu.FromDate.SelectedDate == DateTime.Today.AddDays(-3) && menu.ToDate.SelectedDate == DateTime.Today.AddDays(-3));
            menu.RefreshOverviewDatesButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            assert("overview refresh restores both dates and first ranking page", menu.FromDate.SelectedDate == DateTime.Today && menu.ToDate.SelectedDate == DateTime.Today && menu.TopProductsGrid.Items.Cast<MenuWindow.OverviewTopProduct>().First().Rank == 1);
            assert("overview presentation never changes receipt or sale data", JsonSerializer.Serialize(sales) == before);
        }
        finally
        {
            // The cleanup runs even when an assert callback throws. It closes the host, puts back
            // the earlier theme, and returns activation and focus to the sales screen.
            host.Close();
            PosTheme.SetLight(priorTheme);
            Activate();
            RestoreSalesFocus();
        }
    }

    /// <summary>
    /// Takes up to 120 matches. Each product gets a case-insensitive map of scan code to quantity.
    /// Central PACK or multiplier barcodes come first, skipping the product's own EAN; their
    /// quantity comes from centralScans only when that scan points at this product. QA packages
    /// then overwrite entries, and PackageEan is added only when absent, with a minimum of 1.
    /// </summary>
    private List<object> SalesSearchResults(string query)
    {
        var results = new List<object>();
        foreach (var product in ProductBrowserRules.Select(_products, _sales, new HashSet<string>(), query, false).Take(120))
        {
            var packages = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
            if (centralCards.TryGetValue(product.Ean, out var card))
            {
                foreach (var barcode in card.Barcodes ?? Array.Empty<CentralQaCatalogue.Barcode>())
                {
                    if ((barcode.Role == "PACK" || barcode.Multiplier > 1) && !barcode.Value.Equals(product.Ean, StringComparison.OrdinalIgnoreCase))
                        packages[barcode.Value] = centralScans.TryGetValue(barcode.Value, out var scan) && ReferenceEquals(scan.Item1, product) ? scan.Item2 : ScanQuantity(barcode.Multiplier);
                }
            }
            foreach (var package in qaPackages.Values.Where(p => p.ProductEan.Equals(product.Ean, StringComparison.OrdinalIgnoreCase)))
                packages[package.Barcode] = package.Quantity;
            if (!string.IsNullOrWhiteSpace(product.PackageEan) && !product.PackageEan.Equals(product.Ean, StringComparison.OrdinalIgnoreCase))
                packages.TryAdd(product.PackageEan, Math.Max(1, product.PackageQuantity));
            // When the query is one of the package codes, only that package tile is added, using
            // the stored key's casing, with no plain product tile.
            if (packages.TryGetValue(query, out var quantity))
            {
                results.Add(new SalesPackageTile(product, packages.Keys.First(k => k.Equals(query, StringComparison.OrdinalIgnoreCase)), quantity));
            }
            else
            {
                results.Add(product);
                // Otherwise the product tile is added first. Package tiles follow unless the query
                // equals the product's own EAN or is a central scan of this product with quantity
                // 1. For example, a text query that matches no code shows the product and all its
                // packages.
                if (!product.Ean.Equals(query, StringComparison.OrdinalIgnoreCase) && (!centralScans.TryGetValue(query, out var exact) || !ReferenceEquals(exact.Item1, product) || exact.Item2 != 1))
                    results.AddRange(packages.Select(p => (object)new SalesPackageTile(product, p.Key, p.Value)));
            }
        }
        return results;
    }

    /// <summary>
    /// Maps a result item back to its product; any other object gives null.
    /// </summary>
    private static Product? SalesTileProduct(object item) => item switch
    {
        Product product => product,
        SalesPackageTile tile => tile.Product,
        _ => null
    };

    /// <summary>
    /// Resolves the code in order: central scan, then QA package whose product is in _byEan, then
    /// CheckoutBarcode.Resolve. A DRS quantity of at least 1 is passed only when the resolver's
    /// third value is true and the product has DRS. If nothing resolves, the product list is
    /// refreshed and nothing is added.
    /// </summary>
    private void AddSalesPackage(SalesPackageTile choice)
    {
        if (centralScans.TryGetValue(choice.ScanCode, out var scan))
        {
            AddProduct(scan.Item1, scan.Item2, null);
            return;
        }
        if (qaPackages.TryGetValue(choice.ScanCode, out var package) && _byEan.TryGetValue(package.ProductEan, out var packaged))
        {
            AddProduct(packaged, package.Quantity, null);
            return;
        }
        if (CheckoutBarcode.Resolve(choice.ScanCode, _byEan, _byPackageEan) is { } resolved)
        {
            AddProduct(resolved.Item1, resolved.Item2, resolved.Item3 && resolved.Item1.HasDrs ? Math.Max(1, resolved.Item1.DrsQuantity) : null);
            return;
        }
        RefreshProducts();
    }
}
