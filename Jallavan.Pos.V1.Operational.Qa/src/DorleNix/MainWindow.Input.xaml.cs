/*
 * Routes keyboard and mouse input for the sales screen, and opens and closes the search box and
 * the menu. Window_PreviewKeyDown tests the window's states in a fixed order: fullscreen, open
 * menu, open search, scanner digits, manual quantity digits, barcode commit, then shortcut keys.
 * The fields _menuOpen, _searchOpen, _manualQuantityMode, _barcodeBurst and repeatOpenLine decide
 * which branch takes a key. OpenMenu replaces the window Content with a MenuWindow and keeps the
 * sales content so the menu's CloseRequested handler can put it back. MainClosing holds the close
 * until logout has finished.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;

namespace DorleNix;

public partial class MainWindow
{
    /// <summary>
    /// Runs before the focused control sees the key. Each branch that handles a key returns or ends
    /// the chain, so the order of the branches decides which one wins.
    /// </summary>
    void Window_PreviewKeyDown(object sender, KeyEventArgs e)
    {
        // The repeat chain survives only while unmodified keys of the same shortcut category are
        // pressed, compared by name without regard to case. Any modifier or any other category
        // clears it.
        if (repeatOpenLine != null &&
            (Keyboard.Modifiers != ModifierKeys.None || !ShortcutCategory(e.Key)
               .Equals(repeatOpenLine.Name, StringComparison.CurrentCultureIgnoreCase)))
            repeatOpenLine = null;
        // F11 works in every state, even with the menu open. Auto-repeat is ignored so that
        // holding the key does not toggle fullscreen over and over.
        if (e.Key == Key.F11)
        {
            if (!e.IsRepeat) ToggleFullscreen_Click(this, e);
            e.Handled = true; return;
        }
        // While the menu is shown, only Escape is taken here. All other keys go on to the menu's
        // own controls.
        if (_menuOpen)
        {
            if (e.Key == Key.Escape)
            {
                e.Handled = true;
                if (!e.IsRepeat && Content is MenuWindow menu) menu.ReturnToSales();
            }
            return;
        }
        // Keys typed into the search box are logged with a timestamp. A Tab or Enter that
        // NormalizeSalesSearchScan accepts is swallowed, and anything else falls through to the
        // checks below.
        if (_searchOpen && ReferenceEquals(Keyboard.FocusedElement, ScannerBox))
        {
            salesSearchKeys.Capture(
                e.Key, Keyboard.Modifiers,
                Environment.TickCount64);
            if ((e.Key == Key.Tab || e.Key == Key.Enter) &&
                NormalizeSalesSearchScan())
            {
                e.Handled = true;
                return;
            }
        }
        // Keys that ScannerKeyboard recognises are checked before plain digits, and their shortcut
        // category is stored in salesShortcutCategory.
        if (!_searchOpen && !_manualQuantityMode &&
            !PopupBarcodeInput.EditingText() &&
            ScannerKeyboard.TryRead(e.Key, Keyboard.Modifiers, out char scannedNumPadDigit))
        {
            salesShortcutCategory = ShortcutCategory(e.Key);
            if (!e.IsRepeat)
                CaptureBarcodeDigit(scannedNumPadDigit, Environment.TickCount64);
            e.Handled = true;
            return;
        }
        // In manual quantity mode, digits go to the numeric input instead of the barcode burst.
        // Auto-repeats are appended too.
        if (!_searchOpen && _manualQuantityMode &&
            Keyboard.Modifiers == ModifierKeys.None && TryDigit(e.Key, out char manualDigit))
        {
            AppendNumericDigit(manualDigit.ToString());
            e.Handled = true;
            return;
        }
        // Outside search and manual mode, bare digits feed the barcode burst. Repeats are dropped
        // so a held key adds only one digit.
        if (!_searchOpen && !_manualQuantityMode &&
            !PopupBarcodeInput.EditingText() &&
            Keyboard.Modifiers == ModifierKeys.None && TryDigit(e.Key, out char scanDigit))
        {
            if (!e.IsRepeat)
                CaptureBarcodeDigit(scanDigit, Environment.TickCount64);
            e.Handled = true;
            return;
        }
        // Enter or Tab commits the burst only when it looks like a scan. Otherwise Enter falls
        // through to the quantity confirmation below.
        if ((e.Key == Key.Enter || e.Key == Key.Tab) && !_searchOpen && !_manualQuantityMode &&
            !PopupBarcodeInput.EditingText() &&
            Keyboard.Modifiers == ModifierKeys.None && _barcodeBurst.IsScanCandidate)
        {
            CommitBarcodeBurst();
            e.Handled = true;
            return;
        }
        // Key.Return has the same value as Key.Enter in WPF. Enter confirms the quantity when no
        // popup text editor is active, or when the quantity box has focus.
        if ((e.Key == Key.Enter || e.Key == Key.Return) && !_searchOpen &&
            Keyboard.Modifiers == ModifierKeys.None &&
            (!PopupBarcodeInput.EditingText() ||
             ReferenceEquals(Keyboard.FocusedElement, QuantityInput)))
        {
            QuantityOk_Click(sender, e);
            Keyboard.Focus(SearchOpenButton);
            e.Handled = true;
        }
        else if (e.Key == Key.Space && !(Keyboard.FocusedElement is TextBox))
        {
            // Space opens payment only when focus is outside a TextBox, so spaces can still be
            // typed into text fields.
            OpenPayment();
            e.Handled = true;
        }
        else if (e.Key == Key.F3)
        {
            // OpenSearch only refocuses the box when search is already open, so repeated F3
            // presses are harmless.
            OpenSearch(); e.Handled = true;
        }
        else if (e.Key == Key.Escape)
        {
            // Escape closes search if it is open, and otherwise opens the menu.
            e.Handled = true;
            if (!e.IsRepeat) { if (_searchOpen) CloseSearch(); else OpenMenu(); }
        }
        else if ((e.Key == Key.Add || e.Key == Key.OemPlus) &&
                 !PopupBarcodeInput.EditingText())
        {
            // A plus key adds the last item again unless a popup editor is taking text.
            AddLast_Click(sender, e); e.Handled = true;
        }
        else if (!_searchOpen && e.Key == Key.Back && Keyboard.Modifiers == ModifierKeys.None &&
                 (_manualQuantityMode || !PopupBarcodeInput.EditingText()))
        {
            // Backspace is both: it trims pending scan/quantity input first, and
            // only with no pending input does it edit the last quantity.
            if (_barcodeBurst.HasInput) _barcodeBurst.Backspace();
            else QuantityBackspace_Click(sender, e);
            e.Handled = true;
        }
        else if (!_searchOpen && !PopupBarcodeInput.EditingText() &&
                 Keyboard.Modifiers == ModifierKeys.None)
        {
            // Any other unmodified key is looked up as a category shortcut. Keys without a
            // category pass on unhandled.
            string category = ShortcutCategory(e.Key);
            if (category != null && category.Length > 0)
            {
                // With neither a QA package nor central sales, the key is still swallowed and
                // focus reset, but nothing is added.
                if (qaPackagePath != null || centralSales != null)
                {
                    // The commit timer is stopped so the pending digits are not booked as a
                    // barcode, and Take drains the burst. Up to nine digits that do not form a
                    // complete PLU become numeric text. For example, "12" followed by a category
                    // key enters 12 before the category is opened, while a 13-digit code is
                    // discarded.
                    _scanCommitTimer.Stop();
                    (string barcode, bool completePlu) = _barcodeBurst.Take();
                    if (!completePlu && barcode.Length <= 9)
                        AppendNumericText(barcode);
                    // The code first tries to add a new line for the category, then to repeat the
                    // open one. If both fail, the repeat chain is cleared.
                    if (!e.IsRepeat && !TryAddOpenCategory(category) &&
                        !TryRepeatOpenCategory(category)) repeatOpenLine = null;
                }
                Keyboard.Focus(SearchOpenButton);
                e.Handled = true;
            }
        }
    }

    /// <summary>
    /// Converts top-row and numpad digit keys by their offset from the zero key; Key.NumPad7 minus
    /// Key.NumPad0 is 7, giving '7'. Every other key yields '\0' and false.
    /// </summary>
    static bool TryDigit(Key key, out char digit)
    {
        if (key is >= Key.D0 and <= Key.D9)
        {
            digit = (char)('0' + (key - Key.D0)); return true;
        }
        if (key is >= Key.NumPad0 and <= Key.NumPad9)
        {
            digit = (char)('0' + (key - Key.NumPad0)); return true;
        }
        digit = '\0'; return false;
    }

    /// <summary>
    /// In plain sales mode, text input is swallowed because digits and shortcuts are already
    /// handled on key down. Text is allowed through in the menu, in search, in manual quantity mode
    /// or while a popup editor is editing.
    /// </summary>
    void Window_PreviewTextInput(object sender, TextCompositionEventArgs e)
    {
        if (!_menuOpen && !_searchOpen && !_manualQuantityMode &&
            !PopupBarcodeInput.EditingText()) e.Handled = true;
    }

    /// <summary>
    /// Walks from the node up the visual tree and returns true at the first TextBox, button or
    /// Thumb, including the node itself. A null node gives false.
    /// </summary>
    static bool FindQuantityEditor(DependencyObject node)
    {
        while (node != null)
        {
            if (node is TextBox or ButtonBase or Thumb) return true;
            node = VisualTreeHelper.GetParent(node);
        }
        return false;
    }

    /// <summary>
    /// Does nothing while the menu, payment, a visible retained editor or the new-barcode flow is
    /// up. Otherwise it closes search, leaves manual quantity mode and puts focus back on
    /// SearchOpenButton.
    /// </summary>
    void RestoreSalesFocus()
    {
        if (_menuOpen || _payment != null || (retainedEditor?.IsVisible ?? false) ||
            _newBarcode != null) return;
        if (_searchOpen) CloseSearch();
        _manualQuantityMode = false;
        // Sets both the logical focus in the window's focus scope and the keyboard focus.
        FocusManager.SetFocusedElement(this, SearchOpenButton);
        Keyboard.Focus(SearchOpenButton);
    }

    void Window_PreviewMouseDown(object sender, MouseButtonEventArgs e)
    {
        if (_menuOpen) return;
        // A click outside the cart quantity box takes keyboard focus away from that box.
        if (activeCartQuantityEditor is TextBox qty && !qty.IsMouseOver)
            Keyboard.Focus(SearchOpenButton);

        // Clicks on or inside a scrollbar, thumb, button or text box stop here so those controls
        // behave as usual. Any other click resets the sales view.
        for (DependencyObject source = e.OriginalSource as DependencyObject;
             source != null; source = VisualTreeHelper.GetParent(source))
        {
            if (source is ScrollBar || source is Thumb ||
                source is Button || source is TextBox) return;
        }

        if (_searchOpen) CloseSearch();
        // Resets the category to "MIND", reloads the product list and clears the pending numeric
        // input.
        _category = "MIND";
        RefreshProducts();
        ResetNumericInput();
        // Focus is restored at Input priority so it happens after the current click has finished
        // its own focus changes.
        Dispatcher.BeginInvoke(new Action(RestoreSalesFocus), DispatcherPriority.Input);
    }

    void OpenSearch_Click(object sender, RoutedEventArgs e) => OpenSearch();
    void CloseSearch_Click(object sender, RoutedEventArgs e) => CloseSearch();

    /// <summary>
    /// If search is already open, the box is only refocused. Otherwise the burst and the key log
    /// are reset so earlier digits do not mix with search text.
    /// </summary>
    void OpenSearch()
    {
        repeatOpenLine = null;
        if (_searchOpen) { ScannerBox.Focus(); return; }
        ResetBarcodeBurst();
        salesSearchKeys.Reset();
        _searchOpen = true;
        SearchPlaceholderButton.Visibility = Visibility.Collapsed;
        ScannerBox.Visibility = SearchCloseButton.Visibility = Visibility.Visible;
        ScannerBox.Focus();
        ScannerBox.SelectAll();
    }

    /// <summary>
    /// Does nothing when search is closed. Otherwise it clears the text and resets the category to
    /// "MIND" so the full product list shows again.
    /// </summary>
    void CloseSearch()
    {
        if (!_searchOpen) return;
        salesSearchKeys.Reset();
        _searchOpen = false;
        ScannerBox.Clear();
        _category = "MIND";
        RefreshProducts();
        ScannerBox.Visibility = SearchCloseButton.Visibility = Visibility.Collapsed;
        SearchPlaceholderButton.Visibility = Visibility.Visible;
        SearchOpenButton.Focus();
    }

    void OpenMenu_Click(object sender, RoutedEventArgs e) => OpenMenu();

    /// <summary>
    /// newEan and newCategory reach only the non-QA menu. In smoke mode without a QA catalogue, the
    /// menu is refused and logged. _menuOpen is set before the menu is built so the key handler
    /// already routes keys to it.
    /// </summary>
    void OpenMenu(string newEan = null, string newCategory = null)
    {
        repeatOpenLine = null;
        bool qaCatalogue = qaPackagePath != null || centralQa != null;
        if (Jallavan.M2.Smoke.Enabled && !qaCatalogue) { Jallavan.M2.Smoke.Event("MENU_BLOCKED"); return; }
        if (_menuOpen) return;
        _menuOpen = true;
        ResetBarcodeBurst();
        // Captured by the CloseRequested handler so the sales view can be put back.
        object salesContent = Content;
        // The QA menu gets _storage. The other menu queues each saved product for sync, one
        // product per call.
        MenuWindow menu = qaCatalogue
            ? new MenuWindow(_sales, _products, null, null, _storage, null)
            : new MenuWindow(_sales, _products, newEan, newCategory,
                product => _sync.QueueProducts(new[] { product }));
        PopupBarcodeInput qaScanner = null;
        if (qaCatalogue)
        {
            // Barcode lookups use the central catalogue when centralQa exists and the package
            // otherwise.
            Func<string, bool> openByBarcode = centralQa == null
                ? TryOpenQaProduct : TryOpenCentralProduct;
            // In package mode, group edits run synchronously and are wrapped in a completed task
            // to fit the async callback.
            if (centralQa == null)
                menu.ConfigureQaCatalogue(OpenQaPackageEditor, openByBarcode,
                        QaGroups, (old, name) => {
                            EditQaGroup(old, name);
                            return Task.CompletedTask; });
            else menu.ConfigureQaCatalogue(OpenCentralProductEditor, openByBarcode,
                        CentralGroups, EditCentralCategoryAsync, AddCentralProduct,
                        CanEditCentralCategory, SaveCentralStockInlineAsync, DeleteCentralCategoryAsync,
                        SaveCentralNumberInlineAsync, SaveCentralWebshopInlineAsync,
                        OpenUnknownMenuProduct);
            if (centralQa != null && centralScope != null)
            {
                // Maps the per-product sales quantities onto centralProducts values, and products
                // with no sales get the default value. For example, sales {5: 3} with products {5:
                // A, 6: B} give A: 3 and B: default. A returned error becomes an IOException.
                menu.ConfigureProductSales(async period =>
                {
                    var result = await centralQa.ProductSalesAsync(centralScope, period);
                    if (result.Error != null) throw new IOException(result.Error);
                    var byId = result.Items.ToDictionary(x => x.ProductId, x => x.Quantity);
                    return (result.AsOfUtc,
                            centralProducts.ToDictionary(x => x.Value, x => byId.GetValueOrDefault(x.Key)));
                });
            }
            // Menu scans reach the product tab only while that tab is selected.
            qaScanner = new PopupBarcodeInput(this, IsKnownBarcode, code =>
            { if (menu.ProductsTab.IsSelected) menu.ScanProductCode(code); },
            centralQa != null);
        }
        // Every editor the menu opens gets its own barcode popup and is tracked in _newEditor
        // until it closes.
        menu.NewEditorOpened += editor =>
        {
            _newEditor = editor;
            editor.Closed += delegate { _newEditor = null; };
            new PopupBarcodeInput(editor, IsKnownBarcode,
                PopupScanned, false);
        };
        ((ContentControl)menu.FindName("SharedReceiptsHost")).Content = qaCatalogue
            ? new SharedReceiptsPanel(_products, () => _sales,
                centralSales != null ? PrintCentralQaReceipt : null)
            : new SharedReceiptsPanel(_products);
        // Disposes the QA scanner, restores and re-translates the sales content, rebuilds the
        // barcode index and products, then clears _menuOpen and refocuses later at Input priority.
        menu.CloseRequested += () =>
        {
            qaScanner?.Dispose();
            Content = salesContent; UiLanguage.ApplyTree((DependencyObject)salesContent);
            RebuildBarcodeIndex(); RefreshProducts(); _menuOpen = false;
            Dispatcher.BeginInvoke(DispatcherPriority.Input,
                new Func<IInputElement>(() => Keyboard.Focus(SearchOpenButton)));
        };
        Content = menu;
        // Central-only wiring: status, customers, invoices, receipt settings, recovery and
        // updates.
        if (centralScope != null)
        {
            RefreshCentralStatus();
            menu.CentralMenuCaption.Text = PosPreferences.Receipt?.StoreName ?? "";
            menu.CentralMenuCaption.Visibility = Visibility.Visible;
            ((CustomersPanel)menu.CustomersHost.Content).Configure(centralQa, centralScope);
            menu.ConfigureInvoiceOverview(centralQa, centralScope);
            ((CustomersPanel)menu.CustomersHost.Content).InvoiceStateChanged += state =>
            {
                menu.ApplyInvoiceOverview(state);
                if (menu.SharedReceiptsHost.Content is SharedReceiptsPanel shared)
                    shared.ApplyInvoiceState(state);
            };
            menu.InvoiceTestsTab.Visibility = Visibility.Collapsed;
            if (menu.SharedReceiptsHost.Content is SharedReceiptsPanel sharedReceipts)
                sharedReceipts.ConfigureInvoices(centralQa, centralScope);
            ((CustomersPanel)menu.CustomersHost.Content).SavedLocally += items =>
            {
                customerPending = items.Count(x => x.Pending);
                RefreshCentralStatus(); SyncCustomers();
            };
            ((ReceiptSettingsPanel)menu.SettingsHost.Content).Configure(
                ReadReceiptSettingsAsync, SaveReceiptSettingsAsync);
            menu.CentralRecoverButton.Visibility = Visibility.Visible;
            menu.CentralRecoverButton.Click += async (_, _) => await RecoverCentralSaleAsync();
            menu.CentralUpdateButton.Visibility = Visibility.Visible;
            menu.CentralUpdateButton.Click += async (_, _) => await UpdateCentralQaAsync();
            // Checks for updates once right away, then every minute until the menu unloads.
            _ = HighlightCentralUpdateAsync(menu);
            var updateCheck = new DispatcherTimer
            {
                Interval = TimeSpan.FromMinutes(1)
            };
            updateCheck.Tick += async (_, _) => await HighlightCentralUpdateAsync(menu);
            menu.Unloaded += (_, _) => updateCheck.Stop();
            updateCheck.Start();
        }
        UiLanguage.ApplyTree(menu);
        RestoreRetainedEditor();
        menu.Focusable = true;
        // Only the non-QA menu receives keyboard focus, queued at Input priority.
        if (!qaCatalogue) Dispatcher.BeginInvoke(DispatcherPriority.Input,
            new Func<IInputElement>(() => Keyboard.Focus(menu)));
    }

    /// <summary>
    /// The first close is cancelled and the window disabled while sync is disposed and logout
    /// awaited. The finally block sets _closeAllowed and calls Close again, which passes the check
    /// on the next call even if logout throws. _closingInProgress ignores further close attempts
    /// meanwhile, and smoke mode closes at once.
    /// </summary>
    async void MainClosing(object sender, CancelEventArgs e)
    {
        if (Jallavan.M2.Smoke.Enabled)
        {
            _sync.Dispose();
            return;
        }
        if (_closeAllowed) return;
        e.Cancel = true;
        if (_closingInProgress) return;
        _closingInProgress = true;
        IsEnabled = false;
        _sync.Dispose();
        try { await PosAccount.Logout(); } finally { _closeAllowed = true; Close(); }
    }
}
