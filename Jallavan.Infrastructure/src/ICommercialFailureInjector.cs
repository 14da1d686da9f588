/*
 * Names three commercial points, numbered 0 to 2 in declaration order, and declares an awaitable
 * HitAsync that receives one of them.
 */
namespace Jallavan.Infrastructure;

public enum CommercialFailurePoint
{
    AFTER_POLICY_WRITE,
    AFTER_ADVISORY_WRITE,
    AFTER_ADVISORY_STATUS
}

public interface ICommercialFailureInjector
{
    Task HitAsync(CommercialFailurePoint point, CancellationToken cancellationToken);
}
