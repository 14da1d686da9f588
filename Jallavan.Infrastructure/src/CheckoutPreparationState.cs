/*
 * Two-state enum; READY is 0, so it is also the default value of an unset
 * CheckoutPreparationState.
 */
namespace Jallavan.Infrastructure;

public enum CheckoutPreparationState
{
    READY,
    RECONFIRM_REQUIRED
}
