using System.Diagnostics;
using System.Net;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Jallavan.Application;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

/// <summary>
/// The entry: with a companion command as the first argument (006 runs
/// <c>dotnet Jallavan.DaldeRio.Pos.Tester.Desktop.dll &lt;command&gt; [request.json] result.json</c>)
/// the command runs headless and the process exits with its code (0 done, 75 activation
/// incomplete, 1 failed); without one the tester POS starts.
/// </summary>
public partial class App
{
    /// <summary>Exit code 006 reads as "Central activation is incomplete".</summary>
    private const int ActivationIncomplete = 75;

    /// <summary>Requests from 006 are written with camelCase or PascalCase keys.</summary>
    private static readonly JsonSerializerOptions QaJson = new(JsonSerializerDefaults.Web);

    private static readonly Dictionary<string, Func<string[], Task>> CompanionCommands = new(StringComparer.Ordinal)
    {
        ["--live-migrate"] = a => MigrateLiveAsync(Last(a)),
        ["--qa-local-catalogue-scope"] = a => ReadQaLocalCatalogueScopeAsync(Last(a)),
        ["--qa-local-catalogue"] = a => ReadQaLocalCatalogueAsync(a[1], Last(a)),
        ["--qa-central-catalogue-progress"] = a => ReadQaCentralCatalogueProgressAsync(Last(a)),
        ["--qa-save-product"] = a => SaveQaProductAsync(a[1], Last(a)),
        ["--qa-product-mutate"] = a => MutateQaCatalogueAsync(a[1], Last(a)),
        ["--qa-watch-products"] = a => WatchQaProductsAsync(a[1]),
        ["--customers"] = a => RunCustomerCommandAsync(a[1], Last(a)),
        ["--invoice-tests"] = a => RunInvoiceTests(a[1], Last(a)),
        ["--webshop-test-request"] = a => RunWebshopTestAsync(a[1], Last(a), false),
        ["--webshop-test-watch"] = a => RunWebshopTestAsync(a[1], Last(a), true),
        ["--qa-local-inventory"] = a => ReadQaLocalInventoryAsync(a[1], Last(a)),
        ["--qa-drain-offline"] = a => DrainQaOfflineAsync(a[1], Last(a)),
        ["--qa-sale-history"] = a => ReadQaHistoryAsync(a[1], Last(a)),
        ["--qa-commit-sale"] = a => CommitQaSaleAsync(a[1], Last(a)),
        ["--qa-prepare-offline"] = a => PrepareQaOfflineAuthorityAsync(a[1], Last(a)),
    };

    private static string Last(string[] arguments) => arguments[^1];

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        if (e.Args.Length > 0 && CompanionCommands.TryGetValue(e.Args[0], out var command))
            _ = RunCompanionAsync(command, e.Args);
        else
            _ = StartTesterAsync();
    }

    private async Task RunCompanionAsync(Func<string[], Task> command, string[] arguments)
    {
        var code = 0;
        try
        {
            // Every command but the migration, which activates the device itself, works on the
            // activated device; without a usable binding 006 is told activation is incomplete.
            if (arguments[0] != "--live-migrate" && !DeviceFirstRunState.HasUsableBinding())
                code = ActivationIncomplete;
            else
                await command(arguments);
        }
        catch (Exception error)
        {
            TesterStartupAudit.Write("companion" + arguments[0], "FAILED", SafeDiagnostic(error));
            code = 1;
        }
        Shutdown(code);
    }

    /// <summary>
    /// The tester POS: an update left INSTALLING by an agent that died is rolled back first (before
    /// this start holds the cashier's lock), then one instance per user (a second start brings the
    /// first to the front), first-run activation when the device has none, the catalogue bootstrap
    /// behind the splash, then the cashier window with the realtime product sync and the readiness monitor.
    /// </summary>
    private async Task StartTesterAsync()
    {
        TesterCrashDiagnostics.Initialize(this);
        try { ManagedPosUpdateAgent.RecoverInterruptedUpdate(ManagedUpdatePaths.Root); }
        catch (Exception error) { TesterStartupAudit.Write("tester-update-recovery", "DEGRADED", SafeDiagnostic(error)); }
        singleInstance = new Mutex(true, @"Local\JALLAVAN.POS.TESTER", out var first);
        if (!first)
        {
            SignalExistingInstance();
            Shutdown(0);
            return;
        }
        StartActivationListener();
        TesterStartupWindow? splash = null;
        try
        {
            if (!DeviceFirstRunState.HasUsableBinding() && new DeviceFirstRunWindow().ShowDialog() != true)
            {
                Shutdown(ActivationIncomplete);
                return;
            }
            splash = new TesterStartupWindow();
            splash.Show();
            splash.SetPhase("Központi kapcsolat ellenőrzése…");
            runtime = TesterCentralRuntimeSession.FromActivatedDevice();
            var local = new TesterLocalOperationalStore(TesterLocalOperationalStore.DefaultPath(PosReleaseIdentity.Current.Namespace));
            await local.InitializeAsync();
            splash.SetPhase("Termékkatalógus betöltése…");
            var catalogue = await runtime.LoadCatalogueAsync(CancellationToken.None,
                progress => Dispatcher.BeginInvoke(() => splash.SetBootstrapProgress(progress)), local);
            // The local store holds the catalogue the cashier sells from offline (materialized once,
            // then kept current by the realtime sync) and Central's categories and tax classes.
            if (!await local.BootstrapMaterializedAsync())
                await local.BootstrapAsync(catalogue);
            var reference = runtime.CreateProductGateway();
            await local.SeedReferenceDataAsync(await reference.CategoriesAsync(), await reference.TaxClassesAsync());
            var composition = await runtime.LoadOperationalAsync(catalogue.Identity, catalogue.Products, true, catalogue.ResumeCursor);
            // One sale convergence store for the till and the realtime sync: it points at the offline
            // store once the local sale authority is enabled, and the sync feeds it from then on.
            var saleConvergence = new SwitchingOfflineConvergenceStore();
            var saleRuntime = new TesterRuntime(runtime, composition, local, saleConvergence);
            // Readiness needs the till's local sale authority, which comes with an open cash session
            // (ConfigurationValid, App.ReadinessMonitor.xaml.cs); the payment button's own opening of it runs only in
            // a usable shell, so a new till opens it here the same way (an active session is reused).
            if (!saleRuntime.HasLocalSaleAuthority)
                try { await saleRuntime.OpenCashSessionAsync(0m); }
                catch (Exception error) { TesterStartupAudit.Write("tester-cash-session", "DEGRADED", SafeDiagnostic(error)); }
            var workspace = new MainWindow(saleRuntime.StoreName, saleRuntime.TerminalCode,
                composition.Products.Select(ToDaldeRioProduct), testerMode: true, testerRuntime: saleRuntime);
            workspace.ConfigureManagedUpdates(runtime, local, catalogue.Identity);
            MainWindow = workspace;
            workspace.Show();
            splash.Close();
            splash = null;
            TesterStartupAudit.Write("tester-startup", "PASS");

            realtimeSync = new CancellationTokenSource();
            var ct = realtimeSync.Token;
            _ = runtime.RunRealtimeProductSyncAsync(local,
                card => Dispatcher.BeginInvoke(() => workspace.ReplaceTesterProducts([ToDaldeRioProduct(card)])),
                (online, detail) => { realtimeOnline = online; realtimeDetail = detail; },
                ct, saleConvergence);
            _ = MonitorReadinessAsync(workspace, catalogue.Identity, local, saleRuntime, ct);
        }
        catch (Exception error)
        {
            TesterStartupAudit.Write("tester-startup", "FAILED", SafeDiagnostic(error));
            splash?.Close();
            MessageBox.Show("A tesztelő POS nem indult el: " + SafeCode(error), "JALLAVAN POS TESTER", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    /// <summary>Writes one JSON line to the watch stream; the gate keeps concurrent writers from interleaving.</summary>
    private static void Emit(StreamWriter output, object gate, object message)
    {
        var line = JsonSerializer.Serialize(message);
        lock (gate) output.WriteLine(line);
    }

    /// <summary>
    /// Relays the watch's realtime product feed to 006 as WatchMessage lines: saved products,
    /// stock, category, removal, sale and receipt-settings changes, and every connection status.
    /// The device must still be the one the catalogue on 006's screen was loaded for.
    /// </summary>
    private static async Task WatchQaCatalogueAsync(QaWatchRequest request, TesterCentralRuntimeSession session, StreamWriter output, object gate, CancellationToken ct)
    {
        var identity = await session.VerifyQaWatchIdentityAsync(status => Emit(output, gate, new { Status = status }), ct);
        if (request.Scope != new QaScope(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId))
            throw new InvalidDataException("QA_CATALOGUE_RELOAD_REQUIRED");
        var local = await OpenQaProductStoreAsync(request.Scope, ct);
        await session.WatchQaProductChangesDurablyAsync(local, request.Cursor,
            product => { Emit(output, gate, new { Product = product, Status = "ONLINE" }); return Task.CompletedTask; },
            // The runtime reports an open event stream as LISTENING; 006 reads that state as ONLINE.
            status => Emit(output, gate, new { Status = status == "LISTENING" ? "ONLINE" : status }),
            ct,
            () => Emit(output, gate, new { Status = "ONLINE", SalesChanged = true }),
            (id, quantity, version) => Emit(output, gate, new { Status = "ONLINE", Inventory = new { Id = id, Quantity = quantity, Version = version } }),
            categories => { Emit(output, gate, new { Status = "ONLINE", Categories = categories }); return Task.CompletedTask; },
            id => { Emit(output, gate, new { Status = "ONLINE", RemovedProductId = id }); return Task.CompletedTask; },
            () => Emit(output, gate, new { Status = "ONLINE", ReceiptSettingsChanged = true }));
    }

    /// <summary>
    /// One checkout 006 relays over the watch's standard input: the sale (or the probe) runs as its
    /// own command would, and the reply line names the request and carries the error, if any.
    /// </summary>
    private static async Task RelayQaCheckoutAsync(string line, StreamWriter output, object gate)
    {
        QaCheckoutRelay? relay = null;
        try { relay = JsonSerializer.Deserialize<QaCheckoutRelay>(line, QaJson); }
        catch (JsonException) { }
        // A line that is no relay request is answered too, under the id it names if any, so the
        // checkout waiting for it fails at once.
        if (relay is null)
        {
            var at = line.IndexOf("\"id\":\"", StringComparison.Ordinal);
            Guid? id = at >= 0 && Guid.TryParse(line.AsSpan(at + 6, Math.Min(36, line.Length - at - 6)), out var named) ? named : null;
            Emit(output, gate, new { Status = "ONLINE", CheckoutRequestId = id, CheckoutError = "QA_CHECKOUT_RELAY_INVALID" });
            return;
        }
        string? error = null;
        try
        {
            if (relay.Probe) await RunQaCheckoutProbeAsync(relay.Input, relay.Output);
            else await CommitQaSaleAsync(relay.Input, relay.Output);
        }
        catch (Exception e) { error = SafeDiagnostic(e); }
        Emit(output, gate, new { Status = "ONLINE", CheckoutRequestId = relay.CheckoutRequestId, CheckoutError = error });
    }

    /// <summary>The device scope of the cached catalogue, so 006 can ask for the matching local copy.</summary>
    private static async Task ReadQaLocalCatalogueScopeAsync(string output)
    {
        var catalogue = TesterCatalogueCache.TryLoad() ?? throw new InvalidOperationException("QA_LOCAL_CATALOGUE_MISSING");
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new
        {
            catalogue.TenantId,
            catalogue.StoreId,
            catalogue.TerminalId,
            catalogue.DeviceId,
        }));
    }

    /// <summary>
    /// Downloads the device's catalogue from Central (each bootstrap page is reported on standard
    /// output as a {Processed,Total,Cached} line), keeps it as the local QA catalogue and answers
    /// with the same snapshot the local catalogue command gives.
    /// </summary>
    private static async Task ReadQaCentralCatalogueProgressAsync(string output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(10));
        var ct = timeout.Token;
        using var progress = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        using var session = TesterCentralRuntimeSession.FromActivatedDevice();
        var catalogue = await session.LoadCatalogueAsync(ct,
            page => progress.WriteLine(JsonSerializer.Serialize(new { page.Processed, page.Total, Cached = false })));
        TesterCatalogueCache.Save(catalogue, TesterCatalogueCache.TryLoad()?.OfflineAuthority);
        var gateway = session.CreateProductGateway();
        var categories = await gateway.CategoriesAsync(ct);
        var taxes = await gateway.TaxClassesAsync(ct);
        var products = await QaProductCardsForBootstrapAsync(catalogue, categories, taxes, ct);
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new
        {
            SchemaVersion = 1,
            Scope = new
            {
                catalogue.Identity.TenantId,
                catalogue.Identity.StoreId,
                catalogue.Identity.TerminalId,
                catalogue.Identity.DeviceId,
                catalogue.Identity.TerminalCode,
            },
            Products = products,
            catalogue.ResumeCursor,
            Categories = categories.Where(x => x.Status == "ACTIVE"),
            Taxes = taxes.Where(x => x.CurrentRate is not null),
        }), ct);
    }

    /// <summary>
    /// Commits one sale from 006's checkout. With the offline authority prepared for this device
    /// the offline-capable gateway takes it (locally when asked, or when Central is out of reach);
    /// otherwise a sale not asked to be local goes straight to Central. Failures are written as the
    /// reply's Error; Rejected for what Central refused for good and for a sale the offline gateway's
    /// validation and pricing refused before any write, so 006 keeps the sale otherwise.
    /// </summary>
    private static async Task CommitQaSaleAsync(string input, string output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = timeout.Token;
        var request = JsonSerializer.Deserialize<QaSaleRequest>(await File.ReadAllTextAsync(input, ct), QaJson)
            ?? throw new InvalidDataException("QA_SALE_REQUEST_REQUIRED");
        object result;
        try
        {
            using var session = TesterCentralRuntimeSession.FromActivatedDevice();
            // A scope that is not the cached one opens no offline gateway, so a local sale is refused here.
            var gateway = await OpenQaOfflineGatewayAsync(session, request.Scope, ct);
            if (gateway is null && request.Local) throw new InvalidDataException("QA_OFFLINE_NOT_PREPARED");
            var committed = gateway is null
                ? await session.CreateSaleGateway().CommitAsync(request.Submission, ct)
                : request.Local
                    ? await gateway.CommitLocalAsync(request.Submission, ct)
                    : await gateway.CommitAsync(request.Submission, ct);
            result = new
            {
                committed.ReceiptNumber,
                committed.FinalPayableTotal,
                Error = (string?)null,
                Rejected = false,
                SaleId = (Guid?)committed.SaleId,
                Local = committed.PendingSync,
                LocalOccurrence = committed.PendingSync ? DateTime.Now : (DateTime?)null,
            };
        }
        catch (Exception error) when (error is not OperationCanceledException)
        {
            TesterStartupAudit.Write("qa-commit-sale", "FAILED", SafeDiagnostic(error));
            result = new
            {
                ReceiptNumber = "",
                FinalPayableTotal = 0m,
                Error = SafeCode(error),
                // Central refused for good: a 4xx other than a conflict, an authentication, timeout,
                // protocol or rate answer (those and 5xx may pass on a later try).
                Rejected = error is TesterCentralApiException { ResponseStatusCode: var status } && (int)status is >= 400 and < 500
                    && status is not (HttpStatusCode.Conflict or HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden
                        or HttpStatusCode.RequestTimeout or HttpStatusCode.UpgradeRequired or HttpStatusCode.TooManyRequests)
                    // The same sale sent again is refused the same way (OfflineCapableSaleGateway.PrepareContractAsync).
                    || error is InvalidOperationException { Message: "OFFLINE_SALE_TOTAL_CHANGED" or "OFFLINE_PRODUCT_AUTHORITY_MISSING"
                        or "OFFLINE_GENERIC_POLICY_AUTHORITY_MISSING" or "OFFLINE_GENERIC_POLICY_AUTHORITY_STALE"
                        or "OFFLINE_GENERIC_PRICE_INVALID" or "OFFLINE_DRS_CONFIGURATION_REQUIRED" },
            };
        }
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(result), ct);
    }

    /// <summary>
    /// Sends what the offline queue holds to Central once and reports the queue afterwards, with
    /// the local stock 006 shows beside it.
    /// </summary>
    private static async Task DrainQaOfflineAsync(string input, string output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = timeout.Token;
        var request = JsonSerializer.Deserialize<QaOfflinePreparationRequest>(await File.ReadAllTextAsync(input, ct), QaJson)
            ?? throw new InvalidDataException("QA_DRAIN_REQUEST_REQUIRED");
        using var session = TesterCentralRuntimeSession.FromActivatedDevice();
        var gateway = await OpenQaOfflineGatewayAsync(session, request.Scope, ct)
            ?? throw new InvalidOperationException("QA_OFFLINE_NOT_PREPARED");
        var attempted = await gateway.FlushAsync(ct);
        var summary = await gateway.SaleLifecycleSummaryAsync(ct);
        var inventory = await gateway.LocalInventoryAsync(ct);
        // The catalogue's own queue (product changes kept on this device) and the products it
        // holds are reported beside the sales queue.
        var products = await OpenQaProductStoreAsync(request.Scope, ct);
        var catalogue = await products.OutboxDiagnosticsAsync(ct);
        var changed = new List<object>();
        foreach (var product in await products.LocalChangesAsync(ct))
            changed.Add(QaCommerceProjection(product, await products.GetWebshopEnabledAsync(product.ProductId, ct)));
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new
        {
            Attempted = attempted,
            Summary = summary,
            Inventory = inventory,
            Catalogue = new { catalogue.Pending, catalogue.Conflicts, catalogue.LastError },
            Products = changed,
        }), ct);
    }

    /// <summary>Shows the readiness pass on the cashier window: usable or not, and why.</summary>
    private static void ApplyProvisioningReadiness(MainWindow workspace, string operationalTitle, LocalOperationalIntegrity health, bool caughtUp, OfflineQueueSummary saleLifecycle, bool saleResolved, bool sequenceRecovered, bool configuration, bool components, bool agent, PosProvisioningStage stage, bool usable)
    {
        workspace.Title = stage == PosProvisioningStage.READY ? operationalTitle : $"{operationalTitle} — {stage}";
        workspace.ApplyBusinessReadiness(usable,
            $"Readiness: {stage}\nLocal: {health.Health} ({health.Reference})\nRealtime caught up: {caughtUp}\nSales resolved: {saleResolved} (pending {saleLifecycle.Pending}, conflicts {saleLifecycle.Conflicts}, remediation {saleLifecycle.RemediationBlocked})\nSequence recovered: {sequenceRecovered}\nConfiguration: {configuration}\nComponents: {components}\nUpdate agent: {agent}");
    }

    private static void ApplyConnectionSnapshot(MainWindow workspace, TesterConnectionSnapshot snapshot) => workspace.SetTesterConnectionState(snapshot);

    /// <summary>A failed readiness pass shows its safe code; the monitor keeps polling.</summary>
    private static void ShowReadinessFault(MainWindow workspace, string operationalTitle, string safeCode)
    {
        workspace.Title = $"{operationalTitle} — READINESS FAULT {safeCode}";
        workspace.SetTesterConnectionState(false, "READINESS_FAULT " + safeCode);
    }
}
