/*
 * Immutable records that describe an offline inventory adjustment, a product's
 * quantity-and-version anchor, a single queued operation and per-state queue counts; they hold
 * data only and have no logic of their own.
 */
namespace Jallavan.Application;

public sealed record OfflineInventoryAdjustmentContract(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    Guid ProductId,
    Guid OperationId,
    decimal Delta,
    string Reason,
    string Note,
    DateTimeOffset OccurredAtUtc);

public sealed record OfflineInventoryAnchor(Guid ProductId, decimal Quantity, long Version);

public sealed record OfflineQueueItem(
    Guid Id,
    Guid OperationId,
    OfflineOperationKind Kind,
    OfflineQueueState State,
    int AttemptCount,
    DateTimeOffset CreatedAtUtc,
    DateTimeOffset? NextAttemptAtUtc,
    string? ErrorCode,
    string? CorrelationId);

/// <summary>
/// Abandoned and RemediationBlocked default to zero, so callers that pass only the first seven
/// values still compile and report those two counts as zero.
/// </summary>
public sealed record OfflineQueueSummary(
    int Pending,
    int RetryDelayed,
    int AuthBlocked,
    int Conflicts,
    int Rejected,
    int Accepted,
    DateTimeOffset? OldestPendingAtUtc,
    int Abandoned = 0,
    int RemediationBlocked = 0);
