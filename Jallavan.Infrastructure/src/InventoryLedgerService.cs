using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Manual stock change for one product in one store. OperationId keeps a repeated request from
/// being applied twice. ResolveShortageId and LotAllocations are optional and default to null;
/// Origin is the device that sent it, recorded on the PRODUCT_INVENTORY change.
/// </summary>
public sealed record ManualAdjustmentCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    InventoryDirection Direction,
    decimal Quantity,
    InventoryAdjustmentReason Reason,
    string Actor,
    PlatformRole ActorRole,
    Guid OperationId,
    DateTimeOffset EffectiveAt,
    string? Note = null,
    Guid? ResolveShortageId = null,
    IReadOnlyList<LotAdjustmentAllocation>? LotAllocations = null,
    DeviceScope? Origin = null);

/// <summary>
/// Switches a product's tracking mode, recording PhysicalQuantity as the counted stock.
/// </summary>
public sealed record RebaselineInventoryCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    InventoryTrackingMode NewMode,
    decimal PhysicalQuantity,
    string Actor,
    PlatformRole ActorRole,
    string Reason,
    Guid OperationId,
    DateTimeOffset EffectiveAt);

/// <summary>
/// Resolves a recorded shortage; StocktakeSessionId and ManualAdjustmentId are optional links.
/// </summary>
public sealed record ResolveInventoryShortageCommand(
    Guid TenantId,
    Guid ShortageId,
    InventoryShortageResolutionState State,
    string Actor,
    PlatformRole ActorRole,
    string Reason,
    Guid OperationId,
    Guid? StocktakeSessionId = null,
    Guid? ManualAdjustmentId = null);
