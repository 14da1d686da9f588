/*
 * Declares HitAsync for a single point, BEFORE_ATOMIC_COMMIT, which is 0 and so also the enum's
 * default value.
 */
namespace Jallavan.Infrastructure;

public enum OfflineCentralIngestionFailurePoint
{
    BEFORE_ATOMIC_COMMIT
}

public interface IOfflineCentralIngestionFailureInjector
{
    Task HitAsync(OfflineCentralIngestionFailurePoint point, CancellationToken cancellationToken);
}
