/*
 * Declares whether rounding applies to cash payments only or to all payments.
 */
namespace Jallavan.Domain;

public enum RoundingApplicability { CASH_ONLY, ALL_PAYMENTS }
