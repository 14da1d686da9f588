/*
 * Runs a companion .NET assembly as a child process for every catalogue, product, customer,
 * invoice and webshop operation, passing requests and results as JSON temp files under
 * CandidatePaths.Root and reading JSON lines from the child's output. Startup loads a catalogue
 * snapshot, preferring the device's local copy and downloading with progress only when that copy
 * raises IOException. The snapshot's resume cursor is kept and sent with every later mutation.
 * WatchAsync keeps one long-lived child that streams updates and also acts as a checkout bridge:
 * while it runs, sale commits are relayed over its input and matched to replies by request id.
 * Invoice commands are mostly serialized by a semaphore, and validated PDF results are cached
 * while the invoice mode stays the same.
 */
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.M2;

internal sealed class CentralQaCatalogue
{
    /// <summary>
    /// Both paths go through Path.GetFullPath on every launch, so relative values resolve against
    /// the current directory at call time. dotnetHost is the executable; companionAssembly becomes
    /// its first argument.
    /// </summary>
    private string dotnetHost, companionAssembly;
    /// <summary>
    /// Null until LoadAsync completes; afterwards it holds the loaded snapshot's ResumeCursor and
    /// is sent with each MutateAsync request.
    /// </summary>
    private string? catalogueCursor;
    /// <summary>
    /// Set by WatchAsync to its running child. It is cleared there only if it still refers to that
    /// same child, so an older watcher that finishes late cannot clear a newer one.
    /// </summary>
    private System.Diagnostics.Process? liveCheckoutBridge;
    /// <summary>
    /// Pending relay replies keyed by request id. WatchAsync completes them with the message's
    /// CheckoutError, where null means the checkout succeeded.
    /// </summary>
    private readonly ConcurrentDictionary<Guid, TaskCompletionSource<string?>> checkoutReplies = new();
    /// <summary>
    /// Allows only one checkout relay on the bridge at a time.
    /// </summary>
    private readonly SemaphoreSlim checkoutRelayGate = new(1, 1);
    /// <summary>
    /// Mode reported by the most recent invoice command; a cached PDF is served only when its mode
    /// equals this value.
    /// </summary>
    private string? activeInvoiceMode;
    /// <summary>
    /// Serializes every invoice action except LIST, CLAIM_PRINT and QUEUE_TRIAL_CART.
    /// </summary>
    private readonly SemaphoreSlim invoiceCommands = new(1, 1);
    /// <summary>
    /// Validated PDF results. The count stays at or below 32 because an insert evicts one entry
    /// once that count is reached; the whole cache is cleared whenever the mode changes.
    /// </summary>
    private readonly ConcurrentDictionary<(Scope Scope, Guid Operation, bool Cancellation), InvoiceTestLocalResult> invoicePdfResults = new();
    public CentralQaCatalogue(string dotnet, string companion) { dotnetHost = dotnet; companionAssembly = companion; }
    /// <summary>
    /// Yields LocalAppData/JALLAVAN/POS-Live/catalogue-cache; each device gets its own file there,
    /// named by its DeviceId.
    /// </summary>
    private static string CacheRoot => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS-Live", "catalogue-cache");
    internal bool StartedFromCache { get; private set; }
    /// <summary>
    /// Sends --live-migrate with an empty request and throws InvalidDataException carrying the
    /// companion's error, or a fixed code when none is given.
    /// </summary>
    internal async Task EnsureLiveActivationAsync()
    {
        LiveReady ready = await CallCommandAsync<LiveReady>("--live-migrate", new { });
        if (!ready.Ready) throw new InvalidDataException(ready.Error ?? "LIVE_ACTIVATION_REQUIRED");
    }
    internal async Task<MutationResult> MutateAsync(Scope scope, string action, Guid id, object body, Card? editBase = null)
    {
        // When editBase is given, a flattened copy of the card and its webshop flag go along;
        // otherwise both are null. Any Error in the reply becomes an InvalidDataException.
        MutationResult result = await CallCommandAsync<MutationResult>("--qa-product-mutate", new { scope, action, id, body, cursor = catalogueCursor, editBase = editBase is { } c ? EditorBase(c) : null, webshop = editBase?.WebshopEnabled });
        if (result.Error is { } e) throw new InvalidDataException(e);
        return result;
    }
    /// <summary>
    /// Renames card fields to the companion's request names. drsFee is always null, and
    /// activePurchaseNet is taken from PurchaseCostBrutto as it stands.
    /// </summary>
    private static object EditorBase(Card c) => new { id = c.Id, aname = c.Name, amount = c.Amount, aunit = c.Unit, gross = c.Price, age = c.AgeRestricted, drs = c.Drs, drsConfigurationId = c.DrsConfigurationId, primaryCategoryId = c.PrimaryCategoryId, version = c.Version, bc = c.Barcode, packageEan = c.PackageEan, packageQty = c.PackageQuantity, taxClassId = c.TaxClassId, drsFee = (decimal?)null, activePurchaseNet = c.PurchaseCostBrutto, marginTargetPercent = c.TargetGrossMargin, image = c.Image, drsQty = c.DrsQuantityPerMerchandiseUnit, barcodes = c.Barcodes };
    internal async Task<Snapshot> LoadAsync(Action<StartupProgress> reportProgress)
    {
        // The local branch takes the device scope (15-second limit), then the local catalogue
        // (70-second limit through CallCommandAsync).
        Snapshot snapshot = await PreferLocalStartupAsync(async () =>
        {
            LocalScope scope = await CallAsync<LocalScope>(["--qa-local-catalogue-scope"], TimeSpan.FromSeconds(15));
            Snapshot cached = await CallCommandAsync<Snapshot>("--qa-local-catalogue", new { scope });
            ValidateSnapshot(cached);
            // A scope mismatch throws InvalidDataException. PreferLocalStartupAsync does not catch
            // that type, so the mismatch ends the load instead of starting a download.
            return scope.Matches(cached.Scope) ? cached : throw new InvalidDataException("Danh mục không khớp thiết bị.");
        }, async () =>
        {
            // Allows up to ten minutes and forwards each progress line from the companion to
            // reportProgress.
            Snapshot downloaded = await CallAsync<Snapshot>(["--qa-central-catalogue-progress"], TimeSpan.FromMinutes(10), reportProgress);
            ValidateSnapshot(downloaded);
            // A failed cache write (IO or access error) is reported through Smoke.Event and does
            // not fail startup; any other exception propagates.
            try { await WriteCachedCatalogueAsync(CacheRoot, downloaded); }
            catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { Smoke.Event("CENTRAL_QA_CACHE_WRITE_FAILED", exception.GetType().Name); }
            return downloaded;
        }, cached => StartedFromCache = cached);
        // The local path reports no progress while loading, so one completing report is sent
        // instead; with 1200 products it is (1200, 1200, Cached: true).
        if (StartedFromCache)
            reportProgress(new(snapshot.Products.Length, snapshot.Products.Length, true));
        catalogueCursor = snapshot.ResumeCursor;
        return snapshot;
    }
    /// <summary>
    /// Only IOException from the local delegate leads to the download. The selected callback runs
    /// only after a branch succeeds, so StartedFromCache stays unchanged if the download also
    /// throws.
    /// </summary>
    internal static async Task<Snapshot> PreferLocalStartupAsync(Func<Task<Snapshot>> local, Func<Task<Snapshot>> firstDownload, Action<bool> selected)
    {
        try { Snapshot cached = await local(); selected(true); return cached; }
        catch (IOException exception)
        {
            Smoke.Event("CENTRAL_QA_INITIAL_BOOTSTRAP_REQUIRED", exception.GetType().Name);
        }
        Snapshot downloaded = await firstDownload();
        selected(false);
        return downloaded;
    }
    internal static async Task<Snapshot> ReadCachedCatalogueAsync(string root, LocalScope localScope)
    {
        // The file name is the DeviceId in "N" format (32 hex digits, no hyphens), matching the
        // name WriteCachedCatalogueAsync uses.
        string file = Path.Combine(root, $"{localScope.DeviceId:N}.json");
        // A missing file raises IOException, the type PreferLocalStartupAsync treats as a reason
        // to download. Unreadable content or a scope mismatch raises InvalidDataException instead.
        if (!File.Exists(file)) throw new IOException("Máy chưa có danh mục lưu sẵn. Kết nối mạng và mở POS một lần để tải danh mục.");
        await using FileStream stream = File.OpenRead(file);
        Snapshot snapshot = await JsonSerializer.DeserializeAsync<Snapshot>(stream) ?? throw new InvalidDataException("Danh mục đã lưu không đọc được.");
        ValidateSnapshot(snapshot);
        return localScope.Matches(snapshot.Scope) ? snapshot : throw new InvalidDataException("Danh mục đã lưu không thuộc thiết bị đang kích hoạt.");
    }
    internal static async Task WriteCachedCatalogueAsync(string root, Snapshot snapshot)
    {
        Directory.CreateDirectory(root);
        string file = Path.Combine(root, $"{snapshot.Scope.DeviceId:N}.json");
        // Produces, for example, "<device>.json.<guid>.tmp". FileMode.CreateNew refuses an
        // existing file, so concurrent writers never share a staging file.
        string staging = file + "." + Guid.NewGuid().ToString("N") + ".tmp";
        // Flush(true) pushes the bytes to disk before File.Move replaces the target, so the target
        // holds either the old or the complete new catalogue. The finally Delete is harmless after
        // a successful move, because File.Delete does nothing when the file no longer exists.
        try { await using (FileStream stream = new(staging, FileMode.CreateNew, FileAccess.Write, FileShare.None)) { await JsonSerializer.SerializeAsync(stream, snapshot); stream.Flush(true); } File.Move(staging, file, true); }
        finally { File.Delete(staging); }
    }
    private static void ValidateSnapshot(Snapshot snapshot)
    {
        // Requires schema version 1, four non-empty scope ids, a non-blank terminal code, a
        // product array, and a non-empty id and a version of at least 1 on each product.
        // Categories and taxes are not checked.
        if (snapshot.SchemaVersion != 1 || snapshot.Scope is null || snapshot.Scope.DeviceId == Guid.Empty || snapshot.Scope.TerminalId == Guid.Empty || snapshot.Scope.TenantId == Guid.Empty || snapshot.Scope.StoreId == Guid.Empty || string.IsNullOrWhiteSpace(snapshot.Scope.TerminalCode) || snapshot.Products is null || snapshot.Products.Any(static card => card.Id == Guid.Empty || card.Version < 1)) throw new InvalidDataException("Danh mục Central không hợp lệ.");
    }
    internal async Task<Saved> SaveAsync(Scope scope, Guid productId, DorleNix.Product product, long expectedVersion, DorleNix.ProductEditorWindow.QaEditorValues values)
    {
        // The edit goes into this file, and CallAsync appends its own separate result path after
        // it.
        string input = Path.Combine(CandidatePaths.Root, Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // Every call gets a fresh operation id, and the unit "db" is sent as "pcs".
            var edit = new Edit(scope, productId, product.Ean, expectedVersion, Guid.NewGuid(), values.Name, values.Price, values.Amount, values.Unit is "db" ? "pcs" : values.Unit);
            await File.WriteAllTextAsync(input, JsonSerializer.Serialize(edit));
            SaveResult result = await CallAsync<SaveResult>(["--qa-save-product", input], TimeSpan.FromSeconds(60));
            Saved saved = result.Product ?? throw new InvalidDataException(result.Error ?? "Central chưa xác nhận lưu. Mở lại POS để kiểm tra.");
            // The reply is accepted only for the same product and EAN with a strictly higher
            // version; with expectedVersion 4, a returned version 5 passes and 4 is rejected.
            return saved.ProductId == productId && saved.Ean == product.Ean && saved.Version > expectedVersion ? saved : throw new InvalidDataException("Central trả về thông tin mặt hàng không khớp. Mở lại POS để kiểm tra.");
        }
        finally { File.Delete(input); }
    }
    internal async Task WatchAsync(Scope scope, string cursor, Action<WatchMessage> received, CancellationToken ct)
    {
        string input = Path.Combine(CandidatePaths.Root, Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // Passes the current process id and the instance root to the watcher along with the
            // scope and cursor.
            await File.WriteAllTextAsync(input, JsonSerializer.Serialize(new { scope, cursor, ownerPid = Environment.ProcessId, instance = CandidatePaths.Root }), ct);
            // Both input and output are redirected: the output carries update lines, and the input
            // carries checkout relay requests from RelayCheckoutAsync.
            var start = CompanionStart(["--qa-watch-products", input]); start.RedirectStandardOutput = true; start.RedirectStandardInput = true;
            using System.Diagnostics.Process child = System.Diagnostics.Process.Start(start) ?? throw new IOException("Không mở được luồng cập nhật Central.");
            liveCheckoutBridge = child;
            try
            {
                // ReadLineAsync returns null when the child closes its output, which ends the
                // loop. Cancelling ct throws out of the loop into the cleanup below.
                while (await child.StandardOutput.ReadLineAsync(ct) is { } line)
                {
                    WatchMessage message = JsonSerializer.Deserialize<WatchMessage>(line) ?? throw new InvalidDataException("Thông báo Central không hợp lệ.");
                    // A relay reply is consumed here. A message whose id is no longer registered,
                    // for example after its relay timed out, falls through to received.
                    if (message.CheckoutRequestId is { } id && checkoutReplies.TryRemove(id, out TaskCompletionSource<string?>? reply)) { reply.TrySetResult(message.CheckoutError); continue; }
                    received(message);
                }
                await child.WaitForExitAsync(ct);
            }
            finally
            {
                if (ReferenceEquals(liveCheckoutBridge, child)) liveCheckoutBridge = null;
                // Iterates over a copy so entries can be removed during the loop. TryRemove makes
                // sure each pending reply is completed only once, even if RelayCheckoutAsync
                // removes it at the same moment.
                foreach (System.Collections.Generic.KeyValuePair<Guid, TaskCompletionSource<string?>> pending in checkoutReplies.ToArray())
                    if (checkoutReplies.TryRemove(pending.Key, out TaskCompletionSource<string?>? reply))
                        reply.TrySetException(new IOException("Local checkout bridge stopped; pending order is preserved."));
                if (!child.HasExited) child.Kill(true);
            }
        }
        finally { File.Delete(input); }
    }
    private async Task<T> RelayCheckoutAsync<T>(System.Diagnostics.Process child, object request)
    {
        // The gate is taken before the try block, so the finally releases only a gate that was
        // actually acquired.
        await checkoutRelayGate.WaitAsync();
        Guid id = Guid.NewGuid();
        string input = Path.Combine(CandidatePaths.Root, id.ToString("N") + ".checkout-in.json");
        string output = Path.Combine(CandidatePaths.Root, id.ToString("N") + ".checkout-out.json");
        // RunContinuationsAsynchronously keeps the awaiting checkout code from running inline on
        // WatchAsync's read loop when the reply is set.
        TaskCompletionSource<string?> reply = new(TaskCreationOptions.RunContinuationsAsynchronously);
        try
        {
            await File.WriteAllTextAsync(input, JsonSerializer.Serialize(request));
            // Registered before the request line is written, so a fast reply cannot arrive before
            // anything is listening for it.
            checkoutReplies[id] = reply;
            await child.StandardInput.WriteLineAsync(JsonSerializer.Serialize(new { id, input, output }));
            await child.StandardInput.FlushAsync();
            // After 70 seconds this throws TimeoutException rather than IOException. The finally
            // then removes the registration, so a late reply goes to WatchAsync's received
            // callback.
            string? execution = await reply.Task.WaitAsync(TimeSpan.FromSeconds(70));
            if (execution is not null) throw new IOException("Local checkout failed (" + execution + "). Pending order preserved.");
            // The bridge writes the result to the output path named in the request line; it is
            // read only after a null error reply.
            T? result = JsonSerializer.Deserialize<T>(await File.ReadAllTextAsync(output));
            return result ?? throw new IOException("Checkout result missing.");
        }
        finally { checkoutReplies.TryRemove(id, out _); File.Delete(input); File.Delete(output); checkoutRelayGate.Release(); }
    }
    internal async Task<T> CallCommandAsync<T>(string command, object request)
    {
        // Only --qa-commit-sale is relayed, and only while the bridge process is alive; every
        // other command, or a commit with no bridge running, starts its own child with a 70-second
        // limit.
        if (command == "--qa-commit-sale" && liveCheckoutBridge is { } bridgeProcess && !bridgeProcess.HasExited)
            return await RelayCheckoutAsync<T>(bridgeProcess, request);
        string input = Path.Combine(CandidatePaths.Root, Guid.NewGuid().ToString("N") + ".json");
        try { await File.WriteAllTextAsync(input, JsonSerializer.Serialize(request)); return await CallAsync<T>([command, input], TimeSpan.FromSeconds(70)); }
        finally { File.Delete(input); }
    }
    private System.Diagnostics.ProcessStartInfo CompanionStart(string[] arguments)
    {
        // Runs without a shell or window, with the working directory set to the companion
        // assembly's folder.
        var start = new System.Diagnostics.ProcessStartInfo(Path.GetFullPath(dotnetHost)) { WorkingDirectory = Path.GetDirectoryName(Path.GetFullPath(companionAssembly))!, UseShellExecute = false, CreateNoWindow = true };
        start.ArgumentList.Add(Path.GetFullPath(companionAssembly));
        foreach (string argument in arguments) start.ArgumentList.Add(argument);
        return start;
    }
    private async Task<T> CallAsync<T>(string[] arguments, TimeSpan limit, Action<StartupProgress>? report = null)
    {
        // Appended as the last argument; the companion writes its JSON result to this path. A
        // result counts only when the exit code is 0 and the file exists.
        string input = Path.Combine(CandidatePaths.Root, Guid.NewGuid().ToString("N") + ".json");
        try
        {
            var start = CompanionStart([.. arguments, input]);
            // Output is redirected only when progress is wanted; otherwise the child writes to the
            // parent's output instead of into a pipe nobody reads.
            start.RedirectStandardOutput = report is not null;
            using var child = System.Diagnostics.Process.Start(start) ?? throw new IOException("Không mở được kết nối Central.");
            using var timeout = new CancellationTokenSource(limit);
            try
            {
                if (report is not null)
                    while (await child.StandardOutput.ReadLineAsync(timeout.Token) is { } line)
                        if (line.StartsWith("{", StringComparison.Ordinal) && JsonSerializer.Deserialize<StartupProgress>(line) is { } progress) report(progress);
                await child.WaitForExitAsync(timeout.Token);
            }
            catch (OperationCanceledException)
            {
                // On timeout the whole process tree is killed and awaited before the IOException,
                // so no child outlives the call.
                if (!child.HasExited) child.Kill(true);
                await child.WaitForExitAsync();
                throw new IOException("Kết nối Central quá thời gian. Mở lại POS để kiểm tra.");
            }
            // Exit code 75 is checked before the general non-zero case so it gets its own message.
            if (child.ExitCode == 75) throw new IOException("Máy chưa hoàn tất kích hoạt Central.");
            if (child.ExitCode != 0 || !File.Exists(input))
            {
                Smoke.Event("COMPANION_COMMAND_NO_RESULT", new { command = arguments.FirstOrDefault(), exit = child.ExitCode, output = File.Exists(input) });
                // A failed --qa-product-mutate gets a message of its own; every other command
                // shares one generic message.
                throw new IOException(arguments.FirstOrDefault() == "--qa-product-mutate" ? "Thành phần lưu cục bộ chưa trả kết quả. Giữ nguyên bản nháp và thử Lưu lại." : "Central chưa trả kết quả. Kiểm tra kết nối và mở lại POS.");
            }
            await using FileStream stream = File.OpenRead(input);
            return await JsonSerializer.DeserializeAsync<T>(stream) ?? throw new InvalidDataException("Central trả về dữ liệu trống.");
        }
        catch (System.ComponentModel.Win32Exception win32) { throw new IOException("Không chạy được thành phần kết nối Central.", win32); }
        catch (JsonException exception) { throw new InvalidDataException("Dữ liệu kết nối Central không đọc được.", exception); }
        finally { File.Delete(input); }
    }
    internal async Task<PosCustomerResult> CustomersAsync(Scope scope, string action, PosCustomer? customer = null)
    {
        // The terminal field is filled from DeviceId, not TerminalId, here and in the other
        // --customers and --invoice-tests requests.
        PosCustomerResult result = await CallCommandAsync<PosCustomerResult>("--customers", new { tenant = scope.TenantId, terminal = scope.DeviceId, action, customer });
        return result.Error is null ? result : throw new IOException(result.Error);
    }
    /// <summary>
    /// Unlike CustomersAsync, this does not inspect the reply for an error and returns it as
    /// received.
    /// </summary>
    internal Task<PosProductSalesResult> ProductSalesAsync(Scope scope, string period) => CallCommandAsync<PosProductSalesResult>("--customers", new { tenant = scope.TenantId, terminal = scope.DeviceId, action = "PRODUCT_SALES", query = period });
    internal async Task<PosTaxpayerLookup> CustomerTaxAsync(Scope scope, string tax)
    {
        TaxReply result = await CallCommandAsync<TaxReply>("--customers", new { tenant = scope.TenantId, terminal = scope.DeviceId, action = "LOOKUP", query = tax });
        // A reply without data becomes an IOException carrying the companion's error, or a fixed
        // code when none is given.
        return result.Data ?? throw new IOException(result.Error ?? "TAX_LOOKUP_UNAVAILABLE");
    }
    private static bool ValidLocalPdf(InvoiceTestLocalResult value)
    {
        try
        {
            InvoiceTestPdf? pdf = value.Pdf;
            // Valid only when the mode is TEST_ONLY or LIVE and equals the config mode, the file
            // is 1 to 20,000,000 bytes, and its SHA-256 hex matches the recorded hash, ignoring
            // case. A missing file makes FileInfo.Length throw FileNotFoundException, which is an
            // IOException, so the result is false.
            return pdf?.Mode is "TEST_ONLY" or "LIVE" && pdf.Mode == value.Config.Mode
                && value.PdfPath is not null && new FileInfo(value.PdfPath).Length is > 0 and <= 20_000_000
                && Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(value.PdfPath))).Equals(pdf.Sha256, StringComparison.OrdinalIgnoreCase);
        }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }
    internal async Task<InvoicePaymentOverview> InvoiceOverviewAsync(Scope scope, InvoiceOverviewQuery query)
    {
        InvoiceTestLocalResult result = await CallCommandAsync<InvoiceTestLocalResult>("--invoice-tests", new { tenant = scope.TenantId, terminal = scope.DeviceId, action = "OVERVIEW", request = query });
        // An error in the reply takes precedence over a missing overview.
        return result.Error is not null ? throw new IOException(result.Error) : result.Overview ?? throw new IOException("INVOICE_OVERVIEW_MISSING");
    }
    internal async Task<InvoiceTestLocalResult> InvoiceTestsAsync(Scope scope, string action, InvoiceTestRequest? request = null, PosCustomer? customer = null, Guid operation = default, bool cancellation = false, object? submission = null, InvoicePaymentConfirmation? settlement = null)
    {
        System.Diagnostics.Stopwatch timing = System.Diagnostics.Stopwatch.StartNew();
        (Scope Scope, Guid Operation, bool Cancellation) pdfKey = (scope, operation, cancellation);
        // A cache hit is checked before waiting on the semaphore, so it needs no companion call.
        // It requires the same key and the current mode, and it rehashes the file on disk each
        // time.
        if (action is "PDF" && invoicePdfResults.TryGetValue(pdfKey, out InvoiceTestLocalResult? cachedPdf) && cachedPdf.Config.Mode == activeInvoiceMode && ValidLocalPdf(cachedPdf))
        {
            DorleNix.PosPreferences.RecordInvoiceTiming("PDF_LOCAL", timing.Elapsed.TotalMilliseconds);
            return cachedPdf;
        }
        bool serialize = action is not ("LIST" or "CLAIM_PRINT" or "QUEUE_TRIAL_CART");
        if (serialize) await invoiceCommands.WaitAsync();
        // Records how long the semaphore wait took, then restarts the timer so the COMMAND_ entry
        // measures only the companion call.
        DorleNix.PosPreferences.RecordInvoiceTiming("COMMAND_WAIT_" + action, timing.Elapsed.TotalMilliseconds);
        timing.Restart();
        try
        {
            InvoiceTestLocalResult result = await CallCommandAsync<InvoiceTestLocalResult>("--invoice-tests", new { tenant = scope.TenantId, terminal = scope.DeviceId, scope, submission, action, request, customer, operation, cancellation, settlement });
            // The mode is updated before the error check, so even a reply that carries an error
            // clears the cache when the mode has changed.
            if (activeInvoiceMode != result.Config.Mode) { invoicePdfResults.Clear(); activeInvoiceMode = result.Config.Mode; }
            if (result.Error is not null) throw new IOException(result.Error);
            if (action is "PDF" && ValidLocalPdf(result))
            {
                // Removes whichever key the dictionary enumerates first; ConcurrentDictionary does
                // not keep insertion order, so this entry is not necessarily the oldest.
                if (invoicePdfResults.Count >= 32) invoicePdfResults.TryRemove(invoicePdfResults.Keys.First(), out _);
                invoicePdfResults[pdfKey] = result;
            }
            return result;
        }
        finally { DorleNix.PosPreferences.RecordInvoiceTiming("COMMAND_" + action, timing.Elapsed.TotalMilliseconds); if (serialize) invoiceCommands.Release(); }
    }
    internal async Task<WebTestReply> WebshopTestAsync(Scope scope, Guid id, object command)
        => await CallCommandAsync<WebTestReply>("--webshop-test-request", new { scope, id, command });
    internal async Task WatchWebshopTestAsync(Scope scope, Action<WebTestReply> receive, CancellationToken ct)
    {
        string input = Path.Combine(CandidatePaths.Root, "web-test-watch-" + Guid.NewGuid().ToString("N") + ".json");
        try
        {
            // The watch input has the same shape as a webshop test request, with a null id and
            // command.
            await File.WriteAllTextAsync(input, JsonSerializer.Serialize(new { scope, id = (Guid?)null, command = (object?)null }), ct);
            var start = CompanionStart(["--webshop-test-watch", input, "-"]);
            start.RedirectStandardOutput = true;
            start.RedirectStandardError = true;
            using var process = System.Diagnostics.Process.Start(start) ?? throw new IOException("Không mở được kết nối đơn thử.");
            // Standard error is redirected and read asynchronously with no handler attached, so
            // its lines are drained and discarded.
            process.BeginErrorReadLine();
            try
            {
                while (await process.StandardOutput.ReadLineAsync(ct) is { } line)
                {
                    // Lines that do not start with "{" are skipped, and null results are ignored.
                    // A malformed JSON line throws out of the loop, and the finally then kills the
                    // child.
                    if (!line.StartsWith('{')) continue;
                    WebTestReply? result = JsonSerializer.Deserialize<WebTestReply>(line);
                    if (result is not null) receive(result);
                }
            }
            finally { if (!process.HasExited) process.Kill(true); await process.WaitForExitAsync(); }
        }
        finally { File.Delete(input); }
    }
    /// <summary>What this terminal has been told about since it started: today the newest release found.</summary>
    internal sealed record Discovery(CentralQaUpdate.Release? Update);
    /// <summary>
    /// The scope argument is not used; the result wraps whatever CentralQaUpdate.LastFound holds.
    /// </summary>
    internal static Discovery Discover(Scope scope) => new(CentralQaUpdate.LastFound);
    /// <summary>Deletes the product the editor opened, expecting the version the editor's draft was based on.</summary>
    internal Task<MutationResult> DeleteLatestAsync(Scope scope, string operation, Guid id, Card draft, Guid operationId)
    {
        // The delete is reported through Smoke.Event before the mutation is sent.
        Smoke.Event("CENTRAL_QA_PRODUCT_DELETE", new { operation, id, draft.Version, operationId });
        // Sent as a DELETE mutation with blank fields, an inactive flag and the draft's version as
        // expectedVersion. No edit base is passed, but the stored cursor still goes along.
        return MutateAsync(scope, "DELETE", id, new { name = "", replacementId = (Guid?)null, quantity = 0, active = false, expectedVersion = draft.Version, operationId }, null);
    }
    internal sealed record Scope(Guid TenantId, Guid StoreId, Guid TerminalId, Guid DeviceId, string TerminalCode);
    internal sealed record Barcode(string Value, string Role, decimal Multiplier, bool Searchable = true);
    /// <summary>
    /// ValidateSnapshot requires Id to be non-empty and Version to be at least 1 for every card in
    /// a snapshot.
    /// </summary>
    internal sealed record Card(Guid Id, string Name, decimal Price, string Category, string Barcode, bool Drs, string AuthorityName, decimal DrsFee, decimal AvailableQuantity, decimal Amount, string Unit, long Version, Guid? DrsConfigurationId, string? PackageEan, decimal? PackageQuantity, decimal DrsQuantityPerMerchandiseUnit, Barcode[] Barcodes, bool AgeRestricted = false, string? Image = null, Guid? PrimaryCategoryId = null, Guid? TaxClassId = null, decimal PurchaseCostBrutto = 0, decimal TargetGrossMargin = 0, bool WebshopEnabled = false);
    internal sealed record Category(Guid Id, string Name, Guid? ParentId = null, int SortOrder = 0, bool WebshopEnabled = false, string Status = "ACTIVE", long Version = 0);
    /// <summary>
    /// P0 shows the rate as a whole percentage, so a CurrentRate of 0.27 appears as 27 percent,
    /// formatted for the current culture.
    /// </summary>
    internal sealed record Tax(Guid Id, string Name, decimal CurrentRate) { public string Display => $"{Name} · {CurrentRate:P0}"; }
    internal sealed record Snapshot(int SchemaVersion, Scope Scope, Card[] Products, string? ResumeCursor, Category[] Categories, Tax[] Taxes);
    /// <summary>
    /// Cached is true only in the single completing report sent after a local start.
    /// </summary>
    internal sealed record StartupProgress(int Processed, int Total, bool Cached = false);
    internal sealed record LocalScope(Guid TenantId, Guid StoreId, Guid TerminalId, Guid DeviceId)
    {
        /// <summary>
        /// Compares the four ids only; the terminal code is not part of the match.
        /// </summary>
        internal bool Matches(Scope scope) => TenantId == scope.TenantId && StoreId == scope.StoreId
            && TerminalId == scope.TerminalId && DeviceId == scope.DeviceId;
    }
    internal sealed record StockEvent(Guid Id, decimal Quantity, long Version);
    /// <summary>
    /// CheckoutRequestId and CheckoutError carry relay replies, which WatchAsync consumes before
    /// the message reaches the received callback.
    /// </summary>
    internal sealed record WatchMessage(Saved Product, string Status, bool SalesChanged = false, StockEvent? Inventory = null, Category[]? Categories = null, Guid? RemovedProductId = null, bool ReceiptSettingsChanged = false, Guid? CheckoutRequestId = null, string? CheckoutError = null);
    /// <summary>
    /// Serialized into the input file that SaveAsync passes to --qa-save-product.
    /// </summary>
    private sealed record Edit(Scope Scope, Guid ProductId, string Ean, long ExpectedVersion, Guid OperationId, string Name, decimal Price, decimal Amount, string Unit);
    internal sealed record Saved(Guid ProductId, string Ean, long Version, string Name, decimal SellingPriceBrutto, decimal Amount, string Unit, bool AgeRestricted = false, bool DrsApplicable = false, Guid? DrsConfigurationId = null, Guid? PrimaryCategoryId = null, string? PackageEan = null, decimal? PackageQuantity = null, Guid? TaxClassId = null, decimal PurchaseCostBrutto = 0, decimal TargetGrossMargin = 0, string? ImageReference = null, decimal DrsQuantityPerMerchandiseUnit = 0, Barcode[]? Barcodes = null, bool? WebshopEnabled = null);
    private sealed record SaveResult(Saved? Product, string? Error);
    /// <summary>
    /// A non-null Error makes MutateAsync throw, so callers see only results without an error.
    /// </summary>
    internal sealed record MutationResult(Saved? Product, decimal? Stock, long? StockVersion, string? ImageReference, string? Error, Category? Category = null, bool Local = false, DorleNix.ReceiptProfile? ReceiptSettings = null);
    private sealed record LiveReady(bool Ready, string? Error);
    private sealed record TaxReply(PosTaxpayerLookup? Data, string? Error);
    internal sealed record WebTestReply(JsonElement? Data, string? Error);
}
