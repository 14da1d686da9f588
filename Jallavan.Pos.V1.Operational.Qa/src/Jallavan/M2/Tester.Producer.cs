/*
 * Prints tester receipts for sales the central service has acknowledged, and checks one
 * acknowledged sale against the central sync feed. TesterSaleDelivery.Enqueue stores each sale's
 * canonical payload in a local SQLite delivery table; code not shown here later marks rows ACKED
 * with a cursor. TesterReceiptQueue reads the oldest such row, checks it against the stored sale
 * and the current tester context, and logs a PRINTING attempt before sending the text to a
 * printer. It then records the printer's outcome. Reconcile reads one ACKED row, pulls the
 * matching change from the server and writes a JSON summary file. Both classes take
 * `_singleFlight` with one permit, and each call opens its own unpooled connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.QaCheckout;

namespace Jallavan.M2;

internal sealed partial class TesterReceiptQueue
{
    readonly string _path;
    readonly TesterCashContext _context;
    readonly ITesterReceiptPrinter _printer;
    readonly TimeSpan _timeout;
    readonly SemaphoreSlim _singleFlight;
    /// <summary>
    /// Holds the last printer submission so that a call arriving after a timeout can see whether
    /// that submission is still running.
    /// </summary>
    Task<ReceiptSubmission>? _outstanding;
    public TesterReceiptQueue(string path, TesterCashContext context, ITesterReceiptPrinter printer, TimeSpan timeout)
    {
        _path = path; _context = context; _printer = printer; _timeout = timeout;
        _singleFlight = new(1);
    }
    /// <summary>
    /// Uses the named Windows print queue when the context carries a printer approval, and the
    /// spool-file printer otherwise. The timeout is 15 seconds.
    /// </summary>
    internal static TesterReceiptQueue Create(TesterCashContext context)
     => new(Path.Combine(CandidatePaths.Root, "operational-qa.db"), context,
         context.Printer is { } approval
             ? new NamedPrinter(approval)
             : new FilePrinter(),
         TimeSpan.FromSeconds(15));
    internal Task<string> PrintNext() => Print(null, null);
    /// <summary>
    /// A null, empty or whitespace-only reason throws before any database work; otherwise the
    /// trimmed reason is stored with the COPY attempt.
    /// </summary>
    internal Task<string> Reprint(Guid operation, string reason)
     => string.IsNullOrWhiteSpace(reason)
         ? throw new ArgumentException("REPRINT_REASON_REQUIRED", nameof(reason))
         : Print(operation, reason.Trim());
    private async Task<string> Print(Guid? reprint, string? reason)
    {
        // A zero timeout makes this a try-acquire, so an overlapping call returns BUSY at once
        // instead of queueing behind a print.
        if (!await _singleFlight.WaitAsync(0)) return "BUSY";
        try
        {
            var outstanding = _outstanding;
            // A previous submission that outlived its timeout may still reach the printer. A new
            // attempt is refused so the receipt is not printed twice.
            if (outstanding is { IsCompleted: false }) return "BUSY_UNKNOWN";
            // Reading Exception marks a faulted leftover task as observed before the reference is
            // dropped.
            if (outstanding is { IsFaulted: true }) _ = outstanding.Exception;
            _outstanding = null;
            QaStore.CheckQaPath(_path);
            var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder
            { DataSource = _path, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadWrite, Pooling = false };
            using var db = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString());
            db.Open();
            using var schema = db.CreateCommand();
            schema.CommandText = "SELECT count(*) FROM sqlite_master WHERE name='tester_delivery'";
            // If the delivery table is missing, no sale has ever been enqueued, so the result is
            // EMPTY and the attempts table is not created.
            if (Convert.ToInt32(schema.ExecuteScalar()) == 0) return "EMPTY";
            // The partial unique index allows at most one ORIGINAL row per operation and any
            // number of COPY rows.
            schema.CommandText = """
CREATE TABLE IF NOT EXISTS tester_print_attempts(
  id TEXT PRIMARY KEY, operation_id TEXT NOT NULL, kind TEXT NOT NULL,
  state TEXT NOT NULL, reason TEXT, created_at TEXT NOT NULL);
CREATE UNIQUE INDEX IF NOT EXISTS tester_print_one_original
  ON tester_print_attempts(operation_id) WHERE kind='ORIGINAL';
""";
            schema.ExecuteNonQuery();
            var attempt = Guid.NewGuid();
            string text;
            using (var tx = db.BeginTransaction())
            using (var cmd = db.CreateCommand())
            {
                cmd.Transaction = tx;
                // With a null $operation, this picks the oldest acknowledged sale (lowest outbox
                // seq) that has no attempt at all. With an operation id, it matches only that sale
                // and only if it already has an attempt. For example, once X has any attempt row,
                // PrintNext skips X, but Reprint(X) finds it.
                cmd.CommandText = """
SELECT d.payload,d.digest,d.operation_id,s.body,s.hash,d.cursor
FROM tester_delivery d JOIN sales s ON s.id=d.sale_id
JOIN outbox o ON o.sale_id=d.sale_id
WHERE d.status='ACKED' AND o.state='ACKED' AND d.cursor>0
  AND (($operation IS NULL AND NOT EXISTS(SELECT 1 FROM tester_print_attempts a
       WHERE a.operation_id=d.operation_id)) OR
       ($operation=d.operation_id AND EXISTS(SELECT 1 FROM tester_print_attempts a
       WHERE a.operation_id=d.operation_id)))
ORDER BY o.seq LIMIT 1
""";
                // The id is formatted with "D" to match how operation ids are stored; DBNull
                // selects the IS NULL branch of the query.
                cmd.Parameters.AddWithValue("$operation", reprint?.ToString("D") ?? (object)DBNull.Value);
                using var reader = cmd.ExecuteReader();
                if (!reader.Read())
                {
                    reader.Close();
                    if (reprint is not null) return "REPRINT_NOT_AVAILABLE";
                    cmd.Parameters.Clear();
                    // Looks at the latest attempt per operation by rowid. If any latest state is
                    // not SUBMITTED (for example TIMEOUT_UNKNOWN, or PRINTING left behind by a
                    // crash), the queue reports REVIEW_REQUIRED instead of EMPTY.
                    cmd.CommandText = "SELECT EXISTS(SELECT 1 FROM tester_print_attempts WHERE state<>'SUBMITTED'\n  AND rowid IN (SELECT max(rowid) FROM tester_print_attempts GROUP BY operation_id))";
                    return Convert.ToInt32(cmd.ExecuteScalar()) == 0 ? "EMPTY" : "REVIEW_REQUIRED";
                }
                var payload = reader.GetString(0);
                var bodyText = reader.GetString(3);
                var contract = Jallavan.Application.OfflineCashSaleContract.Parse(payload);
                var envelope = JsonSerializer.Deserialize<Jallavan.QaCheckout.QaEnvelope>(bodyText)
                    ?? throw new InvalidDataException("RECEIPT_SALE_MISSING");
                var scope = _context.Scope;
                // Checks that the stored digests, the operation id and the sale's canonical JSON
                // all agree, and that the sale belongs to this tester's tenant, store, device,
                // terminal, cash session and operator. It also requires a cash payment (contract
                // code and sale label), equal totals, a receipt snapshot and a tax rate on every
                // line. Throwing here leaves the transaction uncommitted, so no attempt row is
                // written.
                if (QaStore.Hash(payload) != reader.GetString(1)
                    || contract.OperationId.ToString("D") != reader.GetString(2)
                    || QaStore.Hash(bodyText) != reader.GetString(4)
                    || envelope.Contract.CanonicalJson() != payload
                    || contract.TenantId != scope.TenantId || contract.StoreId != scope.StoreId
                    || contract.DeviceId != scope.DeviceId || contract.TerminalId != scope.TerminalId
                    || contract.CashSessionId != _context.CashSessionId || contract.Actor != scope.OperatorId.ToString("D")
                    || contract.PaymentMethod != "CASH" || envelope.Sale.PaymentMethod != "Készpénz"
                    || envelope.Sale.Total != contract.FinalPayableTotal || contract.ReceiptSnapshot is null
                    || contract.Lines.Any(line => !line.TaxRate.HasValue))
                    throw new InvalidDataException("TESTER_RECEIPT_AUTHORITY_MISMATCH");
                reader.Close();
                // A fixed copy marker line is put in front of reprinted text only.
                text = DorleNix.ReceiptPrinter.BuildText(envelope.Sale, contract);
                if (reprint is not null) text = "MÁSOLAT — TESZT\n" + text;
                // The PRINTING row is committed before the printer is called. If the process dies
                // mid-print, the sale still has an attempt, so PrintNext will not print it again,
                // and REVIEW_REQUIRED surfaces instead.
                cmd.CommandText = "INSERT INTO tester_print_attempts VALUES($id,$op,$kind,'PRINTING',$reason,$at)";
                cmd.Parameters.Clear();
                cmd.Parameters.AddWithValue("$id", attempt.ToString("D"));
                cmd.Parameters.AddWithValue("$op", contract.OperationId.ToString("D"));
                cmd.Parameters.AddWithValue("$kind", reprint is null ? "ORIGINAL" : "COPY");
                cmd.Parameters.AddWithValue("$reason", (object?)reason ?? DBNull.Value);
                cmd.Parameters.AddWithValue("$at", DateTimeOffset.UtcNow.ToString("O"));
                cmd.ExecuteNonQuery(); tx.Commit();
            }
            string final;
            try
            {
                // WaitAsync stops only the waiting, not the submission. After a TimeoutException
                // the task stays in _outstanding and keeps the next call BUSY_UNKNOWN until it
                // finishes.
                _outstanding = _printer.Submit(attempt, text);
                final = await _outstanding.WaitAsync(_timeout) switch
                {
                    ReceiptSubmission.Submitted => "SUBMITTED",
                    ReceiptSubmission.Unavailable => "UNAVAILABLE",
                    _ => "UNKNOWN"
                };
            }
            catch (TimeoutException) { final = "TIMEOUT_UNKNOWN"; }
            catch (Exception) { final = "UNKNOWN"; }
            // This update runs outside the earlier transaction. It overwrites PRINTING with the
            // final state for this attempt id only.
            using var update = db.CreateCommand();
            update.CommandText = "UPDATE tester_print_attempts SET state=$state WHERE id=$id";
            update.Parameters.AddWithValue("$state", final);
            update.Parameters.AddWithValue("$id", attempt.ToString("D"));
            update.ExecuteNonQuery();
            Smoke.Event("TESTER_RECEIPT_ATTEMPT", new { attempt, result = final, reprint = reprint is not null });
            return final;
        }
        finally { _singleFlight.Release(); }
    }
    private sealed class FilePrinter : ITesterReceiptPrinter
    {
        public async Task<ReceiptSubmission> Submit(Guid attempt, string text)
        {
            // Each attempt gets its own spool file named by its GUID. CreateNew throws if that
            // file already exists, and Print turns the throw into UNKNOWN.
            var root = Path.Combine(CandidatePaths.Root, "tester-receipt-spool"); Directory.CreateDirectory(root);
            var path = Path.Combine(root, $"{attempt:N}.txt"); QaStore.CheckQaPath(path);
            await using var file = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.Read);
            // Flush(true) forces the bytes to disk before the attempt is reported as Submitted.
            await file.WriteAsync(System.Text.Encoding.UTF8.GetBytes(text)); file.Flush(true);
            return ReceiptSubmission.Submitted;
        }
    }
    private sealed class NamedPrinter(TesterPrinterApproval approval) : ITesterReceiptPrinter
    {
        /// <summary>
        /// Runs on the thread pool so the blocking print-queue calls do not hold the caller's
        /// thread.
        /// </summary>
        public Task<ReceiptSubmission> Submit(Guid attempt, string text) => Task.Run(() =>
        {
            approval.Validate();
            using var server = new System.Printing.LocalPrintServer();
            using var queue = server.GetPrintQueue(approval.Queue);
            queue.Refresh();
            const System.Printing.PrintQueueStatus fault = System.Printing.PrintQueueStatus.Paused |
                System.Printing.PrintQueueStatus.Error | System.Printing.PrintQueueStatus.PaperJam |
                System.Printing.PrintQueueStatus.PaperOut | System.Printing.PrintQueueStatus.Offline |
                System.Printing.PrintQueueStatus.UserIntervention;
            // If any fault flag is set after Refresh, the result is Unavailable and nothing is
            // sent to the queue.
            if ((queue.QueueStatus & fault) != 0) return ReceiptSubmission.Unavailable;
            return DorleNix.RawPrinter.SubmitTester(approval, text);
        });
    }
}
internal sealed partial class TesterSaleDelivery : IDisposable
{
    /// <summary>
    /// Shares the operational-qa.db path with TesterReceiptQueue; the delivery rows written here
    /// are what the receipt queue later prints.
    /// </summary>
    readonly string _path; readonly TesterCashContext _context;
    readonly HttpClient _client; readonly Jallavan.Application.IOfflineSyncTransport _transport;
    readonly Jallavan.Infrastructure.ICentralAccessTokenSource _tokens; readonly Func<DateTimeOffset> _now;
    readonly SemaphoreSlim _singleFlight;
    readonly CancellationTokenSource _shutdown;
    public TesterSaleDelivery(string path, TesterCashContext context, HttpClient client,
        Jallavan.Application.IOfflineSyncTransport transport, Jallavan.Infrastructure.ICentralAccessTokenSource tokens,
        Func<DateTimeOffset> now)
    {
        _path = path; _context = context; _client = client; _transport = transport; _tokens = tokens; _now = now;
        _singleFlight = new(1);
        _shutdown = new();
    }
    /// <summary>
    /// One HttpClient and one transport session serve both the sync transport and the token source,
    /// so requests share the same authentication.
    /// </summary>
    internal static TesterSaleDelivery Create(TesterCashContext context, ICatalogueTokenProvider session)
    {
        var client = TesterTransportSession.CreateClient();
        var transportSession = new TesterTransportSession(context, session);
        return new(Path.Combine(CandidatePaths.Root, "operational-qa.db"), context, client,
            new Jallavan.Infrastructure.HttpOfflineSyncTransport(client, transportSession, transportSession),
            transportSession, () => DateTimeOffset.UtcNow);
    }
    /// <summary>
    /// Rejects payloads over 131,072 UTF-8 bytes before touching the store. New rows start as
    /// PENDING with next_attempt 0 and a null cursor. A repeated sale id or operation id breaks the
    /// primary key or the unique constraint.
    /// </summary>
    internal static void Enqueue(Jallavan.QaCheckout.QaStore store, string saleId, Jallavan.Application.OfflineCashSaleContract sale)
    {
        var payload = sale.CanonicalJson();
        if (Encoding.UTF8.GetByteCount(payload) > 131_072)
            throw new InvalidDataException("TESTER_SALE_PAYLOAD_TOO_LARGE");
        store.Exec("""
CREATE TABLE IF NOT EXISTS tester_delivery(sale_id TEXT PRIMARY KEY, operation_id TEXT NOT NULL UNIQUE,
payload TEXT NOT NULL, digest TEXT NOT NULL, next_attempt INTEGER NOT NULL DEFAULT 0,
status TEXT NOT NULL DEFAULT 'PENDING', cursor INTEGER, reason TEXT);
""");
        store.Exec("INSERT INTO tester_delivery(sale_id,operation_id,payload,digest) VALUES($id,$operation,$payload,$digest)",
            ("$id", saleId), ("$operation", sale.OperationId.ToString("D")), ("$payload", payload), ("$digest", QaStore.Hash(payload)));
    }
    internal async Task Reconcile(Guid operation)
    {
        QaStore.CheckQaPath(_path);
        // Opens the database read-only: reconciliation checks the local ACKED row but never
        // changes it.
        var builder = new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = _path, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false };
        using var db = new Microsoft.Data.Sqlite.SqliteConnection(builder.ToString()); db.Open();
        using var query = db.CreateCommand();
        query.CommandText = "SELECT payload,cursor,digest FROM tester_delivery WHERE operation_id=$operation AND status='ACKED'";
        query.Parameters.AddWithValue("$operation", operation.ToString("D"));
        using var reader = query.ExecuteReader();
        // Only rows the central service has acknowledged can be reconciled; PENDING rows and
        // unknown operations both throw here.
        if (!reader.Read()) throw new InvalidDataException("TESTER_RECONCILIATION_REQUIRES_ACK");
        var payload = reader.GetString(0); var cursor = reader.GetInt64(1);
        var sale = Jallavan.Application.OfflineCashSaleContract.Parse(payload);
        var scope = _context.Scope;
        // A positive cursor is required because the pull request asks for the page after cursor -
        // 1.
        if (cursor <= 0 || QaStore.Hash(payload) != reader.GetString(2) || sale.OperationId != operation
            || sale.TenantId != scope.TenantId || sale.StoreId != scope.StoreId || sale.TerminalId != scope.TerminalId
            || sale.DeviceId != scope.DeviceId || sale.CashSessionId != _context.CashSessionId || sale.Actor != scope.OperatorId.ToString("D"))
            throw new InvalidDataException("TESTER_RECONCILIATION_SCOPE_MISMATCH");
        reader.Close();
        var token = await _tokens.GetAccessTokenAsync(_shutdown.Token);
        if (string.IsNullOrWhiteSpace(token)) throw new UnauthorizedAccessException("TESTER_SESSION_REQUIRED");
        using var request = new HttpRequestMessage(HttpMethod.Get,
            "/api/v1/sync/pull?pageSize=1&cursor=" + Uri.EscapeDataString(
                Convert.ToBase64String(Encoding.ASCII.GetBytes("v1:" + (cursor - 1).ToString(System.Globalization.CultureInfo.InvariantCulture)))));
        request.Headers.Authorization = new System.Net.Http.Headers.AuthenticationHeaderValue("Bearer", token);
        request.Headers.Add("X-Jallavan-Sync-Protocol", "1");
        using var response = await _client.SendAsync(request, _shutdown.Token);
        response.EnsureSuccessStatusCode();
        var page = await response.Content.ReadFromJsonAsync<Jallavan.Application.SyncPullPage>(_shutdown.Token)
            ?? throw new InvalidDataException("TESTER_CENTRAL_SALE_CHANGE_NOT_VERIFIED");
        // The next cursor must decode to the local cursor, and the page must hold exactly one item
        // and not ask for a resync; anything else counts as unverified.
        if (page.RequiresResync || Jallavan.Application.CentralSyncProtocol.DecodeCursor(page.NextCursor) != cursor || page.Items is not { Count: 1 } items)
            throw new InvalidDataException("TESTER_CENTRAL_SALE_CHANGE_NOT_VERIFIED");
        var item = items[0];
        // The central change must be a SALE with the same sequence, operation, sale id and origin
        // store, terminal and device as the local record.
        if (item.Sequence != cursor || item.RecordKind != "SALE" || item.OperationId != operation || item.EntityId != sale.SaleId
            || item.OriginStoreId != scope.StoreId || item.OriginTerminalId != scope.TerminalId
            || item.OriginDeviceId != scope.DeviceId)
            throw new InvalidDataException("TESTER_CENTRAL_SALE_CHANGE_NOT_VERIFIED");
        using var changePayload = JsonDocument.Parse(item.PayloadJson);
        var p = changePayload.RootElement;
        // The receipt id, payment id and final total must match the local sale, and any central
        // inventory conflict fails reconciliation.
        if (p.GetProperty("ReceiptId").GetGuid() != sale.ReceiptId
            || p.GetProperty("PaymentId").GetGuid() != sale.PaymentId
            || p.GetProperty("FinalPayableTotal").GetDecimal() != sale.FinalPayableTotal
            || p.GetProperty("InventoryConflict").GetBoolean())
            throw new InvalidDataException("TESTER_CENTRAL_SALE_RECONCILIATION_MISMATCH");
        var anchors = p.GetProperty("InventoryAnchors");
        var localProducts = sale.Lines.Select(line => line.ProductId).ToHashSet();
        var seen = new HashSet<Guid>();
        foreach (var anchor in anchors.EnumerateArray())
        {
            var product = anchor.GetProperty("ProductId").GetGuid();
            // Each anchor must name a product on a local line, appear only once and carry a
            // positive projection version. Reading Quantity as a decimal makes a bad quantity
            // throw.
            if (!localProducts.Contains(product) || !seen.Add(product)
                || anchor.GetProperty("InventoryProjectionVersion").GetInt64() <= 0)
                throw new InvalidDataException("TESTER_CENTRAL_STOCK_ANCHOR_INVALID");
            _ = anchor.GetProperty("Quantity").GetDecimal();
        }
        // StockComplete is true only when every locally sold product has an anchor. For example, a
        // two-product sale with one anchor writes false.
        await File.WriteAllTextAsync(Path.Combine(CandidatePaths.Root,
            $"tester-reconciliation-{operation:N}.json"), JsonSerializer.Serialize(new {
                Operation = operation, Sale = sale.SaleId, Receipt = sale.ReceiptId,
                Cursor = cursor, InventoryAnchors = anchors,
                StockComplete = seen.SetEquals(localProducts) }), _shutdown.Token);
    }
    /// <summary>
    /// Cancelling _shutdown aborts any token fetch, HTTP call or file write still running in
    /// Reconcile before the shared client is disposed.
    /// </summary>
    public void Dispose() { _shutdown.Cancel(); _client.Dispose(); }
}
