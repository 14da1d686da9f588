using System.Security.Cryptography;
using System.Text;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>The steps of a commerce flow that leave evidence records; the value is the step number.</summary>
public enum CommerceFlowStep { ReadWooProducts = 1, WriteCentralRows = 2 }

/// <summary>The event written when a tester Woo catalogue reconciliation has been applied.</summary>
public sealed record TesterWooCatalogReconciliationCompleted;

/// <summary>
/// Builds the step records of one tenant's commerce flow. A step's ids derive from the operation,
/// the step number and the phase, so a retried operation writes the same records.
/// </summary>
public sealed class CommerceFlowEvidence(Guid tenantId)
{
    public CommerceFlowStepCommit StartStep(Guid operationId, int step, string name, Guid input, string actor)
        => new(CommerceEvidenceId.Derive(operationId, $"step:{step}:STARTED"), tenantId, operationId, step, name, "STARTED", input, null, DateTimeOffset.UtcNow, null, actor);

    public CommerceFlowStepCommit Commit(Guid operationId, int step, string name, Guid input, Guid output, DateTimeOffset started, DateTimeOffset committed, string actor)
        => new(CommerceEvidenceId.Derive(operationId, $"step:{step}:COMMITTED"), tenantId, operationId, step, name, "COMMITTED", input, output, started, committed, actor);
}

/// <summary>
/// Captures, for one tenant's commerce operation, what it wrote to the shop and which settlement
/// effects it caused in Central.
/// </summary>
public sealed class CentralRemoteDataAqGate(Guid tenantId)
{
    public CommerceSettlementAssert Capture(Guid operationId, Guid channelId, IReadOnlyCollection<string> remoteWrites, IReadOnlyCollection<string> settlementEffects, string actor)
        => new(CommerceEvidenceId.Derive(operationId, "settlement-assert"), tenantId, operationId, channelId, remoteWrites, settlementEffects, actor, DateTimeOffset.UtcNow);
}

internal static class CommerceEvidenceId
{
    /// <summary>The first 16 bytes of SHA-256 over "root:discriminator".</summary>
    public static Guid Derive(Guid root, string discriminator)
        => new(SHA256.HashData(Encoding.UTF8.GetBytes($"{root:D}:{discriminator}")).AsSpan(0, 16));
}
