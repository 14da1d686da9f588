/*
 * Declares seven peripheral operation kinds, test prints among them, and three operation statuses.
 */
namespace Jallavan.Domain;

public enum PeripheralOperationKind
{
    RECEIPT_TEST_PRINT,
    LABEL_TEST_PRINT,
    LABEL_PRINT,
    CASH_DRAWER_TEST,
    AUTO_CASH_DRAWER,
    AUTO_RECEIPT_PRINT,
    RECEIPT_REPRINT
}

public enum PeripheralOperationStatus { PENDING, SUCCEEDED, FAILED }
