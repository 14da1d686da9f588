/*
 * Declares records for a cart line's current pricing state. Each line holds a list of portions,
 * and each portion carries its own quantity, normal and charged unit price, discount source,
 * optional manual percent, promotion and reservation flag.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record CartPricingPortionState(
    Guid Id,
    decimal Quantity,
    decimal NormalUnitPrice,
    decimal ChargedUnitPrice,
    CartDiscountSource Source,
    decimal? ManualPercent,
    Guid? PromotionId,
    bool HasReservation);

public sealed record CartLinePricingState(
    Guid CartLineId,
    Guid ProductId,
    string Display,
    decimal Quantity,
    IReadOnlyList<CartPricingPortionState> Portions,
    decimal? ConfiguredAkcioPrice,
    bool CanUseManualPercent,
    bool CanUseManualAkcio);
