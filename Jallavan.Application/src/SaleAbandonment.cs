/*
 * Records for abandoning a sale: the request, a server proof of the sale's record counts, and a
 * plan of the before and after states abandonment applies.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// Disposition is written to JSON as its enum member name.
/// </summary>
public sealed record SaleAbandonmentRequest(
    Guid RemediationOperationId,
    SaleAbandonmentTarget Target,
    [property: JsonConverter(typeof(JsonStringEnumConverter))] HistoricalSaleDisposition Disposition,
    string Reason,
    string EvidenceReference,
    string Actor,
    string OperatorAttestation);

/// <summary>
/// Deserialization fails if the check time or any count is missing, so zero counts must be sent
/// explicitly.
/// </summary>
public sealed record SaleAbandonmentServerProof(
    Guid SaleId,
    Guid OriginalOperationId,
    Guid TenantId,
    Guid StoreId,
    [property: JsonRequired] DateTimeOffset CheckedAtUtc,
    string EvidenceReference,
    [property: JsonRequired] int Sales,
    [property: JsonRequired] int Payments,
    [property: JsonRequired] int Receipts,
    [property: JsonRequired] int InventoryMovements
)
{
    public Guid? ProofRequestId { get; init; }

    public DateTimeOffset? ValidUntilUtc { get; init; }
}

/// <summary>
/// By default the plan moves sale and outbox to ABANDONED and conflicts to RESOLVED_ABANDONED, with
/// zero financial and inventory effect.
/// </summary>
public sealed record SaleAbandonmentPlan(
    SaleAbandonmentRequest Request,
    Guid OutboxId,
    string BeforeSaleState,
    string BeforeOutboxState,
    string ErrorCode,
    string CorrelationId,
    IReadOnlyList<Guid> OpenConflictIds,
    string AfterSaleState = "ABANDONED",
    int FinancialEffect = 0,
    int InventoryEffect = 0,
    string AfterOutboxState = "ABANDONED",
    string AfterConflictState = "RESOLVED_ABANDONED");
