/*
 * Declares return enums: line type, settlement direction and state, transaction type and status,
 * reason codes and mutation kinds.
 */
namespace Jallavan.Domain;

public enum ReturnLineType { RETURN }
public enum ReturnSettlementDirection { CUSTOMER_PAYS, STORE_REFUNDS }
public enum ReturnSettlementState { NO_PAYMENT_REQUIRED, COMPLETED }
/// <summary>
/// The four members cover each pairing of a return or an exchange with having or not having a
/// receipt.
/// </summary>
public enum ReturnTransactionType
{
    RETURN_WITH_RECEIPT,
    EXCHANGE_WITH_RECEIPT,
    RETURN_WITHOUT_RECEIPT,
    EXCHANGE_WITHOUT_RECEIPT
}

public enum ReturnTransactionStatus { COMMITTED }

public enum ReturnReasonCode { CHANGED_MIND, DAMAGED, WRONG_PRODUCT, QUALITY_ISSUE, OTHER }

public enum ReturnMutationKind
{
    RETURN_COMMITTED,
    ENTITLEMENT_CONSUMED,
    PORTION_ALLOCATED,
    DRS_CREDITED,
    NEW_MERCHANDISE,
    PROMOTION_CONSUMED,
    SETTLEMENT_RECORDED,
    APPROVED,
    DOCUMENT_CREATED
}
