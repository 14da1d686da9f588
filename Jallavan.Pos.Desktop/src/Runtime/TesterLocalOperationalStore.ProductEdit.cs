/*
 * Applies a product edit to the local SQLite store as one transaction, guarded by the shared
 * writer semaphore, and queues the change in product_outbox for later sync. An edit based on an
 * older local version is merged field by field with the stored product when the two sides changed
 * different fields. A reused operation id replays as a no-op. WithInventory recomputes a card's
 * available quantity from the central inventory record plus pending local deltas.
 */
using System.Security.Cryptography;
using System.Runtime.InteropServices;
using System.Numerics;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Microsoft.Data.Sqlite;
namespace Jallavan.Pos.Desktop.Runtime;

public sealed partial class TesterLocalOperationalStore
{
/// <summary>
/// Returns the stored detail snapshot after the edit, or the current snapshot when the operation id
/// was already recorded.
/// </summary>
private async Task<ProductEditorSnapshot> Commit(Guid productId, PosProductUpdate update, CancellationToken ct, ProductEditorSnapshot? editBase = null, bool baseWebshop = true)
    {
        // Serializes every local write so version numbers read here cannot be raced by another
        // commit.
        await writer.WaitAsync(ct);
        try
        {
            await using var c = await Open(ct);
            await using var tx = (SqliteTransaction)await c.BeginTransactionAsync(ct);
            var r = await Row(c,tx,"SELECT card_json,detail_json,server_version,local_version,webshop_enabled FROM products WHERE product_id=$id",ct,("$id",productId));
            if(r is null) throw new KeyNotFoundException("LOCAL_PRODUCT_NOT_FOUND");
            // Editor requests are fingerprinted by the update together with the base they were
            // made against, so a retry must match all three parts exactly.
            var requestKey = editBase is null ? null : JsonSerializer.Serialize(new { update,editBase,baseWebshop},Json);
            if(await Scalar(c,"SELECT payload_json FROM product_outbox WHERE operation_id=$op",ct,tx,("$op",update.OperationId)) is string existing)
            {
                var previous = ParseMutation(existing);
                // An outbox entry with an editor fingerprint only needs the same product and the
                // same fingerprint to count as a replay.
                if(previous.EditorRequest is not null)
                {
                    if(previous.ProductId!=productId || requestKey!=previous.EditorRequest)throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                    return JsonSerializer.Deserialize<ProductEditorSnapshot>((string)r[1],Json)!;
                }
                // Entries without a fingerprint are compared by update content, with the expected
                // version and webshop flag aligned to what was stored before serializing.
                var replayUpdate=update with{ExpectedVersion=previous.BaseServerVersion,WebshopEnabled=update.WebshopEnabled??previous.Update?.WebshopEnabled};
                if(previous.ProductId!=productId || previous.Update is null || JsonSerializer.Serialize(replayUpdate,Json)!=JsonSerializer.Serialize(previous.Update,Json)) throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                return JsonSerializer.Deserialize<ProductEditorSnapshot>((string)r[1],Json)!;
            }
            var previousDetail = JsonSerializer.Deserialize<ProductEditorSnapshot>((string)r[1],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
            // local is the version this commit will write; for example, a stored local_version of
            // 4 gives 5, and an update expecting 4 skips the merge path.
            var server=Convert.ToInt64(r[2]);var local=Convert.ToInt64(r[3])+1;
            if(update.ExpectedVersion!=local-1)
            {
                // A stale edit can only be merged when the caller supplies the exact snapshot its
                // ExpectedVersion refers to.
                if(editBase is null || editBase.ProductId!=productId || editBase.Version!=update.ExpectedVersion)throw new InvalidOperationException("VERSION_CONFLICT");
                var draft=new ProductEditorSnapshot(productId,update.Name,update.Amount,update.Unit,update.SellingPriceBrutto,update.AgeRestricted,update.DrsApplicable,update.DrsConfigurationId,update.PrimaryCategoryId,editBase.Version,update.Ean??editBase.Ean,update.PackageEan,update.PackageQuantity,update.TaxClassId,editBase.VatRate,update.PurchaseCostBrutto,update.TargetGrossMargin,editBase.ImageReference,update.DrsQuantityPerMerchandiseUnit,update.Barcodes??(update.Ean is null?((editBase.Barcodes??DefaultBindings(editBase.Ean,editBase.PackageEan,editBase.PackageQuantity)).Where(x=>x.Role is not("PACK" or "CASE")).Concat(DefaultBindings(null,update.PackageEan,update.PackageQuantity)).ToArray()):Bindings(update)));
                var remoteWebshop=Convert.ToInt32(r[4])==1;var draftWebshop=update.WebshopEnabled??baseWebshop;
                var clientChanged=Changed(editBase,draft,baseWebshop,draftWebshop);var remoteChanged=Changed(editBase,previousDetail,baseWebshop,remoteWebshop);
                // Overlapping changed fields are a conflict, except implicit barcode changes that
                // Equivalent judges compatible with the remote barcodes.
                if(clientChanged.Intersect(remoteChanged).Any(x=>!(x==nameof(ProductEditorSnapshot.Barcodes)&&update.Barcodes is null&&previousDetail.Barcodes is not null&&Equivalent(editBase.Barcodes,draft.Barcodes,previousDetail.Barcodes)))) throw new InvalidOperationException("VERSION_CONFLICT");
                var latest=Merge(previousDetail,draft,clientChanged);
                // The merged result is rewritten as an update against the current local version,
                // so the code below treats it like a fresh edit.
                update=UpdateFrom(latest,local-1,update.OperationId,clientChanged.Contains("WebshopEnabled")?draftWebshop:remoteWebshop);
            }
            // Without explicit barcodes or a new EAN, existing non-package bindings are kept and
            // the PACK/CASE bindings are rebuilt from the new package fields.
            var bindings=update.Barcodes!=null?update.Barcodes:(update.Ean is null?((previousDetail.Barcodes??DefaultBindings(previousDetail.Ean,previousDetail.PackageEan,previousDetail.PackageQuantity)).Where(x=>x.Role is not("PACK" or "CASE")).Concat(DefaultBindings(null,update.PackageEan,update.PackageQuantity)).ToArray()):Bindings(update));
            foreach(var item in bindings)
            {
                // Comparison uses the normalized code, so differently formatted forms of one code
                // still collide with another product's barcode.
                if(await Scalar(c,"SELECT 1 FROM barcodes WHERE value=$value AND product_id!=$id",ct,tx,("$value",ScannableCode.Normalize(item.Value)),("$id",productId))!=null)throw new InvalidOperationException("BARCODE_ALREADY_OWNED");
            }
            var detail=new ProductEditorSnapshot(productId,update.Name,update.Amount,update.Unit,update.SellingPriceBrutto,update.AgeRestricted,update.DrsApplicable,update.DrsConfigurationId,update.PrimaryCategoryId,local,update.Ean??previousDetail.Ean,update.PackageEan,update.PackageQuantity,update.TaxClassId,previousDetail.VatRate,update.PurchaseCostBrutto,update.TargetGrossMargin,previousDetail.ImageReference,update.DrsQuantityPerMerchandiseUnit,bindings);
            var card=JsonSerializer.Deserialize<ProductCardModel>((string)r[0],Json)??throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
            var remoteWebshop2=Convert.ToInt32(r[4])==1;var mergedWebshop=update.WebshopEnabled??remoteWebshop2;var merged=Card(detail,card.Category,card.AvailableQuantity,mergedWebshop);
            // The queued update targets the last server version, not the local one, and keeps the
            // previous snapshot and webshop flag.
            var op=new LocalProductMutation(update.OperationId,"UPDATE",productId,server,local,Changed(previousDetail,detail,remoteWebshop2,mergedWebshop),update with{ExpectedVersion=server,WebshopEnabled=update.WebshopEnabled},null,null,previousDetail,remoteWebshop2,requestKey,null);
            // The product row, outbox entry and manifest are written together, so either all of
            // them take effect or none does.
            await Upsert(c,tx,merged,detail,mergedWebshop,"PENDING",server,local,ct); await InsertOutbox(c,tx,op,ct); await WriteManifest(c,tx,ct); await tx.CommitAsync(ct);
            return detail;
        }
        finally{writer.Release();}
    }

    private static async Task<ProductCardModel> WithInventory(SqliteConnection c,SqliteTransaction tx,ProductCardModel incoming,long sequence,CancellationToken ct)
    {
        var inv=await Row(c,tx,"SELECT central_quantity,central_sequence FROM local_inventory_authority WHERE product_id=$id",ct,("$id",incoming.Id));
        // Central quantity replaces the incoming one only when the incoming sequence is older; for
        // example, incoming sequence 7 against central sequence 9 uses the central figure before
        // the pending local delta is added.
        var central=inv is not null && sequence<Convert.ToInt64(inv[1])?(decimal?)ParseDecimal(inv[0]):null;
        var merged=incoming with{AvailableQuantity=(central??incoming.AvailableQuantity)+await PendingDelta(c,tx,incoming.Id,ct)};
        return merged;
    }
}
