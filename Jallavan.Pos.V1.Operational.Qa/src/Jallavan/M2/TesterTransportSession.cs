/*
 * Supplies the central client with an access token and a checkpoint version from the QA context.
 * The token is returned only while the session's scope matches and has not expired, otherwise
 * null. The checkpoint is the context's fixed value. CreateClient builds an HttpClient with
 * redirects, cookies and proxy disabled and a 15-second timeout.
 */
#nullable enable
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Jallavan.M2Correction;
namespace Jallavan.M2;
internal sealed class TesterTransportSession : ICentralAccessTokenSource, ICentralCheckpointSource
{
    private readonly TesterCashContext qa;
    private readonly ICatalogueTokenProvider session;
    public TesterTransportSession(TesterCashContext context, ICatalogueTokenProvider session)
    {
        qa = context;
        this.session = session;
    }
    public Task<string?> GetAccessTokenAsync(CancellationToken cancellationToken = default)
    {
        var tokens = session.Current();
        // An expiry equal to the current instant already yields null.
        return Task.FromResult(tokens.Scope == qa.Scope && tokens.Expires > DateTimeOffset.UtcNow ? tokens.DeviceBearer : null);
    }
    public Task<long> GetCheckpointVersionAsync(CancellationToken cancellationToken = default) => Task.FromResult(qa.CheckpointVersion);
    internal static HttpClient CreateClient() => new(new SocketsHttpHandler
    { AllowAutoRedirect = false, UseCookies = false, UseProxy = false }) { BaseAddress = new Uri("https://api.test.jallavan.example/"), Timeout = TimeSpan.FromSeconds(15) };
}
