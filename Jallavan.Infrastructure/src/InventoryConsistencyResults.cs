/*
 * Immutable result records for inventory reads: a balance snapshot with its version, a
 * reconciliation outcome with its supporting evidence, and one ledger-ordered history row per
 * movement.
 */
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed record InventoryBalanceResult(bool Initialized, decimal? Quantity, long? Version);
/// <summary>
/// Expected, Actual and Difference are nullable, so a reconciliation can carry a status and
/// evidence without any quantities.
/// </summary>
public sealed record InventoryReconciliationResult(
    InventoryReconciliationStatus Status,
    decimal? Expected,
    decimal? Actual,
    decimal? Difference,
    int MovementCount,
    string Evidence);
public sealed record InventoryHistoryEntry(
    Guid MovementId,
    InventoryMovementType Type,
    InventoryDirection Direction,
    decimal Quantity,
    decimal SignedEffect,
    decimal Before,
    decimal After,
    string SourceReference,
    DateTimeOffset OccurredAt,
    Guid TrackingEpochId,
    long LedgerSequence);
