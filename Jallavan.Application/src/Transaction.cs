/*
 * Independent, stateless pricing and catalogue helpers that share no state and need no call order:
 * a brutto margin check with a suggested minimum price, rounding of a finished total to a payment
 * increment, a percentage discount rounded to whole units, and validation that a category set
 * stays within one tenant and forms parent chains without gaps or cycles.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record ProductEditorSnapshot(Guid ProductId, string Name, decimal Amount, string Unit, decimal SellingPriceBrutto, bool AgeRestricted, bool DrsApplicable, Guid? DrsConfigurationId, Guid? PrimaryCategoryId, long Version, string? Ean = null, string? PackageEan = null, decimal? PackageQuantity = null, Guid? TaxClassId = null, decimal? VatRate = null, decimal PurchaseCostBrutto = 0m, decimal TargetGrossMargin = 0m, string? ImageReference = null, decimal DrsQuantityPerMerchandiseUnit = 0m, IReadOnlyList<ProductBarcodeBinding>? Barcodes = null);

public readonly record struct MarginAssessment(bool Warning, decimal CurrentMargin, decimal TargetMargin, decimal SuggestedMinimumSellingPriceBrutto);
public static class MarginCalculator
{
    // Calculates brutto gross margin: (sale - purchase cost) / sale.
    public static MarginAssessment AssessBrutto(decimal sellingPriceBrutto, decimal purchaseCostBrutto, decimal targetMargin)
    {
        if (sellingPriceBrutto <= 0m || purchaseCostBrutto < 0m || targetMargin < 0m || targetMargin >= 1m) throw new ArgumentOutOfRangeException();
        // With sale 1000 and cost 700, current is 0.3; with target 0.4, suggested is 700 / 0.6 =
        // 1166.66…, left unrounded.
        var current = (sellingPriceBrutto - purchaseCostBrutto) / sellingPriceBrutto; var suggested = purchaseCostBrutto / (1m - targetMargin);
        return new(current < targetMargin, current, targetMargin, suggested);
    }
}
public readonly record struct RoundingResult(decimal CalculatedTotal, decimal RoundingAdjustment, decimal PayableTotal);
public static class PaymentRoundingCalculator
{
    // Rounding is applied only after the already-calculated receipt total is known.
    public static RoundingResult Apply(decimal calculatedTotal, decimal increment, int decimalPlaces)
    {
        if (calculatedTotal < 0m || increment <= 0m || decimalPlaces is < 0 or > 4) throw new ArgumentOutOfRangeException();
        // Snap to the nearest increment, with halves going up: 1232.5 / 5 = 246.5, which rounds to
        // 247, giving 1235 and an adjustment of +2.5.
        var rounded = decimal.Round(calculatedTotal / increment, 0, MidpointRounding.AwayFromZero) * increment;
        // Trims the snapped value to the requested decimal places.
        rounded = decimal.Round(rounded, decimalPlaces, MidpointRounding.AwayFromZero);
        return new(calculatedTotal, rounded - calculatedTotal, rounded);
    }
}
public static class HufPromotionPriceCalculator
{
    // Adjust the operational base unit price; never adjust VAT or PDV breakdowns.
    public static decimal Apply(decimal baseUnitPrice, decimal discountPercent)
    {
        // The && binds tighter than ||, so a negative base price is accepted only when the
        // discount is zero.
        if (discountPercent < 0m || discountPercent > 100m || baseUnitPrice < 0m && discountPercent != 0m) throw new ArgumentOutOfRangeException();
        // A 15% discount on 999 gives 849.15, which rounds to 849; negative prices pass through
        // unchanged.
        return baseUnitPrice < 0m ? baseUnitPrice : decimal.Round(baseUnitPrice * (1m - discountPercent / 100m), 0, MidpointRounding.AwayFromZero);
    }
}
public static class CategoryTreeValidator
{
    public static void Validate(Guid tenantId, IEnumerable<TenantCategory> categories)
    {
        // ToDictionary throws on duplicate category Ids before the tenant check runs.
        var set = categories.ToDictionary(x => x.Id); if (set.Values.Any(x => x.TenantId != tenantId)) throw new ArgumentException("Category tree crosses tenants.");
        foreach (var node in set.Values)
        {
            // Seeding the set with the starting node catches a chain that loops back to it.
            var seen = new HashSet<Guid> { node.Id }; var parent = node.ParentId;
            while (parent is not null)
            {
                // A parent Id missing from the supplied set fails, even if that category exists
                // elsewhere.
                if (!set.TryGetValue(parent.Value, out var next)) throw new ArgumentException("Missing category parent."); if (!seen.Add(next.Id)) throw new InvalidOperationException("Category hierarchy cycle detected."); parent = next.ParentId;
            }
        }
    }
}
