/*
 * Declares HitAsync for a single print point, AFTER_JOB_PERSISTENCE, along with a cancellation
 * token.
 */
namespace Jallavan.Infrastructure;

public enum PrintFailurePoint
{
    AFTER_JOB_PERSISTENCE
}

public interface IPrintFailureInjector
{
    Task HitAsync(PrintFailurePoint point, CancellationToken cancellationToken);
}
