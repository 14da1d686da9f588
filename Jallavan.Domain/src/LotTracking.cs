/*
 * Models per-store, per-product lot tracking: an authority row holding a state and the current
 * epoch, epochs that snapshot the inventory balance when they open, lots, and running quantities
 * per lot and for stock without a lot. Quantities change through the two projections' Apply
 * methods, which return the before and after quantities and a ledger sequence. A LotQuantityEffect
 * records one such change and rejects any whose numbers do not add up. Epochs and projections copy
 * their tenant, store and product from the authority, lot or epoch they are built from, which
 * keeps those ids aligned.
 */
namespace Jallavan.Domain;

public sealed class LotAuthority : Entity
{
    private LotAuthority() { }

    /// <summary>
    /// New authorities start at NEEDS_BASELINE unless a state is given, and any empty id throws.
    /// </summary>
    public LotAuthority(Guid tenantId, Guid storeId, Guid productId, LotAuthorityState state = LotAuthorityState.NEEDS_BASELINE)
    {
        if (tenantId == Guid.Empty || storeId == Guid.Empty || productId == Guid.Empty) throw new ArgumentException();
        TenantId = tenantId; StoreId = storeId; ProductId = productId; State = state;
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public LotAuthorityState State { get; private set; }
    public Guid? CurrentEpochId { get; private set; }
    public Guid? CurrentBaselineOperationId { get; private set; }
    public long Version { get; private set; } = 1;
    public LotReconciliationStatus? LastReconciliationStatus { get; private set; }
    public DateTimeOffset? LastReconciledAtUtc { get; private set; }

    /// <summary>
    /// Points the authority at a new epoch and baseline operation and sets ACTIVE. Neither id is
    /// checked, and any earlier epoch id is overwritten.
    /// </summary>
    public void Activate(Guid epochId, Guid operationId)
    {
        CurrentEpochId = epochId; CurrentBaselineOperationId = operationId;
        State = LotAuthorityState.ACTIVE; Touch();
    }

    /// <summary>
    /// Sets any state with no transition check and leaves CurrentEpochId and the baseline id as
    /// they were.
    /// </summary>
    public void Mark(LotAuthorityState state) { State = state; Touch(); }

    /// <summary>
    /// Keeps only the latest result and time; earlier ones are overwritten.
    /// </summary>
    public void Reconciled(LotReconciliationStatus status, DateTimeOffset at)
    {
        LastReconciliationStatus = status; LastReconciledAtUtc = Guard.Utc(at); Touch();
    }
}

public sealed class LotAuthorityEpoch : Entity
{
    private LotAuthorityEpoch() { }

    /// <summary>
    /// The balance quantity must be non-negative. The balance version and inventory epoch id are
    /// stored as given, and together they record which inventory state this epoch started from.
    /// PriorEpochId, when set, links back to the epoch before this one.
    /// </summary>
    public LotAuthorityEpoch(LotAuthority authority, LotEpochKind kind, Guid inventoryEpochId, decimal balanceQuantity, long balanceVersion, Guid operationId, string actor, string reason, DateTimeOffset at, Guid? priorEpochId)
    {
        InventoryQuantity.ValidateNonNegative(balanceQuantity);
        TenantId = authority.TenantId; StoreId = authority.StoreId; ProductId = authority.ProductId; Kind = kind;
        InventoryTrackingEpochId = inventoryEpochId; BalanceQuantitySnapshot = balanceQuantity; BalanceVersionSnapshot = balanceVersion;
        OperationId = operationId; Actor = Guard.Text(actor); Reason = Guard.Text(reason, 1000); EffectiveAtUtc = Guard.Utc(at); PriorEpochId = priorEpochId;
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public LotEpochKind Kind { get; private set; }
    /// <summary>
    /// The constructor does not set this, so a new epoch holds the enum's default value until
    /// Close.
    /// </summary>
    public LotEpochStatus Status { get; private set; }
    public Guid InventoryTrackingEpochId { get; private set; }
    public decimal BalanceQuantitySnapshot { get; private set; }
    public long BalanceVersionSnapshot { get; private set; }
    public Guid OperationId { get; private set; }
    public string Actor { get; private set; } = ""; public string Reason { get; private set; } = "";
    public DateTimeOffset EffectiveAtUtc { get; private set; }
    public DateTimeOffset? ClosedAtUtc { get; private set; }
    public Guid? PriorEpochId { get; private set; }

    /// <summary>
    /// Closing twice does nothing, because the early return keeps the first ClosedAtUtc.
    /// </summary>
    public void Close(DateTimeOffset at)
    {
        if (Status == LotEpochStatus.CLOSED) return;
        Status = LotEpochStatus.CLOSED; ClosedAtUtc = Guard.Utc(at); Touch();
    }
}

public sealed class InventoryLot : Entity
{
    private InventoryLot() { }

    /// <summary>
    /// The caller supplies the id rather than having one generated. Like tenant, store and product,
    /// it must not be empty.
    /// </summary>
    public InventoryLot(Guid id, Guid tenantId, Guid storeId, Guid productId, InventoryLotSource source, DateOnly? expiryDate, string? supplierLotNumber, Guid? receivedLotId, Guid operationId, string actor)
    {
        if (id == Guid.Empty || tenantId == Guid.Empty || storeId == Guid.Empty || productId == Guid.Empty) throw new ArgumentException();
        Id = id; TenantId = tenantId; StoreId = storeId; ProductId = productId; Source = source;
        // The expiry date is optional and unchecked, and the supplier lot number passes through
        // Guard.OptionalText with a 256-character limit.
        ExpiryDate = expiryDate; SupplierLotNumber = Guard.OptionalText(supplierLotNumber, 256);
        ReceivedLotId = receivedLotId; CreateOperationId = operationId; CreatedBy = Guard.Text(actor);
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public InventoryLotSource Source { get; private set; }
    public DateOnly? ExpiryDate { get; private set; }
    public string? SupplierLotNumber { get; private set; }
    public Guid? ReceivedLotId { get; private set; }
    public Guid CreateOperationId { get; private set; }
    public string CreatedBy { get; private set; } = "";
    public bool Blocked { get; private set; }
    public string? BlockReason { get; private set; }

    /// <summary>
    /// Blocking again overwrites the reason, and nothing here clears Blocked.
    /// </summary>
    public void Block(string reason) { Blocked = true; BlockReason = Guard.Text(reason, 1000); Touch(); }
}

public sealed class LotProjection : Entity
{
    private LotProjection() { }

    /// <summary>
    /// Ties one lot to one authority epoch with a non-negative starting quantity. Tenant, store and
    /// product come from the lot, and the epoch id comes from the epoch.
    /// </summary>
    public LotProjection(InventoryLot lot, LotAuthorityEpoch epoch, decimal quantity)
    {
        InventoryQuantity.ValidateNonNegative(quantity);
        TenantId = lot.TenantId; StoreId = lot.StoreId; ProductId = lot.ProductId;
        LotId = lot.Id; AuthorityEpochId = epoch.Id; RemainingQuantity = quantity;
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid LotId { get; private set; }
    public Guid AuthorityEpochId { get; private set; }
    public decimal RemainingQuantity { get; private set; }
    public long LedgerSequence { get; private set; }
    public long Version { get; private set; } = 1;

    /// <summary>
    /// Adds the quantity for IN and subtracts it otherwise, then refuses a negative result before
    /// changing anything. Example: with 10 remaining, OUT 4 returns (10, 6, 1) on the first call,
    /// since LedgerSequence starts at 0; OUT 12 throws and leaves both 10 and the sequence
    /// untouched. The tuple matches the before, after and sequence values that LotQuantityEffect
    /// takes.
    /// </summary>
    public (decimal Before, decimal After, long Sequence) Apply(InventoryDirection direction, decimal quantity)
    {
        InventoryQuantity.ValidatePositive(quantity);
        var before = RemainingQuantity;
        var after = direction == InventoryDirection.IN ? before + quantity : before - quantity;
        if (after < 0) throw new InvalidOperationException("INSUFFICIENT_LOT_QUANTITY");
        RemainingQuantity = after; LedgerSequence++; Touch();
        return (before, after, LedgerSequence);
    }
}

public sealed class UnlottedProjection : Entity
{
    private UnlottedProjection() { }

    /// <summary>
    /// Same shape as LotProjection but for stock with no lot, so it is keyed by epoch alone and
    /// takes its ids from the epoch.
    /// </summary>
    public UnlottedProjection(LotAuthorityEpoch epoch, decimal quantity)
    {
        InventoryQuantity.ValidateNonNegative(quantity);
        TenantId = epoch.TenantId; StoreId = epoch.StoreId; ProductId = epoch.ProductId;
        AuthorityEpochId = epoch.Id; RemainingQuantity = quantity;
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid AuthorityEpochId { get; private set; }
    public decimal RemainingQuantity { get; private set; }
    public long LedgerSequence { get; private set; }
    public long Version { get; private set; } = 1;

    /// <summary>
    /// Same arithmetic as LotProjection.Apply with its own error code. Example: with 5 remaining
    /// and LedgerSequence at n, IN 3 returns (5, 8, n+1).
    /// </summary>
    public (decimal Before, decimal After, long Sequence) Apply(InventoryDirection direction, decimal quantity)
    {
        InventoryQuantity.ValidatePositive(quantity);
        var before = RemainingQuantity;
        var after = direction == InventoryDirection.IN ? before + quantity : before - quantity;
        if (after < 0) throw new InvalidOperationException("INSUFFICIENT_UNLOTTED_QUANTITY");
        RemainingQuantity = after; LedgerSequence++; Touch();
        return (before, after, LedgerSequence);
    }
}

public sealed class LotQuantityEffect : Entity
{
    private LotQuantityEffect() { }

    /// <summary>
    /// Builds an immutable ledger row, since nothing after the constructor can set its properties.
    /// </summary>
    public LotQuantityEffect(Guid tenantId, Guid storeId, Guid productId, Guid epochId, LotEffectTarget target, Guid? lotId, long sequence, LotEffectType type, InventoryDirection direction, decimal quantity, decimal before, decimal after, LotEffectSourceType sourceType, Guid sourceEntityId, Guid? sourceLineId, Guid operationId, string effectKey, string actor, DateTimeOffset at, string? evidence)
    {
        InventoryQuantity.ValidatePositive(quantity);
        // Because && binds tighter than ||, each clause is tested on its own. After must equal
        // before plus or minus the quantity for the direction and must not be negative; LOT
        // targets need a lot id, and UNLOTTED ones must not have one. Example: OUT 4 from 10
        // passes only when after is 6.
        if (direction == InventoryDirection.IN && after != before + quantity || direction == InventoryDirection.OUT && after != before - quantity || after < 0 || target == LotEffectTarget.LOT && !lotId.HasValue || target == LotEffectTarget.UNLOTTED && lotId.HasValue) throw new InvalidOperationException("Invalid Lot effect arithmetic.");
        TenantId = tenantId; StoreId = storeId; ProductId = productId; AuthorityEpochId = epochId; Target = target; LotId = lotId;
        LedgerSequence = sequence; Type = type; Direction = direction; Quantity = quantity; BeforeQuantity = before; AfterQuantity = after;
        SourceType = sourceType; SourceEntityId = sourceEntityId; SourceLineId = sourceLineId; OperationId = operationId;
        // The effect key is limited to 300 characters, and the evidence, which may be null, to
        // 2000.
        EffectKey = Guard.Text(effectKey, 300); Actor = Guard.Text(actor); OccurredAtUtc = Guard.Utc(at); Evidence = Guard.OptionalText(evidence, 2000);
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid AuthorityEpochId { get; private set; }
    public LotEffectTarget Target { get; private set; }
    public Guid? LotId { get; private set; }
    public long LedgerSequence { get; private set; }
    public LotEffectType Type { get; private set; }
    public InventoryDirection Direction { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal BeforeQuantity { get; private set; }
    public decimal AfterQuantity { get; private set; }
    public LotEffectSourceType SourceType { get; private set; }
    public Guid SourceEntityId { get; private set; }
    public Guid? SourceLineId { get; private set; }
    public Guid OperationId { get; private set; }
    public string EffectKey { get; private set; } = "";
    public string Actor { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
    public string? Evidence { get; private set; }
}
