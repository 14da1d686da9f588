/*
 * Backs a WPF menu panel with a sales overview, a filterable product grid and product editing. The
 * constructor resolves the user, storage and optional tester runtime, then fills the grid, the
 * group filter buttons and the overview; Loaded adds extra columns, runs the entry animation and
 * opens a pending editor. Product edits take one of three paths: inline grid saves, a
 * ProductEditorWindow, or, when a tester runtime is present, a single TesterProductInfoWindow held
 * in _activeTesterEditor. _savedProducts fingerprints and _recentEdits timestamps decide when a
 * save is skipped and which rows are highlighted. The overview is drawn from local sales first and
 * may then be replaced by server totals, guarded by a request counter.
 */
using System.Net.Http;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Jallavan.Pos.Desktop.Runtime;
namespace DorleNix;
using Jallavan.DaldeRio.Pos.Tester.Desktop;
public partial class MenuWindow : UserControl
{
    /// <summary>
    /// The recent-edit file sits in the same folder as the products file, so it follows whatever
    /// folder the Storage instance uses.
    /// </summary>
    private string RecentPath => Path.Combine(Path.GetDirectoryName(_storage.ProductsPath)!, "recent-product-edits.json");
    /// <summary>
    /// Category names are compared ignoring case, so two spellings that differ only in case act as
    /// one filter entry.
    /// </summary>
    private readonly HashSet<string> _selectedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Maps an EAN to the fingerprint recorded at its last known save. SaveInlineProduct and
    /// MarkSavedProduct compare against it to skip products that have not changed.
    /// </summary>
    private readonly Dictionary<string,string> _savedProducts = new();
    /// <summary>
    /// Maps an EAN to the UTC time of its last local save. It drives each product's RecentlyEdited
    /// flag and is written to RecentPath.
    /// </summary>
    private readonly Dictionary<string,DateTime> _recentEdits = new();
 /// <summary>
 /// Ticks every second so a row loses its highlight once ProductBrowserRules.Recent stops accepting
 /// its timestamp, with no reload needed.
 /// </summary>
 private readonly DispatcherTimer _highlightTimer=new(){Interval=TimeSpan.FromSeconds(1)};
    private readonly string _pendingNewEan;
    private readonly PosUser _menuUser;
    /// <summary>
    /// True only when neither storage nor a tester runtime was passed in. In that case Refresh also
    /// asks the server for overview totals.
    /// </summary>
    private readonly bool _loadRemoteOverview;
    /// <summary>
    /// Incremented on each Refresh. LoadOverview compares its captured value after each await, so a
    /// slower, older response never overwrites a newer one.
    /// </summary>
    private int _overviewRequest;
    /// <summary>
    /// Loaded stops later tab switches from fetching again. Loading stops a second fetch from
    /// starting while one is still awaiting.
    /// </summary>
    private bool _testerOverviewLoaded,_testerOverviewLoading;
    private string? _pendingNewCategory;
    private readonly Action<Product>? _productChanged;
    private readonly ITesterRuntime? _testerRuntime;
    /// <summary>
    /// At most one tester editor is open at a time. It is set when the editor opens and cleared in
    /// its Closed handler.
    /// </summary>
    private TesterProductInfoWindow? _activeTesterEditor;
    public event Action? CloseRequested; private readonly List<SaleRecord> _sales; private readonly List<Product> _products;
    private readonly Storage _storage;
    /// <summary>
    /// Debounces search input: each keystroke restarts the timer, so the list refreshes 160 ms
    /// after the last keystroke.
    /// </summary>
    private readonly DispatcherTimer _productSearchTimer = new() { Interval=TimeSpan.FromMilliseconds(160)};
    private void InitializeProductBrowser()
    {
        // Without a tester runtime, every product starts with a baseline fingerprint, so an inline
        // commit that changes nothing is not saved or highlighted.
        if(_testerRuntime is null)
            foreach(var product in _products) _savedProducts[product.Ean]=ProductBrowserRules.Fingerprint(product);
        // Only entries that are still recent at startup are kept; older ones are dropped and
        // vanish from the file on the next save.
        foreach(var edit in LoadRecentEdits())
            if(ProductBrowserRules.Recent(edit.SavedUtc,DateTime.UtcNow)) _recentEdits[edit.Ean]=edit.SavedUtc;
        _highlightTimer.Tick+=(_,_)=>UpdateRecentRows();
        ProductsGrid.RowStyle=RecentRowStyle();
        // Cells are based on the default cell style but have a transparent background, so the row
        // background, including the highlight colour, shows through.
        var w=new Style(typeof(DataGridCell),(Style)FindResource(typeof(DataGridCell)));
        w.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.Transparent));
        w.Setters.Add(new Setter(Control.ForegroundProperty,Brushes.Black));
        ProductsGrid.CellStyle=w;
        BuildGroupButtons();
        // Applies the highlight at once instead of waiting up to a second for the first tick.
        if(_recentEdits.Count>0)UpdateRecentRows();
    }

    /// <summary>
    /// An invalid, unreadable or access-denied file produces an audit entry with the exception type
    /// and an empty list, so the menu still opens. Other exception types are not caught here.
    /// </summary>
    private IReadOnlyList<RecentProductEdit> LoadRecentEdits()
    {
        try { return _storage.Load<RecentProductEdit>(RecentPath); }
        catch(System.Text.Json.JsonException ex){ TesterStartupAudit.Write("products-recent-state","IGNORED_INVALID_JSON",ex.GetType().Name); return Array.Empty<RecentProductEdit>(); }
        catch(IOException ex){ TesterStartupAudit.Write("products-recent-state","IGNORED_IO_FAILURE",ex.GetType().Name); return Array.Empty<RecentProductEdit>(); }
        catch(UnauthorizedAccessException ex){ TesterStartupAudit.Write("products-recent-state","IGNORED_ACCESS_FAILURE",ex.GetType().Name); return Array.Empty<RecentProductEdit>(); }
    }

    /// <summary>
    /// Rows are white with a minimum height of 40. A row whose item has RecentlyEdited == true
    /// turns pale yellow, and the timer flips that flag back when the edit is no longer recent.
    /// </summary>
    public static Style RecentRowStyle()
    {
        var s=new Style(typeof(DataGridRow));
        s.Setters.Add(new Setter(Control.BackgroundProperty,Brushes.White));
        s.Setters.Add(new Setter(Control.ForegroundProperty,Brushes.Black));
        s.Setters.Add(new Setter(FrameworkElement.MinHeightProperty,40d));
        var t=new DataTrigger{Binding=new System.Windows.Data.Binding("RecentlyEdited"),Value=true};
        t.Setters.Add(new Setter(Control.BackgroundProperty,new SolidColorBrush(Color.FromRgb(255,243,205))));
        s.Triggers.Add(t);
        return s;
    }

    private void BuildGroupButtons()
    {
        // Lists the distinct categories of non-deleted products, ignoring case, in sorted order.
        // An empty category stays in the list and gets its own button.
        var groups=_products.Where(p=>!p.IsDeleted).Select(p=>p.Category).Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x=>x).ToList();
        // Drops selected groups that no longer exist, for example after the last product of a
        // group is deleted. This keeps the "all selected" count check below accurate.
        _selectedGroups.RemoveWhere(x=>!groups.Contains(x,StringComparer.OrdinalIgnoreCase));
        GroupFilters.Children.Clear();
        // The "all" button shows as active only when every existing group is selected, and never
        // when there are no groups. Clicking it selects every group.
        AddGroupButton(UiLanguage.Choose("Összes","Tất cả"),groups.Count>0&&_selectedGroups.Count==groups.Count,()=>{_selectedGroups.Clear();foreach(var g in groups)_selectedGroups.Add(g);});
        // This button clears the selection, which removes the group filter entirely.
        AddGroupButton(UiLanguage.Choose("Top 300 / Szűrés törlése","Top 300 / Bỏ lọc"),false,()=>_selectedGroups.Clear());
        // Each group button toggles: Add returns false when the group is already selected, and in
        // that case it is removed. A blank category gets a placeholder label but toggles the
        // empty-string key.
        foreach(var group in groups) AddGroupButton(string.IsNullOrEmpty(group)?UiLanguage.Choose("Nincs csoport","Chưa có nhóm"):group,_selectedGroups.Contains(group),()=>{if(!_selectedGroups.Add(group))_selectedGroups.Remove(group);});
    }

    void AddGroupButton(string title,bool active,Action click)
    {
        var b=new Button{Content=title,Foreground=active?Brushes.White:Brushes.Black,Background=active?new SolidColorBrush(Color.FromRgb(40,106,157)):new SolidColorBrush(Color.FromRgb(233,237,242)),Padding=new Thickness(12,8,12,8),Margin=new Thickness(3)};
        // After the click, all buttons are rebuilt so their active colours match the new
        // selection, and then the product list is filtered again.
        b.Click+=(_,_)=>{click();BuildGroupButtons();RefreshProductList();};
        GroupFilters.Children.Add(b);
    }

    private void UpdateRecentRows()
    {
        // Recomputes the flag for every product from its stored timestamp and the current UTC
        // time. Products with no entry get false.
        foreach(var product in _products)
            product.RecentlyEdited=_recentEdits.TryGetValue(product.Ean,out var saved)&&ProductBrowserRules.Recent(saved,DateTime.UtcNow);
    }

    private void MarkSavedProduct(Product p)
    {
        // Returns early when the fingerprint equals the stored one, so a save with no changes
        // keeps the old timestamp. Otherwise it records the new fingerprint and timestamp and
        // writes only the entries that are still recent.
        var fingerprint=ProductBrowserRules.Fingerprint(p);
        if(_savedProducts.TryGetValue(p.Ean,out var current)&&current==fingerprint)return;
        _savedProducts[p.Ean]=fingerprint;
        _recentEdits[p.Ean]=DateTime.UtcNow;
        UpdateRecentRows();
        try { _storage.Save(RecentPath,_recentEdits.Where(x=>ProductBrowserRules.Recent(x.Value,DateTime.UtcNow)).Select(x=>new RecentProductEdit{Ean=x.Key,SavedUtc=x.Value}).ToList()); }
        catch(IOException){} catch(UnauthorizedAccessException){}
    }
    /// <summary>
    /// Both the outer System tab and the inner Update tab must be selected.
    /// </summary>
    internal bool UpdatePageOwnsInput => SystemTab.IsSelected && UpdateTab.IsSelected;

    /// <summary>
    /// Runs the main constructor with no storage and no test user, then stores the category. That
    /// field is read only in MenuWindow_Loaded, so setting it after the chained constructor is in
    /// time.
    /// </summary>
    public MenuWindow(List<SaleRecord> sales, List<Product> products, string newEan, string newCategory, Action<Product>? productChanged = null, ITesterRuntime? testerRuntime = null) : this(sales, products, newEan, productChanged, null, null, testerRuntime) { _pendingNewCategory = newCategory; }
    public MenuWindow(List<SaleRecord> sales, List<Product> products, string? newEan = null, Action<Product>? productChanged = null, Storage? storage = null, PosUser? testUser = null, ITesterRuntime? testerRuntime = null)
    {
        _testerRuntime = testerRuntime;
        // Remote totals are fetched only in the plain configuration, with no injected storage and
        // no tester runtime.
        _loadRemoteOverview = storage is null && testerRuntime is null;
        // An explicit test user always wins. Otherwise the current account is used when a tester
        // runtime is present or no storage was given, and a synthetic manager is used when storage
        // was given without a runtime.
        _menuUser = testUser ?? (testerRuntime is null ? (storage is null ? PosAccount.Current : new PosUser { Role = "manager" }) : PosAccount.Current);
        _storage=storage??new(null); InitializeComponent();
        // Snapshots the product's values into EditExpected before any cell edit changes them.
        ProductsGrid.BeginningEdit += (_,e)=>{ if(e.Row.Item is Product p)p.EditExpected=ProductPatch.Values(p);};
        // Users who are neither chief nor manager lose the overview tab and land on products;
        // Refresh also returns early for them.
        if(_menuUser.Role is not ("chief" or "manager")) { OverviewTab.Visibility=Visibility.Collapsed; ProductsTab.IsSelected=true; }
        EmployeesHost.Content=storage is null && testerRuntime is null ? new EmployeesPanel() : new TextBlock{Text="Slice 2: employee management is not active.",Margin=new Thickness(24)};
        // _products must be set before InitializeProductBrowser and RefreshProductList run below,
        // because both read it.
        _sales = sales; _products = products; _pendingNewEan = newEan; _productChanged = productChanged; Loaded += MenuWindow_Loaded; Unloaded += MenuWindow_Closing;
        // The timer stops itself, so each debounce cycle refreshes the list only once.
        _productSearchTimer.Tick += (_,_)=>{_productSearchTimer.Stop();RefreshProductList();};
        UnitColumn.ItemsSource = new[] { "l", "ml", "g", "kg", "db", "cs" };
        CategoryColumn.ItemsSource = ProductCategories();
        InitializeProductBrowser(); RefreshProductList();
        // Setting the dates raises DateChanged, which does nothing before load, so Refresh is
        // called explicitly to draw the first overview.
        FromDate.SelectedDate = ToDate.SelectedDate = DateTime.Today; Refresh();
        // A pending new EAN opens on the products tab, and MenuWindow_Loaded then opens the editor
        // for it.
        if (!string.IsNullOrWhiteSpace(newEan)) ProductsTab.IsSelected = true;
        if(testerRuntime is not null)
        {
            // In tester mode the grid cannot be edited inline; changes go through the tester
            // product editor instead.
            ProductsGrid.IsReadOnly=true;
            NewProductButton.Visibility=Visibility.Visible;
            CashHost.Content=new TesterCashPanel(testerRuntime);
        }
    }
    private List<string> ProductCategories()
    {
        // Lists non-blank categories of non-deleted products, distinct and case-insensitive under
        // the current culture, and sorted.
        var categories=_products.Where(x=>!x.IsDeleted).Select(x=>x.Category).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x=>x).ToList();
        // The fixed entry is added at the end, after sorting, only when no matching category
        // exists, so it is always offered.
        if(!categories.Any(x=>x.Equals("Energia Ital",StringComparison.CurrentCultureIgnoreCase))) categories.Add("Energia Ital");
        return categories;
    }
    private void MenuWindow_Loaded(object sender, RoutedEventArgs e)
    {
        // Flags are recomputed before the timer restarts, because Unloaded stopped the timer and
        // the control may have been loaded again.
        UpdateRecentRows();
        _highlightTimer.Start();
        UiLanguage.ApplyTree(this);
        // Language is applied again at Loaded priority, so elements created later in the same
        // layout pass are covered too.
        Dispatcher.BeginInvoke(new Action(()=>UiLanguage.ApplyTree(this)),DispatcherPriority.Loaded);
        // The header check keeps the column from being added twice when Loaded fires again after
        // the control is re-attached.
        if(ProductsGrid.Columns.All(x=>x.Header?.ToString()!="WEBSHOP"))
        {
            var check=new FrameworkElementFactory(typeof(CheckBox));
            check.SetValue(FrameworkElement.HorizontalAlignmentProperty,HorizontalAlignment.Center);
            check.SetValue(FrameworkElement.VerticalAlignmentProperty,VerticalAlignment.Center);
            // Only a chief can toggle the box; Webshop_Checked checks the role again before
            // saving.
            check.SetValue(UIElement.IsEnabledProperty,_menuUser.Role=="chief");
            check.SetValue(FrameworkElement.WidthProperty,22d);
            check.SetValue(FrameworkElement.HeightProperty,22d);
            // With a TwoWay binding updated on PropertyChanged, the product already holds the new
            // value when the Click handler below runs SaveInlineProduct.
            check.SetBinding(ToggleButton.IsCheckedProperty,new System.Windows.Data.Binding("WebshopEnabled"){Mode=System.Windows.Data.BindingMode.TwoWay,UpdateSourceTrigger=System.Windows.Data.UpdateSourceTrigger.PropertyChanged});
            check.AddHandler(ButtonBase.ClickEvent,new RoutedEventHandler(Webshop_Checked));
            ProductsGrid.Columns.Add(new DataGridTemplateColumn{Header="WEBSHOP",Width=110,CellTemplate=new DataTemplate{VisualTree=check}});
        }
        if(ProductsGrid.Columns.All(x=>x.Header?.ToString()!="KÉP"))
        {
            var image=new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty,new System.Windows.Data.Binding("ImagePath"));
            image.SetValue(FrameworkElement.WidthProperty,44d);
            image.SetValue(FrameworkElement.HeightProperty,44d);
            image.SetValue(Image.StretchProperty,Stretch.Uniform);
            // Inserting at index 0 shifts every other column right by one, which affects the
            // display-index check in DataGridCell_PreviewMouseLeftButtonDown.
            ProductsGrid.Columns.Insert(0,new DataGridTemplateColumn{Header="KÉP",Width=62,IsReadOnly=true,CellTemplate=new DataTemplate{VisualTree=image}});
        }
        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        // Slides in from 34 px to the right and scales from 98.5% to full size over 280 ms, while
        // fading in over 220 ms.
        MenuSlide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(34,0,TimeSpan.FromMilliseconds(280)){EasingFunction=ease});
        MenuScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(.985,1,TimeSpan.FromMilliseconds(280)){EasingFunction=ease});
        MenuScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(.985,1,TimeSpan.FromMilliseconds(280)){EasingFunction=ease});
        BeginAnimation(OpacityProperty, new DoubleAnimation(0,1,TimeSpan.FromMilliseconds(220)){EasingFunction=ease});
        if(!string.IsNullOrWhiteSpace(_pendingNewEan))
        {
            // Waits 310 ms, just past the 280 ms animations, then opens the editor once. The
            // product is not in _products, so EditProduct treats it as new.
            var timer=new DispatcherTimer{Interval=TimeSpan.FromMilliseconds(310)};
            timer.Tick+=(_,_)=>{timer.Stop();EditProduct(new Product{Ean=_pendingNewEan,Category=_pendingNewCategory??""});};timer.Start();
        } else if(ProductsTab.IsSelected) Dispatcher.BeginInvoke(new Action(()=>{if(!HasActiveTesterEditor)FocusProductSearch();}),DispatcherPriority.Input);
        // The tester overview loads lazily: now if its tab is already selected, otherwise on the
        // first switch to it.
        if(_testerRuntime is not null&&OverviewTab.IsSelected)_=LoadTesterOverviewAsync();
    }

    private void MenuWindow_Closing(object sender, RoutedEventArgs e)
    {
        // Stopping both timers and clearing the animation clocks keeps an unloaded control from
        // continuing to tick or animate.
        _productSearchTimer.Stop();
        _highlightTimer.Stop();
        BeginAnimation(OpacityProperty,null);MenuSlide.BeginAnimation(System.Windows.Media.TranslateTransform.XProperty,null);MenuScale.BeginAnimation(ScaleTransform.ScaleXProperty,null);MenuScale.BeginAnimation(ScaleTransform.ScaleYProperty,null);
    }

    private void Refresh()
    {
        if (_menuUser.Role is not ("chief" or "manager")) return;
        // The end date is exclusive, at midnight after ToDate. For example, From = To = the 5th
        // gives the range [5th 00:00, 6th 00:00). A null date falls back to today.
        var from = (FromDate.SelectedDate ?? DateTime.Today).Date; var to = (ToDate.SelectedDate ?? DateTime.Today).Date.AddDays(1);
        var current=_sales.Where(x=>x.CreatedAt>=from&&x.CreatedAt<to).ToList();
        // Local sales are drawn at once; when remote loading is on, the server result replaces
        // them if it arrives in time.
        RenderOverview(current,false);
        if(_loadRemoteOverview)_=LoadOverview(from,to,++_overviewRequest);
    }
    internal void RefreshTesterOverview()=>Refresh();

    internal async Task RefreshMergedSalesAsync()
    {
        // Marking the overview as loaded stops a later tab switch from replacing _sales with a
        // fresh fetch.
        _testerOverviewLoaded=true;
        Refresh();
        if(FindName("SharedReceiptsHost") is ContentControl host
            && host.Content is TesterTransactionsPanel panel)await panel.RefreshMergedAsync();
    }
    private void MenuTabs_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Source must be the tab control itself, because SelectionChanged also bubbles up from
        // grids and combo boxes inside the tabs.
        if(!ReferenceEquals(e.Source,MenuTabs)||!IsLoaded||_testerRuntime is null||!OverviewTab.IsSelected)return;
        _=LoadTesterOverviewAsync();
    }

    private async Task LoadTesterOverviewAsync()
    {
        if(_testerRuntime is null||_testerOverviewLoaded||_testerOverviewLoading)return;
        _testerOverviewLoading=true;
        try
        {
            IReadOnlyList<SaleRecord>? fresh=null;
            // Makes up to five attempts, retrying only on HTTP_429. The waits are 15, 30, 45 and
            // 60 s after attempts one to four; a fifth failure, or any other error, goes to the
            // outer catch.
            for(int attempt=1;attempt<=5;attempt++)
            {
                try { fresh=await _testerRuntime.TransactionsAsync(); break; }
                catch(TesterCentralApiException ex) when(ex.Code=="HTTP_429"&&attempt<5)
                { await Task.Delay(TimeSpan.FromSeconds(15*attempt)); }
            }
            if(fresh is null)throw new InvalidOperationException("TESTER_OVERVIEW_HISTORY_UNAVAILABLE");
            // The list passed to the constructor is cleared and refilled rather than replaced, so
            // any other holder of that list sees the new sales.
            _sales.Clear(); _sales.AddRange(fresh); _testerOverviewLoaded=true;
            Refresh();
            TesterStartupAudit.Write("dashboard-immutable-sale-history","PASS",$"sales_{_sales.Count}_lines_{_sales.Sum(x=>x.Lines.Count)}");
        } catch(Exception ex) {
            // On failure _testerOverviewLoaded stays false, so the next selection of the overview
            // tab tries again.
            Charts.ToolTip=UiLanguage.Choose("A tranzakciók nem tölthetők be; próbálja újra a menü megnyitásával.","Không tải được giao dịch; hãy mở lại menu để thử lại.");
            TesterStartupAudit.Write("dashboard-immutable-sale-history","DEGRADED",TesterCentralApiError.SafeReference(ex));
        } finally { _testerOverviewLoading=false; }
    }
    private void RenderOverview(List<SaleRecord> rows,bool shared)
    {
        // Each record is passed through SharedReceiptsPanel.ResolveNames against the local
        // products, and the returned records are used from here on.
        rows=rows.Select(x=>SharedReceiptsPanel.ResolveNames(x,_products)).ToList();
        // A missing seller name is filled from any local sale by the same employee, else from the
        // current user if the ids match, else an unknown label. This changes the row objects
        // themselves.
        foreach(var row in rows)
            if(string.IsNullOrWhiteSpace(row.EmployeeName))
                row.EmployeeName=_sales.FirstOrDefault(s=>s.EmployeeId==row.EmployeeId&&!string.IsNullOrWhiteSpace(s.EmployeeName))?.EmployeeName
                    ?? (row.EmployeeId==_menuUser.Id?_menuUser.FullName:UiLanguage.Choose("Ismeretlen eladó","Chưa xác định nhân viên"));
        // The columns are rebuilt on every render, so repeated calls do not stack them.
        TopProductsGrid.AutoGenerateColumns = false; TopProductsGrid.Columns.Clear();
        var numeric=new Style(typeof(TextBlock)); numeric.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,TextAlignment.Center));
        // The binding paths must match the property names of the anonymous type built for
        // ItemsSource below. The product name column is twice as wide, and the sold quantity is
        // centred.
        foreach(var c in new[]{("Termék",UiLanguage.Choose("Termék neve","Tên mặt hàng")),("EAN","EAN"),("Eladott_db",UiLanguage.Choose("Eladott db","Số lượng bán")),("Bevétel_Ft",UiLanguage.Choose("Bevétel Ft","Doanh thu Ft"))})TopProductsGrid.Columns.Add(new DataGridTextColumn{Header=c.Item2,Binding=new System.Windows.Data.Binding(c.Item1),Width=new DataGridLength(c.Item1=="Termék"?2:1,DataGridLengthUnitType.Star),ElementStyle=c.Item1=="Eladott_db"?numeric:null});
        // Cash and card totals match the payment method by exact string; any other method counts
        // only toward total revenue.
        Charts.Update(rows,_products,shared); RevenueText.Text=$"{rows.Sum(x=>x.Total):N0} Ft"; CashText.Text=$"{rows.Where(x=>x.PaymentMethod=="Készpénz").Sum(x=>x.Total):N0} Ft";
        CardText.Text=$"{rows.Where(x=>x.PaymentMethod=="Bankkártya").Sum(x=>x.Total):N0} Ft"; TransactionsText.Text=rows.Count.ToString(); ItemsText.Text=OverviewAggregation.SoldQuantity(rows).ToString();
        // Lines are grouped by EAN and name, and the top 50 are shown ordered by quantity sold.
        TopProductsGrid.ItemsSource = OverviewAggregation.ProductLines(rows).GroupBy(x=>new{x.Ean,x.Name}).Select(g=>new{Termék=g.Key.Name,EAN=g.Key.Ean,Eladott_db=g.Sum(x=>x.Quantity),Bevétel_Ft=g.Sum(x=>x.Total)}).OrderByDescending(x=>x.Eladott_db).Take(50).ToList();
    }
    private async Task LoadOverview(DateTime from,DateTime to,int request)
    {
        // Dates are sent as UTC ISO 8601 round-trip strings. After the await, a stale request is
        // dropped, and UTC sale times are converted to local time to match the local date filter.
        try{var page=await PosAccount.Request<SharedReceiptsPage>(HttpMethod.Get,$"v3/pos/overview?from={Uri.EscapeDataString(from.ToUniversalTime().ToString("O"))}&to={Uri.EscapeDataString(to.ToUniversalTime().ToString("O"))}");if(request!=_overviewRequest)return;foreach(var sale in page.Items)if(sale.CreatedAt.Kind==DateTimeKind.Utc)sale.CreatedAt=sale.CreatedAt.ToLocalTime();
            if(page.Items.Any(x=>string.IsNullOrWhiteSpace(x.EmployeeName)))
                try{var users=await PosAccount.Request<List<PosUser>>(HttpMethod.Get,"v1/auth/users");foreach(var sale in page.Items.Where(x=>string.IsNullOrWhiteSpace(x.EmployeeName)))sale.EmployeeName=users.FirstOrDefault(x=>x.Id==sale.EmployeeId)?.FullName??"";}catch{}
            if(request!=_overviewRequest)return;RenderOverview(page.Items,true);
        }catch{if(request==_overviewRequest)Charts.ToolTip=UiLanguage.Choose("A szerver összesítése nem érhető el; csak helyi adatok.","Chưa lấy được tổng hợp máy chủ; đang hiển thị dữ liệu của máy này.");}
    }
    /// <summary>
    /// DateChanged is ignored before load. The month button covers the first of the current month
    /// through today.
    /// </summary>
    private void DateChanged(object s, SelectionChangedEventArgs e) { if (IsLoaded) Refresh(); } private void Today_Click(object s,RoutedEventArgs e){FromDate.SelectedDate=ToDate.SelectedDate=DateTime.Today;Refresh();} private void Month_Click(object s,RoutedEventArgs e){var now=DateTime.Today;FromDate.SelectedDate=new DateTime(now.Year,now.Month,1);ToDate.SelectedDate=now;Refresh();}
    /// <summary>
    /// In remote mode the range starts at a fixed early date; locally it starts at the earliest
    /// sale's date, or today when there are no sales.
    /// </summary>
    private void All_Click(object s, RoutedEventArgs e) {FromDate.SelectedDate = _loadRemoteOverview ? new DateTime(2000, 1, 1) : _sales.Count == 0 ? DateTime.Today : _sales.Min(x => x.CreatedAt).Date; ToDate.SelectedDate = DateTime.Today; Refresh(); }
    private void Close_Click(object s, RoutedEventArgs e) => Close();
    public void ReturnToSales()
    {
        // While a tester editor is open, returning to sales brings that editor forward instead of
        // closing the menu.
        if(_activeTesterEditor is not null){_activeTesterEditor.Activate();return;}
        Close();
    }
    public bool HandleEscape()
    {
        // Returns true when Escape was used to show a temporarily hidden editor again, so the
        // caller does not also close the menu.
        if(_activeTesterEditor?.IsTemporarilyHidden==true)
        {
            _activeTesterEditor.RestoreTemporaryHide();
            return true;
        }
        return false;
    }
    internal bool HasActiveTesterEditor=>_activeTesterEditor is not null;
    private void Close() => CloseRequested?.Invoke();
    public event Action<ProductEditorWindow>? NewEditorOpened;
    /// <summary>
    /// Escape is always marked handled. Enter or Tab in the search box refreshes at once without
    /// waiting for the debounce, and because Tab is handled, focus stays in the box.
    /// </summary>
    private void Window_PreviewKeyDown(object s, KeyEventArgs e) { if (e.Key == Key.Escape) { e.Handled=true;if(!HandleEscape()) Close(); } else if((e.Key==Key.Enter||e.Key==Key.Tab)&&ReferenceEquals(Keyboard.FocusedElement,ProductSearch)){_productSearchTimer.Stop();RefreshProductList();e.Handled=true;} }
    private void RefreshProductList()
    {
        // A missing control or null text counts as an empty query.
        string query=ProductSearch?.Text?.Trim()??"";
        ProductsGrid.ItemsSource=ProductBrowserRules.Select(_products,_sales,_selectedGroups,query,false);
    }
    internal int AcceptanceShowProducts(string query)
    {
        // Stops the debounce and forces layout, so the count returned reflects the rows for this
        // query.
        ProductsTab.IsSelected=true;ProductSearch.Text=query;_productSearchTimer.Stop();RefreshProductList();UpdateLayout();
        return ProductsGrid.ItemsSource is System.Collections.ICollection collection?collection.Count:ProductsGrid.Items.Count;
    }
    internal Product? AcceptanceFirstProduct=>ProductsGrid.ItemsSource.Cast<Product>().FirstOrDefault();
    private void ProductSearch_TextChanged(object s,TextChangedEventArgs e)
    { _productSearchTimer.Stop();_productSearchTimer.Start(); }
    public void RefreshRemoteProducts()
    {
        // Remote refreshes are skipped while the grid has keyboard focus, so a cell being edited
        // is not reset. The change appears on the next refresh.
        if(ProductsGrid.IsKeyboardFocusWithin)return;
        RefreshProductList();
    }
    public void RefreshRemoteProduct(Product product)
    {
        if(ProductsGrid.IsKeyboardFocusWithin)return;
        // The remote version becomes the saved baseline, so it is not later treated as an unsaved
        // local change and does not get a new timestamp.
        _savedProducts[product.Ean]=ProductBrowserRules.Fingerprint(product);
        product.RecentlyEdited=_recentEdits.TryGetValue(product.Ean,out var saved)&&ProductBrowserRules.Recent(saved,DateTime.UtcNow);
        RefreshProductList();
    }
    private void ProductsGrid_MouseLeftButtonUp(object s,MouseButtonEventArgs e){if(ProductsGrid.SelectedItem is Product p)EditProduct(p);}
    private void ProductRow_Click(object s,RoutedEventArgs e){if((s as FrameworkElement)?.Tag is Product p){if(_testerRuntime is not null){OpenTesterProductEditor(p);return;}EditProduct(p);}}
    private void ProductsGrid_CellEditEnding(object s,DataGridCellEditEndingEventArgs e)
    {
        // Only committed edits are saved. The save is queued because at CellEditEnding the binding
        // has not yet written the new value into the product.
        if(e.EditAction!=DataGridEditAction.Commit||e.Row.Item is not Product p)return;
        Dispatcher.BeginInvoke(new Action(()=>SaveInlineProduct(p)));
    }
    private void Webshop_Checked(object sender,RoutedEventArgs e)
    {
        // The role and IsLoaded checks stop clicks from other users, or events raised while the
        // template is first built, from saving.
        if(_menuUser.Role!="chief"||(sender as FrameworkElement)?.DataContext is not Product p||!IsLoaded)return;
        SaveInlineProduct(p);
    }
    private void SaveInlineProduct(Product p)
    {
        // GetValueOrDefault gives null for an unknown EAN, so a product with no baseline is always
        // saved.
        if(_savedProducts.GetValueOrDefault(p.Ean)==ProductBrowserRules.Fingerprint(p))return;
        // On any exception a message box is shown and the fingerprint is left as it was, so the
        // next commit tries the save again.
        try{p.IsLocal=true;_storage.Save(_storage.ProductsPath,_products);MarkSavedProduct(p);_productChanged?.Invoke(p);BuildGroupButtons();}
        catch(Exception ex){MessageBox.Show(ex.Message,"Shop POS",MessageBoxButton.OK,MessageBoxImage.Warning);}
    }

    private void DataGridCell_PreviewMouseLeftButtonDown(object sender,MouseButtonEventArgs e)
    {
        // A click inside a checkbox is left to the checkbox, so the webshop toggle keeps working.
        for(DependencyObject? node=e.OriginalSource as DependencyObject;node!=null;node=VisualTreeHelper.GetParent(node))
            if(node is CheckBox)return;
        // The first three display columns and cells that are already editing do not start
        // single-click editing.
        if(sender is not DataGridCell cell||cell.Column?.DisplayIndex<3||cell.IsEditing)return;
        DependencyObject? parent=cell;
        DataGrid? owner=null;
        // Walks up the visual tree to the owning DataGrid, so only cells of ProductsGrid react.
        while(parent!=null)
        {
            if(parent is DataGrid grid){owner=grid;break;}
            parent=VisualTreeHelper.GetParent(parent);
        }
        if(owner!=ProductsGrid)return;
        cell.Focus();
        ProductsGrid.CurrentCell=new DataGridCellInfo(cell.DataContext,cell.Column);
        ProductsGrid.BeginEdit();
        // Once the editing template exists, a combo box opens its drop-down, or else a text box
        // gets focus with all its text selected.
        Dispatcher.BeginInvoke(new Action(()=>{if(FindChild<ComboBox>(cell) is {} combo){combo.Focus();combo.IsDropDownOpen=true;}else if(FindChild<TextBox>(cell) is {} text){text.Focus();text.SelectAll();}}));
        e.Handled=true;
    }

    /// <summary>
    /// A depth-first search that returns the first match in child order, or null when there is
    /// none.
    /// </summary>
    private static T? FindChild<T>(DependencyObject parent) where T:DependencyObject
    {
        for(int i=0;i<VisualTreeHelper.GetChildrenCount(parent);i++)
        {
            var child=VisualTreeHelper.GetChild(parent,i);
            if(child is T match)return match;
            var nested=FindChild<T>(child);
            if(nested!=null)return nested;
        }
        return null;
    }
    private void NewProduct_Click(object s, RoutedEventArgs e) {
        if(_testerRuntime is not null){OpenTesterProductEditor(null);return;}
        EditProduct(new Product());
    }
    private void OpenTesterProductEditor(Product? product,bool acceptancePin=false)
    {
        if(_testerRuntime is null)return;
        // A second request reuses the open editor, showing it again if hidden and activating it,
        // instead of opening another window.
        if(_activeTesterEditor is not null){_activeTesterEditor.RestoreTemporaryHide();_activeTesterEditor.Activate();return;}
        var editor=new TesterProductInfoWindow(product,_testerRuntime,_productChanged)
        {
            Owner=Window.GetWindow(this)
        };
        _activeTesterEditor=editor;
        if(acceptancePin)editor.AcceptancePinOpen();
        // When the editor reports a barcode that belongs to another product, it moves to that
        // product if it is in the local list, and otherwise does nothing.
        editor.ExistingBarcodeFound+=id=>
        {
            _=Dispatcher.BeginInvoke(async()=>{
                if(_products.FirstOrDefault(x=>x.CentralId==id) is {} existing)
                    await editor.RequestNavigateAsync(existing);
            });
        };
        editor.Closed+=(_,_)=>
        {
            // The slot is cleared first, so the navigation target opened below can create a fresh
            // editor.
            _activeTesterEditor=null;
            if(editor.SavedProduct is {} saved)
            {
                // A product created in the editor is added only if no local product already has
                // its central id.
                if(product is null && !_products.Any(x=>x.CentralId==saved.CentralId))_products.Add(saved);
                BuildGroupButtons();
                CategoryColumn.ItemsSource=ProductCategories();
                RefreshProductList();
                TesterStartupAudit.Write("products-targeted-refresh","PASS",product is null?"created":"updated");
            }
            var next=editor.NavigationTarget;
            ProductSearch.Clear();
            RefreshProductList();
            // At Input priority the search box gets focus, and the editor's navigation target, if
            // any, opens in a new editor.
            _ =Dispatcher.BeginInvoke(new Action(()=>
            {
                FocusProductSearch();
                if(next is not null)OpenTesterProductEditor(next);
            }),DispatcherPriority.Input);
        };
        editor.Show();
    }
    public async void HandleScannerBarcode(string barcode)
    {
        // As an async void handler, it catches every failure itself below. The search is cleared
        // before the barcode is resolved.
        if(_testerRuntime is null)return;
        ProductSearch.Clear();
        _productSearchTimer.Stop();RefreshProductList();
        try
        {
            var owner=await _testerRuntime.ResolveBarcodeAsync(barcode);
            if(owner is null)
            {
                // An unknown barcode is put into the search box so that any matching rows are
                // shown.
                ProductSearch.Text=barcode;RefreshProductList();
                Dispatcher.BeginInvoke(FocusProductSearch,DispatcherPriority.Input);
                return;
            }
            var product=_products.FirstOrDefault(x=>x.CentralId==owner.Product.ProductId);
            // The barcode is known to the central service but its product is missing from the
            // local catalog, so a warning is shown and nothing opens.
            if(product is null)
            {
                MessageBox.Show(Window.GetWindow(this),"A beolvasott vonalkód terméke még nincs a helyi katalógusban. Indítsa újra a DELTA szinkront.","VONALKÓD",MessageBoxButton.OK,MessageBoxImage.Warning);return;
            }
            // The matched barcode, its role and its multiplier are stored on the product for the
            // editor to use.
            product.MatchedBarcode=barcode;product.MatchedBarcodeRole=owner.Binding.Role;product.MatchedBarcodeMultiplier=owner.Binding.Multiplier;
            if(_activeTesterEditor is not null)
            {
                await _activeTesterEditor.RequestNavigateAsync(product);
            }
            else OpenTesterProductEditor(product);
        }
        catch(Exception ex)
        {
            MessageBox.Show(Window.GetWindow(this),"A vonalkód feloldása sikertelen.\n\n"+TesterCentralApiError.SafeReference(ex),"VONALKÓD",MessageBoxButton.OK,MessageBoxImage.Warning);
            Dispatcher.BeginInvoke(FocusProductSearch,DispatcherPriority.Input);
        }
    }

    private void FocusProductSearch()
    {
        ProductsTab.IsSelected=true;ProductSearch.Clear();RefreshProductList();ProductSearch.Focus();Keyboard.Focus(ProductSearch);
    }
    internal TesterProductInfoWindow AcceptanceOpenProduct(Product product)
    {
        if(_testerRuntime is null)throw new InvalidOperationException("TESTER_RUNTIME_REQUIRED");
        OpenTesterProductEditor(product,acceptancePin:true);
        // Throws when no editor is open afterwards, so callers always get a live window.
        return _activeTesterEditor??throw new InvalidOperationException("TESTER_PRODUCT_INFO_NOT_OPEN");
    }

    private void EditProduct(Product product) {
        // isNew is decided by Contains on the current list, so a product object not yet added
        // opens as new.
        bool isNew = !_products.Contains(product); var categories=ProductCategories();
        var editor = new ProductEditorWindow(product,isNew,categories,_menuUser) { Owner = Window.GetWindow(this)};
        void SaveProduct()
        {
            // A new product is added before the whole list is saved. Changes are marked, the group
            // buttons are rebuilt, listeners are notified and the list is refreshed.
            if(isNew) _products.Add(product); _storage.Save(_storage.ProductsPath,_products);MarkSavedProduct(product);BuildGroupButtons();
            _productChanged?.Invoke(product);RefreshProductList();
        }
        // A new product opens modeless and is saved only when it closes with Saved set.
        // NewEditorOpened lets the host track that window, while existing products open as a modal
        // dialog.
        if(isNew)
        {
            editor.ModelessMode=true;
            editor.Closed+=(_,_)=>{if(editor.Saved)SaveProduct();};
            NewEditorOpened?.Invoke(editor);
            editor.Show();
        }
        else if(editor.ShowDialog()==true)SaveProduct();
    }
}
