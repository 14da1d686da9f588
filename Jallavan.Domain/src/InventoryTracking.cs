/*
 * Declares four inventory tracking modes, including UNSET, and four reconciliation outcomes.
 */
namespace Jallavan.Domain;

public enum InventoryTrackingMode { NOT_TRACKED, TRACKED_ADVISORY, TRACKED_ENFORCED, UNSET }
public enum InventoryReconciliationStatus
{
    MATCH,
    MISMATCH,
    NOT_INITIALIZED,
    INVALID_HISTORY
}
