/*
 * Lists seven product fields that can be observed globally, from NAME to AGE_RESTRICTED.
 */
namespace Jallavan.Domain;

public enum GlobalObservedField
{
    NAME,
    AMOUNT,
    UNIT,
    BRAND,
    MANUFACTURER,
    DRS_APPLICABLE,
    AGE_RESTRICTED
}
