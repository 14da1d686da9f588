/*
 * Declares four payment methods and two payment statuses, COMPLETED and PENDING.
 */
namespace Jallavan.Domain;

public enum PaymentMethod { CASH, CARD, TRANSFER, VOUCHER }
public enum PaymentStatus { COMPLETED, PENDING }
