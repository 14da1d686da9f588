using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// The resolved lot policy (tenant → store → product → store-product inheritance)
/// with its provenance.
/// </summary>
public sealed record EffectiveLotPolicy(
    LotTrackingMode TrackingMode,
    bool ExpiryEnabled,
    bool FefoEnabled,
    int WarningDays,
    int CriticalDays,
    ExpiredSalePolicy ExpiredSalePolicy,
    UnlottedSalePolicy UnlottedSalePolicy,
    bool RequireExpiryOnReceiving,
    bool RequireBaselineBeforeWarnings,
    bool StaffExpiryVisibility,
    bool StaffDismissPermission,
    Guid? TenantPolicyId,
    Guid? StorePolicyId,
    Guid? ProductPolicyId,
    Guid? StoreProductPolicyId,
    long MaterialVersion,
    string Provenance);
