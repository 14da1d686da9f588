/*
 * Drives the central host's stock routes as the POS calls them, each test on a freshly provisioned
 * tenant whose single product starts at quantity 20. Every test acts through the device's HTTP
 * client, or through the services directly, and then checks both the response and the sync changes
 * pulled after the world's cursor. Because that cursor sits past provisioning, each pull holds
 * only the changes this test caused. The tests cover image upload, serving and digest-guarded
 * removal, goods received with replay by operation id, an offline-queue inventory adjustment, and
 * a period's product sales.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure;

namespace Jallavan.Tests.Central;

/// <summary>
/// Product images (and 006's image host), goods received, the offline queue's stock adjustment and
/// the product sales of a period, as the POS calls them.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class StockRouteTests(TestDatabase database)
{
    [Fact]
    public async Task An_uploaded_image_is_listed_served_by_its_digest_and_removed_only_at_the_digest_the_POS_saw()
    {
        var world = await CentralWorld.CreateAsync(database);
        var id = world.Tenant.Catalogue.ProductId;
        var bytes = RandomNumberGenerator.GetBytes(300);
        // The server is expected to report the image's SHA-256 as lowercase hex, so the digest is
        // computed here the same way for comparison.
        var sha = Convert.ToHexStringLower(SHA256.HashData(bytes));
        // The multipart body of TesterCentralProductGateway.UploadImageAsync.
        using var content = new MultipartFormDataContent { { new StringContent(Guid.NewGuid().ToString("D")), "operationId" } };
        var file = new ByteArrayContent(bytes);
        file.Headers.ContentType = new MediaTypeHeaderValue("image/png");
        content.Add(file, "image", "photo.png");

        // The product id in the route chooses which product's image is replaced.
        var uploaded = await CentralWorld.Read<JsonElement>(await world.Device.PostAsync($"api/v1/pos/products/{id}/image", content));

        var reference = uploaded.GetProperty("imageReference").GetString()!;
        Assert.Equal((sha, 300L), (uploaded.GetProperty("sha256").GetString(), uploaded.GetProperty("byteLength").GetInt64()));
        // The reference embeds tenant, product and digest, so a new upload produces a new URL
        // rather than overwriting the old one.
        Assert.Equal($"https://{JallavanEndpointAuthority.TesterCentralHost}/api/v1/tester-product-images/{world.Activation.TenantId:D}/{id:D}/{sha}", reference);
        var states = await CentralWorld.Read<JsonElement[]>(await world.Device.GetAsync("api/v1/pos/product-images"));
        Assert.Equal(reference, Assert.Single(states).GetProperty("imageReference").GetString());
        // The anonymous client carries no device token, so the image is served without
        // authentication. Only the path is used because the test server has its own base address.
        // The bytes must come back exactly as they were uploaded.
        Assert.Equal(bytes, await CentralWorld.Anonymous().GetByteArrayAsync(new Uri(reference).AbsolutePath));

        var stale = new { operation_id = Guid.NewGuid(), expected_sha256 = new string('0', 64) };
        // The removal is guarded by the digest the POS last saw. This one is refused with 409, and
        // the image stays in place for the next removal.
        using (var refused = await world.Device.PostAsJsonAsync($"api/v1/pos/products/{id}/image/remove", stale))
            Assert.Equal(HttpStatusCode.Conflict, refused.StatusCode);
        await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync($"api/v1/pos/products/{id}/image/remove", new { operation_id = Guid.NewGuid(), expected_sha256 = sha }));
        // After the matching removal, the image list is empty and the old URL returns 404.
        Assert.Empty(await CentralWorld.Read<JsonElement[]>(await world.Device.GetAsync("api/v1/pos/product-images")));
        using (var gone = await CentralWorld.Anonymous().GetAsync(new Uri(reference).AbsolutePath))
            Assert.Equal(HttpStatusCode.NotFound, gone.StatusCode);
        // The two PRODUCT changes arrive in order: the upload set ImageReference, and the removal
        // cleared it to null.
        Assert.Equal([reference, null], (await world.PullAsync()).Where(x => x.RecordKind == "PRODUCT")
            .Select(x => ProductRouteTests.Payload(x).GetProperty("ImageReference").GetString()));
    }

    [Fact]
    public async Task Goods_received_from_a_supplier_enter_stock_once_for_a_repeated_operation()
    {
        var world = await CentralWorld.CreateAsync(database);
        var id = world.Tenant.Catalogue.ProductId;
        // The cast gives the anonymous type's SupplierItemCode a nullable string type, which a
        // bare null could not. The same object is posted twice, so both posts share one
        // OperationId.
        var receiving = new { ProductId = id, Quantity = 6m, PurchaseCostBrutto = 400m, SupplierName = "Drinks Kft", SupplierReference = "DK", SupplierItemCode = (string?)null,
            DocumentReference = "SZL-1", OperationId = Guid.NewGuid() };

        var received = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("api/v1/pos/receivings", receiving));
        var again = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("api/v1/pos/receivings", receiving));

        // The world starts at 20, and receiving 6 gives before 20 and after 26.
        Assert.Equal((20m, 26m, false), (received.GetProperty("before").GetDecimal(), received.GetProperty("after").GetDecimal(), received.GetProperty("replayed").GetBoolean()));
        // The replay returns the first receiving's id and balance, flagged as replayed. Stock
        // stays at 26 rather than reaching 32.
        Assert.Equal((received.GetProperty("receivingId").GetGuid(), 26m, true), (again.GetProperty("receivingId").GetGuid(), again.GetProperty("after").GetDecimal(), again.GetProperty("replayed").GetBoolean()));
        // A single inventory change proves the repeat published nothing new.
        var stock = Assert.Single(await world.PullAsync(), x => x.RecordKind == "PRODUCT_INVENTORY");
        Assert.Equal((id, 26m), (stock.EntityId, ProductRouteTests.Payload(stock).GetProperty("Quantity").GetDecimal()));
    }

    [Fact]
    public async Task The_offline_queues_adjustment_is_acknowledged_with_the_balance_it_left()
    {
        var world = await CentralWorld.CreateAsync(database);
        var a = world.Activation;
        // Quantity -2 with reason DAMAGE, applied to the starting stock of 20.
        var adjustment = new OfflineInventoryAdjustmentContract(a.TenantId, a.StoreId, a.TerminalId, a.DeviceId, world.Tenant.Catalogue.ProductId, Guid.NewGuid(), -2m,
            "DAMAGE", "dropped", DateTimeOffset.UtcNow);

        // The queue entry is PENDING and shares the adjustment's OperationId. The payload is the
        // contract serialized to JSON, just as the queue would send it.
        var delivered = await world.OfflineTransport().DeliverAsync(
            new(Guid.NewGuid(), adjustment.OperationId, OfflineOperationKind.INVENTORY_ADJUSTMENT, OfflineQueueState.PENDING, 0, DateTimeOffset.UtcNow, null, null, null),
            JsonSerializer.Serialize(adjustment));

        Assert.Equal(OfflineDeliveryDisposition.ACCEPTED, delivered.Disposition);
        // 20 − 2 = 18 is the balance echoed in the acknowledgement.
        Assert.Equal(18m, delivered.Inventory!.Quantity);
        // The acknowledged version equals the version the sync feed published for the same
        // inventory change.
        Assert.Equal(delivered.Inventory.Version, Assert.Single(await world.PullAsync(), x => x.RecordKind == "PRODUCT_INVENTORY").EntityVersion);
    }

    [Fact]
    public async Task Product_sales_count_what_the_store_sold_in_the_period()
    {
        var world = await CentralWorld.CreateAsync(database);
        var (a, clock) = (world.Activation, CentralWorld.Central.Clock);
        // The sale is made through the services on a tenant-scoped context rather than over HTTP.
        // A cash session is opened first for the terminal.
        await using (var db = CentralWorld.Central.Factory.Create(a.TenantId))
        {
            await new EfCashSessionService(db, clock).OpenAsync(new(a.TenantId, a.StoreId, a.TerminalId, 5_000m, "HUF", Guid.NewGuid(), new CashActor("cashier@test", PlatformRole.MANAGER)));
            var carts = new EfCartService(db);
            var cart = await carts.CreateAsync(new(a.TenantId, a.StoreId, a.TerminalId, Guid.NewGuid(), "cashier@test"));
            // Each scan passes the cart's current Version and returns the updated cart. The second
            // scan must therefore use the version returned by the first.
            cart = await carts.ScanAsync(new(a.TenantId, cart.Id, world.Barcode, Guid.NewGuid(), cart.Version));
            cart = await carts.ScanAsync(new(a.TenantId, cart.Id, world.Barcode, Guid.NewGuid(), cart.Version));
            var checkout = new EfCheckoutService(db, clock);
            // Finalize pays exactly the prepared FinalPayableTotal against the prepared cart's
            // version.
            var prepared = (await checkout.PrepareAsync(new(a.TenantId, a.StoreId, a.TerminalId, cart.Id, PaymentMethod.CASH, Guid.NewGuid(), cart.Version))).Cart;
            await checkout.FinalizeAsync(new(a.TenantId, a.StoreId, a.TerminalId, cart.Id, PaymentMethod.CASH, prepared.FinalPayableTotal, "HUF", Guid.NewGuid(), prepared.Version));
        }

        var sales = await CentralWorld.Read<PosProductSalesResult>(await world.Device.GetAsync("api/v1/pos/product-sales?period=TODAY"));

        // Two scans of the same barcode are reported as one item of quantity 2.
        Assert.Equal(new ProductSoldQuantity(world.Tenant.Catalogue.ProductId, 2m), Assert.Single(sales.Items));
        // An unsupported period is refused with a named error code.
        Assert.Equal("PRODUCT_SALES_PERIOD_INVALID", await CentralWorld.Code(await world.Device.GetAsync("api/v1/pos/product-sales?period=YEAR")));
    }
}
