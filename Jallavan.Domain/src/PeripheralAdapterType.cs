/*
 * Lists four peripheral adapter types, DEFERRED among them.
 */
namespace Jallavan.Domain;

public enum PeripheralAdapterType
{
    WINDOWS_PRINT_QUEUE,
    HID_KEYBOARD,
    RECEIPT_PRINTER_DRAWER,
    DEFERRED
}
