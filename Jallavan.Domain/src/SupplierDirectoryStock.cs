/*
 * Declares supplier contact roles, the provenance of supplier mappings, and eight mapping mutation
 * actions.
 */
namespace Jallavan.Domain;

public enum SupplierContactRole { GENERAL, SALES, ORDERING, ACCOUNTING, SUPPORT_RETURNS }

public enum SupplierMappingProvenance { MANUAL_MANAGER, REVIEWED_IMPORT, FUTURE_RECEIVING, FUTURE_DOCUMENT, MIGRATION }

public enum SupplierMappingMutationAction { CREATED, CONFIRMED, EVIDENCE_UPDATED, RELINKED, RETIRED, PREFERRED_SET, PREFERRED_CLEARED, REVIEW_DECIDED }
