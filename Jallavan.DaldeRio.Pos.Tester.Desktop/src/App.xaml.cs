/*
 * A partial App class whose static helpers each run one file-driven job against the tester
 * channel. Each reads a JSON command from an input path, works through a
 * TesterCentralRuntimeSession, and writes a JSON result to an output path. RunInvoiceTests opens
 * the device's active-invoice cache and dispatches one action against it. MigrateLiveAsync moves a
 * tester-bound terminal onto a new live device activation, using RequireEmptyQueue to refuse while
 * QA queues still hold work. RunQaCheckoutProbeAsync times how long the offline gateway takes to
 * open. The instance fields hold single-instance, activation-signal and realtime-sync state for
 * the running app.
 */
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.CompilerServices;
using System.Text.Json;
using System.Windows;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.ComponentModel;
using System.Net;
using System.Security.Cryptography;
using System.Security.Principal;
using System.Threading;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : Application
{
    private Mutex? singleInstance;
    private EventWaitHandle? activationSignal;
    private CancellationTokenSource? activationListener;
    private CancellationTokenSource? realtimeSync;
    private TesterCentralRuntimeSession? runtime;
    /// <summary>
    /// Volatile, so a write on one thread is seen by reads on other threads without a lock.
    /// </summary>
    private volatile bool realtimeOnline;

    /// <summary>
    /// Catches every exception and writes a failure result to the output path instead, so a caller
    /// always finds a result file unless that final write fails.
    /// </summary>
    private static async Task RunInvoiceTests(string input, string output)
    {
        try
        {
            var text = await File.ReadAllTextAsync(input);
            var command = JsonSerializer.Deserialize<InvoiceCommand>(text, QaJson);
            using var session = TesterCentralRuntimeSession.FromActivatedDevice();
            // One 60-second budget covers both opening the cache and the chosen action.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
            // Refresh is requested only for SYNC and SYNC_PRINT_READY; every other action works
            // from the cache as opened.
            var cache = await session.OpenActiveInvoicesAsync(
                command.TenantId, command.DeviceId,
                refresh: command.Action is "SYNC" or "SYNC_PRINT_READY",
                timeout.Token);
            switch (command.Action)
            {
                // If Query is absent and the raw JSON has no "request" property, GetProperty
                // throws KeyNotFoundException. A null "request" ends in ArgumentException. Both
                // are caught and written as failure results.
                case "OVERVIEW":
                    // 006 sends the overview query as the request.
                    var overview = await session.InvoicePaymentOverviewAsync(command.Query
                        ?? JsonDocument.Parse(text).RootElement.GetProperty("request").Deserialize<InvoiceOverviewQuery>(QaJson)
                        ?? throw new ArgumentException(), timeout.Token);
                    // Returns early, so the overview travels only in this result and the shared
                    // write at the end of the method is skipped.
                    var overviewResult = cache.Result() with { Overview = overview };
                    await File.WriteAllTextAsync(output, JsonSerializer.Serialize(overviewResult));
                    return;
                case "CONFIRM_PAYMENT":
                    await session.ConfirmTrialInvoicePaymentAsync(cache, command.Settlement
                        ?? throw new ArgumentException(), timeout.Token);
                    break;
                case "QUEUE_TRIAL_CART":
                {
                    var scope = command.Scope ?? throw new ArgumentException(
                        "INVOICE_TEST_SCOPE_REQUIRED");
                    // The scope must name the same tenant and device as the command itself.
                    if (scope.TenantId != command.TenantId || scope.DeviceId != command.DeviceId)
                        throw new ArgumentException("INVOICE_TEST_SCOPE_INVALID");
                    var trialRequest = command.Request ?? throw new ArgumentException();
                    var submission = command.Submission ?? throw new ArgumentException();
                    // The submission and the trial request must agree on operation id and payment
                    // method before either is used.
                    if (submission.OperationId != trialRequest.OperationId ||
                        submission.PaymentMethod != trialRequest.Payment)
                        throw new ArgumentException("INVOICE_TEST_TRIAL_SOURCE_INVALID");
                    // Two submissions count as the same basket only when they serialize to
                    // identical bytes. The SHA-256 hex string is stored with the queued request so
                    // later replays can be compared against it.
                    var basketFingerprint = Convert.ToHexString(SHA256.HashData(
                        JsonSerializer.SerializeToUtf8Bytes(submission)));
                    // SingleOrDefault throws if the cache already holds more than one request with
                    // this operation id.
                    var replay = cache.Requests.SingleOrDefault(x =>
                        x.Request.OperationId == trialRequest.OperationId);
                    // A repeated operation id is accepted only as an exact replay: scenario,
                    // customer, payment, delivery, buyer flag, due date and basket fingerprint
                    // must all match. In that case nothing is queued again and only the buyer save
                    // is repeated.
                    if (replay is not null)
                    {
                        if (replay.Request.Scenario != "TRIAL_CART" ||
                            replay.Customer != command.Customer ||
                            replay.Request.Payment != trialRequest.Payment ||
                            replay.Request.Delivery != trialRequest.Delivery ||
                            replay.Request.SaveBuyer != trialRequest.SaveBuyer ||
                            replay.Request.DueOn != trialRequest.DueOn ||
                            replay.TrialBasketFingerprint != basketFingerprint)
                            throw new InvalidOperationException("INVOICE_TEST_OPERATION_REUSED");
                        if (replay.Request.SaveBuyer)
                            session.OpenCustomers(command.TenantId, command.DeviceId)
                                .SaveInvoiceBuyer(replay.Customer);
                        break;
                    }
                    // Trial carts need the offline catalogue snapshot. A missing snapshot or
                    // missing OfflineAuthority fails here with the catalogue-required code.
                    var snapshot = TesterCatalogueCache.TryLoad();
                    var authority = snapshot?.OfflineAuthority
                        ?? throw new InvalidOperationException("INVOICE_TEST_OFFLINE_CATALOGUE_REQUIRED");
                    // The command scope must equal the snapshot's tenant, store, terminal and
                    // device, so a catalogue cached for another terminal is never used.
                    if (snapshot is null || scope != new QaScope(
                        snapshot.TenantId, snapshot.StoreId, snapshot.TerminalId, snapshot.DeviceId))
                        throw new InvalidOperationException("INVOICE_TEST_OFFLINE_CATALOGUE_REQUIRED");
                    var products = await OpenQaProductStoreAsync(scope, timeout.Token);
                    // The trial invoice is prepared read-only from the offline authority and
                    // product store.
                    var prepared = await OfflineCapableSaleGateway
                        .PrepareTrialInvoiceReadOnlyAsync(
                            submission, authority, products, timeout.Token);
                    // The queued request carries the prepared source with its DueOn replaced by
                    // the request's own due date. The customer is checked for null only here,
                    // after preparation has run.
                    cache.Queue(trialRequest with
                    {
                        TrialSource = prepared with { DueOn = trialRequest.DueOn }
                    }, command.Customer ?? throw new ArgumentException(), basketFingerprint);
                    // The buyer is saved only after the request has been queued.
                    if (trialRequest.SaveBuyer)
                        session.OpenCustomers(command.TenantId, command.DeviceId)
                            .SaveInvoiceBuyer(command.Customer);
                    break;
                }
                case "QUEUE":
                    cache.Queue(command.Request ?? throw new ArgumentException(),
                        command.Customer ?? throw new ArgumentException());
                    break;
                case "PREPARE_PAYMENT":
                    cache.PreparePayment(command.Request ?? throw new ArgumentException(),
                        command.Customer ?? throw new ArgumentException());
                    break;
                case "ATTACH_COMMITTED":
                {
                    var committed = command.Request ?? throw new ArgumentException();
                    // Single throws when no cached request, or more than one, has this operation
                    // id. Only SourceSaleId is taken from the command; every other field comes
                    // from the stored request.
                    var prepared = cache.Requests.Single(x =>
                        x.Request.OperationId == committed.OperationId);
                    cache.AttachPayment(prepared.Request with { SourceSaleId = committed.SourceSaleId });
                    break;
                }
                case "ATTACH_PAYMENT":
                    cache.AttachPayment(command.Request ?? throw new ArgumentException());
                    break;
                case "CLAIM_PRINT":
                    // Returns early with the claim outcome in PrintClaimed.
                    var claimed = cache.ClaimPrint(command.OperationId);
                    var claimResult = cache.Result() with { PrintClaimed = claimed };
                    await File.WriteAllTextAsync(output, JsonSerializer.Serialize(claimResult));
                    return;
                case "SYNC":
                    await session.SyncInvoiceTestsAsync(cache, timeout.Token);
                    break;
                case "SYNC_PRINT_READY":
                    await session.SyncInvoiceTestsAsync(cache, timeout.Token);
                    // This action writes ResultWithPreparedPrint instead of the plain Result.
                    var preparedResult = cache.ResultWithPreparedPrint();
                    await File.WriteAllTextAsync(output, JsonSerializer.Serialize(preparedResult));
                    return;
                case "CANCEL":
                    // Cancel and reconcile share one transition call and differ only in the action
                    // name passed.
                    await session.InvoiceTestTransitionAsync(cache, command.OperationId, "cancel",
                        timeout.Token);
                    break;
                case "RECONCILE":
                    await session.InvoiceTestTransitionAsync(cache, command.OperationId, "reconcile",
                        timeout.Token);
                    break;
                case "PDF":
                    // The PDF bytes and the local file path are added to the cache result.
                    var pdf = await session.InvoiceTestPdfAsync(cache, command.OperationId, command.Cancellation,
                        timeout.Token);
                    var pdfResult = cache.Result() with
                    {
                        Pdf = pdf.Pdf,
                        PdfPath = pdf.LocalPath
                    };
                    await File.WriteAllTextAsync(output, JsonSerializer.Serialize(pdfResult));
                    return;
                // Case order in a C# switch does not affect matching, so LIST still reaches its
                // own case. It changes nothing and only falls through to the shared result write.
                default:
                    throw new ArgumentException("INVOICE_TEST_ACTION_INVALID");
                case "LIST":
                    break;
            }
            // The shared path for the actions that break rather than return writes the cache state
            // after the change.
            var result = cache.Result();
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(result));
        }
        catch (Exception error)
        {
            // A failure result has disabled config flags and empty document and request lists. Its
            // code is the API error code for TesterCentralApiException and the exception message
            // otherwise.
            var result = new InvoiceTestLocalResult(
                new InvoiceTestConfig(false, "TEST_ONLY", false),
                Array.Empty<InvoiceTestDocument>(),
                Array.Empty<InvoiceTestLocalRequest>(),
                error is TesterCentralApiException api ? api.Code : error.Message);
            await File.WriteAllTextAsync(output, JsonSerializer.Serialize(result));
        }
    }

    /// <summary>
    /// Only a live build may migrate, and an already usable live binding reports ready at once.
    /// Without a tester binding file, the first-run dialog activates the device directly. Otherwise
    /// the tester binding is checked and its queues drained before tester central prepares the
    /// transition. A new live device is then activated and the settings files are copied over.
    /// </summary>
    private static async Task MigrateLiveAsync(string output)
    {
        object result;
        try
        {
            var live = PosReleaseIdentity.Current;
            if (live.IsTester) throw new InvalidOperationException("LIVE_BUILD_REQUIRED");
            if (DeviceFirstRunState.HasUsableBinding())
            {
                await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { Ready = true }));
                return;
            }
            // The tester identity drives the tester central URI and credential store for the
            // source session.
            var qa = PosReleaseIdentity.Parse("Tester");
            var qaRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "JALLAVAN", "POS", "TESTER");
            var qaBindingPath = Path.Combine(qaRoot, "device-binding.json");
            if (!File.Exists(qaBindingPath))
            {
                if (new DeviceFirstRunWindow().ShowDialog() != true)
                    throw new InvalidOperationException("LIVE_ACTIVATION_REQUIRED");
                await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new { Ready = true }));
                return;
            }
            var source = JsonSerializer.Deserialize<LocalDeviceActivationBinding>(
                    await File.ReadAllTextAsync(qaBindingPath))
                ?? throw new InvalidOperationException("QA_BINDING_REQUIRED");
            // The stored binding must be a TESTER channel binding issued by the tester central
            // host.
            if (source.Channel != "TESTER" ||
                source.CentralAuthority != PosChannelGuards.TesterCentralHost)
                throw new InvalidOperationException("QA_BINDING_SCOPE_INVALID");
            var qaLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            // A leftover pending.json for the tester device blocks migration until that sale is
            // recovered.
            if (File.Exists(Path.Combine(qaLocal, "JALLAVAN", "POS-QA-Central", "sales",
                    $"{source.DeviceId:N}", "pending.json")))
                throw new InvalidOperationException("QA_PENDING_SALE_MUST_BE_RECOVERED");
            var posQaRoot = Path.Combine(qaLocal, "JALLAVAN", "POS", "TESTER");
            // Both queues must be fully drained: sales not yet ACCEPTED or ABANDONED and product
            // changes not yet SYNCED or SUPERSEDED would be lost once the terminal moves to a new
            // live device.
            await RequireEmptyQueue(Path.Combine(posQaRoot,
                    $"qa-connected-offline-{source.DeviceId:N}.db"), "outbox", "state NOT IN ('ACCEPTED','ABANDONED')");
            await RequireEmptyQueue(Path.Combine(posQaRoot,
                    $"qa-products-{source.DeviceId:N}.db"), "product_outbox", "state NOT IN ('SYNCED','SUPERSEDED')");
            using var http = new HttpClient
            {
                BaseAddress = PosOperationalPaths.CentralUri(qa),
                Timeout = TimeSpan.FromSeconds(90)
            };
            using var sourceSession = new TesterCentralRuntimeSession(http, source,
                new WindowsDeviceCredentialStore(qa), qa);
            using var request = new HttpRequestMessage(HttpMethod.Post,
                "api/v1/pos/live-transition/prepare");
            // The bearer token is obtained through the tester device session, and sync protocol
            // version 1 is declared.
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer",
                await sourceSession.GetAccessTokenAsync());
            request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
            using var response = await http.SendAsync(request);
            if (!response.IsSuccessStatusCode)
                throw new InvalidOperationException("LIVE_TRANSITION_HTTP_" + (int)response.StatusCode);
            var transition = await response.Content.ReadFromJsonAsync<LiveTransition>()
                ?? throw new InvalidOperationException("LIVE_TRANSITION_INVALID");
            // The prepared transition must match the tester binding's tenant, store and terminal
            // and point at the live central host.
            if (transition.TenantId != source.TenantId || transition.StoreId != source.StoreId ||
                transition.TerminalId != source.TerminalId ||
                transition.Authority != PosChannelGuards.LiveCentralHost)
                throw new InvalidOperationException("LIVE_TRANSITION_SCOPE_MISMATCH");
            var installationId = DeviceFirstRunState.GetOrCreateInstallationId();
            // The key derives from the persistent installation id, so a repeated attempt on the
            // same machine sends the same idempotency key.
            var idempotencyKey = "live-pos-" + installationId;
            var challenge = await new DeviceActivationCoordinator(
                    new WindowsDeviceKeyStore(live), new WindowsDeviceCredentialStore(live),
                    new WindowsOfflineDataKeyStore(), live)
                .ActivateAsync(PosOperationalPaths.CentralUri(live), transition.Authority,
                    transition.ActivationCode, idempotencyKey, installationId,
                    transition.TerminalCode, DeviceFirstRunState.BindingPath,
                    Jallavan.Domain.DeviceActivationPurpose.NEW_DEVICE);
            // Reusing the tester device id for the live device is rejected.
            if (challenge.DeviceId == source.DeviceId)
                throw new InvalidOperationException("LIVE_DEVICE_MUST_BE_DISTINCT");
            var posLocal = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            var sourceState = Path.Combine(posLocal, "JALLAVAN", "POS-QA-Central", "sales",
                source.DeviceId.ToString("N"), "state");
            var targetState = Path.Combine(posLocal, "JALLAVAN", "POS-Live", "sales",
                challenge.DeviceId.ToString("N"), "state");
            Directory.CreateDirectory(targetState);
            // Each of the four settings files is copied only when it exists in the tester state
            // and is absent in the live state, so settings already on the live device are kept.
            foreach (var fileName in new[]
            {
                "terminal-devices.json", "ui-appearance.json",
                "checkout-layout.json", "receipt-settings.json"
            })
            {
                var from = Path.Combine(sourceState, fileName);
                var to = Path.Combine(targetState, fileName);
                if (File.Exists(from) && !File.Exists(to)) File.Copy(from, to, overwrite: false);
            }
            result = new { Ready = true, terminalCode = transition.TerminalCode };
        }
        catch (Exception error)
        {
            TesterStartupAudit.Write("live-transition", "FAILED", SafeDiagnostic(error));
            // The message passes through only when it is 1 to 100 ASCII letters, digits, '-' or
            // '_'. For example, "QA_SYNC_QUEUE_NOT_EMPTY" is kept, while a message containing
            // spaces becomes LIVE_TRANSITION_FAILED.
            result = new
            {
                Ready = false,
                Error = error.Message.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_') &&
                    error.Message.Length is > 0 and <= 100
                    ? error.Message : "LIVE_TRANSITION_FAILED"
            };
        }
        // Success and failure both end in this single write of whichever result was built.
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(result));
    }

    /// <summary>
    /// Throws QA_SYNC_QUEUE_NOT_EMPTY when the table has any row matching the predicate. A missing
    /// database file counts as an empty queue.
    /// </summary>
    private static async Task RequireEmptyQueue(string path, string table, string predicate)
    {
        if (!File.Exists(path)) return;
        // The database is opened read-only, so the check cannot change the queue it inspects.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
        {
            DataSource = path,
            Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly
        };
        await using var connection = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
        await connection.OpenAsync();
        await using var command = connection.CreateCommand();
        command.CommandText = "SELECT count(*) FROM " + table + " WHERE " + predicate;
        // ExecuteScalarAsync returns the count as a boxed object, and Convert.ToInt64 turns it
        // into a number for the zero check.
        if (Convert.ToInt64(await command.ExecuteScalarAsync()) != 0)
            throw new InvalidOperationException("QA_SYNC_QUEUE_NOT_EMPTY");
    }

    /// <summary>
    /// The stopwatch starts before the input is read, so the elapsed time covers the file read, the
    /// session opening and the gateway opening. There is no catch here, so a failure propagates and
    /// no output is written.
    /// </summary>
    private static async Task RunQaCheckoutProbeAsync(string input, string output)
    {
        var clock = Stopwatch.StartNew();
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
        var request = JsonSerializer.Deserialize<QaOfflinePreparationRequest>(
            await File.ReadAllTextAsync(input, timeout.Token));
        using var session = TesterCentralRuntimeSession.FromActivatedDevice();
        var gateway = await OpenQaOfflineGatewayAsync(session, request.Scope, timeout.Token);
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new
        {
            ready = gateway is not null,
            elapsedMilliseconds = clock.Elapsed.TotalMilliseconds
        }), timeout.Token);
    }
}
