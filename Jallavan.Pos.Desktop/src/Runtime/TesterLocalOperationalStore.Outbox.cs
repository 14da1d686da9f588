/*
 * Records product image changes and drives a per-product outbox of pending mutations kept in
 * SQLite. Image commits store the file under the lowercase SHA-256 of its content. They then raise
 * the product's local version, mark it PENDING and append an outbox row, all in one transaction
 * under the `writer` semaphore. Sync work claims eligible rows oldest first, with at most the
 * oldest open row per product. Each claimed row is then released, retried with backoff, or turned
 * into a conflict that blocks that product's later rows. Conflict chains can be compared with an
 * authoritative snapshot to close them, rebase them into one new UPDATE, or report a genuine
 * conflict.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class TesterLocalOperationalStore
{
    /// <summary>
    /// Idempotent on `requestedOperation`: a replay with the same product and resulting path
    /// returns the same result without writing again. The file is copied before the lock is taken,
    /// so the images folder can hold a file even when the transaction later throws.
    /// </summary>
    public async Task<PosProductImageResult> CommitImageAsync(Guid productId,string filePath,CancellationToken ct=default,Guid? requestedOperation=null)
    {
        // Resume path: if the source file is gone but the operation was already recorded, the
        // image path stored in that outbox payload is read instead.
        if(!File.Exists(filePath)&&requestedOperation is Guid repeated)
        {
            await using var lookup=await Open(ct);
            if(await Scalar(lookup,"SELECT payload_json FROM product_outbox WHERE operation_id=$op",ct,null,("$op",repeated))is string existing)
            {
                var resumed=ParseMutation(existing);
                if(resumed.ProductId!=productId||resumed.ImagePath is null)throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                filePath=resumed.ImagePath;
            }
        }

        var bytes=await File.ReadAllBytesAsync(filePath,ct);
        // The limit is 3 × 1024 × 1024 = 3,145,728 bytes; an empty file is rejected with the same
        // code.
        if(bytes.Length>3*1024*1024||bytes.Length==0)throw new InvalidOperationException("TESTER_PRODUCT_IMAGE_TOO_LARGE");
        // The lowercase hex digest names the stored file, so identical content always maps to the
        // same path and a second copy is skipped.
        var hash=Convert.ToHexStringLower(SHA256.HashData(bytes));
        var extension=Path.GetExtension(filePath).ToLowerInvariant();
        // Only the extension decides the MIME type; the bytes are not inspected.
        var mime=extension switch{".jpg" or ".jpeg"=>"image/jpeg",".png"=>"image/png",".webp"=>"image/webp",_=>throw new InvalidOperationException("TESTER_PRODUCT_IMAGE_TYPE_INVALID")};
        var directory=Path.Combine(Path.GetDirectoryName(path)!,"images");
        Directory.CreateDirectory(directory);
        var localPath=Path.Combine(directory,hash+extension);
        if(!File.Exists(localPath))
        {
            // A unique temporary name plus `CreateNew` keeps concurrent writers from sharing a
            // file. The flush to disk before the move means `localPath` only ever appears with
            // complete content.
            var temporary=localPath+"."+Guid.NewGuid().ToString("N")+".tmp";
            try
            {
                await using(var file=new FileStream(temporary,FileMode.CreateNew,FileAccess.Write,FileShare.None))
                {
                    await file.WriteAsync(bytes,ct);
                    file.Flush(true);
                }
                // Overwrite is allowed because another writer with the same hash produced
                // identical bytes.
                File.Move(temporary,localPath,true);
            }
            finally{if(File.Exists(temporary))File.Delete(temporary);}
        }
        var operation=requestedOperation??Guid.CreateVersion7();

        await writer.WaitAsync(ct);
        try
        {
            await using var connection=await Open(ct);
            await using var transaction=(SqliteTransaction)await connection.BeginTransactionAsync(ct);
            // Checked again inside the transaction so two concurrent calls with one operation id
            // cannot both insert.
            if(await Scalar(connection,"SELECT payload_json FROM product_outbox WHERE operation_id=$op",ct,transaction,("$op",operation))is string previous)
            {
                var prior=ParseMutation(previous);
                // A reused id must match both product and stored path, otherwise the key is
                // treated as misused.
                if(prior.ProductId!=productId||prior.ImagePath!=localPath)throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                return new PosProductImageResult(productId,localPath,hash,mime,bytes.Length);
            }
            var values=await Row(connection,transaction,"SELECT card_json,detail_json,server_version,local_version,webshop_enabled FROM products WHERE product_id=$id",ct,("$id",productId))??throw new KeyNotFoundException("LOCAL_PRODUCT_NOT_FOUND");
            var card=JsonSerializer.Deserialize<ProductCardModel>((string)values[0]!,Json)!;
            var detail=JsonSerializer.Deserialize<ProductEditorSnapshot>((string)values[1]!,Json)!;
            // The new local version is `local_version + 1` (e.g. 4 becomes 5). `server_version` is
            // kept as the mutation's base, so the server can detect concurrent edits.
            var version=Convert.ToInt64(values[3])+1;
            detail=detail with{ImageReference=localPath,Version=version};
            card=card with{Image=localPath,Version=version};
            var mutation=new LocalProductMutation(operation,"IMAGE",productId,Convert.ToInt64(values[2]),version,["Image"],null,null,localPath);
            await Upsert(connection,transaction,card,detail,Convert.ToInt32(values[4])==1,"PENDING",Convert.ToInt64(values[2]),version,ct);
            await InsertOutbox(connection,transaction,mutation,ct);
            await WriteManifest(connection,transaction,ct);
            await transaction.CommitAsync(ct);
        }
        finally{writer.Release();}
        return new PosProductImageResult(productId,localPath,hash,mime,bytes.Length);
    }


    /// <summary>
    /// Extracts the content digest from an image reference built by `CommitImageAsync`. For
    /// example, "…/images/&lt;64 hex&gt;.png" yields the 64 lowercase hex characters. Null or empty
    /// gives null, and anything else that is not exactly 64 hex characters throws.
    /// </summary>
    public static string? ImageDigest(string? reference)
    {
        if(string.IsNullOrEmpty(reference))return null;
        // Cuts after the last '/', then drops any remaining directory part and the extension.
        var name=Path.GetFileNameWithoutExtension(reference[(reference.LastIndexOf('/')+1)..]);
        if(name.Length!=64||!name.All(char.IsAsciiHexDigit))throw new InvalidDataException("IMAGE_REFERENCE_INVALID");
        return name.ToLowerInvariant();
    }

    /// <summary>
    /// `expectedSha` is an optimistic check: removal only proceeds if the current image's digest
    /// equals it. A product with no image yields a null digest and so conflicts with any non-null
    /// value.
    /// </summary>
    public async Task<ProductEditorSnapshot> CommitImageRemovalAsync(Guid productId,Guid operation,string expectedSha,CancellationToken ct=default)
    {
        if(operation==Guid.Empty)throw new ArgumentException("IMAGE_OPERATION_INVALID");
        await writer.WaitAsync(ct);
        try
        {
            await using var connection=await Open(ct);
            await using var tx=(SqliteTransaction)await connection.BeginTransactionAsync(ct);
            // On replay, the current product is returned rather than the snapshot produced by the
            // first call.
            if(await Scalar(connection,"SELECT payload_json FROM product_outbox WHERE operation_id=$op",ct,tx,("$op",operation))is string previous)
            {var prior=ParseMutation(previous);if(prior.ProductId!=productId||prior.Kind!="IMAGE_REMOVE"||prior.ExpectedImageHash!=expectedSha)throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");return await GetProductAsync(productId,ct);}
            var values=await Row(connection,tx,"SELECT card_json,detail_json,server_version,local_version,webshop_enabled,sync_state FROM products WHERE product_id=$id",ct,("$id",productId))??throw new KeyNotFoundException();
            // Soft-deleted products are treated the same as missing ones.
            if((string)values[5]=="DELETED")throw new KeyNotFoundException();
            var card=JsonSerializer.Deserialize<ProductCardModel>((string)values[0],Json)!;
            var detail=JsonSerializer.Deserialize<ProductEditorSnapshot>((string)values[1],Json)!;
            if(ImageDigest(detail.ImageReference)!=expectedSha)throw new InvalidOperationException("IMAGE_VERSION_CONFLICT");
            var version=Convert.ToInt64(values[3])+1;
            var imageless=detail with{ImageReference=null,Version=version};
            card=card with{Image=null,Version=version};
            // The pre-removal snapshot and the expected hash travel in the payload, giving
            // conflict handling a base projection and the hash to compare.
            var mutation=new LocalProductMutation(operation,"IMAGE_REMOVE",productId,Convert.ToInt64(values[2]),version,["Image"],null,null,null,detail,null,null,expectedSha);
            await Upsert(connection,tx,card,imageless,Convert.ToInt32(values[4])==1,"PENDING",Convert.ToInt64(values[2]),version,ct);
            await InsertOutbox(connection,tx,mutation,ct);
            await WriteManifest(connection,tx,ct);
            await tx.CommitAsync(ct);
            return imageless;
        }
        finally{writer.Release();}
    }

    /// <summary>
    /// Leases up to `maximum` due rows and marks them SYNCING in one transaction, so two claimers
    /// cannot take the same row. A row is eligible only if no earlier row for the same product is
    /// still open, which keeps each product's mutations strictly ordered. A CREATE also waits while
    /// any earlier DELETE for any product is unfinished. In SQLite a negative LIMIT means no limit.
    /// </summary>
    public async Task<IReadOnlyList<LocalProductOutboxItem>> ClaimAsync(int maximum,CancellationToken ct=default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var connection=await Open(ct);
            await using var tx=(SqliteTransaction)await connection.BeginTransactionAsync(ct);
            var rows=await Rows(connection,tx,
                "SELECT o.operation_id,o.operation_kind,o.entity_id,o.payload_json,o.retry_count FROM product_outbox o "+
                "WHERE o.state IN ('PENDING','RETRY') AND (o.next_attempt_at IS NULL OR o.next_attempt_at<=$now) AND NOT EXISTS("+
                "SELECT 1 FROM product_outbox earlier WHERE earlier.entity_id=o.entity_id AND earlier.rowid<o.rowid AND earlier.state IN ('PENDING','SYNCING','RETRY','CONFLICT','BLOCKED_BY_CONFLICT')) "+
                "AND (o.operation_kind<>'CREATE' OR NOT EXISTS(SELECT 1 FROM product_outbox d WHERE d.operation_kind='DELETE' AND d.rowid<o.rowid AND d.state NOT IN ('SYNCED','SUPERSEDED'))) "+
                "ORDER BY o.rowid LIMIT $max",ct,("$now",UtcNow()),("$max",maximum));
            // Stamps a due time two minutes out on each claimed row; the same format as `UtcNow()`
            // is needed for the string comparison in the claim query.
            foreach(var row in rows)await Cmd(connection,tx,"UPDATE product_outbox SET state='SYNCING',next_attempt_at=strftime('%Y-%m-%dT%H:%M:%f+00:00','now','+2 minutes') WHERE operation_id=$id",ct,("$id",(string)row[0]!));
            await tx.CommitAsync(ct);
            return rows.Select(x=>new LocalProductOutboxItem(Guid.Parse((string)x[0]!),(string)x[1]!,Guid.Parse((string)x[2]!),(string)x[3]!,Convert.ToInt32(x[4]))).ToArray();
        }
        finally{writer.Release();}
    }


    /// <summary>
    /// Returns still-SYNCING rows to RETRY, due at once. Rows that have already moved to another
    /// state are left alone by the state guard. It runs without the writer lock or a transaction,
    /// so each update commits on its own.
    /// </summary>
    public async Task ReleaseClaimsAsync(IEnumerable<Guid> operations,CancellationToken ct=default)
    {
        await using var connection=await Open(ct);
        foreach(var id in operations)await Cmd(connection,null,"UPDATE product_outbox SET state='RETRY',next_attempt_at=NULL WHERE operation_id=$op AND state='SYNCING'",ct,("$op",id));
    }

    /// <summary>
    /// Records one failed attempt. A transient failure schedules a retry with exponential backoff.
    /// A conflict parks the row, blocks every other open row for the product and files a conflict
    /// record.
    /// </summary>
    public async Task RetryAsync(Guid operationId,string? error,bool conflict,CancellationToken ct=default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var connection=await Open(ct);
            await using var tx=(SqliteTransaction)await connection.BeginTransactionAsync(ct);
            var values=await Row(connection,tx,"SELECT entity_id,retry_count FROM product_outbox WHERE operation_id=$op",ct,("$op",operationId))??throw new KeyNotFoundException("LOCAL_OUTBOX_OPERATION_NOT_FOUND");
            var entityId=(string)values[0]!;var retry=Convert.ToInt32(values[1]);
            // Delay in seconds is min(120, 2^min(6, retry+1)): retry 0 gives 2, 2 gives 8, and 5
            // or more gives 64. The exponent cap means the 120 bound is never reached.
            var next=DateTimeOffset.UtcNow.AddSeconds(Math.Min(120,Math.Pow(2,Math.Min(6,retry+1))));
            // A conflict row gets no due time, so the claim query (which also needs state PENDING
            // or RETRY) never picks it up again.
            await Cmd(connection,tx,"UPDATE product_outbox SET state=$state,retry_count=retry_count+1,next_attempt_at=$next,last_error=$error WHERE operation_id=$op",ct,("$state",conflict?"CONFLICT":"RETRY"),("$next",conflict?DBNull.Value:next.ToString("O")),("$error",Safe(error)),("$op",operationId));
            if(conflict)
            {
                await Cmd(connection,tx,"UPDATE product_outbox SET state='BLOCKED_BY_CONFLICT',next_attempt_at=NULL,last_error='BLOCKED_BY_PRODUCT_CONFLICT' WHERE entity_id=$entity AND operation_id!=$op AND state NOT IN ('SYNCED','SUPERSEDED')",ct,("$entity",entityId),("$op",operationId));
                // OR IGNORE keeps a repeated conflict report from failing the transaction on a
                // constraint violation.
                await Cmd(connection,tx,"INSERT OR IGNORE INTO product_conflicts SELECT operation_id,entity_id,$error,payload_json,$at,NULL FROM product_outbox WHERE operation_id=$op",ct,("$error",Safe(error)),("$at",UtcNow()),("$op",operationId));
            }
            await tx.CommitAsync(ct);
        }
        finally{writer.Release();}
    }


    /// <summary>
    /// Read-only view for conflict handling without a lock. It returns null when the product is
    /// missing or has no open outbox rows; otherwise it returns the open mutations oldest first
    /// with their combined affected fields.
    /// </summary>
    public async Task<LocalProductConflictContext?> ConflictContextAsync(Guid productId,CancellationToken ct=default)
    {
        await using var connection=await Open(ct);
        var row=await Row(connection,null,"SELECT detail_json,webshop_enabled,server_version,local_version FROM products WHERE product_id=$id",ct,("$id",productId));
        if(row is null)return null;
        var rows=await Rows(connection,null,
            "SELECT payload_json FROM product_outbox WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED') ORDER BY rowid",
            ct,("$id",productId));
        if(rows.Count==0)return null;
        var mutations=rows.Select(x=>ParseMutation((string)x[0]!)).ToArray();
        return new(productId,JsonSerializer.Deserialize<ProductEditorSnapshot>((string)row[0]!,Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID"),
            Convert.ToInt32(row[1])==1,Convert.ToInt64(row[2]),Convert.ToInt64(row[3]),mutations,Affected(mutations));
    }

    /// <summary>
    /// Three-way merge of the open chain against an authoritative snapshot, using the oldest
    /// recorded base projection as the common ancestor. Example: base price 10, server 10, local 12
    /// makes price a local change and keeps 12. Base name A, server B, local A takes B. Base 10,
    /// server 11, local 12 is a genuine conflict.
    /// </summary>
    public async Task<LocalProductConflictReconciliation> ReconcileConflictChainAsync(Guid productId,ProductEditorSnapshot authoritative,bool webshopEnabled,CancellationToken ct=default)
    {
        await writer.WaitAsync(ct);
        try
        {
            await using var connection=await Open(ct);
            await using var tx=(SqliteTransaction)await connection.BeginTransactionAsync(ct);
            var row=await Row(connection,tx,"SELECT card_json,detail_json,webshop_enabled,server_version,local_version FROM products WHERE product_id=$id",ct,("$id",productId))??throw new KeyNotFoundException("LOCAL_PRODUCT_NOT_FOUND");
            var rows=await Rows(connection,tx,"SELECT payload_json FROM product_outbox WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED') ORDER BY rowid",ct,("$id",productId));
            if(rows.Count==0)return new(productId,LocalProductConflictDisposition.AlreadyConverged,[]);
            var mutations=rows.Select(x=>ParseMutation((string)x[0]!)).ToArray();
            var fields=Affected(mutations);
            var localCard=JsonSerializer.Deserialize<ProductCardModel>((string)row[0]!,Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
            var local=JsonSerializer.Deserialize<ProductEditorSnapshot>((string)row[1]!,Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
            var localWebshop=Convert.ToInt32(row[2])==1;var localVersion=Convert.ToInt64(row[4]);
            // Image mutations are never merged automatically.
            if(mutations.Any(x=>x.Kind is "IMAGE" or "IMAGE_REMOVE"))return new(productId,LocalProductConflictDisposition.GenuineConflict,fields);
            // Every affected field already matches the server, so the chain is closed with nothing
            // left to send.
            if(fields.All(x=>FieldEqual(x,local,localWebshop,authoritative,webshopEnabled))){await CloseConflictChain(connection,tx,productId,localCard,localVersion,authoritative,webshopEnabled,ct);await tx.CommitAsync(ct);return new(productId,LocalProductConflictDisposition.AlreadyConverged,fields);}
            // The first non-null base comes from the oldest mutation that recorded one; without it
            // no ancestor exists and the conflict stays genuine.
            var baseProjection=mutations.Select(x=>x.BaseProjection).FirstOrDefault(x=>x is not null);
            var baseWebshop=mutations.Select(x=>x.BaseWebshopEnabled).FirstOrDefault(x=>x is not null);
            if(baseProjection is null)return new(productId,LocalProductConflictDisposition.GenuineConflict,fields);
            // A field where local, base and server all differ pairwise cannot be resolved.
            if(fields.Any(field=>!FieldEqual(field,local,localWebshop,authoritative,webshopEnabled)&&!FieldEqual(field,baseProjection,baseWebshop??localWebshop,authoritative,webshopEnabled)&&!FieldEqual(field,baseProjection,baseWebshop??localWebshop,local,localWebshop)))
                return new(productId,LocalProductConflictDisposition.GenuineConflict,fields);
            // Fields the server left at base but that local changed are the edits that must be
            // replayed.
            var changed=fields.Where(field=>FieldEqual(field,baseProjection,baseWebshop??localWebshop,authoritative,webshopEnabled)&&!FieldEqual(field,baseProjection,baseWebshop??localWebshop,local,localWebshop)).ToArray();
            if(changed.Length==0){await CloseConflictChain(connection,tx,productId,localCard,localVersion,authoritative,webshopEnabled,ct);await tx.CommitAsync(ct);return new(productId,LocalProductConflictDisposition.AlreadyConverged,fields);}
            // `Merge` starts from the authoritative snapshot and copies in only the changed
            // fields, keeping the local version number.
            var merged=Merge(authoritative,local,changed) with{Version=localVersion};
            var mergedWebshop=changed.Contains("WebshopEnabled",StringComparer.Ordinal)?localWebshop:webshopEnabled;
            var operationId=Guid.CreateVersion7();
            var update=UpdateFrom(merged,authoritative.Version,operationId,mergedWebshop);
            var mutation=new LocalProductMutation(operationId,"UPDATE",productId,authoritative.Version,localVersion,changed,update,null,null,authoritative,webshopEnabled);
            var now=UtcNow();
            // Superseding before the insert leaves the new UPDATE as the product's only open row,
            // so the next claim picks it up first.
            await Cmd(connection,tx,"UPDATE product_outbox SET state='SUPERSEDED',next_attempt_at=NULL,last_error='SUPERSEDED_BY_AUTOMATIC_REBASE' WHERE entity_id=$id AND state NOT IN ('SYNCED','SUPERSEDED')",ct,("$id",productId));
            await InsertOutbox(connection,tx,mutation,ct);
            await Cmd(connection,tx,"UPDATE product_conflicts SET resolved_at=$at WHERE entity_id=$id AND resolved_at IS NULL",ct,("$at",now),("$id",productId));
            // `server_version` becomes the authoritative version, so later mutations are based on
            // what the server now holds.
            await Upsert(connection,tx,Card(merged,localCard.Category,localCard.AvailableQuantity,mergedWebshop),merged,mergedWebshop,"PENDING",authoritative.Version,localVersion,ct);
            await WriteManifest(connection,tx,ct);
            await tx.CommitAsync(ct);
            return new(productId,LocalProductConflictDisposition.RebasedLocal,fields,operationId);
        }
        finally{writer.Release();}
    }

    /// <summary>
    /// True when the chain converged or was rebased, false only for a genuine conflict.
    /// </summary>
    public async Task<bool> AcceptEquivalentCentralProjectionAsync(Guid productId,ProductEditorSnapshot authoritative,bool webshopEnabled,CancellationToken ct=default)=>(await ReconcileConflictChainAsync(productId,authoritative,webshopEnabled,ct)).Disposition!=LocalProductConflictDisposition.GenuineConflict;

    /// <summary>
    /// Makes every RETRY row due immediately. SYNCING, CONFLICT and blocked rows are not touched.
    /// </summary>
    public async Task WakeRetryableOutboxAsync(CancellationToken ct=default)
    {
        await writer.WaitAsync(ct);
        try{await using var connection=await Open(ct);await Cmd(connection,null,"UPDATE product_outbox SET next_attempt_at=NULL WHERE state='RETRY'",ct);}finally{writer.Release();}
    }
}
