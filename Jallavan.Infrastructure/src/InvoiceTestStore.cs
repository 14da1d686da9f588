/*
 * Keeps invoice documents and their payment receipts in a SQLite file, with every row scoped to a
 * store id. The constructor creates or upgrades the schema, and each method then opens its own
 * short-lived connection. A document is inserted once by Begin and then moved between states by
 * Change, which writes only if the stored state is one the caller expects. Get can check a
 * caller's fingerprint against the stored one. Mode, either "TEST_ONLY" or "LIVE", decides which
 * states count as receivables, which documents the overview reads, and which payment path is
 * allowed.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

public sealed class InvoiceTestStore
{
    /// <summary>
    /// SQLite file path. No connection is kept open between calls, so every method reopens the file
    /// from this path.
    /// </summary>
    private readonly string path;

    /// <summary>
    /// Validated in the constructor to be exactly "TEST_ONLY" or "LIVE" and never changed
    /// afterwards.
    /// </summary>
    public string Mode { get; }

    /// <summary>
    /// Without an explicit mode the store runs as "TEST_ONLY".
    /// </summary>
    public InvoiceTestStore(string path) : this(path, "TEST_ONLY")
    {
    }

    public InvoiceTestStore(string path, string mode)
    {
        // Checked before any directory or database is touched, so a bad mode leaves nothing behind
        // on disk.
        if (!(mode == "TEST_ONLY" || mode == "LIVE"))
            throw new ArgumentException("INVOICE_MODE_INVALID");
        Mode = mode;
        this.path = path;
        // Creates the parent folder so that opening the connection can create the database file
        // there.
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var connection = Open();
        using var command = connection.CreateCommand();
        // WAL journal mode is recorded in the database file itself. A new database already gets
        // source_sale from this statement.
        command.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS documents(operation TEXT PRIMARY KEY,store TEXT NOT NULL,device TEXT NOT NULL,fingerprint TEXT NOT NULL,json TEXT NOT NULL,pdf BLOB,cancel_pdf BLOB,source_sale TEXT);";
        command.ExecuteNonQuery();
        // CREATE TABLE IF NOT EXISTS leaves an existing table as it is. A documents table without
        // source_sale therefore gets the column added here, before the index below refers to it.
        command.CommandText = "SELECT COUNT(*) FROM pragma_table_info('documents') WHERE name='source_sale'";
        if (Convert.ToInt32(command.ExecuteScalar()) == 0)
        {
            command.CommandText = "ALTER TABLE documents ADD COLUMN source_sale TEXT";
            command.ExecuteNonQuery();
        }
        // Partial unique index allowing at most one document per (store, source sale). Rows with a
        // null source_sale are not constrained, so any number of them can exist.
        command.CommandText = "CREATE UNIQUE INDEX IF NOT EXISTS invoice_source_once ON documents(store,source_sale) WHERE source_sale IS NOT NULL";
        command.ExecuteNonQuery();
        InitializePayments();
    }

    private void InitializePayments()
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The primary key allows one payment per invoice in a store. UNIQUE(store,operation) stops
        // one payment operation id from being used for a second invoice.
        command.CommandText = "CREATE TABLE IF NOT EXISTS invoice_payments(store TEXT NOT NULL,invoice TEXT NOT NULL,operation TEXT NOT NULL,json TEXT NOT NULL,PRIMARY KEY(store,invoice),UNIQUE(store,operation));";
        command.ExecuteNonQuery();
    }

    private SqliteConnection Open()
    {
        // DefaultTimeout sets the default command timeout for commands on this connection to 5
        // seconds.
        var connection = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = path, DefaultTimeout = 5 }.ToString());
        connection.Open();
        return connection;
    }

    public InvoiceReceivable[] Receivables(Guid store) => ReadReceivables(store, null);

    /// <summary>
    /// A null operations array reads every matching receivable of the store. Otherwise only the
    /// listed document operations are read.
    /// </summary>
    private InvoiceReceivable[] ReadReceivables(Guid store, Guid[]? operations)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // The LEFT JOIN keeps unpaid invoices, which come back with a null payment column. Only
        // TRANSFER invoices are read, newest inserted first.
        command.CommandText = "SELECT d.json,p.json FROM documents d LEFT JOIN invoice_payments p ON p.store=d.store AND p.invoice=d.operation WHERE d.store=$s AND json_extract(d.json,'$.Payment')='TRANSFER' AND json_extract(d.json,'$.State') IN ('READY','CANCELLING','CANCEL_UNKNOWN') ORDER BY d.rowid DESC";
        // LIVE widens the accepted states with SENDING, UNKNOWN and REJECTED, done by text
        // replacement on the fixed state list.
        if (Mode == "LIVE")
            command.CommandText = command.CommandText.Replace("('READY','CANCELLING','CANCEL_UNKNOWN')", "('READY','CANCELLING','CANCEL_UNKNOWN','SENDING','UNKNOWN','REJECTED')");
        command.Parameters.AddWithValue("$s", store.ToString());
        if (operations != null)
        {
            // The filter is spliced in before ORDER BY. The ids travel as one JSON array parameter
            // that json_each expands, so any count uses a single parameter, and an empty array
            // yields no rows.
            command.CommandText = command.CommandText.Replace("ORDER BY d.rowid", "AND d.operation IN (SELECT value FROM json_each($ids)) ORDER BY d.rowid");
            command.Parameters.AddWithValue("$ids", JsonSerializer.Serialize(operations.Select(x => x.ToString())));
        }
        using var reader = command.ExecuteReader();
        var result = new List<InvoiceReceivable>();
        while (reader.Read())
        {
            var doc = JsonSerializer.Deserialize<InvoiceTestDocument>(reader.GetString(0))!;
            var payment = reader.IsDBNull(1) ? null : JsonSerializer.Deserialize<InvoicePaymentReceipt>(reader.GetString(1));
            // Unnumbered documents are skipped. In LIVE they are still kept when tied to a source
            // sale: a null number with a SourceSaleId passes in LIVE but is always skipped in
            // TEST_ONLY.
            if (doc.InvoiceNumber == null && (Mode != "LIVE" || !doc.SourceSaleId.HasValue))
                continue;
            // Zero or negative totals are dropped. Outstanding equals the full total when no
            // payment row joined and 0 otherwise, and a missing number is shown as "—".
            if (doc.Total > 0m)
                result.Add(new InvoiceReceivable(doc.OperationId, doc.Customer.Id, doc.Customer.Name, doc.InvoiceNumber ?? "—", doc.CreatedAtUtc, doc.DueOn, doc.Total, payment is null ? doc.Total : 0m, doc.State, payment));
        }
        return result.ToArray();
    }

    public InvoicePaymentOverview PaymentOverview(Guid store, InvoiceOverviewQuery query)
    {
        // Rejects a range whose start is after its end, or whose years fall outside 2000–2100.
        if (query.From > query.Through || query.From.Year < 2000 || query.Through.Year > 2100)
            throw new ArgumentException("INVOICE_OVERVIEW_RANGE_INVALID");
        // The query days are Budapest calendar days. The upper bound is local midnight after
        // Through, used as an exclusive end, so a one-day query covers 23, 24 or 25 hours across
        // daylight-saving changes.
        var zone = TimeZoneInfo.FindSystemTimeZoneById("Europe/Budapest");
        var fromUtc = TimeZoneInfo.ConvertTimeToUtc(query.From.ToDateTime(TimeOnly.MinValue), zone);
        var toUtc = TimeZoneInfo.ConvertTimeToUtc(query.Through.AddDays(1).ToDateTime(TimeOnly.MinValue), zone);
        using var connection = Open();
        using var command = connection.CreateCommand();
        // julianday turns both sides into numbers, so the stored timestamps and the "O"-formatted
        // bounds are compared as instants rather than as text. In LIVE only TRANSFER documents are
        // counted.
        command.CommandText = "SELECT json FROM documents WHERE store=$s AND julianday(json_extract(json,'$.CreatedAtUtc'))>=julianday($from) AND julianday(json_extract(json,'$.CreatedAtUtc'))<julianday($to)" + (Mode == "LIVE" ? " AND json_extract(json,'$.Payment')='TRANSFER'" : "");
        command.Parameters.AddWithValue("$s", store.ToString());
        command.Parameters.AddWithValue("$from", fromUtc.ToString("O"));
        command.Parameters.AddWithValue("$to", toUtc.ToString("O"));
        var documents = new List<InvoiceTestDocument>();
        using (var reader = command.ExecuteReader())
        {
            while (reader.Read())
                documents.Add(JsonSerializer.Deserialize<InvoiceTestDocument>(reader.GetString(0))!);
        }
        // Receivables are read only for the documents found in the range, under the same state and
        // number filters as Receivables.
        var receivables = ReadReceivables(store, documents.Select(x => x.OperationId).ToArray());
        // Calculate receives the local (unconverted) day bounds, with the same exclusive
        // next-midnight end, together with the LIVE flag.
        var totals = InvoiceOverviewRules.Calculate(documents, receivables, query.From.ToDateTime(TimeOnly.MinValue), query.Through.AddDays(1).ToDateTime(TimeOnly.MinValue), Mode == "LIVE");
        return new InvoicePaymentOverview(Mode, query.From, query.Through, Mode == "LIVE", totals.Cash, totals.Card, totals.Debt, totals.Invoices);
    }

    /// <summary>
    /// Records an already committed bank payment. Allowed only in LIVE, and only for a transfer
    /// invoice tied to a source sale whose total equals the positive amount paid.
    /// </summary>
    public void ImportCommittedBankReceipt(Guid store, InvoicePaymentReceipt receipt)
    {
        if (Mode != "LIVE")
            throw new InvalidOperationException("INVOICE_MODE_MISMATCH");
        var request = receipt.Request;
        // The document is read through Get on its own connection, before the payment transaction
        // starts.
        var doc = Get(store, request.InvoiceOperation) ?? throw new KeyNotFoundException("INVOICE_NOT_FOUND");
        if (doc.Payment != "TRANSFER" || !doc.SourceSaleId.HasValue || doc.Total != request.Amount || request.Amount <= 0m)
            throw new InvalidOperationException("INVOICE_PAYMENT_CONFLICT");
        using var connection = Open();
        // deferred: false starts an immediate transaction, taking the write lock before the
        // lookup, so the check and the insert below cannot interleave with another writer.
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        // Matches either the same invoice or the same payment operation, so both an already paid
        // invoice and a reused operation id are found.
        command.CommandText = "SELECT json FROM invoice_payments WHERE store=$s AND (invoice=$i OR operation=$o)";
        command.Parameters.AddWithValue("$s", store.ToString());
        command.Parameters.AddWithValue("$i", request.InvoiceOperation.ToString());
        command.Parameters.AddWithValue("$o", request.OperationId.ToString());
        if (command.ExecuteScalar() is string existing)
        {
            // An identical receipt counts as a replay and succeeds without writing. Any other
            // receipt on that invoice or operation throws.
            if (JsonSerializer.Deserialize<InvoicePaymentReceipt>(existing) != receipt)
                throw new InvalidOperationException("INVOICE_ALREADY_PAID_OR_OPERATION_REUSED");
            transaction.Commit();
            return;
        }
        command.CommandText = "INSERT INTO invoice_payments(store,invoice,operation,json) VALUES($s,$i,$o,$j)";
        command.Parameters.AddWithValue("$j", JsonSerializer.Serialize(receipt));
        command.ExecuteNonQuery();
        transaction.Commit();
    }

    /// <summary>
    /// Records a payment by hand. Allowed only in TEST_ONLY, and checked in one immediate
    /// transaction like the import.
    /// </summary>
    public InvoicePaymentReceipt ConfirmPayment(DeviceScope scope, InvoicePaymentConfirmation request, DateTimeOffset now)
    {
        if (Mode != "TEST_ONLY")
            throw new InvalidOperationException("INVOICE_PAYMENT_TEST_ONLY");
        // Today's Budapest date, so PaidOn may be today but not a later day.
        var today = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(now, "Europe/Budapest").DateTime);
        if (request.OperationId == Guid.Empty || request.InvoiceOperation == Guid.Empty || request.Amount <= 0m || request.PaidOn > today || string.IsNullOrWhiteSpace(request.Actor) || request.Actor.Length > 200)
            throw new ArgumentException("INVOICE_PAYMENT_INVALID");
        using var connection = Open();
        using var transaction = connection.BeginTransaction(deferred: false);
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT json FROM invoice_payments WHERE store=$s AND (invoice=$i OR operation=$o)";
        command.Parameters.AddWithValue("$s", scope.StoreId.ToString());
        command.Parameters.AddWithValue("$i", request.InvoiceOperation.ToString());
        command.Parameters.AddWithValue("$o", request.OperationId.ToString());
        if (command.ExecuteScalar() is string existing)
        {
            // A replay must carry the same request from the same device. It gets back the stored
            // receipt, with its original timestamp, rather than a new one.
            var previous = JsonSerializer.Deserialize<InvoicePaymentReceipt>(existing)!;
            if (previous.Request != request || previous.DeviceId != scope.DeviceId)
                throw new InvalidOperationException("INVOICE_ALREADY_PAID_OR_OPERATION_REUSED");
            transaction.Commit();
            return previous;
        }
        // Reuses the $s and $i parameters already bound above.
        command.CommandText = "SELECT json FROM documents WHERE store=$s AND operation=$i";
        var doc = JsonSerializer.Deserialize<InvoiceTestDocument>(command.ExecuteScalar() as string ?? throw new KeyNotFoundException("INVOICE_NOT_FOUND"))!;
        // The invoice's issue date as a Budapest calendar day. A payment dated before it is
        // rejected as a conflict.
        var issuedOn = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(doc.CreatedAtUtc, "Europe/Budapest").DateTime);
        if (doc.State != "READY" || doc.Payment != "TRANSFER" || doc.InvoiceNumber == null || request.Amount != doc.Total || request.PaidOn < issuedOn)
            throw new InvalidOperationException("INVOICE_PAYMENT_CONFLICT");
        // The receipt is stamped with the confirming device and the given time, which are what a
        // later replay is compared against.
        var receipt = new InvoicePaymentReceipt(request, scope.DeviceId, now);
        command.CommandText = "INSERT INTO invoice_payments(store,invoice,operation,json) VALUES($s,$i,$o,$j)";
        command.Parameters.AddWithValue("$j", JsonSerializer.Serialize(receipt));
        command.ExecuteNonQuery();
        transaction.Commit();
        return receipt;
    }

    /// <summary>
    /// Returns a SHA-256 hash, as uppercase hex, of a JSON projection of the request. For a plain
    /// printed request (no due date, PRINT delivery, buyer not saved), only the listed fields
    /// count, and the narrowest projection is used when trial source, buyer snapshot, source sale
    /// and receipt reference are all absent. Renaming or reordering these members changes every
    /// fingerprint, so stored rows would no longer match in Get.
    /// </summary>
    public static string Fingerprint(InvoiceTestRequest request)
    {
        byte[] payload;
        if (!request.DueOn.HasValue && request.Delivery == "PRINT" && !request.SaveBuyer)
        {
            if (request.TrialSource is null && request.BuyerSnapshot is null)
            {
                if (!request.SourceSaleId.HasValue && request.ReceiptReference == null)
                    payload = JsonSerializer.SerializeToUtf8Bytes(new { request.OperationId, request.CustomerId, request.CustomerVersion, request.Scenario, request.Payment });
                else
                    payload = JsonSerializer.SerializeToUtf8Bytes(new { request.OperationId, request.CustomerId, request.CustomerVersion, request.Scenario, request.Payment, request.SourceSaleId, request.ReceiptReference });
            }
            else
            {
                payload = JsonSerializer.SerializeToUtf8Bytes(new { request.OperationId, request.CustomerId, request.CustomerVersion, request.Scenario, request.Payment, request.SourceSaleId, request.ReceiptReference, request.TrialSource, request.BuyerSnapshot });
            }
        }
        else
        {
            // Any other request is hashed whole, so a change in any of its serialized fields
            // changes the fingerprint.
            payload = JsonSerializer.SerializeToUtf8Bytes(request);
        }
        return Convert.ToHexString(SHA256.HashData(payload));
    }

    /// <summary>
    /// Returns null when the store has no such operation. With a fingerprint given, a stored row
    /// with a different fingerprint throws instead of being returned; with none given, nothing is
    /// checked.
    /// </summary>
    public InvoiceTestDocument? Get(Guid store, Guid operation, string? fingerprint = null)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT json,fingerprint FROM documents WHERE operation=$o AND store=$s";
        command.Parameters.AddWithValue("$o", operation.ToString());
        command.Parameters.AddWithValue("$s", store.ToString());
        using var reader = command.ExecuteReader();
        if (!reader.Read())
            return null;
        if (fingerprint != null && reader.GetString(1) != fingerprint)
            throw new InvalidOperationException("INVOICE_TEST_OPERATION_REUSED");
        return JsonSerializer.Deserialize<InvoiceTestDocument>(reader.GetString(0));
    }

    /// <summary>
    /// Returns true only when a row was actually inserted. INSERT OR IGNORE gives false both for an
    /// existing operation id and for a source sale that already has a document in this store. Both
    /// PDF columns start out null.
    /// </summary>
    public bool Begin(Guid store, Guid device, string fingerprint, InvoiceTestDocument doc)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "INSERT OR IGNORE INTO documents(operation,store,device,fingerprint,json,source_sale) VALUES($o,$s,$d,$f,$j,$sale)";
        command.Parameters.AddWithValue("$o", doc.OperationId.ToString());
        command.Parameters.AddWithValue("$s", store.ToString());
        command.Parameters.AddWithValue("$d", device.ToString());
        command.Parameters.AddWithValue("$f", fingerprint);
        command.Parameters.AddWithValue("$j", JsonSerializer.Serialize(doc));
        // DBNull is used when there is no source sale, so the row stays outside the unique index.
        command.Parameters.AddWithValue("$sale", doc.SourceSaleId?.ToString() ?? (object)DBNull.Value);
        return command.ExecuteNonQuery() == 1;
    }

    /// <summary>
    /// Compare-and-set on the document state. It returns false when the row is missing or its
    /// current state is not in expected, and otherwise replaces the JSON. A given pdf goes to
    /// cancel_pdf when cancellation is set and to pdf otherwise; a null pdf leaves both stored
    /// blobs unchanged.
    /// </summary>
    public bool Change(Guid store, InvoiceTestDocument doc, string[] expected, byte[]? pdf = null, bool cancellation = false)
    {
        using var connection = Open();
        using var transaction = connection.BeginTransaction();
        using var command = connection.CreateCommand();
        command.Transaction = transaction;
        command.CommandText = "SELECT json FROM documents WHERE operation=$o AND store=$s";
        command.Parameters.AddWithValue("$o", doc.OperationId.ToString());
        command.Parameters.AddWithValue("$s", store.ToString());
        var current = command.ExecuteScalar() as string;
        if (current == null || !expected.Contains(JsonSerializer.Deserialize<InvoiceTestDocument>(current)!.State))
            return false;
        // The column name is always one of two fixed literals; all values go through parameters.
        command.CommandText = "UPDATE documents SET json=$j" + (pdf == null ? "" : cancellation ? ",cancel_pdf=$p" : ",pdf=$p") + " WHERE operation=$o AND store=$s";
        command.Parameters.AddWithValue("$j", JsonSerializer.Serialize(doc));
        if (pdf != null)
            command.Parameters.AddWithValue("$p", pdf);
        command.ExecuteNonQuery();
        transaction.Commit();
        return true;
    }

    public InvoiceTestDocument[] List(Guid store)
    {
        using var connection = Open();
        using var command = connection.CreateCommand();
        // Newest inserted first, capped at 200 documents.
        command.CommandText = "SELECT json FROM documents WHERE store=$s ORDER BY rowid DESC LIMIT 200";
        command.Parameters.AddWithValue("$s", store.ToString());
        using var reader = command.ExecuteReader();
        var result = new List<InvoiceTestDocument>();
        while (reader.Read())
            result.Add(JsonSerializer.Deserialize<InvoiceTestDocument>(reader.GetString(0))!);
        return result.ToArray();
    }

    /// <summary>
    /// Throws KeyNotFoundException for an unknown operation, and a not-ready error while the chosen
    /// PDF column is still null. The cancellation flag picks both the cancellation PDF and the
    /// cancellation number.
    /// </summary>
    public InvoiceTestPdf Pdf(Guid store, Guid operation, bool cancellation)
    {
        var doc = Get(store, operation) ?? throw new KeyNotFoundException();
        using var connection = Open();
        using var command = connection.CreateCommand();
        command.CommandText = "SELECT " + (cancellation ? "cancel_pdf" : "pdf") + " FROM documents WHERE operation=$o AND store=$s";
        command.Parameters.AddWithValue("$o", operation.ToString());
        command.Parameters.AddWithValue("$s", store.ToString());
        var bytes = command.ExecuteScalar() as byte[] ?? throw new InvalidOperationException("INVOICE_TEST_PDF_NOT_READY");
        var number = cancellation ? doc.CancellationNumber : doc.InvoiceNumber;
        if (number == null)
            throw new InvalidOperationException("INVOICE_TEST_NUMBER_MISSING");
        // Returns the PDF as Base64 with its SHA-256 as lowercase hex, unlike the uppercase hex
        // used by Fingerprint.
        return new InvoiceTestPdf(number, Convert.ToBase64String(bytes), Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant(), cancellation, Mode);
    }
}
