/*
 * Immutable records: one requests moving a web order to a target state, the other pages and
 * filters observed orders.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record TransitionWebOrderCommand(
    Guid TenantId,
    Guid OrderId,
    WebOrderState TargetState,
    Guid OperationId,
    string Actor,
    DateTimeOffset OccurredAt,
    Guid? StoreId = null,
    long? ExpectedVersion = null,
    bool EnforceOperationalPath = false);

/// <summary>
/// Every filter is optional and defaults to null.
/// </summary>
public sealed record WebOrderObservationQuery(
    string? Cursor = null,
    int? PageSize = null,
    string? State = null,
    string? Search = null);
