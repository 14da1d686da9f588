/*
 * Exception with fixed message RESYNC_REQUIRED that also exposes the minimum available cursor
 * string.
 */
namespace Jallavan.Application;

public sealed class SyncResyncRequiredException(string minimumAvailableCursor) : InvalidOperationException("RESYNC_REQUIRED")
{
    public string MinimumAvailableCursor { get; } = minimumAvailableCursor;
}
