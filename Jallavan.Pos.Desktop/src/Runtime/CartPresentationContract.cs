/*
 * Turns cart lines into the totals a cart screen displays. Project copies the lines once and sends
 * them to CartPricingCalculator in HUF with the chosen settlement. It then fills a snapshot that
 * mixes the calculator's amounts with unit and container counts summed directly from the lines.
 */
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Pos.Desktop.Runtime;

public sealed record CartPresentationSnapshot(
    decimal MerchandiseUnitCount,
    decimal DrsContainerCount,
    decimal BaseSubtotal,
    decimal DiscountTotal,
    decimal MerchandisePayable,
    decimal RoundingAdjustment,
    decimal RoundedMerchandisePayable,
    decimal DrsTotal,
    decimal PreRoundingPayable,
    decimal FinalPayable);

public static class CartPresentationProjector
{
    public static CartPresentationSnapshot Project(IEnumerable<CartLineModel> lines, SettlementKind settlement = SettlementKind.CASH)
    {
        // The lines are read three times below (pricing input and two sums), so they are
        // materialised once instead of re-running a lazy sequence each time.
        var local = lines.ToArray();
        // Each line's discounted unit price is passed as UnitPrice minus Discount. Cash
        // settlement passes 5 as the rounding argument; every other settlement passes null.
        var pricing = CartPricingCalculator.Calculate(new CartPricingInput("HUF", null,
            local.Select(x => new CartPricingLineInput(x.Quantity, x.UnitPrice, x.UnitPrice - x.Discount, x.DiscountSource, x.DrsFee, x.DrsQuantityPerMerchandiseUnit)).ToArray(),
            settlement, settlement == SettlementKind.CASH ? 5m : null, 0));
        // DiscountTotal adds line, promotion and cart discounts; the container count multiplies
        // per-unit containers by quantity, e.g. 6 units at 1 container each gives 6.
        return new(
            local.Sum(x => x.Quantity),
            local.Sum(x => x.DrsQuantityPerMerchandiseUnit * x.Quantity),
            pricing.BaseMerchandise,
            pricing.LineDiscount + pricing.PromotionDiscount + pricing.CartDiscount,
            pricing.MerchandisePayable,
            pricing.RoundingAdjustment,
            pricing.RoundedMerchandisePayable,
            pricing.Drs,
            pricing.Calculated,
            pricing.FinalPayable);
    }
}
