/*
 * Immutable records that carry lot expiry readings and the inputs for disposing of or adjusting
 * lot stock, with no logic of their own.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

/// <summary>
/// AdvisoryId and AdvisoryStatus are nullable, so an item can be listed with no advisory attached.
/// </summary>
public sealed record ExpiringStockItem(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    Guid LotId,
    DateOnly ExpiryDate,
    int DaysUntilExpiry,
    decimal RemainingQuantity,
    ExpiryWarningBand Band,
    Guid AuthorityEpochId,
    Guid? AdvisoryId,
    CommercialAdvisoryStatus? AdvisoryStatus);

/// <summary>
/// SourceAdvisoryId may be omitted, in which case it is null.
/// </summary>
public sealed record DisposeExpiredLotCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    Guid LotId,
    decimal Quantity,
    Guid OperationId,
    LotActor Actor,
    string Reason,
    Guid? SourceAdvisoryId = null);

/// <summary>
/// Record equality compares Allocations by list reference, not by its contents.
/// </summary>
public sealed record ApplyLotAdjustmentCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    InventoryDirection Direction,
    decimal Quantity,
    IReadOnlyList<LotAdjustmentAllocation> Allocations,
    Guid OperationId,
    LotActor Actor,
    string Reason,
    DateTimeOffset EffectiveAt);
