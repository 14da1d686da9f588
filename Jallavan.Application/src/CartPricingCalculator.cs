/*
 * Totals a cart by checking each line and then summing, per line, the undiscounted price, the
 * markdown (split by discount source), the cart-wide percent discount and the deposit fees. The
 * cart percent applies only to lines without their own discount source. Deposits are added after
 * all discounts. Payment rounding is worked out on merchandise alone, and its adjustment is then
 * added to the gross total.
 */
using System;
using Jallavan.Domain;

namespace Jallavan.Application;

public static class CartPricingCalculator
{
    public static CartTotals Calculate(CartPricingInput input)
    {
        // The constructed value is discarded; only constructing it from input.Currency matters
        // here.
        _ = new Money(0m, input.Currency);
        var manual = 0m;
        var automatic = 0m;
        var exclusive = 0m;
        var cartDiscount = 0m;
        var merchandise = 0m;
        var deposits = 0m;

        foreach (var line in input.Lines)
        {
            // A line with zero quantity, a negative amount, or an applied price above its base
            // price fails the whole calculation.
            if (line.Quantity <= 0 || line.BaseUnitPrice < 0 || line.AppliedUnitPrice < 0
                || line.AppliedUnitPrice > line.BaseUnitPrice || line.DrsFee < 0
                || line.DrsQuantityPerMerchandiseUnit < 0)
                throw new ArgumentOutOfRangeException();

            var gross = line.BaseUnitPrice * line.Quantity;
            var afterMarkdown = line.AppliedUnitPrice * line.Quantity;
            // This holds the sum of undiscounted prices over all lines, whatever their discount
            // source.
            manual += gross;
            if (line.ExclusiveDiscountSource == CartDiscountSource.LINE)
                automatic += gross - afterMarkdown;
            if (line.ExclusiveDiscountSource is CartDiscountSource.PROMOTION or CartDiscountSource.MANUAL_AKCIO)
                exclusive += gross - afterMarkdown;

            var lineAfterCartDiscount = afterMarkdown;
            // Example: afterMarkdown 20.00 with percent 10 gives a discount of 2.00, leaving
            // 18.00; no rounding is done at this step.
            if (line.ExclusiveDiscountSource == CartDiscountSource.NONE && input.CartDiscountPercent is { } percent)
            {
                Cart.Percent(percent);
                var discount = lineAfterCartDiscount * percent / 100m;
                cartDiscount += discount;
                lineAfterCartDiscount -= discount;
            }

            merchandise += lineAfterCartDiscount;
            // Example: a fee of 0.50, 2 per unit and quantity 3 add 3.00; deposits never receive
            // any discount.
            deposits += line.DrsFee * line.DrsQuantityPerMerchandiseUnit * line.Quantity;
        }

        var grossTotal = merchandise + deposits;
        var roundingAdjustment = 0m;
        // Without an increment, the adjustment stays 0 and the final amount equals the gross
        // total.
        var finalToMinor = grossTotal;
        if (input.RoundingIncrement is { } increment)
        {
            roundingAdjustment = PaymentRoundingCalculator.Apply(merchandise, increment, input.RoundingDecimalPlaces)
                .RoundingAdjustment;
            finalToMinor = grossTotal + roundingAdjustment;
        }
        return new CartTotals(input.Currency, manual, automatic, exclusive, cartDiscount, merchandise, deposits,
            grossTotal, roundingAdjustment, finalToMinor);
    }
}
