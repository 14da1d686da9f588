/*
 * Hosts the management menu as one user control. All of its pages exist at once, and Show toggles
 * them while recording the current route, which InputContext, HandleBarcodeAsync and
 * PrepareCapture then consult. Purchasing, stocktake, transfer, inventory and sync settings pass
 * straight through to the hosted workspaces. The product, transaction and cash gateways are kept
 * in fields and drive the pages written here. Cash state flows from each gateway call into
 * SetCashSession, which updates CashWorkspaceState, redraws the cash page and raises
 * CashSessionChanged. ConfigureOperationalShell reads the gateway fields, so it belongs after the
 * other Configure calls.
 */
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace Jallavan.Pos.Desktop;

/// <summary>
/// The management menu: hosts the purchasing (with stocktake and transfer), device and sync
/// workspaces and the cash, product and transaction pages over the gateways the shell hands in.
/// </summary>
public partial class ManagementWorkspace : UserControl
{
    /// <summary>
    /// Records whether a session is active and what the cash page may offer. SetCashSession feeds
    /// it, and RenderCash and the dashboard read it.
    /// </summary>
    private readonly CashWorkspaceState _cashState = new();
    private IPosCashGateway? _cash;
    /// <summary>
    /// The last projection a gateway returned. Its Version is sent back with each later cash call,
    /// and its Reference, ExpectedCash and Variance fill the cash page.
    /// </summary>
    private PosCashSessionProjection? _cashSession;
    private IPosProductGateway? _products;
    private IPosSaleGateway? _sales;
    /// <summary>
    /// The snapshot loaded into the product editor. Save does nothing while this is null, so an
    /// update is only built from a snapshot the gateway returned.
    /// </summary>
    private ProductEditorSnapshot? _product;
    /// <summary>
    /// Route of the visible page; Show replaces any route it does not know with "dashboard".
    /// </summary>
    private string _route = "dashboard";
    private bool _vietnamese;

    public ManagementWorkspace()
    {
        InitializeComponent();
        // Starting on the dashboard also writes the session status text into DashboardText.
        Show("dashboard");
    }

    /// <summary>
    /// Raised with whether a cash session is active after the cash page opens or closes one.
    /// </summary>
    public event Action<bool>? CashSessionChanged;
    public event EventHandler? ReturnToSalesRequested;

    /// <summary>
    /// The purchasing page decides the context of its own scanner pages; the product page takes
    /// barcodes as product lookups; every other page has no scanner input.
    /// </summary>
    public InputContext InputContext => _route switch
    {
        "inventory" => PurchasingPage.InputContext,
        "product" => InputContext.ProductEdit,
        _ => InputContext.MenuNonScanner
    };

    public void ConfigurePurchasing(IPurchasingWorkspaceOperations operations, PurchasingSessionContext context, Guid supplierId) =>
        PurchasingPage.Configure(operations, context, supplierId);

    public void ConfigureStocktake(IStocktakeWorkspaceOperations operations, StocktakeWorkspaceContext context) =>
        PurchasingPage.ConfigureStocktake(operations, context);

    public void ConfigureTransfer(IStockTransferOperations operations, StockTransferWorkspaceContext context) =>
        PurchasingPage.ConfigureTransfer(operations, context);

    public void ConfigureOperationalInventory(IReadOnlyList<ProductCardModel> products, IPosInventoryGateway? inventoryManagement = null) =>
        PurchasingPage.ConfigureOperationalInventory(products, inventoryManagement);

    public void ConfigureSync(SyncDiagnostics diagnostics, Func<CancellationToken, Task<SyncDiagnostics>>? refresh = null) =>
        SyncPage.Configure(diagnostics, refresh);

    public void ConfigureProductManagement(IPosProductGateway products)
    {
        // A product gateway also enables category management, whose dialog works on the same
        // gateway.
        _products = products;
        CategoriesButton.IsEnabled = true;
    }

    public void ConfigureTransactions(IPosSaleGateway sales) => _sales = sales;

    public void ConfigureCash(IPosCashGateway cash, PosCashSessionProjection? activeSession)
    {
        _cash = cash;
        SetCashSession(activeSession);
    }

    /// <summary>
    /// In the operational shell only the pages whose gateway was handed in are offered.
    /// </summary>
    public void ConfigureOperationalShell()
    {
        // Each button checks its field at call time, so a gateway configured after this call
        // leaves its button hidden until this runs again.
        ProductButton.Visibility = _products is null ? Visibility.Collapsed : Visibility.Visible;
        TransactionsButton.Visibility = _sales is null ? Visibility.Collapsed : Visibility.Visible;
        CashButton.Visibility = _cash is null ? Visibility.Collapsed : Visibility.Visible;
        Show("dashboard");
    }

    public void OpenCash() => Show("cash");

    public async void OpenOperationalProduct(ProductCardModel product)
    {
        // The card's name and price show at once. Save is disabled and _product cleared, so the
        // previous product's snapshot cannot be saved while GetAsync runs. Without a gateway the
        // page stays a read-only view of the card.
        Show("product");
        ProductNameBox.Text = product.AuthorityName ?? product.Name;
        ProductPriceBox.Text = product.Price.ToString("0.##", CultureInfo.InvariantCulture);
        ProductSaveButton.IsEnabled = false;
        _product = null;
        if (_products is null) return;
        try { ShowProduct(await _products.GetAsync(product.Id)); }
        catch (Exception ex) { ProductFeedback.Text = TesterCentralApiError.UserMessage(ex); }
    }

    public async Task<bool> HandleBarcodeAsync(string barcode, CancellationToken ct = default)
    {
        // On the inventory route the purchasing workspace decides. On the product page with a
        // gateway the barcode is resolved and loaded, and true is returned whether the lookup
        // succeeded or its error was shown. Every other route returns false.
        if (_route == "inventory") return await PurchasingPage.HandleBarcodeAsync(barcode, ct);
        if (_route != "product" || _products is null) return false;
        try { ShowProduct((await _products.ResolveBarcodeAsync(barcode, ct)).Product); }
        catch (Exception ex) { ProductFeedback.Text = TesterCentralApiError.UserMessage(ex); }
        return true;
    }

    public void SetLanguage(bool vietnamese)
    {
        _vietnamese = vietnamese;
        // RenderCash follows Translate because the cash texts come from CashWorkspaceState in the
        // chosen language, not from translated element text.
        Translate(this);
        RenderCash();
    }

    /// <summary>
    /// "menu-dashboard", "menu-product", "menu-cash", "menu-device-*", "menu-sync-*" and the
    /// purchasing views ("menu-receiving", "menu-stocktake-*", "menu-transfer-*", ...); a "-vi"
    /// view is shown in Vietnamese.
    /// </summary>
    public void PrepareCapture(string view)
    {
        // The checks run in order, so the first matching word wins. For example, "menu-sync-vi"
        // prepares and shows the sync page in Vietnamese, while a view matching none, such as
        // "menu-receiving", goes to the purchasing workspace.
        var vietnamese = view.Contains("-vi", StringComparison.Ordinal);
        if (view.Contains("product", StringComparison.Ordinal)) Show("product");
        else if (view.Contains("cash", StringComparison.Ordinal)) Show("cash");
        else if (view.Contains("transactions", StringComparison.Ordinal)) Show("transactions");
        else if (view.Contains("device", StringComparison.Ordinal)) { DevicePage.PrepareCapture(view); Show("device"); }
        else if (view.Contains("sync", StringComparison.Ordinal)) { SyncPage.PrepareCapture(view, vietnamese); Show("sync"); }
        else if (view == "menu-dashboard") Show("dashboard");
        else { PurchasingPage.PrepareCapture(view); Show("inventory"); }
        // Only a "-vi" view switches the language; other views leave it as it was.
        if (vietnamese) SetLanguage(true);
    }

    private void Route_Click(object sender, RoutedEventArgs e)
    {
        // The element's Tag names the route; a tag Show does not know falls back to the dashboard.
        if (sender is FrameworkElement { Tag: string route }) Show(route);
        e.Handled = true;
    }

    private void Return_Click(object sender, RoutedEventArgs e)
    {
        ReturnToSalesRequested?.Invoke(this, EventArgs.Empty);
        e.Handled = true;
    }

    private void Show(string route)
    {
        _route = route;
        // Every page is collapsed first, so exactly one is visible after the switch.
        DashboardPage.Visibility = ProductPage.Visibility = PurchasingPage.Visibility = TransactionsPage.Visibility =
            CashPage.Visibility = DevicePage.Visibility = SyncPage.Visibility = Visibility.Collapsed;
        switch (route)
        {
            case "product": ProductPage.Visibility = Visibility.Visible; break;
            case "inventory": PurchasingPage.Visibility = Visibility.Visible; break;
            case "transactions": TransactionsPage.Visibility = Visibility.Visible; break;
            // The cash page is redrawn on entry so its buttons match the latest session state.
            case "cash": CashPage.Visibility = Visibility.Visible; RenderCash(); break;
            case "device": DevicePage.Visibility = Visibility.Visible; break;
            case "sync": SyncPage.Visibility = Visibility.Visible; break;
            default:
                // The route is normalised so _route, and with it InputContext, agree with the page
                // actually shown.
                _route = "dashboard";
                DashboardPage.Visibility = Visibility.Visible;
                DashboardText.Text = _cashState.SessionStatusText(Language);
                break;
        }
    }

    /// <summary>
    /// Hides FrameworkElement.Language inside this class; it is Hungarian until SetLanguage(true)
    /// is called.
    /// </summary>
    private new UiLanguage Language => _vietnamese ? UiLanguage.Vietnamese : UiLanguage.Hungarian;

    private void Translate(DependencyObject root)
    {
        // The logical tree is walked, so pages that are collapsed or not yet loaded are translated
        // too.
        foreach (var child in LogicalTreeHelper.GetChildren(root).OfType<DependencyObject>())
        {
            // The hosted workspaces translate themselves in their own captures.
            if (child is PurchasingWorkspace or DeviceWorkspace or SyncWorkspace) continue;
            // Each TextBlock is translated from the text it currently shows, using
            // ManagementLocalization.
            if (child is TextBlock text) text.Text = ManagementLocalization.Translate(text.Text, _vietnamese);
            else if (child is Button { Content: string content } button) button.Content = ManagementLocalization.Translate(content, _vietnamese);
            // Recurses into every child, so text inside nested panels is reached too.
            Translate(child);
        }
    }

    private void ShowProduct(ProductEditorSnapshot product)
    {
        // Loading a snapshot enables save and clears old feedback, so callers that report a result
        // must set ProductFeedback after this call.
        _product = product;
        ProductNameBox.Text = product.Name;
        ProductPriceBox.Text = product.SellingPriceBrutto.ToString("0.##", CultureInfo.InvariantCulture);
        ProductSaveButton.IsEnabled = true;
        ProductFeedback.Text = "";
    }

    private async void ProductSave_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_products is null || _product is not { } p) return;
        // The price is first read as invariant without group separators, so "1.5" is 1.5 in any
        // culture. Next it is tried in the current culture, so a Hungarian "1,5" is 1.5. Last
        // comes invariant with group separators. Negative prices and blank names are refused
        // before anything is sent.
        if (!(decimal.TryParse(ProductPriceBox.Text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var price) || decimal.TryParse(ProductPriceBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out price) || decimal.TryParse(ProductPriceBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out price)) || price < 0 || string.IsNullOrWhiteSpace(ProductNameBox.Text))
        {
            ProductFeedback.Text = "Érvényes név és ár szükséges.";
            return;
        }
        // Disabled during the call so a second click cannot send a second update. Success
        // re-enables it through ShowProduct, and failure re-enables it in the catch.
        ProductSaveButton.IsEnabled = false;
        try
        {
            // Only the name and price come from the form. Every other field, including the
            // snapshot's Version, is copied from the loaded product, and each save gets a fresh
            // operation id.
            var update = new PosProductUpdate(ProductNameBox.Text.Trim(), p.Amount, p.Unit, price, p.AgeRestricted, p.DrsApplicable,
                p.DrsConfigurationId, p.PrimaryCategoryId, p.Version, Guid.NewGuid(), null, p.Ean, p.PackageEan, p.PackageQuantity,
                p.TaxClassId, p.PurchaseCostBrutto, p.TargetGrossMargin, p.DrsQuantityPerMerchandiseUnit, p.Barcodes);
            ShowProduct(await _products.SaveAsync(p.ProductId, update));
            // Set after ShowProduct, because ShowProduct clears the feedback.
            ProductFeedback.Text = "✓ Mentve";
        }
        catch (Exception ex)
        {
            ProductFeedback.Text = TesterCentralApiError.UserMessage(ex);
            ProductSaveButton.IsEnabled = true;
        }
    }

    private void Categories_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_products is null) return;
        new CategoryManagementDialog(_products) { Owner = Window.GetWindow(this) }.ShowDialog();
    }

    private async void TransactionList_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Cleared first so that a failed load or an empty selection shows nothing from the
        // previously selected sale.
        ReprintButton.IsEnabled = false;
        TransactionLines.ItemsSource = null;
        if (_sales is null || TransactionList.SelectedItem is not PosTransactionRow row) return;
        try
        {
            var detail = await _sales.DetailAsync(row.SaleId);
            TransactionLines.ItemsSource = detail.Lines.Select(x => $"{x.Quantity:0.###} × {x.Display} · {x.FinalTotal:0} Ft").ToArray();
            TransactionFeedback.Text = $"{detail.Sale.SaleNumber} · {detail.Sale.PaymentMethod} · {detail.Sale.FinalPayableTotal:0} {detail.Sale.Currency}";
            ReprintButton.IsEnabled = true;
        }
        catch (Exception ex) { TransactionFeedback.Text = TesterCentralApiError.UserMessage(ex); }
    }

    private async void Reprint_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_sales is null || TransactionList.SelectedItem is not PosTransactionRow row) return;
        ReprintButton.IsEnabled = false;
        // The text the printer call returns is shown after the tick. The finally block re-enables
        // the button after success or failure alike.
        try { TransactionFeedback.Text = "✓ " + await TesterLocalReceiptPrinter.PrintAsync(_sales, row.SaleId, "legacy"); }
        catch (Exception ex) { TransactionFeedback.Text = TesterCentralApiError.UserMessage(ex); }
        finally { ReprintButton.IsEnabled = true; }
    }

    private void SetCashSession(PosCashSessionProjection? session)
    {
        _cashSession = session;
        // A session counts as active only while it exists and has no close time. A closed session
        // still shows its reference but enables no session actions.
        var active = session is not null && session.ClosedAtUtc is null;
        _cashState.SetSessionActive(active);
        RenderCash();
        // Raised on every update, including the first one from ConfigureCash.
        CashSessionChanged?.Invoke(active);
    }

    private void RenderCash()
    {
        CashStatusText.Text = _cashState.SessionStatusText(Language);
        // The expected amount appears only when both the cash state and the session allow
        // financial figures. Otherwise only the reference shows, or nothing when there is no
        // session.
        CashExpectedText.Text = _cashSession is { } s && _cashState.ExpectedCashVisible && s.FinancialVisible
            ? $"{s.Reference} · {s.ExpectedCash:0} {s.Currency}"
            : _cashSession?.Reference ?? "";
        var ready = _cash is not null;
        CashOpenButton.IsEnabled = ready && _cashState.CanOpenSession;
        CashInButton.IsEnabled = ready && _cashState.HasActiveSession && _cashState.CanCashIn;
        CashOutButton.IsEnabled = ready && _cashState.HasActiveSession && _cashState.CanCashOut;
        CashCountButton.IsEnabled = ready && _cashState.HasActiveSession;
        // Approval needs a variance that is present and non-zero; a null or zero variance leaves
        // the button disabled.
        CashApproveButton.IsEnabled = ready && _cashSession?.Variance is not null and not 0m && _cashState.CanApproveVariance;
        CashHistoryButton.IsEnabled = ready && _cashState.HistoryAccessible;
    }

    private bool TryAmount(out decimal amount)
    {
        // Uses the same three parses as the product price. Zero is accepted; negative or
        // unreadable text sets the feedback and returns false.
        if ((decimal.TryParse(CashAmountBox.Text, NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out amount) || decimal.TryParse(CashAmountBox.Text, NumberStyles.Number, CultureInfo.CurrentCulture, out amount) || decimal.TryParse(CashAmountBox.Text, NumberStyles.Number, CultureInfo.InvariantCulture, out amount)) && amount >= 0) return true;
        CashFeedback.Text = "Érvényes összeg szükséges.";
        return false;
    }

    /// <summary>
    /// A blank reason is passed to the gateway as null.
    /// </summary>
    private string? Reason => string.IsNullOrWhiteSpace(CashReasonBox.Text) ? null : CashReasonBox.Text.Trim();

    /// <summary>
    /// Every cash action goes through here. The projection the gateway returns replaces the
    /// session, and the inputs are cleared only on success. On failure the inputs stay for
    /// correction and the error appears in CashFeedback.
    /// </summary>
    private async Task CashAsync(Func<IPosCashGateway, Task<PosCashSessionProjection>> action)
    {
        if (_cash is null) return;
        try
        {
            SetCashSession(await action(_cash));
            CashAmountBox.Text = CashReasonBox.Text = "";
            CashFeedback.Text = "✓";
        }
        catch (Exception ex) { CashFeedback.Text = TesterCentralApiError.UserMessage(ex); }
    }

    private async void CashOpen_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The typed amount goes to OpenAsync with a fresh operation id, whether or not a session
        // is shown.
        if (TryAmount(out var amount)) await CashAsync(x => x.OpenAsync(amount, Guid.NewGuid()));
    }

    private async void CashMovement_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The clicked element's Tag is the movement type passed to the gateway, so one handler can
        // serve several buttons. Nothing is sent without a session or a valid amount.
        if (_cashSession is null || sender is not FrameworkElement { Tag: string type } || !TryAmount(out var amount)) return;
        // The version is read before the call and sent with it, so the gateway knows which state
        // of the session the action was based on.
        var version = _cashSession.Version;
        await CashAsync(x => x.PostMovementAsync(type, amount, Reason, version, Guid.NewGuid()));
    }

    private async void CashCount_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_cashSession is null || !TryAmount(out var amount)) return;
        var version = _cashSession.Version;
        await CashAsync(x => x.ConfirmCountAsync(amount, Reason, version, Guid.NewGuid()));
    }

    private async void CashApprove_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_cashSession is null) return;
        var version = _cashSession.Version;
        await CashAsync(x => x.ApproveVarianceAsync(version, Guid.NewGuid()));
    }

    private async void CashHistory_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_cash is null) return;
        try
        {
            // Open times are shown in local time. Each load replaces the list instead of appending
            // to it.
            CashHistoryList.ItemsSource = (await _cash.HistoryAsync())
                .Select(x => $"{x.Reference} · {x.OpenedAtUtc.ToLocalTime():yyyy.MM.dd HH:mm} · {x.Status} · {x.ExpectedCash:0} {x.Currency}")
                .ToArray();
        }
        catch (Exception ex) { CashFeedback.Text = TesterCentralApiError.UserMessage(ex); }
    }
}
