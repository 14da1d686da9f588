/*
 * Declares the application's contracts: disposition and failure-point enums, hooks awaited at
 * named points in capability and cart pricing flows, and interfaces for operator and cash
 * authorization, cash sessions and central device credentials. Nothing here has behaviour of its
 * own; every member is an enum value or an interface signature that callers depend on.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
using System.Text.Json;

public enum EvidenceDisposition { MATCH, CONFLICT, IGNORED }
public enum HistoricalSaleDisposition { SAFE_TO_ABANDON, REAL_WORLD_COMPLETED_SERVER_MISSING, DUPLICATE_OR_ALREADY_ACCOUNTED_ELSEWHERE, REQUIRES_OPERATOR_DECISION, INSUFFICIENT_EVIDENCE }
public enum CapabilityFailurePoint { AFTER_ENTITLEMENT_CURRENT, AFTER_TENANT_CONFIGURATION_CURRENT, AFTER_STORE_OVERRIDE_CURRENT }
/// <summary>
/// The point names mark positions after specific current-state writes; HitAsync is told which one
/// was reached and may be cancelled through the token.
/// </summary>
public interface ICapabilityFailureInjector { Task HitAsync(CapabilityFailurePoint point,CancellationToken cancellationToken); }
public enum CartPricingFailurePoint { AFTER_RESERVATION_RELEASE, AFTER_CURRENT_PRICING_WRITE }
public interface ICartPricingFailureInjector { Task HitAsync(CartPricingFailurePoint point,CancellationToken cancellationToken); }

public interface IAuthenticatedOperatorContext { Task<AuthenticatedOperator> RequireAsync(string capability,CancellationToken ct=default); }
public interface ICashOperationalAuthorization
{
 /// <summary>
 /// RequireAsync returns no decision to test, while IsGrantedAsync returns one as a bool for the
 /// same tenant, store, capability and actor.
 /// </summary>
 Task RequireAsync(Guid tenantId,Guid storeId,string capability,CashActor actor,CancellationToken ct=default);
 Task<bool> IsGrantedAsync(Guid tenantId,Guid storeId,string capability,CashActor actor,CancellationToken ct=default);
}
public interface ICashSessionService
{
 Task<CashSessionCommandResult> OpenAsync(OpenCashSessionCommand command,CancellationToken ct=default);
 Task<CashSessionSnapshot> ActiveAsync(Guid tenantId,Guid storeId,Guid terminalId,CashActor actor,CancellationToken ct=default);
 Task<CashSessionCommandResult> PostMovementAsync(PostCashMovementCommand command,CancellationToken ct=default);
 Task<CashSessionCommandResult> ConfirmCountAsync(ConfirmCashCountCommand command,CancellationToken ct=default);
 Task<CashSessionCommandResult> ApproveVarianceAsync(ApproveCashVarianceCommand command,CancellationToken ct=default);
 Task<CashSessionSnapshot> GetAsync(Guid tenantId,Guid storeId,Guid terminalId,Guid sessionId,CashActor actor,CancellationToken ct=default);
 /// <summary>
 /// Paged by skip and take; terminalId is nullable here, unlike in ActiveAsync and GetAsync.
 /// </summary>
 Task<IReadOnlyList<CashSession>> HistoryAsync(Guid tenantId,Guid storeId,Guid? terminalId,int skip,int take,CashActor actor,CancellationToken ct=default);
}

public interface ICentralDeviceAuthentication
{
 /// <summary>
 /// Trades a credential id, secret and protocol version for a DeviceToken; ValidateTokenAsync later
 /// turns a token string into a DeviceScope.
 /// </summary>
 Task<DeviceToken> AuthenticateAsync(string credentialId,string secret,string protocolVersion,CancellationToken ct=default);
 Task<DeviceScope> ValidateTokenAsync(string token,CancellationToken ct=default);
}
public interface ICentralDeviceCredentialAdministration
{
 Task<IssuedDeviceCredential> IssueOrRotateAsync(DeviceCredentialAdminCommand command,CancellationToken ct=default);
 /// <summary>
 /// Revocation is addressed by tenant and device, and takes the acting name together with its
 /// PlatformRole.
 /// </summary>
 Task RevokeAsync(Guid tenantId,Guid deviceId,string actor,PlatformRole actorRole,CancellationToken ct=default);
}

