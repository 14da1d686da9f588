/*
 * Maps the device routes for product images, stock adjustments, receivings and the product sales
 * summary onto the token-checked group that MapCatalogue passes in, plus one image route on the
 * app itself that needs no device token. Image bytes are files under ObjectRoot, keyed by tenant
 * and SHA-256, while ProductImage rows hold the reference, media type and status. Writes record
 * the device's operation id so that a repeat replays instead of writing twice. Image routes do
 * this through PriorAsync, Applied and Change; adjustments and receivings do it through their
 * services, with per-step ids from Step.
 */
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>Product images, inventory adjustments, receivings and product sales.</summary>
public static partial class CatalogueRoutes
{
    // PosInventoryAdjustment (operationId) and the offline queue's body (clientMutationId);
    // PosReceiving; the image removal's snake_case object.
    sealed record Adjustment(Guid ProductId, string Direction, decimal Quantity, string Reason, string? Note, Guid? OperationId, Guid? ClientMutationId);
    /// <summary>
    /// The POS's OperationId is used as is for the finalization, and through Step for every earlier
    /// step.
    /// </summary>
    sealed record Receiving(Guid ProductId, decimal Quantity, decimal PurchaseCostBrutto, string SupplierName, string? SupplierReference, string? SupplierItemCode,
        string? DocumentReference, Guid OperationId);
    sealed record ImageRemoval([property: System.Text.Json.Serialization.JsonPropertyName("operation_id")] Guid OperationId,
        [property: System.Text.Json.Serialization.JsonPropertyName("expected_sha256")] string? ExpectedSha256);

    /// <summary>
    /// JALLAVAN_OBJECT_STORAGE_ROOT: the folder that holds the central's stored objects (product
    /// images); by default JALLAVAN/Central/objects under the local application data folder.
    /// </summary>
    static readonly string ObjectRoot = Path.GetFullPath(Environment.GetEnvironmentVariable("JALLAVAN_OBJECT_STORAGE_ROOT") is { Length: > 0 } root
        ? root : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData, Environment.SpecialFolderOption.Create), "JALLAVAN", "Central", "objects"));

    /// <summary>
    /// Called at the end of MapCatalogue with its device group, so every api route here passes the
    /// Bearer check and can read Central.Scope. The app is needed only for the image route, which
    /// sits outside that group.
    /// </summary>
    static void MapStock(WebApplication app, RouteGroupBuilder api, Central central)
    {
        // Upload (multipart operationId + image): the bytes stored under their SHA-256, the product's
        // image replaced, and a PRODUCT change naming the ImageReference so the POS fetches it again.
        api.MapPost("pos/products/{id:guid}/image", async (HttpContext http, Guid id, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var form = await http.Request.ReadFormAsync(ct);
            // Guid.Parse throws on a missing or malformed operationId field, so the request fails
            // before anything is read or stored.
            var operation = Guid.Parse(form["operationId"].ToString());
            var file = form.Files["image"] ?? throw new ArgumentException("IMAGE_REQUIRED");
            // The type is judged by the Content-Type the client declares on the form part; the
            // bytes themselves are not inspected.
            if (file.ContentType is not ("image/jpeg" or "image/png" or "image/webp")) throw new ArgumentException("IMAGE_TYPE_INVALID");
            using var buffer = new MemoryStream();
            await file.CopyToAsync(buffer, ct);
            // The lowercase hex SHA-256 of the bytes is the image's identity. It names the stored
            // file, ends the public reference and serves as the request fingerprint, so reusing an
            // operation id with different image bytes fails in PriorAsync.
            var sha = Convert.ToHexStringLower(SHA256.HashData(buffer.ToArray()));
            await using var db = central.Factory.Create(scope.TenantId);
            // The product is checked before the idempotency lookup, so an unknown product is
            // refused even on a repeat.
            var product = await db.Products.SingleOrDefaultAsync(x => x.TenantId == scope.TenantId && x.Id == id, ct) ?? throw new KeyNotFoundException("PRODUCT_NOT_FOUND");
            if (await PriorAsync(db, scope, operation, "POS_PRODUCT_IMAGE", sha, ct) is null)
            {
                // CopyToAsync left the buffer at its end; without rewinding, PutObjectAsync would
                // copy nothing and store an empty file.
                buffer.Position = 0;
                await PutObjectAsync(ImageKey(scope.TenantId, sha), buffer, ct);
                // The reference names the central host of the device's channel, so a TESTER device
                // gets links on the tester host and any other channel gets the live host.
                var host = await central.ChannelAsync(scope, ct) == DeviceReleaseChannel.TESTER ? JallavanEndpointAuthority.TesterCentralHost : JallavanEndpointAuthority.LiveCentralHost;
                var reference = $"https://{host}/api/v1/tester-product-images/{scope.TenantId:D}/{id:D}/{sha}";
                // Every image still active for the product is retired before the new primary row
                // is added, so the new row takes their place in the listing and on the image
                // route.
                foreach (var old in await db.ProductImages.Where(x => x.TenantId == scope.TenantId && x.ProductId == id && x.Status == RecordStatus.ACTIVE).ToListAsync(ct)) old.Retire();
                db.Add(new ProductImage(await db.Tenants.SingleAsync(x => x.Id == scope.TenantId, ct), product, reference, sha, file.ContentType, buffer.Length, isPrimary: true));
                var now = central.Clock.UtcNow;
                // The mutation, the new image row and the PRODUCT change go out in one
                // SaveChangesAsync.
                db.Add(Applied(scope, operation, "POS_PRODUCT_IMAGE", sha, now));
                // The product itself is not modified, so the change carries its current Version;
                // the payload's ImageReference tells the POS which image to fetch.
                db.Add(Change(scope, "PRODUCT", id, product.Version, new { product.Id, Status = product.Status.ToString(), ImageReference = reference }, now, operation));
                await db.SaveChangesAsync(ct);
            }
            // This read runs on first calls and replays alike. On a replay it finds the row
            // written earlier for the same bytes, taking the newest if those bytes were uploaded
            // more than once, and it does not filter by status. ByteLength falls back to 0 when
            // the row has none.
            var image = await db.ProductImages.AsNoTracking().Where(x => x.TenantId == scope.TenantId && x.ProductId == id && x.Sha256 == sha).OrderByDescending(x => x.CreatedAt).FirstAsync(ct);
            return new { ProductId = id, ImageReference = image.AssetReference, Sha256 = sha, image.MimeType, ByteLength = image.ByteLength ?? 0 };
        });

        // Removal of the product's image, refused when it is no longer the one the POS saw.
        api.MapPost("pos/products/{id:guid}/image/remove", async (HttpContext http, Guid id, ImageRemoval r, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            var product = await db.Products.AsNoTracking().SingleOrDefaultAsync(x => x.TenantId == scope.TenantId && x.Id == id, ct) ?? throw new KeyNotFoundException("PRODUCT_NOT_FOUND");
            var active = await db.ProductImages.Where(x => x.TenantId == scope.TenantId && x.ProductId == id && x.Status == RecordStatus.ACTIVE)
                .OrderByDescending(x => x.IsPrimary).ThenByDescending(x => x.CreatedAt).ToListAsync(ct);
            // Only the kind of the earlier mutation is compared here, not its fingerprint, so a
            // repeat with the same id replays whatever ExpectedSha256 it carries.
            var prior = await db.CentralSyncMutations.AsNoTracking().SingleOrDefaultAsync(x => x.DeviceId == scope.DeviceId && x.OperationId == r.OperationId, ct);
            if (prior is not null)
            {
                if (prior.MutationKind != "POS_PRODUCT_IMAGE_REMOVE") throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                // The fingerprint stored for a removal is the hash of the image it retired, so the
                // replay answers with that image's reference. When nothing was active the
                // fingerprint is "NONE", no row matches and the reference is null.
                var removed = await db.ProductImages.AsNoTracking().Where(x => x.TenantId == scope.TenantId && x.ProductId == id && x.Sha256 == prior.RequestFingerprint)
                    .Select(x => x.AssetReference).FirstOrDefaultAsync(ct);
                return new { ProductId = id, ImageReference = removed, Replayed = true };
            }
            // By the ordering above, current is the primary image, else the newest one; it is null
            // when the product has no active image.
            var current = active.FirstOrDefault();
            // The comparison ignores case, so an uppercase hash from the POS still matches the
            // lowercase stored one. A null ExpectedSha256 skips the check and removes whatever is
            // active. An expected hash with no active image conflicts.
            if (r.ExpectedSha256 is not null && !string.Equals(r.ExpectedSha256, current?.Sha256, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("IMAGE_VERSION_CONFLICT");
            // Every active image is retired, not just current, so the product is left with no
            // image.
            foreach (var image in active) image.Retire();
            var now = central.Clock.UtcNow;
            db.Add(Applied(scope, r.OperationId, "POS_PRODUCT_IMAGE_REMOVE", current?.Sha256 ?? "NONE", now));
            db.Add(Change(scope, "PRODUCT", id, product.Version, new { product.Id, Status = product.Status.ToString(), ImageReference = (string?)null }, now, r.OperationId));
            await db.SaveChangesAsync(ct);
            return new { ProductId = id, ImageReference = current?.AssetReference, Replayed = false };
        });

        api.MapGet("pos/product-images", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            var images = await db.ProductImages.AsNoTracking().Where(x => x.TenantId == scope.TenantId && x.Status == RecordStatus.ACTIVE)
                .OrderByDescending(x => x.IsPrimary).ThenByDescending(x => x.CreatedAt).ToListAsync(ct);
            // Grouping keeps the first row of each product, so with the ordering above each
            // product lists its primary image, or the newest one when none is primary. Products
            // with no active image are absent.
            return images.GroupBy(x => x.ProductId).Select(x => new { ProductId = x.Key, ImageReference = x.First().AssetReference }).ToList();
        });

        // 006's image host (CentralQaImages): no device token; the bytes of the product's active
        // image whose SHA-256 is the last path segment.
        app.MapGet("api/v1/tester-product-images/{tenant:guid}/{product:guid}/{sha256}", async (Guid tenant, Guid product, string sha256, CancellationToken ct) =>
        {
            // The tenant comes from the path because this route has no device scope; the reference
            // built at upload carries tenant, product and hash in that order.
            await using var db = central.Factory.Create(tenant);
            // Stored hashes are lowercase hex, so the path segment is lowercased to match whatever
            // case a client sends; a retired image is not served.
            var image = await db.ProductImages.AsNoTracking().FirstOrDefaultAsync(x => x.TenantId == tenant && x.ProductId == product
                && x.Sha256 == sha256.ToLowerInvariant() && x.Status == RecordStatus.ACTIVE, ct);
            // The file is opened under the row's own hash and the tenant's key, and it is streamed
            // with the media type recorded at upload.
            return image is null ? Results.NotFound(new { code = "PRODUCT_IMAGE_NOT_FOUND" }) : Results.Stream(OpenObject(ImageKey(tenant, image.Sha256)), image.MimeType);
        });

        // Both bodies: PosInventoryAdjustment from the inventory gateway and the offline queue's.
        // EfManualInventoryAdjustmentService (manager only) commits the movement and the
        // PRODUCT_INVENTORY change; Before/After come from the movement, BalanceVersion from that change.
        api.MapPost("pos/inventory/adjustments", async (HttpContext http, Adjustment a, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var actor = await central.ActorAsync(scope, ct);
            // The inventory gateway sends OperationId and the offline queue sends
            // ClientMutationId; whichever is set becomes the idempotency key, and a body with
            // neither is refused.
            var operation = a.OperationId ?? a.ClientMutationId ?? throw new ArgumentException("OPERATION_ID_REQUIRED");
            await using var db = central.Factory.Create(scope.TenantId);
            // Whether this is a replay is read before AdjustAsync runs, because afterwards an
            // adjustment with this id would exist in either case.
            var replayed = await db.ManualInventoryAdjustments.AsNoTracking().AnyAsync(x => x.OperationId == operation, ct);
            var adjustment = await new EfManualInventoryAdjustmentService(db).AdjustAsync(new ManualAdjustmentCommand(scope.TenantId, scope.StoreId, a.ProductId,
                Central.Parse<InventoryDirection>(a.Direction, "INVENTORY_DIRECTION_INVALID"), a.Quantity, Central.Parse<InventoryAdjustmentReason>(a.Reason, "INVENTORY_ADJUSTMENT_REASON_INVALID"), actor.Reference, actor.Role, operation,
                central.Clock.UtcNow, a.Note, Origin: scope), ct);
            var movement = await db.InventoryMovements.AsNoTracking().SingleAsync(x => x.Id == adjustment.MovementId, ct);
            // The PRODUCT_INVENTORY change is written under an id derived by ProjectionOperation,
            // not under the request's own id, so it is looked up by that derived id; SingleAsync
            // expects exactly one.
            var projection = EfManualInventoryAdjustmentService.ProjectionOperation(operation);
            var version = await db.CentralSyncChanges.AsNoTracking().Where(x => x.RecordKind == "PRODUCT_INVENTORY" && x.OperationId == projection).Select(x => x.EntityVersion).SingleAsync(ct);
            return new { AdjustmentId = adjustment.Id, adjustment.ProductId, Before = movement.BeforeQuantity, After = movement.AfterQuantity, BalanceVersion = version, Replayed = replayed };
        });

        // A direct receiving through the receiving services: the supplier by its name and reference
        // (created when new), its item code mapped to the product (the POS's item code, else the
        // product's unit barcode), a manual draft with one line, resolved, ready and finalized.
        // Each step has an operation id of its own derived from the POS's, so a repeat replays it.
        api.MapPost("pos/receivings", async (HttpContext http, Receiving r, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var (login, role) = await central.ActorAsync(scope, ct);
            var clock = central.Clock;
            await using var db = central.Factory.Create(scope.TenantId);
            // A finished receiving is found by its finalization id, which is the POS's id itself.
            // When it is found, every step below is skipped and only the stock figures are read
            // again.
            var receiving = await db.GoodsReceivings.AsNoTracking().SingleOrDefaultAsync(x => x.FinalizationOperationId == r.OperationId, ct);
            var replayed = receiving is not null;
            if (receiving is null)
            {
                var product = await db.Products.AsNoTracking().SingleOrDefaultAsync(x => x.Id == r.ProductId, ct) ?? throw new KeyNotFoundException("PRODUCT_NOT_FOUND");
                // An active supplier with exactly this legal name and account reference is reused;
                // otherwise one is created under the derived "supplier" step id.
                var supplierId = await db.Suppliers.AsNoTracking().Where(x => x.Status == SupplierStatus.ACTIVE && x.LegalName == r.SupplierName && x.AccountReference == r.SupplierReference)
                    .Select(x => (Guid?)x.Id).FirstOrDefaultAsync(ct) ?? (await new EfSupplierService(db, clock).CreateAsync(new CreateSupplierCommand(scope.TenantId,
                        new SupplierMasterInput(r.SupplierName, AccountReference: r.SupplierReference), new SupplierActor(login, role), "POS direct receiving", Step(r.OperationId, "supplier")), ct)).Id;
                // The item code falls back from the POS's code to an active unit barcode and then
                // to the product id in 32-digit "N" form, so the mapping and the line always get a
                // code.
                var itemCode = r.SupplierItemCode ?? await db.Barcodes.AsNoTracking().Where(x => x.ProductId == product.Id && x.Type == BarcodeType.UNIT && x.Status == RecordStatus.ACTIVE)
                    .Select(x => x.Value).FirstOrDefaultAsync(ct) ?? product.Id.ToString("N");
                var mappings = new EfSupplierMappingService(db, clock);
                // A mapping is created when the code has none or when it points to another
                // product; when it already points here, this step is skipped.
                if ((await mappings.GetCurrentAsync(scope.TenantId, supplierId, itemCode, ct))?.ProductId != product.Id)
                    await mappings.CreateAsync(new CreateSupplierMappingCommand(scope.TenantId, supplierId, itemCode, product.Id, new SupplierMappingEvidence(),
                        new SupplierActor(login, role), "POS direct receiving", "[]", Step(r.OperationId, "mapping")), ct);
                // The tenant's currency and the current UTC date go into the header below.
                var currency = await db.Tenants.Where(x => x.Id == scope.TenantId).Select(x => x.Currency).SingleAsync(ct);
                var drafts = new EfReceivingDraftService(db, clock);
                var draft = await drafts.CreateAsync(new CreateReceivingDraftCommand(scope.TenantId, scope.StoreId, ReceivingSourceType.MANUAL, null, Step(r.OperationId, "draft"), login, role), ct);
                // The document type is DELIVERY_NOTE only when the POS sends a document reference;
                // otherwise it is null.
                draft = await drafts.SetHeaderAsync(new SetReceivingHeaderCommand(scope.TenantId, draft.Id, draft.Version, supplierId, r.SupplierName,
                    r.DocumentReference is null ? null : ReceivingDocumentType.DELIVERY_NOTE, r.DocumentReference!, r.DocumentReference!, null,
                    DateOnly.FromDateTime(clock.UtcNow.UtcDateTime), currency, Step(r.OperationId, "header"), login, role), ct);
                // The single merchandise line uses one quantity as its supplier, document,
                // physical and sellable quantity. BruttoTotal is unit cost times quantity, for
                // example 2.50 × 4 = 10.00. Its line key is "POS:" plus the operation id in "N"
                // form.
                var line = await drafts.AddLineAsync(new AddReceivingLineCommand(scope.TenantId, draft.Id, new ReceivingLineInput(ReceivingLineClassification.MERCHANDISE,
                    ReceivingLineClassification.MERCHANDISE, $"POS:{r.OperationId:N}", ReceivingEvidenceProvenance.MANUAL, itemCode, itemCode, product.Name, product.Name,
                    SupplierQuantity: r.Quantity, DocumentMerchandiseQuantity: r.Quantity, AcceptedPhysicalQuantity: r.Quantity, AcceptedSellableQuantity: r.Quantity,
                    BruttoUnit: r.PurchaseCostBrutto, BruttoTotal: r.PurchaseCostBrutto * r.Quantity), Step(r.OperationId, "line"), login, role), ct);
                // The line is resolved at the version AddLineAsync returned; MarkReadyAsync takes
                // the draft version from SetHeaderAsync, and finalization takes the one
                // MarkReadyAsync returned.
                await drafts.ResolveLineAsync(new ResolveReceivingLineCommand(scope.TenantId, draft.Id, line.Id, line.Version, false, Step(r.OperationId, "resolve"), login, role), ct);
                draft = await drafts.MarkReadyAsync(new MarkReceivingReadyCommand(scope.TenantId, draft.Id, draft.Version, Step(r.OperationId, "ready"), login, role), ct);
                // Only the finalization uses the POS's own operation id, and that is the id the
                // replay lookup above searches for.
                receiving = (await new EfGoodsReceivingService(db, clock).FinalizeAsync(new FinalizeReceivingCommand(scope.TenantId, draft.Id, draft.Version, r.OperationId,
                    login, role, "POS direct receiving"), ct)).Receiving;
            }
            // The movement is the one this receiving booked for the product. When none is found,
            // Before and After both fall back to the store's current balance, or to 0 when there
            // is no balance row.
            var movement = await db.InventoryMovements.AsNoTracking().Where(x => x.SourceTransactionId == receiving.Id && x.ProductId == r.ProductId)
                .Select(x => new { x.BeforeQuantity, x.AfterQuantity }).FirstOrDefaultAsync(ct);
            var stock = await db.InventoryBalances.AsNoTracking().Where(x => x.StoreId == receiving.StoreId && x.ProductId == r.ProductId).Select(x => (decimal?)x.Quantity).FirstOrDefaultAsync(ct) ?? 0m;
            return new { ReceivingId = receiving.Id, receiving.Reference, r.ProductId, Before = movement?.BeforeQuantity ?? stock, After = movement?.AfterQuantity ?? stock, Replayed = replayed };
        });

        api.MapGet("pos/product-sales", async (HttpContext http, string period, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // The period text and the current time are passed through unchanged; the summary
            // service decides how the period is read.
            return await EfProductSalesSummary.Read(db, scope, period, central.Clock.UtcNow, ct);
        });
    }

    /// <summary>
    /// The key is the tenant id in "N" form plus the content hash, so identical bytes uploaded for
    /// two products of one tenant share one file.
    /// </summary>
    static string ImageKey(Guid tenantId, string sha256) => $"tenant/{tenantId:N}/product-images/{sha256}";

    /// <summary>The operation id of one step of a request: the request's id XOR the SHA-256 of the step's name.</summary>
    static Guid Step(Guid operationId, string step)
    {
        // The 16 bytes of the operation id are XORed with the first 16 bytes of the step name's
        // hash. The same inputs always give the same id, so a repeated request reuses each step's
        // id, and applying the same step twice gives back the original id.
        var bytes = operationId.ToByteArray();
        var hash = SHA256.HashData(Encoding.UTF8.GetBytes(step));
        for (var i = 0; i < 16; i++) bytes[i] ^= hash[i];
        return new Guid(bytes);
    }

    /// <summary>
    /// A stored object: a file below the root (contained as ReleaseArtifactStorage.PathFor contains
    /// release artifacts), written whole before it is moved in; its media type is on the ProductImage row.
    /// </summary>
    static async Task PutObjectAsync(string key, Stream content, CancellationToken ct)
    {
        // PathFor turns the key into a full path below ObjectRoot.
        var path = ReleaseArtifactStorage.PathFor(ObjectRoot, key);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A random suffix keeps concurrent uploads of the same key from writing to the same
        // partial file.
        var partial = path + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            // The inner using closes the partial file before the move, so the move sees the
            // complete content.
            await using (var output = File.Create(partial)) await content.CopyToAsync(output, ct);
            // The key is the content hash, so overwriting an existing file puts the same bytes
            // back; because of the move, the final path is never a partly written file.
            File.Move(partial, path, overwrite: true);
        }
        finally { File.Delete(partial); }
    }

    /// <summary>
    /// The returned stream goes to the caller. File.OpenRead throws when no file exists under the
    /// key.
    /// </summary>
    static Stream OpenObject(string key) => File.OpenRead(ReleaseArtifactStorage.PathFor(ObjectRoot, key));
}
