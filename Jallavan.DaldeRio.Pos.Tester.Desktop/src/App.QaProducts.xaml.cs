/*
 * Runs QA commands against a runtime session bound to the activated device, taking JSON in from
 * files or standard input and writing JSON out to files or standard output. The product save reads
 * an edit and checks its scope, version and EAN against the session. It then sends a merged update
 * and writes either the saved product or an error through a temporary file. The watch and
 * webshop-test commands keep running until their inputs end, the parent process exits or
 * cancellation fires, printing JSON lines as they go. A named event lets a second launch bring the
 * running window forward, and product cards are mapped into Product values with clamped integer
 * counts.
 */
using System.IO;
using System.Diagnostics;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Windows;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class App : Application
{
    static async Task SaveQaProductAsync(string input, string output)
    {
        object result;
        try
        {
            // The 45-second token covers the file read and every gateway call; a timeout surfaces
            // as OperationCanceledException, which falls into the general catch and produces the
            // generic error.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(45));
            var ct = timeout.Token;
            var text = await File.ReadAllTextAsync(input, ct);
            // A JSON literal null becomes an InvalidDataException, so its message is returned
            // without an audit entry; malformed JSON throws JsonException and takes the general
            // catch instead.
            var edit = JsonSerializer.Deserialize<QaProductEdit>(text) ?? throw new InvalidDataException("QA_PRODUCT_EDIT_REQUIRED");
            using (var session = TesterCentralRuntimeSession.FromActivatedDevice())
            {
                var identity = await session.GetVerifiedIdentityAsync(ct);
                // The edit is refused unless its scope matches the verified tenant, store,
                // terminal and device, as judged by QaScope's inequality operator.
                if (edit.Scope != new QaScope(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId))
                    throw new InvalidDataException("Thiết bị Central đã thay đổi. Mở lại POS để tải đúng danh mục.");
                var gateway = session.CreateProductGateway();
                var current = await gateway.GetAsync(edit.ProductId, ct);
                // Optimistic concurrency: the stored version and EAN must both still equal what
                // the edit was based on, otherwise nothing is saved.
                if (current.Version != edit.ExpectedVersion || current.Ean != edit.Ean)
                    throw new InvalidDataException("Mặt hàng đã thay đổi trên Central. Mở lại POS để tải phiên bản mới.");
                if (await gateway.GetWebshopEnabledAsync(edit.ProductId, ct))
                    throw new InvalidDataException("Mặt hàng đã liên kết Webshop. Chế độ QA này chưa lưu thay đổi cho mặt hàng đó.");
                // If the edit says "pcs" while the stored unit is "db", the stored "db" is sent;
                // every other combination sends the edit's unit unchanged.
                var originalUnit = edit.Unit == "pcs" && current.Unit == "db" ? current.Unit : edit.Unit;
                // Only name, amount, unit, price, expected version and operation id come from the
                // edit; the remaining fields are copied from the freshly loaded product, so the
                // save does not overwrite them.
                result = new { Product = await gateway.SaveAsync(edit.ProductId, new PosProductUpdate(edit.Name, edit.Amount, originalUnit, edit.Price, current.AgeRestricted, current.DrsApplicable, current.DrsConfigurationId, current.PrimaryCategoryId, edit.ExpectedVersion, edit.OperationId, null, current.Ean, current.PackageEan, current.PackageQuantity, current.TaxClassId, current.PurchaseCostBrutto, current.TargetGrossMargin, current.DrsQuantityPerMerchandiseUnit, current.Barcodes), ct) };
            }
        }
        catch (InvalidDataException e)
        {
            // Messages from the checks above are passed to the caller verbatim.
            result = new { Error = e.Message };
        }
        catch (Exception ex)
        {
            // Only the exception type name is audited, and the caller gets a fixed message instead
            // of the exception text.
            TesterStartupAudit.Write("qa-save-product", "FAILED", ex.GetType().Name);
            result = new { Error = "Central chưa xác nhận lưu. Mở lại POS để kiểm tra trước khi thử lại." };
        }
        // Writing to a sibling .tmp file and then moving it means the output path never holds
        // half-written JSON. The finally removes the temporary, which is already gone after a
        // successful move. File.Move throws if the output already exists.
        var temporary = output + ".tmp";
        try
        {
            await File.WriteAllTextAsync(temporary, JsonSerializer.Serialize(result));
            File.Move(temporary, output);
        }
        finally
        {
            File.Delete(temporary);
        }
    }

    static object QaCommerceProjection(ProductEditorSnapshot product, bool enabled)
    {
        // Each top-level property is cloned so the values stay usable on their own; WebshopEnabled
        // is then set on the dictionary, replacing any property of the same name.
        var projection = JsonSerializer.SerializeToElement(product).EnumerateObject().ToDictionary(x => x.Name, x => (object?)x.Value.Clone());
        projection["WebshopEnabled"] = enabled;
        return projection;
    }

    /// <summary>True only when Central already holds every edited field.</summary>
    static bool MatchesQaEdit(ProductEditorSnapshot current, PosProductUpdate edit) =>
        current.Version > edit.ExpectedVersion && current.Name == edit.Name &&
        current.Amount == edit.Amount && current.Unit == edit.Unit &&
        current.SellingPriceBrutto == edit.SellingPriceBrutto &&
        current.PurchaseCostBrutto == edit.PurchaseCostBrutto &&
        current.TargetGrossMargin == edit.TargetGrossMargin &&
        current.AgeRestricted == edit.AgeRestricted && current.DrsApplicable == edit.DrsApplicable &&
        current.DrsConfigurationId == edit.DrsConfigurationId &&
        current.DrsQuantityPerMerchandiseUnit == edit.DrsQuantityPerMerchandiseUnit &&
        current.PrimaryCategoryId == edit.PrimaryCategoryId && current.TaxClassId == edit.TaxClassId &&
        (current.Barcodes ?? []).OrderBy(item => item.Value, StringComparer.Ordinal).SequenceEqual((edit.Barcodes ?? []).OrderBy(item => item.Value, StringComparer.Ordinal));

    static async Task WatchQaProductsAsync(string input)
    {
        // Output is UTF-8 without a byte-order mark and flushes on every write, so each emitted
        // line reaches the reader immediately; gate is handed to both the stdin relay and the
        // catalogue watcher together with this writer.
        using var output = new StreamWriter(Console.OpenStandardOutput(), new UTF8Encoding(false)) { AutoFlush = true };
        object gate = new();
        try
        {
            var request = JsonSerializer.Deserialize<QaWatchRequest>(await File.ReadAllTextAsync(input), QaJson) ?? throw new InvalidDataException("QA_WATCH_REQUEST_REQUIRED");
            using var session = TesterCentralRuntimeSession.FromActivatedDevice();
            // If no process has this id, GetProcessById throws and the outer catch reports FAILED.
            using var parent = Process.GetProcessById(request.ParentProcessId);
            using var lifetime = new CancellationTokenSource();
            var reader = Task.Run(() =>
            {
                // Reads standard input until it closes; end of input is how the consumer asks the
                // watcher to stop. Each line is a checkout 006 relays while the watch runs.
                while (Console.ReadLine() is { } line) RelayQaCheckoutAsync(line, output, gate).GetAwaiter().GetResult();
                lifetime.Cancel();
            });
            var authorities = WatchQaCatalogueAsync(request, session, output, gate, lifetime.Token);
            var exited = parent.WaitForExitAsync(lifetime.Token);
            // The first of three events ends the watch: the catalogue task finishing, the parent
            // process exiting or standard input closing. Cancelling lifetime then stops the
            // catalogue watch and the exit wait.
            await Task.WhenAny(authorities, exited, reader);
            await lifetime.CancelAsync();
            // Cancellation caused by lifetime is expected here and swallowed; any other exception
            // from the catalogue watch reaches the catch below.
            try { await authorities; } catch (OperationCanceledException) when (lifetime.IsCancellationRequested) { }
        }
        catch (Exception e)
        {
            TesterStartupAudit.Write("qa-watch-failure-location", e.GetType().Name, e.StackTrace);
            TesterStartupAudit.Write("qa-watch-products", "FAILED", TesterCentralRuntimeSession.SafeHandshakeFailure(e) ?? SafeDiagnostic(e));
            // Only the exact message QA_CATALOGUE_RELOAD_REQUIRED maps to RELOAD_REQUIRED; every
            // other failure is reported as FAILED.
            Emit(output, gate, new { Status = e.Message == "QA_CATALOGUE_RELOAD_REQUIRED" ? "RELOAD_REQUIRED" : "FAILED" });
        }
    }

    static async Task RunWebshopTestAsync(string input, string output, bool watch)
    {
        using var session = TesterCentralRuntimeSession.FromActivatedDevice();
        // Watch mode may run for up to a day, while a single run gets 35 seconds. Reading and
        // parsing the input sit outside the try, so their exceptions reach the caller.
        using var timeout = new CancellationTokenSource(watch ? TimeSpan.FromDays(1) : TimeSpan.FromSeconds(35));
        var ct = timeout.Token;
        var command = JsonSerializer.Deserialize<WebTestInput>(await File.ReadAllTextAsync(input, ct), QaJson) ?? throw new InvalidDataException();
        try
        {
            var identity = await session.GetVerifiedIdentityAsync(ct);
            if (command.Scope != new QaScope(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId)) throw new UnauthorizedAccessException();
        }
        catch (Exception)
        {
            // Every identity failure, including a timeout or scope mismatch, produces the same
            // JSON, written to stdout in watch mode or to the output file otherwise.
            var failure = JsonSerializer.Serialize(new { Data = (object?)null, Error = "Không xác nhận được thiết bị. Bán hàng Live vẫn hoạt động bình thường." });
            if (watch) { Console.WriteLine(failure); Console.Out.Flush(); } else await File.WriteAllTextAsync(output, failure);
            return;
        }
        // previous holds the last printed JSON, so watch mode prints only on change: three
        // identical one-second polls print a single line.
        string? previous = null;
        do
        {
            object result;
            try { result = new { Data = (object?)await session.WebshopTestAsync(command.OrderId, command.Transition, ct), Error = (string?)null }; }
            catch (Exception e) when (e is not OperationCanceledException) { result = new { Data = (object?)null, Error = "Đơn webshop thử chưa kết nối hoặc đã thay đổi. Tải lại để kiểm tra; bàn bán hàng Live không bị ảnh hưởng." }; }
            var json = JsonSerializer.Serialize(result);
            if (watch) { if (json != previous) { Console.WriteLine(json); Console.Out.Flush(); previous = json; } await Task.Delay(1000, ct); }
            else { await File.WriteAllTextAsync(output, json, ct); return; }
        }
        while (watch && !ct.IsCancellationRequested);
    }

    /// <summary>
    /// Case-insensitive: online with detail "realtime_connected" gives true, but offline is false
    /// whatever the detail says.
    /// </summary>
    internal static bool RealtimeCaughtUp(bool online, string detail) =>
        online && (detail.Contains("REALTIME_CONNECTED", StringComparison.OrdinalIgnoreCase) ||
                   detail.Contains("REALTIME_CAUGHT_UP", StringComparison.OrdinalIgnoreCase));

    void StartActivationListener()
    {
        // An auto-reset event in the session-local namespace means each Set releases a single
        // wait.
        activationSignal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\JALLAVAN.POS.TESTER.ACTIVATE");
        activationListener = new CancellationTokenSource();
        _ = Task.Run(() =>
        {
            while (!activationListener.IsCancellationRequested)
            {
                // The 500 ms timeout lets the loop notice activationListener cancellation about
                // twice a second; window work is marshalled onto the UI dispatcher.
                if (activationSignal.WaitOne(500))
                    Dispatcher.BeginInvoke(() =>
                    {
                        if (MainWindow is not { } window) return;
                        if (window.WindowState == WindowState.Minimized) window.WindowState = WindowState.Normal;
                        window.Show(); window.Activate();
                        // Setting Topmost on and then off raises the window above others without
                        // leaving it pinned on top.
                        window.Topmost = true; window.Topmost = false; window.Focus();
                    });
            }
        });
    }

    static void SignalExistingInstance()
    {
        try
        {
            // OpenExisting throws when no running instance created the event; the empty catch
            // ignores that and every other failure.
            using var signal = EventWaitHandle.OpenExisting(@"Local\JALLAVAN.POS.TESTER.ACTIVATE");
            signal.Set();
        }
        catch { }
    }

    internal static Product ToDaldeRioProduct(ProductCardModel source)
    {
        // Counts are truncated toward zero and clamped into int range: a stock of 3.7 gives 3 and
        // -2.5 gives -2. PackageQuantity is 0 without a package EAN or when the quantity is null
        // or at most 1; otherwise it is at least 2, so 1.5 becomes 2. A DRS quantity of zero or
        // less becomes 1, and 0.5 truncates to 0 and is clamped up to 1. Barcodes are copied into
        // a new list.
        var product = new Product
        {
            CentralId = source.Id,
            Ean = source.Barcode ?? "",
            Name = source.Name,
            AuthorityName = source.AuthorityName ?? source.Name,
            Price = source.Price,
            Category = source.Category,
            Amount = source.Amount,
            Unit = source.Unit,
            Stock = decimal.ToInt32(decimal.Clamp(decimal.Truncate(source.AvailableQuantity), int.MinValue, int.MaxValue)),
            HasDrs = source.Drs,
            AgeRestricted = source.AgeRestricted,
            PackageEan = source.PackageEan ?? "",
            PackageQuantity = string.IsNullOrWhiteSpace(source.PackageEan) || source.PackageQuantity is not > 1m
                ? 0
                : decimal.ToInt32(decimal.Clamp(decimal.Truncate(source.PackageQuantity.Value), 2, int.MaxValue)),
            DrsQuantity = decimal.ToInt32(decimal.Clamp(decimal.Truncate(source.DrsQuantityPerMerchandiseUnit <= 0 ? 1 : source.DrsQuantityPerMerchandiseUnit), 1, int.MaxValue)),
            Version = source.Version,
            PrimaryCategoryId = source.PrimaryCategoryId,
            TaxClassId = source.TaxClassId,
            DrsConfigurationId = source.DrsConfigurationId,
            PurchaseCostBrutto = source.PurchaseCostBrutto,
            TargetGrossMargin = source.TargetGrossMargin,
            Barcodes = source.Barcodes?.ToList() ?? new List<ProductBarcodeBinding>(),
            ImagePath = source.Image ?? "",
        };
        return product;
    }
}
