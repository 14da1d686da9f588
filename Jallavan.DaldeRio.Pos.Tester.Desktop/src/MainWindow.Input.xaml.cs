/*
 * Routes cashier keyboard and mouse input for the sales window and manages the search panel, the
 * menu overlay, stock updates after a sale, and shutdown. Window_PreviewKeyDown checks keys in a
 * fixed order: restrictions first, then the open menu, manual quantity digits, scanner characters,
 * forced barcode commit, and finally the shortcut keys. Scanner keystrokes share _scanBuffer,
 * _lastScanKey and _scanCommitTimer with OpenMenu, CommitCashierLetterShortcut and the acceptance
 * hooks, so every path that abandons a scan clears the buffer and stops the timer. OpenMenu swaps
 * the window Content for a MenuWindow and restores the saved sales content when the menu asks to
 * close. The Acceptance and Certify members drive the same handlers from code and check the
 * resulting cart.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Windows.Markup;
using System.Windows.Media.Animation;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
namespace DorleNix;

public partial class MainWindow : Window
{
    /// <summary>
    /// DataGrid raises CellEditEnding before the edited value is committed to the bound item, so
    /// RefreshTotals is queued at Background priority to run after the commit.
    /// </summary>
    private void CartGrid_CellEditEnding(object sender, DataGridCellEditEndingEventArgs e)
        => Dispatcher.BeginInvoke(new Action(RefreshTotals), DispatcherPriority.Background);

    private void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // Restrictions are checked first, so a restricted key never reaches any branch below.
        if (RestrictedKeyboard(e.Key)) { e.Handled = true; return; }

        // While the menu is showing, only Escape is consumed here. Every other key is left
        // unhandled for the menu's own controls to receive.
        if (_menuOpen)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                // The menu gets first chance at Escape, and only when it reports that it did not
                // handle the key does it return to sales. Auto-repeat is ignored so a held key
                // cannot step back through several levels.
                if (!e.IsRepeat && Content is MenuWindow menu && !menu.HandleEscape())
                    menu.ReturnToSales();
            }
            return;
        }
        // In manual quantity mode, digits go straight to the quantity entry and never reach the
        // scan buffer.
        if (!_searchOpen && _manualQuantityMode && TryDigit(e.Key, out var digit))
        {
            AppendNumericDigit(digit.ToString());
            e.Handled = true;
            return;
        }

        // Keys that TryScanCharacter can map are collected as a possible barcode. A gap of more
        // than 300 ms since the previous key drops the old buffer and starts a new one, so only
        // keys arriving close together form one code.
        if (!_searchOpen && !_manualQuantityMode && TryScanCharacter(e.Key, out var handheldCharacter))
        {
            var now = DateTime.Now;
            if ((now - _lastScanKey).TotalMilliseconds > 300)
            {
                _scanBuffer = "";
                _scanStarted = now;
            }
            _lastScanKey = now;
            _scanBuffer += handheldCharacter;
            // Digits are also typed into the quantity entry while they are buffered, so the same
            // keystroke feeds both a barcode and a quantity.
            if (char.IsAsciiDigit(handheldCharacter)) AppendNumericDigit(handheldCharacter.ToString());
            // Restarting the timer on each key pushes the automatic commit back until input stops.
            _scanCommitTimer.Stop();
            _scanCommitTimer.Start();
            e.Handled = true;
            return;
        }

        // Return or Tab commits immediately, bypassing the timer, but only when at least 4
        // characters are buffered. With a shorter buffer these keys fall through and are left
        // unhandled.
        if (e.Key is Key.Return or Key.Tab && !_searchOpen && _scanBuffer.Length >= 4)
        {
            _scanCommitTimer.Stop();
            CommitScannedBarcode(forcedBarcode: true);
            e.Handled = true;
            return;
        }

        // Space opens payment unless a TextBox has focus, so spaces can still be typed into text
        // fields. The task is not awaited.
        if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox)
        {
            _ = OpenPaymentAsync();
            e.Handled = true;
            return;
        }

        if (e.Key == Key.F3)
        {
            OpenSearch();
            e.Handled = true;
            return;
        }

        // Escape closes search if it is open and opens the menu otherwise. Repeats are swallowed
        // but ignored, so holding Escape does not close search and then open the menu.
        if (e.Key == Key.Escape)
        {
            e.Handled = true;
            if (!e.IsRepeat)
            {
                if (_searchOpen) CloseSearch(); else OpenMenu();
            }
            return;
        }

        if (e.Key is Key.Add or Key.OemPlus)
        {
            AddLast_Click(sender, e);
            e.Handled = true;
            return;
        }

        if (!_searchOpen && e.Key == Key.Back)
        {
            _scanCommitTimer.Stop();
            if (_scanBuffer.Length > 0) _scanBuffer = _scanBuffer[..^1];
            QuantityBackspace_Click(sender, e);
            e.Handled = true;
            return;
        }
    }

    /// <summary>
    /// Every letter shortcut discards the scan buffer first. 'C' resets the quantity to "0", marks
    /// the next digit as starting a fresh entry, and returns without moving focus. Any other letter
    /// is parsed as a Key name, for example 'F' becomes Key.F, and its category is added only when
    /// ShortcutCategory returns a non-empty string.
    /// </summary>
    private void CommitCashierLetterShortcut(char letter)
    {
        _scanBuffer = "";
        if (letter == 'C')
        {
            QuantityInput.Text = "0";
            _quantityEntryFresh = true;
            return;
        }
        if (Enum.TryParse<Key>(letter.ToString(), out var key))
        {
            var category = ShortcutCategory(key);
            if (category is { Length: > 0 })
                TryAddOpenCategory(category);
        }
        Keyboard.Focus(SearchOpenButton);
    }

    /// <summary>
    /// The top-row and numeric-pad digit keys are contiguous enum ranges, so the offset from D0 or
    /// NumPad0 gives the digit. For example, NumPad7 minus NumPad0 is 7, which yields '7'.
    /// </summary>
    private static bool TryDigit(Key key, out char digit)
    {
        if (key is >= Key.D0 and <= Key.D9) { digit = (char)('0' + (key - Key.D0)); return true; }
        if (key is >= Key.NumPad0 and <= Key.NumPad9) { digit = (char)('0' + (key - Key.NumPad0)); return true; }
        digit = '\0';
        return false;
    }

    /// <summary>
    /// Letters are always produced in upper case, for example Key.C becomes 'C'. Minus becomes '_'
    /// with Shift held, and Oem1 counts only when Shift is held, where it yields ':'. Any other key
    /// returns false with '\0'.
    /// </summary>
    private static bool TryScanCharacter(Key key, out char value)
    {
        if (TryDigit(key, out value)) return true;
        if (key is >= Key.A and <= Key.Z) { value = (char)('A' + key - Key.A); return true; }
        if (key is Key.OemMinus or Key.Subtract) { value = (Keyboard.Modifiers & ModifierKeys.Shift) != 0 ? '_' : '-'; return true; }
        if (key is Key.OemPeriod or Key.Decimal) { value = '.'; return true; }
        if (key is Key.OemQuestion or Key.Divide) { value = '/'; return true; }
        if (key == Key.Oem1 && (Keyboard.Modifiers & ModifierKeys.Shift) != 0) { value = ':'; return true; }
        value = '\0';
        return false;
    }

    private void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
    }

    /// <summary>
    /// Restrictions and the open menu take precedence. The clicked product, if any, is recorded as
    /// crash context before the try block, so it is already set if the handling below throws.
    /// </summary>
    private void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (RestrictedMouse(e.OriginalSource)) { e.Handled = true; return; }
        if (_menuOpen) return;
        if (DataContextProduct(e.OriginalSource) is { } selected)
            SetSearchCrashContext("Window.PreviewMouseDown", CaptureSearchAction(selected));
        try
        {
            // The walk goes up from the clicked element. Any scrollbar, thumb, button or text box
            // among its ancestors leaves the panel untouched. Any other click closes search,
            // resets the category and product list, and clears the numeric entry.
            for (var source = e.OriginalSource as DependencyObject; source is not null;
                source = InputParent(source))
                if (source is ScrollBar or Thumb or Button or TextBox) return;
            if (_searchOpen) CloseSearch();
            _category = "MIND";
            RefreshProducts();
            ResetNumericInput();
        }
        catch (Exception exception)
        {
            // The exception is recorded and then rethrown, so normal WPF error handling still sees
            // it.
            TesterCrashDiagnostics.Record("Window.PreviewMouseDown", exception, false);
            throw;
        }
    }

    /// <summary>
    /// Returns null unless the source is a framework element whose DataContext is a Product.
    /// </summary>
    private static Product? DataContextProduct(object? source) => source switch
    {
        FrameworkElement element => element.DataContext as Product,
        FrameworkContentElement element => element.DataContext as Product,
        _ => null
    };

    /// <summary>
    /// Clicks on text runs come from ContentElements, which are not Visuals.
    /// VisualTreeHelper.GetParent throws for those, so content elements are walked through
    /// ContentOperations, and FrameworkContentElement falls back to its logical Parent.
    /// </summary>
    private static DependencyObject? InputParent(DependencyObject node) => node switch
    {
        FrameworkContentElement content => ContentOperations.GetParent(content) ?? content.Parent,
        ContentElement ordinary => ContentOperations.GetParent(ordinary),
        Visual or System.Windows.Media.Media3D.Visual3D => VisualTreeHelper.GetParent(node),
        _ => LogicalTreeHelper.GetParent(node)
    };

    private void OpenSearch_Click(object sender, RoutedEventArgs e) => OpenSearch();
    private void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseSearch();

    /// <summary>
    /// Calling this when search is already open only refocuses the box. Otherwise the panel widens
    /// from its current width to the parent's width, with a minimum of 420 and a fallback of 760
    /// when the parent is not a FrameworkElement. For example, a parent 300 wide gives 420 and a
    /// parent 1000 wide gives 1000.
    /// </summary>
    private void OpenSearch()
    {
        if (_searchOpen) { ScannerBox.Focus(); return; }
        _searchOpen = true;
        ScannerBox.Visibility = Visibility.Visible;
        SearchCloseButton.Visibility = Visibility.Visible;
        var parentWidth = (SearchPanel.Parent as FrameworkElement)?.ActualWidth ?? 760;
        SearchPanel.BeginAnimation(WidthProperty, new DoubleAnimation(SearchPanel.ActualWidth, Math.Max(420, parentWidth), TimeSpan.FromMilliseconds(230)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut } });
        ScannerBox.Focus();
        ScannerBox.SelectAll();
    }

    /// <summary>
    /// The state flag, text and category reset happen at once, but hiding the controls, fixing the
    /// width at 56 and moving focus wait for the 210 ms animation to complete.
    /// </summary>
    private void CloseSearch()
    {
        if (!_searchOpen) return;
        _searchOpen = false;
        ScannerBox.Clear();
        _category = "MIND";
        RefreshProducts();
        var animation = new DoubleAnimation(SearchPanel.ActualWidth, 56, TimeSpan.FromMilliseconds(210)) { EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn } };
        animation.Completed += (_, _) => { ScannerBox.Visibility = Visibility.Collapsed; SearchCloseButton.Visibility = Visibility.Collapsed; SearchPanel.Width = 56; SearchOpenButton.Focus(); };
        SearchPanel.BeginAnimation(WidthProperty, animation);
    }

    private void OpenMenu_Click(object sender, RoutedEventArgs e) => OpenMenu();
    /// <summary>
    /// If the menu is already open, OpenMenu returns early and the existing menu is returned. The
    /// exception is thrown only when Content is not a MenuWindow after the call.
    /// </summary>
    internal MenuWindow AcceptanceOpenMenu()
    {
        OpenMenu();
        return Content as MenuWindow
               ?? throw new InvalidOperationException("PRODUCTS_MENU_NOT_VISIBLE");
    }
    internal bool AcceptanceCashierVisible => Content is not MenuWindow;

    /// <summary>
    /// Opening the menu stops any pending scan so buffered keys cannot commit behind it. The
    /// current sales content is captured so CloseRequested can put the same element tree back.
    /// </summary>
    private void OpenMenu(string? newEan = null, string? newCategory = null)
    {
        if (_menuOpen) return;
        _menuOpen = true;
        _scanCommitTimer.Stop();
        _scanBuffer = "";
        var salesContent = Content;
        // A product saved from the menu is queued for sync when there is no tester runtime. With a
        // runtime, it replaces the local product directly.
        var menu = new MenuWindow(_sales, _products, newEan, newCategory, product =>
        {
            if (_testerRuntime is null)
                _sync.QueueProducts([product]);
            else
                ReplaceTesterProducts([product]);
        }, _testerRuntime);
        ConfigureUpdatePage(menu);
        ConfigureRestrictedMenu(menu);
        menu.NewEditorOpened += editor =>
        {
            _newEditor = editor;
            editor.Closed += (_, _) => _newEditor = null;
            // Popup scans are forwarded only for codes present in _barcodeAuthority. Other codes
            // are ignored.
            new PopupBarcodeInput(editor, code =>
            { if (_barcodeAuthority.ContainsKey(code)) PopupScanned(code); });
        };
        ((ContentControl)menu.FindName("SharedReceiptsHost")).Content = _testerRuntime is null
            ? new SharedReceiptsPanel(_products)
            : new TesterTransactionsPanel(_testerRuntime);
        // On close, the index and product list are rebuilt before _menuOpen is cleared, so key
        // handling resumes against refreshed data. Focus is queued at Input priority so it runs
        // after the content swap is processed.
        menu.CloseRequested += () =>
        {
            Content = salesContent;
            ApplyBusinessReadiness(businessUsable, readinessDetails);
            UiLanguage.ApplyTree((DependencyObject)salesContent);
            RebuildBarcodeIndex();
            RefreshProducts();
            _menuOpen = false;
            Dispatcher.BeginInvoke(new Func<IInputElement?>(() => Keyboard.Focus(SearchOpenButton)), DispatcherPriority.Input);
        };
        Content = menu;
        UiLanguage.ApplyTree(menu);
        menu.Focusable = true;
        // MDI editor restores fairly quickly; a longer/idle requeue makes the delayed
        // focus return appear after the cashier leaves the articles tab.
        Dispatcher.BeginInvoke(new Action(() => { if (!menu.HasActiveTesterEditor) Keyboard.Focus(menu); }), DispatcherPriority.Input);
    }

    /// <summary>
    /// Does nothing without a tester runtime.
    /// </summary>
    private async Task RefreshTesterProductsAsync()
    {
        if (_testerRuntime is null) return;
        ReplaceTesterProducts(await _testerRuntime.RefreshProductsAsync());
    }

    /// <summary>
    /// Stock is lowered by each sold quantity, skipping DRS lines, lines with zero or negative
    /// quantity, and EANs not found in _byEan. For example, stock 10 with a line of 3 becomes 7.
    /// </summary>
    internal void ApplyCommittedSaleProjection(SaleRecord sale, bool persistCache = true)
    {
        foreach (var line in sale.Lines.Where(x => !x.IsDrs && x.Quantity > 0))
            if (_byEan.TryGetValue(line.Ean, out var product))
                product.Stock -= line.Quantity;
        if (persistCache) TesterCatalogueCache.ApplyCommittedSale(sale);
        TesterStartupAudit.Write("sale-t4-local-projection", "PASS", null);
        RefreshProducts();
        TesterStartupAudit.Write("sale-t5-ui-updated", "PASS", null);
    }

    internal async Task ApplyCommittedSaleProjectionAsync(
        SaleRecord sale,
        bool persistCache = true,
        CancellationToken ct = default)
    {
        // Barcodes are compared case-insensitively, so the same code in different case is looked
        // up only once.
        var soldBarcodes = sale.Lines
            .Where(x => !x.IsDrs && !x.IsOpenItem && x.Quantity > 0 && !string.IsNullOrWhiteSpace(x.Ean))
            .Select(x => x.Ean)
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        var absolute = new List<(Product Product, TesterLocalStockProjection Stock)>();
        var projectionFailure = "NONE";
        // The first barcode that lacks a local stock card or a matching UI product clears every
        // result collected so far and stops the loop. Either all products are updated or none are,
        // and the failure reason goes into the exception.
        foreach (var barcode in soldBarcodes)
        {
            var stock = _testerRuntime is null
                ? null
                : await _testerRuntime.LocalStockForBarcodeAsync(barcode, ct);
            if (stock is null)
            {
                projectionFailure = "CARD_NOT_FOUND";
                absolute.Clear();
                break;
            }
            // SingleOrDefault throws if more than one product shares the same CentralId.
            var product = _products.SingleOrDefault(x => x.CentralId == stock.ProductId);
            if (product is null)
            {
                projectionFailure = "UI_PRODUCT_NOT_FOUND";
                absolute.Clear();
                break;
            }
            // Several barcodes of one product resolve to the same stock record, so each product is
            // added only once.
            if (absolute.All(x => x.Product.CentralId != product.CentralId))
                absolute.Add((product, stock));
        }
        // A sale without inventory lines logs success and returns without refreshing the product
        // list.
        if (soldBarcodes.Count == 0)
        {
            TesterStartupAudit.Write("sale-t4-local-projection", "PASS", "no-inventory-lines");
            return;
        }
        // Do not reconstruct stock by subtracting from whatever number is already
        // displayed. Only the local authoritative store's resolved value is accepted;
        // otherwise the sale remains T-4 and recovery must retry T-5.
        if (absolute.Count == 0)
            throw new InvalidOperationException("LOCAL_SALE_ABSOLUTE_PROJECTION_UNAVAILABLE:" + projectionFailure);
        foreach (var (product, stock) in absolute)
        {
            // The stored quantity is truncated toward zero before being shown, so 5.9 becomes 5
            // and -2.5 becomes -2. The displayed and synced stock are set to the same value.
            var value = decimal.ToInt32(decimal.Truncate(stock.Quantity));
            product.Stock = value;
            product.SyncedStock = value;
        }
        if (persistCache)
            foreach (var (product, _) in absolute)
                TesterCatalogueCache.ApplyAuthoritativeProduct(product);
        TesterStartupAudit.Write("sale-t4-local-projection", "PASS", "absolute-local-store");
        RefreshProducts();
        TesterStartupAudit.Write("sale-t5-ui-updated", "PASS", null);
    }

    private async Task RefreshTesterTransactionsAsync()
    {
        // WaitAsync(0) does not wait. If a refresh is already running, this call returns at once
        // instead of queuing. The gate is released in finally, even when a load fails.
        if (_testerRuntime is null || !await _mergedSalesRefresh.WaitAsync(0)) return;
        try
        {
            var transactions = await _testerRuntime.TransactionsAsync();
            _sales.Clear();
            _sales.AddRange(transactions);
            if (Content is MenuWindow menu) await menu.RefreshMergedSalesAsync();
        }
        finally { _mergedSalesRefresh.Release(); }
    }
    internal Task RefreshMergedSalesAsync() => RefreshTesterTransactionsAsync();
    /// <summary>
    /// The first close request is always cancelled, so the sync is disposed and, outside tester
    /// mode, the logout is awaited before the window goes away. _closingInProgress ignores repeated
    /// requests while that runs. Afterwards _closeAllowed lets the queued Close pass straight
    /// through, even if the logout threw.
    /// </summary>
    private async void MainClosing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_closeAllowed) return;
        e.Cancel = true;
        if (_closingInProgress) return;
        _closingInProgress = true;
        IsEnabled = false;
        _sync.Dispose();
        try { if (!_testerMode) await PosAccount.Logout(); }
        finally
        {
            _closeAllowed = true;
            Dispatcher.BeginInvoke(new Action(Close), DispatcherPriority.ApplicationIdle);
        }
    }

    private void ShowTesterFeatureUnavailable()
        => MessageBox.Show(
            "Ez a funkció nem része a Slice 1 fizikai átvételnek.\n\n"
            + "Chức năng này chưa thuộc phạm vi nghiệm thu Slice 1.",
            "JALLAVAN POS Tester — Slice 1",
            MessageBoxButton.OK,
            MessageBoxImage.Information);

    internal void AcceptanceScan(string barcode) => ProcessBarcode(barcode);
    /// <summary>
    /// Replays a scanner typing the code: the same character set TryScanCharacter can produce,
    /// uppercased, the same 300 ms buffer rule and digit echo, then the forced commit that Return
    /// or Tab triggers.
    /// </summary>
    internal void AcceptanceKeyboardWedgeScan(string barcode)
    {
        foreach (var character in barcode)
        {
            if (!(char.IsAsciiLetterOrDigit(character) || character is '-' or '.' or '/' or ':' or '_'))
                throw new ArgumentException("Keyboard-wedge acceptance requires a supported scannable code.", nameof(barcode));
            var normalised = char.ToUpperInvariant(character);
            var now = DateTime.Now;
            if ((now - _lastScanKey).TotalMilliseconds > 300) { _scanBuffer = ""; _scanStarted = now; }
            _lastScanKey = now;
            _scanBuffer += normalised;
            if (char.IsAsciiDigit(normalised)) AppendNumericDigit(normalised.ToString());
        }
        _scanCommitTimer.Stop();
        CommitScannedBarcode(forcedBarcode: true);
    }
    internal IReadOnlyList<CartLine> AcceptanceCart => _cart.ToArray();
    /// <summary>
    /// Sets the search text and refreshes directly, then returns whatever the list is bound to. If
    /// ItemsSource is not a sequence of products, the result is empty.
    /// </summary>
    internal IReadOnlyList<Product> AcceptanceSearch(string value)
    {
        ScannerBox.Text = value;
        RefreshProducts();
        return (ProductList.ItemsSource as IEnumerable<Product> ?? Array.Empty<Product>()).ToArray();
    }
    internal bool AcceptanceSelect(Product product) => AddMatchedProduct(product);
    /// <summary>
    /// Fewer than 250 iterations is rejected. Iteration i uses fixtures[i % 7], so i = 9 uses the
    /// third fixture. The query is the product's second barcode when it has more than one,
    /// otherwise its EAN, and the expected cart quantity is that barcode's multiplier.
    /// </summary>
    internal async Task<RealWpfSearchCertificationResult> CertifyRealWpfSearchClickAsync(
        int iterations = 250)
    {
        if (iterations < 250)
            throw new ArgumentOutOfRangeException(nameof(iterations));
        var fixtures = new[]
        {
            CertificationProduct("T53-UNIT", "Ordinary", 1, false, 3),
            CertificationProduct("T53-DRS", "DRS Product", 1, true, -2),
            CertificationProduct("T53-PROMO", "AKCIÓ promotion-labelled", 1, false, 4),
            CertificationProduct("T53-NEG", "Negative stock", 1, false, -9),
            CertificationProduct("T53-LONG", "Nagyon hosszu termeknev teszteleshez 330ml DRS", 1, true, 0),
            CertificationProduct("T53-PACK", "Lốc két package", 24, true, -8),
            CertificationProduct("T53A1B2", "Alphanumeric", 6, false, 2)
        };
        ReplaceTesterProducts(fixtures);
        var samples = new List<double>(iterations);
        int wrongProducts = 0, wrongMultipliers = 0, duplicates = 0, realtimeDeltas = 0;
        for (var i = 0; i < iterations; i++)
        {
            var source = fixtures[i % fixtures.Length];
            var query = source.Barcodes.Count > 1 ? source.Barcodes[1].Value : source.Ean;
            var multiplier = source.Barcodes.First(x => x.Value == query).Multiplier;
            // Even iterations first push a changed copy of the fixture with Version i + 2 and
            // stock reduced by i, so 250 iterations make 125 such updates.
            if (i % 2 == 0)
            {
                var changed = CertificationProduct(source.Ean, source.Name + " delta " + i, decimal.ToInt32(multiplier), source.HasDrs, source.Stock - i);
                changed.CentralId = source.CentralId;
                changed.Version = i + 2;
                ReplaceTesterProducts([changed]);
                realtimeDeltas++;
            }
            // The search is driven through routed events: a click on the open button, the query
            // text, and an Enter key-down. The ContextIdle yield then lets the resulting layout
            // work run before the first result row is fetched.
            SearchOpenButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, SearchOpenButton));
            ScannerBox.Text = query;
            ScannerBox.RaiseEvent(new KeyEventArgs(Keyboard.PrimaryDevice, PresentationSource.FromVisual(ScannerBox)!, Environment.TickCount, Key.Enter) { RoutedEvent = Keyboard.KeyDownEvent });
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            ProductList.UpdateLayout();
            var materialisedRow = (ListBoxItem)(ProductList.ItemContainerGenerator.ContainerFromIndex(0)
                ?? throw new InvalidOperationException("CERTIFICATION_SEARCH_RESULT_CONTAINER_NOT_MATERIALIZED"));
            var highlight = FindVisual<SearchHighlightTextBlock>(materialisedRow)
                ?? throw new InvalidOperationException("CERTIFICATION_SEARCH_HIGHLIGHT_NOT_RENDERED");
            var materialisedTextRun = highlight.Inlines.OfType<Run>().First();
            var selectButton = FindVisual<Button>(materialisedRow)
                ?? throw new InvalidOperationException("CERTIFICATION_SEARCH_BUTTON_NOT_RENDERED");
            // Each timing sample runs from the simulated press on the highlighted text to the
            // check that the cart row has been rendered.
            var timer = Stopwatch.StartNew();
            // Windows raises PreviewMouseDown before Button.Click. The dispatcher then
            // performs the same query -> visible highlighted row -> Cikkszám button ->
            // one cart-row handoff without fabricating a second MouseDown event.
            materialisedTextRun.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseDownEvent });
            selectButton.RaiseEvent(new RoutedEventArgs(Button.ClickEvent, selectButton));
            await Dispatcher.Yield(DispatcherPriority.ContextIdle);
            // DRS lines are excluded from the check. Any count other than exactly one remaining
            // line counts as a duplicate, and a single line is checked for EAN and quantity.
            var lines = _cart.Where(x => !x.IsDrs).ToArray();
            if (lines.Length != 1) duplicates++;
            if (lines.Length == 1)
            {
                if (lines[0].Ean != source.Ean) wrongProducts++;
                if (lines[0].Quantity != decimal.ToInt32(multiplier)) wrongMultipliers++;
            }
            // Prove the persistent WPF row exists, not merely that CartLine count changed.
            if (lines.Length == 1 && CartGrid.ItemContainerGenerator.ContainerFromItem(lines[0]) is not DataGridRow)
                throw new InvalidOperationException("CERTIFICATION_CART_ROW_NOT_RENDERED");
            timer.Stop();
            samples.Add(timer.Elapsed.TotalMilliseconds);
            // The cart is cleared each round, and the 220 ms wait outlasts the 210 ms close
            // animation in CloseSearch.
            AcceptanceClear();
            await Task.Delay(220); // cross search-close WIDTH animation and collapse
        }
        // Samples are sorted so the percentiles can be read from them and samples[^1] is the
        // slowest. Any wrong product, wrong multiplier or duplicate fails the whole run, with the
        // three counts in the message.
        samples.Sort();
        if (wrongProducts != 0 || wrongMultipliers != 0 || duplicates != 0)
            throw new InvalidOperationException($"CERTIFICATION_REAL_WPF_SEARCH_INVALID_{wrongProducts}_{wrongMultipliers}_{duplicates}");
        return new RealWpfSearchCertificationResult(iterations, realtimeDeltas, 0,
            wrongProducts, wrongMultipliers, duplicates, Percentile(0.50, samples),
            Percentile(0.95, samples), samples[^1]);
    }
}
