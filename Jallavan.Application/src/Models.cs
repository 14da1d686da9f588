/*
 * Defines two enums: three supplier conflict severities and four supplier review decisions.
 */
namespace Jallavan.Application;

public enum SupplierConflictSeverity
{
    INFO,
    WARNING,
    CRITICAL,
}

public enum SupplierReviewDecision
{
    MAP_TO_EXISTING_PRODUCT,
    KEEP_UNMAPPED,
    DISMISS,
    PRODUCT_REVIEW_REQUIRED,
}
