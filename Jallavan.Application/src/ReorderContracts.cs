/*
 * Defines reorder enums for velocity eligibility, trend, urgency, observation date source,
 * observation freshness and purchase cost comparability. Freshness separates stale data that stays
 * visible from stale data that is excluded.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public enum ReorderVelocityState { ELIGIBLE, INSUFFICIENT_HISTORY }
public enum ReorderTrendState { STABLE, INCREASING, DECREASING, INSUFFICIENT_DATA }
public enum ReorderUrgency { NONE, NORMAL, HIGH, CRITICAL }
public enum ObservationDateSource { RECEIVING_DATE, DOCUMENT_DATE, FINALIZED_AT }
public enum ObservationFreshness { FRESH, STALE_VISIBLE, STALE_EXCLUDED }
public enum PurchaseCostComparability { COMPARABLE, UNKNOWN_PACKAGE_MULTIPLIER, MISSING_BRUTTO_COST, INVALID_QUANTITY, CURRENCY_UNSUPPORTED, COMMERCIAL_CONFLICT }
