/*
 * Names seven return points, AFTER_HEADER (0) through AFTER_DOCUMENT (6), and declares an
 * awaitable HitAsync that receives one of them.
 */
namespace Jallavan.Infrastructure;

public enum ReturnFailurePoint
{
    AFTER_HEADER,
    AFTER_ENTITLEMENT,
    AFTER_INVENTORY,
    AFTER_LOT_EFFECT,
    AFTER_PAYMENT,
    AFTER_PROMOTION_CONSUME,
    AFTER_DOCUMENT
}

public interface IReturnFailureInjector
{
    Task HitAsync(ReturnFailurePoint point, CancellationToken cancellationToken);
}
