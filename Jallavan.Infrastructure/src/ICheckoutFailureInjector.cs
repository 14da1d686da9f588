/*
 * Names six checkout points, AFTER_SALE_PERSISTENCE (0) through AFTER_CART_CONVERSION (5), and
 * declares HitAsync, an awaitable hook that receives one point and a cancellation token.
 */
namespace Jallavan.Infrastructure;

public enum CheckoutFailurePoint
{
    AFTER_SALE_PERSISTENCE,
    AFTER_PAYMENT_PERSISTENCE,
    AFTER_PROMOTION_CONSUME,
    AFTER_INVENTORY_MOVEMENT,
    AFTER_LOT_EFFECT,
    AFTER_CART_CONVERSION
}

public interface ICheckoutFailureInjector
{
    Task HitAsync(CheckoutFailurePoint point, CancellationToken cancellationToken);
}
