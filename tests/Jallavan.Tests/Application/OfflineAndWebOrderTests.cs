/*
 * Tests OfflineSalePreconditions on an offline cash sale package. ValidatePackage is exercised
 * with header totals, payment method and transfer metadata, Validate with per-line discount and
 * deposit rules, and ProductReadinessError with a product's deposit setup. Every broken case
 * starts from one consistent sale and changes it with a record with-expression, so the changed
 * field is the cause of the refusal. WebOrderLifecycle is then tested for its forward-move rule,
 * its allowed transitions, and how it classifies web payments.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Tests.Application;

public class OfflineSalePreconditionsTests
{
    /// <summary>
    /// A fixed instant keeps the sale time and the product projection independent of the clock.
    /// </summary>
    static readonly DateTimeOffset At = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);

    // 3 x 400 with a 100 line discount gives 1100, plus 2 deposits of 50 gives 1200.
    static OfflineSaleLineContract Line(decimal quantity = 3m, decimal basePrice = 400m, decimal lineDiscount = 100m, string source = "LINE",
        decimal merchandise = 1100m, decimal drsQuantity = 2m) =>
        new(Guid.NewGuid(), Guid.NewGuid(), "Kóla 0,5 l", "5990001", quantity, basePrice, basePrice - lineDiscount / quantity, merchandise, null, 0.27m,
            50m, drsQuantity, 1, DrsConfigurationId: Guid.NewGuid(), LineDiscountTotal: lineDiscount, DiscountSource: source,
            CartLineId: Guid.NewGuid(), CartPricingPortionId: Guid.NewGuid(), SalePricingPortionId: Guid.NewGuid());

    /// <summary>
    /// The six header amounts 1200, 100, 1100, 100, 0 and 1200 reconcile with the default line:
    /// 1200 base less 100 discount is 1100, and adding the 100 deposit gives 1200. If no lines are
    /// passed, that default line is used.
    /// </summary>
    static OfflineCashSaleContract Sale(params OfflineSaleLineContract[] lines) => new(1, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
        Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), "", "", "HUF", "Pénztáros", At, 1200m, 100m, 1100m, 100m, 0m, 1200m,
        lines.Length == 0 ? [Line()] : lines, Guid.NewGuid(),
        new OfflineReceiptSnapshot("ST01", "Jallavan Kft", "Jallavan", "Budapest", "12345678-2-42", "hu-HU", "Europe/Budapest", new DateTime(2026, 3, 1, 10, 0, 0), "T1", "Till 1"),
        "CASH");

    [Fact]
    public void A_consistent_package_passes_both_checks()
    {
        OfflineSalePreconditions.ValidatePackage(Sale());
        OfflineSalePreconditions.Validate(Sale());
    }

    /// <summary>
    /// Each entry breaks one part of the valid sale. Some set two fields so that only the named sum
    /// fails. A merchandise total of 1000 comes with a final of 1100, so the final still equals
    /// merchandise plus deposit. A deposit total of 50 comes with a final of 1150. The return case
    /// negates every amount consistently, so only a negative quantity outside an exchange is wrong.
    /// </summary>
    public static TheoryData<string, Func<OfflineCashSaleContract, OfflineCashSaleContract>> BrokenPackages => new()
    {
        { "contract version", s => s with { ContractVersion = 2 } },
        { "operation id", s => s with { OperationId = Guid.Empty } },
        { "receipt snapshot", s => s with { ReceiptSnapshot = null } },
        { "payment method", s => s with { PaymentMethod = "VOUCHER" } },
        { "no lines", s => s with { Lines = [] } },
        { "base total", s => s with { BaseMerchandiseTotal = 1199m } },
        { "discount total", s => s with { DiscountTotal = 90m } },
        { "merchandise total", s => s with { MerchandisePayableTotal = 1000m, FinalPayableTotal = 1100m } },
        { "final total", s => s with { FinalPayableTotal = 1205m } },
        { "deposit total", s => s with { DrsTotal = 50m, FinalPayableTotal = 1150m } },
        { "line does not reconcile", s => s with { Lines = [Line(merchandise: 1000m)] } },
        { "return line outside an exchange", s => s with { Lines = [Line(quantity: -3m, lineDiscount: -100m, merchandise: -1100m, drsQuantity: -2m)], BaseMerchandiseTotal = -1200m, DiscountTotal = -100m, MerchandisePayableTotal = -1100m, DrsTotal = -100m, FinalPayableTotal = -1200m } },
        { "exchange without a returned line", s => s with { IsExchange = true } },
    };

    [Theory]
    [MemberData(nameof(BrokenPackages))]
    public void An_inconsistent_package_is_refused(string why, Func<OfflineCashSaleContract, OfflineCashSaleContract> breakIt)
    {
        var ex = Assert.Throws<InvalidOperationException>(() => OfflineSalePreconditions.ValidatePackage(breakIt(Sale())));
        // Every package fault shares this one message, so the label only names the case when an
        // assertion fails.
        Assert.True(ex.Message == "OFFLINE_SALE_PACKAGE_INVALID", why);
    }

    [Fact]
    public void A_transfer_needs_invoice_metadata_and_a_due_date_not_before_the_budapest_sale_day()
    {
        // 23:30 UTC on 1 March is already 2 March in Budapest.
        var late = Sale() with { PaymentMethod = "TRANSFER", OccurredAtUtc = new DateTimeOffset(2026, 3, 1, 23, 30, 0, TimeSpan.Zero), InvoiceOperationId = Guid.NewGuid() };
        // At 23:30 UTC the Budapest sale day is already the next date. A due date on that local
        // day passes, so the check compares against the local day, not the UTC one.
        OfflineSalePreconditions.ValidatePackage(late with { TransferDueOn = new DateOnly(2026, 3, 2) });
        // These are refused: a due date on the UTC date, one day before the Budapest day; a later
        // due date without an invoice operation id; and no due date at all.
        foreach (var bad in new[] { late with { TransferDueOn = new DateOnly(2026, 3, 1) }, late with { TransferDueOn = new DateOnly(2026, 3, 9), InvoiceOperationId = null }, late })
            Assert.Equal("TRANSFER_INVOICE_METADATA_REQUIRED", Assert.Throws<InvalidOperationException>(() => OfflineSalePreconditions.ValidatePackage(bad)).Message);
        // A due date on a cash sale is refused with the same transfer code.
        Assert.Equal("TRANSFER_INVOICE_METADATA_REQUIRED", Assert.Throws<InvalidOperationException>(() => OfflineSalePreconditions.ValidatePackage(Sale() with { TransferDueOn = new DateOnly(2026, 3, 9) })).Message);
    }

    /// <summary>
    /// Each line still reconciles on its own amounts (the zero-discount line sets merchandise to
    /// 1200), so only the discount source or deposit rule can fail.
    /// </summary>
    public static TheoryData<string, OfflineSaleLineContract, string> BrokenLines => new()
    {
        { "promotion source", Line(source: "PROMOTION"), "OFFLINE_DISCOUNT_CONTRACT_INVALID" },
        { "line source without a discount", Line(lineDiscount: 0m, merchandise: 1200m), "OFFLINE_DISCOUNT_CONTRACT_INVALID" },
        { "discount without a source", Line(source: "NONE"), "OFFLINE_DISCOUNT_CONTRACT_INVALID" },
        { "promotion reference", Line() with { PromotionId = Guid.NewGuid() }, "OFFLINE_DISCOUNT_CONTRACT_INVALID" },
        { "shared promotion quota", Line() with { UsesSharedPromotionQuota = true }, "OFFLINE_DISCOUNT_CONTRACT_INVALID" },
        { "deposit without configuration", Line() with { DrsConfigurationId = null }, "OFFLINE_DRS_CONFIGURATION_REQUIRED" },
        { "deposit against the quantity sign", Line(drsQuantity: -2m), "OFFLINE_DRS_CONFIGURATION_REQUIRED" },
    };

    /// <summary>
    /// Validate reports line faults with their own codes, not the package-wide one.
    /// </summary>
    [Theory]
    [MemberData(nameof(BrokenLines))]
    public void Offline_lines_carry_only_plain_line_discounts_and_configured_deposits(string why, OfflineSaleLineContract line, string code) =>
        Assert.True(Assert.Throws<InvalidOperationException>(() => OfflineSalePreconditions.Validate(Sale(line))).Message == code, why);

    /// <summary>
    /// A per-unit deposit quantity needs a configuration even when the fee is zero. A product is
    /// ready (null) only when it is configured or has neither a fee nor a quantity.
    /// </summary>
    [Theory]
    [InlineData(50, 1, false, "OFFLINE_DRS_CONFIGURATION_REQUIRED")]
    [InlineData(0, 1, false, "OFFLINE_DRS_CONFIGURATION_REQUIRED")]
    [InlineData(50, 1, true, null)]
    [InlineData(0, 0, false, null)]
    public void A_deposit_product_needs_its_configuration_to_sell_offline(int fee, int perUnit, bool configured, string? error) =>
        Assert.Equal(error, OfflineSalePreconditions.ProductReadinessError(new OfflineProductProjection(Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), 1, "Kóla", null,
            400m, null, 0.27m, fee, perUnit, 10m, 1, true, At, configured ? Guid.NewGuid() : null)));
}

public class WebOrderLifecycleTests
{
    /// <summary>
    /// IsForward is wider than the allowed transitions: RECEIVED to COMPLETED counts as forward. No
    /// state is forward of itself, nothing moves on from CANCELLED, and COMPLETED reaches neither
    /// CANCELLED nor REFUNDED.
    /// </summary>
    [Theory]
    [InlineData(WebOrderState.RECEIVED, WebOrderState.ACCEPTED, true)]
    [InlineData(WebOrderState.RECEIVED, WebOrderState.COMPLETED, true)]
    [InlineData(WebOrderState.PICKING, WebOrderState.ACCEPTED, false)]
    [InlineData(WebOrderState.PICKING, WebOrderState.PICKING, false)]
    [InlineData(WebOrderState.READY, WebOrderState.CANCELLED, true)]
    [InlineData(WebOrderState.COMPLETED, WebOrderState.CANCELLED, false)]
    [InlineData(WebOrderState.CANCELLED, WebOrderState.CANCELLED, false)]
    [InlineData(WebOrderState.CANCELLED, WebOrderState.CONFLICT, false)]
    [InlineData(WebOrderState.ACCEPTED, WebOrderState.REFUNDED, true)]
    [InlineData(WebOrderState.COMPLETED, WebOrderState.REFUNDED, false)]
    [InlineData(WebOrderState.REFUNDED, WebOrderState.REFUNDED, false)]
    public void Only_forward_moves_out_of_open_states_count(WebOrderState current, WebOrderState target, bool forward) =>
        Assert.Equal(forward, WebOrderLifecycle.IsForward(current, target));

    [Fact]
    public void Every_allowed_transition_is_forward_and_terminal_states_allow_none()
    {
        // Iterates every enum value, so each state's allowed transitions must all pass IsForward.
        foreach (var state in Enum.GetValues<WebOrderState>())
            Assert.All(WebOrderLifecycle.AllowedTransitions(state), next => Assert.True(WebOrderLifecycle.IsForward(state, next), $"{state} -> {next}"));
        // Comparing the sequence also fixes the order, ACCEPTED then CANCELLED.
        Assert.Equal([WebOrderState.ACCEPTED, WebOrderState.CANCELLED], WebOrderLifecycle.AllowedTransitions(WebOrderState.RECEIVED));
        Assert.Empty(WebOrderLifecycle.AllowedTransitions(WebOrderState.COMPLETED));
        Assert.Empty(WebOrderLifecycle.AllowedTransitions(WebOrderState.CANCELLED));
    }

    /// <summary>
    /// COD is recognised in either case and wins whatever the trust flag says. For card, the flag
    /// decides between verified prepaid and payment review.
    /// </summary>
    [Theory]
    [InlineData("COD", true, WebPaymentState.COD_COLLECTION_REQUIRED)]
    [InlineData("cod", false, WebPaymentState.COD_COLLECTION_REQUIRED)]
    [InlineData("card", true, WebPaymentState.PREPAID_VERIFIED)]
    [InlineData("card", false, WebPaymentState.PAYMENT_REVIEW_REQUIRED)]
    public void Cash_on_delivery_wins_over_trust_when_classifying_payment(string method, bool trusted, WebPaymentState state) =>
        Assert.Equal(state, WebOrderLifecycle.ClassifyPayment(method, trusted));
}
