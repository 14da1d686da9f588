/*
 * Declares cash-session enums: three statuses, six mutation kinds, and the direction and source of
 * settlement effects.
 */
namespace Jallavan.Domain;

public enum CashSessionStatus { OPEN, PENDING_VARIANCE_APPROVAL, CLOSED }
public enum CashSessionMutationKind { OPENED, CASH_IN_POSTED, CASH_OUT_POSTED, COUNT_CONFIRMED, VARIANCE_APPROVED, CLOSED }
public enum CashSettlementEffectDirection { IN, OUT }
public enum CashSettlementEffectSource { SALE_PAYMENT, RETURN_SETTLEMENT }
