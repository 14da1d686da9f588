/*
 * Carries the eleven lot settings as one immutable record, where null means a setting is not
 * given. It also offers a fully filled set of defaults and a check on the two day thresholds.
 */
namespace Jallavan.Domain;

public sealed record LotPolicyValues(
    LotTrackingMode? TrackingMode,
    bool? ExpiryEnabled,
    bool? FefoEnabled,
    int? WarningDays,
    int? CriticalDays,
    ExpiredSalePolicy? ExpiredSalePolicy,
    UnlottedSalePolicy? UnlottedSalePolicy,
    bool? RequireExpiryOnReceiving,
    bool? RequireBaselineBeforeWarnings,
    bool? StaffExpiryVisibility,
    bool? StaffDismissPermission)
{
    /// <summary>Total lot-unaware policy.</summary>
    public static LotPolicyValues Implicit => new(
        TrackingMode: LotTrackingMode.NOT_USED,
        ExpiryEnabled: false,
        FefoEnabled: false,
        WarningDays: 30,
        CriticalDays: 14,
        ExpiredSalePolicy: Domain.ExpiredSalePolicy.BLOCK_NORMAL_SALE,
        UnlottedSalePolicy: Domain.UnlottedSalePolicy.ALLOW_AFTER_KNOWN_LOTS,
        RequireExpiryOnReceiving: false,
        RequireBaselineBeforeWarnings: false,
        StaffExpiryVisibility: true,
        StaffDismissPermission: false);

    /// <summary>
    /// Null days pass, and the order is compared only when both are set. Example: 30 and 14 pass, 7
    /// and 14 throw, null and 14 pass; the Implicit defaults pass.
    /// </summary>
    public void Validate()
    {
        if (WarningDays is < 0 || CriticalDays is < 0
            || (WarningDays is { } w && CriticalDays is { } c && w < c))
        {
            throw new ArgumentException("WarningDays must be >= CriticalDays >= 0.");
        }
    }
}
