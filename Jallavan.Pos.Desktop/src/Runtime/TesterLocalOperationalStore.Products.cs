/*
 * Keeps products in a local SQLite store, together with their categories, tax classes, barcodes
 * and a product outbox of pending changes, and reads them back as JSON-serialized snapshots and
 * cards. Every writing method here takes the shared writer semaphore and does its work in a single
 * transaction, so local writes never interleave. A deletion is queued by CommitDeletionAsync, can
 * have its base server version replaced by RebaseDeletionAsync, and is closed by
 * AcceptDeletionAsync. MarkRemovedAsync instead turns a product's open non-delete operations into
 * conflicts. Remote details are merged into the stored card, and the refreshed snapshot is read
 * back.
 */
using Microsoft.Data.Sqlite;
using System.Globalization;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;
public sealed partial class TesterLocalOperationalStore
{
 /// <summary>
 /// Returns null when no row exists for the id; otherwise deserializes the stored detail JSON.
 /// </summary>
 public async Task<Jallavan.Application.ProductEditorSnapshot?> GetProductAsync(Guid productId, CancellationToken ct=default){ await using var c=await Open(ct); var j=await Scalar(c,"SELECT detail_json FROM products WHERE product_id=$id",ct,null,[("$id",productId)]); return j is null?null:JsonSerializer.Deserialize<Jallavan.Application.ProductEditorSnapshot>((string)j,Json);}
 /// <summary>
 /// A product counts as locally changed if it has any outbox row, whatever that row's state, unless
 /// it is already marked DELETED.
 /// </summary>
 public async Task<IReadOnlyList<Jallavan.Application.ProductEditorSnapshot>> LocalChangesAsync(CancellationToken ct=default){ await using var connection=await Open(ct); var rows=await Rows(connection,null,"SELECT detail_json FROM products WHERE sync_state<>'DELETED' AND product_id IN (SELECT DISTINCT entity_id FROM product_outbox)",ct); return rows.Select(row=>JsonSerializer.Deserialize<Jallavan.Application.ProductEditorSnapshot>((string)row[0],Json)!).ToArray();}
 /// <summary>
 /// Only a CREATE that is still open counts, so one that is SYNCED or SUPERSEDED returns false.
 /// </summary>
 public async Task<bool> HasPendingCreationAsync(Guid productId, CancellationToken ct=default){ await using var connection=await Open(ct); var value=await Scalar(connection,"SELECT 1 FROM product_outbox WHERE entity_id=$id AND operation_kind='CREATE' AND state NOT IN ('SYNCED','SUPERSEDED') LIMIT 1",ct,null,[("$id",productId)]); return value is not null;}
 /// <summary>
 /// Returns early if this operation id is already in the outbox, so a repeated call adds nothing,
 /// and also if the product is already DELETED. The caller's expected version must match the stored
 /// snapshot's Version, or the deletion fails as a conflict. Open UPDATE and IMAGE operations are
 /// superseded and unresolved conflicts are closed before the DELETE is queued, so none of them is
 /// sent after it. The DELETE is built from the row's server_version and the next local_version.
 /// Removing the barcodes stops ResolveBarcodeAsync from finding the product.
 /// </summary>
 public async Task CommitDeletionAsync(Guid productId, long expectedVersion, Guid operation, CancellationToken ct=default){ if(operation==Guid.Empty) throw new ArgumentException("LOCAL_DELETE_OPERATION_REQUIRED"); await writer.WaitAsync(ct); try{ await using var c=await Open(ct); SqliteTransaction tx=(SqliteTransaction)await c.BeginTransactionAsync(ct); try{ if(await Scalar(c,"SELECT 1 FROM product_outbox WHERE operation_id=$op",ct,tx,[("$op",operation)])is not null) return; var current=await Row(c,tx,"SELECT detail_json,server_version,local_version,sync_state FROM products WHERE product_id=$id",ct,[("$id",productId)])??throw new KeyNotFoundException(); if((string)current[3]=="DELETED") return; var envelope=JsonSerializer.Deserialize<Jallavan.Application.ProductEditorSnapshot>((string)current[0],Json)!; if(envelope.Version!=expectedVersion) throw new InvalidOperationException("LOCAL_PRODUCT_VERSION_CONFLICT"); var mutation=new LocalProductMutation(operation,"DELETE",productId,Convert.ToInt64(current[1]),Convert.ToInt64(current[2])+1,["Deleted"],null,null,null,envelope); await Cmd(c,tx,"UPDATE product_outbox SET state='SUPERSEDED' WHERE entity_id=$id AND operation_kind IN ('UPDATE','IMAGE','IMAGE_REMOVE') AND state IN ('PENDING','RETRY','CONFLICT','BLOCKED_BY_CONFLICT')",ct,[("$id",productId)]); await Cmd(c,tx,"UPDATE product_conflicts SET resolved_at=$at WHERE entity_id=$id AND resolved_at IS NULL",ct,[("$at",UtcNow()),("$id",productId)]); await InsertOutbox(c,tx,mutation,ct); await Cmd(c,tx,"UPDATE products SET sync_state='DELETED',local_version=local_version+1 WHERE product_id=$id",ct,[("$id",productId)]); await Cmd(c,tx,"DELETE FROM barcodes WHERE product_id=$id",ct,[("$id",productId)]); await WriteManifest(c,tx,ct); await tx.CommitAsync(ct);} finally{await tx.DisposeAsync();}}finally{writer.Release();}}
 /// <summary>
 /// Rewrites the stored payload with the new BaseServerVersion and keeps the column in step. The
 /// operation is then set to RETRY with its schedule and error cleared. Throws KeyNotFoundException
 /// if the operation id has no outbox row.
 /// </summary>
 public async Task RebaseDeletionAsync(Guid operation, long version, CancellationToken ct=default){ await writer.WaitAsync(ct); try{ await using var c=await Open(ct); SqliteTransaction tx=(SqliteTransaction)await c.BeginTransactionAsync(ct); try{ var mutation=ParseMutation((string)(await Scalar(c,"SELECT payload_json FROM product_outbox WHERE operation_id=$op",ct,tx,[("$op",operation)])??throw new KeyNotFoundException()))with{BaseServerVersion=version}; await Cmd(c,tx,"UPDATE product_outbox SET payload_json=$body,base_server_version=$version,state='RETRY',next_attempt_at=NULL,last_error=NULL WHERE operation_id=$op",ct,[("$body",JsonSerializer.Serialize(mutation,Json)),("$version",version),("$op",operation)]); await tx.CommitAsync(ct);}finally{await tx.DisposeAsync();}}finally{writer.Release();}}
 /// <summary>
 /// Repeats the DELETED state and the barcode removal, which has no further effect if
 /// CommitDeletionAsync already did both. This keeps the product unresolvable even if its row was
 /// changed in between.
 /// </summary>
 public async Task AcceptDeletionAsync(Guid productId, Guid operation, CancellationToken ct=default){ await writer.WaitAsync(ct); try{ await using var c=await Open(ct); SqliteTransaction tx=(SqliteTransaction)await c.BeginTransactionAsync(ct); try{ await Cmd(c,tx,"UPDATE product_outbox SET state='SYNCED',accepted_at=$at,last_error=NULL WHERE operation_id=$op",ct,[("$at",UtcNow()),("$op",operation)]); await Cmd(c,tx,"UPDATE products SET sync_state='DELETED' WHERE product_id=$id",ct,[("$id",productId)]); await Cmd(c,tx,"DELETE FROM barcodes WHERE product_id=$id",ct,[("$id",productId)]); await WriteManifest(c,tx,ct); await tx.CommitAsync(ct);}finally{await tx.DisposeAsync();}}finally{writer.Release();}}
 /// <summary>
 /// Open non-delete operations become CONFLICT with PRODUCT_REMOVED, and their payloads are copied
 /// into product_conflicts. Operations already in CONFLICT are left out, so their existing records
 /// stay as they are. INSERT OR IGNORE skips a conflict row that a constraint rejects.
 /// </summary>
 public async Task MarkRemovedAsync(Guid productId, CancellationToken ct=default){ await writer.WaitAsync(ct); try{ await using var c=await Open(ct); SqliteTransaction tx=(SqliteTransaction)await c.BeginTransactionAsync(ct); try{ await Cmd(c,tx,"DELETE FROM barcodes WHERE product_id=$id",ct,[("$id",productId)]); await Cmd(c,tx,"UPDATE products SET sync_state='DELETED' WHERE product_id=$id",ct,[("$id",productId)]); var affected=await Rows(c,tx,"SELECT operation_id,payload_json FROM product_outbox WHERE entity_id=$id AND operation_kind<>'DELETE' AND state NOT IN ('SYNCED','SUPERSEDED','CONFLICT')",ct,[("$id",productId)]); foreach(var row in affected){await Cmd(c,tx,"UPDATE product_outbox SET state='CONFLICT',last_error='PRODUCT_REMOVED' WHERE operation_id=$op",ct,[("$op",(string)row[0])]); await Cmd(c,tx,"INSERT OR IGNORE INTO product_conflicts(operation_id,entity_id,error_code,payload_json,created_at) VALUES($op,$id,'PRODUCT_REMOVED',$body,$at)",ct,[("$op",(string)row[0]),("$id",productId),("$body",(string)row[1]),("$at",DateTimeOffset.UtcNow.ToString("O"))]);} await WriteManifest(c,tx,ct); await tx.CommitAsync(ct);}finally{await tx.DisposeAsync();}}finally{writer.Release();}}
 public Task<Jallavan.Application.ProductEditorSnapshot> ApplyRemoteDetailAsync(Jallavan.Application.ProductEditorSnapshot detail, CancellationToken ct=default) => ApplyRemoteDetailCoreAsync(detail,null,ct);
 public Task<Jallavan.Application.ProductEditorSnapshot> ApplyRemoteDetailAsync(Jallavan.Application.ProductEditorSnapshot detail,bool webshopEnabled,CancellationToken ct=default) => ApplyRemoteDetailCoreAsync(detail,webshopEnabled,ct);
 /// <summary>
 /// Fields the remote detail lacks come from the previous card: quantity, DRS fee and, as a
 /// fallback, the category name. If the category id is neither among the local categories nor on a
 /// previous card, the name is "". Without an explicit flag, the stored webshop flag is used, which
 /// is false when no row exists. The result is read back from the store rather than taken from the
 /// card.
 /// </summary>
 private async Task<Jallavan.Application.ProductEditorSnapshot> ApplyRemoteDetailCoreAsync(Jallavan.Application.ProductEditorSnapshot detail,bool? webshopEnabled,CancellationToken ct){ var previous=await GetCardAsync(detail.ProductId,ct); var category=(await CategoriesAsync(ct)).FirstOrDefault(x=>x.Id==detail.PrimaryCategoryId)?.Name??previous?.Category??""; var card=Card(detail,category,previous?.AvailableQuantity??0,webshopEnabled??await GetWebshopEnabledAsync(detail.ProductId,ct))with{DrsFee=previous?.DrsFee??0}; await ApplyRemoteAsync(card,null,0,ct); return (await GetProductAsync(detail.ProductId,ct))!;}
 public async Task<ProductCardModel?> GetCardAsync(Guid productId, CancellationToken ct=default){ await using var c=await Open(ct); var j=await Scalar(c,"SELECT card_json FROM products WHERE product_id=$id",ct,null,[("$id",productId)]); return j is null?null:JsonSerializer.Deserialize<ProductCardModel>((string)j,Json);}
 /// <summary>
 /// Only a stored value of 1 counts as enabled; a missing row gives false.
 /// </summary>
 public async Task<bool> GetWebshopEnabledAsync(Guid productId, CancellationToken ct=default){ await using var c=await Open(ct); var v=await Scalar(c,"SELECT webshop_enabled FROM products WHERE product_id=$id",ct,null,[("$id",productId)]); return v!=null&&Convert.ToInt32(v)==1;}
 /// <summary>
 /// Sums both table counts, so one non-empty table is enough to return true.
 /// </summary>
 public async Task<bool> HasReferenceDataAsync(CancellationToken ct=default){ await using var c=await Open(ct); var value=await Scalar(c,"SELECT (SELECT count(*) FROM categories)+(SELECT count(*) FROM tax_classes)",ct); return Convert.ToInt32(value??0)>0;}
 /// <summary>
 /// Upserts by id, replacing the JSON of existing entries and keeping rows that are absent from the
 /// inputs. Both loops share one transaction, so a failure leaves neither table changed.
 /// </summary>
 public async Task SeedReferenceDataAsync(IEnumerable<PosCategoryProjection> categories, IEnumerable<PosTaxClassProjection> taxes, CancellationToken ct=default){ await writer.WaitAsync(ct); try{ await using var c=await Open(ct); SqliteTransaction tx=(SqliteTransaction)await c.BeginTransactionAsync(ct); try{
 foreach(var r in categories)await Cmd(c,tx,"INSERT INTO categories VALUES($id,$json) ON CONFLICT(category_id) DO UPDATE SET projection_json=excluded.projection_json",ct,("$id",r.Id),("$json",JsonSerializer.Serialize(r,Json)));
 foreach(var r in taxes)await Cmd(c,tx,"INSERT INTO tax_classes VALUES($id,$json) ON CONFLICT(tax_class_id) DO UPDATE SET projection_json=excluded.projection_json",ct,("$id",r.Id),("$json",JsonSerializer.Serialize(r,Json)));
 await tx.CommitAsync(ct);} finally{await tx.DisposeAsync();}} finally{writer.Release();}}
 /// <summary>
 /// The SQL order is replaced by SortOrder, then Name. A row whose JSON deserializes to null fails
 /// the whole call.
 /// </summary>
 public async Task<IReadOnlyList<PosCategoryProjection>> CategoriesAsync(CancellationToken ct=default){ await using var c=await Open(ct); var r=await Rows(c,null,"SELECT projection_json FROM categories ORDER BY category_id",ct); return r.Select(x=>JsonSerializer.Deserialize<PosCategoryProjection>((string)x[0],Json)?? throw new InvalidOperationException("LOCAL_CATEGORY_INVALID")).OrderBy(x=>x.SortOrder).ThenBy(x=>x.Name).ToArray();}
 /// <summary>
 /// Sorted by Code; a null deserialization throws LOCAL_TAX_CLASS_INVALID.
 /// </summary>
 public async Task<IReadOnlyList<PosTaxClassProjection>> TaxClassesAsync(CancellationToken ct=default){ await using var c=await Open(ct); var r=await Rows(c,null,"SELECT projection_json FROM tax_classes ORDER BY tax_class_id",ct); return r.Select(x=>JsonSerializer.Deserialize<PosTaxClassProjection>((string)x[0],Json)?? throw new InvalidOperationException("LOCAL_TAX_CLASS_INVALID")).OrderBy(x=>x.Code).ToArray();}
 /// <summary>
 /// The code is normalized before the lookup so it matches stored values. The multiplier is stored
 /// as text and parsed with the invariant culture, so "12.5" gives 12.5. A searchable value of 1
 /// maps to true. Barcodes of deleted products have been removed, so those products return null.
 /// </summary>
 public async Task<PosBarcodeOwner?> ResolveBarcodeAsync(string barcode, CancellationToken ct=default){ barcode=ScannableCode.Normalize(barcode); await using var c=await Open(ct); var r=await Row(c,null,"SELECT p.detail_json,b.role,b.multiplier,b.searchable FROM barcodes b JOIN products p ON p.product_id=b.product_id WHERE b.value=$value",ct,[("$value",barcode)]); return r is null?null:new(JsonSerializer.Deserialize<Jallavan.Application.ProductEditorSnapshot>((string)r[0],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID"),new(barcode,(string)r[1],decimal.Parse((string)r[2],CultureInfo.InvariantCulture),Convert.ToInt32(r[3])==1));}
 /// <summary>
 /// Passes no edit base and false for the base webshop flag to Commit.
 /// </summary>
 public Task<Jallavan.Application.ProductEditorSnapshot> CommitUpdateAsync(Guid productId, PosProductUpdate update, CancellationToken ct=default) => Commit(productId,update,ct,null,false);
 /// <summary>
 /// Passes the snapshot the edit started from, and its webshop flag, to Commit.
 /// </summary>
 public Task<Jallavan.Application.ProductEditorSnapshot> CommitEditorUpdateAsync(Guid productId,PosProductUpdate update,Jallavan.Application.ProductEditorSnapshot editBase,bool baseWebshop,CancellationToken ct=default) => Commit(productId,update,ct,editBase,baseWebshop);
}
