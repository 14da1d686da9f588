/*
 * Declares the cash drawer session contract and its related enums. Every mutating call carries an
 * operation id, the calls after opening also pass an expected version, and each returns the
 * updated session projection. ActiveAsync may return null. Workspace modes and the reachability
 * and authentication states are also defined here.
 */
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

public interface IPosCashGateway
{
    Task<PosCashSessionProjection?> ActiveAsync(CancellationToken ct = default);
    Task<PosCashSessionProjection> OpenAsync(decimal openingFloat, Guid operationId, CancellationToken ct = default);
    Task<PosCashSessionProjection> PostMovementAsync(string type, decimal amount, string? reason, long expectedVersion, Guid operationId, CancellationToken ct = default);
    Task<PosCashSessionProjection> ConfirmCountAsync(decimal countedCash, string? varianceReason, long expectedVersion, Guid operationId, CancellationToken ct = default);
    Task<PosCashSessionProjection> ApproveVarianceAsync(long expectedVersion, Guid operationId, CancellationToken ct = default);
    Task<IReadOnlyList<PosCashSessionProjection>> HistoryAsync(CancellationToken ct = default);
}

public enum CashWorkspaceMode { OVERVIEW, OPEN, MOVEMENT, BLIND_COUNT, VARIANCE_APPROVAL, HISTORY }
public enum SyncReachabilityState { Reachable, Offline }
/// <summary>
/// Authentication outcomes are kept separate from whether the server can be reached at all.
/// </summary>
public enum SyncAuthenticationState { Authenticated, Expired, Revoked, Failed }
