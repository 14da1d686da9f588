/*
 * Keeps a local SQLite mirror of customers plus an outbox of unsent edits. Save checks the
 * caller's version, stores the next version and queues an outbox record in one transaction.
 * Pending hands out the queued records, and the sync side reports back through Merge (with the
 * acknowledged operation id), DiscardPending or RecordError. Merge never overwrites a customer
 * that still has queued edits.
 */
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>Durable POS customer mirror; unsynced operations survive restarts and outages.</summary>
public sealed class PosCustomerStore
{
    private readonly string path;
    /// <summary>
    /// Creates the parent directory and both tables if they are absent. WAL mode is stored in the
    /// database file, so it also applies to the later connections that each method opens.
    /// </summary>
    public PosCustomerStore(string path)
    {
        this.path = path;
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        using var db = Open();
        using var cmd = db.CreateCommand();
        // The UNIQUE operation column rejects a second outbox row with the same operation id, and
        // seq keeps the queue in insertion order.
        cmd.CommandText = "PRAGMA journal_mode=WAL; CREATE TABLE IF NOT EXISTS customers(id TEXT PRIMARY KEY,version INTEGER NOT NULL,json TEXT NOT NULL,error TEXT); CREATE TABLE IF NOT EXISTS customer_outbox(seq INTEGER PRIMARY KEY AUTOINCREMENT,operation TEXT UNIQUE NOT NULL,customer_id TEXT NOT NULL,json TEXT NOT NULL);";
        cmd.ExecuteNonQuery();
    }
    SqliteConnection Open() { var b = new SqliteConnectionStringBuilder { DataSource = path, DefaultTimeout = 3 }; var c = new SqliteConnection(b.ToString()); c.Open(); return c; }
    public PosCustomerLocal[] Read()
    {
        using var db = Open(); using var cmd = db.CreateCommand();
        // The second column is 1 when any outbox row exists for the customer, which marks it as
        // unsynced. Rows are sorted case-insensitively by the Name in the JSON.
        cmd.CommandText = "SELECT json,EXISTS(SELECT 1 FROM customer_outbox o WHERE o.customer_id=c.id),error FROM customers c ORDER BY json_extract(json,'$.Name') COLLATE NOCASE";
        using var r = cmd.ExecuteReader(); var list = new List<PosCustomerLocal>();
        while (r.Read()) list.Add(new(JsonSerializer.Deserialize<PosCustomer>(r.GetString(0))!, r.GetInt32(1) != 0, r.IsDBNull(2) ? null : r.GetString(2)));
        return list.ToArray();
    }
    public PosCustomer Save(PosCustomer customer)
    {
        // Refuse to save a customer that is already deleted in the local mirror.
        using (var beforeGuard = Open())
        using (var freshness = beforeGuard.CreateCommand())
        {
            // Runs on its own connection before the transaction and looks at the stored JSON
            // whatever its version.
            freshness.CommandText = "SELECT json FROM customers WHERE id=$id";
            freshness.Parameters.AddWithValue("$id", customer.Id.ToString());
            if (freshness.ExecuteScalar() is string currentJson &&
                JsonSerializer.Deserialize<PosCustomer>(currentJson)!.IsDeleted)
                throw new InvalidOperationException("CUSTOMER_DELETED");
        }

        customer = customer.Normalize(); customer.Validate();
        using var db = Open();
        using var tx = db.BeginTransaction();
        using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        // A missing or deleted row counts as version 0, so a new customer must arrive with Version
        // 0. For example, if 3 is stored, an incoming 3 is saved as 4, while an incoming 2 throws
        // CUSTOMER_LOCAL_CONFLICT.
        cmd.CommandText = "SELECT version FROM customers WHERE id=$id AND COALESCE(json_extract(json,'$.IsDeleted'),0)=0"; cmd.Parameters.AddWithValue("$id", customer.Id.ToString());
        var current = cmd.ExecuteScalar(); if ((current is null ? 0L : Convert.ToInt64(current)) != customer.Version) throw new InvalidOperationException("CUSTOMER_LOCAL_CONFLICT");
        // The outbox record keeps the base version and the normalized customer under a fresh
        // operation id, while the mirror receives Version + 1.
        var outbox = new PosCustomerSave(Guid.NewGuid(), customer.Version, customer); var next = customer with { Version = customer.Version + 1 };
        cmd.Parameters.Clear();
        cmd.CommandText = "INSERT INTO customers(id,version,json,error) VALUES($id,$version,$json,NULL) ON CONFLICT(id) DO UPDATE SET version=$version,json=$json,error=NULL";
        cmd.Parameters.AddWithValue("$id", next.Id.ToString()); cmd.Parameters.AddWithValue("$version", next.Version); cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(next));
        cmd.ExecuteNonQuery(); cmd.Parameters.Clear();
        cmd.CommandText = "INSERT INTO customer_outbox(operation,customer_id,json) VALUES($op,$id,$json)";
        cmd.Parameters.AddWithValue("$op", outbox.OperationId.ToString()); cmd.Parameters.AddWithValue("$id", next.Id.ToString()); cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(outbox));
        // The row and its outbox entry commit together. The returned customer carries the
        // incremented version that the caller needs for its next Save.
        cmd.ExecuteNonQuery(); tx.Commit(); return next;
    }
    /// <summary>Durably snapshot an invoice buyer. An already stored customer is returned unchanged;
    /// otherwise the snapshot is saved like any new customer.</summary>
    public PosCustomer SaveInvoiceBuyer(PosCustomer snapshot)
    {
        snapshot = snapshot.Normalize();
        snapshot.Validate();
        // Only unversioned snapshots are accepted, which also satisfies Save's version check for a
        // customer that is not yet stored.
        if (snapshot.Version != 0) throw new ArgumentException("CUSTOMER_INVOICE_SNAPSHOT_REQUIRED");
        using var db = Open();
        using var read = db.CreateCommand();
        read.CommandText = "SELECT json FROM customers WHERE id=$id";
        read.Parameters.AddWithValue("$id", snapshot.Id.ToString());
        if (read.ExecuteScalar() is not string existing)
            return Save(snapshot);
        // An existing row is returned as stored, without the deleted check that Save performs.
        return JsonSerializer.Deserialize<PosCustomer>(existing)!;
    }
    public PosCustomerSave[] Pending()
    {
        // Returns at most the 100 oldest records. Later records surface once earlier ones are
        // removed by Merge or DiscardPending.
        using var db = Open(); using var cmd = db.CreateCommand(); cmd.CommandText = "SELECT json FROM customer_outbox ORDER BY seq LIMIT 100";
        using var r = cmd.ExecuteReader(); var list = new List<PosCustomerSave>(); while (r.Read()) list.Add(JsonSerializer.Deserialize<PosCustomerSave>(r.GetString(0))!);
        return list.ToArray();
    }
    public void Merge(PosCustomer customer, Guid? acknowledged = null)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        // The acknowledgement removes only the outbox row that matches both the operation id and
        // the customer.
        if (acknowledged is Guid ack) { cmd.CommandText = "DELETE FROM customer_outbox WHERE operation=$op AND customer_id=$id"; cmd.Parameters.AddWithValue("$op", ack.ToString()); cmd.Parameters.AddWithValue("$id", customer.Id.ToString()); cmd.ExecuteNonQuery(); cmd.Parameters.Clear(); }
        // While any outbox row is still queued for this customer, the SELECT yields no row, so
        // nothing is inserted or updated. Otherwise an existing row is replaced only if its
        // version is not newer than the incoming one.
        cmd.CommandText = "INSERT INTO customers(id,version,json,error) SELECT $id,$v,$json,NULL WHERE NOT EXISTS(SELECT 1 FROM customer_outbox WHERE customer_id=$id) ON CONFLICT(id) DO UPDATE SET version=$v,json=$json,error=NULL WHERE customers.version<=$v";
        cmd.Parameters.AddWithValue("$id", customer.Id.ToString()); cmd.Parameters.AddWithValue("$v", customer.Version); cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(customer)); cmd.ExecuteNonQuery(); tx.Commit();
    }
    /// <summary>Discard unsynced offline edits of a customer. The authoritative remote snapshot
    /// becomes the local mirror.</summary>
    public void DiscardPending(PosCustomer remote)
    {
        using var db = Open(); using var tx = db.BeginTransaction(); using var cmd = db.CreateCommand(); cmd.Transaction = tx;
        // Drops every queued edit for this customer, not just a single operation.
        cmd.CommandText = "DELETE FROM customer_outbox WHERE customer_id=$id";
        cmd.Parameters.AddWithValue("$id", remote.Id.ToString());
        cmd.ExecuteNonQuery();
        // Reuses the $id parameter added for the delete. This is an update only, so a customer
        // with no local row is not created.
        cmd.CommandText = "UPDATE customers SET version=$v,json=$json,error=NULL WHERE id=$id";
        cmd.Parameters.AddWithValue("$v", remote.Version); cmd.Parameters.AddWithValue("$json", JsonSerializer.Serialize(remote));
        cmd.ExecuteNonQuery(); tx.Commit();
    }
    /// <summary>
    /// Sets the error only on an existing row. Save and DiscardPending clear it again, and so does
    /// Merge when it writes the row.
    /// </summary>
    public void RecordError(Guid id, string code) { using var db = Open(); using var cmd = db.CreateCommand(); cmd.CommandText = "UPDATE customers SET error=$e WHERE id=$id"; cmd.Parameters.AddWithValue("$e", code); cmd.Parameters.AddWithValue("$id", id.ToString()); cmd.ExecuteNonQuery(); }
}
