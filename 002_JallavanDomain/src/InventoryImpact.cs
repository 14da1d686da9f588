namespace Jallavan.Domain;

/// <summary>
/// NONE is first, so an unassigned direction holds neither IN nor OUT.
/// </summary>
public enum InventoryDirection { NONE, IN, OUT }
public enum InventoryShortageResolutionState { ACKNOWLEDGED, RESOLVED }
public enum InventoryTrackingEpochKind { OPENING, REBASELINE }
public enum InventoryTrackingEpochStatus { ACTIVE, CLOSED }
public enum InventoryAdjustmentReason { STOCKTAKE_VARIANCE, DAMAGE, LOSS, EXPIRY, FOUND_STOCK, DATA_CORRECTION, OTHER }
public enum InventoryOrigin { MIGRATION, ONLINE_POS, OFFLINE_POS, WEBSHOP, MOBILE, STORE_ORDER, RECEIVING, ADJUSTMENT, TRANSFER }
/// <summary>
/// Movement types and source types are separate enums with different members, so adding a member to
/// one does not add it to the other.
/// </summary>
public enum InventoryMovementType
{
    OPENING_BALANCE,
    REBASELINE,
    SALE_OUT,
    RETURN_IN,
    EXCHANGE_RETURN_IN,
    EXCHANGE_SALE_OUT,
    ADJUSTMENT_IN,
    ADJUSTMENT_OUT,
    RECEIVING_IN,
    TRANSFER_OUT,
    TRANSFER_IN,
    WEB_ORDER_FULFILMENT_OUT
}
public enum InventorySourceType
{
    OPENING,
    REBASELINE,
    SALE_LINE,
    RETURN_DISPOSITION,
    EXCHANGE_NEW_LINE,
    STOCKTAKE_LINE,
    MANUAL_ADJUSTMENT,
    RECEIVING_LINE,
    TRANSFER_DISPATCH_LINE,
    TRANSFER_RECEIPT_LINE,
    WEB_ORDER_LINE
}
