/*
 * The window runs a point-of-sale screen with an in-memory catalogue, case-insensitive barcode
 * indexes, a cart, held and deleted carts, categories and sales. Outside tester mode these are
 * loaded from Storage. A SyncService pushes connection changes, remote products and downloaded
 * images back onto the dispatcher. Scanner input goes through PopupScanned, which ignores it while
 * the business is unusable or a payment is completing, hands it to an open menu, and otherwise
 * closes sale popups before ProcessBarcode. ConfigureExactBatchRecovery adds a prepare, review,
 * confirm flow that builds and signs a canonical batch command and posts it to central.
 */
using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using System.Windows.Interop;
using System.Runtime.InteropServices;
using System.Runtime.CompilerServices;
using System.Threading;
using Jallavan.Pos.Desktop.Runtime;
using Jallavan.Application;
using Jallavan.Infrastructure;

namespace DorleNix;

public partial class MainWindow : Window
{
    private readonly List<Product> _products=new();
    private readonly HashSet<string> _syncEans=new(StringComparer.OrdinalIgnoreCase);
    private readonly ObservableCollection<CartLine> _cart=new();
    private readonly ObservableCollection<HeldCart> _held=new();
    private readonly ObservableCollection<HeldCart> _deletedCarts=new();
    private readonly ObservableCollection<string> _categories=new();
    private readonly List<SaleRecord> _sales=new();
    private readonly Storage _storage=new();
    private readonly SyncService _sync;
    /// <summary>
    /// The ordinal ignore-case comparers make every EAN lookup in these maps match regardless of
    /// letter case.
    /// </summary>
    private readonly Dictionary<string, Product> _byEan=new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, Product> _byPackageEan=new(StringComparer.OrdinalIgnoreCase);
    private readonly Dictionary<string, (Product Product, ProductBarcodeBinding Binding)> _barcodeAuthority=new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Set once in the constructor: when true, the catalogue comes from the constructor argument,
    /// and held carts, deleted carts, sales and stored categories are not loaded.
    /// </summary>
    private readonly bool _testerMode;
    private readonly ITesterRuntime? _testerRuntime;
    private decimal _cartDiscount;
    private string _category="MIND";
    /// <summary>
    /// _manualQuantityMode is cleared whenever QuantityInput loses keyboard focus.
    /// </summary>
    private bool _quantityEntryFresh=true,_searchOpen=false,_manualQuantityMode,_menuOpen,_realtimeDeltaApplying;
    /// <summary>
    /// The prepare handler writes the prepare time here only when no diagnostics object could be
    /// attached; otherwise it goes to diagnostics.PrepareMilliseconds.
    /// </summary>
    internal double RecoveryPrepareMilliseconds{get;private set;}
    internal double RecoveryRenderMilliseconds{get;private set;}
    /// <summary>
    /// Returns at once unless the policy applies to remediationDevice. Otherwise it hides the
    /// normal dry-run and apply buttons and moves the review into a RecoveryViewport. The prepare,
    /// cancel, confirm and expiry-timer closures all share one plan, one busy flag and one
    /// viewport.
    /// </summary>
    private void ConfigureExactBatchRecovery(StackPanel panel,TextBlock status,TextBox reason,TextBox evidence,CheckBox attestation,Button dry,Button apply,ContentControl host,params Control[] otherControls){
        if(!Exact12RecoveryPolicy.Applies(remediationDevice))return;
        dry.Visibility=apply.Visibility=Visibility.Collapsed;
        attestation.Content="I confirm no money was collected and no goods were delivered for ALL 12 audited Sales.";
        // Confirm starts disabled and is enabled only through refresh. The following statement
        // empties the old scroll viewer before installing the viewport. Its diagnostics snapshot
        // reads plan lazily, so it reports whichever plan is current when it is taken.
        Button prepare=new(){Content="Prepare exact 12 batch — NO MUTATION"},confirm=new(){Content="Confirm frozen exact-12 canonical abandonment",IsEnabled=false},cancel=new(){Content="Cancel prepared batch / Back"};
        ((ScrollViewer)host.Content).Content=null;host.Content=new RecoveryViewport(panel,status,attestation,prepare,confirm,cancel);CartruleCanonicalBatchCommand plan=null!;bool busy=false;RecoveryViewport viewport=(RecoveryViewport)host.Content;long renderedTick=Stopwatch.GetTimestamp();double renderingMilliseconds=0;long prepareUiTick=0;DateTimeOffset? prepareUiStartedAtUtc=null,prepareUiCompletedAtUtc=null;RecoveryInteractionDiagnostics? diagnostics=RecoveryInteractionDiagnostics.Attach(viewport,confirm,()=>new{canonicalCommandHash=plan?.CommandHash,canonicalCommandHashLength=plan?.CommandHash.Length??0,frozenCommandBytes=plan==null?0:System.Text.Encoding.UTF8.GetByteCount(plan.CommandJson),prepareMs=RecoveryPrepareMilliseconds,viewportRenderMs=RecoveryRenderMilliseconds,viewportRenderingMs=renderingMilliseconds,expectedCanonicalHashLength=plan?.CommandHash.Length??0});
        // While a submit is running, cancel refuses to drop the plan, because the server may
        // already be committing it. Otherwise it drops the plan and unlocks the review, so a fresh
        // proof can be prepared.
        cancel.Click+=(_,_)=>{if(busy){status.Text="Batch process is locked because SQL commit may have started. Confirm verified or restart and reload exact recovery.";return;}plan=null!;viewport.IsLocked=false;confirm.IsEnabled=false;prepare.IsEnabled=true;status.Text="Cancelled. No canonical batch was authorised.";};
        // Confirm is enabled only when no submit runs, a plan exists and the policy still allows
        // it with the current lock, attestation, reason and evidence. Only Unchecked is wired, so
        // ticking the box takes effect at the next text edit or expiry tick.
        Action refresh=()=>confirm.IsEnabled=!busy&&plan!=null&&Exact12RecoveryPolicy.StaysAllowed(remediationDevice,viewport.IsLocked,attestation.IsChecked==true,reason.Text,evidence.Text);reason.TextChanged+=(_,_)=>refresh();evidence.TextChanged+=(_,_)=>refresh();attestation.Unchecked+=(_,_)=>refresh();
        // The expiry check runs once a second, only while the panel is loaded and no submit is in
        // progress: the review stays locked while the proof is fresh and is unlocked once it
        // expires, which disables confirm. An in-flight post is never unlocked mid-call.
        DispatcherTimer expiryTimer=new(){Interval=TimeSpan.FromSeconds(1)};expiryTimer.Tick+=(_,_)=>{if(!busy&&plan!=null){viewport.IsLocked=!Exact12RecoveryPolicy.ExactPlanExpired(plan);refresh();}};panel.Loaded+=(_,_)=>expiryTimer.Start();panel.Unloaded+=(_,_)=>expiryTimer.Stop();
        // Str returns the first string-valued property matching any given name, in the order
        // given, or null when none matches. AuditCount returns the length of the first array named
        // sales, saleLines or rows, else 0; an array of 12 shows "Audited sales: 12". A missing
        // operation or schemaVersion throws from GetProperty and lands in the catch.
        prepare.Click+=(_,_)=>{try{prepare.IsEnabled=false;status.Text="Building canonical command…";long prepareTick=Stopwatch.GetTimestamp();plan=CartruleCanonicalBatchCommand.Build(remediationDevice.TenantId,remediationDevice.DeviceId,CentralClientInfo.PosDeviceSecret,DateTime.UtcNow);double prepareInterval=Stopwatch.GetElapsedTime(prepareTick).TotalMilliseconds;if(diagnostics!=null)diagnostics.PrepareMilliseconds=prepareInterval;else RecoveryPrepareMilliseconds=prepareInterval;viewport.Clear();var parsed=System.Text.Json.JsonDocument.Parse(plan.CommandJson).RootElement;string Str(params string[] names){foreach(string name in names)foreach(var candidate in parsed.EnumerateObject())if(candidate.NameEquals(name)&&candidate.Value.ValueKind==System.Text.Json.JsonValueKind.String)return candidate.Value.GetString()??"";return null!;}int AuditCount(){foreach(var candidate in parsed.EnumerateObject())if((candidate.NameEquals("sales")||candidate.NameEquals("saleLines")||candidate.NameEquals("rows"))&&candidate.Value.ValueKind==System.Text.Json.JsonValueKind.Array)return candidate.Value.GetArrayLength();return 0;}viewport.AppendLine($"EXACT 12 CANONICAL COMMAND\r\nOperation: {parsed.GetProperty("operation").GetString()}\r\nSchema: {parsed.GetProperty("schemaVersion").GetString()}\r\nAudited sales: {AuditCount()}\r\nCommand hash: {plan.CommandHash}\r\nCompany: {Str("companyId","CompanyId")}\r\nDevice: {Str("deviceId","DeviceId")}\r\nOperator: {Str("operatorId","OperatorId")}");
                // Each evidence field is shown by name in both camel and Pascal case, followed by
                // the full command JSON for review.
                viewport.AppendLine($"Audit evidence: {Str("auditEvidenceJson","AuditEvidenceJson")}");viewport.AppendLine($"Fingerprint: {Str("auditFingerprintJson","AuditFingerprintJson")}");viewport.AppendLine($"Verified movements: {Str("movementEvidenceJson","MovementEvidenceJson")}");viewport.AppendLine($"Missing/mismatched movements: {Str("missingMovementEvidenceJson","MissingMovementEvidenceJson")}");viewport.AppendLine($"Verified audit ledger refs: {Str("auditLedgerRefsJson","AuditLedgerRefsJson")}");viewport.AppendLine($"Backup: {Str("backupEvidenceJson","BackupEvidenceJson")}\r\n\r\n{plan.CommandJson}");
                // Signing runs after rendering, so the viewport shows the command as built and
                // plan is then replaced by its signed form. The viewport locks only on success.
                // Any failure, including in signing, clears plan and re-enables prepare, and the
                // finally refresh then leaves confirm disabled.
                plan=CartruleCanonicalBatchCommand.SignAuthorised(plan,remediationDevice.TenantId,remediationDevice.DeviceId,remediationDevice.StoreId,CentralClientInfo.PosDeviceSecret);viewport.IsLocked=true;status.Text="Exact proof prepared. Review all fields, then copy or independently approve within 15 minutes.";}catch(Exception ex){prepare.IsEnabled=true;plan=null!;status.Text="Preparation failed. No confirmed mutation has been authorised. "+ex.Message;}finally{refresh();}};
        // Confirm locks all three buttons and sets busy before anything is sent, so cancel and the
        // expiry timer cannot clear or re-lock the plan while the post is in flight. Expiry is
        // checked twice, once against ExpiresAt and once through the policy; either one aborts
        // before any request leaves. A response hash is read only from a success body and a parse
        // failure is swallowed, so a malformed body still records completion with an empty hash.
        // After a non-success status, confirmed is reset to null, so the extra support text
        // appears only when the post got a response; an exception thrown by the post itself also
        // leaves it null. Cancel always comes back once the post is over; prepare comes back only
        // when plan is null, which happens on success or when preparation never produced a plan.
        // After a failed submit the same signed plan is kept, to retry or to cancel.
        confirm.Click+=async(_,_)=>{busy=true;prepare.IsEnabled=cancel.IsEnabled=confirm.IsEnabled=false;CartruleCanonicalBatchCommand? confirmed=null;try{if(plan==null||DateTime.UtcNow>plan.ExpiresAt)throw new InvalidOperationException("Prepared canonical proof has expired. Prepare a fresh exact proof.");if(Exact12RecoveryPolicy.ExactPlanExpired(plan))throw new TimeoutException("RECOVERY_PROOF_EXPIRED: prepare a fresh exact proof.");status.Text="Submitting canonical abandonment…";Stopwatch confirmClock=Stopwatch.StartNew();using var http=new System.Net.Http.HttpClient{BaseAddress=new Uri(CentralClientInfo.CentralBaseUrl),Timeout=TimeSpan.FromSeconds(30)};using var response=await http.PostAsJsonAsync("/api/sql-live/canonical-batch",CartruleCanonicalBatchCommand.SerializeSigned(plan));confirmed=plan;string text=await response.Content.ReadAsStringAsync();string responseHash=string.Empty;if(response.IsSuccessStatusCode){try{using var responseJson=System.Text.Json.JsonDocument.Parse(text);if(responseJson.RootElement.TryGetProperty("transactionHash",out var hash))responseHash=hash.GetString()??string.Empty;}catch{}}diagnostics?.RecordCompletion(response.IsSuccessStatusCode,(int)response.StatusCode,responseHash,confirmClock.Elapsed.TotalMilliseconds);if(!response.IsSuccessStatusCode){confirmed=null;throw new InvalidOperationException($"{(int)response.StatusCode}: {text}");}status.Text="VERIFIED\r\n"+text;plan=null!;confirm.IsEnabled=false;}catch(Exception ex){status.Text="Central did not confirm; the same hash may be retried only if DownloadedLocalChanges changes to 1.\r\n"+ex.Message+(confirmed==null?"":"\r\nPlease copy both the proof and this failure, then start a fresh support investigation. Retry is blocked unless the terminal still shows 12 unfinished local drafts.");diagnostics?.RecordCompletion(false,0,"",0);}finally{busy=false;cancel.IsEnabled=true;if(plan==null)prepare.IsEnabled=true;refresh();}};}
    /// <summary>
    /// Each popup may be absent; the null-conditional calls make this a no-op for those not open.
    /// </summary>
    private void DismissSalePopup(){ _payment?.Close(); _newBarcode?.Close(); _newEditor?.DiscardDraft(); }
    /// <summary>
    /// The checks run in order: unusable business, completing payment, then an open menu. A scan
    /// sent to the menu leaves sale popups untouched.
    /// </summary>
    private void PopupScanned(string code)
    {
        if (!businessUsable) return;
        if (_payment?.IsCompleting==true) return;
        if (_menuOpen && Content is MenuWindow menu){ menu.HandleScannerBarcode(code); return; }
        DismissSalePopup();
        ProcessBarcode(code);
    }
    /// <summary>
    /// Created on first use by RevealCartLine and reused afterwards.
    /// </summary>
    private CartAutoScroll? _cartAutoScroll;
    private Point _dragStart;
    private PaymentWindow? _payment;
    private NewBarcodeDialog? _newBarcode;
    private ProductEditorWindow? _newEditor;
    /// <summary>
    /// Each tick stops its own timer, so a start yields one RefreshProducts call 140 ms later.
    /// </summary>
    private readonly DispatcherTimer _searchTimer=new(){Interval=TimeSpan.FromMilliseconds(140)};
    /// <summary>
    /// After 110 ms the buffered scan is committed. A buffer of a single ASCII letter, such as "k",
    /// is treated as a cashier shortcut instead of a barcode.
    /// </summary>
    private readonly DispatcherTimer _scanCommitTimer=new(){Interval=TimeSpan.FromMilliseconds(110)};
    private string _scanBuffer="";
    private DateTime _lastScanKey,_scanStarted;
    private string? _lastOpenCategory;
    private decimal _lastOpenPrice;
    private bool _online;
        /// <summary>
        /// Stays orange until the first tester snapshot arrives.
        /// </summary>
        private TesterConnectionLevel _testerConnectionLevel=TesterConnectionLevel.Orange;
    private readonly DispatcherTimer _clockTimer=new(){Interval=TimeSpan.FromSeconds(1)};
    /// <summary>
    /// A count of one lets only one holder in at a time.
    /// </summary>
    private readonly SemaphoreSlim _mergedSalesRefresh=new(1,1);
    private bool _closeAllowed,_closingInProgress,_openingPayment;
    private TesterCentralRuntimeSession? updateSession;
    private TesterLocalOperationalStore? updateStore;
    private DeviceBootstrapIdentity? updateIdentity;
    private PosSoftwareRelease? availableUpdate;
    private ManagedUpdatePage? updatePage; private bool updateBusy; private string updateStatus="NOT_CHECKED"; private string updateDetail=""; private string updateLatest="UNKNOWN";
    private PosRuntimeTelemetry? updateTelemetry;
    private DispatcherTimer updateTimer=new(){Interval=TimeSpan.FromMinutes(15)};
    private IOperatorSession? operatorSession;
    private CanonicalOperatorRemediation? remediation;
    private DeviceScope? remediationDevice;
    private string remediationBusinessPath="";
    /// <summary>
    /// The CartAutoScroll is bound to CartGrid on the first reveal and kept for later calls.
    /// </summary>
    private void RevealCartLine(CartLine line)=>(_cartAutoScroll??=new CartAutoScroll(CartGrid)).Reveal(line);
    /// <summary>
    /// When false, scans are ignored and OpenSyncIssues opens the menu instead of a sync dialog.
    /// </summary>
    private bool businessUsable=true;private string readinessDetails="Readiness evidence not yet available.";
    /// <summary>
    /// Raised by UiLanguage.Changed; it redraws totals and the connection text from the last known
    /// _online flag.
    /// </summary>
    private void RefreshLanguage()
    {
        RefreshTotals();
        SetConnectionStatus(_online);
    }
    /// <summary>
    /// The order matters. Controls exist only after InitializeComponent. The barcode index is
    /// rebuilt only after the catalogue is loaded. Categories are derived from products. Sync
    /// starts last, with the loaded product list.
    /// </summary>
    public MainWindow(string? testerStoreName=null,string? testerTerminalCode=null,IEnumerable<Product>? testerProducts=null,bool testerMode=false,ITesterRuntime? testerRuntime=null)
    { _testerMode=testerMode;
        _testerRuntime=testerRuntime;
        InitializeComponent(); SizeChanged+=(_,_)=>ApplyResponsiveSummary();
        UpdateClock();
        _clockTimer.Tick+=(_,_)=>UpdateClock();
        // The one-second clock is stopped when the window closes.
        _clockTimer.Start(); Closed+=(_,_)=>_clockTimer.Stop();
        // Any mouse press in the window closes sale popups. While a payment is completing, the
        // press is swallowed instead, so the payment window is not closed mid-completion.
        PreviewMouseDown += (_, e) => { if (_payment?.IsCompleting == true) { e.Handled = true; return; } DismissSalePopup(); }; AddCartInfoColumn(); UiLanguage.ApplyTree(this); ContentRendered+=(_,_)=>UiLanguage.ApplyTree(this);
        TerminalDisplay.Text=testerMode?testerTerminalCode??"TESTER POS":PosAccount.MachineLabel;
        Title=testerMode?$"JALLAVAN POS TESTER — {testerStoreName} — {testerTerminalCode}":$"DALDERA MARKET — {PosAccount.MachineLabel} — {PosAccount.Current.FullName}";
        TesterCrashDiagnostics.SetTerminal(testerTerminalCode??PosAccount.MachineLabel);
        // Closed detaches from the static UiLanguage.Changed event and shuts down the whole
        // application.
        Closing += MainClosing; UiLanguage.Changed+=RefreshLanguage; Closed+=(_,_)=>{UiLanguage.Changed-=RefreshLanguage;System.Windows.Application.Current.Shutdown();};
        // In tester mode SyncService gets an HttpClient built on LegacySyncNetworkBlocker and a
        // PosUser named from the terminal code and store name, with fixed fallbacks. Otherwise
        // only the storage is passed.
        _sync=testerMode?new SyncService(_storage,new HttpClient(new LegacySyncNetworkBlocker()),new PosUser{Username=testerTerminalCode??"TESTER",FullName=testerStoreName??"JALLAVAN TESTER"},true):new SyncService(_storage);
        // Connection and diagnostic events are posted asynchronously with BeginInvoke. Product and
        // image events use Invoke and wait for the UI thread.
        _sync.ConnectionChanged+=online=>Dispatcher.BeginInvoke(()=>SetConnectionStatus(online));
        _sync.SyncDiagnostic += detail => Dispatcher.BeginInvoke(() => ConnectionText.ToolTip = detail);
        ConnectionText.MouseLeftButtonUp += (_, _) => OpenSyncIssues();
        StatusDot.MouseLeftButtonUp += (_, _) => OpenSyncIssues();
        _sync.ProductsReceived+=products=>Dispatcher.Invoke(()=>MergeRemoteProducts(products));
        _sync.ImageReceived+=(ean,hash,path)=>Dispatcher.Invoke(()=>
        {
            // Matched with ==, an ordinal, case-sensitive comparison, unlike the ignore-case
            // barcode maps.
            var current=_products.FirstOrDefault(x=>x.Ean==ean);
            // A downloaded image is applied only if the product still exists, its ImageHash still
            // equals the downloaded hash, and no local change is pending for that EAN. A stale or
            // superseded download is therefore dropped.
            if(current==null||current.ImageHash!=hash||_sync.HasPending(ean))return;
            current.ImagePath=path;
            _storage.Save(_storage.ProductsPath,_products);
            RefreshProducts();
            if(Content is MenuWindow menu)menu.RefreshRemoteProducts();
        });
        if(DeletedCartPopup.Child is Border deletedCartBorder){deletedCartBorder.BorderBrush=new SolidColorBrush(Color.FromRgb(201,209,218));deletedCartBorder.BorderThickness=new Thickness(2);}
        // Builds the image thumbnail column in code: 46×46, uniformly stretched, with a preview
        // tooltip through ImagePreviewConverter after 120 ms.
        var thumb=new FrameworkElementFactory(typeof(Image)); thumb.SetBinding(Image.SourceProperty,new System.Windows.Data.Binding("ImagePath")); thumb.SetBinding(ToolTipProperty,new System.Windows.Data.Binding("ImagePath"){Converter=new ImagePreviewConverter()}); thumb.SetValue(ToolTipService.InitialShowDelayProperty,120); thumb.SetValue(WidthProperty,46.0); thumb.SetValue(HeightProperty,46.0); thumb.SetValue(Image.StretchProperty,Stretch.Uniform); thumb.SetValue(MarginProperty,new Thickness(4));
        // Inserted at index 1, after the first column declared in XAML.
        CartGrid.Columns.Insert(1,new DataGridTemplateColumn{Header="KÉP",Width=58,CellTemplate=new DataTemplate{VisualTree=thumb},IsReadOnly=true});
        QuantityInput.PreviewMouseDown+=BeginManualQuantity;
        QuantityInput.LostKeyboardFocus+=(_,_)=>_manualQuantityMode=false;
        _searchTimer.Tick+=(_,_)=>{_searchTimer.Stop();RefreshProducts();};
        _scanCommitTimer.Tick+=(_,_)=>{_scanCommitTimer.Stop();if(_scanBuffer.Length==1&&char.IsAsciiLetter(_scanBuffer[0]))CommitCashierLetterShortcut(_scanBuffer[0]);else CommitScannedBarcode(false);};
        CartGrid.ItemsSource=_cart; HeldList.ItemsSource=_held;
        // Tester mode requires a catalogue; a null argument throws TESTER_CATALOG_REQUIRED.
        if(testerMode)_products.AddRange(testerProducts??throw new InvalidOperationException("TESTER_CATALOG_REQUIRED"));
        else LoadProducts();
        if(!testerMode){
            foreach(var h in _storage.Load<HeldCart>(_storage.HeldPath)) _held.Add(h);
            // Only the last ten stored deleted carts are kept in the list.
            foreach(var deleted in _storage.Load<HeldCart>(_storage.DeletedCartsPath).TakeLast(10)) _deletedCarts.Add(deleted);
            _sales.AddRange(_storage.Load<SaleRecord>(_storage.SalesPath));
        }
        DeletedCartList.ItemsSource=_deletedCarts;
        RebuildBarcodeIndex();
        var categories=testerMode?new List<string>():_storage.Load<string>(_storage.CategoriesPath);
        // A non-empty stored category list wins. Otherwise the first 12 distinct non-blank product
        // categories in alphabetical order are used; a catalogue with 15 categories shows 12.
        foreach(var c in (categories.Count>0?categories:_products.Select(x=>x.Category).Where(x=>!string.IsNullOrWhiteSpace(x)).Distinct().OrderBy(x=>x).Take(12)))_categories.Add(c);
        // Outside tester mode "Energia Ital" is added if no entry matches it under a
        // current-culture, case-insensitive comparison, and the list is saved.
        if(!testerMode&&!_categories.Any(x=>x.Equals("Energia Ital",StringComparison.CurrentCultureIgnoreCase))){_categories.Add("Energia Ital");_storage.Save(_storage.CategoriesPath,_categories);}
        CategoryList.ItemsSource=_categories;
        RefreshProducts();
        RefreshTotals();
        // Tester mode shows online at once and never starts sync.
        if(testerMode)SetConnectionStatus(true);else _sync.Start(_products);
        // Deferred to ApplicationIdle so layout and focus are applied after loading. The
        // --test-new-barcode argument runs a sample code through ProcessBarcode.
        Loaded += (_,_) => Dispatcher.BeginInvoke(new Action(() => { ApplyResponsiveSummary(); UiLanguage.ApplyTree(this); Activate(); Focus(); Keyboard.Focus(this); if(Environment.GetCommandLineArgs().Contains("--test-new-barcode")) ProcessBarcode("9876543210987"); }), System.Windows.Threading.DispatcherPriority.ApplicationIdle);
    }
    /// <summary>
    /// Both dialogs are modal and owned by this window. A tester runtime gets the product-conflict
    /// dialog; otherwise the sync issues window is shown.
    /// </summary>
    private void OpenSyncIssues() { if (!businessUsable) { OpenMenu(null,null); return; } if (_testerRuntime != null) new TesterProductConflictDialog(_testerRuntime) { Owner = this }.ShowDialog(); else new SyncIssuesWindow(_sync) { Owner = this }.ShowDialog(); }
    /// <summary>
    /// Used outside tester snapshots: it sets a green dot when online and an amber one when
    /// offline.
    /// </summary>
    private void SetConnectionStatus(bool online)
    {
        _online=online;
        ConnectionText.Text=online ? "HÁLÓZAT: ELÉRHETŐ" : "HÁLÓZAT: NEM ELÉRHETŐ";
        StatusDot.Fill=new SolidColorBrush(online ? Color.FromRgb(34,197,94) : Color.FromRgb(245,158,11));
    }
    /// <summary>
    /// Builds a snapshot from one flag: online fills the first three positions, cash-session state
    /// comes from the runtime (true when there is none), counts are zero and there are no times.
    /// The snapshot type derives Level.
    /// </summary>
    internal void SetTesterConnectionState(bool online, string detail) => SetTesterConnectionState(new TesterConnectionSnapshot(online,online,online,true,_testerRuntime?.HasActiveCashSession??true,0,0,false,null,0,0,null,null,detail));
    internal void SetTesterConnectionState(TesterConnectionSnapshot state)
    {
        _online = state.CentralReachable;
        _testerConnectionLevel = state.Level;
        var red = state.Level == TesterConnectionLevel.Red;
        var orange = state.Level == TesterConnectionLevel.Orange;
        // Red maps to intervention and Orange to in progress; any other level, Green included,
        // shows done.
        var phase = red ? "BEAVATKOZÁS SZÜKSÉGES" : orange ? "FOLYAMATBAN" : "KÉSZ";
        ConnectionText.Text = $"CENTRAL: {(state.CentralReachable ? "ELÉRHETŐ" : "NEM ELÉRHETŐ")} · SYNC: {phase} · CACHE: {(state.LocalHealthy ? "KÉSZ" : "HIBÁS")}";
        StatusDot.Fill = new SolidColorBrush(red ? Color.FromRgb(220,38,38) : orange ? Color.FromRgb(245,158,11) : Color.FromRgb(34,197,94));
        // With background activity the dot pulses between 0.5 and 1 opacity every 650 ms,
        // auto-reversed and repeating forever. Passing null removes a running pulse.
        StatusDot.BeginAnimation(OpacityProperty, state.BackgroundActivity ? new DoubleAnimation(.5,1,TimeSpan.FromMilliseconds(650)){AutoReverse=true,RepeatBehavior=RepeatBehavior.Forever} : null);
        // The opacity is set back to 1 after the pulse is removed, so the idle dot is solid.
        if (!state.BackgroundActivity) StatusDot.Opacity = 1;
        var summary = state.Level == TesterConnectionLevel.Green ? "Minden helyi és központi ellenőrzés rendben." : state.Level == TesterConnectionLevel.Orange ? "A POS helyben működik; a háttérkapcsolat felzárkózik." : "Beavatkozást igénylő helyi vagy jogosultsági hiba.";
        // Missing timestamps show a fixed placeholder; present ones use the round-trip "O" format.
        ConnectionText.ToolTip = $"{summary}\nCentral: {(state.CentralReachable ? "hitelesítve és elérhető" : "nem elérhető")}\nRealtime: {(state.RealtimeConnected ? "kapcsolódva" : "nincs kapcsolat")}\nFüggőben: {state.Pending}; konfliktus: {state.Conflicts}\nServer sequence: {state.ServerSequence}; alkalmazott sequence: {state.LastAppliedSequence}\nUtolsó siker: {state.LastSuccessUtc?.ToString("O") ?? "nincs"}\nKövetkező próbálkozás: {state.NextRetryUtc?.ToString("O") ?? "nincs"}\nUtolsó biztonságos diagnosztika: {state.LastSafeError ?? "nincs"}\n{state.Detail}";
        StatusDot.ToolTip = ConnectionText.ToolTip;
    }
}
