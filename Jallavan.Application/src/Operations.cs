/*
 * Declares the operator session and entitlement contracts, four failure injectors that each take
 * their own failure-point enum, and a recognition catalogue for barcode lookups. The session
 * extends IAuthenticatedOperatorContext, exposes a nullable current operator, and offers login,
 * logout and a synchronous Forget.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IOperatorSession : IAuthenticatedOperatorContext
{
    AuthenticatedOperator? Current { get; }
    Task LoginAsync(string login, string password, CancellationToken ct = default);
    Task LogoutAsync(CancellationToken ct = default);
    void Forget();
}

public interface IEntitlementReader
{
    Task<bool> IsEnabledAsync(Guid tenantId, string featureCode, DateTimeOffset now, CancellationToken cancellationToken = default);
}

/// <summary>
/// Each HitAsync takes a named point and a cancellation token that has no default value.
/// </summary>
public interface IPlatformIdentityProvisioningFailureInjector { Task HitAsync(PlatformIdentityProvisioningFailurePoint point, CancellationToken cancellationToken); }
public interface IPurchaseOrderFailureInjector { Task HitAsync(PurchaseOrderFailurePoint point, CancellationToken cancellationToken); }
public interface IReorderFailureInjector { Task HitAsync(ReorderFailurePoint point, CancellationToken cancellationToken); }
public interface ILotFailureInjector { Task HitAsync(LotFailurePoint point, CancellationToken cancellationToken); }

public interface IRecognitionCatalog
{
    /// <summary>
    /// Returns a nullable product id for a tenant barcode match, while the global lookup returns a
    /// list of prefills.
    /// </summary>
    Task<Guid?> FindTenantProductByBarcodeAsync(Guid tenantId, string barcode, CancellationToken cancellationToken);
    Task<IReadOnlyList<GlobalPrefill>> FindGlobalCandidatesAsync(string barcode, CancellationToken cancellationToken);
    Task<IReadOnlyList<CandidateSnapshot>> FindTenantCandidatesAsync(Guid tenantId, CancellationToken cancellationToken);
}
