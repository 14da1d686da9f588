/*
 * Declares where an inventory lot comes from and whether its stock is resellable.
 */
namespace Jallavan.Domain;

public enum InventoryLotSource { RECEIVING, BASELINE_OBSERVED, ADJUSTMENT_OBSERVED, STOCKTAKE_OBSERVED, TRANSFER }

public enum InventoryDisposition { RESELLABLE, NON_SELLABLE }
