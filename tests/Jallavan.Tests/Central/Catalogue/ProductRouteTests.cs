/*
 * Exercises the central POS product and category routes over HTTP against the shared test
 * database, each test starting from a fresh CentralWorld with an activated device. Requests carry
 * an operation id, and edits and removals carry the version they expect. The tests check that a
 * repeated create is replayed and that a stale version gives VERSION_CONFLICT or 409. PullAsync
 * then returns the sync changes the routes emitted, and their JSON payloads are read to confirm
 * record kinds, statuses, versions and stock quantities.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Tests.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Central;

/// <summary>
/// Products and categories as TesterCentralProductGateway sends them: created, found by barcode,
/// edited, removed, and the changes that the POS watch acts on.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class ProductRouteTests(TestDatabase database)
{
    /// <summary>
    /// PRODUCT and PRODUCT_INVENTORY payloads are read with PascalCase names, while PRODUCT_BARCODE
    /// and PRODUCT_COMMERCE payloads are read with camelCase ones.
    /// </summary>
    internal static JsonElement Payload(SyncChangeEnvelope change) => JsonDocument.Parse(change.PayloadJson).RootElement;

    /// <summary>PosProductCreate, serialized as the gateway does (web defaults).</summary>
    static object Create(string ean, Guid operation) => new
    {
        Name = "Apple juice", Ean = ean, PackageEan = (string?)null, PackageQuantity = (decimal?)null, Amount = 1m, Unit = "l", SellingPriceBrutto = 890m,
        PurchaseCostBrutto = 500m, TargetGrossMargin = 0.2m, TaxClassId = (Guid?)null, AgeRestricted = false, DrsApplicable = false, DrsConfigurationId = (Guid?)null,
        PrimaryCategoryId = (Guid?)null, OpeningStock = 5m, WebshopEnabled = true, OperationId = operation
    };

    /// <summary>PosProductUpdate of a read product with a new name, webshop flag and the version it expects.</summary>
    static object Update(ProductEditorSnapshot p, string name, long expectedVersion) => new
    {
        Name = name, p.Amount, p.Unit, p.SellingPriceBrutto, p.AgeRestricted, p.DrsApplicable, p.DrsConfigurationId, p.PrimaryCategoryId,
        ExpectedVersion = expectedVersion, OperationId = Guid.NewGuid(), WebshopEnabled = true, p.Ean, p.PackageEan, p.PackageQuantity, p.TaxClassId,
        p.PurchaseCostBrutto, p.TargetGrossMargin, p.DrsQuantityPerMerchandiseUnit
    };

    [Fact]
    public async Task A_product_created_as_the_POS_sends_it_is_found_by_its_barcode_its_stock_adjusted_and_its_changes_pulled()
    {
        var world = await CentralWorld.CreateAsync(database);
        // The barcode is 59 followed by a random 11-digit number, 13 digits in all, so runs on the
        // shared database do not collide. The operation id is kept so it can be sent twice.
        var (ean, operation) = ("59" + Random.Shared.NextInt64(10_000_000_000, 99_999_999_999), Guid.NewGuid());

        var created = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("api/v1/pos/products", Create(ean, operation)));
        var id = created.GetProperty("product").GetProperty("productId").GetGuid();
        // The opening stock of 5 in the payload becomes the stock, and the first post is not a
        // replay.
        Assert.Equal((5m, "ACTIVE", true, false), (created.GetProperty("stock").GetDecimal(), created.GetProperty("status").GetString(),
            created.GetProperty("webshopEnabled").GetBoolean(), created.GetProperty("replayed").GetBoolean()));
        // Posting the same body with the same operation id returns the first product marked as
        // replayed, with the same id.
        var again = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("api/v1/pos/products", Create(ean, operation)));
        Assert.Equal((id, true), (again.GetProperty("product").GetProperty("productId").GetGuid(), again.GetProperty("replayed").GetBoolean()));

        var owner = await CentralWorld.Read<JsonElement>(await world.Device.GetAsync("api/v1/pos/barcodes/" + ean));
        // The created barcode is bound to the product with the role UNIT, and an unknown barcode
        // gives 404.
        Assert.Equal((id, "UNIT"), (owner.GetProperty("product").GetProperty("productId").GetGuid(), owner.GetProperty("binding").GetProperty("role").GetString()));
        using (var unknown = await world.Device.GetAsync("api/v1/pos/barcodes/5990000000000"))
            Assert.Equal(HttpStatusCode.NotFound, unknown.StatusCode);

        var adjustment = Guid.NewGuid();
        // An IN adjustment of 3 moves the stock from 5 to 8.
        var adjusted = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("api/v1/pos/inventory/adjustments",
            new { ProductId = id, Direction = "IN", Quantity = 3m, Reason = "FOUND_STOCK", Note = "shelf", OperationId = adjustment }));
        Assert.Equal((5m, 8m), (adjusted.GetProperty("before").GetDecimal(), adjusted.GetProperty("after").GetDecimal()));

        var changes = await world.PullAsync();
        Assert.Equal("ACTIVE", Payload(Assert.Single(changes, x => x.RecordKind == "PRODUCT" && x.EntityId == id)).GetProperty("Status").GetString());
        Assert.Equal(id, Payload(Assert.Single(changes, x => x.RecordKind == "PRODUCT_BARCODE")).GetProperty("productId").GetGuid());
        // The adjustment's change is the one TesterCentralRuntimeSession.FindQaStockCommitAsync looks for.
        var projection = new Guid(SHA256.HashData([.. adjustment.ToByteArray(), .. Encoding.UTF8.GetBytes("inventory-projection")])[..16]);
        var stock = Assert.Single(changes, x => x.RecordKind == "PRODUCT_INVENTORY" && x.OperationId == projection);
        // The inventory change carries the balanceVersion that the adjustment returned, and its
        // origin is the activated device.
        Assert.Equal((id, world.Activation.DeviceId, adjusted.GetProperty("balanceVersion").GetInt64()), (stock.EntityId, stock.OriginDeviceId, stock.EntityVersion));
        Assert.Equal((world.Activation.StoreId, 8m), (Payload(stock).GetProperty("StoreId").GetGuid(), Payload(stock).GetProperty("Quantity").GetDecimal()));
    }

    [Fact]
    public async Task A_product_is_edited_with_its_webshop_flag_and_a_save_or_removal_from_a_stale_version_is_a_conflict()
    {
        var world = await CentralWorld.CreateAsync(database);
        var id = world.Tenant.Catalogue.ProductId;
        // Reads the product provisioned for the tenant. Its Version serves as the expected version
        // below.
        var read = await CentralWorld.Read<ProductEditorSnapshot>(await world.Device.GetAsync($"api/v1/pos/products/{id}"));
        // The editor's tax classes (PosTaxClassProjection): the provisioned VAT classes at their rate now, the product's HU-27 among them.
        var taxes = await CentralWorld.Read<JsonElement[]>(await world.Device.GetAsync("api/v1/pos/tax-classes"));
        JsonElement Tax(string code) => taxes.Single(x => x.GetProperty("code").GetString() == code);
        // The product's tax class is HU-27 at 0.27, and HU-18 and HU-5 report their current rates.
        Assert.Equal((read.TaxClassId!.Value, 0.27m, 0.18m, 0.05m), (Tax("HU-27").GetProperty("id").GetGuid(), Tax("HU-27").GetProperty("currentRate").GetDecimal(),
            Tax("HU-18").GetProperty("currentRate").GetDecimal(), Tax("HU-5").GetProperty("currentRate").GetDecimal()));

        // Saving with the version just read succeeds, and the barcode passes through unchanged.
        var saved = await CentralWorld.Read<ProductEditorSnapshot>(await world.Device.PutAsJsonAsync($"api/v1/pos/products/{id}", Update(read, "Renamed", read.Version)));

        Assert.Equal(("Renamed", read.Ean), (saved.Name, saved.Ean));
        Assert.True((await CentralWorld.Read<JsonElement>(await world.Device.GetAsync($"api/v1/pos/products/{id}/commerce"))).GetProperty("webshopEnabled").GetBoolean());
        // A second save still sending the old read version is refused, because the first save
        // moved the version on.
        Assert.Equal("VERSION_CONFLICT", await CentralWorld.Code(await world.Device.PutAsJsonAsync($"api/v1/pos/products/{id}", Update(read, "Again", read.Version))));
        // The removal body spells out snake_case names. A stale version here gives 409 Conflict.
        using (var stale = new HttpRequestMessage(HttpMethod.Delete, $"api/v1/pos/products/{id}") { Content = JsonContent.Create(new { expected_version = read.Version, operation_id = Guid.NewGuid(), reason = "POS product removal" }) })
            Assert.Equal(HttpStatusCode.Conflict, (await world.Device.SendAsync(stale)).StatusCode);
        using (var removal = new HttpRequestMessage(HttpMethod.Delete, $"api/v1/pos/products/{id}") { Content = JsonContent.Create(new { expected_version = saved.Version, operation_id = Guid.NewGuid(), reason = "POS product removal" }) })
            (await world.Device.SendAsync(removal)).EnsureSuccessStatusCode();
        // An unknown product id gives 404 on both delete and read, not a conflict.
        using (var unknown = new HttpRequestMessage(HttpMethod.Delete, $"api/v1/pos/products/{Guid.NewGuid()}") { Content = JsonContent.Create(new { expected_version = 1, operation_id = Guid.NewGuid(), reason = "POS product removal" }) })
            Assert.Equal(HttpStatusCode.NotFound, (await world.Device.SendAsync(unknown)).StatusCode);
        using (var missing = await world.Device.GetAsync($"api/v1/pos/products/{Guid.NewGuid()}"))
            Assert.Equal(HttpStatusCode.NotFound, missing.StatusCode);

        var changes = (await world.PullAsync()).Where(x => x.EntityId == id).ToList();
        // Removal shows up as an INACTIVE status change on the product record, not as a deleted
        // record.
        Assert.Equal(["ACTIVE", "INACTIVE"], changes.Where(x => x.RecordKind == "PRODUCT").Select(x => Payload(x).GetProperty("Status").GetString()));
        Assert.True(Payload(Assert.Single(changes, x => x.RecordKind == "PRODUCT_COMMERCE")).GetProperty("webshopEnabled").GetBoolean());
    }

    [Fact]
    public async Task A_product_shows_the_VAT_rate_in_force_and_not_one_that_starts_later()
    {
        var world = await CentralWorld.CreateAsync(database);
        var id = world.Tenant.Catalogue.ProductId;
        // The tenant-scoped context is disposed before the HTTP read.
        await using (var db = database.For(world.Tenant.Identity.TenantId))
        {
            // The random suffix keeps the tax class code unique in the shared database.
            var vat = new TaxClass("HU", "HU-27-" + Guid.NewGuid().ToString("N")[..8], "ÁFA 27%");
            var change = DateTimeOffset.UtcNow.AddMonths(1);
            // The 0.27 rate runs from a year before the change instant to that instant, one month
            // ahead. The 0.18 rate starts there, so only 0.27 is in force now.
            db.AddRange(vat, new TaxRate(vat, 0.27m, change.AddYears(-1), change), new TaxRate(vat, 0.18m, change));
            var product = await db.Products.SingleAsync(x => x.Id == id);
            // Only the tax class changes; price, cost and margin are passed back as read.
            product.UpdateCommercials(product.BaseSellingPriceBrutto, product.CurrentPurchaseCostBrutto, product.TargetGrossMargin, vat.Id);
            await db.SaveChangesAsync();
        }

        var read = await CentralWorld.Read<ProductEditorSnapshot>(await world.Device.GetAsync($"api/v1/pos/products/{id}"));

        Assert.Equal(0.27m, read.VatRate);
    }

    [Fact]
    public async Task A_staff_operator_may_not_save_a_product_or_adjust_stock()
    {
        // A STAFF operator can still read the product; only saving it and adjusting stock are
        // Forbidden.
        var world = await CentralWorld.CreateAsync(database, PlatformRole.STAFF);
        var id = world.Tenant.Catalogue.ProductId;
        var read = await CentralWorld.Read<ProductEditorSnapshot>(await world.Device.GetAsync($"api/v1/pos/products/{id}"));

        using (var save = await world.Device.PutAsJsonAsync($"api/v1/pos/products/{id}", Update(read, "Renamed", read.Version)))
            Assert.Equal(HttpStatusCode.Forbidden, save.StatusCode);
        using (var adjust = await world.Device.PostAsJsonAsync("api/v1/pos/inventory/adjustments",
                   new { ProductId = id, Direction = "OUT", Quantity = 1m, Reason = "DAMAGE", Note = "broken", OperationId = Guid.NewGuid() }))
            Assert.Equal(HttpStatusCode.Forbidden, adjust.StatusCode);
    }

    [Fact]
    public async Task A_category_is_created_renamed_and_removed_with_its_assignments_and_a_stale_rename_is_a_conflict()
    {
        var world = await CentralWorld.CreateAsync(database);
        // A null expected version creates the category. The rename below succeeds with version 1
        // and returns 2.
        var created = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("api/v1/pos/categories",
            new { name = "Drinks", parent_category_id = (Guid?)null, sort_order = 0, webshop_enabled = true, expected_version = (long?)null, operation_id = Guid.NewGuid() }));
        var id = created.GetProperty("id").GetGuid();

        var renamed = await CentralWorld.Read<JsonElement>(await world.Device.PutAsJsonAsync($"api/v1/pos/categories/{id}",
            new { name = "Soft drinks", parent_category_id = (Guid?)null, sort_order = 0, webshop_enabled = true, expected_version = (long?)1, operation_id = Guid.NewGuid() }));
        Assert.Equal(("Soft drinks", 2L), (renamed.GetProperty("name").GetString(), renamed.GetProperty("version").GetInt64()));
        // Reusing expected version 1 after the rename is a conflict.
        Assert.Equal("VERSION_CONFLICT", await CentralWorld.Code(await world.Device.PutAsJsonAsync($"api/v1/pos/categories/{id}",
            new { name = "Juice", parent_category_id = (Guid?)null, sort_order = 0, webshop_enabled = true, expected_version = (long?)1, operation_id = Guid.NewGuid() })));
        // Removal sends the current version 2 and asks for the category's assignments to be
        // removed as well.
        using var removal = new HttpRequestMessage(HttpMethod.Delete, $"api/v1/pos/categories/{id}")
        {
            Content = JsonContent.Create(new { expected_version = 2L, operation_id = Guid.NewGuid(), reason = "unused", remove_assignments = true })
        };
        var removed = await CentralWorld.Read<JsonElement>(await world.Device.SendAsync(removal));

        Assert.Equal("INACTIVE", removed.GetProperty("status").GetString());
        // The removed category still appears in the list, marked INACTIVE.
        var listed = await CentralWorld.Read<JsonElement[]>(await world.Device.GetAsync("api/v1/pos/categories"));
        Assert.Equal("INACTIVE", Assert.Single(listed, x => x.GetProperty("id").GetGuid() == id).GetProperty("status").GetString());
        // Create, rename and removal each emitted one CATEGORY change, at versions 1, 2 and 3 in
        // that order.
        Assert.Equal([1L, 2L, 3L], (await world.PullAsync()).Where(x => x.RecordKind == "CATEGORY" && x.EntityId == id).Select(x => x.EntityVersion));
    }
}
