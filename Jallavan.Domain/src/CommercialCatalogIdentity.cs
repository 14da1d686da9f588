/*
 * Declares catalog identity enums: product and publication status, legacy identifier kinds, seed
 * conflict state, review state, observation value types, record status, relationship decisions and
 * decision actions.
 */
namespace Jallavan.Domain;

public enum ProductStatus { ACTIVE, INACTIVE, MERGED, TOMBSTONED }
public enum PublicationState { NOT_PUBLISHED, READY, PUBLISHED }
public enum LegacyKind { CENTRAL_PRODUCT_ID, EAN, WOO_PRODUCT_ID, WOO_VARIATION_ID, WOO_SKU, EXTERNAL_SALE_ID, DEVICE_ID }
public enum SeedConflictState { NONE, BARCODE_CONFLICT }
public enum ReviewState { OPEN, LINKED, MERGED, KEEP_SEPARATE, DISMISSED }
public enum ObservationValueType { TEXT, DECIMAL, BOOLEAN }
public enum RecordStatus { ACTIVE, INACTIVE }
public enum RelationshipDecision { SAME_PRODUCT, KEEP_SEPARATE }
public enum DecisionAction { LINK, UNLINK, MERGE, SPLIT, KEEP_SEPARATE, DISMISS }
