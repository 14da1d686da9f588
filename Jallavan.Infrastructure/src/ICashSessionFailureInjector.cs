/*
 * Names four cash session points, numbered 0 to 3 in declaration order, and declares HitAsync,
 * which receives one of them.
 */
namespace Jallavan.Infrastructure;

public enum CashSessionFailurePoint
{
    AFTER_OPEN,
    AFTER_MOVEMENT,
    AFTER_COUNT,
    AFTER_APPROVAL
}

public interface ICashSessionFailureInjector
{
    Task HitAsync(CashSessionFailurePoint point, CancellationToken ct);
}
