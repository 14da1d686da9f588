/*
 * Lists three purchasing scan outcomes: resolved, unknown barcode and supplier mapping required.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum PurchasingScanState
{
    RESOLVED,
    UNKNOWN_BARCODE,
    SUPPLIER_MAPPING_REQUIRED
}
