/*
 * Hosts a purchasing and inventory workspace whose pages (overview, orders, order detail,
 * receiving, mapping, history, suppliers, stocktake, transfer) share one area, and only one is
 * visible at a time. The active route, set by Show, decides which page is visible, which tab is
 * highlighted and where scanned barcodes go. The Configure methods must run before
 * ConfigureOperationalInventory if their tabs are to stay reachable; a call in the other order
 * leaves only the overview. Receiving scans, commits and cancels go through a shared
 * PurchasingWorkspaceState. PrepareCapture fills the view from a fixed-data operations class.
 */
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace Jallavan.Pos.Desktop;

public partial class PurchasingWorkspace : UserControl
{
    /// <summary>
    /// Built with null operations and context until Configure replaces it, so receiving actions
    /// before then depend on how the state treats missing operations.
    /// </summary>
    private PurchasingWorkspaceState _state = new(null, null);
    /// <summary>
    /// Any route string Show does not recognise still shows the overview page, but it is kept here
    /// as given, so InputContext becomes MenuNonScanner and no tab is highlighted.
    /// </summary>
    private string _route = "overview";
    /// <summary>
    /// Set once by SetVietnamese so the label tree is translated at most once; a second pass would
    /// run the map over text that is already Vietnamese.
    /// </summary>
    private bool _vietnamese;
    private bool _inventoryProjectionOnly;
    /// <summary>
    /// Set by any of the three Configure methods and read by ConfigureOperationalInventory to
    /// choose between projection mode and full navigation.
    /// </summary>
    private bool _operationsConfigured;
    private IPosInventoryGateway? _inventoryManagement;
    /// <summary>
    /// May be an ObservableCollection handed in by the caller, in which case the click handlers
    /// update it in place rather than replace it.
    /// </summary>
    private IReadOnlyList<ProductCardModel> _operationalProducts = [];

    public PurchasingWorkspace()
    {
        InitializeComponent();
        Show("overview");
    }

    /// <summary>
    /// Maps the active route to the scanner context that HandleBarcodeAsync uses for dispatch;
    /// every non-scanning route, including unknown ones, falls to MenuNonScanner.
    /// </summary>
    public InputContext InputContext => _route switch
    {
        "receiving" => InputContext.Receiving,
        "stocktake" => InputContext.Stocktake,
        "transfer" => InputContext.Transfer,
        _ => InputContext.MenuNonScanner
    };

    public void Configure(IPurchasingWorkspaceOperations operations,
        PurchasingSessionContext context, Guid supplierId)
    {
        // A fresh state is built on each call, so a second Configure discards any draft, scan
        // feedback and finalization availability held by the previous state.
        _state = new(operations, context);
        _state.SelectSupplier(supplierId);
        _operationsConfigured = true;
    }

    public void ConfigureStocktake(IStocktakeWorkspaceOperations operations, StocktakeWorkspaceContext context)
    {
        StocktakePage.Configure(operations, context);
        _operationsConfigured = true;
    }

    public void ConfigureTransfer(IStockTransferOperations operations, StockTransferWorkspaceContext context)
    {
        TransferPage.Configure(operations, context);
        _operationsConfigured = true;
    }

    public void ConfigureOperationalInventory(IReadOnlyList<ProductCardModel> products,
        IPosInventoryGateway? inventoryManagement = null)
    {
        // Projection mode hides the navigation bar, and Tab_Click ignores clicks, so the view
        // stays pinned to the overview. Receiving, stocktake or transfer operations handed in
        // before keep their tabs reachable.
        _inventoryProjectionOnly = !_operationsConfigured;
        _inventoryManagement = inventoryManagement;
        _operationalProducts = products;
        if (_inventoryProjectionOnly) NavigationBar.Visibility = Visibility.Collapsed;
        // Binds a sorted copy, so the bound list does not follow later changes to the collection
        // itself; the click handlers rebind after each change.
        InventoryProductList.ItemsSource = products
            .OrderBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ToArray();
        // The "0.###" format drops trailing zeros and keeps at most three decimals, so quantities
        // 10, 2.5 and 0.25 show as "12.75 db".
        InventoryTotalText.Text =
            $"{products.Sum(static x => x.AvailableQuantity):0.###} db";
        // Low stock means an available quantity of 5 or less, inclusive; products with 5 and 5.01
        // count as 1 and 0.
        InventoryLowText.Text =
            $"{products.Count(static x => x.AvailableQuantity <= 5m)} termék";
        InventoryProductCountText.Text =
            products.Count.ToString(System.Globalization.CultureInfo.InvariantCulture);
        InventoryAuthorityText.Text = "Tester Central · hitelesített";
        // Both inventory actions need the gateway; without it the page stays read-only and the
        // handlers return early anyway.
        InventoryAdjustmentButton.IsEnabled = inventoryManagement is not null;
        DirectReceivingButton.IsEnabled = inventoryManagement is not null;
        OperationalFeedback.Text = inventoryManagement is null
            ? "A készlet csak olvasható."
            : "Készletkorrekció elérhető · Manager authority";
        Show("overview");
    }

    /// <summary>
    /// Opens the adjustment dialog, sends the request through the gateway, then writes the returned
    /// After quantity into the matching product and refreshes the list and total. async void is
    /// needed for the event signature, so every failure is caught and shown as feedback.
    /// </summary>
    private async void InventoryAdjustment_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_inventoryManagement is null) return;
        var dialog = new InventoryAdjustmentDialog(_operationalProducts)
        {
            Owner = Window.GetWindow(this)
        };
        // A cancelled dialog, or one closed without a request, ends the handler before the button
        // is disabled or the gateway is called.
        if (dialog.ShowDialog() != true || dialog.Request is null) return;
        // Disabled for the length of the await so a second click cannot start a parallel
        // adjustment; the finally block enables it again on success or failure.
        InventoryAdjustmentButton.IsEnabled = false;
        try
        {
            var result = await _inventoryManagement.AdjustAsync(dialog.Request);
            // Replacing the element through the indexer raises a replace notification for anything
            // bound to the caller's collection; a record with-copy is needed because the quantity
            // is set through a with-expression.
            if (_operationalProducts is System.Collections.ObjectModel.ObservableCollection<ProductCardModel> writable)
            {
                // If the result names a product that is not in the list, nothing changes locally,
                // but the feedback still reports the before and after quantities.
                var match = writable.FirstOrDefault(x => x.Id == result.ProductId);
                if (match is not null)
                {
                    int index = writable.IndexOf(match);
                    writable[index] = match with { AvailableQuantity = result.After };
                }
            }
            else
            {
                // Other list types are treated as read-only, so a new array is built with the one
                // product swapped, and later clicks work from that array.
                _operationalProducts = _operationalProducts
                    .Select(x => x.Id == result.ProductId ? x with { AvailableQuantity = result.After } : x)
                    .ToArray();
            }
            InventoryProductList.ItemsSource = _operationalProducts
                .OrderBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            InventoryTotalText.Text =
                $"{_operationalProducts.Sum(static x => x.AvailableQuantity):0.###} db";
            OperationalFeedback.Text =
                $"✓ Naplózott készletkorrekció: {result.Before:0.###} → {result.After:0.###} db";
        }
        catch (Exception ex)
        {
            OperationalFeedback.Text = "A korrekció sikertelen: " + ex.Message;
        }
        finally
        {
            InventoryAdjustmentButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Same flow as the adjustment handler, but calls ReceiveAsync and includes the receipt
    /// reference in the success message.
    /// </summary>
    private async void DirectReceiving_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        if (_inventoryManagement is null) return;
        var dialog = new DirectReceivingDialog(_operationalProducts)
        {
            Owner = Window.GetWindow(this)
        };
        if (dialog.ShowDialog() != true || dialog.Request is null) return;
        DirectReceivingButton.IsEnabled = false;
        try
        {
            var result = await _inventoryManagement.ReceiveAsync(dialog.Request);
            if (_operationalProducts is System.Collections.ObjectModel.ObservableCollection<ProductCardModel> writable)
            {
                var match = writable.FirstOrDefault(x => x.Id == result.ProductId);
                if (match is not null)
                {
                    int index = writable.IndexOf(match);
                    writable[index] = match with { AvailableQuantity = result.After };
                }
            }
            else
            {
                _operationalProducts = _operationalProducts
                    .Select(x => x.Id == result.ProductId ? x with { AvailableQuantity = result.After } : x)
                    .ToArray();
            }
            InventoryProductList.ItemsSource = _operationalProducts
                .OrderBy(static x => x.Name, StringComparer.CurrentCultureIgnoreCase)
                .ToArray();
            InventoryTotalText.Text =
                $"{_operationalProducts.Sum(static x => x.AvailableQuantity):0.###} db";
            OperationalFeedback.Text =
                $"✓ Áruátvétel {result.Reference}: {result.Before:0.###} → {result.After:0.###} db";
        }
        catch (Exception ex)
        {
            OperationalFeedback.Text = "Az áruátvétel sikertelen: " + ex.Message;
        }
        finally
        {
            DirectReceivingButton.IsEnabled = true;
        }
    }

    /// <summary>
    /// Puts the workspace into a fixed state chosen by substrings of the view name: route, actor
    /// role, an optional package scan, the stocktake or transfer page, and language. It blocks on
    /// async calls so the view is complete when the method returns.
    /// </summary>
    public void PrepareCapture(string view)
    {
        // The order of checks sets priority: "transfer" wins over everything, and "order-detail"
        // is checked before "purchase-orders", so "purchase-orders-order-detail" opens the detail
        // page.
        var target = view.Contains("transfer", StringComparison.Ordinal) ? "transfer"
            : view.Contains("stocktake", StringComparison.Ordinal) ? "stocktake"
            : view.Contains("order-detail", StringComparison.Ordinal) ? "order-detail"
            : view.Contains("purchase-orders", StringComparison.Ordinal) ? "orders"
            : view.Contains("mapping", StringComparison.Ordinal) ? "mapping"
            : view.Contains("history", StringComparison.Ordinal) ? "history"
            : view.Contains("suppliers", StringComparison.Ordinal) ? "suppliers"
            : view.Contains("receiving", StringComparison.Ordinal) ? "receiving" : "overview";
        // Unlike the other checks this one ignores case, so "Staff" and "STAFF" both select the
        // staff role.
        bool staff = view.Contains("staff", StringComparison.OrdinalIgnoreCase);
        // For staff, finalizeGranted is false, so the finalization check returns
        // MANAGER_AUTHORIZATION_REQUIRED and the commit button is disabled.
        var operations = new CapturePurchasingOperations(!staff);
        var context = CapturePurchasingOperations.Context with
        { ActorRole = staff ? Jallavan.Domain.PlatformRole.STAFF : Jallavan.Domain.PlatformRole.MANAGER };
        Configure(operations, context, CapturePurchasingOperations.SupplierId);
        Show(target);
        // Run synchronously after Show because Show only refreshes on the receiving route, and
        // then without awaiting.
        RefreshAuthorizationAsync().GetAwaiter().GetResult();
        if (view.Contains("package", StringComparison.Ordinal))
        {
            // The package barcode adds 12 to the running quantity of the fixed operations class;
            // ReceiveNowText shows the row returned by the state with "0" format.
            var scanned = _state.ScanAsync(CapturePurchasingOperations.PackageEan, Guid.NewGuid()).GetAwaiter().GetResult();
            ReceiveNowText.Text = $"{scanned.ReceiveNow:0} db";
            ReceivingSummaryText.Text = "2 tétel · 12 egység";
            ReceivingValueText.Text = "Beszerzési érték: 9 600 Ft · Készletváltozás csak rögzítés után";
            ScanFeedback.Text = _state.LastScanFeedback;
            ReceivingRow.Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xF7, 0xEF));
        }
        if (target == "stocktake")
        {
            StocktakePage.PrepareCapture(view);
        }
        if (target == "transfer")
        {
            TransferPage.PrepareCapture(view);
        }
        // Translation runs last so that text set earlier in this method, such as the receiving
        // summary, is also translated.
        if (view.Contains("-vi", StringComparison.Ordinal)) SetVietnamese();
    }

    private void Tab_Click(object sender, RoutedEventArgs e)
    {
        // In projection mode clicks are swallowed without a route change; each tab's Tag holds the
        // route it opens.
        if (!_inventoryProjectionOnly && sender is FrameworkElement { Tag: string route })
            Show(route);
        e.Handled = true;
    }

    private void Show(string route)
    {
        _route = route;
        // All pages are collapsed first so exactly one is visible after the switch.
        OverviewPage.Visibility = OrdersPage.Visibility = OrderDetailPage.Visibility =
            ReceivingPage.Visibility = MappingPage.Visibility = HistoryPage.Visibility =
            SuppliersPage.Visibility = StocktakePage.Visibility = TransferPage.Visibility = Visibility.Collapsed;
        switch (route)
        {
            case "orders": OrdersPage.Visibility = Visibility.Visible; break;
            case "order-detail": OrderDetailPage.Visibility = Visibility.Visible; break;
            case "receiving": ReceivingPage.Visibility = Visibility.Visible; break;
            case "mapping": MappingPage.Visibility = Visibility.Visible; break;
            case "history": HistoryPage.Visibility = Visibility.Visible; break;
            case "suppliers": SuppliersPage.Visibility = Visibility.Visible; break;
            case "stocktake": StocktakePage.Visibility = Visibility.Visible; break;
            case "transfer": TransferPage.Visibility = Visibility.Visible; break;
            default: OverviewPage.Visibility = Visibility.Visible; break;
        }
        UpdateTabs();
        // Finalization availability is fetched again each time the receiving page opens; the task
        // is not awaited because RefreshAuthorizationAsync catches its own errors.
        if (route == "receiving" && _state.IsOperational) _ = RefreshAuthorizationAsync();
    }

    /// <summary>
    /// Generates a new operation id for each scan, so a repeated barcode counts as a separate
    /// operation.
    /// </summary>
    public Task<bool> HandleBarcodeAsync(string barcode, CancellationToken ct = default)
        => HandleBarcodeAsync(barcode, Guid.NewGuid(), ct);

    /// <summary>
    /// Returns false only when the active route has no scanner context, so the caller can handle
    /// the barcode elsewhere. A receiving scan returns true even when it fails, because the error
    /// is already shown in ScanFeedback.
    /// </summary>
    public async Task<bool> HandleBarcodeAsync(string barcode, Guid operationId, CancellationToken ct = default)
    {
        if (InputContext == InputContext.Stocktake)
        {
            return await StocktakePage.HandleBarcodeAsync(barcode, ct);
        }
        if (InputContext == InputContext.Transfer)
        {
            return await TransferPage.HandleBarcodeAsync(barcode, ct);
        }
        if (InputContext != InputContext.Receiving) return false;
        try
        {
            var row = await _state.ScanAsync(barcode, operationId, ct);
            ScanFeedback.Text = _state.LastScanFeedback ?? "";
            if (row is not null)
            {
                // "0.######" keeps up to six decimals, so 1.5 shows as "1.5 db" and 12 as "12 db".
                ReceiveNowText.Text = $"{row.ReceiveNow:0.######} db";
                ReceivingRow.Background = new SolidColorBrush(Color.FromRgb(0xEA, 0xF7, 0xEF));
            }
            return true;
        }
        catch (Exception ex)
        {
            ScanFeedback.Text = ex.Message;
            return true;
        }
    }

    private async void Commit_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // A fresh operation id per click; a null result means the state had nothing to commit.
            var result = await _state.CommitAsync(Guid.NewGuid());
            ScanFeedback.Text = result is null ? "Nincs rögzíthető átvétel" : "✓ Átvétel rögzítve · " + result.Reference;
        }
        catch (Exception ex)
        {
            ScanFeedback.Text = ex.Message;
        }
        e.Handled = true;
    }

    private async void Cancel_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            await _state.CancelAsync(Guid.NewGuid());
            ScanFeedback.Text = "A draft törölve · készlet nem változott";
        }
        catch (Exception ex)
        {
            ScanFeedback.Text = ex.Message;
        }
        e.Handled = true;
    }

    /// <summary>
    /// Translates the live text of the control tree, then reapplies authorization so the permission
    /// message, which Translate leaves out, is rebuilt with the Vietnamese flag now set.
    /// </summary>
    private void SetVietnamese()
    {
        if (_vietnamese) return;
        _vietnamese = true;
        Translate(this);
        if (_state.FinalizationAvailability is not null) ApplyAuthorization(_state.FinalizationAvailability);
    }

    private async Task RefreshAuthorizationAsync()
    {
        // On any failure commit is disabled and the exception message replaces the permission
        // text.
        try { ApplyAuthorization(await _state.RefreshFinalizationAvailabilityAsync()); }
        catch (Exception ex)
        {
            CommitButton.IsEnabled = false;
            FinalizePermissionText.Text = ex.Message;
        }
    }

    private void ApplyAuthorization(PurchasingFinalizationAvailability access)
    {
        var presentation = ReceivingFinalizationPresentation.From(access, _vietnamese);
        CommitButton.IsEnabled = presentation.CommitEnabled;
        FinalizePermissionText.Text = presentation.Message;
    }

    private void UpdateTabs()
    {
        foreach (var tab in new[] { OverviewTab, OrdersTab, ReceivingTab, SuppliersTab, StocktakeTab, TransferTab })        {
            // The order-detail route highlights the orders tab, since the detail page has no tab
            // of its own.
            var selected = tab.Tag as string == (_route == "order-detail" ? "orders" : _route);
            tab.BorderBrush = new SolidColorBrush(selected
                ? Color.FromRgb(0xDE, 0x1F, 0x26) : Colors.Transparent);
            tab.Foreground = new SolidColorBrush(selected
                ? Color.FromRgb(0xC4, 0x18, 0x1F) : Color.FromRgb(0x2A, 0x31, 0x38));
            tab.Background = new SolidColorBrush(selected
                ? Color.FromRgb(0xFF, 0xF6, 0xF6) : Colors.Transparent);
        }
    }

    /// <summary>
    /// Walks the logical tree depth-first and rewrites only TextBlock text and Button content that
    /// is a plain string; other content is left as it is.
    /// </summary>
    private static void Translate(DependencyObject root)
    {
        if (root is TextBlock text) text.Text = Vi(text.Text);
        else if (root is Button button && button.Content is string content)
            button.Content = Vi(content);
        foreach (var child in LogicalTreeHelper.GetChildren(root))
            if (child is DependencyObject dependency) Translate(dependency);
    }

    private static string Vi(string text)
    {
        (string From, string To)[] map =
        [
            ("KÉSZLET ÁTTEKINTÉS", "TỔNG QUAN TỒN KHO"),
            ("BESZERZÉS / RENDELÉSEK", "MUA HÀNG / ĐƠN ĐẶT"),
            ("ÁRUÁTVÉTEL", "NHẬN HÀNG"),
            ("BESZÁLLÍTÓK", "NHÀ CUNG CẤP"),
            ("LELTÁR", "KIỂM KHO"),
            ("BESZÁLLÍTÓ", "NHÀ CUNG CẤP"),
            ("RENDELÉS (OPCIONÁLIS)", "ĐƠN ĐẶT HÀNG (TÙY CHỌN)"),
            ("SZÁLLÍTÓLEVÉL / HIVATKOZÁS", "PHIẾU GIAO / THAM CHIẾU"),
            ("VONALKÓD BEOLVASÁSRA KÉSZ", "SẴN SÀNG QUÉT MÃ"),
            ("Egység vagy csomag EAN", "EAN ĐƠN VỊ HOẶC GÓI"),
            ("EAN / CIKKSZÁM", "EAN / MÃ NHÀ CUNG CẤP"),
            ("TERMÉK", "SẢN PHẨM"), ("RENDELT", "ĐÃ ĐẶT"),
            ("KORÁBBAN", "ĐÃ NHẬN"), ("MOST", "NHẬN LẦN NÀY"),
            ("BRUTTÓ EGYSÉGÁR", "GIÁ BRUTTO / ĐƠN VỊ"),
            ("A draft szerkesztése nem módosítja a készletet.",
             "Chỉnh sửa bản nháp không làm thay đổi tồn kho."),
            ("2 tétel · 0 egység", "2 dòng · 0 đơn vị"),
            ("2 tétel · 12 egység", "2 dòng · 12 đơn vị"),
            ("Beszerzési érték: 0 Ft · Készletváltozás csak rögzítés után",
             "Giá trị mua: 0 Ft · Tồn kho chỉ đổi sau khi ghi nhận"),
            ("Beszerzési érték: 9 600 Ft · Készletváltozás csak rögzítés után",
             "Giá trị mua: 9 600 Ft · Tồn kho chỉ đổi sau khi ghi nhận"),
            ("ÁTVÉTEL RÖGZÍTÉSE", "GHI NHẬN NHẬN HÀNG"), ("MÉGSE", "HỦY"),
            ("ÜZLETEK KÖZÖTT", "GIỮA CÁC CỬA HÀNG"), ("NYITOTT ÁTADÁS", "PHIẾU ĐANG MỞ"),
            ("SZÁLLÍTÁS ALATT", "ĐANG VẬN CHUYỂN"), ("BEÉRKEZÉSRE VÁR", "CHỜ NHẬN HÀNG"),
            ("MA BEFEJEZVE", "HOÀN TẤT HÔM NAY"), ("ÁTADÁS", "PHIẾU"),
            ("FORRÁSÜZLET", "CỬA HÀNG NGUỒN"), ("CÉLÜZLET", "CỬA HÀNG ĐÍCH"),
            ("ÁLLAPOT", "TRẠNG THÁI"), ("MENNYISÉG", "SỐ LƯỢNG"),
            ("FORRÁS", "NGUỒN"), ("CÉL", "ĐÍCH"), ("ÁTADOTT", "ĐÃ XUẤT"),
            ("ÚTON", "ĐANG CHUYỂN"), ("RÉSZBEN ÁTVÉVE", "ĐÃ NHẬN MỘT PHẦN"),
            ("BEFEJEZVE", "HOÀN TẤT"),
            ("A piszkozat és a beküldés nem módosítja a készletet.",
             "Bản nháp và gửi duyệt không làm thay đổi tồn kho."),
            ("Átadásszám vagy üzlet keresése", "Tìm số phiếu hoặc cửa hàng")
        ];
        // Replacements run in list order on substrings, so longer labels must come before their
        // prefixes: "BESZÁLLÍTÓK" is replaced before "BESZÁLLÍTÓ" could match inside it, and
        // likewise "FORRÁSÜZLET" before "FORRÁS" and "MA BEFEJEZVE" before "BEFEJEZVE".
        foreach (var item in map) text = text.Replace(item.From, item.To, StringComparison.Ordinal);
        return text;
    }

    /// <summary>
    /// Returns fixed data for PrepareCapture: a draft with a fixed id, scans that keep a running
    /// quantity, a fixed commit reference, and a finalization check that follows the constructor
    /// flag.
    /// </summary>
    private sealed class CapturePurchasingOperations(bool finalizeGranted) : IPurchasingWorkspaceOperations
    {
        public static Guid SupplierId { get; } = Guid.Parse("6d000000-0000-7000-8000-000000000010");
        public static PurchasingSessionContext Context { get; } = new(
            Guid.Parse("6d000000-0000-7000-8000-000000000020"),
            Guid.Parse("6d000000-0000-7000-8000-000000000030"),
            "capture", Jallavan.Domain.PlatformRole.MANAGER);
        public const string UnitEan = "5449000000996";
        public const string PackageEan = "15449000000993";
        /// <summary>
        /// Shared by every scan on this instance; a package scan and then a unit scan give 12 + 1 =
        /// 13.
        /// </summary>
        private decimal _quantity;

        public Task<PurchasingReceivingDraft> OpenDirectReceivingAsync(
            PurchasingSessionContext context, Guid supplierId, Guid operationId,
            CancellationToken ct = default) => Task.FromResult(new PurchasingReceivingDraft(
                Guid.Parse("6d000000-0000-7000-8000-000000000040"), 1, supplierId));

        public Task<PurchasingScanResult> ScanAsync(
            PurchasingSessionContext context, PurchasingReceivingDraft draft,
            string barcode, Guid operationId, CancellationToken ct = default)
        {
            const int unit = 800;
            // Only the two known barcodes add quantity; any other barcode returns UNKNOWN_BARCODE
            // with the draft unchanged and no line.
            var delta = barcode == PackageEan ? 12m : barcode == UnitEan ? 1m : 0m;
            if (delta == 0) return Task.FromResult(new PurchasingScanResult(
                PurchasingScanState.UNKNOWN_BARCODE, draft, null, "Nincs hozzárendelve"));
            _quantity += delta;
            // Each resolved scan returns the draft with its version raised by one, so two scans
            // move it from 1 to 3.
            var updated = draft with { Version = draft.Version + 1 };
            var line = new PurchasingReceivingLine(
                Guid.Parse("6d000000-0000-7000-8000-000000000050"), 1,
                Guid.Parse("6d000000-0000-7000-8000-000000000001"), barcode,
                "CCZ-15L", "Coca-Cola Zero", "1.5 L", 24, 0, _quantity, unit,
                Drs: true, AddedQuantity: delta);
            return Task.FromResult(new PurchasingScanResult(
                PurchasingScanState.RESOLVED, updated, line,
                delta == 12 ? "12 db hozzáadva" : "1 db hozzáadva"));
        }

        public Task<PurchasingCommitResult> CommitAsync(
            PurchasingSessionContext context, PurchasingReceivingDraft draft,
            Guid operationId, CancellationToken ct = default) => Task.FromResult(new PurchasingCommitResult(
                Guid.Parse("6d000000-0000-7000-8000-000000000060"), "GR-260910-0008", false));

        public Task<PurchasingFinalizationAvailability> GetFinalizationAvailabilityAsync(
            PurchasingSessionContext context, CancellationToken ct = default) =>
            Task.FromResult(new PurchasingFinalizationAvailability(
                finalizeGranted, "RECEIVING_FINALIZE",
                finalizeGranted ? "DEFAULT_ROLE_PRESET" : "MANAGER_AUTHORIZATION_REQUIRED"));

        public Task CancelAsync(PurchasingSessionContext context, PurchasingReceivingDraft draft,
            Guid operationId, CancellationToken ct = default) => Task.CompletedTask;
    }
}
