using System;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Determinate epoch history for one inventory item.
/// </summary>
public sealed record InventoryEpochHistory(
    Guid EpochId,
    InventoryTrackingEpochKind Kind,
    InventoryTrackingEpochStatus Status,
    decimal BaselineQuantity,
    Guid? PriorEpochId,
    Guid? BaselineMovementId,
    DateTimeOffset EffectiveAt,
    DateTimeOffset? ClosedAt,
    int MovementCount);
