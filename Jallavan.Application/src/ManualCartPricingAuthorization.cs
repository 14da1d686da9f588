/*
 * Authorizes manually priced cart lines and computes their prices. RequirePercentage and
 * RequireManualAkcio throw UnauthorizedAccessException when the policy or the actor's role forbids
 * the request, and return nothing otherwise. CartLineManualPriceCalculator then derives a line
 * price from the normal gross price by percentage discount, configured promotion price, or
 * fallback after a manual price is removed.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
/// <summary>Manual Cart pricing actor. Staff cannot use the custom manager percentage.</summary>
public sealed record CartPricingActor(string Reference, PlatformRole Role);
/// <summary>Pilot policy: enabled, whole-number allowed presets up to 50%, manager custom percent.</summary>
public sealed record ManualCartPricingPolicy(
    bool Enabled,
    IReadOnlyList<decimal> Presets,
    decimal StaffMaximumPercent,
    decimal ManagerMaximumPercent,
    bool StaffMayUseManualAkcio,
    bool ManagerMayUseCustomPercent)
{
    /// <summary>
    /// Staff are capped at 20% and managers at 50%, so in this policy a staff member may pick only
    /// the 10 or 20 preset.
    /// </summary>
    public static ManualCartPricingPolicy Pilot { get; } = new(true, [10m, 20m, 30m, 40m, 50m], 20m, 50m,
        true, true);
}
public static class ManualCartPricingAuthorization
{
    public static void RequirePercentage(ManualCartPricingPolicy policy, CartPricingActor actor, decimal percent, bool custom)
    {
        if (!policy.Enabled) throw new UnauthorizedAccessException("Manual Cart pricing is disabled.");
        Guard.Text(actor.Reference, 256); Cart.Percent(percent);
        // A value like 12.5 truncates to 12 and fails, while 20.00 equals 20 and passes.
        if (decimal.Truncate(percent) != percent) throw new UnauthorizedAccessException("Whole percentages are required by the pilot policy.");
        // A custom percentage needs both the policy flag and a role at or above MANAGER, compared
        // by enum number.
        if (custom && (!policy.ManagerMayUseCustomPercent || actor.Role < PlatformRole.MANAGER)) throw new UnauthorizedAccessException("Manager role or above is required for a custom percentage.");
        // Decimal equality ignores scale, so 20.0 matches the 20 preset.
        if (!custom && !policy.Presets.Contains(percent)) throw new UnauthorizedAccessException("Percentage is not an allowed preset.");
        // Presets and custom values both remain subject to this role cap.
        var maximum = actor.Role >= PlatformRole.MANAGER ? policy.ManagerMaximumPercent : policy.StaffMaximumPercent;
        if (percent > maximum) throw new UnauthorizedAccessException($"Maximum permitted percentage is {maximum:0.####}%.");
    }
    public static void RequireManualAkcio(ManualCartPricingPolicy policy, CartPricingActor actor)
    {
        // Because && binds tighter than ||, this rejects when pricing is disabled, or when the
        // actor is STAFF and the staff flag is off.
        if (!policy.Enabled || actor.Role == PlatformRole.STAFF && !policy.StaffMayUseManualAkcio)
            throw new UnauthorizedAccessException("Manual AKCIÓ is not permitted.");
        Guard.Text(actor.Reference, 256);
    }
}
public static class CartLineManualPriceCalculator
{
    public static decimal Percentage(decimal normalPriceBrutto, decimal percent)
    {
        if (normalPriceBrutto < 0) throw new ArgumentOutOfRangeException(nameof(normalPriceBrutto));
        // No rounding is applied: a price of 999 at 15% gives 849.15.
        return normalPriceBrutto * (1 - Cart.Percent(percent) / 100m);
    }
    /// <summary>
    /// A configured price equal to the normal price is accepted, while null, negative or higher
    /// values throw.
    /// </summary>
    public static decimal ConfiguredAkcio(decimal normalPriceBrutto, decimal? configuredAkcioPriceBrutto) => configuredAkcioPriceBrutto is < 0 or null || normalPriceBrutto < 0 || configuredAkcioPriceBrutto.Value > normalPriceBrutto
        ? throw new InvalidOperationException("NINCS_BEÁLLÍTOTT_AKCIÓS_ÁR")
        : configuredAkcioPriceBrutto.Value;
    /// <summary>
    /// With remaining 0 or no configured price, the normal price is returned, and otherwise the
    /// configured price is validated against it.
    /// </summary>
    public static decimal AfterManualRemoval(decimal normalPriceBrutto, decimal? automaticPromotionPriceBrutto,
        decimal automaticPromotionRemaining) => automaticPromotionRemaining > 0 && automaticPromotionPriceBrutto is { } configured
        ? ConfiguredAkcio(normalPriceBrutto, configured)
        : normalPriceBrutto;
}
