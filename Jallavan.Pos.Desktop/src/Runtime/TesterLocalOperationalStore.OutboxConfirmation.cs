/*
 * Records the server's acceptance of one queued product edit in the local SQLite store.
 * ConfirmOutboxOperationAsync does all its work inside one transaction while holding the writer
 * lock. It adopts the server snapshot only if no newer local edit exists, marks the outbox entry
 * SYNCED, and rebases the next queued operation for the same product onto the confirmed server
 * version. The Cmd, Scalar, Row and Rows helpers bind parameters and run every statement on the
 * shared connection and transaction.
 */
using Microsoft.Data.Sqlite;
using System.Text.Json;
using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class TesterLocalOperationalStore
{
    /// <summary>
    /// Web defaults plus case-insensitive matching, used both to read stored card JSON and to
    /// rewrite outbox payloads.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { PropertyNameCaseInsensitive = true };
    private static readonly string[] EditableFields = ["Name", "SellingPriceBrutto", "Measure", "AgeRestricted", "DRS", "PrimaryCategoryId", "TaxClassId", "PurchaseCostBrutto", "TargetGrossMargin", "Barcodes", "WebshopEnabled"];

    /// <summary>
    /// Returns null for DBNull or unparseable text; any other non-null value must be a string or
    /// the cast throws.
    /// </summary>
    internal static DateTimeOffset? ParseTimestamp(object value) => value is DBNull ? null : DateTimeOffset.TryParse((string)value, out var parsed) ? parsed : null;
    internal static DateTimeOffset? ParseStoredTimestamp(object value) => value is DBNull ? null : DateTimeOffset.TryParse((string)value, out var parsed) ? parsed : null;

    public async Task ConfirmOutboxOperationAsync(Guid operationId, ProductEditorSnapshot authoritative, bool webshopEnabled, CancellationToken ct = default)
    {
        // Writes are serialized through writer, which is released in the finally block even when a
        // lookup throws.
        await writer.WaitAsync(ct);
        try
        {
            await using var c = await Open(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            // A missing outbox entry fails with a coded message and a missing product fails with a
            // bare KeyNotFoundException; both roll back because the transaction is never
            // committed.
            var outbox = await Row(c, tx, "SELECT local_version FROM product_outbox WHERE operation_id=$op", ct, ("$op", operationId)) ?? throw new KeyNotFoundException("LOCAL_OUTBOX_OPERATION_NOT_FOUND");
            var product = await Row(c, tx, "SELECT card_json,local_version FROM products WHERE product_id=$id", ct, ("$id", authoritative.ProductId)) ?? throw new KeyNotFoundException();
            long localVersion = Convert.ToInt64(product[1]);
            // The snapshot is applied only if the product's local_version still equals the one the
            // operation was queued at and the row is not DELETED. Otherwise a newer local edit or
            // a deletion wins, and only server_version is recorded.
            if (localVersion == Convert.ToInt64(outbox[0]) && await Scalar(c, "SELECT 1 FROM products WHERE product_id=$id AND sync_state='DELETED'", ct, tx, ("$id", authoritative.ProductId)) is null)
            {
                var card = JsonSerializer.Deserialize<ProductCardModel>((string)product[0]!, Json) ?? throw new InvalidOperationException();
                // The local version never moves backwards: with server version 7 and local version
                // 9, the stored snapshot keeps version 9 while server_version becomes 7.
                long version = Math.Max(authoritative.Version, localVersion);
                var snapshot = authoritative with { Version = version };
                // Category and available quantity come from the existing card, since the
                // authoritative snapshot replaces only the editor fields.
                await Upsert(c, tx, Card(snapshot, card.Category, card.AvailableQuantity, webshopEnabled), snapshot, webshopEnabled, "SYNCED", authoritative.Version, version, ct);
            }
            else await Cmd(c, tx, "UPDATE products SET server_version=$version WHERE product_id=$id", ct, ("$version", authoritative.Version), ("$id", authoritative.ProductId));
            await Cmd(c, tx, "UPDATE product_outbox SET state='SYNCED',accepted_at=$at,last_error=NULL WHERE operation_id=$op", ct, ("$at", UtcNow()), ("$op", operationId));
            // Only the oldest PENDING or RETRY operation for this product is rebased; later ones
            // keep their original base.
            var pending = await Row(c, tx, "SELECT operation_id,payload_json FROM product_outbox WHERE entity_id=$id AND state IN ('PENDING','RETRY') ORDER BY created_at LIMIT 1", ct, ("$id", authoritative.ProductId));
            if (pending is not null)
            {
                var mutation = ParseMutation((string)pending[1]!);
                // Updates get both BaseServerVersion and ExpectedVersion set to the confirmed
                // version; deletes get only BaseServerVersion. Other kinds are left untouched.
                if (mutation.Update is not null || mutation.Kind == "DELETE")
                {
                    mutation = mutation with { BaseServerVersion = authoritative.Version, Update = mutation.Update is null ? null : mutation.Update with { ExpectedVersion = authoritative.Version } };
                    await Cmd(c, tx, "UPDATE product_outbox SET base_server_version=$version,payload_json=$payload WHERE operation_id=$op", ct, ("$version", authoritative.Version), ("$payload", JsonSerializer.Serialize(mutation, Json)), ("$op", (string)pending[0]!));
                }
            }
            // The manifest is written inside the same transaction, so it commits or rolls back
            // together with the outbox and product changes.
            await WriteManifest(c, tx, ct);
            await tx.CommitAsync(ct);
        }
        finally { writer.Release(); }
    }

    private static async Task Cmd(SqliteConnection c, SqliteTransaction? tx, string sql, CancellationToken ct, params (string Name,object? Value)[] args)
    {
        // Null argument values are bound as DBNull so SQLite receives SQL NULL.
        await using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; foreach (var a in args) cmd.Parameters.AddWithValue(a.Name, a.Value ?? DBNull.Value); await cmd.ExecuteNonQueryAsync(ct);
    }
    private static async Task<object?> Scalar(SqliteConnection c, string sql, CancellationToken ct, SqliteTransaction? tx = null, params (string,object?)[] args)
    {
        await using var cmd = c.CreateCommand(); cmd.Transaction = tx; cmd.CommandText = sql; foreach (var a in args) cmd.Parameters.AddWithValue(a.Item1, a.Item2 ?? DBNull.Value); return await cmd.ExecuteScalarAsync(ct);
    }
    /// <summary>
    /// Reads every matching row but returns only the first, or null when the query finds nothing.
    /// </summary>
    private static async Task<object?[]?> Row(SqliteConnection c, SqliteTransaction? tx, string sql, CancellationToken ct, params (string,object?)[] args) => (await Rows(c, tx, sql, ct, args)).FirstOrDefault();
    private static async Task<List<object?[]>> Rows(SqliteConnection c, SqliteTransaction? tx, string sql, CancellationToken ct, params (string,object?)[] args)
    {
        // Each row becomes an object array in column order; NULL columns arrive as DBNull, not
        // null.
        var r = new List<object?[]>(); await using var cmd = c.CreateCommand(); cmd.Transaction=tx; cmd.CommandText=sql; foreach(var a in args) cmd.Parameters.AddWithValue(a.Item1, a.Item2 ?? DBNull.Value); await using var x=await cmd.ExecuteReaderAsync(ct); while(await x.ReadAsync(ct)){var v=new object?[x.FieldCount]; x.GetValues(v); r.Add(v);} return r;
    }
}
