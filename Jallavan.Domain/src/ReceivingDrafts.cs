/*
 * Models the editable side of goods receiving: a draft header, its lines, lots per line, and a
 * per-store counter for receipt numbers. A draft moves between review states until Finalize stores
 * the GoodsReceiving id and closes it; Cancel also closes it. Once a draft is closed, every draft
 * mutator throws through EnsureEditable. Lines hold raw and accepted versions of supplier data,
 * quantities and prices, plus a product resolution whose presence drives the line's review state.
 * Lots record a positive quantity, with an optional supplier lot number and expiry date, against
 * one line.
 */
using System.Linq;

namespace Jallavan.Domain;

public sealed class ReceivingDraft : Entity
{
    public string Currency { get; private set; } = "HUF";
    public string CreatedBy { get; private set; } = "";
    public long Version { get; private set; } = 1;

    private ReceivingDraft() { }
    public ReceivingDraft(Guid tenantId, Guid storeId, ReceivingSourceType sourceType,
        Guid operationId, string actor, DateTimeOffset createdAt, Guid? assetId = null)
    {
        // Tenant, store and operation ids must be non-empty. Supplier and document header stay
        // empty until SetHeader fills them.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || operationId == Guid.Empty) throw new ArgumentException();
        TenantId = tenantId; StoreId = storeId; SourceType = sourceType; CreateOperationId = operationId;
        CreatedBy = Guard.Text(actor, 256); CreatedAtUtc = Guard.Utc(createdAt); PrimaryAssetId = assetId;
        Currency = "HUF";
    }

    public Guid TenantId { get; private set; } public Guid StoreId { get; private set; }
    public ReceivingSourceType SourceType { get; private set; } public ReceivingDraftStatus Status { get; private set; }
    public Guid? SupplierId { get; private set; } public string? SourceSupplierText { get; private set; }
    public ReceivingDocumentType? DocumentType { get; private set; }
    public string? DocumentReferenceRaw { get; private set; }
    public string? DocumentReference { get; private set; }
    public string? DocumentReferenceKey { get; private set; }
    public DateOnly? DocumentDate { get; private set; }
    public DateOnly? ReceivingDate { get; private set; }
    public Guid? PrimaryAssetId { get; private set; }
    public Guid CreateOperationId { get; private set; } public Guid? GoodsReceivingId { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }

    public void SetHeader(Guid? supplierId, string? supplierText, ReceivingDocumentType? type,
        string? rawReference, string? acceptedReference, DateOnly? documentDate, DateOnly? receivingDate, string currency)
    {
        EnsureEditable();
        SupplierId = supplierId;
        SourceSupplierText = Guard.OptionalText(supplierText, 500);
        DocumentType = type;
        DocumentReferenceRaw = Guard.OptionalText(rawReference, 256);
        DocumentReference = Guard.OptionalText(acceptedReference, 256);
        // The key is built from acceptedReference as passed, not from the guarded value: it is
        // trimmed, upper-cased and stripped of everything but letters and digits. For example, "
        // inv-12/a " gives "INV12A". A null accepted reference clears the key.
        DocumentReferenceKey = acceptedReference is null ? null : NormalizeReference(acceptedReference);
        DocumentDate = documentDate;
        ReceivingDate = receivingDate;
        // Currency goes through Guard.Text with a limit of 3 and is stored upper-cased, so "eur"
        // is kept as "EUR".
        Currency = Guard.Text(currency, 3).ToUpperInvariant();
        // Editing a READY draft sends it back to REVIEW_REQUIRED, so Ready must be called again
        // before Finalize accepts it. Other open statuses are left as they are.
        if (Status == ReceivingDraftStatus.READY) Status = ReceivingDraftStatus.REVIEW_REQUIRED;
        Touch();
    }
    public void RequireReview() { EnsureEditable(); Status = ReceivingDraftStatus.REVIEW_REQUIRED; Touch(); }
    /// <summary>
    /// Ready can be reached from any open status; no check on the header or the lines is made here.
    /// </summary>
    public void Ready() { EnsureEditable(); Status = ReceivingDraftStatus.READY; Touch(); }
    public void Finalize(Guid receivingId)
    { EnsureEditable(); if (Status != ReceivingDraftStatus.READY) throw new InvalidOperationException("DRAFT_NOT_READY");
        GoodsReceivingId = receivingId; Status = ReceivingDraftStatus.FINALIZED; Touch(); }
    public void Cancel() { EnsureEditable(); Status = ReceivingDraftStatus.CANCELLED; Touch(); }
    /// <summary>
    /// The closed states are FINALIZED and CANCELLED. Every mutator on the draft calls this first,
    /// so a closed draft rejects all further changes.
    /// </summary>
    public void EnsureEditable() { if (Status is ReceivingDraftStatus.FINALIZED or ReceivingDraftStatus.CANCELLED) throw new InvalidOperationException("Receiving Draft is closed."); }
    /// <summary>
    /// char.IsLetterOrDigit also keeps non-ASCII letters, so "Szla-ő 7" becomes "SZLAŐ7";
    /// punctuation and spaces anywhere in the string are dropped.
    /// </summary>
    public static string NormalizeReference(string value) => new(value.Trim().ToUpperInvariant().Where(char.IsLetterOrDigit).ToArray());
}

public sealed class ReceivingDraftLine : Entity
{
    public string SourceLineKey { get; private set; } = "";
    public long Version { get; private set; } = 1;

    private ReceivingDraftLine() { }
    public ReceivingDraftLine(ReceivingDraft draft, string sourceLineKey, ReceivingEvidenceProvenance provenance,
        ReceivingLineClassification rawClassification, ReceivingLineClassification acceptedClassification)
    {
        // The line takes its tenant and draft id from the draft; the draft's status is not checked
        // here.
        TenantId = draft.TenantId; DraftId = draft.Id; SourceLineKey = Guard.Text(sourceLineKey, 256);
        Provenance = provenance; RawClassification = rawClassification; AcceptedClassification = acceptedClassification;
    }

    public Guid TenantId { get; private set; } public Guid DraftId { get; private set; }
    public ReceivingEvidenceProvenance Provenance { get; private set; }
    public ReceivingLineClassification RawClassification { get; private set; }
    public ReceivingLineClassification AcceptedClassification { get; private set; }
    public string? SupplierItemCodeRaw { get; private set; } public string? SupplierItemCode { get; private set; }
    public string? SupplierDescriptionRaw { get; private set; } public string? SupplierDescription { get; private set; }
    public string? BarcodeRaw { get; private set; } public string? Barcode { get; private set; }
    public decimal? SupplierQuantity { get; private set; } public string? SupplierUnit { get; private set; }
    public decimal? PackageMultiplier { get; private set; } public decimal? DocumentMerchandiseQuantity { get; private set; }
    public decimal? AcceptedPhysicalQuantity { get; private set; } public decimal? AcceptedSellableQuantity { get; private set; }
    public decimal? NetUnit { get; private set; } public decimal? NetTotal { get; private set; }
    public decimal? VatRate { get; private set; } public decimal? VatTotal { get; private set; }
    public decimal? BruttoUnit { get; private set; } public decimal? BruttoTotal { get; private set; }
    public decimal? SuggestedRetailBrutto { get; private set; } public bool? DrsEvidence { get; private set; }
    public Guid? MappingId { get; private set; } public long? MappingVersion { get; private set; }
    public Guid? HistoricalProductId { get; private set; } public Guid? ProductId { get; private set; }
    public InventoryTrackingMode? TrackingModeSnapshot { get; private set; }
    public Guid? InventoryPolicyId { get; private set; } public long? InventoryPolicyVersion { get; private set; }
    public ReceivingReviewState ReviewState { get; private set; }
    public string? ConflictEvidence { get; private set; } public string? DiscrepancyReason { get; private set; }
    public void Accept(string? itemRaw, string? item, string? descriptionRaw, string? description, string? barcodeRaw,
        string? barcode, decimal? supplierQty, string? supplierUnit, decimal? multiplier, decimal? documentQty,
        decimal? physicalQty, decimal? sellableQty, decimal? netUnit, decimal? netTotal, decimal? vatRate,
        decimal? vatTotal, decimal? bruttoUnit, decimal? bruttoTotal, decimal? suggestedRetail, bool? drs, string? discrepancyReason)
    {
        // Each quantity except the sellable one goes through ValidatePositive when present. The
        // sellable quantity goes through ValidateNonNegative, so zero sellable units is allowed.
        ValidateQty(supplierQty); ValidateQty(multiplier); ValidateQty(documentQty); ValidateQty(physicalQty);
        if (sellableQty is not null) InventoryQuantity.ValidateNonNegative(sellableQty.Value);
        // Sellable may not exceed physical when both are given. For example, physical 10 with
        // sellable 12 throws, while sellable 10 or 0 passes; if either value is null, the check is
        // skipped.
        if (sellableQty > physicalQty && sellableQty.HasValue && physicalQty.HasValue) throw new InvalidOperationException("Sellable quantity exceeds physical quantity.");
        // All supplied fields replace the previous ones, including with null. Classification,
        // resolution and review state are not touched by Accept.
        SupplierItemCodeRaw = Guard.OptionalText(itemRaw, 256); SupplierItemCode = Guard.OptionalText(item, 256);
        SupplierDescriptionRaw = Guard.OptionalText(descriptionRaw, 1000);
        SupplierDescription = Guard.OptionalText(description, 1000);
        BarcodeRaw = Guard.OptionalText(barcodeRaw, 256); Barcode = Guard.OptionalText(barcode, 256);
        SupplierQuantity = supplierQty; SupplierUnit = Guard.OptionalText(supplierUnit, 128);
        PackageMultiplier = multiplier; DocumentMerchandiseQuantity = documentQty;
        AcceptedPhysicalQuantity = physicalQty; AcceptedSellableQuantity = sellableQty; NetUnit = netUnit;
        NetTotal = netTotal; VatRate = vatRate; VatTotal = vatTotal; BruttoUnit = bruttoUnit; BruttoTotal = bruttoTotal;
        SuggestedRetailBrutto = suggestedRetail; DrsEvidence = drs;
        DiscrepancyReason = Guard.OptionalText(discrepancyReason, 1000); Touch();
    }
    public void Classify(ReceivingLineClassification value)
    {
        // Any non-merchandise class drops the product mapping and counts as resolved. Merchandise
        // without a product becomes UNRESOLVED. Merchandise that already has a product keeps its
        // current review state.
        AcceptedClassification = value;
        if (value != ReceivingLineClassification.MERCHANDISE)
        {
            MappingId = null; MappingVersion = null; HistoricalProductId = null; ProductId = null;
            ReviewState = ReceivingReviewState.RESOLVED;
        }
        else if (ProductId is null) ReviewState = ReceivingReviewState.UNRESOLVED;
        Touch();
    }
    public void Resolve(Guid mappingId, long mappingVersion, Guid historicalProductId, Guid operationalProductId,
        InventoryTrackingMode mode, Guid? policyId, long? policyVersion, string? conflicts, bool acknowledged)
    {
        // Records the chosen mapping and products together with the tracking mode and policy in
        // force. The line counts as RESOLVED only when acknowledged is true; otherwise it stays
        // UNRESOLVED, with the conflict text kept as evidence.
        MappingId = mappingId; MappingVersion = mappingVersion; HistoricalProductId = historicalProductId;
        ProductId = operationalProductId; TrackingModeSnapshot = mode; InventoryPolicyId = policyId;
        InventoryPolicyVersion = policyVersion; ConflictEvidence = Guard.OptionalText(conflicts, 8000);
        ReviewState = acknowledged ? ReceivingReviewState.RESOLVED : ReceivingReviewState.UNRESOLVED; Touch();
    }
    public void InvalidateResolution(string reason)
    {
        // Clears every resolution field and marks the line UNRESOLVED. The reason is stored in
        // ConflictEvidence, replacing any earlier conflict text.
        MappingId = null; MappingVersion = null; HistoricalProductId = null; ProductId = null;
        TrackingModeSnapshot = null; InventoryPolicyId = null; InventoryPolicyVersion = null;
        ReviewState = ReceivingReviewState.UNRESOLVED;
        ConflictEvidence = Guard.OptionalText(reason, 8000); Touch();
    }
    /// <summary>
    /// Null means the quantity wasn't supplied, and it is then not validated.
    /// </summary>
    static void ValidateQty(decimal? value) { if (value is not null) InventoryQuantity.ValidatePositive(value.Value); }
}

public sealed class ReceivingDraftLot : Entity
{
    public string Actor { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private ReceivingDraftLot() { }
    public ReceivingDraftLot(ReceivingDraftLine line, decimal quantity, string? supplierLotNumber,
        DateOnly? expiryDate, ReceivingEvidenceProvenance provenance, string actor)
    {
        // A lot's quantity must pass ValidatePositive; its tenant and line id are taken from the
        // line.
        InventoryQuantity.ValidatePositive(quantity);
        TenantId = line.TenantId; DraftLineId = line.Id; Quantity = quantity;
        SupplierLotNumber = Guard.OptionalText(supplierLotNumber, 256); ExpiryDate = expiryDate;
        Provenance = provenance; Actor = Guard.Text(actor, 256);
    }
    public Guid TenantId { get; private set; } public Guid DraftLineId { get; private set; }
    public decimal Quantity { get; private set; } public string? SupplierLotNumber { get; private set; }
    public DateOnly? ExpiryDate { get; private set; } public ReceivingEvidenceProvenance Provenance { get; private set; }
}

public sealed class ReceivingNumberSequence : Entity
{
    private ReceivingNumberSequence() { }
    /// <summary>
    /// One counter per tenant and store; neither id is checked for being empty.
    /// </summary>
    public ReceivingNumberSequence(Guid tenantId, Guid storeId) { TenantId = tenantId; StoreId = storeId; }
    public Guid TenantId { get; private set; } public Guid StoreId { get; private set; } public long LastValue { get; private set; }
    /// <summary>
    /// LastValue starts at 0, so the first call returns 1, then 2, and so on. Each call raises the
    /// value by one before returning it.
    /// </summary>
    public long Next() { LastValue++; return LastValue; }
}
