/*
 * Supplies three fixed label documents (plain, deposit-return and deposit-return with promotion)
 * for visual checks of the label renderer, all sharing one timestamp and the same store and
 * profile; For maps a state key to one of them.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop;

public static class PriceLabelVisualFixtures
{
    static readonly DateTimeOffset At = new(2026, 9, 10, 14, 0, 0, TimeSpan.Zero);
    /// <summary>
    /// A label without the deposit-return flag, so its fee must be 0 to pass the renderer's
    /// validation.
    /// </summary>
    public static ProductLabelDocument Normal => new(Guid.Parse("10000000-0000-0000-0000-000000000001"), "Milka Oreo", 100, "g", "7622210418739", 1187, "HUF", false, 0, null, "DEMO STORE", "80×40 mm", At);
    /// <summary>
    /// A deposit-return label; the fee of 50 is the only value the renderer accepts when the flag
    /// is set.
    /// </summary>
    public static ProductLabelDocument Drs => new(Guid.Parse("10000000-0000-0000-0000-000000000002"), "Coca-Cola Zero", 1.5m, "L", "5449000000996", 1099, "HUF", true, 50, null, "DEMO STORE", "80×40 mm", At);
    /// <summary>
    /// Adds a promotion price of 999, which must stay below the 1099 selling price or validation
    /// rejects it.
    /// </summary>
    public static ProductLabelDocument DrsPromotion => Drs with { PromotionPriceBrutto = 999 };
    /// <summary>
    /// Any key other than the three listed throws, so a mistyped state fails instead of silently
    /// rendering a default.
    /// </summary>
    public static ProductLabelDocument For(string state) => state switch { "normal" => Normal, "drs" => Drs, "drs-promotion" => DrsPromotion, _ => throw new ArgumentOutOfRangeException(nameof(state)) };
}
