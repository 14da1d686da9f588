/*
 * Decides which shell commands may run and who counts as a tenant administrator. Provisioning
 * evidence is judged healthy only when every listed flag and the catalogue catch-up hold. Allows
 * always requires authorization. When the business side is not ready, it still admits every
 * command that Classify does not treat as business-mutating. For example, Allows("EXIT", false,
 * true) is true, while any unlisted command is refused.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>Central corrective-CLI gate and already-authenticated admin authority boundary.</summary>
public static class RestrictedShellPolicy
{
    /// <summary>Allows business input only after the full runtime and update-agent contract is healthy.</summary>
    public static bool CorrectiveRuntimeHealthy(ProvisioningEvidence evidence,
        bool catalogueCaughtUp) =>
        evidence.Activated && evidence.ScopeVerified && evidence.SnapshotApplied && evidence.IntegrityPass
        && evidence.OwnSequenceRecovered && catalogueCaughtUp && evidence.ConfigurationValid
        && evidence.RuntimeComponentsPresent && evidence.UpdateAgentHealthy && evidence.CheckpointValid
        && evidence.RealtimeConnected;

    /// <summary>
    /// Matching is exact and case-sensitive, and anything unlisted falls through to
    /// business-mutating. For example, "menu" or an empty string is blocked when the business side
    /// is not ready.
    /// </summary>
    public static PosCommandClass Classify(string command) => command switch
    {
        "MENU" or "BACK" or "EXIT" or "SYSTEM" or "LOGOUT" => PosCommandClass.NAVIGATION,
        "VERSION" or "READINESS" or "CONNECTION" => PosCommandClass.SYSTEM_SAFE,
        "UPDATE_VIEW" or "UPDATE_APPLY" or "REMEDIATION_VIEW" or "REMEDIATION_DRY_RUN" or "REMEDIATION_APPLY"
            => PosCommandClass.RECOVERY,
        _ => PosCommandClass.BUSINESS_MUTATING
    };

    /// <summary>An unhealthy runtime is restricted, not dead: health and recovery remain available.</summary>
    public static bool Allows(string command, bool businessReady, bool authorized) =>
        authorized && (businessReady || Classify(command) != PosCommandClass.BUSINESS_MUTATING);

    /// <summary>
    /// Turns the outcome of the tenant-admin capability check into a boolean instead of letting it
    /// throw.
    /// </summary>
    public static bool AdministrativeAuthority(TenantFeatureActor authenticatedActor)
    {
        // A null actor, a role value outside the defined enum members, such as an arbitrary cast
        // integer, or a blank reference is rejected before the capability check runs.
        if (authenticatedActor is null || !Enum.IsDefined<PlatformRole>(authenticatedActor.Role)
            || string.IsNullOrWhiteSpace(authenticatedActor.Reference))
            return false;
        // Only UnauthorizedAccessException and ArgumentException are mapped to false. Any other
        // exception from the check propagates to the caller.
        try
        {
            CapabilityAuthorization.TenantAdmin(authenticatedActor);
            return true;
        }
        catch (UnauthorizedAccessException) { return false; }
        catch (ArgumentException) { return false; }
    }
}
