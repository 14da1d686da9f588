/*
 * Drives the web order service from receipt of a webshop order through stock reservation,
 * availability and state transitions. It also checks the cases the service refuses or flags.
 * ShopAsync opens stock for the product (10 by default), then adds an active channel and a product
 * mapping keyed by the world's EAN. Order builds a webhook receive command with fresh delivery and
 * order ids and a single line totalling quantity times unit price. Move builds a transition with
 * an optional expected version and an enforce flag. A test reuses a command only when it wants a
 * replay.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// A webshop order received on an active channel, its stock reserved, then moved through its
/// states to completion, where the reserved stock leaves the store.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class WebOrderTests(TestDatabase database)
{
    private sealed record Shop(SalesWorld World, TenantProduct Product, CommerceChannel Channel);

    private async Task<Shop> ShopAsync(decimal stock = 10m)
    {
        var (w, _, product) = await CheckoutTests.ShopAsync(database);
        await using var db = w.Db();
        await new EfInventoryService(db).OpenAsync(new OpenInventoryCommand(w.Tenant.Id, w.Store.Id, product.Id, stock, Guid.NewGuid(), "opening", "manager@test", w.Clock.UtcNow));
        var channel = new CommerceChannel(w.Tenant, w.Store, "WOO", "Webshop", "https://shop.example", Guid.NewGuid());
        // The channel is activated before it is saved, so orders arrive on an active channel.
        channel.Activate();
        db.Add(channel);
        db.Add(new CommerceProductMapping(channel, product, 101, null, w.Ean, Guid.NewGuid()));
        await db.SaveChangesAsync();
        return new Shop(w, product, channel);
    }

    /// <summary>
    /// Fresh delivery and order ids on each call keep separate orders from matching one another.
    /// </summary>
    private static ReceiveWebOrderCommand Order(Shop s, decimal quantity, decimal unitPrice) =>
        new(s.World.Tenant.Id, s.Channel.Id, "delivery-" + Guid.NewGuid().ToString("N"), WebDeliverySource.WEBHOOK, "order-" + Guid.NewGuid().ToString("N")[..8],
            "1001", "HUF", "customer-42", "{\"city\":\"Budapest\"}", "bacs", null, true, s.World.Clock.UtcNow,
            [new WebOrderLineInput("line-1", s.World.Ean, "Milk 1 l", quantity, unitPrice, 0m, 0m, 0m, unitPrice * quantity)], "{}");

    /// <summary>
    /// With no version given, the transition is not pinned to an expected order version.
    /// </summary>
    private static TransitionWebOrderCommand Move(Shop s, Guid order, WebOrderState target, long? version = null, bool enforce = true) =>
        new(s.World.Tenant.Id, order, target, Guid.NewGuid(), "picker@test", s.World.Clock.UtcNow, s.World.Store.Id, version, enforce);

    [Fact]
    public async Task A_received_order_reserves_stock_and_completing_it_takes_the_stock_out()
    {
        var s = await ShopAsync();
        await using var db = s.World.Db();
        var orders = new EfWebOrderService(db, s.World.Clock);

        // The tests treat 450 as the catalogue price, since a line at 399 is flagged instead.
        var received = await orders.ReceiveAsync(Order(s, 3m, 450m));
        Assert.Equal((WebOrderState.ACCEPTED, 1, 0), (received.State, received.ReservedLineCount, received.ConflictCount));
        // Ten units in stock minus three reserved leaves seven available on the channel.
        Assert.Equal(7m, Assert.Single(await orders.AvailabilityAsync(s.World.Tenant.Id, s.Channel.Id, [s.Product.Id])).Available);

        Assert.Equal(WebOrderState.PICKING, (await orders.TransitionAsync(Move(s, received.OrderId, WebOrderState.PICKING))).State);
        Assert.Equal(WebOrderState.COMPLETED, (await orders.TransitionAsync(Move(s, received.OrderId, WebOrderState.COMPLETED))).State);

        db.ChangeTracker.Clear();
        // After completion the reserved three have left the balance: 10 − 3 = 7.
        Assert.Equal(7m, (await db.InventoryBalances.SingleAsync(x => x.ProductId == s.Product.Id)).Quantity);
    }

    [Fact]
    public async Task A_line_priced_unlike_the_catalogue_marks_the_order_conflicted_without_reserving()
    {
        var s = await ShopAsync();
        await using var db = s.World.Db();
        // A unit price of 399 against the catalogue's 450 is expected to raise a price conflict
        // and reserve nothing.
        var received = await new EfWebOrderService(db, s.World.Clock).ReceiveAsync(Order(s, 1m, 399m));
        Assert.Equal((WebOrderState.CONFLICT, 0, 1), (received.State, received.ReservedLineCount, received.ConflictCount));
        Assert.True(await db.WebConflicts.AnyAsync(x => x.Kind == WebConflictKind.PRICE_AUTHORITY && x.ChannelId == s.Channel.Id));
    }

    [Fact]
    public async Task Skipped_backward_and_stale_version_transitions_are_refused()
    {
        var s = await ShopAsync();
        await using var db = s.World.Db();
        var orders = new EfWebOrderService(db, s.World.Clock);
        var order = (await orders.ReceiveAsync(Order(s, 1m, 450m))).OrderId;

        // Going straight from ACCEPTED to COMPLETED skips PICKING and is refused.
        var skipped = await Assert.ThrowsAsync<InvalidOperationException>(() => orders.TransitionAsync(Move(s, order, WebOrderState.COMPLETED)));
        Assert.Equal("UNSUPPORTED_ORDER_TRANSITION", skipped.Message);
        // Version 99 does not match the fresh order's version, so the move is rejected even though
        // ACCEPTED to PICKING is allowed.
        var stale = await Assert.ThrowsAsync<InvalidOperationException>(() => orders.TransitionAsync(Move(s, order, WebOrderState.PICKING, version: 99)));
        Assert.Equal("WEB_ORDER_VERSION_CONFLICT", stale.Message);
        await orders.TransitionAsync(Move(s, order, WebOrderState.PICKING));
        // Moving back to ACCEPTED is refused even with enforcement turned off.
        var backward = await Assert.ThrowsAsync<InvalidOperationException>(() => orders.TransitionAsync(Move(s, order, WebOrderState.ACCEPTED, enforce: false)));
        Assert.Equal("ORDER_STATUS_REGRESSION", backward.Message);
    }

    [Fact]
    public async Task Two_lines_of_one_product_reserve_no_more_than_the_stock_together()
    {
        var s = await ShopAsync();
        await using var db = s.World.Db();
        var order = Order(s, 6m, 450m);
        // Two lines of 6 ask for 12 against 10 in stock. The first line reserves 6, and the
        // second, facing only 4, becomes a conflict.
        var received = await new EfWebOrderService(db, s.World.Clock).ReceiveAsync(order with { Lines = [order.Lines[0], order.Lines[0] with { ExternalLineId = "line-2" }] });
        Assert.Equal((WebOrderState.CONFLICT, 1, 1), (received.State, received.ReservedLineCount, received.ConflictCount));
    }

    [Fact]
    public async Task An_order_counts_only_its_own_conflicts_not_those_of_an_order_whose_id_it_prefixes()
    {
        var s = await ShopAsync();
        await using var db = s.World.Db();
        var orders = new EfWebOrderService(db, s.World.Clock);
        var order = Order(s, 1m, 450m);
        await orders.ReceiveAsync(order);
        // The second order's id starts with the first order's id, and its 399 price gives it a
        // conflict of its own.
        await orders.ReceiveAsync(Order(s, 1m, 399m) with { ExternalOrderId = order.ExternalOrderId + "0" });
        // Sending the first command again, with the same delivery and order ids, replays it. Its
        // conflict count must stay 0.
        var replayed = await orders.ReceiveAsync(order);
        Assert.Equal((true, 0), (replayed.Replayed, replayed.ConflictCount));
    }
}
