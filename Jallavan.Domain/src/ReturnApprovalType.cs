/*
 * Declares ReturnApprovalType, whose only value is NO_RECEIPT_VALUE.
 */
namespace Jallavan.Domain;

public enum ReturnApprovalType { NO_RECEIPT_VALUE }
