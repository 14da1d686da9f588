/*
 * Declares enums for commercial advisories and their policies: stale handling, threshold mode,
 * reference strategy, cost basis, advisory type, severity, status and the policy and advisory
 * mutation actions.
 */
namespace Jallavan.Domain;

public enum CommercialStaleBehavior { EXCLUDE, VISIBLE, ALLOW_FOR_MARGIN }
public enum CommercialThresholdMode { BOTH, EITHER }
public enum CommercialReferenceStrategy { PREFERRED_MAPPING, LATEST_SUPPLIER_USED }
public enum CommercialCostBasis { LATEST_COMPARABLE_RECEIVING_COST, PREFERRED_SUPPLIER_LATEST_COST, PRODUCT_CURRENT_COST, EXPLICIT_RECEIVING_LINE }
public enum CommercialAdvisoryType { CHEAPER_SUPPLIER, MARGIN_BELOW_TARGET, NEGATIVE_MARGIN, PURCHASE_COST_INCREASED, REORDER_SUGGESTION, EXPIRY_WARNING, PROCUREMENT_OPPORTUNITY, LOW_MARGIN, IMPORTED_SKU_RECONCILIATION }
/// <summary>
/// Severity has seven values with no explicit numbers, so each takes its declaration position: INFO
/// is 0 and RISK is 6.
/// </summary>
public enum CommercialAdvisorySeverity { INFO, WARNING, HIGH, CRITICAL, INFORMATION, ATTENTION, RISK }
public enum CommercialAdvisoryStatus { ACTIVE, DISMISSED, OBSOLETE, OPEN }
public enum CommercialPolicyMutationAction { CREATED, UPDATED, RESET_TO_DEFAULT }
public enum CommercialAdvisoryMutationAction { CREATED, DISMISSED, OBSOLETED, REPLACED, DISMISS, REOPEN, OBSOLETE }
