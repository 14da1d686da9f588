/*
 * Declares an async source of a checkpoint version as a 64-bit long; the cancellation token is
 * optional.
 */
namespace Jallavan.Infrastructure;

public interface ICentralCheckpointSource
{
    Task<long> GetCheckpointVersionAsync(CancellationToken cancellationToken = default);
}
