/*
 * Keeps the logged-in operator and their access token for the POS, filled by a login call to the
 * central runtime session and cleared on logout or any failed check. Later calls send that token,
 * and RequireAsync fetches the operator again from the server before each protected action.
 * VerifyAsync runs that check for remediation rights before it sends the sale-abandonment request.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;
public sealed class TesterOperatorSession : IOperatorSession, IAuthenticatedOperatorContext, ISaleAbandonmentServerVerifier { private readonly TesterCentralRuntimeSession central;
 private string? token; public TesterOperatorSession(TesterCentralRuntimeSession device)=>central=device;
 public AuthenticatedOperator? Current { get; private set; }
 /// <summary>
 /// The old session is cleared first, so a failed or invalid login leaves no operator logged in.
 /// </summary>
 public async Task LoginAsync(string login,string password,CancellationToken ct=default){Forget();var r=await central.OperatorRequestAsync<OperatorLoginResult>(HttpMethod.Post,"api/v1/operators/login",new OperatorLoginRequest(login,password),null,ct);ct.ThrowIfCancellationRequested();
   // The reply is rejected if it has an empty token or ID, a past expiry, or any unknown
   // capability.
   var op=r.Operator;if(string.IsNullOrWhiteSpace(r.AccessToken)||op is null||op.OperatorId==Guid.Empty||op.SessionId==Guid.Empty||op.ExpiresAtUtc<=DateTimeOffset.UtcNow||op.Capabilities is null||op.Capabilities.Any(x=>!OperatorCapabilities.Known(x)))throw new InvalidOperationException("OPERATOR_RESPONSE_INVALID");token=r.AccessToken;Current=op;}
 public void Forget(){token=null;Current=null;}
 /// <summary>
 /// The session is cleared in finally, so a failed logout call still forgets the token.
 /// </summary>
 public async Task LogoutAsync(CancellationToken ct=default){try{if(token is not null)await central.OperatorRequestAsync<bool>(HttpMethod.Post,"api/v1/operators/logout",null,token,ct);}finally{Forget();}}
 public async Task<AuthenticatedOperator> RequireAsync(string capability,CancellationToken ct=default){if(token is null)throw new UnauthorizedAccessException("OPERATOR_LOGIN_REQUIRED");
   // The update capability is checked by POST to the update endpoint and all others by GET
   // current. Any failure, including a missing capability, ends the session.
   try{Current=await central.OperatorRequestAsync<AuthenticatedOperator>(capability=="POS_SOFTWARE_UPDATE"?HttpMethod.Post:HttpMethod.Get,capability=="POS_SOFTWARE_UPDATE"?"api/v1/updates/authorize":"api/v1/operators/current",null,token,ct);if(!OperatorCapabilities.Known(capability)||!Current.Capabilities.Contains(capability))throw new UnauthorizedAccessException("OPERATOR_CAPABILITY_REQUIRED");return Current;}catch{Forget();throw;}}
 /// <summary>
 /// The same token that passed the check is used for the remediation request.
 /// </summary>
 public async Task<SaleAbandonmentServerProof> VerifyAsync(SaleAbandonmentTarget target,CancellationToken ct){await RequireAsync("POS_REMEDIATION",ct);return await central.OperatorRequestAsync<SaleAbandonmentServerProof>(HttpMethod.Post,"api/v1/remediation/absence",target,token,ct);}
}
