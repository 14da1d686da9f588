/*
 * Names seven inventory correction points, AFTER_COUNT_ATTEMPT (0) through
 * AFTER_SHORTAGE_RESOLUTION (6). It also declares HitAsync, an awaitable hook that callers invoke
 * with one point and a cancellation token.
 */
namespace Jallavan.Infrastructure;

public enum InventoryCorrectionFailurePoint
{
    AFTER_COUNT_ATTEMPT,
    AFTER_FIRST_STOCKTAKE_ADJUSTMENT,
    AFTER_LOT_STOCKTAKE_EFFECT,
    BEFORE_SESSION_COMMIT,
    AFTER_MANUAL_MOVEMENT,
    AFTER_REBASELINE_BASELINE,
    AFTER_SHORTAGE_RESOLUTION
}

public interface IInventoryCorrectionFailureInjector
{
    Task HitAsync(InventoryCorrectionFailurePoint point, CancellationToken cancellationToken);
}
