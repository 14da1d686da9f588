/*
 * Declares plain enumerations for supplier, sync and web order values. No member has an explicit
 * value, so each takes its position from zero, and reordering or inserting members shifts the
 * numbers of those after it.
 */
namespace Jallavan.Domain;

/// <summary>
/// OPEN is 0, so a field of this type that is never assigned reads as OPEN.
/// </summary>
public enum SupplierReviewState {
    OPEN,
    MAP_TO_EXISTING_PRODUCT,
    KEEP_UNMAPPED,
    DISMISSED,
    PRODUCT_REVIEW_REQUIRED
}

public enum SupplierStatus { ACTIVE, INACTIVE, ARCHIVED }
public enum SupplierMutationAction { CREATED, UPDATED, ACTIVATED, DEACTIVATED, ARCHIVED }
public enum SupplierMappingStatus { ACTIVE, REVIEW_REQUIRED, RETIRED }
public enum VerificationState { UNVERIFIED, REVIEWED, VERIFIED }
public enum UnlottedSalePolicy { ALLOW_AFTER_KNOWN_LOTS, BLOCK_IF_KNOWN_LOTS_INSUFFICIENT }
public enum SyncConflictState { OPEN, RESOLVED }
public enum SyncConflictKind { INVENTORY_INVARIANT, DISTRIBUTED_INVENTORY_OVERDRAW, CASH_SESSION_INVALID, PRODUCT_AUTHORITY, IMMUTABLE_EVIDENCE, CAUSAL_DEPENDENCY }
public enum SyncMutationOutcome { APPLIED, REPLAYED, REJECTED, CONFLICT }

public enum WebReservationState { ACTIVE, CONSUMED, RELEASED }
public enum WebDeliveryState { RECEIVED, APPLIED, REPLAYED, REJECTED }
public enum WebDeliverySource { WEBHOOK, POLL, BOOTSTRAP }
/// <summary>
/// Numbered RECEIVED = 0 through REFUNDED = 7; CONFLICT is 6.
/// </summary>
public enum WebOrderState { RECEIVED, ACCEPTED, PICKING, READY, COMPLETED, CANCELLED, CONFLICT, REFUNDED }
public enum WebPaymentState { COD_COLLECTION_REQUIRED, PREPAID_VERIFIED, PAYMENT_REVIEW_REQUIRED }
