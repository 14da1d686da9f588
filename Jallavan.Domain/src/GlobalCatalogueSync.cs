/*
 * Declares three global catalogue change kinds and two delivery outcomes, APPLIED and CONFLICT.
 */
namespace Jallavan.Domain;

public enum GlobalCatalogueChangeKind { PRODUCT_UPSERT, BARCODE_UPSERT, BARCODE_RETIRED }
public enum GlobalCatalogueDeliveryOutcome { APPLIED, CONFLICT }
