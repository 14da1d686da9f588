/*
 * Captures a prepared sale-abandonment batch as a plan, fingerprints it with SHA-256 and turns it
 * into checkpoint records. The plan stores its intents as JSON and rebuilds the intents, proof
 * evidence and completed results each time they are read. Results, ActiveSaleId and State can be
 * changed only from inside the assembly. A checkpoint derives each member's status from the
 * completed results and the failed sale id.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed record RemediationBatchCheckpoint(
    Guid BatchId,
    Guid OperatorId,
    DeviceScope Scope,
    DateTimeOffset PreparedAtUtc,
    string PlanFingerprint,
    IReadOnlyList<RemediationIntent> Intents,
    IReadOnlyList<BatchProofEvidence> Proofs,
    IReadOnlyList<SaleAbandonmentResult> Completed,
    string State,
    Guid? FailedSaleId = null)
{
    /// <summary>
    /// A completed result takes precedence: a sale that has a result is COMPLETED even if it equals
    /// FailedSaleId. Any other intent is PENDING.
    /// </summary>
    public IReadOnlyList<RemediationBatchMember> Members =>
        [.. Intents.Select(i => new RemediationBatchMember(
            i.Target.SaleId,
            i.OperationId,
            Completed.Any(r => r.SaleId == i.Target.SaleId)
                ? "COMPLETED"
                : i.Target.SaleId == FailedSaleId
                    ? "FAILED"
                    : "PENDING"))];
}
public sealed class RemediationBatchPlan
{
    internal readonly SaleAbandonmentCoordinator.PreparedBatch Prepared;
    /// <summary>
    /// The same JSON string feeds the fingerprint, and each read of Intents deserializes it into a
    /// fresh array.
    /// </summary>
    internal readonly string IntentsJson;
    internal Guid? ActiveSaleId;
    internal readonly List<SaleAbandonmentResult> Results = [];
    public string State { get; internal set; } = "READY";

    internal RemediationBatchPlan(Guid batchId,
        AuthenticatedOperator actor,
        DeviceScope scope,
        SaleAbandonmentCoordinator.PreparedBatch prepared,
        DateTimeOffset at)
    {
        BatchId = batchId;
        OperatorId = actor.OperatorId;
        Scope = scope;
        Prepared = prepared;
        PreparedAtUtc = at;
        IntentsJson = JsonSerializer.Serialize(prepared.Plans.Select(p => new RemediationIntent(
            p.Request.RemediationOperationId,
            p.Request.Target,
            p.Request.Disposition,
            p.Request.Reason,
            p.Request.EvidenceReference,
            p.Request.OperatorAttestation)));
        // The identity properties must already be assigned here, or their default values would be
        // hashed. Intents enters as the JSON string, so the hash depends on that exact
        // serialization.
        PlanFingerprint = Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(
            JsonSerializer.Serialize(new { BatchId, OperatorId, Scope, PreparedAtUtc, Intents = IntentsJson }))));
    }
    public Guid BatchId { get; }
    public Guid OperatorId { get; }
    public DeviceScope Scope { get; }
    public DateTimeOffset PreparedAtUtc { get; }
    public BatchPreparationTiming PreparationTiming => Prepared.Timing;
    public TimeSpan RemainingValidity => BatchConfirmationWindow.Remaining([.. Proofs.Select(p => p.Validation)]);
    public string PlanFingerprint { get; }
    public IReadOnlyList<RemediationIntent> Intents =>
        JsonSerializer.Deserialize<RemediationIntent[]>(IntentsJson)!;
    /// <summary>
    /// Each read re-runs Prepared.Check for every plan, in plan order. Prepared.Proofs must hold an
    /// entry for each plan's sale id.
    /// </summary>
    public IReadOnlyList<BatchProofEvidence> Proofs =>
        [.. Prepared.Plans.Select(p => new BatchProofEvidence(
            Prepared.Proofs[p.Request.Target.SaleId].Proof,
            Prepared.Check(p, Prepared.Proofs[p.Request.Target.SaleId])))];
    /// <summary>
    /// The array is a copy, so results added later do not show up in earlier snapshots.
    /// </summary>
    public IReadOnlyList<SaleAbandonmentResult> Completed => Results.ToArray();
    public RemediationBatchCheckpoint Checkpoint() => new(
        BatchId,
        OperatorId,
        Scope,
        PreparedAtUtc,
        PlanFingerprint,
        Intents,
        Proofs,
        Completed,
        State,
        State == "PARTIAL" && !Results.Any(r => r.SaleId == ActiveSaleId) ? ActiveSaleId : null);

}
