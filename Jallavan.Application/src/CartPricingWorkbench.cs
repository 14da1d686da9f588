/*
 * Declares the immutable inputs for pricing a cart: currency, an optional cart discount percent,
 * settlement kind and optional rounding at the cart level, plus the quantity, prices, discount
 * source and DRS fee data for each line.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public readonly record struct CartPricingInput(
    string Currency,
    decimal? CartDiscountPercent,
    IReadOnlyList<CartPricingLineInput> Lines,
    SettlementKind Settlement,
    decimal? RoundingIncrement = null,
    int RoundingDecimalPlaces = 0);

public readonly record struct CartPricingLineInput(
    decimal Quantity,
    decimal BaseUnitPrice,
    decimal AppliedUnitPrice,
    CartDiscountSource ExclusiveDiscountSource,
    decimal DrsFee,
    decimal DrsQuantityPerMerchandiseUnit);
