/*
 * Models per-store, per-product stock and the records that document each change to it.
 * InventoryBalance holds the quantity and returns a before/after pair from Apply,
 * ApplyPhysicalPosSale or Rebaseline. InventoryMovement's constructor checks that such a pair
 * reconciles with its direction and type, then copies the balance's current epoch and ledger
 * sequence unless they are passed explicitly. A movement built right after Apply therefore records
 * the sequence number Apply just produced. InventoryShortage, the policy classes and the return
 * allocation hold related evidence, InventoryQuantity enforces sign and six-decimal scale on
 * quantities, and LotExpiryRules sorts expiry dates into warning bands.
 */
namespace Jallavan.Domain;

public enum InventoryMovementType
{
    OPENING_BALANCE,
    REBASELINE,
    STOCK_IN,
    SALE_OUT,
    RETURN_IN,
    VOID_SALE_IN,
    VOID_RETURN_OUT,
    EXCHANGE_SALE_OUT,
    EXCHANGE_RETURN_IN,
    RE_SALE_OUT,
    TRANSFER_OUT,
    TRANSFER_IN,
    VOID_TRANSFER_IN,
    VOID_TRANSFER_OUT,
    MANUAL_ADJUSTMENT,
    LOSS_OUT,
    ADJUSTMENT_IN,
    ADJUSTMENT_OUT,
    RECEIVING_IN,
    WEB_ORDER_FULFILMENT_OUT
}
public enum InventorySourceType
{
    OPENING_BASELINE,
    GOODS_RECEIPT,
    SALE_LINE,
    RETURN_LINE,
    EXCHANGE_INPUT_LINE,
    EXCHANGE_NEW_LINE,
    RE_SALE_LINE,
    TRANSFER,
    MANUAL_ADJUSTMENT,
    LOSS,
    OPENING,
    REBASELINE,
    RETURN_DISPOSITION,
    STOCKTAKE_LINE,
    RECEIVING_LINE,
    TRANSFER_DISPATCH_LINE,
    TRANSFER_RECEIPT_LINE,
    WEB_ORDER_LINE
}
/// <summary>
/// Holds one quantity per tenant, store and product. A balance built with the public constructor is
/// Initialized but has no tracking epoch, so Apply and ApplyPhysicalPosSale throw until
/// AttachOpeningEpoch or Rebaseline sets one.
/// </summary>
public sealed class InventoryBalance : Entity
{
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public decimal Quantity { get; private set; }
    public bool Initialized { get; private set; }
    public Guid? CurrentTrackingEpochId { get; private set; }
    public long LedgerSequence { get; private set; }
    public long Version { get; private set; } = 1;
    private InventoryBalance()
    {
    }

    /// <summary>
    /// Both store and product must carry the tenant's id. The opening quantity may be zero but not
    /// negative or finer than six decimals, and numbering starts at sequence 1.
    /// </summary>
    public InventoryBalance(Tenant tenant, Store store, TenantProduct product, decimal openingQuantity)
    {
        Guard.Scope(tenant.Id, store.TenantId);
        Guard.Scope(tenant.Id, product.TenantId);
        InventoryQuantity.ValidateNonNegative(openingQuantity);
        TenantId = tenant.Id;
        StoreId = store.Id;
        ProductId = product.Id;
        Quantity = openingQuantity;
        Initialized = true;
        LedgerSequence = 1;
    }

    /// <summary>
    /// Rejects an empty id, and also throws if any epoch is already attached, so this works at most
    /// once per balance. Sequence returns to 1 so the opening record is number 1 in the epoch.
    /// </summary>
    public void AttachOpeningEpoch(Guid epochId)
    {
        if (epochId == Guid.Empty || CurrentTrackingEpochId.HasValue)
        {
            throw new InvalidOperationException("Invalid opening epoch.");
        }

        CurrentTrackingEpochId = epochId;
        LedgerSequence = 1;
        Touch();
    }

    /// <summary>
    /// Unlike AttachOpeningEpoch, this may replace an existing epoch. The quantity is set outright
    /// rather than added, so a balance of 7 rebaselined to 10 returns (7, 10) and restarts sequence
    /// numbering at 1.
    /// </summary>
    public (decimal Before, decimal After) Rebaseline(Guid epochId, decimal quantity)
    {
        if (epochId == Guid.Empty)
        {
            throw new ArgumentException();
        }

        InventoryQuantity.ValidateNonNegative(quantity);
        var before = Quantity;
        Quantity = quantity;
        CurrentTrackingEpochId = epochId;
        LedgerSequence = 1;
        Initialized = true;
        Touch();
        return (before, quantity);
    }

    /// <summary>
    /// IN adds and OUT subtracts. Any other direction throws, as does a non-positive quantity or
    /// one finer than six decimals. On success, LedgerSequence goes up by exactly one.
    /// </summary>
    public (decimal Before, decimal After) Apply(InventoryDirection direction, decimal quantity)
    {
        if (CurrentTrackingEpochId is null)
        {
            throw new InvalidOperationException("Inventory Balance has no active tracking epoch.");
        }

        InventoryQuantity.ValidatePositive(quantity);
        var before = Quantity;
        var after = direction switch
        {
            InventoryDirection.IN => before + quantity,
            InventoryDirection.OUT => before - quantity,
            _ => throw new InvalidOperationException("Balance-changing movement requires IN or OUT.")
        };
        // A failed OUT throws before any field changes: with 3 on hand, OUT 5 raises
        // InsufficientInventoryException(product, 5, 3). The direction test lets an IN on an
        // already negative balance through, so -5 plus 1 is stored as -4.
        if (after < 0 && direction == InventoryDirection.OUT)
        {
            throw new InsufficientInventoryException(ProductId, quantity, before);
        }

        Quantity = after;
        LedgerSequence += 1;
        Touch();
        return (before, after);
    }

    /// <summary>
    /// Same steps as an OUT through Apply but with no floor: 2 on hand minus a sale of 5 stores -3.
    /// This matches the movement constructor, which allows negative results only for POS sale
    /// outflows.
    /// </summary>
    public (decimal Before, decimal After) ApplyPhysicalPosSale(decimal quantity)
    {
        if (CurrentTrackingEpochId is null)
        {
            throw new InvalidOperationException("Inventory Balance has no active tracking epoch.");
        }

        InventoryQuantity.ValidatePositive(quantity);
        var before = Quantity;
        var after = before - quantity;
        Quantity = after;
        LedgerSequence += 1;
        Touch();
        return (before, after);
    }
}
/// <summary>
/// A one-time snapshot of a single effect on a balance: all setters are private and only the
/// constructor assigns them. It carries the quantities before and after, the epoch and sequence,
/// and the source that caused it.
/// </summary>
public sealed class InventoryMovement : Entity
{
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid OriginalProductId { get; private set; }
    public Guid InventoryBalanceId { get; private set; }
    public Guid TrackingEpochId { get; private set; }
    public long LedgerSequence { get; private set; }
    public Guid? TerminalId { get; private set; }
    public InventoryMovementType Type { get; private set; }
    public InventoryDirection Direction { get; private set; }
    public decimal Quantity { get; private set; }
    public bool AffectsSellable { get; private set; }
    public InventoryOrigin Origin { get; private set; }
    public InventorySourceType SourceType { get; private set; }
    public Guid SourceEntityId { get; private set; }
    public Guid SourceTransactionId { get; private set; }
    public Guid OperationId { get; private set; }
    public string EffectKey { get; private set; } = string.Empty;
    public string SourceReference { get; private set; } = string.Empty;
    public DateTimeOffset OccurredAt { get; private set; }
    public decimal BeforeQuantity { get; private set; }
    public decimal AfterQuantity { get; private set; }
    public string Actor { get; private set; } = string.Empty;
    public string? Evidence { get; private set; }

    private InventoryMovement()
    {
    }

    public InventoryMovement(
        InventoryBalance balance,
        InventoryMovementType type,
        InventoryDirection direction,
        decimal quantity,
        bool affectsSellable,
        InventoryOrigin origin,
        InventorySourceType sourceType,
        Guid sourceEntityId,
        Guid sourceTransactionId,
        Guid operationId,
        string sourceReference,
        string actor,
        DateTimeOffset occurredAt,
        decimal before,
        decimal after,
        Guid originalProductId,
        Guid? terminalId = null,
        string? evidence = null,
        Guid? trackingEpochId = null,
        long? ledgerSequence = null)
    {
        // All three correlation ids must be non-empty. The terminal, evidence, epoch and sequence
        // parameters are optional.
        if (operationId == Guid.Empty || sourceEntityId == Guid.Empty || sourceTransactionId == Guid.Empty)
        {
            throw new ArgumentException();
        }
        // Baseline records may carry zero. They must be IN, must affect sellable stock, and must
        // end at exactly the given quantity. The before value is not checked, because a baseline
        // replaces the balance rather than adding to it.
        if (type is InventoryMovementType.OPENING_BALANCE or InventoryMovementType.REBASELINE)
        {
            InventoryQuantity.ValidateNonNegative(quantity);
            if (direction != InventoryDirection.IN || after != quantity || !affectsSellable)
            {
                throw new InvalidOperationException("Invalid Inventory baseline evidence.");
            }
        }
        else
        {
            InventoryQuantity.ValidatePositive(quantity);
        }

        // For every other sellable movement, after must equal before plus or minus quantity. For
        // example, 10 on hand with OUT 4 must report after as 6, or construction throws.
        if (affectsSellable && type is not (InventoryMovementType.OPENING_BALANCE or InventoryMovementType.REBASELINE))
        {
            if (direction == InventoryDirection.IN && after != before + quantity
                || direction == InventoryDirection.OUT && after != before - quantity)
            {
                throw new InvalidOperationException("Inventory before/after does not reconcile.");
            }

            // Only sale or exchange-sale outflows from an online or offline POS origin may leave
            // the balance below zero; every other outflow must keep it at zero or above.
            var physicalPosSale = type is InventoryMovementType.SALE_OUT or InventoryMovementType.EXCHANGE_SALE_OUT
                && origin is InventoryOrigin.ONLINE_POS or InventoryOrigin.OFFLINE_POS;
            if (after < 0 && !physicalPosSale && direction == InventoryDirection.OUT)
            {
                throw new InvalidOperationException("Only a physical POS Sale may create negative inventory.");
            }
        }
        else if (!affectsSellable)
        {
            if (direction != InventoryDirection.NONE || after != before)
            {
                throw new InvalidOperationException("Non-sellable evidence cannot change sellable Balance.");
            }
        }

        // Explicit epoch and sequence values take precedence over the balance's current ones. An
        // empty or missing epoch, or a sequence below 1, throws whichever source it came from.
        var resolvedEpochId = trackingEpochId ?? balance.CurrentTrackingEpochId;
        if (!resolvedEpochId.HasValue || resolvedEpochId == Guid.Empty)
        {
            throw new InvalidOperationException("Inventory Movement requires a tracking epoch.");
        }
        var resolvedSequence = ledgerSequence ?? balance.LedgerSequence;
        if (resolvedSequence < 1)
        {
            throw new InvalidOperationException("Inventory Movement requires a positive ledger sequence.");
        }

        TenantId = balance.TenantId;
        StoreId = balance.StoreId;
        ProductId = balance.ProductId;
        InventoryBalanceId = balance.Id;
        TrackingEpochId = resolvedEpochId!.Value;
        LedgerSequence = resolvedSequence;
        OriginalProductId = originalProductId;
        TerminalId = terminalId;
        Type = type;
        Direction = direction;
        Quantity = quantity;
        AffectsSellable = affectsSellable;
        Origin = origin;
        SourceType = sourceType;
        SourceEntityId = sourceEntityId;
        SourceTransactionId = sourceTransactionId;
        OperationId = operationId;
        // Joins the source type, the source entity id as 32 hex digits without dashes, and the
        // movement type. One source line therefore yields a different key for each movement type
        // it causes, such as SALE_OUT versus VOID_SALE_IN.
        EffectKey = $"{sourceType}:{sourceEntityId:N}:{type}";
        SourceReference = Guard.Text(sourceReference, 200);
        Actor = Guard.Text(actor, 200);
        OccurredAt = Guard.Utc(occurredAt);
        BeforeQuantity = before;
        AfterQuantity = after;
        Evidence = Guard.OptionalText(evidence, 2000);
    }

    /// <summary>
    /// Signed view of the quantity for summing: OUT 4 gives -4, IN 4 gives 4, and NONE or any other
    /// direction contributes 0.
    /// </summary>
    public decimal SignedEffect => Direction switch
    {
        InventoryDirection.OUT => -Quantity,
        InventoryDirection.IN => Quantity,
        _ => 0
    };
}
/// <summary>
/// Records how a positive quantity of a returned line is assigned to a disposition. Both the
/// originally sold product and the line's current operational product are kept, so the two can
/// differ.
/// </summary>
public sealed class ReturnDispositionAllocation : Entity
{
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public Guid ReturnLineId { get; private set; }
    public Guid OriginalProductId { get; private set; }
    public Guid OperationalProductId { get; private set; }
    public InventoryDisposition Disposition { get; private set; }
    public decimal Quantity { get; private set; }
    public string Actor { get; private set; } = string.Empty;
    public string? Evidence { get; private set; }
    private ReturnDispositionAllocation()
    {
    }

    public ReturnDispositionAllocation(ReturnTransaction transaction, ReturnLine line, InventoryDisposition disposition,
        decimal quantity, string actor, string? evidence)
    {
        InventoryQuantity.ValidatePositive(quantity);
        TenantId = transaction.TenantId;
        StoreId = transaction.StoreId;
        ReturnTransactionId = transaction.Id;
        ReturnLineId = line.Id;
        OriginalProductId = line.OriginalSoldProductId;
        OperationalProductId = line.CurrentOperationalProductId;
        Disposition = disposition;
        Quantity = quantity;
        Actor = Guard.Text(actor, 200);
        Evidence = Guard.OptionalText(evidence, 2000);
    }
}
/// <summary>
/// Sets the inventory tracking mode at tenant, store or product scope. The scope identity is fixed
/// at construction, and only the mode and actor can change afterwards.
/// </summary>
public sealed class InventoryTrackingPolicy : Entity
{
    public Guid TenantId { get; private set; }
    public InventoryPolicyScope Scope { get; private set; }
    public Guid? StoreId { get; private set; }
    public Guid? ProductId { get; private set; }
    public InventoryTrackingMode Mode { get; private set; }
    public string Actor { get; private set; } = string.Empty;
    public long Version { get; private set; } = 1;
    private InventoryTrackingPolicy()
    {
    }

    public InventoryTrackingPolicy(Guid tenantId, InventoryPolicyScope scope, Guid? storeId, Guid? productId,
        InventoryTrackingMode mode, string actor)
    {
        if (tenantId == Guid.Empty)
        {
            throw new ArgumentException();
        }
        ValidateScope(scope, storeId, productId);
        TenantId = tenantId;
        Scope = scope;
        StoreId = storeId;
        ProductId = productId;
        Mode = mode;
        Actor = Guard.Text(actor, 200);
    }

    /// <summary>
    /// Changes mode and actor in place and keeps no history itself. InventoryPolicyMutation is the
    /// type that captures before and after modes with an operation id.
    /// </summary>
    public void Change(InventoryTrackingMode mode, string actor)
    {
        Mode = mode;
        Actor = Guard.Text(actor, 200);
        Touch();
    }

    /// <summary>
    /// Each scope needs exactly its own ids: TENANT takes neither, STORE takes a store only,
    /// PRODUCT takes a product only. PRODUCT with a store id attached therefore throws.
    /// </summary>
    private static void ValidateScope(InventoryPolicyScope scope, Guid? store, Guid? product)
    {
        if (scope == InventoryPolicyScope.TENANT && (store.HasValue || product.HasValue)
            || scope == InventoryPolicyScope.STORE && (!store.HasValue || product.HasValue)
            || scope == InventoryPolicyScope.PRODUCT && (store.HasValue || !product.HasValue))
        {
            throw new ArgumentException("Inventory policy scope identity is invalid.");
        }
    }
}
/// <summary>
/// Copies the policy's scope identity at construction, so the record keeps its values if the policy
/// changes later. BeforeMode is nullable so a mutation can have no prior mode, and Evidence is
/// required here rather than optional.
/// </summary>
public sealed class InventoryPolicyMutation : Entity
{
    public Guid TenantId { get; private set; }
    public Guid PolicyId { get; private set; }
    public InventoryPolicyScope Scope { get; private set; }
    public Guid? StoreId { get; private set; }
    public Guid? ProductId { get; private set; }
    public InventoryTrackingMode? BeforeMode { get; private set; }
    public InventoryTrackingMode AfterMode { get; private set; }
    public string Actor { get; private set; } = string.Empty;
    public Guid OperationId { get; private set; }
    public string Evidence { get; private set; } = string.Empty;
    private InventoryPolicyMutation()
    {
    }

    public InventoryPolicyMutation(
        InventoryTrackingPolicy policy,
        InventoryTrackingMode? before,
        InventoryTrackingMode after,
        string actor,
        Guid operationId,
        string evidence)
    {
        if (operationId == Guid.Empty)
        {
            throw new ArgumentException();
        }

        TenantId = policy.TenantId;
        PolicyId = policy.Id;
        Scope = policy.Scope;
        StoreId = policy.StoreId;
        ProductId = policy.ProductId;
        BeforeMode = before;
        AfterMode = after;
        Actor = Guard.Text(actor, 200);
        OperationId = operationId;
        Evidence = Guard.Text(evidence, 2000);
    }
}
/// <summary>
/// Records the part of a sale or exchange-new line that stock on hand could not cover. Any other
/// source type is rejected.
/// </summary>
public sealed class InventoryShortage : Entity
{
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid InventoryBalanceId { get; private set; }
    public InventorySourceType SourceType { get; private set; }
    public Guid SourceEntityId { get; private set; }
    public Guid SourceTransactionId { get; private set; }
    public Guid OperationId { get; private set; }
    public string EffectKey { get; private set; } = string.Empty;
    public decimal RequestedQuantity { get; private set; }
    public decimal DeductedQuantity { get; private set; }
    public decimal ShortageQuantity { get; private set; }
    public decimal BeforeQuantity { get; private set; }
    public decimal AfterQuantity { get; private set; }
    public string SourceReference { get; private set; } = string.Empty;
    public string Actor { get; private set; } = string.Empty;
    public DateTimeOffset OccurredAt { get; private set; }
    private InventoryShortage()
    {
    }

    public InventoryShortage(InventoryBalance balance, InventorySourceType sourceType, Guid sourceEntityId,
        Guid sourceTransactionId, Guid operationId, decimal requested, decimal deducted, decimal shortage,
        string sourceReference, string actor, DateTimeOffset occurredAt, decimal before, decimal after)
    {
        if (sourceType is not (InventorySourceType.SALE_LINE or InventorySourceType.EXCHANGE_NEW_LINE)
            || sourceEntityId == Guid.Empty || sourceTransactionId == Guid.Empty || operationId == Guid.Empty)
        {
            throw new ArgumentException();
        }
        // Deducted may be zero, but requested and shortage must both be positive. A line fully
        // covered by stock cannot produce a shortage record.
        InventoryQuantity.ValidatePositive(requested);
        InventoryQuantity.ValidateNonNegative(deducted);
        InventoryQuantity.ValidatePositive(shortage);
        // The deduction is capped at the positive stock on hand, the rest is shortage, and the
        // balance never goes below zero. For example, requested 5 with 3 on hand gives deducted 3,
        // shortage 2 and after 0.
        var ordinaryBalanceSale = deducted + shortage == requested
            && deducted <= Math.Max(before, 0)
            && after == before - deducted
            && after >= 0;
        // Here the full request is deducted and the balance may go negative. The shortage is the
        // part not covered by positive stock: requested 5 with 3 on hand gives deducted 5,
        // shortage 2 and after -2, and with -1 on hand gives shortage 5 and after -6.
        var retainedLegacyNegativeSale = deducted == requested && shortage == requested - Math.Min(requested, Math.Max(before, 0))
            && after == before - requested;
        if (!ordinaryBalanceSale && !retainedLegacyNegativeSale)
        {
            throw new InvalidOperationException("Inventory shortage arithmetic is invalid.");
        }

        TenantId = balance.TenantId;
        StoreId = balance.StoreId;
        ProductId = balance.ProductId;
        InventoryBalanceId = balance.Id;
        SourceType = sourceType;
        SourceEntityId = sourceEntityId;
        SourceTransactionId = sourceTransactionId;
        OperationId = operationId;
        // The SHORTAGE suffix keeps this key distinct from the movement keys built for the same
        // source line.
        EffectKey = $"{sourceType}:{sourceEntityId:N}:SHORTAGE";
        RequestedQuantity = requested;
        DeductedQuantity = deducted;
        ShortageQuantity = shortage;
        BeforeQuantity = before;
        AfterQuantity = after;
        SourceReference = Guard.Text(sourceReference, 200);
        Actor = Guard.Text(actor, 200);
        OccurredAt = Guard.Utc(occurredAt);
    }
}
/// <summary>
/// When thrown from Apply, Available is the balance before the rejected outflow and Required is the
/// requested quantity.
/// </summary>
public sealed class InsufficientInventoryException : InvalidOperationException
{
    public InsufficientInventoryException(Guid productId, decimal required, decimal available)
        : base("Insufficient inventory.")
    {
        ProductId = productId; Required = required; Available = available;
    }
    public Guid ProductId { get; }
    public decimal Required { get; }
    public decimal Available { get; }
}
public sealed class InventoryNotInitializedException : InvalidOperationException
{
    public InventoryNotInitializedException(Guid productId) : base("Inventory is not initialized.") { ProductId = productId; }
    public Guid ProductId { get; }
}
public static class InventoryQuantity
{
    /// <summary>
    /// Six decimal places is the finest unit any inventory quantity may carry.
    /// </summary>
    public const int Scale = 6;

    public static void ValidatePositive(decimal value)
    {
        if (value <= 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        ValidateScale(value);
    }

    public static void ValidateNonNegative(decimal value)
    {
        if (value < 0)
        {
            throw new ArgumentOutOfRangeException(nameof(value));
        }
        ValidateScale(value);
    }

    private static void ValidateScale(decimal value)
    {
        // Rounding toward zero only changes values with non-zero digits past six decimals:
        // 1.1234567 becomes 1.123456 and is rejected, while 1.5 passes. Trailing zeros such as
        // 1.1000000 also pass, because decimal equality ignores scale.
        if (decimal.Round(value, Scale, MidpointRounding.ToZero) != value)
        {
            throw new ArgumentException($"Inventory quantity supports at most {Scale} decimal places.");
        }
    }
}
public static class LotExpiryRules
{
    /// <summary>
    /// The comparison is strict, so a lot whose expiry date equals the business date is not yet
    /// expired.
    /// </summary>
    public static bool IsExpired(DateOnly expiry, DateOnly businessDate) => expiry < businessDate;
    /// <summary>
    /// The band comes from days = expiry minus business date. With the defaults, below 0 is
    /// EXPIRED, 0 to 14 is RED, 15 to 30 is ORANGE and above 30 is NONE, so expiring today is RED.
    /// The thresholds must satisfy warningDays ≥ criticalDays ≥ 0.
    /// </summary>
    public static ExpiryWarningBand Band(DateOnly expiry, DateOnly businessDate, int warningDays = 30,
        int criticalDays = 14)
    {
        if (warningDays < criticalDays || criticalDays < 0)
        {
            throw new ArgumentException();
        }
        var days = expiry.DayNumber - businessDate.DayNumber;
        if (days < 0)
        {
            return ExpiryWarningBand.EXPIRED;
        }
        if (days <= criticalDays)
        {
            return ExpiryWarningBand.RED;
        }
        return days <= warningDays ? ExpiryWarningBand.ORANGE : ExpiryWarningBand.NONE;
    }
}
