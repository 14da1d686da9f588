/*
 * Code-behind for the point-of-sale main window. It connects optional management services to the
 * menu workspace, turns clicks, touches, key presses and keyboard-wedge scans into calls on one
 * shared SalesShellViewModel, and repaints control visibility, styles and colours in RenderState
 * each time the view model raises PropertyChanged. Key presses go through two stages: digit keys
 * are buffered in the wedge scanner, and Enter either sends a barcode on (to the open management
 * page in the Menu workspace, otherwise to the sale) or falls through to the router, which maps
 * the key to a command using EffectiveInputContext. A payment is committed first, and a receipt is
 * printed only after that. PrepareCapture builds fixed view states from a view name, and two
 * window-local flags (_customPercentEntryVisible and _centralAvailable) add to what the view model
 * holds.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Jallavan.Pos.Desktop.Runtime;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop;
public partial class MainWindow : Window
{
    /// <summary>
    /// The only view model. It is the DataContext and the source of every value RenderState paints.
    /// </summary>
    private readonly SalesShellViewModel _vm;
    /// <summary>
    /// May be null, and then the reorder drawer's handled and exclude buttons do nothing.
    /// </summary>
    private readonly IQuickReorderActions? _reorderActions;
    /// <summary>
    /// Used only to print receipts after a committed sale. When it is null, PrintCommittedReceipt
    /// returns without printing or confirming.
    /// </summary>
    private readonly IPosSaleGateway? _saleManagement;
    /// <summary>
    /// Fed by Window_PreviewKeyDown: each digit key is pushed with a UTC timestamp, and Enter
    /// pushes a terminator that asks for the buffered code.
    /// </summary>
    private readonly KeyboardWedgeScanner _keyboardScanner = new(TimeSpan.FromMilliseconds(100), 4);
    /// <summary>
    /// Cleared only by PrepareCapture for "sync-offline" views. While it is false,
    /// PaymentMethod_Click refuses CARD and shows a message instead.
    /// </summary>
    private bool _centralAvailable = true;
    /// <summary>
    /// Chooses between the preset percent buttons and the free-entry percent panel in the discount
    /// overlay. It is read only by RenderState. It is reset when the overlay is opened from a line,
    /// closed, or after a custom percent is applied, so each overlay opens on the presets.
    /// </summary>
    private bool _customPercentEntryVisible;
    /// <summary>
    /// Every dependency is optional. Each management area is configured only when all of the
    /// arguments it needs are present, so a window built with defaults shows only the sales shell
    /// with a view model created from the store name.
    /// </summary>
    public MainWindow(string storeName = "MINTA ÜZLET", IQuickReorderActions? reorderActions = null, IPurchasingWorkspaceOperations? purchasingOperations = null, PurchasingSessionContext? purchasingContext = null, Guid? purchasingSupplierId = null, IStocktakeWorkspaceOperations? stocktakeOperations = null, StocktakeWorkspaceContext? stocktakeContext = null, SalesShellViewModel? viewModel = null, IPosProductGateway? productManagement = null, IPosSaleGateway? transactionManagement = null, IPosInventoryGateway? inventoryManagement = null, SyncDiagnostics? syncDiagnostics = null, bool operationalInventory = false, IPosCashGateway? cashManagement = null, PosCashSessionProjection? activeCashSession = null, bool operationalShell = false, Func<CancellationToken, Task<SyncDiagnostics>>? syncDiagnosticsRefresh = null, IStockTransferOperations? transferOperations = null, StockTransferWorkspaceContext? transferContext = null)
    {
        _reorderActions = reorderActions;
        _saleManagement = transactionManagement;
        // The view model is assigned before InitializeComponent, so _vm already exists if a
        // handler runs while the XAML is loading.
        _vm = viewModel ?? new SalesShellViewModel(storeName); InitializeComponent();
        var identity = PosReleaseIdentity.Current;
        Title = identity.ProductName;
        if (identity.IsTester) { TesterBadge.Visibility = Visibility.Visible; TesterBadgeText.Text = "TESZTELŐ / TEST"; }
        // Purchasing needs all three values: operations, context and a supplier id. If any one is
        // missing, the purchasing page stays unconfigured.
        if (purchasingOperations is not null && purchasingContext is not null && purchasingSupplierId is not null) MenuWorkspace.ConfigurePurchasing(purchasingOperations, purchasingContext, purchasingSupplierId.Value);
        if (stocktakeOperations is not null && stocktakeContext is not null) MenuWorkspace.ConfigureStocktake(stocktakeOperations, stocktakeContext);
        if (transferOperations is not null && transferContext is not null) MenuWorkspace.ConfigureTransfer(transferOperations, transferContext);
        if (productManagement is not null) MenuWorkspace.ConfigureProductManagement(productManagement);
        if (transactionManagement is not null) MenuWorkspace.ConfigureTransactions(transactionManagement);
        if (syncDiagnostics is not null) MenuWorkspace.ConfigureSync(syncDiagnostics, syncDiagnosticsRefresh);
        // Passes the view model's product list. The inventory gateway may still be null here,
        // because only the flag is checked.
        if (operationalInventory) MenuWorkspace.ConfigureOperationalInventory(_vm.Products, inventoryManagement);
        // The subscription keeps the view model's cash-session projection, which drives the shift
        // badge and payment gating, in step with the menu's cash page. The first value is true
        // only when an active session was passed in.
        if (cashManagement is not null) { MenuWorkspace.ConfigureCash(cashManagement, activeCashSession); MenuWorkspace.CashSessionChanged += active => _vm.SetCashSessionProjection(active); _vm.SetCashSessionProjection(activeCashSession is not null); }
        if (operationalShell) MenuWorkspace.ConfigureOperationalShell();
        // RenderState runs on every property change, whatever the property name. The final call
        // paints the first state, because no change has fired yet.
        DataContext = _vm; _vm.PropertyChanged += (_, _) => RenderState(); _vm.CartLineBringIntoViewRequested += BringCartLineIntoView; RenderState();
    }
    /// <summary>
    /// In the Menu workspace, key routing uses the open management page's context. Elsewhere it
    /// uses the sales workspace's context.
    /// </summary>
    public InputContext EffectiveInputContext => _vm.Workspace.Workspace == PosWorkspace.Menu ? MenuWorkspace.InputContext : _vm.Workspace.InputContext;
    /// <summary>
    /// Management scans are forwarded unchanged. The returned bool comes from the menu workspace
    /// and is ignored by Window_PreviewKeyDown.
    /// </summary>
    public Task<bool> HandleManagementBarcodeAsync(string barcode, CancellationToken ct = default)
        => MenuWorkspace.HandleBarcodeAsync(barcode, ct);

    /// <summary>
    /// Builds a fixed state from a view name. For example, "sales-vi" marks the cash session active
    /// (no "cash-open"), applies the advanced feature snapshot (not exactly "sales-simple"),
    /// switches to Vietnamese, and adds products 0, 0, 1 and 2. It then refreshes, leaves the
    /// connection alone because no sync keyword is present, and sets the Vietnamese status text
    /// from the final fallback branch.
    /// </summary>
    public void PrepareCapture(string view)
    {
        // The cash session counts as active unless the name contains "cash-open", so most views
        // can open payment.
        _vm.SetCashSessionProjection(!view.Contains("cash-open", StringComparison.OrdinalIgnoreCase));
        // Only the exact name "sales-simple" keeps the view model's own feature set. Every other
        // view gets the advanced preview.
        if (view != "sales-simple") _vm.ApplyFeatureSnapshot(FeatureMenuBuilder.AdvancedPreview());
        if (view.Contains("-vi", StringComparison.Ordinal)) _vm.SetLanguage(UiLanguage.Vietnamese);
        // Only the first matching branch runs, so order matters. "discount-selector…" and
        // "discount-review" must be tested before the general "discount-" prefix, or they would be
        // handled as plain discount views.
        if (view == "cart-geometry" || view == "cart-geometry-vi") PrepareCartGeometryCapture();
        else if (view.StartsWith("payment", StringComparison.Ordinal) || view == "receipt") PreparePaymentCapture(view);
        else if (view == "sales-populated" || view == "sales-vi") { _vm.Add(_vm.Products[0]); _vm.Add(_vm.Products[0]); _vm.Add(_vm.Products[1]); _vm.Add(_vm.Products[2]); }
        else if (view.StartsWith("discount-selector", StringComparison.Ordinal))
            PrepareDiscountSelectorCapture(view);
        else if (view == "discount-review") { var drs = _vm.Products[^1]; _vm.Add(drs); _vm.OpenDiscount(_vm.Cart[0]); _vm.ApplyManualPercent(20); _vm.CloseDiscount(); _vm.Add(_vm.Products[2]); }
        else if (view.StartsWith("discount-", StringComparison.Ordinal))
        { var product = view == "discount-no-config" ? _vm.Products[2] : _vm.Products[^1]; _vm.Add(product); var line = _vm.Cart.Single(); _vm.OpenDiscount(line); if (view == "discount-manual-20" || view == "discount-vi") _vm.ApplyManualPercent(20); else if (view == "discount-manual-akcio" || view == "discount-no-stacking") _vm.ApplyManualAkcio(); }
        else if (view == "search") { _vm.Workspace.OpenSearch(); _vm.SetSearch("coca"); SearchBox.Text = "coca"; }
        else if (view == "keyboard") { _vm.Workspace.OpenSearch(); _vm.Workspace.Search.ShowKeyboard(); }
        else if (view.StartsWith("drawer-webshop", StringComparison.Ordinal)) { _vm.WebOrders.LoadEvidenceFixture(); _vm.WebOrders.SetLanguage(view.Contains("-vi", StringComparison.Ordinal)); _vm.Workspace.ToggleDrawer(QuickDrawerKind.Webshop); }
        else if (view == "drawer-reorder") _vm.Workspace.ToggleDrawer(QuickDrawerKind.Reorder);
        else if (view == "drawer-history") _vm.Workspace.ToggleDrawer(QuickDrawerKind.SalesHistory);
        else if (view == "menu" || view.StartsWith("menu-", StringComparison.Ordinal)) { _vm.Workspace.Navigate(NavigationSource.Logo); MenuWorkspace.PrepareCapture(view == "menu" ? "menu-dashboard" : view); }
        else if (view == "product" || view == "product-vi") { _vm.OpenProduct(_vm.Products[0]); MenuWorkspace.PrepareCapture(view == "product" ? "menu-product" : "menu-product-vi"); }
        // Runs after the branch above, so it overwrites the drawer captions that the Vietnamese
        // web-order setup left in place.
        if (view.StartsWith("drawer-webshop", StringComparison.Ordinal) && view.Contains("-vi", StringComparison.Ordinal))
        { // Evidence-only localization of the production Webshop drawer; it never changes the business model.
            WebOrderDrawerHeading.Text = "JALLAVAN Central · đơn Webshop Tester đã xác thực"; WebOrderRefreshButton.Content = "↻ Làm mới"; WebOrderDetailHeading.Text = "CHI TIẾT ĐƠN HÀNG"; WebOrderPickingButton.Content = "BẮT ĐẦU SOẠN"; WebOrderReadyButton.Content = "SẴN SÀNG"; WebOrderCompleteButton.Content = "HOÀN TẤT";
        }
        // Refresh and RenderState run after all view-model changes, so the window reflects the
        // built state before the connection status is applied on top.
        _vm.Refresh();
        RenderState();
        // Sync keywords are tested in this order, and only the first match applies. "sync-offline"
        // also clears _centralAvailable, so card payment is blocked in that view.
        if (view.Contains("sync-offline", StringComparison.Ordinal)) { _centralAvailable = false; ApplyConnection(PosConnectionState.OfflinePending); }
        else if (view.Contains("sync-pending", StringComparison.Ordinal) || view.Contains("sync-multinode", StringComparison.Ordinal)) ApplyConnection(PosConnectionState.OnlineSynchronizing);
        else if (view.Contains("sync-conflict", StringComparison.Ordinal) || view.Contains("sync-attention", StringComparison.Ordinal)) ApplyConnection(PosConnectionState.Conflict);
        else if (view.Contains("sync-recovery", StringComparison.Ordinal) || view.Contains("sync-caught-up", StringComparison.Ordinal)) ApplyConnection(PosConnectionState.OnlineSynchronized);
        // Replaces only the status text set by ApplyConnection. The colour, dot and tooltip stay.
        // Keywords are tested as offline, then attention or conflict, then pending or multinode;
        // any other Vietnamese view gets the final text.
        if (view.Contains("-vi", StringComparison.Ordinal)) StatusText.Text = view.Contains("offline", StringComparison.Ordinal) ? "Offline · đã lưu cục bộ" : view.Contains("attention", StringComparison.Ordinal) || view.Contains("conflict", StringComparison.Ordinal) ? "Cần quản lý kiểm tra" : view.Contains("pending", StringComparison.Ordinal) || view.Contains("multinode", StringComparison.Ordinal) ? "Đang đồng bộ" : "Trực tuyến · đã đồng bộ";
    }

    /// <summary>
    /// Builds two products that are not in the catalogue, so the cart shows very different name
    /// lengths. The long product is added twice, with a manual 20 percent on the first cart line.
    /// Then the short product and the last catalogue product are added, and manual akció goes on
    /// whatever is now the last cart line.
    /// </summary>
    private void PrepareCartGeometryCapture()
    {
        // Evidence uses a long English product and a short Hungarian
        // product. Values remain non-secret.
        var longProduct = new ProductCardModel(
            Guid.Parse("13131313-1313-1313-1313-131313131313"),
            "Coca-Cola Zero Sugar Lime Limited Edition Extra Refreshing 1.75L PET palack DRS",
            24999m,
            "ÜDÍTŐ",
            "5991234567890",
            Drs: true,
            AgeRestricted: false,
            Image: "/Jallavan.Pos.Desktop;component/Assets/Products/coca-cola-zero.png",
            50m);
        // Created without the trailing numeric argument that the long product passes, so this
        // product uses that parameter's default.
        var shortProduct = new ProductCardModel(
            Guid.Parse("14141414-1414-1414-1414-141414141414"),
            "Tej 1L",
            99999m,
            "ÉLELMISZER",
            "5991234567891",
            Drs: false,
            AgeRestricted: false,
            Image: "/Jallavan.Pos.Desktop;component/Assets/Products/active-black.png");

        // Whether the two adds merge into one line or make two depends on Add. Cart[0] below is
        // the first line either way.
        _vm.Add(longProduct); _vm.Add(longProduct);
        _vm.OpenDiscount(_vm.Cart[0]); _vm.ApplyManualPercent(20m); _vm.CloseDiscount();
        _vm.Add(shortProduct);
        // Products[^1] is the last catalogue product, and Cart[^1] on the next line targets the
        // final cart line.
        _vm.Add(_vm.Products[^1]);
        _vm.OpenDiscount(_vm.Cart[^1]); _vm.ApplyManualAkcio(); _vm.CloseDiscount();
    }
    /// <summary>
    /// Sets up the overlay with exactly one line in the cart. Single throws if the cart does not
    /// then hold exactly one line.
    /// </summary>
    private void PrepareDiscountSelectorCapture(string view)
    {
        // "no-akcio" views use catalogue product 2. All other views use the last catalogue
        // product.
        var product = view.Contains("no-akcio", StringComparison.Ordinal) ? _vm.Products[2] : _vm.Products[^1];
        _vm.Add(product); _vm.OpenDiscount(_vm.Cart.Single());
        if (view.Contains("active-akcio", StringComparison.Ordinal)) _vm.ApplyManualAkcio();
        // Views containing "other" open on the custom percent entry instead of the preset buttons.
        // RenderState reads this flag to choose the panel.
        _customPercentEntryVisible = view.Contains("other", StringComparison.Ordinal);
    }
    private void PreparePaymentCapture(string view)
    {
        // Uses the same four adds as "sales-populated", followed by a manual akció on the first
        // line.
        _vm.Add(_vm.Products[0]); _vm.Add(_vm.Products[0]); _vm.Add(_vm.Products[1]); _vm.Add(_vm.Products[2]);
        _vm.OpenDiscount(_vm.Cart[0]); _vm.ApplyManualAkcio(); _vm.CloseDiscount();
        // The payment total is taken after the akció, so the amount due reflects the discount.
        _vm.Workspace.OpenPayment(_vm.Total);
        // Card views select CARD. Cash views tender 3000 when the name contains "short", and 5000
        // otherwise.
        if (view.Contains("card", StringComparison.Ordinal)) _vm.Workspace.Payment.SetMethod("CARD");
        else _vm.Workspace.Payment.SetDenomination(view.Contains("short", StringComparison.Ordinal) ? 3000m : 5000m);
    }

    /// <summary>
    /// The scroll is queued at Loaded priority so it runs after the pending layout pass, when the
    /// list has a container for the new line.
    /// </summary>
    private void BringCartLineIntoView(CartLineModel line)
        => Dispatcher.BeginInvoke(() => CartList.ScrollIntoView(line), System.Windows.Threading.DispatcherPriority.Loaded);

    /// <summary>
    /// Recomputes every visibility, enable state, style and colour from the view model and the
    /// window flags on each call. The clock text is refreshed only here, so it changes only when
    /// something triggers a render.
    /// </summary>
    private void RenderState()
    {
        CurrentTimeText.Text = DateTimeOffset.Now.ToString("yyyy.MM.dd. HH:mm", System.Globalization.CultureInfo.InvariantCulture);
        WebshopQuick.Visibility = _vm.QuickWebshopEnabled ? Visibility.Visible : Visibility.Collapsed;
        ReorderQuick.Visibility = _vm.QuickReorderEnabled ? Visibility.Visible : Visibility.Collapsed;
        HistoryQuick.Visibility = _vm.QuickHistoryEnabled ? Visibility.Visible : Visibility.Collapsed;
        SalesWorkspace.Visibility = _vm.SalesVisible ? Visibility.Visible : Visibility.Collapsed;
        MenuWorkspace.Visibility = _vm.MenuVisible ? Visibility.Visible : Visibility.Collapsed;
        PaymentPanel.Visibility = _vm.PaymentVisible ? Visibility.Visible : Visibility.Collapsed;
        DiscountOverlay.Visibility = _vm.DiscountVisible ? Visibility.Visible : Visibility.Collapsed;
        KeyboardPanel.Visibility = _vm.KeyboardVisible ? Visibility.Visible : Visibility.Collapsed;
        QuickDrawer.Visibility = _vm.DrawerVisible ? Visibility.Visible : Visibility.Collapsed;
        WebshopDrawerContent.Visibility = _vm.WebshopDrawerVisible ? Visibility.Visible : Visibility.Collapsed;
        ReorderDrawerContent.Visibility = _vm.ReorderDrawerVisible ? Visibility.Visible : Visibility.Collapsed;
        HistoryDrawerContent.Visibility = _vm.SalesHistoryDrawerVisible ? Visibility.Visible : Visibility.Collapsed;
        // Shows the placeholder when the search box is null or has no text.
        SearchPlaceholder.Visibility = string.IsNullOrEmpty(SearchBox?.Text) ? Visibility.Visible : Visibility.Collapsed;
        EmptyCartText.Visibility = _vm.Cart.Count == 0 ? Visibility.Visible : Visibility.Collapsed;
        // The list itself is shared by product, DRS and akció payloads.  A DRS
        // ListBox item must not introduce a second, misleading payload owner.
        DrsCartRow.Visibility = Visibility.Collapsed;
        // The akció button is disabled once manual akció is active, so it cannot be applied twice.
        AkcioSection.Visibility = _vm.DiscountHasAkcio ? Visibility.Visible : Visibility.Collapsed;
        AkcioButton.IsEnabled = _vm.DiscountHasAkcio && !_vm.DiscountIsManualAkcio;
        RemoveManualButton.Visibility = _vm.DiscountIsManual ? Visibility.Visible : Visibility.Collapsed;
        // When manual akció is active, both percent panels are hidden and the no-stacking message
        // shows instead. Otherwise _customPercentEntryVisible picks exactly one of the two panels.
        var percentPricingAvailable = !_vm.DiscountIsManualAkcio;
        PercentPanel.Visibility = percentPricingAvailable && !_customPercentEntryVisible ? Visibility.Visible : Visibility.Collapsed;
        CustomPercentEntryPanel.Visibility = percentPricingAvailable && _customPercentEntryVisible ? Visibility.Visible : Visibility.Collapsed;
        // All preset and custom percent controls are enabled only when the pricing actor is a
        // manager. Other users still see them, but disabled.
        Percent30.IsEnabled = Percent40.IsEnabled = Percent50.IsEnabled = OtherPercentButton.IsEnabled = CustomPercentEntryPanel.IsEnabled = _vm.PricingActorIsManager;
        NoStackingMessage.Visibility = _vm.DiscountIsManualAkcio ? Visibility.Visible : Visibility.Collapsed;
        var card = _vm.Workspace.Payment.IsCard;
        CashDetails.Visibility = card ? Visibility.Collapsed : Visibility.Visible;
        CardDetails.Visibility = card ? Visibility.Visible : Visibility.Collapsed;
        // FindResource(typeof(Button)) returns the default button style. The cash and card buttons
        // swap between that style and "SelectedPaymentButton", so exactly one of them looks
        // selected.
        CashButton.Style = (Style)FindResource(card ? typeof(Button) : "SelectedPaymentButton");
        CardButton.Style = (Style)FindResource(card ? "SelectedPaymentButton" : typeof(Button));
        ConfirmPaymentButton.IsEnabled = _vm.PaymentCanConfirm;
        var shortfall = _vm.PaymentHasShortfall;
        // New brushes are parsed on every render. The shortfall flag picks one of two colour sets
        // for the background, the border and both balance texts.
        BalanceValueCard.Background = (Brush)new BrushConverter().ConvertFromString(shortfall ? "#FFF4E5" : "#EAF7F0")!;
        BalanceValueCard.BorderBrush = (Brush)new BrushConverter().ConvertFromString(shortfall ? "#F0CF98" : "#C8E7D6")!;
        BalanceLabel.Foreground = BalanceText.Foreground = (Brush)new BrushConverter().ConvertFromString(shortfall ? "#B36A00" : "#168A55")!;
        // The compact shift badge follows the cash session projection rather than
        // inferring state from the cash drawer's primed row.
        CashSessionBadge.Background = (Brush)new BrushConverter().ConvertFromString(_vm.CashSessionActive ? "#EAF7EF" : "#F2F4F6")!;
        // The text colour follows the same cash-session flag as the badge background above.
        CashSessionStatusText.Foreground = (Brush)new BrushConverter().ConvertFromString(_vm.CashSessionActive ? "#168A55" : "#68727D")!;
    }

    /// <summary>
    /// Toggles the language menu, and marks the click handled so it stops here.
    /// </summary>
    private void Language_Click(object s, RoutedEventArgs e) { LanguageMenu.Visibility = LanguageMenu.Visibility == Visibility.Visible ? Visibility.Collapsed : Visibility.Visible; e.Handled = true; }
    private void LanguageChoice_Click(object s, RoutedEventArgs e)
    {
        // A Tag of "VI" selects Vietnamese. Any other tag, or a sender that is not a Button,
        // selects Hungarian.
        var vietnamese = (s as Button)?.Tag?.ToString() == "VI";
        // Language is pushed to three places (view model, web orders and menu workspace), because
        // each keeps its own language setting.
        _vm.SetLanguage(vietnamese ? UiLanguage.Vietnamese : UiLanguage.Hungarian); _vm.WebOrders.SetLanguage(vietnamese); MenuWorkspace.SetLanguage(vietnamese); LanguageMenu.Visibility = Visibility.Collapsed; e.Handled = true;
    }
    /// <summary>
    /// Logo navigation always goes through NavigationSource.Logo. In PrepareCapture the same call
    /// opens the menu.
    /// </summary>
    private void Logo_Click(object s, RoutedEventArgs e) { _vm.Workspace.Navigate(NavigationSource.Logo); _vm.Refresh(); }
    /// <summary>
    /// Navigates back only from the Menu workspace, but always refreshes.
    /// </summary>
    private void Management_ReturnToSalesRequested(object? s, EventArgs e)
    { if (_vm.Workspace.Workspace == PosWorkspace.Menu) _vm.Workspace.Navigate(NavigationSource.MenuReturn); _vm.Refresh(); }
    private void Search_GotFocus(object s, RoutedEventArgs e) { _vm.Workspace.OpenSearch(); _vm.Refresh(); }
    /// <summary>
    /// Ignores text changes until the window has loaded. After that, every text change is
    /// forwarded, including the ones the virtual keyboard and the clearing code cause by setting
    /// SearchBox.Text.
    /// </summary>
    private void Search_TextChanged(object s, TextChangedEventArgs e) { if (!IsLoaded) return; _vm.SetSearch(SearchBox.Text); }
    private void Keyboard_Click(object s, RoutedEventArgs e) { _vm.Workspace.OpenSearch(); _vm.Workspace.Search.ShowKeyboard(); _vm.Refresh(); e.Handled = true; }
    private void VirtualKey_Click(object s, RoutedEventArgs e)
    {
        // Reads the key from the button's content. "⌫" removes the last character and leaves an
        // empty box empty, "SPACE" appends a space, "↵" only hides the keyboard, and any other
        // content is appended as typed.
        var key = (e.OriginalSource as Button)?.Content?.ToString();
        if (key == "⌫") SearchBox.Text = SearchBox.Text.Length > 0 ? SearchBox.Text[..^1] : "";
        else if (key == "SPACE") SearchBox.Text += " "; else if (key == "↵") _vm.Workspace.Search.HideKeyboard(); else if (key is not null) SearchBox.Text += key;
        // Moves the caret to the end so further typing continues after the inserted text.
        SearchBox.CaretIndex = SearchBox.Text.Length; _vm.Refresh(); e.Handled = true;
    }
    private void Product_Click(object s, RoutedEventArgs e)
    {
        // When Add returns false, the cashier feedback is shown and the search stays open with its
        // text. When it succeeds, the search is dismissed and cleared.
        if ((s as FrameworkElement)?.DataContext is ProductCardModel product)
        {
            if (!_vm.Add(product)) { System.Windows.MessageBox.Show(_vm.CashierFeedback, "JALLAVAN POS Tester", MessageBoxButton.OK, MessageBoxImage.Information); return; }
            _vm.Workspace.DismissSearch(true); SearchBox.Text = ""; _vm.Refresh();
        }
    }
    private void Settings_Click(object s, RoutedEventArgs e)
    {
        // Opens the product's management page. In operational mode this is the live product page;
        // otherwise it is the fixed "menu-product" capture page.
        if ((s as FrameworkElement)?.DataContext is ProductCardModel product)
        {
            _vm.Workspace.DismissSearch(true); SearchBox.Text = ""; _vm.OpenProduct(product);
            if (_vm.IsOperational) MenuWorkspace.OpenOperationalProduct(product);
            else MenuWorkspace.PrepareCapture("menu-product");
        }
        e.Handled = true;
    }
    private void Remove_Click(object s, RoutedEventArgs e) { if ((s as FrameworkElement)?.DataContext is CartLineModel line) _vm.Remove(line); e.Handled = true; }
    /// <summary>
    /// The flag is reset before opening, so every line's overlay starts on the preset buttons.
    /// </summary>
    private void LineDiscount_Click(object s, RoutedEventArgs e) { _customPercentEntryVisible = false; if ((s as FrameworkElement)?.DataContext is CartLineModel line) _vm.OpenDiscount(line); e.Handled = true; }
    /// <summary>
    /// The preset button's Tag is parsed with the current culture. An unparsable tag changes
    /// nothing and leaves the overlay open.
    /// </summary>
    private void Percent_Click(object s, RoutedEventArgs e) { if (decimal.TryParse((s as Button)?.Tag?.ToString(), out var percent)) { _vm.ApplyManualPercent(percent); _vm.CloseDiscount(); } e.Handled = true; }
    /// <summary>
    /// Shows the entry panel at once, then moves focus to the percent box at Input priority, after
    /// the panel has become visible.
    /// </summary>
    private void OtherPercent_Click(object s, RoutedEventArgs e)
    { _customPercentEntryVisible = true; RenderState(); Dispatcher.BeginInvoke(() => CustomPercent.Focus(), System.Windows.Threading.DispatcherPriority.Input); e.Handled = true; }
    /// <summary>
    /// The text is parsed with the current culture first, then with the invariant culture, so a dot
    /// decimal is also accepted. If neither parse succeeds, nothing happens and the entry panel
    /// stays open.
    /// </summary>
    private void CustomPercent_Click(object s, RoutedEventArgs e)
    { if ((decimal.TryParse(CustomPercent.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out var percent) || decimal.TryParse(CustomPercent.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out percent))) { _vm.ApplyManualPercent(percent); _customPercentEntryVisible = false; _vm.CloseDiscount(); } e.Handled = true; }
    private void Akcio_Click(object s, RoutedEventArgs e) { _vm.ApplyManualAkcio(); _vm.CloseDiscount(); e.Handled = true; }
    /// <summary>
    /// Removes any manual percent or akció from the line, then closes the overlay.
    /// </summary>
    private void RemoveManual_Click(object s, RoutedEventArgs e) { _vm.RemoveManualPricing(); _vm.CloseDiscount(); e.Handled = true; }
    private void DiscountClose_Click(object s, RoutedEventArgs e) { _customPercentEntryVisible = false; _vm.CloseDiscount(); e.Handled = true; }
    private void DiscountOutside_Click(object s, MouseButtonEventArgs e) { _customPercentEntryVisible = false; _vm.CloseDiscount(); e.Handled = true; }
    /// <summary>
    /// Marks mouse-downs inside the overlay content as handled, so the outside-click close does not
    /// fire for them.
    /// </summary>
    private void DiscountInside_Click(object s, MouseButtonEventArgs e) => e.Handled = true;
    private void QuantityPlus_Click(object s, RoutedEventArgs e) { if ((s as FrameworkElement)?.DataContext is CartLineModel line) _vm.Increment(line); e.Handled = true; }
    private void QuantityMinus_Click(object s, RoutedEventArgs e) { if ((s as FrameworkElement)?.DataContext is CartLineModel line) _vm.Decrement(line); e.Handled = true; }
    /// <summary>
    /// Only single-character button content is appended as an amount digit. Any other content just
    /// refreshes.
    /// </summary>
    private void Digit_Click(object s, RoutedEventArgs e) { if ((s as Button)?.Content?.ToString() is { Length: 1 } digit) _vm.Workspace.AppendAmount(digit[0]); _vm.Refresh(); }
    private void Backspace_Click(object s, RoutedEventArgs e) { _vm.Workspace.BackspaceAmount(); _vm.Refresh(); }
    private void Clear_Click(object s, RoutedEventArgs e) { _vm.Workspace.ClearAmount(); _vm.Refresh(); }
    /// <summary>
    /// An empty cart returns without asking. Otherwise the cart is cleared only after a Yes answer.
    /// </summary>
    private void ClearCart_Click(object s, RoutedEventArgs e)
    {
        if (_vm.Cart.Count == 0) return;
        if (System.Windows.MessageBox.Show("Biztosan kiüríti a kosarat?", "Kosár ürítése", MessageBoxButton.YesNo, MessageBoxImage.Question) == MessageBoxResult.Yes) _vm.ClearCart();
    }
    /// <summary>
    /// A missing Tag passes an empty string to the filter.
    /// </summary>
    private void Category_Click(object s, RoutedEventArgs e) => _vm.FilterCategory((s as Button)?.Tag?.ToString() ?? "");
    /// <summary>
    /// A missing Tag passes an empty string to AddGeneric.
    /// </summary>
    private void Generic_Click(object s, RoutedEventArgs e) => _vm.AddGeneric((s as Button)?.Tag?.ToString() ?? "");
    private void Payment_Click(object s, RoutedEventArgs e) => OpenPaymentOrGuide();
    private void Webshop_Click(object s, RoutedEventArgs e) { _vm.ToggleDrawer(QuickDrawerKind.Webshop); e.Handled = true; }
    /// <summary>
    /// Reloads web orders, then refreshes so the drawer shows the new list.
    /// </summary>
    private async void WebOrderRefresh_Click(object s, RoutedEventArgs e)
    { await _vm.WebOrders.RefreshAsync(); _vm.Refresh(); e.Handled = true; }
    /// <summary>
    /// Any selection that is not a WebshopOrderRow is ignored, but the view still refreshes.
    /// </summary>
    private void WebOrderSelectionChanged(object s, SelectionChangedEventArgs e)
    { if ((s as ListBox)?.SelectedItem is WebshopOrderRow row) _vm.WebOrders.Select(row); _vm.Refresh(); e.Handled = true; }
    private async void WebOrderPicking_Click(object s, RoutedEventArgs e) { await TransitionWebOrder(WebOrderState.PICKING); e.Handled = true; }
    private async void WebOrderReady_Click(object s, RoutedEventArgs e) { await TransitionWebOrder(WebOrderState.READY); e.Handled = true; }
    private async void WebOrderComplete_Click(object s, RoutedEventArgs e) { await TransitionWebOrder(WebOrderState.COMPLETED); e.Handled = true; }
    /// <summary>
    /// Refresh runs only after a successful transition. InvalidOperationException is swallowed
    /// here, and any other exception propagates to the async void caller.
    /// </summary>
    private async Task TransitionWebOrder(WebOrderState target)
    {
        try { await _vm.WebOrders.TransitionAsync(target); _vm.Refresh(); }
        catch (InvalidOperationException) { /* The drawer exposes the fail-closed result. */ }
    }
    private void Reorder_Click(object s, RoutedEventArgs e) { _vm.ToggleDrawer(QuickDrawerKind.Reorder); e.Handled = true; }
    private void History_Click(object s, RoutedEventArgs e) { _vm.ToggleDrawer(QuickDrawerKind.SalesHistory); e.Handled = true; }
    private void DrawerClose_Click(object s, RoutedEventArgs e) { _vm.CloseDrawer(); e.Handled = true; }
    private void DrawerInside_Click(object s, MouseButtonEventArgs e) => e.Handled = true;
    /// <summary>
    /// Handled is set before the await, because the routed event has finished routing by the time
    /// the await resumes.
    /// </summary>
    private async void ReorderHandled_Click(object s, RoutedEventArgs e)
    {
        e.Handled = true;
        // Acts on the first catalogue product. The drawer closes only when the action reports
        // true.
        if (_reorderActions is not null && await _reorderActions.MarkHandledAsync(_vm.Products[0].Id, 24, default))
            _vm.CloseDrawer();
    }
    private async void ReorderExclude_Click(object s, RoutedEventArgs e)
    {
        e.Handled = true;
        // Same pattern as ReorderHandled_Click: it acts on the first catalogue product, and the
        // drawer stays open when the exclusion reports false.
        if (_reorderActions is not null && await _reorderActions.ExcludeAsync(_vm.Products[0].Id))
            _vm.CloseDrawer();
    }
    private void CancelPayment_Click(object s, RoutedEventArgs e) { _vm.Workspace.CancelPayment(); _vm.Refresh(); }
    /// <summary>
    /// Commits the sale first, then prints. A commit exception shows the sale failure message.
    /// PrintCommittedReceipt handles its own errors, so a print failure never produces the
    /// sale-failure message.
    /// </summary>
    private async void Confirm_Click(object s, RoutedEventArgs e)
    {
        e.Handled = true;
        // Checks PaymentCanConfirm again here, because the button's enabled state is only
        // refreshed when RenderState runs.
        if (!_vm.PaymentCanConfirm) return;
        try { var sale = await _vm.CompletePaymentAsync(); await PrintCommittedReceipt(sale); }
        catch (Exception ex) { ShowSaleFailure(ex); }
    }
    private void PaymentMethod_Click(object s, RoutedEventArgs e)
    {
        // A button without a Tag counts as CASH.
        var method = (s as Button)?.Tag?.ToString() ?? "CASH";
        // Card is refused while the central connection is marked unavailable, and the current
        // method is left unchanged.
        if (method == "CARD" && !_centralAvailable) { System.Windows.MessageBox.Show(_vm.L["CardOnlineRequired"], "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.Information); e.Handled = true; return; }
        _vm.SetPaymentMethod(method); e.Handled = true;
    }
    /// <summary>
    /// Applies one connection state to the status area. The colour string is parsed once, and the
    /// same brush is reused for the dot.
    /// </summary>
    private void ApplyConnection(PosConnectionState state)
    {
        var presentation = ConnectionPresentationResolver.Resolve(state);
        StatusText.Text = presentation.Text;
        StatusText.Foreground = (Brush)new BrushConverter().ConvertFromString(presentation.Color)!;
        StatusDot.Fill = StatusText.Foreground;
        StatusText.ToolTip = presentation.AccessibleDescription;
    }
    /// <summary>
    /// The denomination comes from the button's Tag, parsed with the current culture. An unparsable
    /// Tag only refreshes.
    /// </summary>
    private void Denomination_Click(object s, RoutedEventArgs e) { if (decimal.TryParse((s as Button)?.Tag?.ToString(), out var value)) _vm.Workspace.Payment.SetDenomination(value); _vm.Refresh(); e.Handled = true; }
    /// <summary>
    /// Payment digits come from the Tag, not the Content as in Digit_Click. Only single-character
    /// tags are appended.
    /// </summary>
    private void PaymentDigit_Click(object s, RoutedEventArgs e) { if ((s as Button)?.Tag?.ToString() is { Length: 1 } digit) _vm.Workspace.Payment.AppendDigit(digit[0]); _vm.Refresh(); e.Handled = true; }
    private void PaymentBackspace_Click(object s, RoutedEventArgs e) { _vm.Workspace.Payment.Backspace(); _vm.Refresh(); e.Handled = true; }
    /// <summary>
    /// Clicks inside the modal surface return without being handled. Any other click cancels the
    /// payment and is marked handled.
    /// </summary>
    private void PaymentOutside_Click(object s, MouseButtonEventArgs e)
    { if (IsWithin(e.OriginalSource as DependencyObject, PaymentModalSurface)) return; _vm.Workspace.CancelPayment(); _vm.Refresh(); e.Handled = true; }
    /// <summary>
    /// The touch version of PaymentOutside_Click, with the same inside test and the same cancel.
    /// </summary>
    private void PaymentOutside_TouchDown(object s, TouchEventArgs e)
    { if (IsWithin(e.OriginalSource as DependencyObject, PaymentModalSurface)) return; _vm.Workspace.CancelPayment(); _vm.Refresh(); e.Handled = true; }
    /// <summary>
    /// Intentionally empty. Handled is not set, so the event continues normally.
    /// </summary>
    private void PaymentInside_Click(object s, MouseButtonEventArgs e) { /* Keep modal interactions local. */ }
    private void PaymentInside_TouchDown(object s, TouchEventArgs e) { /* Keep modal interactions local. */ }
    /// <summary>
    /// Closes transient surfaces on any mouse-down elsewhere in the window. When search is open, it
    /// takes priority over the drawer. Dismissing search does not mark the event handled, so the
    /// element that was clicked still receives the click.
    /// </summary>
    private void Window_PreviewMouseDown(object s, MouseButtonEventArgs e)
    {
        var source = e.OriginalSource as DependencyObject;
        if (_vm.Workspace.Search.IsOpen)
        {
            if (IsWithin(source, SearchSurface) || IsWithin(source, KeyboardPanel) || IsWithin(source, ProductResultsSurface)) return;
            _vm.Workspace.DismissSearch(true); SearchBox.Text = ""; _vm.Refresh();
        }
        else if (_vm.DrawerVisible && !IsWithin(source, QuickDrawer))
        {
            _vm.CloseDrawer();
            // Clicks on the quick operation buttons close the drawer but still reach their button.
            // Clicks anywhere else are swallowed, so closing the drawer does not also activate
            // what lies under it.
            if (!IsWithin(source, QuickOperations)) e.Handled = true;
        }
    }
    /// <summary>
    /// Walks up from the source to the root and returns true once the given ancestor is reached. A
    /// null source, or a chain that never meets the ancestor, returns false.
    /// </summary>
    private static bool IsWithin(DependencyObject? source, DependencyObject ancestor)
    {
        for (var current = source; current is not null; current = InputParent(current))
            if (ReferenceEquals(current, ancestor)) return true;
        return false;
    }
    /// <summary>
    /// Uses the visual parent for 2D and 3D visuals, and the logical parent for other elements,
    /// such as text content inside a TextBlock.
    /// </summary>
    private static DependencyObject? InputParent(DependencyObject current)
        => current is Visual || current is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(current) : LogicalTreeHelper.GetParent(current);
    /// <summary>
    /// Scan handling comes first. Enter with a barcode candidate goes to the management page or to
    /// the sale. Any other key is mapped to a PosInput, routed using EffectiveInputContext, and
    /// carried out here.
    /// </summary>
    private async void Window_PreviewKeyDown(object s, KeyEventArgs e)
    {
        var scannerDigit = ScannerDigit(e.Key);
        // Every digit key is buffered, even while typing in a text box. Handled is not set, so the
        // digit still reaches the focused control.
        if (scannerDigit is char digit) _keyboardScanner.Push(digit, DateTimeOffset.UtcNow);
        if (e.Key == Key.Enter)
        {
            // The terminator push with the flag set asks the scanner for the buffered code, or
            // null when there is none.
            var scanned = _keyboardScanner.Push('\0', DateTimeOffset.UtcNow, true);
            // A valid cached barcode wins over stale visible search text.
            var barcode = ProductSearchText.IsBarcodeCandidate(scanned ?? string.Empty) ? scanned : _vm.Workspace.Search.IsOpen && ProductSearchText.IsBarcodeCandidate(SearchBox.Text) ? SearchBox.Text : null;
            // In the management menu the scan belongs to the open management page (receiving,
            // stocktake, transfer or product lookup), not to the sale.
            if (barcode is not null && _vm.Workspace.Workspace == PosWorkspace.Menu) { e.Handled = true; await HandleManagementBarcodeAsync(barcode); return; }
            // In the sale, an accepted scan clears the search box. A rejected one leaves the
            // barcode there with the caret at the end, and shows the feedback if there is any.
            if (barcode is not null)
            {
                var accepted = _vm.HandleScannerBarcode(barcode);
                SearchBox.Text = accepted ? "" : barcode; SearchBox.CaretIndex = SearchBox.Text.Length;
                if (!accepted && _vm.CashierFeedback.Length > 0) System.Windows.MessageBox.Show(_vm.CashierFeedback, "JALLAVAN POS Tester", MessageBoxButton.OK, MessageBoxImage.Information);
                e.Handled = true; return;
            }
        }
        // Only these keys become inputs. Minus, C and K carry whether a TextBox has focus, so the
        // router can treat them as typing. Enter without a barcode, digits and all other keys map
        // to null and return unhandled.
        var input = e.Key switch
        {
            Key.Escape => new PosInput(PosInputKind.Escape, IsRepeat: e.IsRepeat),
            Key.Space => new PosInput(PosInputKind.Space, IsRepeat: e.IsRepeat),
            Key.F3 => new PosInput(PosInputKind.Function3),
            Key.Back => new PosInput(PosInputKind.Backspace),
            Key.Add or Key.OemPlus => new PosInput(PosInputKind.Plus),
            Key.Subtract or Key.OemMinus => new PosInput(PosInputKind.Minus, IsTextEntry: Keyboard.FocusedElement is TextBox),
            Key.C => new PosInput(PosInputKind.Letter, "C", Keyboard.FocusedElement is TextBox),
            Key.K => new PosInput(PosInputKind.Letter, "K", Keyboard.FocusedElement is TextBox),
            _ => null
        };
        if (input is null) return;
        // The router alone decides what the key means in the current context. The window only
        // carries out the resulting command.
        var command = _vm.Router.Route(EffectiveInputContext, input);
        // None and SearchText return without setting Handled, so the key keeps tunnelling to the
        // focused TextBox and typing still works.
        if (command.Kind is PosCommandKind.None or PosCommandKind.SearchText) return;
        // From here on the key is consumed and will not reach the focused control.
        e.Handled = true;
        switch (command.Kind)
        {
            case PosCommandKind.Navigate: _vm.Workspace.Navigate(NavigationSource.Escape); break;
            // Focus is moved to the search box after the search opens, so the following keys type
            // into it.
            case PosCommandKind.OpenSearch: _vm.Workspace.OpenSearch(); SearchBox.Focus(); break;
            case PosCommandKind.OpenPayment: OpenPaymentOrGuide(); break;
            case PosCommandKind.ConfirmPayment:
                // Uses the same commit-then-print path as Confirm_Click.
                try { var sale = await _vm.CompletePaymentAsync(); await PrintCommittedReceipt(sale); }
                catch (Exception ex) { ShowSaleFailure(ex); }
                break;
            // Payment method and amount shortcuts are passed back to the view model as the raw
            // command kind.
            case PosCommandKind.SelectCash or PosCommandKind.SelectCard or PosCommandKind.PaymentAmountBackspace: _vm.HandlePaymentShortcut(command.Kind); break;
            case PosCommandKind.AmountBackspace: _vm.Workspace.BackspaceAmount(); break;
            // Decrements the line whose Id equals LastAddedLineId. If no cart line matches,
            // nothing happens.
            case PosCommandKind.DecrementLine: if (_vm.Cart.FirstOrDefault(x => x.Id == _vm.LastAddedLineId) is { } line) _vm.Decrement(line); break;
        }
        // Refreshes after every handled command.
        _vm.Refresh();
    }
    /// <summary>
    /// Maps top-row and numpad digit keys to characters by offset. For example, NumPad7 is 7 keys
    /// past NumPad0, so the result is '0' plus 7, which is '7'. All other keys return null.
    /// </summary>
    private static char? ScannerDigit(Key key)
        => key is >= Key.D0 and <= Key.D9 ? (char)('0' + key - Key.D0) : key is >= Key.NumPad0 and <= Key.NumPad9 ? (char)('0' + key - Key.NumPad0) : null;

    /// <summary>
    /// When payment cannot open, the cashier feedback is shown. In operational mode with no active
    /// cash session, the window also switches to the menu and opens the cash page so a session can
    /// be started.
    /// </summary>
    private void OpenPaymentOrGuide()
    {
        if (_vm.OpenPayment()) return;
        System.Windows.MessageBox.Show(_vm.CashierFeedback, "JALLAVAN POS Tester · műszak", MessageBoxButton.OK, MessageBoxImage.Information);
        if (_vm.IsOperational && !_vm.CashSessionActive) { _vm.Workspace.Navigate(NavigationSource.Logo); MenuWorkspace.OpenCash(); _vm.Refresh(); }
    }

    /// <summary>
    /// Shows only the reference from SafeReference, never the raw exception message.
    /// </summary>
    private static void ShowSaleFailure(Exception error)
    {
        System.Windows.MessageBox.Show(
            "A Tester Central nem fogadta el az értékesítést. A kosár változatlan maradt.\n\n" + TesterCentralApiError.SafeReference(error),
            "JALLAVAN POS Tester", MessageBoxButton.OK, MessageBoxImage.Warning);
    }

    /// <summary>
    /// Does nothing when there is no sale gateway or the sale is still waiting to sync. A print
    /// failure is caught and reported as a warning that the sale itself was kept, and the exception
    /// is never rethrown to the caller.
    /// </summary>
    private async Task PrintCommittedReceipt(PosSaleCommitResult sale)
    {
        if (_saleManagement is null || sale.PendingSync) return;
        try
        {
            var printer = await TesterLocalReceiptPrinter.PrintAsync(_saleManagement, sale);
            System.Windows.MessageBox.Show(
                $"Sikeres Tester értékesítés: {sale.SaleNumber}\nNyugta: {sale.ReceiptNumber}\nNyomtató: {printer}",
                "JALLAVAN POS Tester", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception error)
        {
            System.Windows.MessageBox.Show(
                $"Az értékesítés sikeresen megmaradt a Tester Central rendszerben.\nBizonylat: {sale.ReceiptNumber}\n\nA helyi nyomtatás nem sikerült: {TesterCentralApiError.SafeReference(error)}\n\nA Tranzakciók nézetből a nyugta újranyomtatható.",
                "JALLAVAN POS Tester · nyugta", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }
}
