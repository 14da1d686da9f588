/*
 * Holds the finalized record of a goods receipt, built once from a draft that has reached READY.
 * The constructor copies the draft's tenant, store, source, document header, dates and currency as
 * a snapshot. It stores the caller's reference, sequence, supplier snapshot text, finalizing actor
 * and role, and the money totals. Every setter is private and no method changes the record
 * afterwards.
 */
namespace Jallavan.Domain;

public sealed class GoodsReceiving : Entity
{
    public string Reference { get; private set; } = "";
    public string SupplierSnapshot { get; private set; } = ""; public string Currency { get; private set; } = "";
    public string Actor { get; private set; } = "";

    private GoodsReceiving() { }
    public GoodsReceiving(ReceivingDraft draft, Supplier supplier, string reference, long sequence,
        string supplierSnapshot, Guid operationId, string actor, PlatformRole role, DateTimeOffset finalizedAt,
        decimal netTotal, decimal vatTotal, decimal bruttoTotal, decimal drsTotal, decimal discountTotal, decimal freightTotal, decimal otherTotal)
    {
        // Both checks must pass before anything is copied: the draft must be READY, and the
        // supplier must be the one on the draft. A draft with no SupplierId compares unequal to
        // any supplier.Id and so is rejected. Because ReceivingDraft.Finalize moves the draft out
        // of READY, this record has to be built before the draft is finalized.
        if (draft.Status != ReceivingDraftStatus.READY || supplier.Id != draft.SupplierId) throw new InvalidOperationException();
        TenantId = draft.TenantId; StoreId = draft.StoreId; SupplierId = supplier.Id; SourceDraftId = draft.Id;
        Reference = Guard.Text(reference, 100); Sequence = sequence; SupplierSnapshot = Guard.Text(supplierSnapshot, 2000);
        SourceType = draft.SourceType; DocumentType = draft.DocumentType; DocumentReference = draft.DocumentReference;
        DocumentReferenceKey = draft.DocumentReferenceKey; DocumentDate = draft.DocumentDate; ReceivingDate = draft.ReceivingDate;
        Currency = draft.Currency; FinalizationOperationId = operationId; Actor = Guard.Text(actor, 256);
        ActorRole = role; FinalizedAtUtc = Guard.Utc(finalizedAt);
        // The totals are stored as passed. Nothing here sums them from draft lines or checks that
        // net plus VAT equals brutto.
        NetTotal = netTotal; VatTotal = vatTotal; BruttoTotal = bruttoTotal; DrsTotal = drsTotal;
        DiscountTotal = discountTotal; FreightTotal = freightTotal; OtherChargeTotal = otherTotal;
    }

    public Guid TenantId { get; private set; } public Guid StoreId { get; private set; } public Guid SupplierId { get; private set; }
    public Guid SourceDraftId { get; private set; } public long Sequence { get; private set; }
    public ReceivingSourceType SourceType { get; private set; } public ReceivingDocumentType? DocumentType { get; private set; }
    public string? DocumentReference { get; private set; } public string? DocumentReferenceKey { get; private set; }
    public DateOnly? DocumentDate { get; private set; } public DateOnly? ReceivingDate { get; private set; }
    public Guid FinalizationOperationId { get; private set; } public PlatformRole ActorRole { get; private set; }
    public DateTimeOffset FinalizedAtUtc { get; private set; }
    public decimal NetTotal { get; private set; } public decimal VatTotal { get; private set; } public decimal BruttoTotal { get; private set; }
    public decimal DrsTotal { get; private set; } public decimal DiscountTotal { get; private set; } public decimal FreightTotal { get; private set; }
    public decimal OtherChargeTotal { get; private set; }
}
