/*
 * Implements IClock by reading DateTimeOffset.UtcNow afresh on every access.
 */
namespace Jallavan.Application;

public sealed class SystemClock : IClock
{
    public DateTimeOffset UtcNow => DateTimeOffset.UtcNow;
}
