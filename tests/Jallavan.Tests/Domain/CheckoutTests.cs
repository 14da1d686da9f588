/*
 * Builds a tenant, store and till, gives a cart a set of totals that chain, converts the cart and
 * freezes a sale from it, then checks that carts, sales, lines, pricing portions and payments
 * refuse any value that breaks the chain or their states. Shop, NewCart, Checkout, At and Chained
 * are shared: WebOrderTests, PrintJobTests and the purchasing tests use them for their own setup,
 * so changing these values changes those tests too. Each test builds new objects, and only these
 * static read-only values are shared between tests.
 */
using Jallavan.Domain;

namespace Jallavan.Tests.Domain;

/// <summary>The cart, sale, line, portion and payment totals chain of Checkout.cs and the Cart.</summary>
public class CheckoutTests
{
    /// <summary>
    /// A fixed UTC instant that every sale, payment, print job and code is stamped with, so tests
    /// can compare times such as FailedAt or lease ends exactly.
    /// </summary>
    internal static readonly DateTimeOffset At = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
    // 100 minus 5, 3 and 2 gives 90, plus 1.50 deposit gives 91.50, plus 0.50 rounding gives 92.
    internal static readonly CartTotals Chained = new("HUF", 100m, 5m, 3m, 2m, 90m, 1.5m, 91.5m, 0.5m, 92m);

    /// <summary>
    /// The tenant's currency is HUF, the same as Chained's; the EUR test expects the cart to refuse
    /// totals in another currency.
    /// </summary>
    internal static (Tenant Tenant, Store Store, Terminal Terminal) Shop()
    {
        var tenant = new Tenant("Jallavan Kft", "Jallavan", "HU", "HUF");
        var store = new Store(tenant, "Main", "Europe/Budapest");
        return (tenant, store, new Terminal(tenant, store, "T1", "Till 1"));
    }

    /// <summary>
    /// A null argument falls back to Chained through ??, so most tests get totals that chain. A
    /// test passes its own totals only to break one link.
    /// </summary>
    internal static Cart NewCart(CartTotals? totals = null)
    {
        var (tenant, store, terminal) = Shop();
        var cart = new Cart(tenant, store, terminal, "operator-1");
        cart.SetTotals(totals ?? Chained);
        return cart;
    }

    /// <summary>The cart converts, then the sale is frozen from it.</summary>
    internal static Sale Checkout(Cart cart)
    {
        // Convert has to run before the Sale constructor, because a sale built from an unconverted
        // cart is expected to throw.
        cart.Convert();
        return new Sale(cart, "S-1", Guid.NewGuid(), At, SaleSource.POS, "JALLAVAN_CART_PRICING_V1");
    }

    [Fact]
    public void A_converted_cart_freezes_its_totals_into_the_sale()
    {
        var sale = Checkout(NewCart());
        // All five values go into one tuple, so a single assertion shows every total that does not
        // match.
        Assert.Equal((100m, 90m, 91.5m, 92m, "HUF"), (sale.BaseMerchandiseTotal, sale.MerchandisePayableTotal, sale.CalculatedTotal, sale.FinalPayableTotal, sale.Currency));
    }

    /// <summary>
    /// Trace of the first row: 100 − 5 − 3 − 2 is 90, not 89. In the third row 90 and 91.5 still
    /// hold, but 91.5 + 0.5 is 92, not 93. Attribute data cannot be decimal, so the values arrive
    /// as double and are cast.
    /// </summary>
    [Theory]
    [InlineData(89, 91.5, 92)]  // base minus discounts is not merchandise payable
    [InlineData(90, 91, 92)]    // merchandise plus deposit is not calculated
    [InlineData(90, 91.5, 93)]  // calculated plus rounding is not final
    public void A_cart_whose_totals_do_not_chain_cannot_become_a_sale(double merchandise, double calculated, double final)
    {
        var cart = NewCart(Chained with { MerchandisePayable = (decimal)merchandise, Calculated = (decimal)calculated, FinalPayable = (decimal)final });
        // The cart is converted first, so the expected throw comes from the totals check and not
        // from the state check.
        cart.Convert();
        Assert.Throws<InvalidOperationException>(() => new Sale(cart, "S-1", Guid.NewGuid(), At, SaleSource.POS, "V1"));
    }

    [Fact]
    public void Only_a_converted_cart_with_a_non_negative_final_total_becomes_a_sale()
    {
        // Here the totals are the valid Chained totals, so conversion alone is what the sale
        // requires.
        Assert.Throws<InvalidOperationException>(() => new Sale(NewCart(), "S-1", Guid.NewGuid(), At, SaleSource.POS, "V1"));
        // These totals still chain (0 − 0 = 0, 0 + 0 = 0, 0 + −1 = −1), so the only rule they
        // break is the negative final total.
        var negative = NewCart(new CartTotals("HUF", 0m, 0m, 0m, 0m, 0m, 0m, 0m, -1m, -1m));
        negative.Convert();
        Assert.Throws<InvalidOperationException>(() => new Sale(negative, "S-1", Guid.NewGuid(), At, SaleSource.POS, "V1"));
    }

    [Fact]
    public void Totals_in_another_currency_are_refused_by_the_cart() =>
        Assert.Throws<InvalidOperationException>(() => NewCart(Chained with { Currency = "EUR" }));

    [Fact]
    public void A_cart_terminal_must_belong_to_the_cart_store()
    {
        var (tenant, store, _) = Shop();
        // The tenant is the same but the store is a second one, so the only broken rule is the
        // terminal's store. This constructor call leaves out the operator argument.
        var other = new Terminal(tenant, new Store(tenant, "Second", "Europe/Budapest"), "T2", "Till 2");
        Assert.Throws<ArgumentException>(() => new Cart(tenant, store, other));
    }

    [Fact]
    public void Cart_moves_active_held_active_and_then_only_an_active_cart_converts()
    {
        var cart = NewCart();
        // A held cart cannot convert. Resume on a cart that is already active throws, so Resume
        // works only from the held state.
        cart.Hold();
        Assert.Throws<InvalidOperationException>(() => cart.Convert());
        cart.Resume();
        Assert.Throws<InvalidOperationException>(() => cart.Resume());
        // After conversion both Abandon and a cart discount are refused, so a converted cart is
        // final.
        cart.Convert();
        Assert.Throws<InvalidOperationException>(() => cart.Abandon());
        Assert.Throws<InvalidOperationException>(() => cart.ApplyCartDiscount(10m));
    }

    /// <summary>
    /// The rows test each edge: zero and negative values are out, 100.00001 is just over the top,
    /// and 12.12345 has five decimal places.
    /// </summary>
    [Theory]
    [InlineData(0)]
    [InlineData(-5)]
    [InlineData(100.00001)]
    [InlineData(12.12345)]
    public void Cart_percent_is_above_zero_up_to_100_with_four_decimals(double percent) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => Cart.Percent((decimal)percent));

    [Fact]
    public void Payment_must_settle_the_sale_exactly_in_its_currency()
    {
        var sale = Checkout(NewCart());
        // 91 is one short of the final total 92. The EUR payment has the right amount but the
        // wrong currency.
        Assert.Throws<InvalidOperationException>(() => new Payment(sale, PaymentMethod.CASH, 91m, "HUF", At));
        Assert.Throws<InvalidOperationException>(() => new Payment(sale, PaymentMethod.CASH, 92m, "EUR", At));
    }

    /// <summary>
    /// Only the payment method changes between rows. 92 HUF settles the Chained sale exactly, so
    /// any failure comes from the status.
    /// </summary>
    [Theory]
    [InlineData(PaymentMethod.CASH, PaymentStatus.COMPLETED)]
    [InlineData(PaymentMethod.CARD, PaymentStatus.COMPLETED)]
    [InlineData(PaymentMethod.TRANSFER, PaymentStatus.PENDING)]
    public void Transfers_start_pending_and_other_methods_completed(PaymentMethod method, PaymentStatus status) =>
        Assert.Equal(status, new Payment(Checkout(NewCart()), method, 92m, "HUF", At).Status);

    /// <summary>
    /// The defaults are 3 units at base 10, applied price 10 and no deposit configuration. A test
    /// changes only the named arguments it passes.
    /// </summary>
    static CartLine Line(Cart cart, decimal quantity = 3m, decimal basePrice = 10m, decimal applied = 10m, Guid? drsConfig = null, decimal fee = 0m, decimal perUnit = 0m) =>
        CartLine.RestoreOffline(Guid.NewGuid(), cart, Guid.NewGuid(), "Water 0.5 l", null, null, null, quantity, basePrice, applied, null, drsConfig, fee, perUnit, "HUF");

    [Fact]
    public void Sale_line_derives_its_deposit_from_the_cart_line()
    {
        var cart = NewCart();
        var sale = Checkout(cart);
        // Trace: 3 units × 2 deposit units each gives DrsQuantity 6, and 6 × 0.25 gives DrsTotal
        // 1.5. The payable 27 (base 30 less discount 3) plus 1.5 gives a FinalLineContribution of
        // 28.5.
        var line = Line(cart, drsConfig: Guid.NewGuid(), fee: 0.25m, perUnit: 2m);
        var saleLine = SaleLine.RestoreOffline(Guid.NewGuid(), sale, line, "Water", 0.5m, "l", 0.27m, 30m, 3m, 0m, 0m, 27m);
        Assert.Equal((6m, 1.5m, 28.5m), (saleLine.DrsQuantity, saleLine.DrsTotal, saleLine.FinalLineContribution));
    }

    [Fact]
    public void Sale_line_merchandise_must_reconcile()
    {
        var cart = NewCart();
        var sale = Checkout(cart);
        // Base 30 less discount 3 is 27, so a payable of 26 does not reconcile.
        Assert.Throws<InvalidOperationException>(() => SaleLine.RestoreOffline(Guid.NewGuid(), sale, Line(cart), "Water", null, null, null, 30m, 3m, 0m, 0m, 26m));
    }

    /// <summary>
    /// Each row breaks one snapshot rule, as its note says. The last row gives the quantity seven
    /// decimal places.
    /// </summary>
    [Theory]
    [InlineData(3, 10, 11, false, 0, 0)]       // applied above base
    [InlineData(3, -10, -9, false, 0, 0)]      // a signed line keeps its base price
    [InlineData(3, 10, 10, false, 0.25, 1)]    // deposit fee without a deposit configuration
    [InlineData(0, 10, 10, false, 0, 0)]       // no quantity
    [InlineData(1.0000001, 10, 10, false, 0, 0)]
    public void Offline_cart_line_snapshot_rules(double quantity, double basePrice, double applied, bool drsConfig, double fee, double perUnit) =>
        Assert.Throws<ArgumentException>(() => Line(NewCart(), (decimal)quantity, (decimal)basePrice, (decimal)applied, drsConfig ? Guid.NewGuid() : null, (decimal)fee, (decimal)perUnit));

    /// <summary>
    /// Trace: 2 units × (10 − 8) is a 4 discount. For LINE, PROMOTION and MANUAL_AKCIO it goes into
    /// that source's bucket, and 20 − 4 leaves 16. With NONE the 10 percent cart discount applies
    /// to 16, giving 1.6 off and 14.4 payable.
    /// </summary>
    [Theory]
    [InlineData(CartDiscountSource.LINE, 4, 0, 0, 16)]
    [InlineData(CartDiscountSource.PROMOTION, 0, 4, 0, 16)]
    [InlineData(CartDiscountSource.MANUAL_AKCIO, 0, 4, 0, 16)]
    [InlineData(CartDiscountSource.NONE, 0, 0, 1.6, 14.4)]
    public void Sale_pricing_portion_fills_only_its_own_discount_bucket(CartDiscountSource source, double line, double promotion, double cart, double payable)
    {
        var shopCart = NewCart();
        var sale = Checkout(shopCart);
        var cartLine = Line(shopCart, quantity: 2m);
        // Quantity 2 at base 10, applied 8; the cart percent (10) reaches only a portion with no discount of its own.
        var portion = CartPricingPortion.RestoreOffline(Guid.NewGuid(), cartLine, 2m, 8m, source, null, null, Guid.NewGuid(), null);
        var saleLine = SaleLine.RestoreOffline(Guid.NewGuid(), sale, cartLine, "Water", null, null, null, 20m, 0m, 0m, 0m, 20m);
        var salePortion = new SalePricingPortion(saleLine, portion, 10m);
        Assert.Equal(((decimal)line, (decimal)promotion, (decimal)cart, (decimal)payable),
            (salePortion.LineDiscountTotal, salePortion.PromotionDiscountTotal, salePortion.CartDiscountTotal, salePortion.MerchandisePayableTotal));
    }

    [Fact]
    public void A_line_discount_never_stacks_on_a_promotion_or_a_signed_price()
    {
        var cart = NewCart();
        // A portion whose source is PROMOTION is promoted, so a line discount on top of it is
        // refused.
        var promoted = CartPricingPortion.RestoreOffline(Guid.NewGuid(), Line(cart), 1m, 8m, CartDiscountSource.PROMOTION, null, Guid.NewGuid(), Guid.NewGuid(), 1);
        Assert.Throws<InvalidOperationException>(() => promoted.ApplyLineDiscount(10m));
        // Negative base and applied prices make a signed line, which also refuses a line discount.
        var signed = new CartPricingPortion(Line(cart, basePrice: -10m, applied: -10m), 1m);
        Assert.Throws<InvalidOperationException>(() => signed.ApplyLineDiscount(10m));
        var plain = new CartPricingPortion(Line(cart, basePrice: 1000m, applied: 1000m), 1m);
        plain.ApplyLineDiscount(15m);
        // 15 percent off 1000 leaves 850, so the argument of ApplyLineDiscount is a percent
        // applied to the unit price.
        Assert.Equal(850m, plain.AppliedUnitPriceBrutto);
    }
}
