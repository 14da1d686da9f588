/*
 * Declares lot effect types and their sources, whether an effect lands on a lot or on unlotted
 * stock, and lot reconciliation outcomes.
 */
namespace Jallavan.Domain;

/// <summary>
/// Every member ends in _IN or _OUT, so the direction of an effect can be read from its name.
/// </summary>
public enum LotEffectType
{
    BASELINE_IN,
    RECEIVING_IN,
    SALE_OUT,
    RETURN_IN,
    EXCHANGE_RETURN_IN,
    EXCHANGE_SALE_OUT,
    ADJUSTMENT_IN,
    ADJUSTMENT_OUT,
    STOCKTAKE_CORRECTION_IN,
    STOCKTAKE_CORRECTION_OUT,
    EXPIRY_DISPOSAL_OUT,
    TRANSFER_OUT,
    TRANSFER_IN
}

public enum LotEffectSourceType
{
    BASELINE,
    SALE_LINE,
    RETURN_LINE,
    EXCHANGE_NEW_LINE,
    RECEIVING_LINE,
    MANUAL_ADJUSTMENT,
    STOCKTAKE_LINE,
    EXPIRY_DISPOSAL,
    TRANSFER_DISPATCH_LINE,
    TRANSFER_RECEIPT_LINE
}

public enum LotEffectTarget { LOT, UNLOTTED }
public enum LotReconciliationStatus
{
    MATCH,
    NOT_MANAGED,
    NEEDS_BASELINE,
    LOT_LEDGER_MISMATCH,
    UNLOTTED_LEDGER_MISMATCH,
    PRODUCT_PARTITION_MISMATCH,
    INVALID_HISTORY
}
