/*
 * Declares CashMovementType, whose two values separate cash put in from cash taken out.
 */
namespace Jallavan.Domain;

public enum CashMovementType { CASH_IN, CASH_OUT }
