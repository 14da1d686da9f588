/*
 * Pins the arithmetic of PaymentRoundingCalculator, which snaps a total to a cash increment, and
 * of HufPromotionPriceCalculator, which gives whole-forint promotion prices. It also pins which
 * manual cart percentages and RequireManualAkcio calls ManualCartPricingAuthorization lets each
 * role make under the Pilot policy. Refusals are checked by exception type alone:
 * ArgumentOutOfRangeException for bad numbers and UnauthorizedAccessException for permissions.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Tests.Application;

public class PaymentRoundingCalculatorTests
{
    /// <summary>
    /// The adjustment is payable minus total, kept at the input's precision. For example, 10.024
    /// over 0.05 is 200.48 steps, which rounds to 200, giving 10.00 and -0.024.
    /// </summary>
    [Theory]
    [InlineData(1232.5, 5, 0, 1235, 2.5)]
    [InlineData(1232.4, 5, 0, 1230, -2.4)]
    [InlineData(1230, 5, 0, 1230, 0)]
    [InlineData(10.024, 0.05, 2, 10.00, -0.024)]
    public void The_total_snaps_to_the_increment_with_halves_up(double total, double increment, int places, double payable, double adjustment)
    {
        // InlineData holds doubles, and the cast to decimal keeps at most 15 significant digits,
        // so 10.024 arrives exactly.
        var result = PaymentRoundingCalculator.Apply((decimal)total, (decimal)increment, places);
        Assert.Equal(((decimal)payable, (decimal)adjustment), (result.PayableTotal, result.RoundingAdjustment));
    }

    /// <summary>
    /// These are refused: a negative total, a zero increment, and five decimal places.
    /// </summary>
    [Theory]
    [InlineData(-1, 5, 0)]
    [InlineData(100, 0, 0)]
    [InlineData(100, 5, 5)]
    public void Negative_totals_and_bad_increments_are_refused(double total, double increment, int places) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => PaymentRoundingCalculator.Apply((decimal)total, (decimal)increment, places));
}

public class HufPromotionPriceCalculatorTests
{
    /// <summary>
    /// 1999 less 15 percent is 1699.15, which becomes 1699. 995 at half price is 497.5, which
    /// rounds up to 498. A negative base price passes only with no discount.
    /// </summary>
    [Theory]
    [InlineData(1999, 15, 1699)]
    [InlineData(1000, 0, 1000)]
    [InlineData(1000, 100, 0)]
    [InlineData(995, 50, 498)]
    [InlineData(-200, 0, -200)]
    public void The_promotion_price_is_whole_forints(double basePrice, double percent, double expected) =>
        Assert.Equal((decimal)expected, HufPromotionPriceCalculator.Apply((decimal)basePrice, (decimal)percent));

    /// <summary>
    /// Percentages below 0 or above 100 are refused, and so is any discount on a negative price.
    /// </summary>
    [Theory]
    [InlineData(1000, -1)]
    [InlineData(1000, 101)]
    [InlineData(-200, 10)]
    public void Out_of_range_discounts_and_discounted_signed_prices_are_refused(double basePrice, double percent) =>
        Assert.Throws<ArgumentOutOfRangeException>(() => HufPromotionPriceCalculator.Apply((decimal)basePrice, (decimal)percent));
}

public class ManualCartPricingAuthorizationTests
{
    static readonly ManualCartPricingPolicy Pilot = ManualCartPricingPolicy.Pilot;
    static CartPricingActor Actor(PlatformRole role) => new("till-user", role);

    /// <summary>
    /// These pass by not throwing. Staff may use 10 and 20 but no custom value, a manager may use
    /// 50 or a custom 25, and an owner may use a custom 35.
    /// </summary>
    [Theory]
    [InlineData(PlatformRole.STAFF, 10, false)]
    [InlineData(PlatformRole.STAFF, 20, false)]
    [InlineData(PlatformRole.MANAGER, 50, false)]
    [InlineData(PlatformRole.MANAGER, 25, true)]
    [InlineData(PlatformRole.OWNER, 35, true)]
    public void Permitted_percentages_pass(PlatformRole role, int percent, bool custom) =>
        ManualCartPricingAuthorization.RequirePercentage(Pilot, Actor(role), percent, custom);

    [Theory]
    [InlineData(PlatformRole.STAFF, 30, false)]    // preset above the staff maximum
    [InlineData(PlatformRole.STAFF, 15, true)]     // custom percent needs a manager
    [InlineData(PlatformRole.MANAGER, 15, false)]  // not a preset
    [InlineData(PlatformRole.MANAGER, 60, true)]   // above the manager maximum
    [InlineData(PlatformRole.MANAGER, 12.5, true)] // whole percentages only
    public void Refused_percentages_throw(PlatformRole role, double percent, bool custom) =>
        Assert.Throws<UnauthorizedAccessException>(() => ManualCartPricingAuthorization.RequirePercentage(Pilot, Actor(role), (decimal)percent, custom));

    [Fact]
    public void A_disabled_policy_refuses_everything()
    {
        // With Enabled false, even OWNER is refused by both checks.
        var off = Pilot with { Enabled = false };
        Assert.Throws<UnauthorizedAccessException>(() => ManualCartPricingAuthorization.RequirePercentage(off, Actor(PlatformRole.OWNER), 10m, false));
        Assert.Throws<UnauthorizedAccessException>(() => ManualCartPricingAuthorization.RequireManualAkcio(off, Actor(PlatformRole.OWNER)));
    }

    [Fact]
    public void The_staff_akcio_flag_binds_staff_only()
    {
        // Clearing the staff flag refuses STAFF but still lets MANAGER through, so the flag does
        // not restrict higher roles.
        var noStaffAkcio = Pilot with { StaffMayUseManualAkcio = false };
        Assert.Throws<UnauthorizedAccessException>(() => ManualCartPricingAuthorization.RequireManualAkcio(noStaffAkcio, Actor(PlatformRole.STAFF)));
        ManualCartPricingAuthorization.RequireManualAkcio(noStaffAkcio, Actor(PlatformRole.MANAGER));
    }
}
