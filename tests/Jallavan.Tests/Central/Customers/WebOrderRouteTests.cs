/*
 * Integration tests of the central host's web order routes, called as the POS device calls them.
 * OrderAsync seeds an active tester-webshop channel and a product mapping in the tenant's
 * database. It then receives one order of three units through EfWebOrderService and returns the
 * order's id, and the tests list, read and move that order over HTTP through world.Device. A
 * transition must carry the version the server last reported, so a made-up version is answered
 * with a conflict. The last test has an admin world and a manager world each ask to prepare the
 * live transition, then activates a LIVE device with the admin's code.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Central;

/// <summary>
/// A web order of the store's tester webshop channel read and moved by the device, the same order in
/// the isolated webshop test list, and the LIVE activation code of the live transition.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class WebOrderRouteTests(TestDatabase database)
{
    /// <summary>Three tester products ordered on the store's channel at the tester webshop, as its webhook delivers it.</summary>
    static async Task<Guid> OrderAsync(CentralWorld world)
    {
        // The context is scoped to the world's tenant, and each SingleAsync requires that tenant
        // to hold exactly one tenant row, one store and one product, or it throws.
        await using var db = CentralWorld.Central.Factory.Create(world.Tenant.Identity.TenantId);
        var (tenant, store) = (await db.Tenants.SingleAsync(), await db.Stores.SingleAsync());
        // The channel's URL is built on the tester webshop host authority, and the channel is
        // activated before the order is received on it.
        var channel = new CommerceChannel(tenant, store, "WOO-TEST", "Tester webshop", "https://" + JallavanEndpointAuthority.TesterWebshopHost + "/", Guid.NewGuid());
        channel.Activate();
        // The mapping links external product 101 on this channel to the world's product and
        // barcode, the same barcode the order line names.
        db.AddRange(channel, new CommerceProductMapping(channel, await db.Products.SingleAsync(), 101, null, world.Barcode, Guid.NewGuid()));
        await db.SaveChangesAsync();
        // One line of 3 units at 1000 with a 0.27 rate gives the 3000 total read back later. The
        // fulfilment JSON's pickup method and phone number reappear in the webshop test list.
        return (await new EfWebOrderService(db, CentralWorld.Central.Clock).ReceiveAsync(new(tenant.Id, channel.Id, "delivery-" + Guid.NewGuid().ToString("N"), WebDeliverySource.WEBHOOK,
            "order-1", "1001", "HUF", "customer-42", "{\"method\":\"pickup\",\"phone\":\"+36 1 234 5678\"}", "bacs", null, true, CentralWorld.Central.Clock.UtcNow,
            [new WebOrderLineInput("line-1", world.Barcode, "Tester product", 3m, 1000m, 0.27m, 0m, 0m, 3000m)], "{}"))).OrderId;
    }

    /// <summary>
    /// Each transition gets a fresh operation id, and version is the value the server compares with
    /// the order's current version.
    /// </summary>
    static DeviceWebOrderTransition Move(Guid order, WebOrderState target, long version) => new(order, target, version, Guid.NewGuid(), DateTimeOffset.UtcNow);

    [Fact]
    public async Task A_web_order_is_listed_read_and_moved_through_a_transition()
    {
        var world = await CentralWorld.CreateAsync(database);
        var order = await OrderAsync(world);

        // The list is filtered to ACCEPTED, and the newly received order is the only entry there.
        var page = await CentralWorld.Read<WebOrderObservationPage>(await world.Device.GetAsync("api/v1/pos/web-orders?pageSize=10&state=ACCEPTED"));
        var read = await CentralWorld.Read<WebOrderObservation>(await world.Device.GetAsync($"api/v1/pos/web-orders/{order:D}"));
        // The transition sends the version just read, so the server accepts it.
        var moved = await CentralWorld.Read<WebOrderResult>(await world.Device.PostAsJsonAsync($"api/v1/pos/web-orders/{order:D}/transitions", Move(order, WebOrderState.PICKING, read.Version)));

        Assert.Equal(order, Assert.Single(page.Orders).OrderId);
        Assert.Equal(3000m, read.GrandTotal);
        // From ACCEPTED the order offers exactly PICKING and CANCELLED, in that order.
        Assert.Equal([WebOrderState.PICKING, WebOrderState.CANCELLED], read.AllowedTransitions);
        Assert.Equal(WebOrderState.PICKING, moved.State);
    }

    [Fact]
    public async Task A_transition_from_a_stale_version_is_a_conflict()
    {
        var world = await CentralWorld.CreateAsync(database);
        var order = await OrderAsync(world);

        // Version 7 is not the order's current version, so the server answers 409 instead of
        // moving the order.
        var stale = await world.Device.PostAsJsonAsync($"api/v1/pos/web-orders/{order:D}/transitions", Move(order, WebOrderState.PICKING, 7));

        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
    }

    [Fact]
    public async Task The_webshop_test_list_moves_its_orders_and_says_when_a_step_moved_live_stock()
    {
        var world = await CentralWorld.CreateAsync(database);
        var order = await OrderAsync(world);
        // Step posts to the isolated test list and returns its reply, which carries the orders
        // list and the liveStockChanged flag again.
        async Task<JsonElement> Step(string target, long version) => await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync(
            $"api/v1/pos/webshop-test/orders/{order:D}/transitions", new { operationId = Guid.NewGuid(), expectedVersion = version, targetState = target, paymentMethod = "cash" }));

        var listed = await CentralWorld.Read<JsonElement>(await world.Device.GetAsync("api/v1/pos/webshop-test/orders"));
        // Each step sends the version from the previous reply, because every transition changes
        // the order's version.
        var picking = await Step("PICKING", listed.GetProperty("orders")[0].GetProperty("version").GetInt64());
        var completed = await Step("COMPLETED", picking.GetProperty("orders")[0].GetProperty("version").GetInt64());
        var after = await CentralWorld.Read<JsonElement>(await world.Device.GetAsync("api/v1/pos/webshop-test/orders"));

        var first = Assert.Single(listed.GetProperty("orders").EnumerateArray());
        // Listing reports TEST mode and no live stock change.
        Assert.Equal(("TEST", false, "Tester webshop"), (listed.GetProperty("mode").GetString(), listed.GetProperty("liveStockChanged").GetBoolean(),
            listed.GetProperty("sourcePos").GetString()));
        Assert.Equal(("ACCEPTED", true, "+36 1 234 5678", 3000m), (first.GetProperty("state").GetString(), first.GetProperty("isTest").GetBoolean(),
            first.GetProperty("fulfilment").GetProperty("phone").GetString(), first.GetProperty("total").GetDecimal()));
        Assert.Equal(("PICKING", false), (picking.GetProperty("orders")[0].GetProperty("state").GetString(), picking.GetProperty("liveStockChanged").GetBoolean()));
        // The order was fulfilled from the store's own stock, so the step is reported as a live stock change.
        Assert.Equal(("COMPLETED", true), (completed.GetProperty("orders")[0].GetProperty("state").GetString(), completed.GetProperty("liveStockChanged").GetBoolean()));
        // A list changes nothing, also after an order was fulfilled (the POS refuses a reply that says it did).
        Assert.False(after.GetProperty("liveStockChanged").GetBoolean());
    }

    [Fact]
    public async Task The_live_transition_issues_a_live_code_for_the_terminal_to_an_admin_only()
    {
        // The two worlds differ only in the platform role of the device's operator.
        var admin = await CentralWorld.CreateAsync(database, PlatformRole.ADMIN);
        var manager = await CentralWorld.CreateAsync(database, PlatformRole.MANAGER);

        // Prepare takes no body. It answers with the terminal, its code, the live host authority
        // and an activation code.
        var prepared = await CentralWorld.Read<JsonElement>(await admin.Device.PostAsync("api/v1/pos/live-transition/prepare", null));
        var refused = await manager.Device.PostAsync("api/v1/pos/live-transition/prepare", null);

        Assert.Equal((admin.Tenant.Identity.TerminalId, "POS-1", JallavanEndpointAuthority.LiveCentralHost),
            (prepared.GetProperty("terminalId").GetGuid(), prepared.GetProperty("terminalCode").GetString(), prepared.GetProperty("authority").GetString()));
        // The code is previewed anonymously for the LIVE channel and the live host, and is shown
        // as a new device for the same terminal.
        var preview = await CentralWorld.Read<DeviceActivationPreviewResult>(await CentralWorld.Anonymous().PostAsJsonAsync("/api/v1/device-activation/preview",
            new PreviewDeviceActivationCommand(DeviceReleaseChannel.LIVE, JallavanEndpointAuthority.LiveCentralHost, prepared.GetProperty("activationCode").GetString()!)));
        Assert.Equal((admin.Tenant.Identity.TerminalId, DeviceActivationPurpose.NEW_DEVICE), (preview.TerminalId, preview.Purpose));
        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        // The live device joins the terminal beside the tester device that holds it, under the same label.
        var live = await CentralWorld.ActivateAsync(prepared.GetProperty("activationCode").GetString()!, DeviceReleaseChannel.LIVE);
        Assert.Equal(admin.Tenant.Identity.TerminalId, live.TerminalId);
        // The LIVE device gets its own device id, distinct from the tester device already on the
        // terminal.
        Assert.NotEqual(admin.Activation.DeviceId, live.DeviceId);
    }
}
