/*
 * WPF entry point that picks the POS start-up path from the command-line arguments. With the
 * three-part central QA form, it shows a splash window, checks live activation, loads the
 * catalogue while reporting progress, then opens the sales window and closes the splash once that
 * window first renders. The method also maps other argument shapes to QA commands and to a mock
 * checkout; each of these ends in Shutdown with an exit code, and the checkout path tracks its
 * progress in `stage` for failure reports. Smoke events record each step, QaSession holds the
 * tester services, and OnExit disposes QaSession and closes the Smoke log with the exit code.
 */
using System.IO;
using System.Text.Json;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;
using Jallavan.M2;
using Jallavan.M2Correction;
using Jallavan.QaCheckout;

namespace DorleNix;

public partial class App : Application
{
    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e); PosTheme.RegisterResources();
        // Only the exact three-element list starting with "--central-qa-connected" gets past this
        // check. An empty list shows the launch hint before exiting, and every other list exits
        // with code 75 and no message.
        if (e.Args is not ["--central-qa-connected", _, _])
        {
            if (e.Args.Length == 0) MessageBox.Show("Mở JALLAVAN POS bằng icon ứng dụng đã cài đặt.", "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.None);
            Shutdown(75); return;
        }
        // Registered once for all Window instances, so PosDialogChrome.OnWindowLoaded runs for
        // every window that loads afterwards, the splash and dialogs included.
        EventManager.RegisterClassHandler(typeof(Window), FrameworkElement.LoadedEvent, new RoutedEventHandler(PosDialogChrome.OnWindowLoaded));
        if (e.Args is ["--postgres-rollback-cache-qa", var candidateUrl, var tenant, var digest]) { Shutdown(await PostgresCatalogueQa.RunCompensation(candidateUrl, tenant, digest)); return; }
        if (e.Args is ["--postgres-catalogue-qa", var url, var token]) { Shutdown(await PostgresCatalogueQa.Run(url, token)); return; }
        if (e.Args is ["--central-catalogue-pilot", var centralUrl]) { Shutdown(await PilotCatalogueRead.RunAsync(centralUrl)); return; }
        if (e.Args is ["--tester-transaction-contract-test"]) { Shutdown(await TesterTransactionContractTest.Run()); return; }
        if (e.Args is ["--tester-receipt-contract-test"]) { Shutdown(await TesterReceiptContractTest.Run()); return; }
        // Writes the detected printer name to the given path, or the literal
        // "NO_UNIQUE_RECEIPT_PRINTER" when DetectQaPrinter returns null, then exits with 0.
        if (e.Args is ["--detect-qa-printer", var printerResultPath]) { File.WriteAllText(printerResultPath, ReceiptPrinter.DetectQaPrinter() ?? "NO_UNIQUE_RECEIPT_PRINTER"); Shutdown(0); return; }
        if (e.Args is ["--central-qa-connected", var centralCatalogueBaseUrl, var centralQaActivationToken]) {
            var splash = new CentralQaStartupWindow(CentralQaUpdate.InstalledVersion);
            splash.Show();
            try
            {
                // Yielding at Background priority lets the splash paint before activation and
                // catalogue loading start.
                await Dispatcher.Yield(DispatcherPriority.Background);
                Smoke.Start(); Smoke.Event("CENTRAL_QA_SPLASH_SHOWN", null);
                splash.Report(5, "Đang kết nối và kiểm tra kích hoạt…");
                var catalogue = new CentralQaCatalogue(centralCatalogueBaseUrl, centralQaActivationToken);
                splash.Report(6, "Đang kiểm tra kích hoạt Live…");
                await catalogue.EnsureLiveActivationAsync();
                var snapshot = await catalogue.LoadAsync(p =>
                {
                    if (p.Cached) splash.Report(88, $"Đang mở danh mục đã lưu · {p.Total:N0} mặt hàng");
                    else if (p.Total > 0)
                    {
                        // Multiplying by 100L keeps the product in long arithmetic before the
                        // division. The clamp holds the value at 0–100 even if Processed is
                        // outside 0..Total.
                        var percent = Math.Clamp(p.Processed * 100L / p.Total, 0L, 100L);
                        // Maps download progress onto 10–85 of the splash bar. For example, 300 of
                        // 1,200 items gives percent 25, then 25*75/100 = 18, so the bar reports
                        // 28.
                        splash.Report(10 + (int)(percent * 75 / 100), $"Đang tải danh mục từ Central · {p.Processed:N0}/{p.Total:N0}");
                    }
                    else splash.Report(88, "Đang chuẩn bị dữ liệu danh mục…");
                });
                splash.Report(95, "Đang mở màn hình bán hàng…");
                Smoke.Event("CENTRAL_QA_SPLASH_CATALOGUE_READY", null);
                await Dispatcher.Yield(DispatcherPriority.Background);
                PosAccount.ConfigureLiveIdentity();
                var salesWindow = new MainWindow(null, catalogue, snapshot);
                MainWindow = salesWindow;
                MainWindow.Title = $"JALLAVAN POS · {snapshot.Scope.TerminalCode} · {CentralQaUpdate.InstalledVersion}";
                // Unsubscribes itself so the splash completes only on the sales window's first
                // ContentRendered. It is attached before Show so that event cannot be missed.
                void FinishStartup(object? sender, EventArgs args)
                {
                    salesWindow.ContentRendered -= FinishStartup;
                    splash.Report(100, "Sẵn sàng");
                    splash.Finish();
                }
                salesWindow.ContentRendered += FinishStartup;
                salesWindow.Show();
                Smoke.Event("CENTRAL_QA_CATALOGUE_LOADED", new { snapshot.Scope.TerminalCode, snapshot.Products.Length, catalogue.StartedFromCache });
            }
            catch (Exception ex)
            {
                // The splash may already be closed if the failure happened after FinishStartup
                // ran, so Finish is called only while it is still visible.
                if (splash.IsVisible) splash.Finish();
                Smoke.Event("CENTRAL_QA_STARTUP_FAILED", ex.GetType().Name);
                MessageBox.Show($"Không mở được JALLAVAN POS. {ex.Message}", "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.None);
                // Exit code 74 marks a failed start-up on this path.
                Shutdown(74);
            }
            return;
        }

        var transactionRoute = e.Args is ["--central-transaction-checkout", var _];
        // The `{ }` pattern requires a non-null third argument, which must begin with "--resume=".
        // The other route flags below apply the same prefix check at their own positions and
        // lengths.
        var receiptRecoveryRoute = e.Args is ["--central-transaction-retry", var _, { } retryResume] && retryResume.StartsWith("--resume=", StringComparison.Ordinal);
        var deliveryRepairRoute = e.Args is ["--central-transaction-reconcile", var _, { } reconcileResume, var _] && reconcileResume.StartsWith("--resume=", StringComparison.Ordinal);
        var receiptOperationRoute = e.Args is ["--central-transaction-receipts", var _, { } receiptsResume] && receiptsResume.StartsWith("--resume=", StringComparison.Ordinal);
        var physicalReprintRoute = e.Args is ["--central-transaction-reprint", var _, { } reprintResume, var _, var _, "--printer-checked"] && reprintResume.StartsWith("--resume=", StringComparison.Ordinal);
        // Every transaction route also counts as a central catalogue route, so it shares the
        // tester scope, session and catalogue loading below.
        var centralCatalogueRoute = transactionRoute || receiptRecoveryRoute || deliveryRepairRoute || receiptOperationRoute || physicalReprintRoute || e.Args is ["--central-catalogue-checkout", var _];
        var jalnoVexPhysicalPrintRoute = e.Args is ["--jalnovex-catalogue-qa", var _, "--print-qa"];
        // The JalnoVex route accepts three shapes: a single path, the path plus "--print-qa", or
        // the path plus "--verify".
        var jalnoVexVerifiedRoute = jalnoVexPhysicalPrintRoute || e.Args is ["--jalnovex-catalogue-qa", var _]
            || e.Args is ["--jalnovex-catalogue-qa", var _, "--verify"];
        if (!centralCatalogueRoute && !jalnoVexVerifiedRoute)
        {
            // Unmatched argument lists may contain only "--self-test" or "--resume=…" entries,
            // which fall through to the seeded offline catalogue. Any other argument exits with
            // 73.
            if (e.Args.Any(a => a != "--self-test" && !a.StartsWith("--resume=", StringComparison.Ordinal)))
            { Shutdown(73); return; }
        }
        // Updated before each phase so the catch block can report where start-up stopped.
        var stage = "QA_ROOT";
        try
        {
            Smoke.Start();
            // A UI exception is logged and marked handled, then the app exits with 74 instead of
            // crashing.
            DispatcherUnhandledException += (_, args) =>
            {
                Smoke.Event("UI_EXCEPTION", args.Exception.ToString());
                args.Handled = true;
                Shutdown(74);
            };
            CheckoutCatalogue catalogue;
            if (centralCatalogueRoute)
            {
                stage = "TESTER_SCOPE";
                // Every route except plain "--central-catalogue-checkout" reads a full cash
                // context from the second argument. Plain checkout reads only the scope file
                // through ReadScope.
                TesterCashContext? cashContext = transactionRoute || receiptRecoveryRoute || deliveryRepairRoute || receiptOperationRoute || physicalReprintRoute
                    ? await TesterCashContext.Read(e.Args[1]) : null;
                var cashScope = cashContext?.Scope ?? await ReadScope(e.Args[1]);
                stage = "TESTER_SESSION";
                var cashTokens = CandidateCatalogueConnection.ReadTesterSession(cashScope);
                if (receiptRecoveryRoute || deliveryRepairRoute || receiptOperationRoute || physicalReprintRoute)
                {
                    stage = "TESTER_RETRY";
                    // FileShare.None holds this lock file exclusively until the using scope ends,
                    // so a second process that tries to open it while the lock is held fails.
                    using var gate = new FileStream(Path.Combine(CandidatePaths.Root, "terminal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
                    // Initialises the SQLite native provider before the queue or delivery code
                    // opens a database.
                    SQLitePCL.Batteries_V2.Init();
                    if (receiptOperationRoute || physicalReprintRoute)
                    {
                        stage = "TESTER_RECEIPT";
                        var queue = TesterReceiptQueue.Create(cashContext!);
                        var receiptOutcome = physicalReprintRoute
                            ? await queue.Reprint(Guid.Parse(e.Args[3]), e.Args[4])
                            : await queue.PrintNext();
                        Smoke.Event("TESTER_RECEIPT_RESULT", new { receiptOutcome });
                        // Both "SUBMITTED" and "EMPTY" count as success with exit code 0. Any
                        // other outcome exits with 75.
                        Shutdown(receiptOutcome is "SUBMITTED" or "EMPTY" ? 0 : 75); return;
                    }
                    using var delivery = TesterSaleDelivery.Create(cashContext!, cashTokens);
                    if (deliveryRepairRoute)
                    {
                        stage = "TESTER_RECONCILE";
                        // Reconcile receives the fourth argument parsed as a Guid. A malformed
                        // value throws FormatException, which the outer catch reports under
                        // TESTER_RECONCILE.
                        await delivery.Reconcile(Guid.Parse(e.Args[3]));
                        Shutdown(0); return;
                    }
                    var retryOutcome = await delivery.DeliverNext();
                    Smoke.Event("TESTER_RETRY_RESULT", new { retryOutcome });
                    Shutdown(retryOutcome is "ACKED" or "EMPTY" ? 0 : 75); return;
                }
                using var cashTransport = new HttpCatalogueTransport(cashScope, cashTokens);
                // Bootstrap is cancelled if it runs longer than two minutes.
                using var bootstrapTimeout = new CancellationTokenSource(TimeSpan.FromMinutes(2));
                stage = "TESTER_BOOTSTRAP";
                await CandidateCatalogueConnection.Bootstrap(cashScope, cashTokens, cashTransport, bootstrapTimeout.Token);
                stage = "TESTER_CACHE";
                catalogue = CheckoutCatalogue.Load(cashScope, DateTimeOffset.UtcNow, false);
                if (cashContext is not null)
                {
                    // These services stay in QaSession for the main window to use, and OnExit
                    // calls QaSession.Dispose.
                    QaSession.TesterCheckout = new TesterCashCheckout(cashContext, catalogue);
                    QaSession.TesterDelivery = TesterSaleDelivery.Create(cashContext, cashTokens);
                    QaSession.TesterReceipts = TesterReceiptQueue.Create(cashContext);
                }
            }
            else
            {
                stage = "OFFLINE_CATALOGUE";
                catalogue = jalnoVexVerifiedRoute
                    ? JalnoVexCatalogueQa.Load(e.Args[1])
                    : await SmokeSeed.Initialize();
            }
            stage = "WPF_CHECKOUT";
            PosAccount.ConfigureSmokeIdentity();
            QaSession.JalnoVexPhysicalPrinting = jalnoVexPhysicalPrintRoute;
            MainWindow = new MainWindow(catalogue, null, null);
            MainWindow.Title = transactionRoute
                ? "JALLAVAN POS-01 — AUTHENTICATED TESTER CASH QA ONLY"
                : centralCatalogueRoute
                ? "JALLAVAN POS-01 QA — TESTER CATALOGUE READ — MOCK CHECKOUT ONLY"
                : jalnoVexVerifiedRoute ? "JALLAVAN POS-01 QA — JALNOVEX CATALOGUE — MOCK CHECKOUT ONLY"
                : "JALLAVAN POS V1 OPERATIONAL QA - SYNTHETIC ONLY - NO REAL PAYMENTS";
            // The two-argument JalnoVex form has length 2 and the print form matches explicitly,
            // so both load QA packages. The "--verify" form skips this step.
            if ((jalnoVexVerifiedRoute && e.Args.Length != 3) || jalnoVexPhysicalPrintRoute)
                ((MainWindow)MainWindow).LoadQaPackages(catalogue.Header.Digest);
            MainWindow.Show(); Smoke.Event("WINDOW_SHOWN", new { catalogue.Header.SnapshotId, catalogue.Header.Digest, catalogue.Items.Count, centralCatalogueRoute, postgresReadOnly = !transactionRoute });
            // The verify form runs the cache round trip and the window checks in sequence, then
            // exits with 0. Any failure goes to the catch block and exits with 74.
            if (jalnoVexVerifiedRoute && e.Args is ["--jalnovex-catalogue-qa", var _, "--verify"])
            {
                await VerifyCentralCatalogueCacheAsync();
                ((MainWindow)MainWindow).VerifyJalnoVexCatalogue(catalogue.Header.Digest);
                await ((MainWindow)MainWindow).VerifyRetainedEditorAsync();
                await ((MainWindow)MainWindow).VerifyThemeSearchAndOutsideAsync();
                Shutdown(0);
            }
        }
        catch (Exception ex) { Smoke.Event("STARTUP_BLOCKED", new { stage, error = centralCatalogueRoute ? ex.GetType().Name : ex.ToString() }); Shutdown(74); }
    }
    /// <summary>
    /// Reads a tester scope file of at most 4096 bytes. It rejects duplicate keys and unknown
    /// properties, throws TESTER_SCOPE_REQUIRED when the JSON deserialises to null, and passes the
    /// result to CatalogueDigest.Scope before returning it.
    /// </summary>
    private static async Task<ReaderScope> ReadScope(string path)
    {
        using var stream = File.OpenRead(path);
        // The size is checked before parsing, so an oversized file is rejected without being read
        // into a JsonDocument.
        if (stream.Length > 4096) throw new InvalidDataException("TESTER_SCOPE_FILE_TOO_LARGE");
        using var document = await JsonDocument.ParseAsync(stream);
        Jallavan.M4.StrictJson.NoDuplicates(document.RootElement);
        var value = JsonSerializer.Deserialize<ReaderScope>(document.RootElement,
            new JsonSerializerOptions { UnmappedMemberHandling = System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow })
            ?? throw new InvalidDataException("TESTER_SCOPE_REQUIRED");
        CatalogueDigest.Scope(value);
        return value;
    }
    /// <summary>
    /// Writes a one-product snapshot with fresh random IDs to a test cache folder and reads it back
    /// under the same local scope. The scope, the single product and the resume cursor must all
    /// match.
    /// </summary>
    private static async Task VerifyCentralCatalogueCacheAsync()
    {
        var root = Path.Combine(CandidatePaths.Root, "catalogue-cache-test");
        var local = new CentralQaCatalogue.LocalScope(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid());
        var scope = new CentralQaCatalogue.Scope(local.TenantId, local.StoreId, local.TerminalId, local.DeviceId, "QA-CACHE");
        var card = new CentralQaCatalogue.Card(Guid.NewGuid(), "QA cache", 250m, "", "001234", true, null, 50m, 1m, 250m, "ml", 1, Guid.NewGuid(), null, null, 1m, null);
        var expected = new CentralQaCatalogue.Snapshot(1, scope, [card], "QA-CURSOR", [], []);
        await CentralQaCatalogue.WriteCachedCatalogueAsync(root, expected);
        var actual = await CentralQaCatalogue.ReadCachedCatalogueAsync(root, local);
        QaStore.Require(actual.Scope == scope && actual.Products.Single() == card && actual.ResumeCursor == expected.ResumeCursor, "CENTRAL_QA_CACHE_ROUND_TRIP");
        var rejected = false;
        // Reading with a different TerminalId must throw InvalidDataException. If the read
        // succeeds instead, `rejected` stays false and the Require below fails.
        try { await CentralQaCatalogue.ReadCachedCatalogueAsync(root, local with { TerminalId = Guid.NewGuid() }); }
        catch (InvalidDataException) { rejected = true; }
        QaStore.Require(rejected, "CENTRAL_QA_CACHE_SCOPE_REQUIRED");
        Smoke.Event("CENTRAL_QA_CACHE_VERIFIED");
    }
    /// <summary>
    /// Disposes the session before Smoke.Finish, so events logged during disposal still land in the
    /// log. The application exit code is passed to Finish.
    /// </summary>
    protected override void OnExit(ExitEventArgs e) { QaSession.Dispose(); Smoke.Finish(e.ApplicationExitCode); base.OnExit(e); }
}
