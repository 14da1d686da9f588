/*
 * Calls a central HTTP API for cash sessions: reading the active one, opening one, posting
 * movements, confirming a count, approving a variance and listing recent sessions. Every public
 * method delegates to Send, which checks the client's base address, attaches a bearer token and
 * serializes the anonymous body. Rate-limited GETs are retried, and each reply becomes a
 * projection or null.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PosCashSessionProjection(Guid Id,string Reference,string Status,long Version,decimal OpeningFloat,decimal CashSales,decimal CashIn,decimal CashOut,decimal ExpectedCash,decimal? CountedCash,decimal? Variance,string Currency,DateTimeOffset OpenedAtUtc,DateTimeOffset? ClosedAtUtc,bool FinancialVisible,IReadOnlyList<PosCashMovementProjection> Movements);
public sealed class TesterCentralCashGateway:IPosCashGateway
{
 private readonly HttpClient http;private readonly ITesterDeviceTokenProvider tokens;private readonly PosReleaseIdentity release;
 /// <summary>
 /// Web defaults write members in camelCase, so the anonymous bodies go out with names such as
 /// openingFloat; reading matches property names regardless of case.
 /// </summary>
 private static readonly JsonSerializerOptions Json=new(JsonSerializerDefaults.Web){PropertyNameCaseInsensitive=true};
 public TesterCentralCashGateway(HttpClient client,ITesterDeviceTokenProvider tokens,PosReleaseIdentity release){http=client;this.tokens=tokens;this.release=release;}
 public Task<PosCashSessionProjection> ActiveAsync(CancellationToken ct=default)=>Send<PosCashSessionProjection>(HttpMethod.Get,"api/v1/pos/cash-session",null,ct);
 public Task<PosCashSessionProjection> OpenAsync(decimal openingFloat,Guid operationId,CancellationToken ct=default)=>Send<PosCashSessionProjection>(HttpMethod.Post,"api/v1/pos/cash-session",new{openingFloat,operationId},ct);
 public Task<PosCashSessionProjection> PostMovementAsync(string type,decimal amount,string reason,long expectedVersion,Guid operationId,CancellationToken ct=default)=>Send<PosCashSessionProjection>(HttpMethod.Post,"api/v1/pos/cash-session/movements",new{type,amount,reason,expectedVersion,operationId},ct);
 public Task<PosCashSessionProjection> ConfirmCountAsync(decimal countedCash,string varianceReason,long expectedVersion,Guid operationId,CancellationToken ct=default)=>Send<PosCashSessionProjection>(HttpMethod.Post,"api/v1/pos/cash-session/count",new{countedCash,varianceReason,expectedVersion,operationId},ct);
 public Task<PosCashSessionProjection> ApproveVarianceAsync(long expectedVersion,Guid operationId,CancellationToken ct=default)=>Send<PosCashSessionProjection>(HttpMethod.Post,"api/v1/pos/cash-session/approve",new{expectedVersion,operationId},ct);
 /// <summary>
 /// Only the first 30 sessions are requested; there is no paging parameter.
 /// </summary>
 public Task<IReadOnlyList<PosCashSessionProjection>> HistoryAsync(CancellationToken ct=default)=>Send<IReadOnlyList<PosCashSessionProjection>>(HttpMethod.Get,"api/v1/pos/cash-sessions?pageSize=30",null,ct);
 private async Task<T> Send<T>(HttpMethod method,string path,object? body,CancellationToken ct)
 {
  if (http.BaseAddress is null) throw new InvalidOperationException("TESTER_CENTRAL_ENDPOINT_REQUIRED");
  PosChannelGuards.RequireCentralEndpoint(release,http.BaseAddress);
  // The token is fetched once per call, so every retry reuses it.
  var token=await tokens.GetAccessTokenAsync(ct); if(string.IsNullOrWhiteSpace(token))throw new UnauthorizedAccessException("TESTER_CREDENTIAL_REQUIRED");
  for(var attempt=1;;attempt++)
  {
   // A fresh request is built on each attempt because an HttpRequestMessage cannot be sent twice.
   using var request=new HttpRequestMessage(method,path);request.Headers.Authorization=new AuthenticationHeaderValue("Bearer",token);request.Headers.Add("X-Jallavan-Sync-Protocol","1");
   if(body is not null)request.Content=JsonContent.Create<object>(body,null,Json);
   using var response=await http.SendAsync(request,ct);
   // Only GETs are retried, at most four times, so the fifth 429 falls through to the error check.
   // A Retry-After delta above zero and at most 65 seconds is used as given; otherwise the wait is
   // 15 seconds times the attempt, e.g. 15, 30, then 45 seconds.
   if(response.StatusCode==HttpStatusCode.TooManyRequests&&method==HttpMethod.Get&&attempt<5) {var delay=response.Headers.RetryAfter?.Delta;await Task.Delay(delay.HasValue&&delay.Value>TimeSpan.Zero&&delay.Value<=TimeSpan.FromSeconds(65)?delay.Value:TimeSpan.FromSeconds(15*attempt),ct);continue;}
   // For reference types default is null, so callers can receive null instead of a projection.
   if(response.StatusCode==HttpStatusCode.NoContent)return default!;
   // A body reading literally "null" is also returned as default rather than deserialized.
   await TesterCentralApiError.EnsureSuccessAsync(response,ct);var text=await response.Content.ReadAsStringAsync(ct);if(string.Equals(text,"null",StringComparison.OrdinalIgnoreCase))return default!;
   return JsonSerializer.Deserialize<T>(text,Json) ?? throw new InvalidOperationException("EMPTY_TESTER_CENTRAL_RESPONSE");
  }
 }
}
