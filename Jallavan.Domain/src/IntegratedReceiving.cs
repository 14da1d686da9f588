/*
 * Declares the purchase order and receiving enums: order status, source, submission channel and
 * mutation actions; draft status, source type, document type, evidence provenance, review state
 * and line classification; allocation source, reconciliation status, lot status and recognition
 * job status.
 */
namespace Jallavan.Domain;

public enum PurchaseOrderStatus { DRAFT, READY, SUBMITTED, PARTIALLY_RECEIVED, RECEIVED, CLOSED, CANCELLED }
public enum PurchaseOrderSource { MANUAL, FROM_SUPPLIER_COMPARISON, SMART_REORDER, TEMPLATE, IMPORT }
public enum PurchaseOrderSubmissionChannel { MANUAL, EMAIL, SUPPLIER_PORTAL, SUPPLIER_API }
public enum ReceivingDraftStatus { DRAFT, REVIEW_REQUIRED, READY, FINALIZED, CANCELLED }
public enum ReceivingSourceType { MANUAL, ELECTRONIC_DOCUMENT, PAPER_IMAGE }
public enum ReceivingDocumentType { INVOICE, DELIVERY_NOTE, OTHER }
public enum ReceivingEvidenceProvenance { MANUAL, RECOGNITION, DOCUMENT, MAPPING }
public enum ReceivingReviewState { UNRESOLVED, RESOLVED, CONFLICT_ACKNOWLEDGED }
public enum ReceivingLineClassification { MERCHANDISE, DRS_DEPOSIT, DISCOUNT, FREIGHT_SERVICE, OTHER_CHARGE, INFORMATIONAL }
public enum PurchaseOrderAllocationSource { INTEGRATED_RECEIVING, POST_FINALIZATION_MATCH }
public enum PurchaseOrderReconciliationStatus { MATCH, QUANTITY_MISMATCH, STATUS_MISMATCH, INVALID_ALLOCATION, OVER_ALLOCATED }
/// <summary>
/// No numbers are assigned here, so each of the fourteen actions takes its position, from CREATED
/// as 0 to CANCELLED as 13. Inserting a member mid-list renumbers every member after it.
/// </summary>
public enum PurchaseOrderMutationAction
{
    CREATED,
    HEADER_UPDATED,
    LINE_ADDED,
    LINE_UPDATED,
    LINE_REMOVED,
    READY,
    SUBMITTED,
    SUPPLIER_REFERENCE_RECORDED,
    EXPECTED_DELIVERY_UPDATED,
    RECEIVING_ALLOCATED,
    PARTIALLY_RECEIVED,
    RECEIVED,
    CLOSED,
    CANCELLED
}
/// <summary>
/// ReceivingMutationAction, like ReceivedLotStatus below, has a single member.
/// </summary>
public enum ReceivingMutationAction { FINALIZED }
public enum DraftMutationAction { CREATED, HEADER_UPDATED, LINE_ADDED, LINE_UPDATED, LOT_ADDED, RECOGNITION_APPLIED, READY, CANCELLED, FINALIZED }
public enum ReceivedLotStatus { ACTIVE }
public enum RecognitionJobStatus { PENDING, RUNNING, COMPLETED, FAILED }
