/*
 * Two asynchronous, cancellable contracts: one yields an access token string, the other a
 * checkpoint version as a long.
 */
namespace Jallavan.Infrastructure;

public interface ICentralAccessTokenSource
{
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}

public interface ICentralCheckpointSource
{
    Task<long> GetCheckpointVersionAsync(CancellationToken cancellationToken = default);
}
