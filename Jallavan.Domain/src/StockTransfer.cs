/*
 * Declares stock transfer lot event types, six transfer statuses and seven mutation actions.
 */
namespace Jallavan.Domain;

public enum StockTransferLotEventType { DISPATCH, RECEIPT }
public enum StockTransferStatus { DRAFT, SUBMITTED, DISPATCHED, PARTIALLY_RECEIVED, COMPLETED, CANCELLED }
public enum StockTransferMutationAction
{
    CREATED,
    LINE_ADDED,
    LINE_CHANGED,
    SUBMITTED,
    DISPATCHED,
    RECEIVED,
    CANCELLED
}
