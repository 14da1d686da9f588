/*
 * Declares an async source of an access-token string; callers may omit the cancellation token
 * because it has a default.
 */
namespace Jallavan.Infrastructure;

public interface ICentralAccessTokenSource
{
    Task<string> GetAccessTokenAsync(CancellationToken cancellationToken = default);
}
