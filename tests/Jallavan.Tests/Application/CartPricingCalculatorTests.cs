/*
 * Prices one shared three-line basket with CartPricingCalculator.Calculate and checks each chained
 * total. It also checks that those totals pass through Cart, Sale and Payment, rounding with and
 * without an increment, the cart discount skipping lines already discounted, and the input checks
 * that throw.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Tests.Application;

public class CartPricingCalculatorTests
{
    /// <summary>
    /// Builds one line. By default it has no discount source and no deposit, because the fee and
    /// the per-unit quantity are both zero.
    /// </summary>
    static CartPricingLineInput Line(decimal quantity, decimal basePrice, decimal applied, CartDiscountSource source = CartDiscountSource.NONE, decimal fee = 0m, decimal perUnit = 0m) =>
        new(quantity, basePrice, applied, source, fee, perUnit);

    // 2 x 1000 marked down to 800, 1 x 503 with a 50 deposit, 3 x 300 promoted to 250; 10 percent off the cart, cash rounding to 5.
    static readonly CartPricingLineInput[] Basket =
    [
        Line(2m, 1000m, 800m, CartDiscountSource.LINE),
        Line(1m, 503m, 503m, fee: 50m, perUnit: 1m),
        Line(3m, 300m, 250m, CartDiscountSource.PROMOTION),
    ];

    /// <summary>
    /// Every call prices a cash settlement. Callers pass null for cartPercent or rounding to turn
    /// that step off, because a zero percent is refused.
    /// </summary>
    static CartTotals Price(IReadOnlyList<CartPricingLineInput> lines, decimal? cartPercent = 10m, decimal? rounding = 5m, string currency = "HUF") =>
        CartPricingCalculator.Calculate(new CartPricingInput(currency, cartPercent, lines, SettlementKind.CASH, rounding));

    [Fact]
    public void A_basket_prices_into_chained_totals()
    {
        var t = Price(Basket);
        // Base is 2000 + 503 + 900 = 3403, and the line and promotion discounts are 400 and 150.
        // The 10 percent reaches only the undiscounted 503 line, giving 50.3, so merchandise is
        // 2802.7. That rounds to 2805 (+2.3), and adding the 50 deposit gives 2855.
        Assert.Equal((3403m, 400m, 150m, 50.3m, 2802.7m, 50m, 2852.7m, 2.3m, 2855m),
            (t.BaseMerchandise, t.LineDiscount, t.PromotionDiscount, t.CartDiscount, t.MerchandisePayable, t.Drs, t.Calculated, t.RoundingAdjustment, t.FinalPayable));
    }

    [Fact]
    public void Priced_totals_are_accepted_by_the_cart_and_frozen_into_a_sale()
    {
        var tenant = new Tenant("Jallavan Kft", "Jallavan", "HU", "HUF");
        var store = new Store(tenant, "Main", "Europe/Budapest");
        var cart = new Cart(tenant, store, new Terminal(tenant, store, "T1", "Till 1"));
        cart.ApplyCartDiscount(10m);
        // The cart's own stored percent is fed to the calculator, so the totals it accepts match
        // the discount it already holds.
        cart.SetTotals(Price(Basket, cart.CartDiscountPercent));
        cart.Convert();
        var sale = new Sale(cart, "S-1", Guid.NewGuid(), DateTimeOffset.UtcNow, SaleSource.POS, "JALLAVAN_CART_PRICING_V1");
        // The cash payment of the rounded 2855, not the calculated 2852.7, settles at that same
        // amount.
        Assert.Equal(2855m, new Payment(sale, PaymentMethod.CASH, 2855m, "HUF", DateTimeOffset.UtcNow).SettlementAmount);
    }

    [Fact]
    public void Without_rounding_the_final_total_is_the_calculated_total()
    {
        var t = Price(Basket, rounding: null);
        Assert.Equal((0m, 2852.7m), (t.RoundingAdjustment, t.FinalPayable));
    }

    [Theory]
    [InlineData(CartDiscountSource.LINE)]
    [InlineData(CartDiscountSource.PROMOTION)]
    [InlineData(CartDiscountSource.MANUAL_AKCIO)]
    public void The_cart_discount_never_stacks_on_a_discounted_line(CartDiscountSource source)
    {
        // Each source marks the 900 line as already discounted, so the 20 percent cart discount
        // adds nothing and the payable stays 900.
        var t = Price([Line(1m, 1000m, 900m, source)], cartPercent: 20m, rounding: null);
        Assert.Equal((0m, 900m), (t.CartDiscount, t.MerchandisePayable));
    }

    [Fact]
    public void Rounding_is_taken_from_merchandise_alone_and_deposits_are_added_unrounded()
    {
        // Merchandise 1232.5 rounds up by 2.5; the 3.00 deposit (0.25 x 6 x 2) is added unrounded.
        var t = Price([Line(2m, 616.25m, 616.25m, fee: 0.25m, perUnit: 6m)], cartPercent: null);
        // Rounding the calculated 1235.5 instead would give 1235 with -0.5, so 1238 shows that the
        // deposit sits outside the rounding.
        Assert.Equal((3m, 2.5m, 1238m), (t.Drs, t.RoundingAdjustment, t.FinalPayable));
    }

    [Theory]
    [InlineData(0, 10, 10, 0)]
    [InlineData(1, -1, -1, 0)]
    [InlineData(1, 10, 11, 0)]
    [InlineData(1, 10, -1, 0)]
    [InlineData(1, 10, 10, -1)]
    public void A_bad_line_aborts_the_whole_calculation(double quantity, double basePrice, double applied, double fee) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => Price([Basket[0], Line((decimal)quantity, (decimal)basePrice, (decimal)applied, fee: (decimal)fee)]));

    [Fact]
    public void The_currency_and_cart_percent_are_checked()
    {
        // Assert.Throws in xUnit wants the exact type, so a lowercase currency code throws
        // ArgumentException itself.
        Assert.Throws<ArgumentException>(() => Price(Basket, currency: "huf"));
        // A zero cart percent is refused outright, so "no cart discount" is expressed with null.
        Assert.Throws<ArgumentOutOfRangeException>(() => Price(Basket, cartPercent: 0m));
    }
}
