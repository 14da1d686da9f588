/*
 * Declares inventory enums: movement direction with NONE, shortage resolution, tracking epoch kind
 * and status, adjustment reasons, and the origin of a movement.
 */
namespace Jallavan.Domain;

public enum InventoryDirection { NONE, IN, OUT }
public enum InventoryShortageResolutionState { ACKNOWLEDGED, RESOLVED }
public enum InventoryTrackingEpochKind { OPENING, REBASELINE }
public enum InventoryTrackingEpochStatus { ACTIVE, CLOSED }
public enum InventoryAdjustmentReason { STOCKTAKE_VARIANCE, DAMAGE, LOSS, EXPIRY, FOUND_STOCK, DATA_CORRECTION, OTHER }
public enum InventoryOrigin { MIGRATION, ONLINE_POS, OFFLINE_POS, WEBSHOP, MOBILE, STORE_ORDER, RECEIVING, ADJUSTMENT, TRANSFER }
