/*
 * Names three inventory points, numbered 0 to 2, and declares HitAsync, which receives one of them
 * with a cancellation token.
 */
namespace Jallavan.Infrastructure;

public enum InventoryFailurePoint
{
    AFTER_OPENING_EVIDENCE,
    AFTER_MOVEMENT,
    AFTER_BALANCE
}

public interface IInventoryFailureInjector
{
    Task HitAsync(InventoryFailurePoint point, CancellationToken cancellationToken);
}
