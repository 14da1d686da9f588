/*
 * Enumerates margin outcomes, including unknown or stale cost, currency mismatch and a zero
 * selling price.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum MarginState { UNKNOWN_COST, NORMAL, BELOW_TARGET, ZERO_MARGIN, NEGATIVE_MARGIN, CURRENCY_MISMATCH, STALE_COST, ZERO_SELLING_PRICE }
