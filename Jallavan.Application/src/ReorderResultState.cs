/*
 * Lists reorder outcomes: a suggested order, no order needed, or states such as unknown stock or
 * lead time, a needed supplier selection, and disabled or inactive products.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum ReorderResultState
{
    SUGGEST_ORDER,
    NO_ORDER_NEEDED,
    INSUFFICIENT_HISTORY,
    STOCK_UNKNOWN,
    STOCK_NOT_INITIALIZED,
    LEAD_TIME_UNKNOWN,
    PACKAGE_REVIEW_REQUIRED,
    SUPPLIER_SELECTION_REQUIRED,
    NO_ELIGIBLE_SUPPLIER,
    PRODUCT_DISABLED,
    PRODUCT_INACTIVE
}
