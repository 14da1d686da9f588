/*
 * Supplies an access token string asynchronously, with optional cancellation.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public interface ITesterDeviceTokenProvider
{
    ValueTask<string> GetAccessTokenAsync(CancellationToken ct = default);
}
