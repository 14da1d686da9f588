/*
 * Handles the cashier's cart interactions: adding products picked from search, adding open-price
 * category items, keypad quantity entry, line and cart discounts, notes, parking and deleting
 * carts and restoring them, and opening payment. Most handlers share state: they edit `_cart`,
 * read or set the `_quantityEntryFresh` flag and the `QuantityInput` text, and finish with
 * `RefreshTotals`. Held and deleted carts are kept as cloned line snapshots and saved through
 * `_storage` on every change. Payment first makes sure a cash session exists when the tester
 * runtime lacks sale authority, then opens a `PaymentWindow` on copies of the lines. When that
 * window closes with a completed sale, the sale is recorded, the cart is cleared and, under the
 * tester runtime, printing and projection continue in the background.
 */
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// Finds the product by central id first, then by primary EAN. It returns false and refreshes
    /// the product list when the product is missing or deleted, when a matched barcode no longer
    /// binds, or when the multiplier is not a positive whole number. For example, a binding with
    /// multiplier 6 adds 6 units, with 6 DRS units if `DrsQuantity` is 0 or 1, or 12 if it is 2.
    /// </summary>
    private bool AddMatchedProduct(ProductSearchActionContext action)
    {
        var productId = action.ProductId;
        var fallbackEan = action.PrimaryBarcode;
        var matchedBarcode = action.MatchedBarcode;
        var matchedRole = action.BarcodeRole;
        var product = productId != Guid.Empty
            ? _products.FirstOrDefault(x => x.CentralId == productId)
            : null;
        product ??= _products.FirstOrDefault(x => x.Ean.Equals(fallbackEan, StringComparison.OrdinalIgnoreCase));
        if (product is null || product.IsDeleted)
        {
            TesterStartupAudit.Write("search-action-refresh", "STALE_PRODUCT", SearchDiagnostic(action, product));
            RefreshProducts();
            return false;
        }
        // A binding must be searchable and match both the value and the role, ignoring case. A
        // blank but non-null matched barcode gives no binding, so it takes the stale-barcode path
        // below.
        var binding = string.IsNullOrWhiteSpace(matchedBarcode) ? null
            : product.Barcodes.FirstOrDefault(x => x.Searchable
                && x.Value.Equals(matchedBarcode, StringComparison.OrdinalIgnoreCase)
                && x.Role.Equals(matchedRole, StringComparison.OrdinalIgnoreCase));
        if (matchedBarcode is not null && binding is null)
        {
            TesterStartupAudit.Write("search-action-refresh", "STALE_BARCODE", SearchDiagnostic(action, product));
            RefreshProducts();
            return false;
        }
        // With no matched barcode there is no binding, so one unit is added.
        var multiplier = binding?.Multiplier ?? 1m;
        // Rejects values such as 0, -2 or 2.5, because a pack multiplier must be a positive whole
        // count.
        if (multiplier <= 0m || multiplier != decimal.Truncate(multiplier))
        {
            TesterStartupAudit.Write("search-action-refresh", "INVALID_MULTIPLIER", SearchDiagnostic(action, product));
            RefreshProducts();
            return false;
        }
        // Clamping keeps the cast inside `int` range; a multiplier larger than `int.MaxValue`
        // becomes `int.MaxValue`.
        var quantity = decimal.ToInt32(decimal.Clamp(decimal.Truncate(multiplier), 1m, int.MaxValue));
        AddProduct(product, quantity, product.HasDrs ? quantity * Math.Max(1, product.DrsQuantity) : 0);
        return true;
    }

    /// <summary>
    /// Returns the first 12 hex characters of the SHA-256 of the UTF-8 query, so log entries can be
    /// matched by query without holding its text.
    /// </summary>
    private static string SafeSearchDiagnostic(string value)
        => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value))).AsSpan(0, 12).ToString();

    /// <summary>
    /// Builds a single underscore-joined token for the audit log. When no current product exists,
    /// its version reads NONE and the DRS and stock fields are empty.
    /// </summary>
    private string SearchDiagnostic(ProductSearchActionContext action, Product? current)
        => $"product_{action.ProductId:N}_query_{SafeSearchDiagnostic(action.Query)}_barcode_{action.MatchedBarcode ?? "NONE"}_role_{action.BarcodeRole}_multiplier_{action.BarcodeMultiplier}_snapshot_{action.ProductVersion}_current_{current?.Version.ToString() ?? "NONE"}_drs_{current?.HasDrs}_promotion_context_cart_owned_stock_{current?.Stock}_cart_{_cart.Count}_thread_{Environment.CurrentManagedThreadId}_dispatcher_{Dispatcher.CheckAccess()}";

    /// <summary>
    /// Stores the search handler's context with the crash diagnostics, including the hashed query,
    /// cart size, whether a realtime delta is being applied, and the thread and dispatcher state.
    /// </summary>
    private void SetSearchCrashContext(string handler, ProductSearchActionContext action)
        => TesterCrashDiagnostics.SetContext(new TesterCrashContext(
            handler, "Cashier.Search", TerminalDisplay.Text, action.ProductId,
            action.MatchedBarcode, action.BarcodeRole, action.BarcodeMultiplier,
            action.ProductVersion, action.Query, SafeSearchDiagnostic(action.Query),
            _cart.Count, _realtimeDeltaApplying, Environment.CurrentManagedThreadId,
            Dispatcher.CheckAccess()));

    /// <summary>
    /// Soft-deletes a no-barcode tile by marking it deleted and local, saves the whole product
    /// list, then rebuilds the barcode index before refreshing so lookups no longer find the tile.
    /// </summary>
    private void DeleteNoBarcodeTile_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        // Marking the event handled keeps the click from also reaching the elements around the
        // delete button.
        e.Handled = true;
        if (sender is not Button { Tag: Product p } || !p.CanDeleteTile) return;
        p.IsDeleted = true;
        p.IsLocal = true;
        _storage.Save(_storage.ProductsPath, _products);
        RebuildBarcodeIndex();
        RefreshProducts();
    }

    /// <summary>
    /// A category click first tries to add an open-price item. Only when that declines does the
    /// click switch the product filter; a button without a tag selects "MIND".
    /// </summary>
    private void Category_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var category = (sender as Button)?.Tag?.ToString() ?? "MIND";
        if (TryAddOpenCategory(category))
        {
            return;
        }
        _category = category;
        RefreshProducts();
    }
    /// <summary>
    /// The price comes from the keypad when the operator has typed a positive amount since the last
    /// reset, and that amount is remembered for the category. Otherwise the last price is reused
    /// only if the same category is clicked again; in every other case the method returns false.
    /// For example, typing 350 and clicking a category adds a line at 350, and clicking it again
    /// with a fresh keypad adds one more unit at 350.
    /// </summary>
    private bool TryAddOpenCategory(string category)
    {
        if (!businessUsable)
        {
            return false;
        }

        decimal price;
        if (!_quantityEntryFresh && TryParseNumericInput(out price) && price > 0)
        {
            _lastOpenCategory = category;
            _lastOpenPrice = price;
        }
        else if (string.Equals(_lastOpenCategory, category, StringComparison.CurrentCultureIgnoreCase) && _lastOpenPrice > 0)
        {
            price = _lastOpenPrice;
        }
        else
        {
            return false;
        }
        // Lines merge by the normalized type and the original price, so the same category at a
        // different price gets its own line.
        var type = category.Trim().ToUpperInvariant();
        var existing = _cart.FirstOrDefault(x => x.IsOpenItem && x.OpenItemType == type && x.OriginalPrice == price);
        if (existing is not null)
        {
            existing.Quantity += 1;
        }
        else
        {
            // The age restriction is derived only from whether the type contains ALKOHOL.
            existing = new CartLine
            {
                Ean = "",
                IsOpenItem = true,
                OpenItemType = type,
                OpenItemCategory = category,
                Name = $"{category} – vonalkód nélkül",
                OriginalPrice = price,
                IsAgeRestricted = type.Contains("ALKOHOL", StringComparison.OrdinalIgnoreCase),
                HasDrsFee = false
            };
            HookLine(existing);
            // Open tiles are product quantities and must stay before the protected DRS line.
            var drsIndex = _cart.ToList().FindIndex(x => x.IsDrs);
            if (drsIndex < 0)
            {
                _cart.Add(existing);
            }
            else
            {
                _cart.Insert(drsIndex, existing);
            }
        }
        // The new or merged line is selected and scrolled into view, and the keypad is reset so
        // the next digits start a new amount.
        CartGrid.SelectedItem = existing;
        ResetNumericInput();
        RefreshTotals();
        RevealCartLine(existing);
        return true;
    }

    /// <summary>
    /// Maps shortcut letters to category keywords. It returns the first configured category that
    /// contains the keyword, or the bare keyword if none does; an unmapped key returns an empty
    /// string.
    /// </summary>
    private string ShortcutCategory(Key key)
    {
        string wanted = key switch { Key.F => "ÉLELMISZER", Key.E => "ÉDESSÉG", Key.H => "HŰTŐS", Key.I => "ILLATSZER", Key.V => "VEGYES", Key.K => "KÁVÉ", Key.T => "VITAMIN", Key.R => "ALKOHOL", Key.A => "AKCIÓ", Key.U => "ÜDÍTŐ", Key.D => "DRS", _ => "" };
        return wanted.Length == 0 ? "" : _categories.FirstOrDefault(x => x.Contains(wanted, StringComparison.CurrentCultureIgnoreCase)) ?? wanted;
    }

    private void Category_PreviewMouseLeftButtonDown(object sender, System.Windows.Input.MouseButtonEventArgs e) => _dragStart = e.GetPosition(CategoryList);
    /// <summary>
    /// A drag starts only after the pointer moves at least 8 pixels on either axis from where the
    /// button was pressed, so ordinary clicks still select a category.
    /// </summary>
    private void Category_PreviewMouseMove(object sender, System.Windows.Input.MouseEventArgs e)
    {
        if (e.LeftButton != System.Windows.Input.MouseButtonState.Pressed) return;
        var current = e.GetPosition(CategoryList);
        if (Math.Abs(current.X - _dragStart.X) < 8 && Math.Abs(current.Y - _dragStart.Y) < 8) return;
        if ((e.OriginalSource as FrameworkElement)?.DataContext is not string category) return;
        System.Windows.DragDrop.DoDragDrop(CategoryList, category, System.Windows.DragDropEffects.Move);
    }
    /// <summary>
    /// The order has already changed live during `DragOver`; dropping only saves the current order.
    /// </summary>
    private void Category_Drop(object sender, System.Windows.DragEventArgs e)
    {
        _storage.Save(_storage.CategoriesPath, _categories);
        e.Handled = true;
    }

    /// <summary>
    /// Walks up the visual tree from the hovered element to the first element whose data is a
    /// category name. If the pointer is more than 40 pixels into that element, the dragged item
    /// goes after the target. Moving downward lowers the index by one because the item is removed
    /// first. For example, with A,B,C,D, dragging A onto the right of C gives to=3, which becomes
    /// 2, and the order is B,C,A,D.
    /// </summary>
    private void Category_DragOver(object sender, System.Windows.DragEventArgs e)
    {
        if (e.Data.GetData(typeof(string)) is not string dragged) return;
        DependencyObject? source = e.OriginalSource as DependencyObject;
        string? targetCategory = null;
        while (source is not null)
        {
            if (source is FrameworkElement fe && fe.DataContext is string category)
            {
                targetCategory = category;
                break;
            }
            source = VisualTreeHelper.GetParent(source);
        }
        if (targetCategory is null || targetCategory == dragged) return;
        int from = _categories.IndexOf(dragged), to = _categories.IndexOf(targetCategory);
        if (from < 0 || to < 0) return;
        var pointX = e.OriginalSource is IInputElement target ? e.GetPosition(target).X : 0d;
        if (pointX > 40) to++;
        _categories.Move(from, Math.Clamp(to > from ? to - 1 : to, 0, _categories.Count - 1));
        e.Handled = true;
    }

    /// <summary>
    /// Returns the cart line bound to the element that raised the event, or null if there is none.
    /// </summary>
    private CartLine? LineFrom(object sender) => (sender as FrameworkElement)?.DataContext as CartLine;
    /// <summary>
    /// The DRS fee line cannot be removed by hand. After a product line is removed, `UpdateDrsLine`
    /// recalculates the fee line.
    /// </summary>
    private void RemoveLine_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (LineFrom(sender) is { } line)
        {
            if (line.IsDrs)
            {
                MessageBox.Show(UiLanguage.T("A DRS díj automatikusan követi a DRS termékek mennyiségét."));
                return;
            }
            _cart.Remove(line);
            UpdateDrsLine();
        }
        RefreshTotals();
    }
    /// <summary>
    /// Accepts a comma as the decimal separator. If the dialog is cancelled or the text does not
    /// parse, the current discount stays as it is.
    /// </summary>
    private void LineDiscount_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (LineFrom(sender) is not { } line) return;
        if (line.IsDrs)
        {
            MessageBox.Show(UiLanguage.T("A DRS díj nem kedvezményezhető."));
            return;
        }
        var input = new PromptWindow(UiLanguage.T("Tételkedvezmény"), UiLanguage.T("Kedvezmény százaléka"), line.DiscountPercent.ToString(CultureInfo.InvariantCulture)) { Owner = this };
        if (input.ShowDialog() == true && decimal.TryParse(input.Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var d)) line.DiscountPercent = d;
        RefreshTotals();
    }
    private void Note_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (CartGrid.SelectedItem is not CartLine line)
        {
            MessageBox.Show(UiLanguage.T("Jelöljön ki egy terméket a kosárban."));
            return;
        }
        var input = new PromptWindow("Tétel megjegyzés", "Megjegyzés a tételhez", line.Note) { Owner = this };
        if (input.ShowDialog() == true) line.Note = input.Value;
        RefreshTotals();
    }

    /// <summary>
    /// Returns the selected line or the last non-DRS line. If the DRS line is selected, it falls
    /// back to the last non-DRS line. It is null when the cart is empty or holds only the DRS line.
    /// </summary>
    private CartLine? QuantityTarget
    {
        get
        {
            var line = CartGrid.SelectedItem as CartLine ?? _cart.LastOrDefault(x => !x.IsDrs);
            return line?.IsDrs == true ? _cart.LastOrDefault(x => !x.IsDrs) : line;
        }
    }

    /// <summary>
    /// Adds one unit and shows the new quantity. The entry is then marked fresh so the next digit
    /// replaces the number instead of extending it.
    /// </summary>
    private void AddLast_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (QuantityTarget is { } line)
        {
            line.Quantity++;
            QuantityInput.Text = line.Quantity.ToString();
            _quantityEntryFresh = true;
        }
        RefreshTotals();
    }
    private void QuantityDigit_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (sender is not Button button)
        {
            return;
        }
        AppendNumericDigit(button.Content?.ToString() ?? "");
    }

    /// <summary>
    /// Keeps only digit characters, so a grouped display such as "1 250" reads back as 1250.
    /// </summary>
    private static string NumericDigits(string value) => new(value.Where(char.IsDigit).ToArray());
    private static string FormatNumeric(decimal value) => value.ToString("N0", CultureInfo.GetCultureInfo("hu-HU"));
    /// <summary>
    /// An empty or digit-free keypad text fails to parse.
    /// </summary>
    private bool TryParseNumericInput(out decimal value) => decimal.TryParse(NumericDigits(QuantityInput.Text), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// The digit replaces the buffer when the entry is fresh or reads "0"; otherwise it is
    /// appended. For example, "12" plus 3 gives 123 when not fresh and 3 when fresh. If the number
    /// grows too large to parse as a decimal, the text stays unchanged, but the fresh flag is still
    /// cleared.
    /// </summary>
    private void AppendNumericDigit(string digit)
    {
        if (digit.Length != 1 || !char.IsDigit(digit[0]))
        {
            return;
        }
        var current = NumericDigits(QuantityInput.Text);
        var updated = _quantityEntryFresh || current == "0" ? digit : current + digit;
        if (decimal.TryParse(updated, out var value))
        {
            QuantityInput.Text = FormatNumeric(value);
        }

        _quantityEntryFresh = false;
    }

    /// <summary>
    /// Feeds each digit of the text through the same path as the keypad buttons; other characters
    /// are ignored.
    /// </summary>
    private void AppendNumericText(string digits)
    {
        foreach (var digit in digits.Where(char.IsDigit))
        {
            AppendNumericDigit(digit.ToString());
        }
    }

    /// <summary>
    /// Drops the last digit. A single remaining digit becomes 0 rather than an empty field.
    /// </summary>
    private void QuantityBackspace_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var digits = NumericDigits(QuantityInput.Text);
        if (digits.Length > 1)
        {
            digits = digits[..^1];
        }
        else
        {
            digits = "0";
        }

        QuantityInput.Text = decimal.TryParse(digits, out var value) ? FormatNumeric(value) : "0";
        _quantityEntryFresh = false;
    }
    /// <summary>
    /// Applies the keypad value clamped to 1–9999; for example, 0 becomes 1 and 12000 becomes 9999.
    /// </summary>
    private void QuantityOk_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (QuantityTarget is { } line && TryParseNumericInput(out var value))
        {
            line.Quantity = (int)Math.Clamp(value, 1m, 9999m);
        }
        _quantityEntryFresh = true;
        RefreshTotals();
    }
    private void QuantityClear_Click(object sender, System.Windows.RoutedEventArgs e) { QuantityInput.Text = "0"; _quantityEntryFresh = true; }
    /// <summary>
    /// Copies the grid selection into each line's `IsOperatorSelected` flag. It loads the selected
    /// quantity into the keypad as a fresh entry, so typing replaces it.
    /// </summary>
    private void CartGrid_SelectionChanged(object sender, System.Windows.Controls.SelectionChangedEventArgs e)
    {
        foreach (var cartLine in _cart)
        {
            cartLine.IsOperatorSelected = ReferenceEquals(cartLine, CartGrid.SelectedItem);
        }
        if (CartGrid.SelectedItem is CartLine line)
        {
            QuantityInput.Text = FormatNumeric(line.Quantity);
            _quantityEntryFresh = true;
        }
    }

    /// <summary>
    /// A press that does not land inside a data row clears the selection and makes the keypad entry
    /// fresh.
    /// </summary>
    private void CartGrid_PreviewMouseDown(object sender, System.Windows.Input.MouseButtonEventArgs e)
    {
        DependencyObject? source = e.OriginalSource as DependencyObject;
        while (source is not null && source is not DataGridRow)
        {
            source = VisualTreeHelper.GetParent(source);
        }

        if (source is null)
        {
            ClearOperatorSelection();
            _quantityEntryFresh = true;
        }
    }

    private void ClearOperatorSelection()
    {
        foreach (var line in _cart)
        {
            line.IsOperatorSelected = false;
        }
        CartGrid.UnselectAll();
    }
    /// <summary>
    /// Clamps the cart discount to 0–100, so entering 150 stores 100.
    /// </summary>
    private void CartDiscount_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        var input = new PromptWindow("Kosárkedvezmény", "Kedvezmény százaléka", _cartDiscount.ToString(CultureInfo.InvariantCulture)) { Owner = this };
        if (input.ShowDialog() == true && decimal.TryParse(input.Value.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var value)) _cartDiscount = Math.Clamp(value, 0, 100);
        RefreshTotals();
    }
    /// <summary>
    /// Also discards any partly scanned barcode and stops its commit timer, so leftover scanner
    /// input cannot be committed after the reset.
    /// </summary>
    private void ResetNumericInput()
    {
        QuantityInput.Text = "0";
        _quantityEntryFresh = true;
        _scanBuffer = "";
        _scanCommitTimer.Stop();
    }

    /// <summary>
    /// After confirmation, a cloned snapshot of the cart is kept under an id built from the time.
    /// Only the latest 10 are kept, with the oldest removed from the front, and the list is saved
    /// before the cart is cleared.
    /// </summary>
    private void ClearCart_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_cart.Count == 0)
        {
            return;
        }

        var confirmation = new ConfirmDialog(
            "KOSÁR ÜRÍTÉSE",
            "Biztosan kiüríti a teljes kosarat? A kosár később a törölt kosarakból visszaállítható.",
            "KOSÁR ÜRÍTÉSE")
        { Owner = this };

        if (confirmation.ShowDialog() != true)
        {
            return;
        }

        _deletedCarts.Add(new HeldCart
        {
            Id = $"TÖRÖLT-{DateTime.Now:HHmmss}",
            SavedAt = DateTime.Now,
            Lines = _cart.Select(x => x.Clone()).ToList(),
            CartDiscountPercent = _cartDiscount
        });
        while (_deletedCarts.Count > 10)
        {
            _deletedCarts.RemoveAt(0);
        }
        _storage.Save(_storage.DeletedCartsPath, _deletedCarts);
        _cart.Clear();
        _cartDiscount = 0m;
        ResetNumericInput();
        RefreshTotals();
    }
    private void DeletedCarts_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        DeletedCartPopup.IsOpen = !DeletedCartPopup.IsOpen;
    }
    /// <summary>
    /// Under the tester runtime, transactions are refreshed before the modal history opens. Focus
    /// returns to the search button afterwards.
    /// </summary>
    private async void ReceiptHistory_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_testerRuntime is not null) await RefreshTesterTransactionsAsync();
        new ReceiptHistoryWindow(_sales) { Owner = this }.ShowDialog();
        Activate();
        SearchOpenButton.Focus();
    }
    /// <summary>
    /// Restoring requires an empty cart. The stored lines are cloned and hooked before they are
    /// added, then `NormalizeDrs` runs, and the entry is removed from the deleted list and that
    /// list is saved.
    /// </summary>
    private void RestoreDeletedCart_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not HeldCart restored)
        {
            return;
        }

        if (_cart.Count > 0)
        {
            MessageBox.Show(UiLanguage.T("Előbb mentse vagy ürítse ki az aktuális kosarat."));
            return;
        }

        foreach (var line in restored.Lines.Select(x => x.Clone()))
        {
            HookLine(line);
            _cart.Add(line);
        }
        NormalizeDrs();
        _cartDiscount = restored.CartDiscountPercent;
        _deletedCarts.Remove(restored);
        _storage.Save(_storage.DeletedCartsPath, _deletedCarts);
        DeletedCartPopup.IsOpen = false;
        RefreshTotals();
    }
    /// <summary>
    /// Unavailable in tester mode; otherwise opens the menu with a new unique NOEAN key.
    /// </summary>
    private void AddNoBarcode_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_testerMode)
        {
            ShowTesterFeatureUnavailable();
            return;
        }
        OpenMenu("NOEAN:" + Guid.NewGuid().ToString("N"), null!);
    }

    /// <summary>
    /// Parks a cloned snapshot of the cart in the held list, saves that list, then empties the cart
    /// and resets the cart discount.
    /// </summary>
    private void SaveCart_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if (_cart.Count == 0)
        {
            return;
        }
        _held.Add(new HeldCart { Id = $"T-{DateTime.Now:HHmmss}", SavedAt = DateTime.Now, Lines = _cart.Select(x => x.Clone()).ToList(), CartDiscountPercent = _cartDiscount });
        _storage.Save(_storage.HeldPath, _held);
        _cart.Clear();
        _cartDiscount = 0m;
        RefreshTotals();
        Keyboard.ClearFocus();
    }
    private void HeldButton_Click(object sender, System.Windows.RoutedEventArgs e) => HeldPopup.IsOpen = !HeldPopup.IsOpen;
    /// <summary>
    /// Works like restoring a deleted cart, but it takes the cart from the held list and saves that
    /// list instead.
    /// </summary>
    private void LoadHeld_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        if ((sender as Button)?.Tag is not HeldCart held)
        {
            return;
        }

        if (_cart.Count > 0)
        {
            MessageBox.Show(UiLanguage.T("Előbb mentse vagy ürítse ki az aktuális kosarat."));
            return;
        }

        foreach (var line in held.Lines.Select(x => x.Clone()))
        {
            HookLine(line);
            _cart.Add(line);
        }
        NormalizeDrs();
        _cartDiscount = held.CartDiscountPercent;
        _held.Remove(held);
        _storage.Save(_storage.HeldPath, _held);
        HeldPopup.IsOpen = false;
        RefreshTotals();
    }
    private async void Payment_Click(object sender, System.Windows.RoutedEventArgs e)
    {
        await OpenPaymentAsync();
    }

    /// <summary>
    /// If a payment window is already open, it is activated instead of opening a second one.
    /// `_openingPayment` blocks re-entry while the cash session is awaited. The cart view is
    /// scrolled to its end before the empty-cart check.
    /// </summary>
    private async Task OpenPaymentAsync()
    {
        if (!businessUsable)
        {
            return;
        }

        if (_payment is not null)
        {
            _payment.Activate();
            return;
        }
        if (_openingPayment)
        {
            return;
        }

        (_cartAutoScroll ??= new CartAutoScroll(CartGrid)).RevealEnd();
        if (_cart.Count == 0)
        {
            return;
        }
        // When the tester runtime has no local sale authority, a cash session is opened with a
        // zero amount. On failure the error is shown, payment is not opened, and `finally` clears
        // the re-entry flag.
        if (_testerRuntime is not null && !_testerRuntime.HasLocalSaleAuthority)
        {
            _openingPayment = true;
            try
            {
                await _testerRuntime.OpenCashSessionAsync(0m, CancellationToken.None);
            }
            catch (Exception error)
            {
                MessageBox.Show(this, UiLanguage.T("A fizetés nem nyitható meg, amíg nincs érvényes terminálhoz kötött műszak.\n\n") + SafeBackgroundError(error), "MŰSZAK HIBA", MessageBoxButton.OK, MessageBoxImage.Error);
                return;
            }
            finally
            {
                _openingPayment = false;
            }
        }
        // The receipt id is "5T", then the time as yyMMddHHmm, then a four-digit daily sequence,
        // then a GUID. With two sales already recorded today, the sequence is 0003.
        var issuedAt = DateTime.Now;
        var daily = _sales.Count(x => x.CreatedAt.Date == issuedAt.Date) + 1;
        var receiptId = $"5T{issuedAt:yyMMddHHmm}{daily:0000}-{Guid.NewGuid():N}";
        // Under the tester runtime, committing and printing go through the runtime; otherwise both
        // delegates are null.
        var authorityCommit = _testerRuntime is null
            ? (Func<SaleRecord, CancellationToken, Task<SaleRecord>>?)null
            : _testerRuntime.CommitAsync;
        var authorityPrint = _testerRuntime is null
            ? (Func<SaleRecord, CancellationToken, Task>?)null
            : (sale, cancellationToken) => TesterReceiptPrinterUi.PrintAsync(this, _testerRuntime, sale, cancellationToken);
        // The window receives clones of the lines, so changes made inside it do not touch the live
        // cart.
        var payment = new PaymentWindow(_cart.Select(x => x.Clone()).ToList(), _cartDiscount, Total, receiptId, null, authorityCommit, authorityPrint) { Owner = this };
        _payment = payment;
        new PopupBarcodeInput(payment, PopupScanned);
        // `_payment` is always cleared on close, but the cart is cleared only when a sale was
        // completed. Without the tester runtime, the sale is stamped with terminal and employee,
        // queued for sync and saved locally. Any earlier record with the same non-empty central
        // sale id is replaced rather than duplicated.
        payment.Closed += (_, _) =>
        {
            _payment = null;
            var sale = payment.CompletedSale;
            if (sale is not null)
            {
                if (_testerRuntime is null)
                {
                    sale.TerminalId = PosAccount.MachineLabel;
                    sale.EmployeeId = PosAccount.Current.Id;
                    sale.EmployeeName = PosAccount.Current.FullName;
                    _sync.QueueSale(sale);
                }
                _sales.RemoveAll(x => x.CentralSaleId != Guid.Empty && x.CentralSaleId == sale.CentralSaleId);
                _sales.Add(sale);
                if (_testerRuntime is null)
                {
                    _storage.Save(_storage.SalesPath, _sales);
                }
                ClearOperatorSelection();
                _cart.Clear();
                _cartDiscount = 0m;
                RefreshTotals();
                TesterStartupAudit.Write("sale-t2-fresh-cart", "PASS");
                // A new cashier line must be immediately editable without
                // requiring a manual click into the cart/search area.
                Activate();
                Focus();
                // Focus is deferred to input priority so it runs after activation; it goes to the
                // scanner box if search is open, otherwise to the search button.
                Dispatcher.BeginInvoke(() => { if (_searchOpen) ScannerBox.Focus(); else SearchOpenButton.Focus(); }, System.Windows.Threading.DispatcherPriority.Input);
                if (_testerRuntime is not null)
                {
                    // Printing and projection run without blocking the closed-window handler.
                    _ = FinalizeCommittedSaleAsync(sale);
                }
            }
        };
        payment.Show();
    }

    /// <summary>
    /// Projection starts before printing so the two run at the same time. A print failure is logged
    /// and shown through the dispatcher, and the projection is awaited last; its errors are
    /// absorbed by its wrapper.
    /// </summary>
    private async Task FinalizeCommittedSaleAsync(SaleRecord sale)
    {
        var projection = ApplyCommittedSaleProjectionSafelyAsync(sale);
        try
        {
            TesterStartupAudit.Write("sale-t3-print-dispatch", "PASS");
            await TesterReceiptPrinterUi.PrintAsync(this, _testerRuntime, sale, CancellationToken.None);
            TesterStartupAudit.Write("sale-t8-print-complete", "PASS");
        }
        catch (Exception printError)
        {
            TesterStartupAudit.Write("sale-background-print", "FAILED", SafeBackgroundError(printError));
            await Dispatcher.BeginInvoke(() => MessageBox.Show(
                this,
                UiLanguage.T("Az értékesítés sikeres és nem ismétlődik meg, de a nyomtatás nem sikerült. Válasszon elérhető Windows nyomtatót, majd nyomtassa újra a Tranzakciók menüből.\n\n") + SafeBackgroundError(printError),
                UiLanguage.T("NYOMTATÁSI HIBA"), MessageBoxButton.OK, MessageBoxImage.Warning));
        }
        await projection;
    }

    /// <summary>
    /// Any projection error is written to the audit log and not rethrown, so it cannot stop the
    /// finalize step.
    /// </summary>
    private async Task ApplyCommittedSaleProjectionSafelyAsync(SaleRecord sale)
    {
        try
        {
            await ApplyCommittedSaleProjectionAsync(sale, true, CancellationToken.None);
        }
        catch (Exception error)
        {
            TesterStartupAudit.Write("sale-background-projection", "FAILED", SafeBackgroundError(error));
        }
    }

    /// <summary>
    /// Uses a safe reference built from the innermost exception. A reference longer than 160
    /// characters is replaced by a fixed code.
    /// </summary>
    private static string SafeBackgroundError(Exception error)
    {
        var safe = TesterCentralApiError.SafeReference(error.GetBaseException());
        return safe.Length <= 160 ? safe : "TESTER_BACKGROUND_OPERATION_FAILED";
    }
}
