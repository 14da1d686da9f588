using System.Text.Json;

namespace Jallavan.Domain;

/// <summary>
/// One reconciliation case proposed by a commerce catalogue reconciliation run: the Central product
/// and the shop row it was matched to by SKU, with both sides' quantities and how they compare.
/// The id is given by the caller, so a retried operation writes the same case.
/// </summary>
public sealed class InventoryReconciliationCaseProposal : Entity
{
    private InventoryReconciliationCaseProposal() { }
    public InventoryReconciliationCaseProposal(Guid id, Guid tenantId, Guid channelId, Guid runId, Guid productId,
        string caseKind, string sku, decimal centralQuantity, decimal remoteQuantity, string comparison,
        string evidence, string actor)
    {
        if (id == Guid.Empty || tenantId == Guid.Empty || channelId == Guid.Empty || runId == Guid.Empty || productId == Guid.Empty)
            throw new ArgumentException("Reconciliation case identity is required.");
        Id = id; TenantId = tenantId; ChannelId = channelId; RunId = runId; ProductId = productId;
        CaseKind = Guard.Text(caseKind, 80); Sku = Guard.Text(sku, 256);
        CentralQuantity = centralQuantity; RemoteQuantity = remoteQuantity;
        Comparison = Guard.Text(comparison, 40); Evidence = Guard.Text(evidence, 1000); Actor = Guard.Text(actor, 256);
    }
    public Guid TenantId { get; private set; }
    public Guid ChannelId { get; private set; }
    public Guid RunId { get; private set; }
    public Guid ProductId { get; private set; }
    public string CaseKind { get; private set; } = "";
    public string Sku { get; private set; } = "";
    public decimal CentralQuantity { get; private set; }
    public decimal RemoteQuantity { get; private set; }
    public string Comparison { get; private set; } = "";
    public string Evidence { get; private set; } = "";
    public string Actor { get; private set; } = "";
}

/// <summary>
/// An event of a stream (the aggregate it concerns), with its payload as JSON and the actor who
/// caused it. The id is given by the caller, so a retried operation writes the same event.
/// </summary>
public sealed class DomainEvent : Entity
{
    private DomainEvent() { }
    public DomainEvent(Guid id, string eventType, Guid streamId, object payload, string actor)
    {
        if (id == Guid.Empty || streamId == Guid.Empty) throw new ArgumentException("Event identity is required.");
        Id = id; EventType = Guard.Text(eventType, 200); StreamId = streamId;
        PayloadJson = Guard.Text(JsonSerializer.Serialize(payload), 65536); Actor = Guard.Text(actor, 256);
    }
    public string EventType { get; private set; } = "";
    public Guid StreamId { get; private set; }
    public string PayloadJson { get; private set; } = "{}";
    public string Actor { get; private set; } = "";
}

/// <summary>
/// One record of a step of a commerce flow: a STARTED record when the step begins and a COMMITTED
/// record, with the step's output and its start and end times, when it is done.
/// </summary>
public sealed class CommerceFlowStepCommit : Entity
{
    private CommerceFlowStepCommit() { }
    public CommerceFlowStepCommit(Guid id, Guid tenantId, Guid operationId, int stepNumber, string stepName, string phase,
        Guid inputId, Guid? outputId, DateTimeOffset? startedAt, DateTimeOffset? committedAt, string actor)
    {
        if (id == Guid.Empty || tenantId == Guid.Empty || operationId == Guid.Empty || inputId == Guid.Empty)
            throw new ArgumentException("Flow step identity is required.");
        Id = id; TenantId = tenantId; OperationId = operationId; StepNumber = stepNumber; StepName = Guard.Text(stepName, 100);
        Phase = Guard.Text(phase, 20); InputId = inputId; OutputId = outputId;
        StartedAt = startedAt is null ? null : Guard.Utc(startedAt.Value);
        CommittedAt = committedAt is null ? null : Guard.Utc(committedAt.Value);
        Actor = Guard.Text(actor, 256);
    }
    public Guid TenantId { get; private set; }
    public Guid OperationId { get; private set; }
    public int StepNumber { get; private set; }
    public string StepName { get; private set; } = "";
    public string Phase { get; private set; } = "";
    public Guid InputId { get; private set; }
    public Guid? OutputId { get; private set; }
    public DateTimeOffset? StartedAt { get; private set; }
    public DateTimeOffset? CommittedAt { get; private set; }
    public string Actor { get; private set; } = "";
}

/// <summary>
/// What a commerce operation wrote to the shop and which settlement effects (stock, money) it
/// caused in Central, captured at the end of the operation; a catalogue-only operation captures two
/// empty lists.
/// </summary>
public sealed class CommerceSettlementAssert : Entity
{
    private CommerceSettlementAssert() { }
    public CommerceSettlementAssert(Guid id, Guid tenantId, Guid operationId, Guid channelId,
        IReadOnlyCollection<string> remoteWrites, IReadOnlyCollection<string> settlementEffects, string actor, DateTimeOffset capturedAt)
    {
        if (id == Guid.Empty || tenantId == Guid.Empty || operationId == Guid.Empty || channelId == Guid.Empty)
            throw new ArgumentException("Settlement assert identity is required.");
        Id = id; TenantId = tenantId; OperationId = operationId; ChannelId = channelId;
        RemoteWritesJson = JsonSerializer.Serialize(remoteWrites); SettlementEffectsJson = JsonSerializer.Serialize(settlementEffects);
        Actor = Guard.Text(actor, 256); CapturedAt = Guard.Utc(capturedAt);
    }
    public Guid TenantId { get; private set; }
    public Guid OperationId { get; private set; }
    public Guid ChannelId { get; private set; }
    public string RemoteWritesJson { get; private set; } = "[]";
    public string SettlementEffectsJson { get; private set; } = "[]";
    public string Actor { get; private set; } = "";
    public DateTimeOffset CapturedAt { get; private set; }
}
