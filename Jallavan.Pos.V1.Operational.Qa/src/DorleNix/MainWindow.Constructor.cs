/*
 * Builds the QA point-of-sale main window: the fields hold the catalogue, cart, held-cart, sales,
 * category and central-sync state, and the constructor wires them to storage, timers, shared
 * preference and language events, and the cart grid. The constructor picks one of two modes. With
 * no snapshot it loads the local catalogue. With a snapshot it loads central products and
 * receipts, starts central history and refresh on Loaded, and can resume sync from a cursor.
 * Storage is created from the central state directory when there is one, so the order of setup
 * matters. The rest of the file holds a webshop test popup, a scripted self-check of the menu
 * search and webshop toggle, and small helpers for popups, the cart, language refresh and
 * connection status.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Data;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Threading;
using Jallavan.M2;

namespace DorleNix
{
    public partial class MainWindow : Window
    {
        /// <summary>
        /// Central catalogue bookkeeping keyed by Guid, or by composite tuples of id, text and
        /// number for pending category changes and removals.
        /// </summary>
        private readonly Dictionary<Guid, CentralQaCatalogue.Category> centralCategoryRecords = new Dictionary<Guid, CentralQaCatalogue.Category>();
        private readonly Dictionary<(Guid, string, long), CategoryChange> centralCategoryOperations = new Dictionary<(Guid, string, long), CategoryChange>();
        private readonly Dictionary<(Guid, long), Guid> categoryRemovalOperations = new Dictionary<(Guid, long), Guid>();
        /// <summary>
        /// Each entry holds a tuple of two decimals and a Guid per product; these field
        /// initialisers run before the constructor body.
        /// </summary>
        private readonly Dictionary<Guid, (decimal, decimal, Guid)> inlineStockOperations = new Dictionary<Guid, (decimal, decimal, Guid)>();
        /// <summary>
        /// This timer and the next two have fixed intervals of 450 ms, 4 s and 12 s; only the
        /// history timer gets a Tick handler in this constructor.
        /// </summary>
        private readonly DispatcherTimer centralUpdateNotice = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(450) };
        private readonly DispatcherTimer offlineAuthorityRefreshTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        private readonly HashSet<Guid> localInventoryProducts = new HashSet<Guid>();
        private long localInventoryRevision = -1;
        private readonly DispatcherTimer centralHistoryTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(12) };
        /// <summary>
        /// Card and scan lookups ignore case, so "abc123" and "ABC123" resolve to the same entry.
        /// </summary>
        private readonly Dictionary<string, CentralQaCatalogue.Card> centralCards = new Dictionary<string, CentralQaCatalogue.Card>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, (Product Product, int Quantity)> centralScans = new Dictionary<string, (Product Product, int Quantity)>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<Guid, Product> centralProducts = new Dictionary<Guid, Product>();
        private readonly Dictionary<Guid, long> centralStockVersions = new Dictionary<Guid, long>();
        private readonly Dictionary<Guid, string> centralCategories = new Dictionary<Guid, string>();
        private readonly Dictionary<Guid, decimal> centralDrsFees = new Dictionary<Guid, decimal>();
        private CentralQaCatalogue.Tax[] centralTaxes = Array.Empty<CentralQaCatalogue.Tax>();
        /// <summary>
        /// Starts with 4 permits and a maximum of 4, so at most four callers can hold it at once.
        /// </summary>
        private readonly SemaphoreSlim centralImageDownloads = new SemaphoreSlim(4, 4);
        private readonly HashSet<Guid> centralImagesLoading = new HashSet<Guid>();
        private readonly DispatcherTimer customerSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(20) };
        private readonly HashSet<Guid> removedCentralProducts = new HashSet<Guid>();
        private readonly Dictionary<Guid, Guid> productRemovalOperations = new Dictionary<Guid, Guid>();
        private readonly HashSet<Guid> failedInvoiceAutoPrints = new HashSet<Guid>();
        /// <summary>
        /// Package lookup ignores case; the field is not readonly, so the whole dictionary can be
        /// replaced.
        /// </summary>
        private Dictionary<string, QaPackage> qaPackages = new Dictionary<string, QaPackage>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Starts as an empty edit set: empty packages, details and names, a null fourth argument
        /// and false.
        /// </summary>
        private QaCatalogueEdits qaEdits = new QaCatalogueEdits(Array.Empty<QaPackage>(), Array.Empty<QaProductDetails>(), Array.Empty<string>(), null, false);
        /// <summary>
        /// Banner labelling the window as synthetic QA with mock cash, card, receipt and central
        /// parts.
        /// </summary>
        private readonly TextBlock smokeStatus = new TextBlock
        {
            Text = "SYNTHETIC QA ONLY | SQLite Sale/stock/outbox | MOCK CASH/CARD, RECEIPT FILE, CENTRAL | NOT LIVE",
            Background = Brushes.LightYellow,
            Foreground = Brushes.Black,
            FontSize = 14,
            Padding = new Thickness(4)
        };
        /// <summary>
        /// Interval of 2 seconds; no Tick handler is attached in this constructor.
        /// </summary>
        private readonly DispatcherTimer qaSyncTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(2) };
        private readonly CancellationTokenSource webshopBadgeStop = new CancellationTokenSource();
        private readonly List<Product> _products = new List<Product>();
        private readonly HashSet<string> _syncEans = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Both barcode indexes use OrdinalIgnoreCase keys, so look-ups by unit EAN and package EAN
        /// ignore letter case.
        /// </summary>
        private readonly Dictionary<string, Product> _byEan = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        private readonly Dictionary<string, Product> _byPackageEan = new Dictionary<string, Product>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Typed as ObservableCollection so the grid binding and other code treat it generically,
        /// but the instance is a SmokeCart.
        /// </summary>
        private readonly ObservableCollection<CartLine> _cart = new SmokeCart<CartLine>();
        private readonly ObservableCollection<HeldCart> _held = new ObservableCollection<HeldCart>();
        private readonly ObservableCollection<HeldCart> _deletedCarts = new ObservableCollection<HeldCart>();
        private readonly ObservableCollection<string> _categories = new ObservableCollection<string>();
        private readonly List<SaleRecord> _sales = new List<SaleRecord>();
        /// <summary>
        /// Category filter selected at start-up.
        /// </summary>
        private string _category = "MIND";
        private bool _quantityEntryFresh = true;
        /// <summary>
        /// Delay after which a pending search is run.
        /// </summary>
        private readonly DispatcherTimer _searchTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(140) };
        /// <summary>
        /// Scan-commit delay comes from BarcodeBurst.IdleMs, so scanner burst detection and its
        /// commit timer share one idle threshold.
        /// </summary>
        private readonly DispatcherTimer _scanCommitTimer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(BarcodeBurst.IdleMs) };
        private readonly BarcodeBurst _barcodeBurst = new BarcodeBurst();
        private readonly DispatcherTimer _clockTimer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
        private string salesShortcutCategory = "";
        private readonly ScannerKeyBuffer salesSearchKeys = new ScannerKeyBuffer();

        /// <summary>
        /// The central argument and the snapshot are both optional; the snapshot alone decides
        /// local or central mode.
        /// </summary>
        internal MainWindow(CheckoutCatalogue catalogue, CentralQaCatalogue central = null, CentralQaCatalogue.Snapshot snapshot = null)
        {
            InitializeComponent();
            PosDesign.Attach(this);
            // Runs early, before any storage or sync object is created.
            Smoke.RequireMode();
            PrepareWindow();
            _clockTimer.Tick += ClockTimer_Tick;
            _clockTimer.Start();
            // Every long-lived timer and static event subscription made here is paired with a
            // Closed handler.
            Closed += StopClockTimer;
            PreviewMouseDown += Window_PreviewMouseDown;
            AddCartInfoColumn();
            UiLanguage.ApplyTree(this);
            ContentRendered += ReapplyLanguage;
            // Title is built once here from machine label and account name.
            Title = "5T MARKET — " + PosAccount.MachineLabel + " — " + PosAccount.Current.FullName;
            Closing += MainClosing;
            UiLanguage.Changed += RefreshLanguage;
            Closed += DetachLanguageAndShutdown;

            // In local mode centralSales stays null, and the later central branch is skipped
            // because it also tests the snapshot.
            centralSales = snapshot is null ? null : new CentralQaSales(central, snapshot.Scope);
            // Storage root is the central state directory when one exists, otherwise
            // CandidatePaths.Root; it must exist before preferences are configured from its
            // categories path.
            _storage = new Storage(centralSales?.StateDirectory ?? CandidatePaths.Root);
            // Preferences live in the same directory as the categories file.
            PosPreferences.Configure(System.IO.Path.GetDirectoryName(_storage.CategoriesPath));
            PosTheme.Changed += RefreshThemeButton;
            // Called once directly so the button is right before the first Changed event.
            RefreshThemeButton();
            Closed += DetachThemeChanged;
            // Called once now, then again on every ReceiptChanged.
            RefreshStoreIdentity();
            PosPreferences.ReceiptChanged += RefreshStoreIdentity;
            Closed += DetachReceiptChanged;
            PosPreferences.DevicesChanged += RefreshCustomerDisplay;
            Loaded += CustomerDisplay_Refresh;
            Closed += DetachDevicesChanged;

            // The two null arguments are passed as they stand; all four handlers attach before any
            // product loading starts.
            _sync = new SyncService(_storage, null, null);
            _sync.ConnectionChanged += ReportConnectionStatus;
            _sync.SyncDiagnostic += ReportConnectionDetail;
            _sync.ProductsReceived += MergeRemoteProductsOnUi;
            _sync.ImageReceived += ApplyCentralImage;

            // Restyles the deleted-cart popup frame only when its child is a Border; any other
            // child is left as is.
            if (DeletedCartPopup.Child is Border popupBorder)
            {
                popupBorder.BorderBrush = new SolidColorBrush(Color.FromRgb(201, 209, 218));
                popupBorder.BorderThickness = new Thickness(2);
            }

            // Builds the cart image cell in code: a 46×46 Image whose tooltip turns the same
            // CartImagePath into a preview through ImagePreviewConverter.
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new Binding("CartImagePath"));
            image.SetBinding(FrameworkElement.ToolTipProperty, new Binding("CartImagePath") { Converter = new ImagePreviewConverter() });
            image.SetValue(ToolTipService.InitialShowDelayProperty, 120);
            image.SetValue(FrameworkElement.WidthProperty, 46d);
            image.SetValue(FrameworkElement.HeightProperty, 46d);
            image.SetValue(Image.StretchProperty, Stretch.Uniform);
            image.SetValue(FrameworkElement.MarginProperty, new Thickness(0));

            // The frame is 46×46 with a 4 px margin on each side, so it needs 46 + 4 + 4 = 54 px;
            // the 58 px column leaves 4 px to spare.
            var imageFrame = new FrameworkElementFactory(typeof(Border));
            imageFrame.SetValue(FrameworkElement.WidthProperty, 46d);
            imageFrame.SetValue(FrameworkElement.HeightProperty, 46d);
            imageFrame.SetValue(FrameworkElement.MarginProperty, new Thickness(4));
            imageFrame.SetValue(FrameworkElement.HorizontalAlignmentProperty, HorizontalAlignment.Center);
            imageFrame.SetValue(FrameworkElement.VerticalAlignmentProperty, VerticalAlignment.Center);
            imageFrame.SetBinding(Border.BackgroundProperty, new Binding("CartImageBackground"));
            imageFrame.AppendChild(image);

            // The header is a glyph from the Segoe MDL2 Assets font; its tooltip is "Ảnh".
            var imageColumn = new DataGridTemplateColumn
            {
                Header = new TextBlock { Text = "\uEB9F", FontFamily = new FontFamily("Segoe MDL2 Assets"), ToolTip = "Ảnh" },
                Width = 58,
                CellTemplate = new DataTemplate { VisualTree = imageFrame },
                IsReadOnly = true
            };
            // Inserted at index 1, so it sits after the first existing column and shifts the rest
            // right by one.
            CartGrid.Columns.Insert(1, imageColumn);

            QuantityInput.PreviewMouseDown += QuantityInput_MouseDown;
            QuantityInput.LostKeyboardFocus += QuantityInput_LostKeyboardFocus;
            _searchTimer.Tick += SearchTimer_Tick;
            _scanCommitTimer.Tick += BarcodeBurstTimer_Tick;
            Deactivated += BarcodeBurst_Reset;
            Closed += StopInputTimers;

            // Bound before products and held carts load, so later additions appear through
            // collection notifications.
            CartGrid.ItemsSource = _cart;
            HeldList.ItemsSource = _held;
            centralQa = central;
            centralScope = snapshot?.Scope;
            // Local mode uses only the catalogue argument; central mode ignores it.
            if (snapshot is null)
            {
                LoadProducts(catalogue);
            }
            else
            {
                LoadCentralProducts(snapshot);
                // Central receipts go into _sales first; the locally saved sales are appended
                // later in both modes.
                _sales.AddRange(centralSales.Receipts());
                centralHistoryTimer.Tick += CentralHistoryTimer_Tick;
                Loaded += StartCentralHistory;
                Loaded += StartCentralRefresh;
                Closed += StopCentral;
            }

            // Held carts are restored in full, but only the last 10 deleted carts are kept.
            foreach (var held in _storage.Load<HeldCart>(_storage.HeldPath))
                _held.Add(held);
            foreach (var deleted in _storage.Load<HeldCart>(_storage.DeletedCartsPath).TakeLast(10))
                _deletedCarts.Add(deleted);
            DeletedCartList.ItemsSource = _deletedCarts;
            _sales.AddRange(_storage.Load<SaleRecord>(_storage.SalesPath));
            // Rebuilt after products are loaded in either mode, so scans resolve against the
            // current catalogue.
            RebuildBarcodeIndex();

            List<string> savedCategories = _storage.Load<string>(_storage.CategoriesPath);
            // Fallback category list: distinct non-blank product categories, sorted, first 12.
            // Distinct is case-sensitive, so "Bor" and "bor" both stay.
            IEnumerable<string> productCategories = _products
                .Select(x => x.Category)
                .Where(x => !string.IsNullOrWhiteSpace(x))
                .Distinct()
                .OrderBy(x => x)
                .Take(12);
            // A saved list wins whenever it has at least one entry. Example: nothing saved and 15
            // product categories gives the first 12, then "Energia Ital" is added below if
            // missing, making 13.
            foreach (var category in savedCategories.Count > 0 ? savedCategories : productCategories)
                _categories.Add(category);
            // The check ignores case in the current culture; the list is written back only when
            // the entry was missing.
            if (!_categories.Any(x => x.Equals("Energia Ital", StringComparison.CurrentCultureIgnoreCase)))
            {
                _categories.Add("Energia Ital");
                _storage.Save<string>(_storage.CategoriesPath, _categories);
            }
            CategoryList.ItemsSource = _categories;
            // Runs after categories and the barcode index are ready, because the product view and
            // totals depend on them.
            RefreshProducts();
            RefreshTotals();
            Loaded += ActivateWhenIdle;
            ApplySmokeIsolation();

            // Resume happens only for a non-null, non-empty cursor. Each window gets its own token
            // source, captured by both lambdas, so start on Loaded and stop on Closed act on the
            // same lifetime.
            var cursor = snapshot?.ResumeCursor;
            if (cursor != null && cursor.Length > 0)
            {
                var syncLifetime = new CancellationTokenSource();
                Loaded += (_, _) => ResumeCentralSync(cursor, syncLifetime);
                Closed += (_, _) => StopCentralSync(syncLifetime);
            }
            Loaded += RestoreCheckoutLayout_Loaded;
        }

        /// <summary>
        /// Counts only orders flagged IsTest whose State is exactly "ACCEPTED"; the comparison is
        /// case-sensitive.
        /// </summary>
        internal static int NewWebshopOrderCount(TestWebPage page)
        {
            return page.Orders.Count(x => x.IsTest && x.State == "ACCEPTED");
        }

        /// <summary>
        /// Opens a modal webshop test popup. It does nothing unless both the central catalogue and
        /// scope are set.
        /// </summary>
        private void WebshopTest_Click(object sender, RoutedEventArgs e)
        {
            if (centralQa is null || centralScope is null) return;
            var popup = new WebshopTestWindow(centralQa, centralScope) { Owner = this };
            // The popup gets live webshop updates while open, and the Closed handler removes the
            // subscription so no updates reach a closed popup.
            WebshopChanged += popup.Receive;
            popup.Closed += (_, _) => WebshopChanged -= popup.Receive;
            // Replays the last reply so the popup starts from the latest known state, not empty.
            if (latestWebshopReply is not null) popup.Receive(latestWebshopReply);
            // ShowDialog blocks until the popup closes, so sales focus is restored only
            // afterwards.
            popup.ShowDialog();
            RestoreSalesFocus();
        }

        /// <summary>
        /// Scripted check of MenuWindow search, scanner handling and the webshop checkbox, using
        /// one product. Callbacks count saves and unknown scans and record what the search box held
        /// at each scan, and each result is reported through assert.
        /// </summary>
        private async Task VerifyWebshopMenuToggleForQa(Product product, Action<string, bool> assert)
        {
            int saves = 0;
            int unknownScans = 0;
            string scannedCode = null;
            string queryAtScan = null;
            var menu = new MenuWindow(new List<SaleRecord>(), new List<Product> { product }, null, null, _storage, new PosUser { Role = "staff" });
            menu.ConfigureQaCatalogue(
                _ => { },
                code =>
                {
                    // Only the test product's EAN counts as a known scan; any other code returns
                    // false.
                    if (code != product.Ean) return false;
                    scannedCode = code;
                    queryAtScan = menu.ProductSearch.Text;
                    return true;
                },
                () => new[] { "QA" },
                null, null, null,
                (_, _, _) => Task.CompletedTask,
                null, null,
                (p, enabled) =>
                {
                    saves++;
                    p.WebshopEnabled = enabled;
                    return Task.CompletedTask;
                },
                code =>
                {
                    unknownScans++;
                    scannedCode = code;
                });

            // Feeds characters with synthetic timestamps start, start+step, and so on. Example:
            // ("coca", 2000, 120) stamps 2000, 2120, 2240 and 2360; a step of 5 imitates a scanner
            // burst.
            void TypeText(string text, long start, long step)
            {
                foreach (char ch in text)
                {
                    menu.CaptureSearchScanText(ch.ToString(), start);
                    start += step;
                }
            }

            var host = new Window { Owner = this, Width = 1200, Height = 800, Content = menu };
            host.Show();
            try
            {
                // Waits until the dispatcher is idle so the hosted menu has finished loading
                // before it is driven.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);

                menu.ProductSearch.Text = "Webshop";
                menu.ResetMenuSearch();
                assert("product keyword survives list click focus restoration", menu.ProductSearch.Text == "Webshop");
                menu.ResetMenuSearch();
                assert("product keyword survives repeated editor return", menu.ProductSearch.Text == "Webshop");

                menu.ScanProductCode(product.Ean);
                assert("hardware scan replaces previous keyword before opening editor", menu.ProductSearch.Text == product.Ean && queryAtScan == product.Ean);

                menu.ProductSearch.Text = "coca cola";
                TypeText(product.Ean, 1000, 5);
                // The 5 ms burst must be seen as a scan; the search text and the recorded query
                // must then equal the EAN alone, not "coca cola" followed by the EAN.
                assert("scanner alpha code replaces retained keyword rather than appending", menu.TrySearchScan() && scannedCode == product.Ean && menu.ProductSearch.Text == product.Ean && queryAtScan == product.Ean);
                menu.ResetMenuSearch();
                assert("scanned code stays in search after editor returns", menu.ProductSearch.Text == product.Ean);

                menu.ProductSearch.Text = "coca cola";
                // 120 ms gaps imitate a person typing, so no scan may fire and the text stays as
                // it was.
                TypeText("coca", 2000, 120);
                assert("manual keyword typing does not dispatch a barcode or clear query", !menu.TrySearchScan() && menu.ProductSearch.Text == "coca cola");

                menu.ProductSearch.Text = "coca cola" + product.Ean;
                TypeText(product.Ean, 3000, 5);
                assert("scanner input appended by native textbox is replaced in full", menu.TrySearchScan() && menu.ProductSearch.Text == product.Ean && queryAtScan == product.Ean);

                menu.ProductSearch.Text = "coca cola";
                // An unknown all-digit code must reach the unknown-scan callback exactly once,
                // making the count 1.
                TypeText("9999999999988", 5000, 5);
                assert("menu unknown numeric scan invokes direct new editor flow", menu.TrySearchScan() && unknownScans == 1 && scannedCode == "9999999999988");

                menu.ProductSearch.Text = "coca250";
                // One call that captures the whole pasted string at a single timestamp; the count
                // must stay at 1.
                menu.CaptureSearchScanText("coca250", 5500);
                assert("pasted search words with digits do not open unknown barcode popup", !menu.TrySearchScan() && unknownScans == 1);

                menu.ScanProductCode("NEW-TEST-999");
                assert("menu unknown alphanumeric scan invokes direct new editor flow", unknownScans == 2 && scannedCode == "NEW-TEST-999");

                // Editor scan switches must only update the query text and never fire the
                // unknown-scan callback again.
                int scansBeforeSwitches = unknownScans;
                foreach (string code in new[] { "SCAN-001", "SCAN-002", "SCAN-003", "SCAN-004", "SCAN-005" })
                    menu.UpdateScannedProductQuery(code);
                assert("five editor scan switches keep menu query on latest code without reopening callbacks", menu.ProductSearch.Text == "SCAN-005" && unknownScans == scansBeforeSwitches);

                // Loads the Hungarian (040E) and US English (0409) layouts to imitate a scanner
                // that sends US key positions while the Hungarian layout is active.
                var hungarian = ScannerKeyboard.LoadKeyboardLayout("0000040E", 128u);
                var english = ScannerKeyboard.LoadKeyboardLayout("00000409", 128u);
                menu.ProductSearch.Text = "coca cola599ö12ö";
                long keyTime = 7000;
                foreach (char ch in "5990120")
                {
                    // Maps each character's US virtual key to a scan code (map type 0), then that
                    // scan code to a Hungarian virtual key (map type 3). The 0 position then
                    // arrives as the Hungarian key, which is why the seeded text shows ö where 0
                    // belongs.
                    uint virtualKey = ScannerKeyboard.MapVirtualKeyEx(ScannerKeyboard.MapVirtualKeyEx(ch, 0u, english), 3u, hungarian);
                    menu.CaptureSearchScanKey(KeyInterop.KeyFromVirtualKey((int)virtualKey), ModifierKeys.None, keyTime, hungarian);
                    keyTime += 5;
                }
                assert("HUN menu scanner replaces keyword and restores every zero", menu.TrySearchScan() && menu.ProductSearch.Text == "5990120" && scannedCode == "5990120");

                menu.ProductSearch.Text = "gösser";
                keyTime = 8000;
                // Six slow Key.A presses, 120 ms apart, stand in for manual typing; the text
                // "gösser" must be left untouched.
                foreach (var _ in "gosser")
                {
                    menu.CaptureSearchScanKey(Key.A, ModifierKeys.None, keyTime, hungarian);
                    keyTime += 120;
                }
                assert("ordinary Hungarian keyword typing is not rewritten as scanner input", !menu.TrySearchScan() && menu.ProductSearch.Text == "gösser");

                menu.ProductSearch.Text = "Webshop";
                menu.ProductSearch.Clear();
                assert("manual clear empties product keyword", menu.ProductSearch.Text == "");

                await Task.Delay(200);
                menu.ProductsGrid.ScrollIntoView(product);
                menu.UpdateLayout();
                // Single requires exactly one checkbox bound to WebshopEnabled with this product
                // as its DataContext; it throws otherwise.
                var box = LayoutChildren<DependencyObject>(menu.ProductsGrid).OfType<CheckBox>().Single(x =>
                    ReferenceEquals(x.DataContext, product)
                    && BindingOperations.GetBinding(x, ToggleButton.IsCheckedProperty)?.Path.Path == "WebshopEnabled");
                assert("connected product list webshop checkbox is enabled", box.IsEnabled);

                // Setting IsChecked does not raise Click, so the Click event is raised by hand to
                // run the grid's save path.
                box.IsChecked = true;
                box.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                // Yields so the asynchronous save delegate has finished before saves is checked.
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                assert("product list checkbox saves through configured central delegate", saves == 1 && product.WebshopEnabled);

                box.IsChecked = false;
                box.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                await Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
                assert("product list can uncheck through same durable save delegate", saves == 2 && !product.WebshopEnabled);
            }
            finally
            {
                // Closes the host window even when an assert or lookup throws.
                host.Close();
            }
        }

        /// <summary>
        /// Closes the payment window and discards the new-product editor draft; either may be null.
        /// </summary>
        private void DismissSalePopup()
        {
            _payment?.Close();
            _newEditor?.DiscardDraft();
        }

        private void PopupScanned(string code)
        {
            // Scans are ignored while a payment is completing or the new-barcode dialog is
            // visible, so they neither close it nor add to the cart.
            if ((_payment?.IsCompleting ?? false) || (_newBarcode?.IsVisible ?? false)) return;
            DismissSalePopup();
            // Returns from the menu first, so the barcode is handled by the sales view.
            if (_menuOpen && Content is MenuWindow menu)
                menu.ReturnToSales();
            ProcessBarcode(code);
        }

        /// <summary>
        /// Creates the auto-scroll helper on first use and reuses it afterwards.
        /// </summary>
        private void RevealCartLine(CartLine line)
        {
            (_cartAutoScroll ??= new CartAutoScroll(CartGrid)).Reveal(line);
        }

        /// <summary>
        /// Re-renders language-dependent text: products, totals, connection label and theme button.
        /// </summary>
        private void RefreshLanguage()
        {
            RefreshProducts();
            RefreshTotals();
            // Reuses the stored online flag, so only the text and colour are refreshed, not the
            // state itself.
            SetConnectionStatus(_online);
            RefreshThemeButton();
        }

        private void SetConnectionStatus(bool online)
        {
            // The flag is stored so RefreshLanguage can redraw the label later.
            _online = online;
            ConnectionText.Text = UiLanguage.T(online ? "ONLINE" : "OFFLINE");
            // Green (110,231,183) when online, amber (248,198,108) when offline.
            ConnectionText.Foreground = new SolidColorBrush(online ? Color.FromRgb(110, 231, 183) : Color.FromRgb(248, 198, 108));
        }
    }
}
