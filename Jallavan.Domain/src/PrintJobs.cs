/*
 * Declares printer roles, print job types, and separate state sets for jobs, attempts and print
 * mutations. Of the two state sets, only the attempt states include EXPIRED.
 */
namespace Jallavan.Domain;

public enum PrinterRole { RECEIPT_PRINTER, WEBSHOP_ORDER_PRINTER, LABEL_PRINTER }
public enum PrintJobType { ORIGINAL_RECEIPT, REPRINT_RECEIPT }
public enum PrintJobState { PENDING, PROCESSING, COMPLETED, FAILED, CANCELLED }
public enum PrintAttemptState { PROCESSING, COMPLETED, FAILED, EXPIRED }
public enum PrintMutationKind { REQUESTED, CLAIMED, CLAIM_EXPIRED, FAILED, COMPLETED }
