using System.Net;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure;
using Jallavan.Tests.Infrastructure.Sales;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Central;

/// <summary>
/// The tester webshop from the central's start: `provision webshop` through the stand-in, an order placed in the
/// stand-in received by the central's webhook, a POS transition sent back by the host's loop.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class WebshopTests(TestDatabase database)
{
    /// <summary>Two of the tenant's tester product ordered in the stand-in, paid on delivery: its order JSON and the webhook's status.</summary>
    static async Task<(JsonElement Order, int Webhook)> PlaceAsync(WooStandIn shop)
    {
        var placed = await CentralWorld.Read<JsonElement>(await shop.Shop.PostAsJsonAsync("stand-in/orders",
            new { lines = new[] { new { sku = shop.World.Barcode, quantity = 2 } }, payment_method = "cod", email = "buyer@example.com" }));
        return (placed.GetProperty("order"), placed.GetProperty("webhookStatus").GetInt32());
    }

    [Fact]
    public async Task An_order_placed_in_the_shop_is_received_and_listed_for_the_store_device()
    {
        var shop = await WooStandIn.StartAsync(database);

        var (order, webhook) = await PlaceAsync(shop);

        // Searching by the order number narrows the listing to this single order.
        var page = await CentralWorld.Read<WebOrderObservationPage>(await shop.World.Device.GetAsync($"api/v1/pos/web-orders?search={order.GetProperty("number").GetString()}"));
        var listed = Assert.Single(page.Orders);
        Assert.Equal(200, webhook);
        // The shop's product is the tester product linked to the channel, at its price and VAT, so the order is accepted and reserved.
        Assert.Equal((WebOrderState.ACCEPTED, 2000m), (listed.State, listed.GrandTotal));
    }

    [Fact]
    public async Task A_delivery_with_a_wrong_signature_is_refused_and_stores_nothing()
    {
        var shop = await WooStandIn.StartAsync(database);
        var (order, _) = await PlaceAsync(shop);
        // A fresh delivery id lets the final query look for exactly this delivery.
        var delivery = Guid.NewGuid().ToString("D");
        using var request = new HttpRequestMessage(HttpMethod.Post, Jallavan.Central.WebshopRoutes.Webhook(shop.World.Tenant.Identity.TenantId, "tester-webshop"))
            { Content = new StringContent(order.GetRawText(), Encoding.UTF8, "application/json") };
        request.Headers.Add("X-WC-Webhook-Delivery-ID", delivery);
        request.Headers.Add("X-WC-Webhook-Timestamp", DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString());
        // Delivery id and a current timestamp are present, so the request is complete apart from
        // its signature, which is 32 zero bytes in base64.
        request.Headers.Add("X-WC-Webhook-Signature", Convert.ToBase64String(new byte[32]));

        // The webhook is called with an anonymous client, without device credentials.
        var refused = await CentralWorld.Anonymous().SendAsync(request);

        Assert.Equal(HttpStatusCode.Forbidden, refused.StatusCode);
        Assert.Equal("WEBHOOK_SIGNATURE_INVALID", await CentralWorld.Code(refused));
        await using var db = CentralWorld.Central.Factory.Create(shop.World.Tenant.Identity.TenantId);
        // No row with this delivery id exists, so a refused delivery leaves nothing behind.
        Assert.False(await db.WebDeliveries.AnyAsync(x => x.DeliveryId == delivery));
    }

    [Fact]
    public async Task A_transition_to_picking_reaches_the_shop_order()
    {
        var shop = await WooStandIn.StartAsync(database);
        var (order, _) = await PlaceAsync(shop);
        var id = order.GetProperty("id").GetInt64();
        var listed = Assert.Single((await CentralWorld.Read<WebOrderObservationPage>(await shop.World.Device.GetAsync($"api/v1/pos/web-orders?search={id}"))).Orders);

        // The transition passes the Version read from the listing along with the order id and
        // target state PICKING.
        await CentralWorld.Read<WebOrderResult>(await shop.World.Device.PostAsJsonAsync($"api/v1/pos/web-orders/{listed.OrderId:D}/transitions",
            new DeviceWebOrderTransition(listed.OrderId, WebOrderState.PICKING, listed.Version, Guid.NewGuid(), DateTimeOffset.UtcNow)));

        // The host's loop sends the publication every few seconds: the shop order carries the workflow state.
        string? state = null;
        // Polls up to 60 times with 500 ms pauses, about 30 seconds, reading the shop order's
        // _jallavan_workflow_state meta entry; the pause sits in the iterator, so it also runs
        // once after the read that finds PICKING.
        for (var i = 0; i < 60 && state != "PICKING"; i++, await Task.Delay(500))
            state = (await CentralWorld.Read<JsonElement>(await shop.Shop.GetAsync($"wp-json/wc/v3/orders/{id}"))).GetProperty("meta_data").EnumerateArray()
                .Where(x => x.GetProperty("key").GetString() == "_jallavan_workflow_state").Select(x => x.GetProperty("value").GetString()).FirstOrDefault();
        Assert.Equal("PICKING", state);
    }

    static async Task<CommerceChannel> WebshopChannel(FoundationDbContext db)
    {
        // SingleAsync expects the world to hold exactly one tenant and one store; the channel
        // points at the tester webshop host.
        var channel = new CommerceChannel(await db.Tenants.SingleAsync(), await db.Stores.SingleAsync(), "woo", "Webshop", $"https://{JallavanEndpointAuthority.TesterWebshopHost}/", Guid.NewGuid());
        db.Add(channel);
        await db.SaveChangesAsync();
        return channel;
    }

    /// <summary>
    /// Transport that answers every send with status 503 without any network call.
    /// </summary>
    sealed class Unavailable : IWooCommerceTransport
    {
        public Task<WooTransportResult> SendAsync(Guid tenantId, Guid channelId, WebPublicationClaim publication, CancellationToken ct = default) =>
            Task.FromResult(new WooTransportResult(503, false, null, "HTTP_503"));
    }

    [Fact]
    public async Task A_failed_send_is_claimed_again_when_it_is_due()
    {
        var w = new SalesWorld(database);
        using var db = w.Db();
        var channel = await WebshopChannel(db);
        var queue = new EfWebPublicationService(db);
        var publication = await queue.EnqueueAsync(new(w.Tenant.Id, channel.Id, WebPublicationKind.ORDER_STATUS, "42", """{"status":"processing"}""", Guid.NewGuid()));

        // One dispatch claims the publication, sends it through Unavailable and gets a RETRY
        // disposition back.
        var sent = await new WebPublicationDispatcher(queue, new Unavailable(), new SystemClock()).DispatchOneAsync(w.Tenant.Id, channel.Id);
        // Claiming as of one hour ahead picks up a retry whose due time lies in the future; it is
        // the same publication on attempt 2.
        var again = await queue.ClaimAsync(w.Tenant.Id, channel.Id, DateTimeOffset.UtcNow.AddHours(1));

        Assert.Equal(WebRemoteDisposition.RETRY, sent.Disposition);
        Assert.Equal((publication.Id, 2), (again?.PublicationId, again?.AttemptNumber));
    }

    [Fact]
    public async Task A_payload_that_returns_to_an_earlier_delivered_value_is_queued_again()
    {
        var w = new SalesWorld(database);
        using var db = w.Db();
        var channel = await WebshopChannel(db);
        var queue = new EfWebPublicationService(db);
        // Each status is enqueued, claimed and completed in turn, so "completed" is the latest
        // delivered payload.
        foreach (var status in new[] { "processing", "completed" })
        {
            await queue.EnqueueAsync(new(w.Tenant.Id, channel.Id, WebPublicationKind.ORDER_STATUS, "42", $$"""{"status":"{{status}}"}""", Guid.NewGuid()));
            var claim = await queue.ClaimAsync(w.Tenant.Id, channel.Id, DateTimeOffset.UtcNow.AddMinutes(1));
            await queue.CompleteAsync(w.Tenant.Id, claim!.PublicationId, true, false, null, DateTimeOffset.UtcNow);
        }

        // This payload equals an earlier delivered one but not the latest, and the claim below
        // shows it is queued and claimable again.
        await queue.EnqueueAsync(new(w.Tenant.Id, channel.Id, WebPublicationKind.ORDER_STATUS, "42", """{"status":"processing"}""", Guid.NewGuid()));

        Assert.Equal("""{"status":"processing"}""", (await queue.ClaimAsync(w.Tenant.Id, channel.Id, DateTimeOffset.UtcNow.AddMinutes(1)))?.PayloadJson);
    }
}
