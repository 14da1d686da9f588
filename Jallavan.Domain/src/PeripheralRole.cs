/*
 * Lists nine roles a peripheral can fill, from RECEIPT_PRINTER to YZ_DISPLAY.
 */
namespace Jallavan.Domain;

public enum PeripheralRole
{
    RECEIPT_PRINTER,
    LABEL_PRINTER,
    CASH_DRAWER,
    BARCODE_SCANNER,
    PAYMENT_TERMINAL,
    CUSTOMER_DISPLAY,
    RECEIPT_PRINTER_DRAWER,
    SCALE,
    YZ_DISPLAY
}
