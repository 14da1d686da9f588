/*
 * Keeps a local SQLite store of POS products in step with the central service. It reports outbox
 * state, and it resolves conflicts either by rebasing local edits onto the central snapshot or by
 * taking the central snapshot. It applies remote product and stock events while moving the resume
 * checkpoint in terminal_scope, and it records local sales as pending inventory deltas. Every
 * write method holds the writer semaphore and, apart from AdvanceCheckpointAsync, runs inside one
 * transaction; read methods open their own connection without the lock. Shown quantity is
 * central_quantity from local_inventory_authority plus the PendingDelta of local_inventory_pending
 * rows, which ApplyStockAsync and ApplyLocalSaleAsync both keep true.
 */
using System.Globalization;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Microsoft.Data.Sqlite;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class TesterLocalOperationalStore
{
    /// <summary>
    /// Reads all five figures in one query, so they come from a single snapshot. The query counts
    /// PENDING, SYNCING and RETRY rows as waiting and CONFLICT rows separately. It takes the newest
    /// accepted_at among SYNCED rows, the earliest RETRY next_attempt_at, and the most recent
    /// last_error among RETRY or CONFLICT rows; a DBNull error becomes null.
    /// </summary>
    public async Task<LocalOutboxDiagnostics> OutboxDiagnosticsAsync(CancellationToken ct = default){await using var c=await Open(ct);var a=await Row(c,null,"SELECT (SELECT count(*) FROM product_outbox WHERE state IN ('PENDING','SYNCING','RETRY')),(SELECT count(*) FROM product_outbox WHERE state='CONFLICT'),(SELECT max(accepted_at) FROM product_outbox WHERE state='SYNCED'),(SELECT min(next_attempt_at) FROM product_outbox WHERE state='RETRY'),(SELECT last_error FROM product_outbox WHERE state IN ('RETRY','CONFLICT') ORDER BY created_at DESC LIMIT 1)",ct)??throw new InvalidOperationException("LOCAL_OUTBOX_DIAGNOSTICS_FAILED");return new(Convert.ToInt32(a[0]),Convert.ToInt32(a[1]),ParseStoredTimestamp(a[2]),ParseStoredTimestamp(a[3]),a[4]is DBNull?null:(string)a[4]);}
    public async Task<string?> OutboxStateAsync(Guid operationId,CancellationToken ct=default){await using var c=await Open(ct);return Convert.ToString(await Scalar(c,"SELECT state FROM product_outbox WHERE operation_id=$op",ct,null,("$op",operationId)),CultureInfo.InvariantCulture);}
    /// <summary>
    /// Lists only conflicts with no resolved_at, oldest first; the remaining fields of each record
    /// are filled with fixed defaults (empty string, nulls, 0).
    /// </summary>
    public async Task<IReadOnlyList<LocalProductConflict>> ConflictsAsync(CancellationToken ct=default){await using var c=await Open(ct);var rows=await Rows(c,null,"SELECT operation_id,entity_id,error_code,created_at FROM product_conflicts WHERE resolved_at IS NULL ORDER BY created_at",ct);return rows.Select(x=>new LocalProductConflict(Guid.Parse((string)x[0]),Guid.Parse((string)x[1]),(string)x[2],DateTimeOffset.Parse((string)x[3]),"",null,null,0L,null)).ToArray();}
    /// <summary>
    /// SYNCED and SUPERSEDED are the terminal states, so these are the rows still waiting or stuck,
    /// oldest first.
    /// </summary>
    public async Task<IReadOnlyList<LocalProductOutboxDiagnostic>> PendingDiagnosticsAsync(CancellationToken ct=default){await using var c=await Open(ct);var rows=await Rows(c,null,"SELECT operation_id,operation_kind,entity_id,state,retry_count,created_at,next_attempt_at,last_error FROM product_outbox WHERE state NOT IN ('SYNCED','SUPERSEDED') ORDER BY created_at",ct);return rows.Select(x=>new LocalProductOutboxDiagnostic(Guid.Parse((string)x[0]),(string)x[1],Guid.Parse((string)x[2]),(string)x[3],Convert.ToInt32(x[4]),DateTimeOffset.Parse((string)x[5]),ParseTimestamp(x[6]),x[7]is DBNull?null:(string)x[7])).ToArray();}

    /// <summary>
    /// Resolves a CONFLICT outbox row in one transaction. With keepLocal, local edits are rebased
    /// onto the authoritative snapshot as one new UPDATE operation. Without it, the authoritative
    /// snapshot replaces local data and the entity's open outbox rows are marked SYNCED.
    /// </summary>
    public async Task ResolveConflictAsync(Guid operationId,ProductEditorSnapshot authoritative,bool webshopEnabled,bool keepLocal,CancellationToken ct=default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var c=await Open(ct);
            var tx=await c.BeginTransactionAsync(ct);
            var sqliteTx=(SqliteTransaction)tx;
            try
            {
                var conflict=await Row(c,sqliteTx,"SELECT payload_json,entity_id FROM product_outbox WHERE operation_id=$op AND state='CONFLICT'",ct,("$op",operationId))??throw new KeyNotFoundException("LOCAL_PRODUCT_CONFLICT_NOT_FOUND");
                // The operation must belong to the product the snapshot describes; otherwise
                // nothing is written.
                if(Guid.Parse((string)conflict[1])!=authoritative.ProductId)throw new InvalidOperationException("LOCAL_PRODUCT_CONFLICT_SCOPE_MISMATCH");
                if(keepLocal)
                {
                    var localRow=await Row(c,sqliteTx,"SELECT card_json,detail_json,webshop_enabled,local_version FROM products WHERE product_id=$id",ct,("$id",authoritative.ProductId))??throw new KeyNotFoundException();
                    var card=JsonSerializer.Deserialize<ProductCardModel>((string)localRow[0],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
                    var local=JsonSerializer.Deserialize<ProductEditorSnapshot>((string)localRow[1],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
                    var pending=await Rows(c,sqliteTx,"SELECT payload_json FROM product_outbox WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED') ORDER BY rowid",ct,("$id",authoritative.ProductId));
                    // Rebasing is refused when any open mutation for the product is IMAGE or
                    // IMAGE_REMOVE.
                    if(pending.Any(x=>ParseMutation((string)x[0]).Kind is "IMAGE" or "IMAGE_REMOVE"))throw new InvalidOperationException("Ảnh đã thay đổi trên Central. Chọn dữ liệu Central rồi mở lại mặt hàng để thay hoặc xóa ảnh.");
                    // Affected is the set of field names the open mutations changed; Merge takes
                    // those fields from local and the rest from authoritative, and the result
                    // keeps the local version number.
                    var affected=Affected(pending.Select(x=>ParseMutation((string)x[0])));
                    var localVersion=Convert.ToInt64(localRow[3]);
                    var merged=Merge(authoritative,local,affected) with {Version=localVersion};
                    var localWebshop=Convert.ToInt32(localRow[2])==1;
                    // The local webshop flag survives only when an open mutation changed
                    // WebshopEnabled; otherwise the caller's value is used.
                    var mergedWebshop=affected.Contains("WebshopEnabled",StringComparer.Ordinal) ? localWebshop : webshopEnabled;
                    var operation=Guid.CreateVersion7();
                    // The new update is based on authoritative.Version, so it is sent as an edit
                    // on top of the central state just received.
                    var update=UpdateFrom(merged,authoritative.Version,operation,mergedWebshop);
                    var payload=new LocalProductMutation(operation,"UPDATE",local.ProductId,authoritative.Version,localVersion,affected,update,
                        null,
                        null,authoritative,webshopEnabled,
                        null,
                        null);
                    // All open rows are superseded before the new payload is inserted; reversing
                    // these two steps would supersede the new operation too.
                    await Cmd(c,sqliteTx,"UPDATE product_outbox SET state='SUPERSEDED',next_attempt_at=NULL,last_error='SUPERSEDED_BY_MANAGER_REBASE' WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED')",ct,("$id",authoritative.ProductId));
                    await InsertOutbox(c,sqliteTx,payload,ct);
                    // The product row becomes PENDING with server version authoritative.Version,
                    // while the card keeps the local category and available quantity.
                    await Upsert(c,sqliteTx,Card(merged,card.Category,card.AvailableQuantity,mergedWebshop),merged,mergedWebshop,"PENDING",authoritative.Version,localVersion,ct);
                }
                else
                {
                    var current=await Row(c,sqliteTx,"SELECT card_json,local_version FROM products WHERE product_id=$id",ct,("$id",authoritative.ProductId))??throw new KeyNotFoundException();
                    var card=JsonSerializer.Deserialize<ProductCardModel>((string)current[0],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
                    // The local version never moves backward: with local_version 9 and
                    // authoritative.Version 7 the resolved copy gets version 9.
                    var localVersion=Math.Max(Convert.ToInt64(current[1]),authoritative.Version);var resolved=authoritative with{Version=localVersion};
                    await Upsert(c,sqliteTx,Card(resolved,card.Category,card.AvailableQuantity,webshopEnabled),resolved,webshopEnabled,"SYNCED",authoritative.Version,localVersion,ct);
                    // Open rows of this entity are closed as SYNCED with accepted_at set, so none
                    // of them is retried.
                    await Cmd(c,sqliteTx,"UPDATE product_outbox SET state='SYNCED',accepted_at=$at,next_attempt_at=NULL,last_error=NULL WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED')",ct,("$at",UtcNow()),("$id",authoritative.ProductId));
                }
                // Every unresolved conflict of the product is closed, not only the one for
                // operationId.
                await Cmd(c,sqliteTx,"UPDATE product_conflicts SET resolved_at=$at WHERE entity_id=$id AND resolved_at IS NULL",ct,("$at",UtcNow()),("$id",authoritative.ProductId));
                // The manifest is written inside the same transaction, before the commit.
                await WriteManifest(c,sqliteTx,ct);await tx.CommitAsync(ct);
            }
            finally{await tx.DisposeAsync();}
        }
        finally{writer.Release();}
    }

    /// <summary>
    /// Applies one remote product card and advances the checkpoint. It returns the stored card, or
    /// null when the card was not applied.
    /// </summary>
    public async Task<ProductCardModel?> ApplyRemoteAsync(ProductCardModel card,string? cursor,long sequence,CancellationToken ct=default){await writer.WaitAsync(ct);try{await using var c=await Open(ct);var tx=await c.BeginTransactionAsync(ct);var sqliteTx=(SqliteTransaction)tx;try{
        // A product marked DELETED is ignored and the method returns before the checkpoint update,
        // so nothing is committed.
        if(await Scalar(c,"SELECT 1 FROM products WHERE product_id=$id AND sync_state='DELETED'",ct,sqliteTx,("$id",card.Id))is not null) return null;
        // While any local outbox row for the product is open, the remote card is skipped, but the
        // checkpoint below still advances.
        var pending=Convert.ToInt32(await Scalar(c,"SELECT count(*) FROM product_outbox WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED')",ct,sqliteTx,("$id",card.Id)));
        ProductCardModel? applied=null;
        if(pending==0){
            var r=await Row(c,sqliteTx,"SELECT card_json,local_version,server_version,webshop_enabled FROM products WHERE product_id=$id",ct,("$id",card.Id));
            // An equal server version is applied again; a lower one is skipped.
            if(r is null||card.Version>=Convert.ToInt64(r[2])){
                var localVersion=r is null?0L:Convert.ToInt64(r[1]);
                // The card is compared as JSON with the stored card, with the version set to the
                // local one; any difference counts as a local change.
                bool changedLocally=r is not null&&JsonSerializer.Serialize(card with{Version=localVersion},Json)!=(string)r[0];
                // Example: card.Version 5 and local_version 7 give version 8 when the JSON differs
                // and 7 when it matches; a new product gets card.Version.
                var version=Math.Max(card.Version,localVersion+(changedLocally?1:0));var server=card with{Version=version};
                await UpsertCard(c,sqliteTx,applied=server,"SYNCED",card.Version,version,card.WebshopEnabled,ct);
            }
        }
        // A null cursor keeps the stored one and last_sequence only grows; here the cursor is
        // replaced even when sequence is older.
        await Cmd(c,sqliteTx,"UPDATE terminal_scope SET resume_cursor=coalesce($cursor,resume_cursor),last_sequence=max(last_sequence,$sequence),updated_at=$at WHERE singleton=1",ct,("$cursor",cursor),("$sequence",sequence),("$at",UtcNow()));
        await WriteManifest(c,sqliteTx,ct);await tx.CommitAsync(ct);return applied;
    }finally{await tx.DisposeAsync();}}finally{writer.Release();}}

    /// <summary>
    /// Applies a central stock quantity for a product and returns the updated card, or null when
    /// the store differs or the product is unknown.
    /// </summary>
    public async Task<ProductCardModel?> ApplyStockAsync(Guid productId,Guid storeId,decimal quantity,string? cursor,long sequence,IReadOnlyCollection<Guid>? acknowledgedOperations=null,CancellationToken ct=default)
    {
        await writer.WaitAsync(ct);
        try{
        await using var c=await Open(ct);
        var tx=await c.BeginTransactionAsync(ct);
        var sqliteTx=(SqliteTransaction)tx;
        try
        {
            var scopeStore=await Scalar(c,"SELECT store_id FROM terminal_scope WHERE singleton=1",ct,sqliteTx);
            ProductCardModel? applied=null;
            // Events for any store other than the terminal's scope change only the checkpoint.
            if(scopeStore is not null&&SameGuid(scopeStore,storeId))
            {
                var row=await Row(c,sqliteTx,"SELECT card_json FROM products WHERE product_id=$id",ct,("$id",productId));
                var prior=await Row(c,sqliteTx,"SELECT central_quantity,central_sequence FROM local_inventory_authority WHERE product_id=$id",ct,("$id",productId));
                if(row is not null)
                {
                    var card=JsonSerializer.Deserialize<ProductCardModel>((string)row[0],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
                    // Each acknowledged operation removes that sale's pending delta for this
                    // product.
                    foreach(var acknowledged in acknowledgedOperations??Array.Empty<Guid>())await Cmd(c,sqliteTx,"DELETE FROM local_inventory_pending WHERE operation_id=$op AND product_id=$id",ct,("$op",acknowledged),("$id",productId));
                    // With no acknowledgement list and a central quantity not above the card's
                    // quantity, every pending delta for the product is dropped.
                    if(acknowledgedOperations is null&&quantity<=card.AvailableQuantity)await Cmd(c,sqliteTx,"DELETE FROM local_inventory_pending WHERE product_id=$id",ct,("$id",productId));
                    // Events arriving with a lower central_sequence keep the stored central
                    // quantity; an equal sequence overwrites it.
                    var isNewer=prior is null||sequence>=Convert.ToInt64(prior[1]);
                    var centralQuantity=isNewer?quantity:ParseDecimal(prior![0]);
                    if(isNewer)await Cmd(c,sqliteTx,"INSERT INTO local_inventory_authority VALUES($id,$quantity,$sequence,$at) ON CONFLICT(product_id) DO UPDATE SET central_quantity=excluded.central_quantity,central_sequence=max(local_inventory_authority.central_sequence,excluded.central_sequence),updated_at=excluded.updated_at",ct,("$id",productId),("$quantity",DecimalText(quantity)),("$sequence",sequence),("$at",UtcNow()));
                    var pendingDelta=await PendingDelta(c,sqliteTx,productId,ct);
                    // Example: central quantity 10 and pending deltas summing to -3 give an
                    // available quantity of 7.
                    applied=card with{AvailableQuantity=centralQuantity+pendingDelta};
                    await Cmd(c,sqliteTx,"UPDATE products SET card_json=$card,updated_at=$at WHERE product_id=$id",ct,("$card",JsonSerializer.Serialize(applied,Json)),("$at",UtcNow()),("$id",productId));
                    // Stock guards for the product are cleared after each applied quantity.
                    await Cmd(c,sqliteTx,"DELETE FROM local_stock_guards WHERE product_id=$id",ct,("$id",productId));
                }
            }
            // Unlike ApplyRemoteAsync, the cursor is replaced only when sequence is not older than
            // last_sequence.
            await Cmd(c,sqliteTx,"UPDATE terminal_scope SET resume_cursor=CASE WHEN $sequence>=last_sequence THEN coalesce($cursor,resume_cursor) ELSE resume_cursor END,last_sequence=max(last_sequence,$sequence),updated_at=$at WHERE singleton=1",ct,("$cursor",cursor),("$sequence",sequence),("$at",UtcNow()));
            await tx.CommitAsync(ct);return applied;
        }finally{await tx.DisposeAsync();}}finally{writer.Release();}
    }

    /// <summary>
    /// Records a local sale idempotently per operationId: true when applied, false when the same
    /// sale was already recorded.
    /// </summary>
    public async Task<bool> ApplyLocalSaleAsync(Guid operationId,IEnumerable<(string BarcodeValue,decimal Quantity)> lines,CancellationToken ct=default)
    {
        if(operationId==Guid.Empty)throw new ArgumentException("LOCAL_SALE_OPERATION_REQUIRED",nameof(operationId));
        // Lines with zero or negative quantity or a blank barcode are dropped, and codes are
        // normalized and sorted so line order does not change the hash.
        var normalized=lines.Where(x=>x.Quantity>0 && !string.IsNullOrWhiteSpace(x.BarcodeValue)).Select(x=>(ScannableCode.Normalize(x.BarcodeValue),x.Quantity)).OrderBy(x=>x.Item1,StringComparer.Ordinal).ToArray();
        // The hash covers code:quantity pairs joined by "|"; decimal text keeps its scale, so 1
        // and 1.0 hash differently.
        var payload=string.Join('|',normalized.Select(x=>x.Item1+":"+x.Quantity.ToString(CultureInfo.InvariantCulture)));var hash=Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(System.Text.Encoding.UTF8.GetBytes(payload)));
        await writer.WaitAsync(ct);
        try{
        await using var c=await Open(ct);
        var tx=await c.BeginTransactionAsync(ct);
        var sqliteTx=(SqliteTransaction)tx;
        try
        {
            var existing=await Scalar(c,"SELECT payload_hash FROM local_sale_effects WHERE operation_id=$op",ct,sqliteTx,("$op",operationId));
            if(existing is not null)
            {
                // Reusing an operationId with different lines is rejected; an identical replay
                // changes nothing.
                if(!string.Equals((string)existing,hash,StringComparison.Ordinal))throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                return false;
            }
            // Lines with the same normalized code are summed before lookup.
            foreach(var group in normalized.GroupBy(x=>x.Item1,StringComparer.Ordinal))
            {
                var lineQuantity=group.Sum(x=>x.Quantity);
                var row=await Row(c,sqliteTx,"SELECT p.product_id,p.card_json,b.multiplier FROM barcodes b JOIN products p ON p.product_id=b.product_id WHERE b.value=$barcode",ct,("$barcode",group.Key))??throw new InvalidOperationException("LOCAL_SALE_BARCODE_NOT_FOUND");
                var productId=Guid.Parse((string)row[0]);
                var card=JsonSerializer.Deserialize<ProductCardModel>((string)row[1],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
                // Example: 2 units scanned on a code with multiplier 6 give a delta of -12.
                var delta=-(lineQuantity*decimal.Parse((string)row[2],CultureInfo.InvariantCulture));
                var currentPending=await PendingDelta(c,sqliteTx,productId,ct);
                var authorityValue=await Scalar(c,"SELECT central_quantity FROM local_inventory_authority WHERE product_id=$id",ct,sqliteTx,("$id",productId));
                // Without an authority row, central is taken as the shown quantity minus the
                // pending deltas, so adding them back reproduces the card.
                var central=authorityValue is null?card.AvailableQuantity-currentPending:ParseDecimal(authorityValue);
                // The seeded authority row has sequence 0, so any central stock event later
                // replaces it.
                if(authorityValue is null)await Cmd(c,sqliteTx,"INSERT INTO local_inventory_authority VALUES($id,$quantity,0,$at)",ct,("$id",productId),("$quantity",DecimalText(central)),("$at",UtcNow()));
                await Cmd(c,sqliteTx,"INSERT INTO local_inventory_pending VALUES($op,$id,$delta,$at)",ct,("$op",operationId),("$id",productId),("$delta",DecimalText(delta)),("$at",UtcNow()));
                // Example: central 10, pending -2 and delta -3 give an available quantity of 5.
                var updated=card with{AvailableQuantity=central+currentPending+delta};
                await Cmd(c,sqliteTx,"UPDATE products SET card_json=$card,updated_at=$at WHERE product_id=$id",ct,("$card",JsonSerializer.Serialize(updated,Json)),("$at",UtcNow()),("$id",productId));
            }
            // The effect row is written even when no lines remain, which marks the empty sale as
            // done.
            await Cmd(c,sqliteTx,"INSERT INTO local_sale_effects VALUES($op,$at,$hash)",ct,("$op",operationId),("$at",UtcNow()),("$hash",hash));
            await tx.CommitAsync(ct);return true;
        }finally{await tx.DisposeAsync();}}finally{writer.Release();}
    }
    /// <summary>
    /// Picks the furthest position among last_sequence, the stored cursor and the fallback.
    /// Example: last_sequence 40, stored cursor 35 and fallback 38 give an encoded cursor for 40;
    /// the fallback is returned when it is not behind.
    /// </summary>
    public async Task<string?> ResumeWatchCursorAsync(string? fallback,CancellationToken ct=default){await using var c=await Open(ct);var row=await Row(c,null,"SELECT resume_cursor,last_sequence FROM terminal_scope WHERE singleton=1",ct);if(row is null)return fallback;var local=Convert.ToInt64(row[1]);var sequence=Math.Max(local,CursorSequence(row[0] as string));return sequence>CursorSequence(fallback)?EfCentralSyncService.EncodeCursor(sequence):fallback;}
    /// <summary>
    /// A version of zero or below is never reported as present; otherwise the product must be
    /// SYNCED with server_version at least version.
    /// </summary>
    public async Task<bool> HasServerProductVersionAsync(Guid id,long version,CancellationToken ct=default){await using var c=await Open(ct);return version>0&&await Scalar(c,"SELECT 1 FROM products WHERE product_id=$id AND sync_state='SYNCED' AND server_version >= $version",ct,null,("$id",id),("$version",version))is not null;}
    /// <summary>
    /// Same guarded checkpoint update as ApplyStockAsync, without a transaction or manifest write.
    /// </summary>
    public async Task AdvanceCheckpointAsync(string? cursor,long sequence,CancellationToken ct=default){await writer.WaitAsync(ct);try{await using var c=await Open(ct);await Cmd(c,null,"UPDATE terminal_scope SET resume_cursor=CASE WHEN $sequence>=last_sequence THEN coalesce($cursor,resume_cursor) ELSE resume_cursor END,last_sequence=max(last_sequence,$sequence),updated_at=$at WHERE singleton=1",ct,("$cursor",cursor),("$sequence",sequence),("$at",UtcNow()));}finally{writer.Release();}}
    /// <summary>
    /// A payload that deserializes to null, such as the JSON literal null, throws instead of
    /// returning null.
    /// </summary>
    public static LocalProductMutation ParseMutation(string json)=>JsonSerializer.Deserialize<LocalProductMutation>(json,Json)??throw new InvalidOperationException("LOCAL_OUTBOX_PAYLOAD_INVALID");
    /// <summary>
    /// Explicit Barcodes win; otherwise the EAN becomes a UNIT binding with multiplier 1, and the
    /// package EAN becomes a PACK binding only when its quantity is above 1. With neither, an empty
    /// list is returned, not null.
    /// </summary>
    static IReadOnlyList<ProductBarcodeBinding>? Bindings(PosProductUpdate x)=>x.Barcodes??DefaultBindings(x.Ean,x.PackageEan,x.PackageQuantity);static IReadOnlyList<ProductBarcodeBinding>? Bindings(PosProductCreate x)=>x.Barcodes??DefaultBindings(x.Ean,x.PackageEan,x.PackageQuantity);static IReadOnlyList<ProductBarcodeBinding>? DefaultBindings(string? ean,string? package,decimal? quantity){var r=new List<ProductBarcodeBinding>();if(!string.IsNullOrWhiteSpace(ean))r.Add(new(ScannableCode.Normalize(ean),"UNIT",1,true));if(!string.IsNullOrWhiteSpace(package)&&quantity is > 1)r.Add(new(ScannableCode.Normalize(package),"PACK",quantity.Value,true));return r;}
}
