using System.Text.Json;
using Jallavan.Application;
using Jallavan.QaCheckout;
using Microsoft.Data.Sqlite;

namespace Jallavan.M2;

internal sealed partial class TesterReceiptQueue
{
    /// <summary>Prints up to count waiting receipts, stopping at the first outcome other than SUBMITTED.</summary>
    internal async Task Flush(int count)
    {
        for (var i = 0; i < count; i++)
            if (await PrintNext() != "SUBMITTED") return;
    }
}

/// <summary>
/// Delivery of queued tester cash sales to Central, one at a time in queue order. A sale counts
/// as delivered only when Central's acknowledgement names its operation and a positive cursor;
/// anything else leaves it queued and retried after a pause.
/// </summary>
internal sealed partial class TesterSaleDelivery
{
    static readonly TimeSpan RetryPause = TimeSpan.FromMinutes(1);

    /// <summary>Marker files the receipt step writes: attempted before printing, printed after.</summary>
    internal string AttemptedPath => Path.Combine(Path.GetDirectoryName(_path)!, "tester-receipt-attempted.marker");
    internal string PrintedPath => Path.Combine(Path.GetDirectoryName(_path)!, "tester-receipt-printed.marker");
    internal bool DeliverOnStartup { get; set; }
    internal bool BlockUntilDelivered { get; set; }

    /// <summary>The newest sale in the tester queue, as the till recorded it.</summary>
    internal DorleNix.SaleRecord? Sale
    {
        get
        {
            using var db = Open(SqliteOpenMode.ReadOnly);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT s.body FROM tester_delivery d JOIN sales s ON s.id=d.sale_id ORDER BY d.rowid DESC LIMIT 1";
            return cmd.ExecuteScalar() is string body ? JsonSerializer.Deserialize<QaEnvelope>(body)?.Sale : null;
        }
    }

    /// <summary>The receipt text stored with that sale.</summary>
    internal string? Receipt
    {
        get
        {
            if (Sale is not { } sale) return null;
            using var db = Open(SqliteOpenMode.ReadOnly);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT text FROM receipts WHERE sale_id=$id";
            cmd.Parameters.AddWithValue("$id", sale.Id);
            return cmd.ExecuteScalar() as string;
        }
    }

    /// <summary>
    /// Sends the oldest queued sale: EMPTY when nothing waits, PENDING while it is not yet
    /// acknowledged (or waiting out its retry pause), ACKED once Central confirmed it, or the
    /// final disposition (CONFLICT, REJECTED, PROTOCOL_BLOCKED) that takes it out of the queue.
    /// </summary>
    internal async Task<string> DeliverNext()
    {
        if (!await _singleFlight.WaitAsync(0)) return "BUSY";
        try
        {
            QaStore.CheckQaPath(_path);
            using var db = Open(SqliteOpenMode.ReadWrite);
            using var cmd = db.CreateCommand();
            cmd.CommandText = "SELECT count(*) FROM sqlite_master WHERE name='tester_delivery'";
            if (Convert.ToInt32(cmd.ExecuteScalar()) == 0) return "EMPTY";
            cmd.CommandText = "SELECT sale_id,operation_id,payload,digest,next_attempt FROM tester_delivery WHERE status='PENDING' ORDER BY rowid LIMIT 1";
            string saleId, payload; Guid operation; long nextAttempt;
            using (var reader = cmd.ExecuteReader())
            {
                if (!reader.Read()) return "EMPTY";
                saleId = reader.GetString(0); operation = Guid.Parse(reader.GetString(1));
                payload = reader.GetString(2); nextAttempt = reader.GetInt64(4);
                if (QaStore.Hash(payload) != reader.GetString(3)) throw new InvalidDataException("TESTER_DELIVERY_PAYLOAD_CHANGED");
            }
            var now = _now();
            if (nextAttempt > now.ToUnixTimeSeconds()) return "PENDING";
            var sale = OfflineCashSaleContract.Parse(payload);
            if (sale.OperationId != operation) throw new InvalidDataException("TESTER_DELIVERY_OPERATION_MISMATCH");
            var item = new OfflineQueueItem(QaStore.GuidFrom("tester-delivery/" + saleId), operation,
                OfflineOperationKind.CASH_SALE, OfflineQueueState.IN_FLIGHT, 1, sale.OccurredAtUtc, null, null, null);
            OfflineTransportResult result;
            try { result = await _transport.DeliverAsync(item, payload, _shutdown.Token); }
            catch (HttpRequestException) { result = new(OfflineDeliveryDisposition.RETRY, "CENTRAL_UNREACHABLE", item.Id.ToString("N")); }
            cmd.Parameters.Clear();
            cmd.Parameters.AddWithValue("$id", saleId);
            switch (result.Disposition)
            {
                case OfflineDeliveryDisposition.ACCEPTED or OfflineDeliveryDisposition.REPLAYED when result.CentralSequence is > 0:
                    cmd.Parameters.AddWithValue("$cursor", result.CentralSequence!.Value);
                    cmd.CommandText = "UPDATE tester_delivery SET status='ACKED',cursor=$cursor,reason=NULL WHERE sale_id=$id;UPDATE outbox SET state='ACKED' WHERE sale_id=$id";
                    cmd.ExecuteNonQuery();
                    return "ACKED";
                case OfflineDeliveryDisposition.CONFLICT or OfflineDeliveryDisposition.REJECTED or OfflineDeliveryDisposition.PROTOCOL_BLOCKED:
                    cmd.Parameters.AddWithValue("$status", result.Disposition.ToString());
                    cmd.Parameters.AddWithValue("$reason", (object?)result.ErrorCode ?? DBNull.Value);
                    cmd.CommandText = "UPDATE tester_delivery SET status=$status,reason=$reason WHERE sale_id=$id";
                    cmd.ExecuteNonQuery();
                    return result.Disposition.ToString();
                default:
                    cmd.Parameters.AddWithValue("$next", (now + RetryPause).ToUnixTimeSeconds());
                    cmd.Parameters.AddWithValue("$reason", (object?)result.ErrorCode ?? DBNull.Value);
                    cmd.CommandText = "UPDATE tester_delivery SET next_attempt=$next,reason=$reason WHERE sale_id=$id";
                    cmd.ExecuteNonQuery();
                    return "PENDING";
            }
        }
        finally { _singleFlight.Release(); }
    }

    SqliteConnection Open(SqliteOpenMode mode)
    {
        var db = new SqliteConnection(new SqliteConnectionStringBuilder { DataSource = _path, Mode = mode, Pooling = false }.ToString());
        db.Open();
        return db;
    }
}
