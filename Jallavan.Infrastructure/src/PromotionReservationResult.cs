/*
 * Immutable reservation result; its nullable ReservationId lets a result carry quantities without
 * any reservation.
 */
namespace Jallavan.Infrastructure;

public sealed record PromotionReservationResult(
    Guid? ReservationId,
    decimal GrantedQuantity,
    decimal NormalQuantity,
    bool Replayed);
