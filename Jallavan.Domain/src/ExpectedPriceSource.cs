/*
 * Lists five sources an expected price can come from, UNKNOWN included.
 */
namespace Jallavan.Domain;

public enum ExpectedPriceSource
{
    HISTORICAL_RECEIVING,
    MANUAL,
    SUPPLIER_QUOTE,
    LIVE_SUPPLIER_API,
    UNKNOWN
}
