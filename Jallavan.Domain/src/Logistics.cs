/*
 * Defines the persisted records for goods receiving and product identity. A receiving's lines are
 * copied from draft lines, and each MERCHANDISE line can back stock lots whose remaining quantity
 * starts at the received amount. Receiving and draft changes are logged as append-style mutation
 * rows. Product identity work is kept in separate records: possible-duplicate reviews that are
 * decided once, merge relations with a validity window that can be ended, and decision audits that
 * store before and after state. Barcode pairs are stored in a fixed order, carry aggregate counts
 * that are overwritten as a whole, and have per-contributor observations that point to them by Id.
 */
using System.Security.Cryptography;

namespace Jallavan.Domain;

/// <summary>
/// Frozen copy of one accepted draft line on a goods receiving. Every value except the snapshot
/// text is copied from the draft line as it stands when this constructor runs, so later edits to
/// the draft do not reach it.
/// </summary>
public sealed class GoodsReceivingLine : Entity
{
    /// <summary>
    /// Being private, this constructor leaves the copying constructor below as the only public way
    /// to build a line.
    /// </summary>
    private GoodsReceivingLine()
    {
    }

    public GoodsReceivingLine(GoodsReceiving receiving, ReceivingDraftLine line, string productSnapshot)
    {
        // Tenant and receiving identity come from the receiving, not from the draft line, while
        // SourceDraftLineId keeps the link back to the line the values were copied from.
        TenantId = receiving.TenantId; ReceivingId = receiving.Id; SourceDraftLineId = line.Id;
        Classification = line.AcceptedClassification; SupplierItemCode = line.SupplierItemCode;
        SupplierDescription = line.SupplierDescription; SupplierBarcode = line.Barcode;
        MappingId = line.MappingId; MappingVersion = line.MappingVersion;
        HistoricalProductId = line.HistoricalProductId; ProductId = line.ProductId;
        // The product snapshot is the only text argument here that passes through Guard.Text, with
        // a limit of 2000; the other strings are taken from the draft line unchanged.
        ProductSnapshot = Guard.Text(productSnapshot, 2000);
        SupplierQuantity = line.SupplierQuantity;
        SupplierUnit = line.SupplierUnit;
        PackageMultiplier = line.PackageMultiplier;
        // The draft line's DocumentMerchandiseQuantity is stored under the shorter name
        // DocumentQuantity.
        DocumentQuantity = line.DocumentMerchandiseQuantity;
        AcceptedPhysicalQuantity = line.AcceptedPhysicalQuantity;
        AcceptedSellableQuantity = line.AcceptedSellableQuantity;
        NetUnit = line.NetUnit;
        NetTotal = line.NetTotal;
        VatRate = line.VatRate;
        VatTotal = line.VatTotal;
        BruttoUnit = line.BruttoUnit;
        BruttoTotal = line.BruttoTotal;
        SuggestedRetailBrutto = line.SuggestedRetailBrutto;
        DrsEvidence = line.DrsEvidence;
        DiscrepancyReason = line.DiscrepancyReason;
        Provenance = line.Provenance;
    }

    public Guid TenantId { get; private set; }
    public Guid ReceivingId { get; private set; }
    public Guid SourceDraftLineId { get; private set; }
    public ReceivingLineClassification Classification { get; private set; }
    public string SupplierItemCode { get; private set; } = null!;
    public string SupplierDescription { get; private set; } = null!;
    public string? SupplierBarcode { get; private set; }
    public Guid? MappingId { get; private set; }
    public long? MappingVersion { get; private set; }
    public Guid? HistoricalProductId { get; private set; }
    public Guid? ProductId { get; private set; }
    public string ProductSnapshot { get; private set; } = "";
    public decimal? SupplierQuantity { get; private set; }
    public string? SupplierUnit { get; private set; }
    public decimal? PackageMultiplier { get; private set; }
    public decimal? DocumentQuantity { get; private set; }
    public decimal? AcceptedPhysicalQuantity { get; private set; }
    public decimal? AcceptedSellableQuantity { get; private set; }
    public decimal? NetUnit { get; private set; }
    public decimal? NetTotal { get; private set; }
    public decimal? VatRate { get; private set; }
    public decimal? VatTotal { get; private set; }
    public decimal? BruttoUnit { get; private set; }
    public decimal? BruttoTotal { get; private set; }
    public decimal? SuggestedRetailBrutto { get; private set; }
    public bool? DrsEvidence { get; private set; }
    public string? DiscrepancyReason { get; private set; }
    public ReceivingEvidenceProvenance Provenance { get; private set; }
}
/// <summary>
/// Stock lot for one product in one store, created from a receiving line and one draft lot entry.
/// </summary>
public sealed class ReceivedLot : Entity
{
    private ReceivedLot()
    {
    }

    public ReceivedLot(
        GoodsReceiving receiving,
        GoodsReceivingLine line,
        Guid productId,
        Guid? supplierId,
        ReceivingDraftLot lot,
        DateTimeOffset createdAt)
    {
        // Only MERCHANDISE receiving lines may create stock lots; any other classification throws
        // before any field is set.
        if (line.Classification != ReceivingLineClassification.MERCHANDISE)
        {
            throw new InvalidOperationException();
        }

        // Tenant and store are taken from the receiving, so a lot always belongs to the same scope
        // as its receiving.
        TenantId = receiving.TenantId;
        StoreId = receiving.StoreId;
        ProductId = productId;
        ReceivingId = receiving.Id;
        ReceivingLineId = line.Id;
        SupplierId = supplierId;
        SupplierLotNumber = lot.SupplierLotNumber;
        ExpiryDate = lot.ExpiryDate;
        // Received and remaining quantity both start at the draft lot quantity. A lot of 12
        // therefore starts with ReceivedQuantity 12 and RemainingQuantity 12.
        ReceivedQuantity = lot.Quantity;
        RemainingQuantity = lot.Quantity;
        // New lots always start with INITIAL_ONLY authority over their remaining quantity.
        Authority = LotRemainingAuthority.INITIAL_ONLY;
        CreatedAtUtc = Guard.Utc(createdAt);
    }

    /// <summary>
    /// Starts at 1 for a new lot; Status is never set in this class, so it keeps the enum's default
    /// value.
    /// </summary>
    public long Version { get; private set; } = 1;
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid ReceivingId { get; private set; }
    public Guid ReceivingLineId { get; private set; }
    public Guid? SupplierId { get; private set; }
    public string? SupplierLotNumber { get; private set; }
    public DateOnly? ExpiryDate { get; private set; }
    public decimal ReceivedQuantity { get; private set; }
    public decimal RemainingQuantity { get; private set; }
    public LotRemainingAuthority Authority { get; private set; }
    public ReceivedLotStatus Status { get; private set; }
    public DateTimeOffset CreatedAtUtc { get; private set; }
}


/// <summary>
/// Audit row for an action on a finished goods receiving, carrying the operation id, the actor, the
/// actor's role and free-text evidence.
/// </summary>
public sealed class ReceivingMutation : Entity
{
    private ReceivingMutation()
    {
    }

    public ReceivingMutation(GoodsReceiving receiving, Guid operationId, ReceivingMutationAction action, string actor, PlatformRole role, string evidence, DateTimeOffset at)
    {
        // This comparison relies on the PlatformRole enum order: any role numerically below
        // STAFF is refused before the audit row is built.
        if (role < PlatformRole.STAFF)
        {
            throw new UnauthorizedAccessException();
        }

        // Store scope comes from the receiving, so the row is filed under the same tenant and
        // store as the receiving it describes.
        TenantId = receiving.TenantId;
        StoreId = receiving.StoreId;
        ReceivingId = receiving.Id;
        OperationId = operationId;
        Action = action;
        Actor = Guard.Text(actor, 256);
        ActorRole = role;
        // Evidence text may be up to 8000 characters, while the actor name is held to 256.
        Evidence = Guard.Text(evidence, 8000);
        OccurredAt = Guard.Utc(at);
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ReceivingId { get; private set; }
    public Guid OperationId { get; private set; }
    public ReceivingMutationAction Action { get; private set; }
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public string Evidence { get; private set; } = "";
    public DateTimeOffset OccurredAt { get; private set; }
}
/// <summary>
/// Audit row for an action on a receiving draft. No role threshold is applied here; the role is
/// stored as given.
/// </summary>
public sealed class ReceivingDraftMutation : Entity
{
    private ReceivingDraftMutation()
    {
    }

    public ReceivingDraftMutation(ReceivingDraft draft, Guid operationId, DraftMutationAction action, string actor, PlatformRole role, string contextFingerprint, string evidence, DateTimeOffset at)
    {
        TenantId = draft.TenantId;
        DraftId = draft.Id;
        OperationId = operationId;
        Action = action;
        Actor = Guard.Text(actor, 256);
        ActorRole = role;
        // The context fingerprint goes through Guard.Text with a limit of 64 characters.
        ContextFingerprint = Guard.Text(contextFingerprint, 64);
        Evidence = Guard.Text(evidence, 8000);
        OccurredAt = Guard.Utc(at);
    }

    public Guid TenantId { get; private set; }
    public Guid DraftId { get; private set; }
    public Guid OperationId { get; private set; }
    public DraftMutationAction Action { get; private set; }
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public string ContextFingerprint { get; private set; } = "";
    public string Evidence { get; private set; } = "";
    public DateTimeOffset OccurredAt { get; private set; }
}

/// <summary>
/// Candidate pair of tenant products that may be duplicates, with a match score and a single later
/// decision.
/// </summary>
public sealed class PossibleDuplicateReview : Entity
{
    private PossibleDuplicateReview()
    {
    }

    public PossibleDuplicateReview(
        Tenant tenant,
        TenantProduct first,
        TenantProduct second,
        string evidenceFingerprint,
        decimal score,
        string evidence,
        string conflicts,
        long evidenceVersion)
    {
        // Both products must belong to the tenant that files the review.
        Guard.Scope(tenant.Id, first.TenantId);
        Guard.Scope(tenant.Id, second.TenantId);
        // Rejects a product paired with itself, a score outside 0 to 1 inclusive (1.2 throws, 1
        // passes) and an evidence version below 1.
        if (first.Id == second.Id || score is < 0 or > 1 || evidenceVersion < 1)
        {
            throw new ArgumentException("Invalid duplicate review.");
        }

        TenantId = tenant.Id;
        // The pair is stored in Guid order whichever way it is passed in, so (X, Y) and (Y, X)
        // give the same FirstProductId and SecondProductId. If first.Id sorts after second.Id, the
        // two are swapped.
        FirstProductId = first.Id.CompareTo(second.Id) < 0 ? first.Id : second.Id;
        SecondProductId = first.Id.CompareTo(second.Id) < 0 ? second.Id : first.Id;
        EvidenceFingerprint = Guard.Text(evidenceFingerprint, 128);
        Score = score;
        Evidence = Guard.Text(evidence, 4000);
        // An empty conflicts string is stored as the JSON-style empty array "[]" instead of being
        // passed to Guard.Text.
        Conflicts = conflicts.Length == 0 ? "[]" : Guard.Text(conflicts, 4000);
        EvidenceVersion = evidenceVersion;
    }

    public Guid TenantId { get; private set; }
    public Guid FirstProductId { get; private set; }
    public Guid SecondProductId { get; private set; }
    public string EvidenceFingerprint { get; private set; } = "";
    public decimal Score { get; private set; }
    public string Evidence { get; private set; } = "";
    public string Conflicts { get; private set; } = "";
    /// <summary>
    /// Version starts at 1 for a new review; State is not set by the constructor, so it keeps the
    /// enum's default value.
    /// </summary>
    public long Version { get; private set; } = 1;
    public long EvidenceVersion { get; private set; }
    public ReviewState State { get; private set; }
    public string? DecidedByActor { get; private set; }
    public DateTimeOffset? DecidedAt { get; private set; }

    public void Decide(ReviewState state, string actor, DateTimeOffset at)
    {
        // A review is decided once: only an OPEN review can change, and only to a non-OPEN
        // state, so a second decision or a reset to pending throws.
        if (State != ReviewState.OPEN || state == ReviewState.OPEN)
        {
            throw new InvalidOperationException("Review is not decidable.");
        }

        // State, actor and time are set together, so a decided review always records who decided
        // it and when.
        State = state;
        DecidedByActor = Guard.Text(actor, 256);
        DecidedAt = Guard.Utc(at);
        Touch();
    }
}
/// <summary>
/// Records that a source product was merged into a survivor product, from ValidFrom until the
/// relation is ended.
/// </summary>
public sealed class ProductMergeRelation : Entity
{
    private ProductMergeRelation()
    {
    }

    public ProductMergeRelation(Tenant tenant, TenantProduct source, TenantProduct survivor, Guid operationId, DateTimeOffset at)
    {
        Guard.Scope(tenant.Id, source.TenantId);
        Guard.Scope(tenant.Id, survivor.TenantId);
        // A product cannot be merged into itself; both products must also be in the tenant's
        // scope.
        if (source.Id == survivor.Id)
        {
            throw new ArgumentException("Self merge forbidden.");
        }

        TenantId = tenant.Id;
        SourceProductId = source.Id;
        SurvivorProductId = survivor.Id;
        StartOperationId = operationId;
        ValidFrom = Guard.Utc(at);
    }

    public Guid TenantId { get; private set; }
    public Guid SourceProductId { get; private set; }
    public Guid SurvivorProductId { get; private set; }
    public Guid StartOperationId { get; private set; }
    public Guid? EndOperationId { get; private set; }
    public DateTimeOffset ValidFrom { get; private set; }
    public DateTimeOffset? ValidUntil { get; private set; }
    public RecordStatus Status { get; private set; }

    /// <summary>
    /// Closes the relation by stamping the ending operation and time and setting Status to
    /// INACTIVE.
    /// </summary>
    public void End(Guid operationId, DateTimeOffset at)
    {
        // Ending works only on an ACTIVE relation and not at a time before ValidFrom. An end time
        // equal to ValidFrom is allowed; with ValidFrom at 10:00, an end at 09:59 throws.
        if (Status != RecordStatus.ACTIVE || at < ValidFrom)
        {
            throw new InvalidOperationException("Merge relation is not active.");
        }

        EndOperationId = operationId;
        ValidUntil = Guard.Utc(at);
        Status = RecordStatus.INACTIVE;
        Touch();
    }
}
/// <summary>
/// Audit entry for one product decision, keeping the reason, the evidence and the before and after
/// state text of the affected products.
/// </summary>
public sealed class ProductDecisionAudit : Entity
{
    private ProductDecisionAudit()
    {
    }

    public ProductDecisionAudit(Tenant tenant, Guid operationId, string actorReference, DecisionAction action, Guid? sourceProductId, Guid? targetProductId, string? barcode, string reason, string evidenceAndConflicts, string beforeState, string afterState, DateTimeOffset occurredAt)
    {
        TenantId = tenant.Id;
        OperationId = operationId;
        ActorReference = Guard.Text(actorReference, 256);
        Action = action;
        SourceProductId = sourceProductId;
        TargetProductId = targetProductId;
        // Barcode is optional and goes through Guard.OptionalText; every other text field goes
        // through Guard.Text.
        Barcode = Guard.OptionalText(barcode, 256);
        Reason = Guard.Text(reason, 1000);
        EvidenceAndConflicts = Guard.Text(evidenceAndConflicts, 8000);
        BeforeState = Guard.Text(beforeState, 8000);
        AfterState = Guard.Text(afterState, 8000);
        OccurredAt = Guard.Utc(occurredAt);
    }

    public Guid TenantId { get; private set; }
    public Guid OperationId { get; private set; }
    public string ActorReference { get; private set; } = "";
    public DecisionAction Action { get; private set; }
    public Guid? SourceProductId { get; private set; }
    public Guid? TargetProductId { get; private set; }
    public string? Barcode { get; private set; }
    public string Reason { get; private set; } = "";
    public string EvidenceAndConflicts { get; private set; } = "";
    public string BeforeState { get; private set; } = "";
    public string AfterState { get; private set; } = "";
    public DateTimeOffset OccurredAt { get; private set; }
}
/// <summary>
/// Relationship between two distinct barcodes, with aggregated same-product and keep-separate
/// counts.
/// </summary>
public sealed class GlobalBarcodeRelationship : Entity
{
    private GlobalBarcodeRelationship()
    {
    }

    public GlobalBarcodeRelationship(string barcodeA, string barcodeB)
    {
        (barcodeA, barcodeB) = (Guard.Text(barcodeA, 256), Guard.Text(barcodeB, 256));
        // Equality is checked on the values Guard.Text returned, not on the raw arguments.
        if (barcodeA == barcodeB)
        {
            throw new ArgumentException("Relationship requires two barcodes.");
        }

        (BarcodeA, BarcodeB) = string.CompareOrdinal(barcodeA, barcodeB) < 0 ? (barcodeA, barcodeB) : (barcodeB, barcodeA);
    }

    public string BarcodeA { get; private set; } = "";
    public string BarcodeB { get; private set; } = "";
    public int SameProductCount { get; private set; }
    public int KeepSeparateCount { get; private set; }
    public decimal Confidence { get; private set; }
    public VerificationState Verification { get; private set; }
    public long Version { get; private set; } = 1;

    /// <summary>
    /// Replaces the aggregate as a whole; the counts are overwritten, not added to. Zero counts are
    /// allowed, and confidence must lie between 0 and 1 inclusive, so ApplyAggregate(0, 0, 0,
    /// state) is accepted.
    /// </summary>
    public void ApplyAggregate(
        int same,
        int separate,
        decimal confidence,
        VerificationState verification)
    {
        if (same < 0 || separate < 0 || confidence is < 0 or > 1)
        {
            throw new ArgumentOutOfRangeException();
        }

        SameProductCount = same;
        KeepSeparateCount = separate;
        Confidence = confidence;
        Verification = verification;
        Touch();
    }
}

/// <summary>
/// One contributor's same-or-separate decision on a barcode relationship, linked to it only by
/// RelationshipId.
/// </summary>
public sealed class GlobalBarcodeRelationshipObservation : Entity
{
    private GlobalBarcodeRelationshipObservation()
    {
    }

    public GlobalBarcodeRelationshipObservation(
        GlobalBarcodeRelationship relationship,
        string contributorReference,
        RelationshipDecision decision,
        string provenance,
        DateTimeOffset observedAt)
    {
        // The relationship must already have its Id, because only that Id is copied here.
        RelationshipId = relationship.Id;
        ContributorReference = Guard.Text(contributorReference, 128);
        Decision = decision;
        // Provenance is limited to 500 characters and the contributor reference to 128.
        Provenance = Guard.Text(provenance, 500);
        ObservedAt = Guard.Utc(observedAt);
    }

    public Guid RelationshipId { get; private set; }
    public string ContributorReference { get; private set; } = "";
    public RelationshipDecision Decision { get; private set; }
    public string Provenance { get; private set; } = "";
    public DateTimeOffset ObservedAt { get; private set; }
}
