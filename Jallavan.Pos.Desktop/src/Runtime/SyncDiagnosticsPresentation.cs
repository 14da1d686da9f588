/*
 * Turns three sync states into one health flag and a status key, and defines the exception that
 * carries a Tester Central error code, HTTP status and optional trace id.
 */
using System.Net;
using System.Net.Http;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record SyncDiagnosticsPresentation(
    SyncReachabilityState Reachability,
    SyncAuthenticationState Authentication,
    SyncCatchUpState CatchUp,
    DateTimeOffset? LastHandshakeUtc,
    long PendingChanges,
    string? ErrorCode)
{
    /// <summary>
    /// Healthy only when all three states hold their good value; PendingChanges, LastHandshakeUtc
    /// and ErrorCode play no part.
    /// </summary>
    public bool IsHealthy =>
        Reachability == SyncReachabilityState.Reachable &&
        Authentication == SyncAuthenticationState.Authenticated &&
        CatchUp == SyncCatchUpState.CaughtUp;

    /// <summary>
    /// Checks run in order, so Offline wins over an auth problem; e.g. Reachable and Authenticated
    /// with CatchUp Pending gives SYNC_PENDING, while any other unhealthy mix falls to SYNC_ERROR.
    /// </summary>
    public string StatusKey =>
        IsHealthy ? "SYNC_OK" :
        Reachability == SyncReachabilityState.Offline ? "SYNC_OFFLINE" :
        Authentication != SyncAuthenticationState.Authenticated ? "SYNC_AUTH_REQUIRED" :
        CatchUp == SyncCatchUpState.Pending ? "SYNC_PENDING" :
        "SYNC_ERROR";
}

public sealed class TesterCentralApiException : HttpRequestException
{
    /// <summary>
    /// The code is also passed as the base message, so Message equals Code.
    /// </summary>
    public TesterCentralApiException(HttpStatusCode responseStatusCode, string code, string? traceId = null)
        : base(code, null, responseStatusCode)
    {
        ResponseStatusCode = responseStatusCode;
        Code = code;
        TraceId = traceId;
    }

    public HttpStatusCode ResponseStatusCode { get; }
    public string Code { get; }
    public string? TraceId { get; }
}
