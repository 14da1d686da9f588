using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// What the terminal has proven about its own provisioning on one readiness pass.
/// </summary>
public sealed record ProvisioningEvidence(
    bool Activated,
    bool ScopeVerified,
    bool SnapshotApplied,
    bool RealtimeConnected,
    bool IntegrityPass,
    bool OwnSequenceRecovered,
    bool RemediationResolved,
    bool ConfigurationValid,
    bool RuntimeComponentsPresent,
    bool UpdateAgentHealthy,
    bool CheckpointValid);

public static class ProvisioningReadiness
{
    /// <summary>
    /// The furthest PosProvisioningStage the evidence supports; READY needs every check.
    /// </summary>
    public static PosProvisioningStage Evaluate(ProvisioningEvidence e)
    {
        if (!e.Activated || !e.ScopeVerified) return PosProvisioningStage.ACTIVATED;
        if (!e.SnapshotApplied) return PosProvisioningStage.BOOTSTRAP_REQUESTED;
        if (!e.OwnSequenceRecovered || !e.CheckpointValid) return PosProvisioningStage.SNAPSHOT_APPLIED;
        if (!e.RealtimeConnected) return PosProvisioningStage.CAUGHT_UP;
        if (!e.IntegrityPass) return PosProvisioningStage.REALTIME_CONNECTED;
        if (!e.RemediationResolved || !e.ConfigurationValid || !e.RuntimeComponentsPresent || !e.UpdateAgentHealthy)
            return PosProvisioningStage.INTEGRITY_PASS;
        return PosProvisioningStage.READY;
    }
}
