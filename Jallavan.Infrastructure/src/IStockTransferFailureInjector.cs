/*
 * Names two stock transfer points, AFTER_FIRST_MOVEMENT (0) and BEFORE_COMMIT (1), which callers
 * pass to an awaitable HitAsync.
 */
namespace Jallavan.Infrastructure;

public enum StockTransferFailurePoint
{
    AFTER_FIRST_MOVEMENT,
    BEFORE_COMMIT
}

public interface IStockTransferFailureInjector
{
    Task HitAsync(StockTransferFailurePoint point, CancellationToken ct);
}
