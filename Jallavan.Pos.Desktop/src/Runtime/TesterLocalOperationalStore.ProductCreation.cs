/*
 * Creates a product in the local SQLite store inside one transaction, holding the writer semaphore
 * so that only one create runs at a time. The operation id works as an idempotency key. If the
 * same request is repeated, the code returns the stored product with a final flag of true. If a
 * different request reuses the same id, it throws. A new create first checks for barcode and
 * product-id conflicts. It then writes the product row, the outbox mutation and the manifest, and
 * commits.
 */
using System.Data;
using System.Text;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;
public sealed partial class TesterLocalOperationalStore
{
    public async Task<PosProductCreateResult> CreateProductAsync(PosProductCreate create, CancellationToken ct = default)
    {
        // The finally block releases the semaphore on every exit path, including throws and the
        // early replay return.
        await writer.WaitAsync(ct);
        try
        {
            await using SqliteConnection conn = await Open(ct);
            await using SqliteTransaction tx = (SqliteTransaction)await conn.BeginTransactionAsync(ct);
            object?[]? duplicate = await Row(conn, tx, "SELECT entity_id,payload_json FROM product_outbox WHERE operation_id=$op", ct, ("$op", create.OperationId));
            if (duplicate is not null)
            {
                LocalProductMutation oldMutation = ParseMutation((string)duplicate[1]!);
                // Both requests are serialized with ProductId cleared before comparing. A retry
                // that left the id empty therefore still matches the stored request, which holds
                // the generated id. Any other differing field throws.
                if (oldMutation.Create is null || JsonSerializer.Serialize(oldMutation.Create with { ProductId = null }, Json) != JsonSerializer.Serialize(create with { ProductId = null }, Json))
                    throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                Guid existing = Guid.Parse((string)duplicate[0]!);
                ProductEditorSnapshot oldSnapshot = await ReadDetail(conn, tx, existing, ct);
                object oldCardObject = await Scalar(conn, "SELECT card_json FROM products WHERE product_id=$id", ct, tx, ("$id", existing)) ?? throw new KeyNotFoundException("LOCAL_PRODUCT_NOT_FOUND");
                ProductCardModel oldCard = JsonSerializer.Deserialize<ProductCardModel>((string)oldCardObject, Json) ?? throw new InvalidOperationException("LOCAL_PRODUCT_INVALID");
                // A replay builds its result from the current stored rows, not from the incoming
                // request.
                return new(oldSnapshot, oldSnapshot.Ean ?? "", oldSnapshot.PackageEan, oldSnapshot.PackageQuantity, oldCard.AvailableQuantity, "ACTIVE", await Webshop(conn, tx, existing, ct), true);
            }
            // A caller-supplied id is kept; otherwise a new version 7 GUID is generated.
            Guid productId = create.ProductId ?? Guid.CreateVersion7();
            PosProductCreate normalized = create with { ProductId = productId };
            IReadOnlyList<ProductBarcodeBinding> barcodes = Bindings(create);
            ProductEditorSnapshot creation = new(productId, create.Name, create.Amount, create.Unit, create.SellingPriceBrutto, create.AgeRestricted, create.DrsApplicable, create.DrsConfigurationId, create.PrimaryCategoryId, 1, create.Ean, create.PackageEan, create.PackageQuantity, create.TaxClassId, null, create.PurchaseCostBrutto, create.TargetGrossMargin, null, create.DrsQuantityPerMerchandiseUnit, barcodes);
            ProductCardModel creationCard = Card(creation, "", create.OpeningStock, create.WebshopEnabled);
            foreach (ProductBarcodeBinding binding in barcodes)
            {
                // Each value is normalized before the lookup. If any code is already owned, the
                // whole create aborts, and the uncommitted transaction writes nothing.
                if (await Scalar(conn, "SELECT 1 FROM barcodes WHERE value=$value", ct, tx, ("$value", ScannableCode.Normalize(binding.Value))) is not null) throw new InvalidOperationException("BARCODE_ALREADY_OWNED");
            }
            if (await Scalar(conn, "SELECT 1 FROM products WHERE product_id=$id", ct, tx, ("$id", productId)) is not null) throw new InvalidOperationException("LOCAL_PRODUCT_ID_CONFLICT");
            LocalProductMutation mutation = new(create.OperationId, "CREATE", productId, 0, 1, ["*"], null, normalized);
            // The commit comes only after all three writes, so a failure in any of them leaves no
            // partial product.
            await Upsert(conn, tx, creationCard, creation, create.WebshopEnabled, "PENDING", 0, 1, ct);
            await InsertOutbox(conn, tx, mutation, ct);
            await WriteManifest(conn, tx, ct);
            await tx.CommitAsync(ct);
            return new(creation, create.Ean, create.PackageEan, create.PackageQuantity, create.OpeningStock, "ACTIVE", create.WebshopEnabled, false);
        }
        finally { writer.Release(); }
    }
}
