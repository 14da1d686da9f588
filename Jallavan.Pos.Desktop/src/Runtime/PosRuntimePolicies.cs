/*
 * Static policies that decide whether the update action can run and which menu label to show. They
 * also fingerprint configurations and compare parity evidence between terminals, and decide
 * whether a cashier may use a terminal. Every member is a pure function of its arguments or of
 * fixed lists, so the members share no mutable state.
 */
namespace Jallavan.Pos.Desktop.Runtime;

using System.Security.Cryptography;
using System.Text;

using Jallavan.Application;

public static class UpdateUiPolicy
{
    public const string Route = "Menu/System/Update";

    /// <summary>
    /// All seven conditions must hold. The telemetry reaches UPDATE_V1, protocol 1 and a non-null
    /// updater version only when the update agent's metadata matched, so a terminal without an
    /// agent can never apply an update.
    /// </summary>
    public static bool CanApply(bool canonicalIdentity, bool terminalIdentityCapability, PosRuntimeTelemetry telemetry, bool compatibleOffer, bool busy) => canonicalIdentity && terminalIdentityCapability && telemetry.Capability == "UPDATE_V1" && telemetry.ProtocolVersion == 1 && telemetry.UpdaterVersion is not null && compatibleOffer && !busy;

    /// <summary>
    /// The trailing bullet is the only difference between the two labels and marks an available
    /// update.
    /// </summary>
    public static string MenuLabel(bool available) => available ? "☰  MENÜ  [Esc]  •" : "☰  MENÜ  [Esc]";

    public static bool RequiredTerminalCapability(ICapabilityRegistry registry)
    {
        var definition = registry.Find("TERMINAL_IDENTITY");
        // The terminal identity capability counts only when it is registered, enabled by default
        // and has the REQUIRED_CORE access model; a missing registry entry yields false.
        return definition is not null && definition.DefaultEnabled && definition.AccessModel == Jallavan.Domain.CapabilityAccessModel.REQUIRED_CORE;
    }
}
/// <summary>
/// SameCore ignores ReadinessStage, CentralConnected and RealtimeConnected, so two terminals can
/// count as the same core while differing in connectivity or stage.
/// </summary>
public sealed record PosParityEvidence(
    string Version,
    string TenantStoreConfigurationHash,
    string PermissionHash,
    string CoreContractHash,
    string ReadinessStage,
    bool CentralConnected,
    bool RealtimeConnected,
    string UpdateCapability,
    int UpdateProtocol);

public static class PosParityContract
{
    /// <summary>
    /// Array.AsReadOnly wraps the fifteen names so callers cannot change the list that CoreHash
    /// fingerprints.
    /// </summary>
    public static readonly IReadOnlyList<string> CoreChecks = Array.AsReadOnly([ "SALES_LOCAL_EXACTLY_ONCE", "BARCODE_ADD", "RESCAN_QUANTITY", "QUANTITY_EDIT", "PAYMENT_ENTRY", "PAYMENT_C_CASH_K_CARD", "CASH_CARD_COMMANDS", "RETURNS", "PROMOTIONS", "PERMISSIONS", "CENTRAL", "REALTIME", "SYNC", "INTEGRITY", "UPDATE_AGENT" ]);
    /// <summary>
    /// The input is sorted ordinally and joined with newlines before hashing, so ["b","a"] and
    /// ["a","b"] both hash "a\nb". Duplicates still change the result, and an empty sequence hashes
    /// the empty string. The output is 64 lowercase hex characters.
    /// </summary>
    public static string Fingerprint(IEnumerable<string> configuration) => Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(string.Join("\n", configuration.Order(StringComparer.Ordinal)))));

    /// <summary>
    /// Recomputed on every read; the value stays stable only because CoreChecks cannot change.
    /// </summary>
    public static string CoreHash => Fingerprint(CoreChecks);

    public static bool SameCore(PosParityEvidence first, PosParityEvidence second) => first.Version == second.Version && first.TenantStoreConfigurationHash == second.TenantStoreConfigurationHash && first.PermissionHash == second.PermissionHash && first.CoreContractHash == second.CoreContractHash && first.UpdateCapability == second.UpdateCapability && first.UpdateProtocol == second.UpdateProtocol;
}
public sealed record PosRuntimeReadiness(Guid TenantId, Guid StoreId, Guid TerminalId, Guid DeviceId, string Version, string Stage, bool Ready, bool EverReady, bool CashierUsable, string Mode, bool ConfigurationValid, bool ComponentsPresent, bool UpdateAgentHealthy, long Checkpoint, DateTimeOffset AtUtc);

/// <summary>
/// The previouslyReady shortcut is tested last, so a previously ready terminal with all nine flags
/// set returns true without calling ProvisioningReadiness.Evaluate.
/// </summary>
public static class PosRuntimeReadinessPolicy
{
    /// <summary>
    /// Every provisioning check must pass on each call. A terminal that was ready before stays
    /// usable even when the full readiness evaluation no longer returns READY.
    /// </summary>
    public static bool CashierUsable(ProvisioningEvidence evidence, bool previouslyReady) => evidence.Activated && evidence.ScopeVerified && evidence.SnapshotApplied && evidence.IntegrityPass && evidence.OwnSequenceRecovered && evidence.ConfigurationValid && evidence.RuntimeComponentsPresent && evidence.UpdateAgentHealthy && evidence.CheckpointValid && (previouslyReady || ProvisioningReadiness.Evaluate(evidence) == PosProvisioningStage.READY);
}
