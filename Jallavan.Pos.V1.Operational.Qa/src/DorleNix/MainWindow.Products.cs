/*
 * Handles the product and cart side of the sales window. Remote catalogue changes are merged into
 * `_products`, which then feeds the EAN and package-EAN indexes used by scanning and the tile
 * list. Scanned, clicked or open-price items go into `_cart` through `AddProduct` or
 * `TryAddOpenCategory`. Each new line is hooked so that quantity changes rebuild the DRS fee lines
 * and refresh the totals. Keystrokes are buffered into timed bursts and then split into scanner
 * codes, numeric input or category shortcuts.
 */
using Microsoft.Data.Sqlite;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Input;
using System.Windows.Data;
using System.Windows.Threading;
using Jallavan.M2;
using Jallavan.QaCheckout;

namespace DorleNix;
public partial class MainWindow : Window
{
    void AddCartInfoColumn()
    {
        // Loaded can fire more than once, so the header check stops a second info column from
        // being inserted; the badge is shown only when the row's IsAgeRestricted is true.
        Loaded += (_, _) =>
        {
            if (CartGrid.Columns.Any(c => c.Header is TextBlock t && t.Text == "ⓘ")) return;
            var info = new FrameworkElementFactory(typeof(AgeInfoBadge));
            info.SetBinding(VisibilityProperty, new System.Windows.Data.Binding("IsAgeRestricted") { Converter = new System.Windows.Controls.BooleanToVisibilityConverter() });
            CartGrid.Columns.Insert(1, new DataGridTemplateColumn { Header = new TextBlock { Text = "ⓘ", ToolTip = "Thông tin" }, Width = 48, IsReadOnly = true, CellTemplate = new DataTemplate { VisualTree = info } });
        };
    }

    void MergeRemoteProducts(IEnumerable<Product> remote)
    {
        // Duplicate local EANs collapse to the first product, and lookup ignores case.
        var local = _products.GroupBy(x => x.Ean, StringComparer.OrdinalIgnoreCase).ToDictionary(x => x.Key, x => x.First(), StringComparer.OrdinalIgnoreCase);
        foreach (var r in remote)
        {
            // A remote row is skipped while a local change for that EAN is still pending, or when
            // it is older than the saved version. An equal or newer version overwrites the local
            // product.
            if (_sync.HasPending(r.Ean) || _sync.IsOlderThanSaved(r.Ean, r.Version)) continue;
            local.TryGetValue(r.Ean, out var existing);
            if (existing is not null && r.Version < existing.Version) continue;
            // The image hash is always taken from the remote row, but an empty remote image path
            // keeps the local one.
            if (existing is not null) { existing.ImageHash = r.ImageHash; if (!string.IsNullOrEmpty(r.ImagePath)) existing.ImagePath = r.ImagePath; }
            if (existing is null) _products.Add(r);
            else
            {
                existing.Name = r.Name; existing.Price = r.Price; existing.Category = r.Category;
                existing.Amount = r.Amount; existing.Unit = r.Unit;
                // DRS is set either by the remote flag or by "DRS" appearing anywhere in the name.
                existing.HasDrs = r.HasDrs || r.Name.Contains("DRS", StringComparison.OrdinalIgnoreCase);
                existing.WebshopEnabled = r.WebshopEnabled; existing.WebshopCategories = r.WebshopCategories;
                // Package and DRS quantities are clamped to at least 1 and stock to at least 0.
                // SyncedStock is then set to the merged stock, as the baseline for later stock
                // changes.
                existing.PackageEan = r.PackageEan; existing.PackageQuantity = Math.Max(1, r.PackageQuantity);
                existing.DrsQuantity = Math.Max(1, r.DrsQuantity); existing.Stock = Math.Max(0, r.Stock);
                existing.SyncedStock = existing.Stock; existing.Version = r.Version; existing.IsDeleted = r.IsDeleted; existing.IsLocal = false;
            }
        }
        // The indexes are rebuilt before saving and refreshing, so scans see the merged data at
        // once.
        RebuildBarcodeIndex();
        _storage.Save(_storage.ProductsPath, _products);
        RefreshProducts();
        if (Content is MenuWindow menu) menu.RefreshRemoteProducts();
    }

    void LoadProducts(CheckoutCatalogue catalogue)
    {
        _products.AddRange(catalogue.Items.Select(item => item.Projection.CatalogueProduct));
        // The session is initialized before the next line reads stock, because that stock comes
        // from the session store.
        QaSession.Initialize(catalogue.Items);
        foreach (var p in _products) p.Stock = (int)QaSession.Store.Stock(p.Ean);
        _sales.AddRange(QaSession.VisibleSales());
    }

    void RefreshProducts()
    {
        var search = ScannerBox.Text.Trim();
        if (search.Length > 0)
            ProductList.ItemsSource = SalesSearchResults(search);
        else if (_category != "MIND")
        {
            // Only products without a real barcode (blank EAN or the NOEAN: prefix) appear as
            // tiles, capped at 119 so that with the add tile there are at most 120.
            var tile = _products.Where(p => !p.IsDeleted && p.Category == _category && (string.IsNullOrWhiteSpace(p.Ean) || p.Ean.StartsWith("NOEAN:"))).Take(119).ToList();
            tile.Insert(0, new Product { Ean = "__ADD_NO_EAN__", Name = UiLanguage.Choose("＋ Új vonalkód nélküli termék • kép hozzáadása", "＋ Mặt hàng mới không mã • thêm ảnh"), Category = _category });
            ProductList.ItemsSource = tile;
        }
        else ProductList.ItemsSource = Array.Empty<Product>();
        // The empty state is computed after ItemsSource is set, so it reflects the list just
        // assigned.
        ProductEmptyState.Visibility = ProductList.Items.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        ProductBrowserTitle.Text = search.Length > 0 ? UiLanguage.Choose("Keresési eredmények", "Kết quả tìm kiếm") : _category != "MIND" ? _category : UiLanguage.T("TERMÉKEK");
        RefreshCategoryPresentation();
    }


    void RebuildBarcodeIndex()
    {
        _byEan.Clear();
        _byPackageEan.Clear();
        // Deleted products are left out. If two products share a key, the later one in `_products`
        // wins.
        foreach (var product in _products.Where(x => !x.IsDeleted))
        {
            if (!string.IsNullOrWhiteSpace(product.Ean)) _byEan[product.Ean] = product;
            if (!string.IsNullOrWhiteSpace(product.PackageEan)) _byPackageEan[product.PackageEan] = product;
        }
    }

    void AddProduct(Product p, int quantity = 1, int? packageDrsQuantity = null)
    {
        // This fixed EAN is refused outright, with only a status message and a smoke event.
        if (p.Ean == "00000005000000")
        {
            smokeStatus.Text = "DRS BLOCKED: native fee/receipt acceptance pending";
            Smoke.Event("DRS_BLOCKED", p.Ean);
            return;
        }
        // Adding is ignored while a payment is completing or the new-barcode dialog is open.
        if (_payment?.IsCompleting == true || _newBarcode?.IsVisible == true) return;
        DismissSalePopup();
        quantity = Math.Max(1, quantity);
        // Integer DRS units per cart item: a package of 6 with DrsQuantity 6 gives 6/6 = 1. A
        // plain add with no package value gives quantity/quantity = 1.
        var units = p.HasDrs ? Math.Max(1, (packageDrsQuantity ?? quantity) / quantity) : 1;
        // Only a line with positive quantity is merged into, so lines at zero or below are left
        // alone and a new line is created.
        var existing = _cart.FirstOrDefault(x => x.Ean == p.Ean && x.Quantity > 0);
        if (existing != null)
        {
            existing.HasDrsFee |= p.HasDrs;
            existing.DrsUnitsPerItem = units;
            existing.Quantity += quantity;
        }
        else
        {
            existing = new() { Ean = p.Ean, Name = p.Name, OriginalPrice = p.Price, Quantity = quantity, HasDrsFee = p.HasDrs, DrsUnitsPerItem = units, ImagePath = p.ImagePath };
            HookLine(existing);
            var index = _cart.ToList().FindIndex(x => x.IsDrs);
            // New lines go in before the first DRS line, which keeps the DRS fee lines at the
            // bottom of the cart.
            if (index < 0) _cart.Add(existing); else _cart.Insert(index, existing);
        }
        UpdateDrsLine();
        // The image is fetched in the background and not awaited, only in central mode and when
        // the product has no image path.
        if (centralSales != null && p.ImagePath.Length == 0) _ = LoadCentralImageAsync(p);
        CartGrid.SelectedItem = existing;
        ResetNumericInput();
        RefreshTotals();
        RevealCartLine(existing);
    }

    void HookLine(CartLine line)
    {
        // Age restriction comes from the indexed product when there is one. For OPEN: lines it
        // comes from the category part of "OPEN:category:price", cut at the last colon, so a
        // category containing ':' still parses.
        if (line.IsDrs)
            line.IsAgeRestricted = false;
        else if (_byEan.TryGetValue(line.Ean, out var product))
            line.IsAgeRestricted = ProductDisplayRules.IsAdult(product);
        else if (line.Ean.StartsWith("OPEN:", StringComparison.OrdinalIgnoreCase))
        {
            var meta = line.Ean[5..];
            var cut = meta.LastIndexOf(':');
            line.IsAgeRestricted = ProductDisplayRules.IsAdultCategory(cut < 0 ? meta : meta[..cut]);
        }
        // Totals refresh on any property change, but DRS lines are rebuilt only when a product
        // line's Quantity changes.
        line.PropertyChanged += (_, args) => { if (!line.IsDrs && args.PropertyName == nameof(CartLine.Quantity)) UpdateDrsLine(); RefreshTotals(); };
    }

    void UpdateDrsLine()
    {
        // The flag blocks re-entry while this method removes and adds DRS lines.
        if (_updatingDrs) return;
        _updatingDrs = true;
        try
        {
            // In central mode only cards with DRS, a configuration id and a positive fee count,
            // and a per-unit quantity of 0 is treated as 1. Otherwise the QA store cards are used.
            // Lines are grouped by (configuration, fee) and the counts summed. For example, 2 cans
            // at 1 unit plus 1 pack at 6 units gives one fee line of 8.
            var totals = centralQa != null
                ? _cart.Where(line => !line.IsDrs
                    && centralCards.TryGetValue(line.Ean, out var card) && card.Drs
                    && card.DrsConfigurationId.HasValue
                    && card.DrsFee > 0)
                .GroupBy(line => (configurationId: centralCards[line.Ean].DrsConfigurationId!.Value, fee: centralCards[line.Ean].DrsFee))
                .Select(group => (configurationId: group.Key.configurationId, fee: group.Key.fee, count: group.Sum(line => line.Quantity * ScanQuantity(centralCards[line.Ean].DrsQuantityPerMerchandiseUnit == 0 ? 1 : centralCards[line.Ean].DrsQuantityPerMerchandiseUnit))))
                .ToArray()
                : _cart.Where(x => !x.IsDrs && QaSession.Store.Products.TryGetValue(x.Ean, out var qaCard) && qaCard.Drs)
                    .GroupBy(x => (fee: QaSession.Store.Products[x.Ean].Fee!.Value, configurationId: QaSession.Store.Products[x.Ean].DrsConfig!.Value))
                    .Select(g => (configurationId: g.Key.configurationId, fee: g.Key.fee, count: g.Sum(x => x.Quantity * QaSession.Store.Products[x.Ean].DrsUnits))).ToArray();
            // All DRS lines are dropped and then re-added at the end, one per group, with an Ean
            // of "QA-DRS:" plus the configuration id.
            foreach (var old in _cart.Where(x => x.IsDrs).ToList()) _cart.Remove(old);
            foreach (var drs in totals)
                _cart.Add(new CartLine { Ean = "QA-DRS:" + drs.configurationId, Name = "DRS visszaváltási díj", OriginalPrice = drs.fee, Quantity = drs.count, IsDrs = true });
        }
        finally { _updatingDrs = false; }
    }

    void NormalizeDrs()
    {
        // Clears the DRS lines and rebuilds them from the current product lines.
        foreach (var line in _cart.Where(x => x.IsDrs).ToList()) _cart.Remove(line);
        UpdateDrsLine();
    }

    decimal Subtotal => _cart.Sum(x => x.Total);
    decimal ProductSubtotal => _cart.Where(x => !x.IsDrs).Sum(x => x.Total);
    decimal DrsTotal => _cart.Where(x => x.IsDrs).Sum(x => x.Total);
    /// <summary>
    /// The two flags tell CheckoutAmounts whether a QA package or central sales is active, and
    /// whether central sales is.
    /// </summary>
    decimal Total => CheckoutAmounts.Total(_cart, _cartDiscount, qaPackagePath is not null || centralSales is not null, centralSales is not null);
    /// <summary>
    /// The discount is the list value (OriginalPrice × Quantity over all lines) minus Total. For
    /// example, 10 000 listed against a total of 9 500 shows −500.
    /// </summary>
    decimal DiscountAmount => _cart.Sum(line => line.OriginalPrice * line.Quantity) - Total;
    void RefreshTotals()
    {
        if (IsLoaded) RefreshCustomerDisplay();
        // Item counts leave out DRS lines, so the DRS quantity is shown separately.
        ProductQuantityText.Text = $"{_cart.Where(x => !x.IsDrs).Sum(x => x.Quantity):N0} db";
        DrsQuantityText.Text = $"{_cart.Where(x => x.IsDrs).Sum(x => x.Quantity):N0} db";
        SubtotalText.Text = $"{ProductSubtotal:N0} Ft";
        DrsTotalText.Text = $"{DrsTotal:N0} Ft";
        DiscountText.Text = DiscountAmount > 0 ? $"{UiLanguage.Choose("Kedvezmény", "Giảm giá")} −{DiscountAmount:N0} Ft" : "";
        TotalText.Text = $"{Total:N0} Ft";
        CartCountText.Text = $"{_cart.Where(x => !x.IsDrs).Sum(x => x.Quantity)} {UiLanguage.Choose("tétel", "mặt hàng")}";
        HeldButton.Content = $"{UiLanguage.Choose("FÉLRETETT KOSÁR", "GIỎ TẠM LƯU")} ({_held.Count})";
    }

    /// <summary>
    /// Return skips the search debounce and refreshes at once.
    /// </summary>
    private void ScannerBox_KeyDown(object sender, KeyEventArgs e) { if (e.Key == Key.Return) { _searchTimer.Stop(); RefreshProducts(); e.Handled = true; } }
    void ProcessBarcode(string code)
    {
        if (_newBarcode?.IsVisible == true) return;
        // Lookup order is central scan codes, then QA package codes, then the EAN and package-EAN
        // indexes. The first hit adds the item and clears the box.
        if (centralScans.TryGetValue(code, out var central)) { AddProduct(central.Product, central.Quantity); ScannerBox.Clear(); return; }
        if (qaPackages.TryGetValue(code, out var qaPackage)) { AddProduct(_byEan[qaPackage.ProductEan], qaPackage.Quantity); ScannerBox.Clear(); return; }
        var match = CheckoutBarcode.Resolve(code, _byEan, _byPackageEan);
        if (match is not null)
        {
            if (match.Value.IsPackage)
                AddProduct(match.Value.Product, match.Value.Quantity, match.Value.Product.HasDrs ? Math.Max(1, match.Value.Product.DrsQuantity) : 0);
            else AddProduct(match.Value.Product, 1);
            ScannerBox.Clear(); return;
        }
        // Codes that matched nothing are trimmed and upper-cased only here, before they are
        // reported or offered as a new product.
        if (code.Length == 0) return;
        code = code.Trim().ToUpperInvariant();
        // In smoke mode without central sales, an unknown code is only reported and no dialog
        // opens.
        if (Smoke.Enabled && centralSales is null) { smokeStatus.Text = UiLanguage.T("QA: barcode not in offline fixture: ") + code; Smoke.Event("UNKNOWN_BARCODE", code); return; }

        DismissSalePopup();
        var prompt = new NewBarcodeDialog(code, centralSales is not null) { Owner = this };
        // While the dialog is open, `_newBarcode` makes AddProduct and ProcessBarcode ignore
        // input. The finally block clears it even if ShowDialog throws.
        _newBarcode = prompt;
        PosNotificationSound.PlayNewBarcode();
        ResetBarcodeBurst();
        ScannerBox.Clear();
        try { prompt.ShowDialog(); }
        finally { _newBarcode = null; ResetBarcodeBurst(); ScannerBox.Clear(); RestoreSalesFocus(); }
        if (prompt.AddRequested)
        {
            if (centralSales is not null)
                OpenCentralProductEditor(NewProductFromScannedCode(code));
            else OpenMenu(code);
        }
    }

    bool IsKnownBarcode(string code) => centralScans.ContainsKey(code) || _byEan.ContainsKey(code) || _byPackageEan.ContainsKey(code) || qaPackages.ContainsKey(code);
    void ResetBarcodeBurst()
    {
        _scanCommitTimer.Stop();
        _barcodeBurst.Reset();
        salesCategoryShortcut = false;
    }

    void CaptureBarcodeDigit(char digit, long now)
    {
        // With a category shortcut pending, a pause of more than 35 ms commits the burst before
        // the next key.
        if (salesCategoryShortcut && _barcodeBurst.HasInput && now - salesLastCharacter > 35)
            CommitBarcodeBurst();
        if (_barcodeBurst.HasGap(now) && !char.IsAsciiLetter(digit))
            CommitBarcodeBurst();
        // A letter counts as a category shortcut only when a shortcut category is set and the
        // letter starts a burst or follows a pause of more than 35 ms.
        salesCategoryShortcut = char.IsAsciiLetter(digit) && salesShortcutCategory.Length > 0 && (!_barcodeBurst.HasInput || now - salesLastCharacter > 35);
        _barcodeBurst.Digit(digit, now); salesLastCharacter = now;
        // The timer restarts on every key, so the burst commits once keys stop coming.
        _scanCommitTimer.Stop(); _scanCommitTimer.Start();
    }

    void CommitBarcodeBurst()
    {
        _scanCommitTimer.Stop();
        bool shortcut = salesCategoryShortcut; salesCategoryShortcut = false;
        bool likelyScanner = _barcodeBurst.IsScanCandidate;
        // IsScanCandidate is read before Take, because Take empties the burst.
        var (code, externalPaste) = _barcodeBurst.Take();
        if (_searchOpen || _manualQuantityMode || PopupBarcodeInput.EditingText() || code.Length == 0) return;
        if (shortcut && code.Length > 0)
        {
            // For a shortcut the last key is the letter. For example, "250A" enters 250 as the
            // amount, then tries to add an open-price line and else to repeat the last one.
            var prefix = code[..^1];
            if (prefix.All(char.IsDigit))
            {
                AppendNumericText(prefix);
                if (!TryAddOpenCategory(salesShortcutCategory) && !TryRepeatOpenCategory(salesShortcutCategory)) repeatOpenLine = null;
                return;
            }
        }
        // Input that doesn't look like a scanner is treated as typed digits for the amount field.
        if (!likelyScanner)
        {
            AppendNumericText(code);
            return;
        }
        // A pasted burst is never resolved and falls into the rejection below. A scanner burst may
        // resolve to several codes, each of which is processed in turn.
        var codes = externalPaste ? null : BarcodeBurst.Resolve(code, IsKnownBarcode, centralSales is not null);
        if (codes is null)
        {
            smokeStatus.Text = UiLanguage.T("QA: unknown, ambiguous or oversized barcode burst");
            Smoke.Event("BARCODE_BURST_REJECTED", new { length = code.Length, externalPaste });
            return;
        }
        foreach (var scanned in codes) ProcessBarcode(scanned);
        if (_newBarcode is null && retainedEditor?.IsVisible is not true) SearchOpenButton.Focus();
    }

    bool NormalizeSalesSearchScan()
    {
        var value = salesSearchKeys.Take();
        // A null from Take means no buffered search scan, so the caller keeps handling the key.
        if (value is null) return false;
        ScannerBox.Text = value; ScannerBox.CaretIndex = value.Length; _searchTimer.Stop(); RefreshProducts();
        return true;
    }

    /// <summary>
    /// Clearing the box refreshes at once; any other change restarts the search debounce timer.
    /// </summary>
    private void ScannerBox_TextChanged(object sender, TextChangedEventArgs e) { _searchTimer.Stop(); if (ScannerBox.Text.Length == 0) RefreshProducts(); else _searchTimer.Start(); }
    void EditProductTile_Click(object sender, RoutedEventArgs e)
    {
        // The event is marked handled so the click is not routed further.
        e.Handled = true;
        var product = SalesTileProduct((sender as Button)?.Tag);
        if (product is null || product.Ean == "__ADD_NO_EAN__") return;
        if (centralQa is not null) OpenCentralProductEditor(product);
        else OpenMenu(product.Ean);
    }
    void ProductButton_Click(object sender, RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is SalesPackageTile package) { AddSalesPackage(package); return; }
        var product = (sender as Button)?.Tag as Product;
        if (product is null) return;
        if (product.Ean == "__ADD_NO_EAN__")
        {
            // An add tile creates a new product whose EAN is NOEAN: plus a fresh GUID. It opens
            // the central editor in central QA mode and the menu otherwise.
            if (centralQa is not null)
                OpenCentralProductEditor(new Product { Ean = $"NOEAN:{Guid.NewGuid():N}".ToUpperInvariant(), Category = product.Category, Amount = 1, Unit = "db" });
            else OpenMenu($"NOEAN:{Guid.NewGuid():N}", product.Category);
        }
        else AddProduct(product);
    }
    void ProductList_DoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
    { if (ProductList.SelectedItem is SalesPackageTile package) AddSalesPackage(package); else if (ProductList.SelectedItem is Product p) AddProduct(p); }

    private async void DeleteNoBarcodeTile_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if ((sender as Button)?.Tag is not Product product || !product.CanDeleteTile) return;
        // Errors from the async delete are caught here and shown in a message box, since this is
        // an async void handler.
        try { await ConfirmDeleteProductAsync(product, true); }
        catch (Exception ex) { MessageBox.Show(this, ex.Message, "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.None); }
    }

    void Category_Click(object sender, RoutedEventArgs e)
    {
        // A button without a tag falls back to "MIND".
        var category = (sender as Button)?.Tag?.ToString() ?? "MIND";
        // With an amount typed in, clicking a category adds an open-price line in that category
        // instead of switching the view.
        if (TryAddOpenCategory(category)) return;
        repeatOpenLine = null; _category = category; RefreshProducts();
    }

    bool TryAddOpenCategory(string category)
    {
        // Needs QA-package or central sales mode, a real category, and a freshly typed amount
        // between 1 and 999 999 999.
        if ((qaPackagePath is null && centralSales is null) || category is "" or "MIND" || _quantityEntryFresh || !TryParseNumericInput(out var value) || value <= 0 || value > 999999999)
            return false;
        // The EAN encodes category and price, for example "OPEN:X:350". The same category at the
        // same price therefore adds to one line.
        var ean = "OPEN:" + category + ":" + value.ToString("0", CultureInfo.InvariantCulture);
        var existing = _cart.FirstOrDefault(x => x.Ean == ean && x.Quantity > 0);
        if (existing is not null) existing.Quantity++;
        else
        {
            existing = new CartLine { Ean = ean, Name = category, OriginalPrice = value };
            HookLine(existing);
            var index = _cart.ToList().FindIndex(x => x.IsDrs);
            if (index < 0) _cart.Add(existing); else _cart.Insert(index, existing);
        }
        // The line is remembered so that a later shortcut with no amount typed can repeat it.
        CartGrid.SelectedItem = existing; ResetNumericInput(); repeatOpenLine = existing; RefreshTotals(); RevealCartLine(existing);
        return true;
    }
    bool TryRepeatOpenCategory(string category)
    {
        var line = repeatOpenLine;
        // A repeat needs an untouched amount field and the remembered line still in the cart. Its
        // name must match the category ignoring case, and its quantity must be between 1 and 9998.
        if (!_quantityEntryFresh || line is null || !_cart.Contains(line) || !line.Name.Equals(category, StringComparison.CurrentCultureIgnoreCase) || line.Quantity <= 0 || line.Quantity >= 9999)
            return false;
        // The amount field is reset to "0" and kept fresh, so the same shortcut can repeat again.
        line.Quantity++; CartGrid.SelectedItem = line; QuantityInput.Text = "0"; _quantityEntryFresh = true; RefreshTotals(); RevealCartLine(line);
        return true;
    }
}
