/*
 * Keeps a per-device sale store on local disk and sends sales to a central service through the
 * catalogue bridge's command calls. The constructor takes an exclusive lock file, may copy older
 * QA state from a matching updater run, and loads the cached central history keyed by central sale
 * id. A commit first writes the sale to pending.json, then calls the bridge. Only an accepted,
 * matching response writes a receipt file and deletes the pending file; a rejected response
 * deletes it too, while any other failure leaves it for recovery. commitGate serialises commit and
 * recovery, so at most one pending sale is being sent at a time.
 */
using System.Text.Json;
using DorleNix;

namespace Jallavan.M2;

internal sealed class CentralQaSales : IDisposable
{
    internal CentralQaSales(CentralQaCatalogue bridge, CentralQaCatalogue.Scope scope)
    {
        this.bridge = bridge;
        this.scope = scope;
        // Starts from the bridge's StartedFromCache flag and can be changed later; CommitCoreAsync
        // refuses new sales while it is false.
        UseLocalSales = bridge.StartedFromCache;
        Directory.CreateDirectory(Root);
        // FileShare.None makes a second instance for the same device id fail here with an
        // IOException; the lock is held until Dispose.
        terminalLock = new FileStream(Path.Combine(Root, "terminal.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        try
        {
            // The legacy restore and the history load share the try block, so any failure releases
            // the lock before the exception is rethrown.
            RestoreLegacyState();
            if (File.Exists(HistoryPath))
            {
                foreach (var sale in JsonSerializer.Deserialize<SaleRecord[]>(File.ReadAllText(HistoryPath)) ?? [])
                {
                    // Entries without a central sale id are skipped. A duplicate id makes
                    // Dictionary.Add throw, which aborts construction.
                    if (sale.CentralSaleId is { } centralSaleId)
                    {
                        history.Add(centralSaleId, sale);
                    }
                }
            }
        }
        catch
        {
            terminalLock.Dispose();
            throw;
        }
    }

    public void Dispose() => terminalLock.Dispose();

    private void RestoreLegacyState()
    {
        // The state directory is created only when a matching run is found, so with no match the
        // search repeats on every start.
        if (Directory.Exists(StateDirectory))
        {
            return;
        }

        // The updater's folder exists only where the QA installer ran.
        foreach (var run in new[] { Path.Combine(
                     Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                     "JALLAVAN",
                     "POS-QA-Central") }.Where(Directory.Exists)
                     .SelectMany(static root => Directory.EnumerateDirectories(root, "qa-central-sync-*"))
                     .Select(static path => Path.Combine(path, "app", "qa-runs"))
                     .Where(Directory.Exists)
                     .SelectMany(path => Directory.EnumerateDirectories(path, "qa-*"))
                     .OrderByDescending(Path.GetFileName))
        {
            // Runs are visited newest first by folder name. A run qualifies when any journal line
            // carrying the marker parses to a TerminalCode equal to this scope's. A malformed
            // marker line throws out of the constructor.
            var journal = Path.Combine(run, "ui-journal.jsonl");
            if (!File.Exists(journal) ||
                !File.ReadLines(journal)
                    .Where(line => line.Contains("CENTRAL_QA_CATALOGUE_LOADED", StringComparison.Ordinal))
                    .Any(line =>
                    {
                        using var document = JsonDocument.Parse(line);
                        return document.RootElement.GetProperty("Detail").GetProperty("TerminalCode").GetString() == scope.TerminalCode;
                    }))
            {
                continue;
            }

            // Only the first qualifying run is copied, because of the return below. The directory
            // is new and empty, so File.Copy without overwrite cannot collide.
            Directory.CreateDirectory(StateDirectory);
            foreach (var fileName in new[] { "held-carts.json", "deleted-carts.json", "categories.json" })
            {
                var source = Path.Combine(run, fileName);
                if (File.Exists(source))
                {
                    File.Copy(source, Path.Combine(StateDirectory, fileName));
                }
            }

            return;
        }
    }

    private string HistoryPath => Path.Combine(Root, "central-history.json");
    internal string StateDirectory => Path.Combine(Root, "state");

    /// <summary>
    /// The device id in "N" format (32 hex digits, no hyphens) keeps each device's files apart.
    /// </summary>
    private string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS-Live", "sales", scope.DeviceId.ToString("N"));

    private string PendingPath => Path.Combine(Root, "pending.json");
    /// <summary>
    /// A pending sale exists exactly when pending.json is on disk; nothing is cached in memory.
    /// </summary>
    internal bool HasPending => File.Exists(PendingPath);
    internal bool UseLocalSales { get; set; }

    internal async Task<SaleRecord?> RecoverLocalPendingAsync()
    {
        await commitGate.WaitAsync();
        try
        {
            var pending = HasPending ? ReadPending() : null;
            // Only a pending sale created in local mode is resent here. Otherwise null is returned
            // and the file stays for RecoverAsync.
            return pending?.Local == true ? await SendAsync(pending) : null;
        }
        finally
        {
            commitGate.Release();
        }
    }

    internal Task<LocalInventory[]> ReadLocalInventoryAsync() =>
        bridge.CallCommandAsync<LocalInventory[]>("--qa-local-inventory", new { scope });

    internal Task<OfflineDrain> DrainOfflineAsync() =>
        bridge.CallCommandAsync<OfflineDrain>("--qa-drain-offline", new { scope });

    internal IReadOnlyList<SaleRecord> Receipts()
    {
        // Confirmed receipts come from every receipt file, each deserialised independently.
        var confirmed = Directory.EnumerateFiles(Root, "receipt-*.json")
            .Select(path => JsonSerializer.Deserialize<SaleRecord>(File.ReadAllText(path)))
            .ToArray();
        foreach (var sale in confirmed)
        {
            // A receipt whose central id is already in history is treated as synced, and it
            // borrows the official store header if it has none.
            if (sale.CentralSaleId is { } centralSaleId && history.TryGetValue(centralSaleId, out var official))
            {
                sale.PendingOfflineSync = false;
                sale.ReceiptStoreHeader ??= official.ReceiptStoreHeader;
            }
        }

        // Confirmed receipts come first, so GroupBy's First keeps the local copy when history
        // holds the same terminal and receipt number. Example: a receipt file and a history entry
        // both keyed ("T1", "0005") yield only the receipt file's record, with its offline flag
        // cleared above.
        return confirmed.Concat(history.Values)
            .GroupBy(sale => (sale.TerminalId, sale.Id))
            .Select(group => group.First())
            .OrderByDescending(sale => sale.CreatedAt)
            .ToArray()!;
    }

    internal async Task<(bool Found, bool More)> RefreshHistoryAsync()
    {
        // The ids already cached are passed as knownSaleIds. The More flag in the returned tuple
        // tells the caller whether to ask again.
        var response = await bridge.CallCommandAsync<HistoryPage>("--qa-sale-history", new
        {
            scope,
            knownSaleIds = history.Keys.ToArray()
        });
        if (response.Receipts.Length == 0) return (false, false);
        // Changes are built on a copy and written to disk first, so the in-memory history is
        // updated only after the file write succeeds.
        var updated = new Dictionary<Guid, SaleRecord>(history);
        // Receipts has already grouped by this key, so ToDictionary cannot hit a duplicate. Local
        // receipts supply cashier name, cash received and change, which the history receipt does
        // not carry.
        var existing = Receipts().ToDictionary(sale => (sale.TerminalId, sale.Id));
        foreach (var receipt in response.Receipts)
        {
            existing.TryGetValue((receipt.TerminalCode, receipt.ReceiptNumber), out var local);
            // Payment codes CASH, CARD and TRANSFER map to the same labels the commit path maps
            // back; any other code is kept as sent. Subtotal adds the DRS total to the merchandise
            // total, for example 1000 + 50 = 1050.
            updated[receipt.SaleId] = new SaleRecord
            {
                Id = receipt.ReceiptNumber,
                CentralSaleId = receipt.SaleId,
                TerminalId = receipt.TerminalCode,
                CreatedAt = receipt.LocalOccurrence,
                EmployeeName = local?.EmployeeName ?? receipt.OperatorReference ?? "",
                PaymentMethod = receipt.Payment == "CASH" ? "Készpénz" : receipt.Payment == "CARD" ? "Bankkártya" : receipt.Payment == "TRANSFER" ? "Átutalás" : receipt.Payment,
                Total = receipt.FinalPayableTotal,
                Subtotal = receipt.MerchandisePayableTotal + receipt.DrsTotal,
                RoundingAdjustment = receipt.RoundingAdjustment,
                CashReceived = local?.CashReceived ?? 0m,
                Change = local?.Change ?? 0m,
                ReceiptStoreHeader = new[] { receipt.StoreDisplayName, receipt.LegalBusinessName, receipt.Address, "Adószám: " + receipt.TaxNumber, receipt.Contact ?? "" }
                    .Where(x => x.Length > 0).ToArray(),
                ReceiptFooter = receipt.Footer,
                Lines = receipt.Lines.Select(line => new CartLine
                {
                    Name = line.Name,
                    Ean = line.Barcode ?? "",
                    IsDrs = line.Drs,
                    OriginalPrice = line.BasePrice,
                    Quantity = (int)Math.Clamp(line.Quantity, int.MinValue, int.MaxValue),
                    ReceiptQuantity = line.Quantity,
                    ReceiptLineTotal = line.Total
                }).ToList()
            };
        }
        WriteJson(HistoryPath, updated.Values.ToArray(), true);
        foreach (var sale in updated)
        {
            history[sale.Key] = sale.Value;
        }
        return (true, response.More);
    }

    internal async Task<SaleRecord> CommitAsync(SaleRecord draft)
    {
        // Transfer payments are refused before the gate is taken.
        if (draft.PaymentMethod == "Átutalás") throw new InvalidOperationException("INVOICE_TRANSFER_TRIAL_ONLY");
        await commitGate.WaitAsync();
        try
        {
            return await CommitCoreAsync(draft);
        }
        finally
        {
            commitGate.Release();
        }
    }

    private async Task<SaleRecord> CommitCoreAsync(SaleRecord draft)
    {
        var pending = HasPending ? ReadPending() : null;
        if (pending is not null)
        {
            // A pending sale must match the new draft on id, payment method, total and cash
            // received. A match resends the stored Pending, so a retry reuses the same OperationId
            // instead of minting a new one.
            if (pending.Draft.Id != draft.Id || pending.Draft.PaymentMethod != draft.PaymentMethod ||
                pending.Draft.Total != draft.Total || pending.Draft.CashReceived != draft.CashReceived)
            {
                throw new InvalidDataException("Đơn trước còn chờ xác nhận. Chọn Khôi phục đơn chờ trong menu.");
            }

            return await SendAsync(pending);
        }

        // A refund is any non-DRS line that is a return or has a negative price. Only then may the
        // total be exactly zero.
        var hasRefund = draft.Lines.Any(line => !line.IsDrs && (line.IsReturn || line.OriginalPrice < 0));
        if (!UseLocalSales) throw new InvalidDataException("POS đang chuẩn bị dữ liệu bán offline. Đợi trạng thái Đã chuẩn bị bán offline rồi chốt lại đơn.");
        var lines = SubmissionLines(draft);
        // Accepted range: total of at least 0, nonzero unless a refund is present, and 1 to 200
        // non-DRS lines.
        if (draft.Total < 0m || (!hasRefund && draft.Total == 0m) || lines.Length is 0 or > 200)
        {
            throw new InvalidDataException("Đơn đổi hàng phải có hàng lấy, tổng ít nhất 0 Ft và tối đa 200 dòng hàng.");
        }
        // Called before the draft is captured into Pending, so whatever it sets is persisted in
        // pending.json.
        PosPreferences.StampReceipt(draft);
        var submission = new Submission(Guid.NewGuid(), draft.PaymentMethod == "Átutalás" ? "TRANSFER" : draft.PaymentMethod == "Készpénz" ? "CASH" : "CARD", draft.Total, lines, draft.EmployeeName) { InvoiceOperationId = draft.InvoiceTestOperationId, TransferDueOn = draft.PaymentMethod == "Átutalás" ? draft.InvoiceDueOn : null };
        var next = new Pending(scope, submission, draft, UseLocalSales);
        Directory.CreateDirectory(Root);
        // overwrite is false, so the move throws if a pending file appeared meanwhile, rather than
        // replacing it.
        WriteJson(PendingPath, next, false);
        return await SendAsync(next);
    }

    private static Line[] SubmissionLines(SaleRecord draft) =>
        draft.Lines.Where(line => !line.IsDrs).Select(line =>
        {
            // Negative-price lines get 0%. Returns and lines with their own discount use the line
            // discount; all others use the cart discount. Example: with a cart discount of 10, a
            // plain line gets 10, a line at 20 gets 20, and a return at 0 gets 0. Any value above
            // 50 fails the whole submission.
            var discount = line.OriginalPrice < 0m ? 0m : line.IsReturn || line.DiscountPercent > 0m ? line.DiscountPercent : draft.CartDiscountPercent;
            if (discount > 50m) throw new InvalidDataException("Central hỗ trợ giảm tối đa 50% khi chốt đơn.");
            // "OPEN:" lines send the name as type, category and display name, plus their own price
            // and a null barcode. All other lines send only the EAN, with those fields null.
            return line.Ean.StartsWith("OPEN:", StringComparison.Ordinal)
                ? new Line(null, line.Quantity, line.Name, line.Name, line.Name, line.OriginalPrice, line.IsAgeRestricted, discount)
                : new Line(line.Ean, line.Quantity, null, null, null, null, line.IsAgeRestricted, discount);
        }).ToArray();

    internal async Task AttachInvoiceAsync(Guid operation, Guid sale)
    {
        await bridge.InvoiceTestsAsync(scope, "ATTACH_COMMITTED", new(
            operation,
            Guid.Empty,
            0,
            "PAYMENT",
            "",
            sale));
    }

    /// <summary>
    /// Builds the same payload shape as a commit, but under the caller's operation id and without
    /// invoice fields. Nothing is written to disk.
    /// </summary>
    internal object TrialSubmission(SaleRecord draft, Guid operation) => new Submission(
        operation,
        draft.PaymentMethod == "Átutalás" ? "TRANSFER" : draft.PaymentMethod == "Készpénz" ? "CASH" : "CARD",
        draft.Total,
        SubmissionLines(draft),
        draft.EmployeeName);

    internal Task<SaleRecord> RecoverAsync()
    {
        return RecoverCoreAsync();

        async Task<SaleRecord> RecoverCoreAsync()
        {
            await commitGate.WaitAsync();
            try
            {
                // With no pending file, ReadPending's File.ReadAllText throws
                // FileNotFoundException while the gate is held; finally still releases it.
                return await SendAsync(ReadPending());
            }
            finally
            {
                commitGate.Release();
            }
        }
    }

    private Pending ReadPending()
    {
        var pending = JsonSerializer.Deserialize<Pending>(File.ReadAllText(PendingPath))
                      ?? throw new InvalidDataException("Đơn chờ không khớp với thiết bị đang kích hoạt.");
        // Record equality rejects a pending file written under a different scope.
        if (pending.Scope != scope)
        {
            throw new InvalidDataException("Đơn chờ không khớp với thiết bị đang kích hoạt.");
        }

        return pending;
    }

    private async Task<SaleRecord> SendAsync(Pending pending)
    {
        var response = await bridge.CallCommandAsync<Result>("--qa-commit-sale", pending);
        if (response.Error is not null)
        {
            // Only an explicit rejection deletes the pending file, which lets a new commit
            // proceed. Other errors keep it for a retry.
            if (response.Rejected)
            {
                File.Delete(PendingPath);
            }
            throw new InvalidDataException(response.Error);
        }

        // The response must carry a receipt number and a sale id, and must agree with the pending
        // sale on the local flag and the total. Otherwise the pending file stays.
        if (string.IsNullOrWhiteSpace(response.ReceiptNumber) || response.SaleId is null || response.Local != pending.Local || response.FinalPayableTotal != pending.Draft.Total)
        {
            throw new InvalidDataException("Central trả về biên lai không khớp. Đơn vẫn đang chờ xác nhận.");
        }
        var draft = pending.Draft;
        draft.Id = response.ReceiptNumber;
        if (response.LocalOccurrence is { } occurrence)
        {
            draft.ReceiptOccurrence = occurrence;
            draft.CreatedAt = occurrence;
        }
        draft.CentralSaleId = response.SaleId;
        draft.PendingOfflineSync = pending.Local;
        // A zero-total sale with a refund line is relabelled as an exchange.
        if (draft.Total == 0m && draft.Lines.Any(line => !line.IsDrs && (line.IsReturn || line.OriginalPrice < 0m)))
        {
            draft.PaymentMethod = "Csere";
        }
        // The receipt file is named by operation id and overwritten, and it is written before the
        // pending file is deleted. A resend after a crash between these two steps therefore
        // rewrites the same receipt file.
        WriteJson(Path.Combine(Root, $"receipt-{pending.Submission.OperationId:N}.json"), draft, true);
        File.Delete(PendingPath);
        return draft;
    }

    private static void WriteJson<T>(string path, T value, bool overwrite)
    {
        // A random suffix keeps concurrent writers to the same path from sharing a temporary file.
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            using (var stream = File.Create(temporary))
            {
                JsonSerializer.Serialize(stream, value);
                // Flush(true) forces the bytes to disk before the move makes them visible under
                // the real name.
                stream.Flush(true);
            }

            File.Move(temporary, path, overwrite);
        }
        finally
        {
            // After a successful move the temporary file no longer exists, and File.Delete ignores
            // a missing file. After a failure this removes the partial file.
            File.Delete(temporary);
        }
    }

    internal sealed record Line(
        string? Barcode,
        decimal Quantity,
        string? OpenItemType = null,
        string? OpenItemCategory = null,
        string? DisplayName = null,
        decimal? UnitPriceBrutto = null,
        bool AgeRestricted = false,
        decimal? DiscountPercent = null);
    private sealed record Submission(
        Guid OperationId,
        string PaymentMethod,
        decimal ExpectedFinalPayableTotal,
        Line[] Lines,
        string? OperatorReference = null)
    {
        /// <summary>
        /// Invoice fields are left out of the JSON when null, so ordinary sales carry neither key.
        /// </summary>
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public Guid? InvoiceOperationId { get; init; }
        [System.Text.Json.Serialization.JsonIgnore(Condition = System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]
        public DateOnly? TransferDueOn { get; init; }
    }
    /// <summary>
    /// The same record is stored as pending.json and sent as the commit payload.
    /// </summary>
    private sealed record Pending(CentralQaCatalogue.Scope Scope, Submission Submission, SaleRecord Draft, bool Local = false);
    internal sealed record Result(string ReceiptNumber, decimal FinalPayableTotal, string? Error, bool Rejected = false, Guid? SaleId = null, bool Local = false, DateTime? LocalOccurrence = null);
    private sealed record HistoryLine(string Name, string? Barcode, decimal Quantity, decimal BasePrice, decimal Total, bool Drs);
    private sealed record HistoryReceipt(
        Guid SaleId,
        string ReceiptNumber,
        string TerminalCode,
        DateTime LocalOccurrence,
        string? OperatorReference,
        string Payment,
        decimal FinalPayableTotal,
        decimal MerchandisePayableTotal,
        decimal DrsTotal,
        decimal RoundingAdjustment,
        string LegalBusinessName,
        string StoreDisplayName,
        string Address,
        string TaxNumber,
        HistoryLine[] Lines,
        string? Footer = null,
        string? Contact = null);
    private sealed record HistoryPage(bool More, HistoryReceipt[] Receipts);
    internal sealed record LocalInventory(Guid ProductId, decimal Quantity, long Version, long Revision);
    internal sealed record CatalogueSummary(int Pending, int Conflicts, string? LastError);
    internal sealed record OfflineDrain(int Attempted, OfflineSummary Summary, LocalInventory[]? Inventory = null, CatalogueSummary? Catalogue = null, CentralQaCatalogue.Saved[]? Products = null);
    internal sealed record OfflineSummary(int Pending, int RetryDelayed, int AuthBlocked, int Conflicts, int Rejected, int RemediationBlocked);

    private readonly CentralQaCatalogue bridge;
    private readonly CentralQaCatalogue.Scope scope;
    private readonly FileStream terminalLock;
    private readonly Dictionary<Guid, SaleRecord> history = [];
    /// <summary>
    /// A single permit, so commit and recovery never run concurrently on one instance.
    /// </summary>
    private readonly SemaphoreSlim commitGate = new(1, 1);
}
