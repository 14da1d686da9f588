/*
 * Checks limited promotions through EfPromotionService, EfCartLinePricingService and EfCartService
 * against one shop product. From the totals, the regular price is 450 per unit. A helper creates
 * and activates a promotion at 350 with a given quota. Another helper scans a new cart and
 * reserves units of its single line. The tests check line totals, consumption on sale and quota
 * sharing across carts. They also cover stale versions, a manually chosen akcio and a quantity
 * cut.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// A limited promotion reserved for a cart line prices that line at the promotional price, and
/// the quota is shared between carts.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class PromotionTests(TestDatabase database)
{
    /// <summary>
    /// The window opens one minute before the test clock, so the promotion is already active.
    /// Activation passes the created DefinitionVersion. The promotion is then read again untracked,
    /// so callers get the version after activation.
    /// </summary>
    private static async Task<LimitedProductPromotion> ActivePromotionAsync(SalesWorld w, TenantProduct product, decimal quota)
    {
        await using var db = w.Db();
        var promotions = new EfPromotionService(db, w.Clock);
        var promotion = await promotions.CreateAsync(w.Tenant.Id, w.Store.Id, product.Id, 350m, quota, w.Clock.UtcNow.AddMinutes(-1), w.Clock.UtcNow.AddDays(1),
            TimeSpan.FromMinutes(15), Guid.NewGuid());
        await promotions.ActivateAsync(w.Tenant.Id, promotion.Id, Guid.NewGuid(), promotion.DefinitionVersion);
        return await db.Promotions.AsNoTracking().SingleAsync(x => x.Id == promotion.Id);
    }

    /// <summary>
    /// Each call scans a fresh cart. promotionVersion defaults to the promotion's current version,
    /// and an explicit older value exercises the stale check. The cart is read again after
    /// reserving so its totals include the reservation.
    /// </summary>
    private static async Task<(PromotionReservationResult Result, Cart Cart)> ReserveAsync(SalesWorld w, LimitedProductPromotion promotion, int units, long? promotionVersion = null)
    {
        var cart = await CheckoutTests.ScannedCartAsync(w, units);
        await using var db = w.Db();
        var line = await db.CartLines.SingleAsync(x => x.CartId == cart.Id);
        var result = await new EfPromotionService(db, w.Clock).ReserveAsync(new PromotionReserveCommand(w.Tenant.Id, promotion.Id, cart.Id, line.Id, units,
            Guid.NewGuid(), promotionVersion ?? promotion.DefinitionVersion, cart.Version, true));
        return (result, await db.Carts.AsNoTracking().SingleAsync(x => x.Id == cart.Id));
    }

    [Fact]
    public async Task A_reserved_promotion_prices_the_line_and_the_sale_consumes_it()
    {
        var (w, _, product) = await CheckoutTests.ShopAsync(database);
        var promotion = await ActivePromotionAsync(w, product, 5m);

        var (reserved, cart) = await ReserveAsync(w, promotion, 2);

        Assert.Equal(2m, reserved.GrantedQuantity);
        // Two units at 450 give 900 base. The promotional 350 takes 100 off each, so the discount
        // is 200 and 700 is payable.
        Assert.Equal((900m, 200m, 700m), (cart.BaseMerchandiseTotal, cart.PromotionDiscountTotal, cart.FinalPayableTotal));
        var sale = await CheckoutTests.SellAsync(w, cart);
        Assert.Equal(700m, sale.FinalPayableTotal);
        await using var db = w.Db();
        Assert.Equal(PromotionReservationStatus.CONSUMED, (await db.PromotionReservations.SingleAsync(x => x.Id == reserved.ReservationId)).Status);
    }

    [Fact]
    public async Task A_second_cart_gets_only_the_quota_left_and_a_stale_promotion_version_is_refused()
    {
        var (w, _, product) = await CheckoutTests.ShopAsync(database);
        var promotion = await ActivePromotionAsync(w, product, 3m);
        // The first cart takes 2 of the quota of 3, leaving 1.
        await ReserveAsync(w, promotion, 2);

        var (partial, cart) = await ReserveAsync(w, promotion, 2);
        // The second cart asks for 2 and gets 1 at 350 and 1 at the normal 450, so 800 is payable.
        Assert.Equal((1m, 1m), (partial.GrantedQuantity, partial.NormalQuantity));
        Assert.Equal(350m + 450m, cart.FinalPayableTotal);
        // A definition version one behind the current one fails with DbUpdateConcurrencyException.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => ReserveAsync(w, promotion, 1, promotion.DefinitionVersion - 1));
    }

    [Fact]
    public async Task A_manually_chosen_akcio_prices_the_line_and_the_sale_carries_it_as_promotion_discount()
    {
        var (w, _, product) = await CheckoutTests.ShopAsync(database);
        var promotion = await ActivePromotionAsync(w, product, 5m);
        var cart = await CheckoutTests.ScannedCartAsync(w, 2);
        await using (var db = w.Db())
        {
            var portion = await db.CartPricingPortions.SingleAsync(x => x.CartId == cart.Id);
            // The akcio is applied to the line's single pricing portion by a MANAGER actor. It is
            // checked against both the promotion's definition version and the cart version.
            cart = await new EfCartLinePricingService(db, w.Clock).ApplyManualAkcioAsync(new ApplyManualAkcioCommand(w.Tenant.Id, w.Store.Id, cart.Id,
                portion.CartLineId, portion.Id, promotion.Id, promotion.DefinitionVersion, cart.Version, Guid.NewGuid(), new CartPricingActor("m", PlatformRole.MANAGER)));
        }

        var sale = await CheckoutTests.SellAsync(w, cart);

        Assert.Equal((200m, 700m), (sale.PromotionDiscountTotal, sale.FinalPayableTotal));
    }

    [Fact]
    public async Task Reducing_a_line_by_its_whole_undiscounted_portion_leaves_only_the_promoted_units_in_the_totals()
    {
        var (w, _, product) = await CheckoutTests.ShopAsync(database);
        var promotion = await ActivePromotionAsync(w, product, 5m);
        var cart = await CheckoutTests.ScannedCartAsync(w, 2);
        Guid lineId;
        await using (var db = w.Db())
        {
            lineId = (await db.CartLines.SingleAsync(x => x.CartId == cart.Id)).Id;
            // Only 1 of the 2 units is reserved, so the line prices at 450 + 350.
            await new EfPromotionService(db, w.Clock).ReserveAsync(new PromotionReserveCommand(w.Tenant.Id, promotion.Id, cart.Id, lineId, 1m,
                Guid.NewGuid(), promotion.DefinitionVersion, cart.Version, true));
            cart = await db.Carts.AsNoTracking().SingleAsync(x => x.Id == cart.Id);
        }
        Assert.Equal(450m + 350m, cart.FinalPayableTotal);

        await using (var db = w.Db())
            cart = await new EfCartService(db).ChangeQuantityAsync(w.Tenant.Id, cart.Id, lineId, 1m, Guid.NewGuid(), cart.Version);

        Assert.Equal((450m, 100m, 350m), (cart.BaseMerchandiseTotal, cart.PromotionDiscountTotal, cart.FinalPayableTotal));
    }
}
