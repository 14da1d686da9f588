/*
 * Maps the catalogue routes a device uses, all on the token-checked group from Central.Devices,
 * and then hands that same group to MapStock for the rest. Each route takes the caller's tenant,
 * store and device from Central.Scope and opens its own tenant context. Writes that have no
 * service follow one pattern. PriorAsync looks up the device's operation id and rejects a reused
 * id that comes with another body. Applied records the operation, and Change writes the sync
 * change. The webshop flag is read back by WebshopAsync from the latest PRODUCT_COMMERCE change.
 */
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.AspNetCore.Mvc;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// Products, barcodes, categories and tax classes (this file); images, inventory adjustments,
/// receivings and product sales (MapCatalogue.Stock.cs). Routes hand on to EfProductDetailService,
/// EfPosProductRemovalService, EfPosCategoryRemovalService, EfInventoryService and the others;
/// where no service exists (product create, category save, the webshop flag, images) they write the
/// entities with the device's operation id recorded as a CentralSyncMutation, as the removal
/// services do, and the CentralSyncChange the POS acts on in the same save.
/// </summary>
public static partial class CatalogueRoutes
{
    // The bodies that 005's TesterCentralProductGateway sends (PosProductUpdate, PosProductCreate,
    // and the anonymous snake_case objects of the delete and category calls).
    sealed record ProductUpdate(string Name, decimal Amount, string Unit, decimal SellingPriceBrutto, bool AgeRestricted, bool DrsApplicable,
        Guid? DrsConfigurationId, Guid? PrimaryCategoryId, long ExpectedVersion, Guid OperationId, bool? WebshopEnabled = null, string? Ean = null,
        string? PackageEan = null, decimal? PackageQuantity = null, Guid? TaxClassId = null, decimal PurchaseCostBrutto = 0m, decimal TargetGrossMargin = 0m,
        decimal DrsQuantityPerMerchandiseUnit = 0m, IReadOnlyList<ProductBarcodeBinding>? Barcodes = null);
    sealed record ProductCreate(string Name, string Ean, string? PackageEan, decimal? PackageQuantity, decimal Amount, string Unit, decimal SellingPriceBrutto,
        decimal PurchaseCostBrutto, decimal TargetGrossMargin, Guid? TaxClassId, bool AgeRestricted, bool DrsApplicable, Guid? DrsConfigurationId,
        Guid? PrimaryCategoryId, decimal OpeningStock, bool WebshopEnabled, Guid OperationId, IReadOnlyList<ProductBarcodeBinding>? Barcodes = null,
        decimal DrsQuantityPerMerchandiseUnit = 0m, Guid? ProductId = null);
    /// <summary>
    /// These two records bind snake_case JSON names through JsonPropertyName; their other members,
    /// such as Reason and Name, keep their own names.
    /// </summary>
    sealed record Removal([property: JsonPropertyName("expected_version")] long ExpectedVersion, [property: JsonPropertyName("operation_id")] Guid OperationId,
        string? Reason, [property: JsonPropertyName("remove_assignments")] bool? RemoveAssignments = null);
    sealed record CategorySave(string Name, [property: JsonPropertyName("parent_category_id")] Guid? ParentCategoryId, [property: JsonPropertyName("sort_order")] int SortOrder,
        [property: JsonPropertyName("webshop_enabled")] bool WebshopEnabled, [property: JsonPropertyName("expected_version")] long? ExpectedVersion,
        [property: JsonPropertyName("operation_id")] Guid OperationId);

    public static void MapCatalogue(this WebApplication app, Central central)
    {
        // Every route mapped on api, here and in MapStock, runs the device token filter first, and
        // that filter stores the DeviceScope that Central.Scope reads.
        var api = central.Devices(app);

        api.MapGet("pos/products/{id:guid}", async (HttpContext http, Guid id, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            return await new EfProductDetailService(db).GetAsync(scope.TenantId, id, ct) ?? throw new KeyNotFoundException("PRODUCT_NOT_FOUND");
        });

        // The editor's save: EfProductDetailService (manager only) and, when the POS sends the
        // webshop flag, a PRODUCT_COMMERCE change, both in one transaction.
        api.MapPut("pos/products/{id:guid}", async (HttpContext http, Guid id, ProductUpdate u, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var actor = await central.ActorAsync(scope, ct);
            await using var db = central.Factory.Create(scope.TenantId);
            // One transaction spans the service's save and the commerce change, so a failure while
            // adding the change also rolls back the product edit.
            await using var tx = await db.Database.BeginTransactionAsync(ct);
            var saved = await new EfProductDetailService(db).SaveAsync(scope.TenantId, new ProductEditorSnapshot(id, u.Name, u.Amount, u.Unit, u.SellingPriceBrutto,
                u.AgeRestricted, u.DrsApplicable, u.DrsConfigurationId, u.PrimaryCategoryId, u.ExpectedVersion, u.Ean, u.PackageEan, u.PackageQuantity, u.TaxClassId, null,
                u.PurchaseCostBrutto, u.TargetGrossMargin, null, u.DrsQuantityPerMerchandiseUnit, u.Barcodes), new ManagementActor(actor.Reference, actor.Role), u.OperationId, ct);
            // A PRODUCT_COMMERCE change is added only when the flag is sent and differs from the
            // latest recorded one. Omitting the flag leaves the store's flag as it is, and
            // resending the same value adds nothing.
            if (u.WebshopEnabled is { } webshop && webshop != await WebshopAsync(db, scope.StoreId, id, ct))
            {
                // The change carries the version the save returned and the same operation id as
                // the product edit.
                db.Add(Change(scope, "PRODUCT_COMMERCE", id, saved.Version, new { webshopEnabled = webshop }, central.Clock.UtcNow, u.OperationId));
                await db.SaveChangesAsync(ct);
            }
            await tx.CommitAsync(ct);
            return saved;
        });

        api.MapGet("pos/barcodes/{code}", async (HttpContext http, string code, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // The product is found through the first active barcode in the tenant with exactly
            // this value.
            var owner = await db.Barcodes.AsNoTracking().Where(x => x.TenantId == scope.TenantId && x.Value == code && x.Status == RecordStatus.ACTIVE)
                .Select(x => (Guid?)x.ProductId).FirstOrDefaultAsync(ct) ?? throw new KeyNotFoundException("BARCODE_NOT_FOUND");
            var product = (await new EfProductDetailService(db).GetAsync(scope.TenantId, owner, ct))!;
            // The binding is taken from the detail's barcode list by the same value; First throws
            // if the detail does not list that value.
            return new { Product = product, Binding = product.Barcodes!.First(x => x.Value == code) };
        });

        api.MapGet("pos/products/{id:guid}/commerce", async (HttpContext http, Guid id, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // When this store has no PRODUCT_COMMERCE change for the product, the flag reads
            // false.
            return new { webshopEnabled = await WebshopAsync(db, scope.StoreId, id, ct) };
        });

        // Create: the product row, then EfProductDetailService's save of the whole draft in the same
        // transaction (barcodes, category, tax class and DRS with that service's rules, manager only,
        // PRODUCT and PRODUCT_BARCODE changes), the webshop flag; then the opening stock through
        // EfInventoryService.OpenAsync, which a repeat of the operation replays.
        api.MapPost("pos/products", async (HttpContext http, ProductCreate c, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var actor = await central.ActorAsync(scope, ct);
            var now = central.Clock.UtcNow;
            await using var db = central.Factory.Create(scope.TenantId);
            // The fingerprint hashes the whole body, so a repeated id is accepted only with
            // identical content.
            var replayed = await PriorAsync(db, scope, c.OperationId, "POS_PRODUCT_CREATE", Fingerprint(c), ct) is not null;
            Guid id;
            if (replayed)
                id = await db.CentralSyncChanges.AsNoTracking().Where(x => x.RecordKind == "PRODUCT" && x.OperationId == c.OperationId).Select(x => x.EntityId).FirstAsync(ct);
            else
            {
                // Negative opening stock is refused before anything is written.
                InventoryQuantity.ValidateNonNegative(c.OpeningStock);
                // The row insert, the detail save, the mutation and the commerce change all commit
                // together at serializable isolation.
                await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
                var tenant = await db.Tenants.SingleAsync(x => x.Id == scope.TenantId, ct);
                var product = new TenantProduct(tenant, c.Name, c.Amount, c.Unit, c.SellingPriceBrutto, c.PurchaseCostBrutto, c.TargetGrossMargin, id: c.ProductId);
                db.Add(product);
                // The product is saved first so that its Id and Version exist for the snapshot,
                // which passes that version as the expected one.
                await db.SaveChangesAsync(ct);
                await new EfProductDetailService(db).SaveAsync(scope.TenantId, new ProductEditorSnapshot(product.Id, c.Name, c.Amount, c.Unit, c.SellingPriceBrutto,
                    c.AgeRestricted, c.DrsApplicable, c.DrsConfigurationId, c.PrimaryCategoryId, product.Version, c.Ean, c.PackageEan, c.PackageQuantity, c.TaxClassId, null,
                    c.PurchaseCostBrutto, c.TargetGrossMargin, null, c.DrsQuantityPerMerchandiseUnit, c.Barcodes), new ManagementActor(actor.Reference, actor.Role), c.OperationId, ct);
                // The mutation is written inside the same transaction as the product, so a later
                // replay lookup can find it only if the product committed.
                db.Add(Applied(scope, c.OperationId, "POS_PRODUCT_CREATE", Fingerprint(c), now));
                db.Add(Change(scope, "PRODUCT_COMMERCE", product.Id, product.Version, new { webshopEnabled = c.WebshopEnabled }, now, c.OperationId));
                await db.SaveChangesAsync(ct);
                await tx.CommitAsync(ct);
                id = product.Id;
            }
            // Opening stock runs outside the transaction and on replays too, relying on OpenAsync
            // to replay the same operation id. Its reference is "POS-" plus the 32-digit id cut to
            // 24 characters, which keeps the first 20 hex digits of the operation id.
            var balance = await new EfInventoryService(db).OpenAsync(new OpenInventoryCommand(scope.TenantId, scope.StoreId, id, c.OpeningStock, c.OperationId,
                $"POS-{c.OperationId:N}"[..24], actor.Reference, now), ct);
            var detail = (await new EfProductDetailService(db).GetAsync(scope.TenantId, id, ct))!;
            // Status is read from the entity so the response can give it as text.
            var status = await db.Products.AsNoTracking().Where(x => x.Id == id).Select(x => x.Status).SingleAsync(ct);
            return new
            {
                Product = detail, detail.Ean, detail.PackageEan, detail.PackageQuantity, Stock = balance.Quantity, Status = status.ToString(),
                WebshopEnabled = await WebshopAsync(db, scope.StoreId, id, ct), Replayed = replayed
            };
        });

        api.MapDelete("pos/products/{id:guid}", async (HttpContext http, Guid id, [FromBody] Removal r, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // The fingerprint passed covers the product id, expected version and reason; a null
            // reason is passed as an empty string.
            var replayed = await new EfPosProductRemovalService(db).RemoveAsync(scope, id, r.ExpectedVersion, r.OperationId, r.Reason ?? "",
                Fingerprint(new { id, r.ExpectedVersion, r.Reason }), central.Clock.UtcNow, ct);
            return new { productId = id, replayed };
        });

        api.MapGet("pos/categories", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // Every category of the tenant is listed, whatever its status, ordered by sort order
            // and then by name.
            return (await db.Categories.AsNoTracking().Where(x => x.TenantId == scope.TenantId).OrderBy(x => x.SortOrder).ThenBy(x => x.Name).ToListAsync(ct))
                .Select(Projection).ToList();
        });

        api.MapGet("pos/tax-classes", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var now = central.Clock.UtcNow;
            await using var db = central.Factory.Create(scope.TenantId);
            // Only active tax classes are listed, ordered by code. Each rate comes from the row
            // with the latest ValidFrom among the rates SalesRoutes.CurrentTaxRates gives for now,
            // or is null when none applies.
            return await db.TaxClasses.AsNoTracking().Where(x => x.Status == RecordStatus.ACTIVE).OrderBy(x => x.Code).Select(x => new
            {
                x.Id, x.Code, x.Name,
                CurrentRate = SalesRoutes.CurrentTaxRates(db, now).Where(r => r.TaxClassId == x.Id)
                    .OrderByDescending(r => r.ValidFrom).Select(r => (decimal?)r.Rate).FirstOrDefault()
            }).ToListAsync(ct);
        });

        // POST passes no id, so SaveCategoryAsync creates a category; PUT passes the route id, so
        // it edits that category.
        api.MapPost("pos/categories", (HttpContext http, CategorySave c, CancellationToken ct) => SaveCategoryAsync(central, Central.Scope(http), null, c, ct));
        api.MapPut("pos/categories/{id:guid}", (HttpContext http, Guid id, CategorySave c, CancellationToken ct) => SaveCategoryAsync(central, Central.Scope(http), id, c, ct));

        api.MapDelete("pos/categories/{id:guid}", async (HttpContext http, Guid id, [FromBody] Removal r, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // Here the fingerprint is the request's JSON text itself, not Fingerprint's hash. A
            // missing RemoveAssignments counts as false.
            return Projection(await new EfPosCategoryRemovalService(db).RemoveAsync(scope, id, r.ExpectedVersion, r.OperationId,
                JsonSerializer.Serialize(new { id, r.ExpectedVersion, r.Reason, r.RemoveAssignments }), r.RemoveAssignments ?? false, central.Clock.UtcNow, ct));
        });

        // MapStock adds its routes to this same group, so they share the token filter.
        MapStock(app, api, central);
    }

    /// <summary>
    /// A new category (no id) or the edit of one at its expected version; CATEGORY change (at the
    /// version the save gave it) and the operation in one transaction. A repeated operation answers the category as it is now.
    /// </summary>
    static async Task<object> SaveCategoryAsync(Central central, DeviceScope scope, Guid? id, CategorySave c, CancellationToken ct)
    {
        await using var db = central.Factory.Create(scope.TenantId);
        // The fingerprint includes the route id, so the same operation id used against another
        // category, or first as a create and then as an edit, is refused.
        if (await PriorAsync(db, scope, c.OperationId, "POS_CATEGORY_SAVE", Fingerprint(new { id, c }), ct) is not null)
        {
            // A repeat finds the category through the CATEGORY change written under this operation
            // id and answers with the category's current state.
            var saved = await db.CentralSyncChanges.AsNoTracking().Where(x => x.RecordKind == "CATEGORY" && x.OperationId == c.OperationId).Select(x => x.EntityId).FirstAsync(ct);
            return Projection(await db.Categories.AsNoTracking().SingleAsync(x => x.Id == saved, ct));
        }
        // A parent must exist and be active, or the save is refused with CATEGORY_INVALID; a null
        // ParentCategoryId means a top-level category.
        var parent = c.ParentCategoryId is { } p
            ? await db.Categories.SingleOrDefaultAsync(x => x.Id == p && x.Status == RecordStatus.ACTIVE, ct) ?? throw new InvalidOperationException("CATEGORY_INVALID")
            : null;
        TenantCategory category;
        if (id is null)
        {
            category = new TenantCategory(await db.Tenants.SingleAsync(x => x.Id == scope.TenantId, ct), c.Name, c.SortOrder, parent, c.WebshopEnabled);
            db.Add(category);
        }
        else
        {
            category = await db.Categories.SingleOrDefaultAsync(x => x.Id == id && x.TenantId == scope.TenantId, ct) ?? throw new KeyNotFoundException("CATEGORY_NOT_FOUND");
            // An edit needs the stored version to equal the expected one; a create ignores
            // ExpectedVersion.
            if (category.Version != c.ExpectedVersion) throw new DbUpdateConcurrencyException("Category version conflict.");
            category.Rename(c.Name); category.Reorder(c.SortOrder); category.SetParent(parent); category.SetWebshopEnabled(c.WebshopEnabled);
        }
        var now = central.Clock.UtcNow;
        // The transaction begins after the lookups and the staged edits, and it covers both saves
        // below.
        await using var tx = await db.Database.BeginTransactionAsync(ct);
        db.Add(Applied(scope, c.OperationId, "POS_CATEGORY_SAVE", Fingerprint(new { id, c }), now));
        // This first save writes the category together with the mutation, so the Version that
        // Change reads below is the one this save produced rather than the one from before the
        // edit.
        await db.SaveChangesAsync(ct);
        db.Add(Change(scope, "CATEGORY", category.Id, category.Version, new { category.Id, category.ParentId, category.Name, category.SortOrder, category.WebshopEnabled,
            Status = category.Status.ToString() }, now, c.OperationId));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return Projection(category);
    }

    /// <summary>PosCategoryProjection: the entity with its Status as the POS reads it, a string.</summary>
    static object Projection(TenantCategory x) => new { x.Id, x.Name, x.ParentId, x.SortOrder, x.WebshopEnabled, Status = x.Status.ToString(), x.Version };

    /// <summary>The product's webshop flag in the store: the latest PRODUCT_COMMERCE change, as the bootstrap reads it.</summary>
    static async Task<bool> WebshopAsync(FoundationDbContext db, Guid storeId, Guid productId, CancellationToken ct)
    {
        var payload = await db.CentralSyncChanges.AsNoTracking().Where(x => x.RecordKind == "PRODUCT_COMMERCE" && x.OriginStoreId == storeId && x.EntityId == productId)
            .OrderByDescending(x => x.Sequence).Select(x => x.PayloadJson).FirstOrDefaultAsync(ct);
        using var document = payload is null ? null : JsonDocument.Parse(payload);
        // GetProperty expects the "webshopEnabled" name that Change serializes from the anonymous
        // objects in this file, which declare it in that casing.
        return document?.RootElement.GetProperty("webshopEnabled").GetBoolean() ?? false;
    }

    /// <summary>The device's earlier operation with this id; the same id with another request is refused.</summary>
    static async Task<CentralSyncMutation?> PriorAsync(FoundationDbContext db, DeviceScope scope, Guid operationId, string kind, string fingerprint, CancellationToken ct)
    {
        // Operation ids are keyed per device: the lookup matches the device and the id, and
        // SingleOrDefault expects at most one row.
        var prior = await db.CentralSyncMutations.AsNoTracking().SingleOrDefaultAsync(x => x.DeviceId == scope.DeviceId && x.OperationId == operationId, ct);
        // The same id with the same kind and fingerprint returns the earlier mutation so that the
        // caller replays; a different kind or body throws.
        if (prior is not null && (prior.MutationKind != kind || prior.RequestFingerprint != fingerprint)) throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
        return prior;
    }

    /// <summary>
    /// Every mutation built here has outcome APPLIED and carries the device's store and terminal.
    /// </summary>
    static CentralSyncMutation Applied(DeviceScope scope, Guid operationId, string kind, string fingerprint, DateTimeOffset at) =>
        new(scope.TenantId, scope.DeviceId, operationId, kind, fingerprint, SyncMutationOutcome.APPLIED, null, null, at, scope.StoreId, scope.TerminalId);

    /// <summary>
    /// The payload is serialized with default options, so property names keep the casing of the
    /// anonymous type, for example ImageReference and webshopEnabled.
    /// </summary>
    static CentralSyncChange Change(DeviceScope scope, string kind, Guid entityId, long version, object payload, DateTimeOffset at, Guid operationId) =>
        new(scope.TenantId, kind, entityId, version, JsonSerializer.Serialize(payload), at, operationId, scope.StoreId, scope.TerminalId, scope.DeviceId);

    /// <summary>
    /// This is uppercase hex of the SHA-256 over the request's default JSON. Property order follows
    /// the type, so equal bodies give equal fingerprints.
    /// </summary>
    static string Fingerprint(object request) => Convert.ToHexString(SHA256.HashData(JsonSerializer.SerializeToUtf8Bytes(request)));
}
