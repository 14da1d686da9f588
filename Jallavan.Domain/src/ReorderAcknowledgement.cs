/*
 * Holds the domain records for store returns and exchanges, plus a reorder acknowledgement and two
 * per-store number counters. A ReturnTransaction reconciles all of its amounts and its settlement
 * state in its constructor. The line, allocation, new-goods, settlement, approval, document and
 * mutation records each take that transaction and copy its TenantId and Id, so the transaction and
 * its final Id must exist before any of them is built. ReturnEntitlement and
 * ReturnPortionEntitlement count how much of a sold line or pricing portion has been returned, and
 * their Consume calls refuse to go past the original quantity. Every property has a private setter
 * and every class has a private parameterless constructor, so state changes only through the
 * public constructors, Consume and Next.
 */
namespace Jallavan.Domain;

/// <summary>Reorder acknowledgement with a waiting period before receiving; never treated as a stock change.</summary>
public sealed class ReorderAcknowledgement : Entity
{
    // Required by mappings and projections; not a public semantic factory.
    private ReorderAcknowledgement()
    {
    }

    public ReorderAcknowledgement(
        Guid tenantId,
        Guid storeId,
        Guid productId,
        Guid? advisoryId,
        decimal recommendedQuantity,
        Guid operationId,
        string actor,
        PlatformRole role,
        string fingerprint,
        DateTimeOffset at,
        DateTimeOffset waitUntil)
    {
        // A missing id, a negative recommended quantity, or a role below MANAGER all fail
        // with the same authorization exception.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || productId == Guid.Empty ||
            operationId == Guid.Empty || recommendedQuantity < 0 || role < PlatformRole.MANAGER)
            throw new UnauthorizedAccessException();
        // Both times are passed through Guard.Utc before they are compared, so the check below
        // works on the values that are then stored.
        at = Guard.Utc(at);
        waitUntil = Guard.Utc(waitUntil);
        // An equal end is rejected as well: an acknowledgement at 10:00 with waitUntil 10:00
        // throws, and waitUntil must be at least one tick later.
        if (waitUntil <= at) throw new ArgumentException("Waiting period must end after acknowledgement.");
        TenantId = tenantId;
        StoreId = storeId;
        ProductId = productId;
        // AdvisoryId is the only id here that may be null; the id check above does not cover it.
        AdvisoryId = advisoryId;
        RecommendedQuantity = recommendedQuantity;
        OperationId = operationId;
        // The actor and the fingerprint go through Guard.Text with limits of 256 and 64.
        Actor = Guard.Text(actor, 256);
        ActorRole = role;
        ContextFingerprint = Guard.Text(fingerprint, 64);
        // Every acknowledgement starts in ORDERED_WAITING_FOR_RECEIVING, and no member of this
        // class changes State afterwards.
        State = ReorderAcknowledgementState.ORDERED_WAITING_FOR_RECEIVING;
        OccurredAt = at;
        WaitUntil = waitUntil;
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid? AdvisoryId { get; private set; }
    public decimal RecommendedQuantity { get; private set; }
    public Guid OperationId { get; private set; }
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public ReorderAcknowledgementState State { get; private set; }
    public string ContextFingerprint { get; private set; } = "";
    public DateTimeOffset OccurredAt { get; private set; }
    public DateTimeOffset WaitUntil { get; private set; }
}
/// <summary>Durable per-store operational return counter, independent from sale counters.</summary>
public sealed class ReturnNumberSequence : Entity
{
    private ReturnNumberSequence()
    {
    }
    /// <summary>
    /// The tenant id and the store's own TenantId go to Guard.Scope before any field is set, which
    /// ties the counter to a store of the given tenant.
    /// </summary>
    public ReturnNumberSequence(Tenant tenant, Store store)
    {
        Guard.Scope(tenant.Id, store.TenantId);
        TenantId = tenant.Id; StoreId = store.Id;
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    /// <summary>
    /// LastValue starts at 0, so the first Next call returns 1, the second 2, and so on.
    /// </summary>
    public long LastValue { get; private set; }

    /// <summary>
    /// Raises LastValue by one, calls Touch and returns the new value. The exhaustion check comes
    /// before the increment because in the default unchecked context long.MaxValue + 1 would wrap
    /// to long.MinValue.
    /// </summary>
    public long Next()
    {
        if (LastValue == long.MaxValue) throw new InvalidOperationException("Return sequence exhausted.");
        LastValue++; Touch(); return LastValue;
    }
}
/// <summary>Prevents over-return of a sold merchandise and DRS line.</summary>
public sealed class ReturnEntitlement : Entity
{
    public long Version { get; private set; } = 1;

    private ReturnEntitlement()
    {
    }
    /// <summary>
    /// The original quantities are copied from the sale line once. Both returned totals start at 0,
    /// so the remaining amounts begin equal to the originals.
    /// </summary>
    public ReturnEntitlement(SaleLine line)
    {
        TenantId = line.TenantId; SaleId = line.SaleId; SaleLineId = line.Id;
        OriginalQuantity = line.Quantity; OriginalDrsQuantity = line.DrsQuantity;
    }
    public Guid TenantId { get; private set; }
    public Guid SaleId { get; private set; }
    public Guid SaleLineId { get; private set; }
    public decimal OriginalQuantity { get; private set; }
    public decimal ReturnedQuantity { get; private set; }
    public decimal OriginalDrsQuantity { get; private set; }
    public decimal ReturnedDrsQuantity { get; private set; }
    /// <summary>
    /// Remaining values are computed on every read from the original and returned totals and are
    /// never stored on their own.
    /// </summary>
    public decimal RemainingQuantity => OriginalQuantity - ReturnedQuantity;
    public decimal RemainingDrsQuantity => OriginalDrsQuantity - ReturnedDrsQuantity;

    /// <summary>
    /// Both amounts are checked before either one is added, so a rejected call changes nothing. The
    /// quantity must be positive, while the DRS quantity may be 0. For example, with an original of
    /// 3 and 1 already returned, the remaining amount is 2: Consume(2, 0) succeeds, and a later
    /// Consume(1, 0) throws RETURN_QUANTITY_NO_LONGER_AVAILABLE.
    /// </summary>
    public void Consume(decimal quantity, decimal drsQuantity)
    {
        if (quantity <= 0 || quantity > RemainingQuantity || drsQuantity < 0 ||
            drsQuantity > RemainingDrsQuantity)
            throw new InvalidOperationException("RETURN_QUANTITY_NO_LONGER_AVAILABLE");
        ReturnedQuantity += quantity;
        ReturnedDrsQuantity += drsQuantity;
        Touch();
    }
}
/// <summary>Prevents over-return of a sold promotion/discount pricing portion.</summary>
public sealed class ReturnPortionEntitlement : Entity
{
    public long Version { get; private set; } = 1;

    private ReturnPortionEntitlement()
    {
    }
    /// <summary>
    /// Copies the portion's identity and sold quantity; ReturnedQuantity starts at 0.
    /// </summary>
    public ReturnPortionEntitlement(SalePricingPortion portion)
    {
        TenantId = portion.TenantId;
        SaleId = portion.SaleId;
        SaleLineId = portion.SaleLineId;
        SalePricingPortionId = portion.Id;
        OriginalQuantity = portion.Quantity;
    }
    public Guid TenantId { get; private set; }
    public Guid SaleId { get; private set; }
    public Guid SaleLineId { get; private set; }
    public Guid SalePricingPortionId { get; private set; }
    public decimal OriginalQuantity { get; private set; }
    public decimal ReturnedQuantity { get; private set; }
    public decimal RemainingQuantity => OriginalQuantity - ReturnedQuantity;

    /// <summary>
    /// For example, with an original of 4 and a returned total of 1.5, Consume(2.5) brings the
    /// remaining amount to 0, and any later positive quantity throws. A zero or negative quantity
    /// always throws.
    /// </summary>
    public void Consume(decimal quantity)
    {
        if (quantity <= 0 || quantity > RemainingQuantity)
            throw new InvalidOperationException("RETURN_PORTION_NO_LONGER_AVAILABLE");
        ReturnedQuantity += quantity;
        Touch();
    }
}
/// <summary>Business transaction for returns and exchanges; snapshot values and settlement are set once.</summary>
public sealed class ReturnTransaction : Entity
{
    public string Reference { get; private set; } = "";

    private ReturnTransaction()
    {
    }
    /// <summary>Signed prices are available only for a restored exchange without receipt.</summary>
    public ReturnTransaction(
        Guid tenantId,
        Guid storeId,
        Guid terminalId,
        Guid? originalSaleId,
        Guid? originalReceiptId,
        Guid? exchangeCartId,
        ReturnTransactionType type,
        string reference,
        Guid operationId,
        DateTimeOffset occurredAt,
        string timezone,
        string currency,
        string actor,
        PlatformRole actorRole,
        ReturnReasonCode reason,
        string? note,
        decimal returnMerchandise,
        decimal returnDrs,
        decimal newMerchandise,
        decimal newDrs,
        decimal calculatedBalance,
        decimal rounding,
        decimal finalDue,
        ReturnSettlementState settlementState,
        ReturnSettlementDirection? settlementDirection = null,
        Guid? restoredId = null,
        bool signedPriceSnapshot = false)
    {
        // A signed price snapshot needs both a restored id and the EXCHANGE_WITHOUT_RECEIPT type;
        // any other combination with the flag set is rejected.
        if (signedPriceSnapshot &&
            (restoredId == null || type != ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT)) throw new ArgumentException("INVALID_SIGNED_PRICE_SNAPSHOT");
        // Both exchange types count as exchanges; the two return types take the plain-return
        // branch of the arithmetic check below.
        var exchange = type is ReturnTransactionType.EXCHANGE_WITH_RECEIPT or
            ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT;
        // The difference between new goods and returned goods. For example, new goods of 30.00 +
        // 0.50 against a return of 20.00 + 0.50 gives 10.00.
        var balanceRaw = newMerchandise + newDrs - returnMerchandise - returnDrs;
        // The ids must not be empty. A null restoredId is allowed, but an explicit Guid.Empty is
        // not.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || terminalId == Guid.Empty ||
            operationId == Guid.Empty || restoredId == Guid.Empty)
            throw new ArgumentException();
        // A restored id overwrites the Id that Entity assigned. This must happen here, because
        // every child record reads transaction.Id when it is built.
        if (restoredId != null) Id = restoredId.Value;
        // Only the signed snapshot lets merchandise amounts go below zero. DRS amounts and the
        // final amount due must be zero or more in every case.
        if ((!signedPriceSnapshot && (returnMerchandise < 0 || newMerchandise < 0)) ||
            returnDrs < 0 || newDrs < 0 || finalDue < 0) throw new InvalidOperationException("INVALID_RETURN_AMOUNT");
        // Since && binds tighter than ||, this reads as two separate cases. For an exchange,
        // calculatedBalance must equal the raw difference exactly. For a return, there must be no
        // new goods, and the balance must be the negated return total: returning 12.00 of
        // merchandise and 0.50 of DRS requires a balance of -12.50.
        if (exchange && balanceRaw != calculatedBalance ||
            (!exchange && (newMerchandise != 0 || newDrs != 0 || calculatedBalance != -(returnMerchandise + returnDrs))))
            throw new InvalidOperationException("Return arithmetic does not reconcile.");
        // Only RETURN_WITH_RECEIPT and EXCHANGE_WITH_RECEIPT may name a source sale, and when they do,
        // the sale and the receipt must be given together; every other type must name neither.
        if ((originalSaleId != null || originalReceiptId != null) != (type is ReturnTransactionType.RETURN_WITH_RECEIPT or ReturnTransactionType.EXCHANGE_WITH_RECEIPT) ||
            (originalSaleId != null) != (originalReceiptId != null))
            throw new ArgumentException("Return source mismatch.");
        // A positive balance expects CUSTOMER_PAYS, a negative one expects STORE_REFUNDS, and zero
        // expects no direction. A balance of -12.50 therefore expects STORE_REFUNDS.
        var expectedDirection = calculatedBalance > 0
            ? ReturnSettlementDirection.CUSTOMER_PAYS
            : calculatedBalance < 0 ? ReturnSettlementDirection.STORE_REFUNDS : (ReturnSettlementDirection?)null;
        // NO_PAYMENT_REQUIRED allows no amount and no direction. COMPLETED needs a positive final amount
        // and the direction taken from the balance sign. Other states are not checked here.
        if ((settlementState == ReturnSettlementState.NO_PAYMENT_REQUIRED &&
                (finalDue != 0 || settlementDirection != null)) ||
            (settlementState == ReturnSettlementState.COMPLETED &&
                (finalDue <= 0 || settlementDirection != expectedDirection)))
            throw new InvalidOperationException("Settlement state mismatch.");
        // Fields are assigned only after every check has passed.
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId;
        OriginalSaleId = originalSaleId; OriginalReceiptId = originalReceiptId;
        // Guard.Text limits the reference to 100 characters, the time zone id to 100 and the
        // currency to 3.
        ExchangeCartId = exchangeCartId; Type = type; Reference = Guard.Text(reference, 100);
        OperationId = operationId; OccurredAt = Guard.Utc(occurredAt);
        StoreTimeZoneIdSnapshot = Guard.Text(timezone, 100); Currency = Guard.Text(currency, 3);
        Actor = Guard.Text(actor, 200); ActorRole = actorRole; Reason = reason;
        Note = Guard.OptionalText(note, 1000);
        // Each total is the sum of its two parts. For example, 20.00 merchandise plus 0.50 DRS
        // stores a TotalReturnCredit of 20.50.
        ReturnMerchandiseCredit = returnMerchandise; ReturnDrsCredit = returnDrs;
        TotalReturnCredit = returnMerchandise + returnDrs;
        NewMerchandisePayable = newMerchandise; NewDrsTotal = newDrs; NewGoodsTotal = newMerchandise + newDrs;
        // RoundingAdjustment and FinalAmountDue are stored exactly as passed in; the constructor
        // does not derive either one from the balance.
        ExchangeCalculatedBalance = calculatedBalance; RoundingAdjustment = rounding; FinalAmountDue = finalDue;
        SettlementState = settlementState; SettlementDirection = settlementDirection;
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid? OriginalSaleId { get; private set; }
    public Guid? OriginalReceiptId { get; private set; }
    public Guid? ExchangeCartId { get; private set; }
    public ReturnTransactionType Type { get; private set; }
    /// <summary>
    /// The constructor never assigns Status, so it holds the enum's default value after
    /// construction.
    /// </summary>
    public ReturnTransactionStatus Status { get; private set; }
    public Guid OperationId { get; private set; }
    public DateTimeOffset OccurredAt { get; private set; }
    public string StoreTimeZoneIdSnapshot { get; private set; } = "";
    public string Currency { get; private set; } = "";
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public ReturnReasonCode Reason { get; private set; }
    public string? Note { get; private set; }
    public decimal ReturnMerchandiseCredit { get; private set; }
    public decimal ReturnDrsCredit { get; private set; }
    public decimal TotalReturnCredit { get; private set; }
    public decimal NewMerchandisePayable { get; private set; }
    public decimal NewDrsTotal { get; private set; }
    public decimal NewGoodsTotal { get; private set; }
    public decimal ExchangeCalculatedBalance { get; private set; }
    public decimal RoundingAdjustment { get; private set; }
    public decimal FinalAmountDue { get; private set; }
    public ReturnSettlementState SettlementState { get; private set; }
    public ReturnSettlementDirection? SettlementDirection { get; private set; }
}
/// <summary>Returned sale line; refunded values are snapshotted.</summary>
public sealed class ReturnLine : Entity
{
    public string DisplaySnapshot { get; private set; } = "";

    private ReturnLine()
    {
    }
    /// <summary>Signed snapshot variant is available solely for an explicit no-receipt exchange.</summary>
    public ReturnLine(
        ReturnTransaction transaction,
        Guid? originalSaleLineId,
        Guid originalSoldProductId,
        Guid currentOperationalProductId,
        string display,
        string? barcode,
        decimal quantity,
        decimal originalBaseValue,
        decimal merchandiseCredit,
        decimal drsQuantity,
        decimal drsFee,
        ReturnReasonCode reason,
        bool signedPriceSnapshot = false)
    {
        // A signed line must have no original sale line, must belong to an
        // EXCHANGE_WITHOUT_RECEIPT transaction, and needs a negative base value with an equal
        // credit. For example, a base of -5.00 with a credit of -5.00 passes, and a base of -5.00
        // with a credit of -4.00 throws.
        if (signedPriceSnapshot && (originalSaleLineId != null || transaction.Type != ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT || originalBaseValue >= 0 || merchandiseCredit != originalBaseValue))
            throw new ArgumentException("INVALID_SIGNED_PRICE_SNAPSHOT");
        // The quantity must always be positive. A negative merchandise credit passes only for
        // signed lines, while the DRS quantity and the DRS fee must never be negative.
        if (quantity <= 0 || ((!signedPriceSnapshot && merchandiseCredit < 0) || drsQuantity < 0 || drsFee < 0)) throw new ArgumentOutOfRangeException();
        // The tenant and transaction ids are read from the transaction at this moment, so a
        // restored transaction id is the one this line keeps.
        TenantId = transaction.TenantId; ReturnTransactionId = transaction.Id;
        OriginalSaleLineId = originalSaleLineId; OriginalSoldProductId = originalSoldProductId;
        // Every line built through this constructor has the type RETURN.
        CurrentOperationalProductId = currentOperationalProductId; Type = ReturnLineType.RETURN;
        DisplaySnapshot = Guard.Text(display, 500); BarcodeSnapshot = Guard.OptionalText(barcode, 256);
        Quantity = quantity; OriginalBaseMerchandiseValue = originalBaseValue;
        MerchandiseCredit = merchandiseCredit; DrsQuantity = drsQuantity; DrsFeeSnapshot = drsFee;
        // DrsCredit is the DRS quantity times the fee snapshot, so 2 × 0.50 stores 1.00. A product
        // outside the decimal range throws OverflowException.
        DrsCredit = checked(drsQuantity * drsFee); Reason = reason;
    }
    public Guid TenantId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public Guid? OriginalSaleLineId { get; private set; }
    public Guid OriginalSoldProductId { get; private set; }
    public Guid CurrentOperationalProductId { get; private set; }
    public ReturnLineType Type { get; private set; }
    public string? BarcodeSnapshot { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal OriginalBaseMerchandiseValue { get; private set; }
    public decimal MerchandiseCredit { get; private set; }
    public decimal DrsQuantity { get; private set; }
    public decimal DrsFeeSnapshot { get; private set; }
    public decimal DrsCredit { get; private set; }
    public ReturnReasonCode Reason { get; private set; }
}
/// <summary>Portion-level refund ledger.</summary>
public sealed class ReturnPortionAllocation : Entity
{
    private ReturnPortionAllocation()
    {
    }
    public ReturnPortionAllocation(
        ReturnTransaction transaction,
        ReturnLine line,
        SalePricingPortion portion,
        decimal quantity,
        decimal credit)
    {
        // The quantity must be positive; a credit of 0 is accepted.
        if (quantity <= 0 || credit < 0) throw new ArgumentOutOfRangeException();
        TenantId = transaction.TenantId; ReturnTransactionId = transaction.Id;
        ReturnLineId = line.Id; OriginalSaleLineId = portion.SaleLineId;
        OriginalSalePricingPortionId = portion.Id;
        // The base price, applied price, discount source, promotion and cart discount percent are
        // read from the sold portion at construction and stored on this record.
        Quantity = quantity; OriginalBaseUnitPriceBrutto = portion.BaseUnitPriceBrutto;
        OriginalAppliedUnitPriceBrutto = portion.AppliedUnitPriceBrutto;
        DiscountSource = portion.DiscountSource; PromotionId = portion.PromotionId;
        CartDiscountPercent = portion.CartDiscountPercent; MerchandiseCredit = credit;
    }
    public Guid TenantId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public Guid ReturnLineId { get; private set; }
    public Guid OriginalSaleLineId { get; private set; }
    public Guid OriginalSalePricingPortionId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal OriginalBaseUnitPriceBrutto { get; private set; }
    public decimal OriginalAppliedUnitPriceBrutto { get; private set; }
    public CartDiscountSource DiscountSource { get; private set; }
    public Guid? PromotionId { get; private set; }
    public decimal? CartDiscountPercent { get; private set; }
    public decimal MerchandiseCredit { get; private set; }
}
/// <summary>One DRS component refunded from a DRS-applicable goods line.</summary>
public sealed class ReturnDrsAllocation : Entity
{
    private ReturnDrsAllocation()
    {
    }
    public ReturnDrsAllocation(ReturnTransaction transaction, ReturnLine line, Guid saleLineId, decimal quantity, decimal fee)
    {
        // The quantity must be positive, while a fee of 0 is allowed and gives a credit of 0.
        if (quantity <= 0 || fee < 0) throw new ArgumentOutOfRangeException();
        TenantId = transaction.TenantId; ReturnTransactionId = transaction.Id;
        ReturnLineId = line.Id; OriginalSaleLineId = saleLineId; Quantity = quantity;
        // The credit is quantity times fee, so 3 × 0.25 stores 0.75.
        FeeSnapshot = fee; Credit = checked(quantity * fee);
    }
    public Guid TenantId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public Guid ReturnLineId { get; private set; }
    public Guid OriginalSaleLineId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal FeeSnapshot { get; private set; }
    public decimal Credit { get; private set; }
}
/// <summary>Immutable new merchandise snapshot in an exchange cart.</summary>
public sealed class ExchangeNewLine : Entity
{
    public string DisplaySnapshot { get; private set; } = "";
    public string BaseNameSnapshot { get; private set; } = "";
    public string UnitSnapshot { get; private set; } = "";

    private ExchangeNewLine()
    {
    }
    public ExchangeNewLine(
        ReturnTransaction transaction,
        CartLine line,
        TenantProduct product,
        decimal? taxRate,
        decimal merchandise,
        decimal drs)
    {
        // No amount is validated here. Every value is read from the transaction, the cart line and
        // the product at construction.
        TenantId = transaction.TenantId; ReturnTransactionId = transaction.Id;
        ProductId = product.Id; CartLineId = line.Id;
        DisplaySnapshot = line.DisplaySnapshot; BaseNameSnapshot = product.Name;
        AmountSnapshot = product.Amount; UnitSnapshot = product.Unit;
        BarcodeSnapshot = line.BarcodeValue; Quantity = line.Quantity;
        BaseUnitPriceBrutto = line.BaseUnitPriceBrutto; TaxClassIdSnapshot = line.TaxClassIdSnapshot;
        TaxRateSnapshot = taxRate; DrsConfigurationIdSnapshot = line.DrsConfigurationIdSnapshot;
        // The DRS quantity is the per-unit DRS quantity times the line quantity, so 1 per unit on
        // 6 units stores 6.
        DrsFeeSnapshot = line.DrsFeeSnapshot; DrsQuantity = line.DrsQuantityPerMerchandiseUnit * line.Quantity;
        // The merchandise and DRS amounts are stored as passed in; they are not recomputed from
        // the cart line.
        MerchandisePayable = merchandise; DrsTotal = drs; AgeRestrictedSnapshot = product.AgeRestricted;
    }
    public Guid TenantId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid CartLineId { get; private set; }
    public decimal AmountSnapshot { get; private set; }
    public string? BarcodeSnapshot { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal BaseUnitPriceBrutto { get; private set; }
    public Guid? TaxClassIdSnapshot { get; private set; }
    public decimal? TaxRateSnapshot { get; private set; }
    public Guid? DrsConfigurationIdSnapshot { get; private set; }
    public decimal DrsFeeSnapshot { get; private set; }
    public decimal DrsQuantity { get; private set; }
    public decimal MerchandisePayable { get; private set; }
    public decimal DrsTotal { get; private set; }
    public bool AgeRestrictedSnapshot { get; private set; }
}
/// <summary>New-line pricing portion snapshot that keeps promotion reservation ownership.</summary>
public sealed class ExchangeNewPortion : Entity
{
    private ExchangeNewPortion()
    {
    }
    public ExchangeNewPortion(
        ReturnTransaction transaction,
        ExchangeNewLine line,
        CartPricingPortion portion,
        decimal cartDiscountTotal,
        decimal payable)
    {
        // Quantity, prices, discount source, promotion and reservation id are copied from the cart
        // portion, while the discount total and the payable amount are stored as given.
        TenantId = transaction.TenantId; ReturnTransactionId = transaction.Id;
        ExchangeNewLineId = line.Id; CartPricingPortionId = portion.Id;
        Quantity = portion.Quantity; BaseUnitPriceBrutto = portion.BaseUnitPriceBrutto;
        AppliedUnitPriceBrutto = portion.AppliedUnitPriceBrutto;
        DiscountSource = portion.ExclusiveDiscountSource; PromotionId = portion.PromotionId;
        PromotionReservationId = portion.PromotionReservationId;
        CartDiscountTotal = cartDiscountTotal; MerchandisePayable = payable;
    }
    public Guid TenantId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public Guid ExchangeNewLineId { get; private set; }
    public Guid CartPricingPortionId { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal BaseUnitPriceBrutto { get; private set; }
    public decimal AppliedUnitPriceBrutto { get; private set; }
    public CartDiscountSource DiscountSource { get; private set; }
    public Guid? PromotionId { get; private set; }
    public Guid? PromotionReservationId { get; private set; }
    public decimal CartDiscountTotal { get; private set; }
    public decimal MerchandisePayable { get; private set; }
}
/// <summary>An actual settlement payment/refund for a return transaction.</summary>
public sealed class ReturnSettlement : Entity
{
    public string Currency { get; private set; } = "";

    private ReturnSettlement()
    {
    }
    public ReturnSettlement(
        ReturnTransaction transaction,
        ReturnSettlementDirection direction,
        PaymentMethod method,
        decimal amount,
        DateTimeOffset settledAt,
        Guid? restoredId = null)
    {
        // A restored id may be null but not Guid.Empty; when one is present, it replaces the
        // Entity-assigned Id.
        if (restoredId == Guid.Empty) throw new ArgumentException();
        if (restoredId != null) Id = restoredId.Value;
        // A settlement must match the transaction exactly. The final amount due must be positive,
        // the amount equal to it, and the direction equal to the transaction's. A transaction with
        // a final amount of 0, such as any NO_PAYMENT_REQUIRED one, can never take a settlement.
        // With 7.50 and STORE_REFUNDS, a settlement of 7.50 passes and 7.49 throws.
        if (transaction.FinalAmountDue <= 0 || amount != transaction.FinalAmountDue ||
            transaction.SettlementDirection != direction)
            throw new InvalidOperationException();
        TenantId = transaction.TenantId; ReturnTransactionId = transaction.Id;
        Direction = direction; Method = method; Amount = amount;
        // The currency always comes from the transaction and is never passed in separately.
        Currency = transaction.Currency; SettledAt = Guard.Utc(settledAt);
    }
    public Guid TenantId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public ReturnSettlementDirection Direction { get; private set; }
    public PaymentMethod Method { get; private set; }
    public decimal Amount { get; private set; }
    public DateTimeOffset SettledAt { get; private set; }
}
/// <summary>Manager authorization snapshot for a return.</summary>
public sealed class ReturnApproval : Entity
{
    public string Approver { get; private set; } = "";
    public string Evidence { get; private set; } = "";

    private ReturnApproval()
    {
    }
    public ReturnApproval(
        ReturnTransaction transaction,
        string approver,
        PlatformRole role,
        ReturnApprovalType type,
        decimal approvedUnitValue,
        bool drsApproved,
        Guid operationId,
        string evidence)
    {
        // A role below MANAGER, a negative approved value, or an empty operation id all fail
        // with the same authorization exception.
        if (role < PlatformRole.MANAGER || approvedUnitValue < 0 || operationId == Guid.Empty) throw new UnauthorizedAccessException("Manager approval required.");
        // Guard.Text limits the approver to 200 characters and the evidence to 2000; the approval
        // type and the DRS flag are not checked against each other.
        TenantId = transaction.TenantId; ReturnTransactionId = transaction.Id;
        Approver = Guard.Text(approver, 200); ApproverRole = role; Type = type;
        ApprovedUnitValueBrutto = approvedUnitValue; DrsApproved = drsApproved;
        OperationId = operationId; Evidence = Guard.Text(evidence, 2000);
    }
    public Guid TenantId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public PlatformRole ApproverRole { get; private set; }
    public ReturnApprovalType Type { get; private set; }
    public decimal ApprovedUnitValueBrutto { get; private set; }
    public bool DrsApproved { get; private set; }
    public Guid OperationId { get; private set; }
}
/// <summary>Local operational document reference for a return transaction.</summary>
public sealed class ReturnDocument : Entity
{
    public string DocumentReference { get; private set; } = "";

    private ReturnDocument()
    {
    }
    public ReturnDocument(
        ReturnTransaction transaction,
        string documentReference,
        string? originalReceiptNumber,
        Guid? restoredId = null)
    {
        // A restored id follows the same rule as on the transaction: null keeps the Entity Id, and
        // Guid.Empty throws.
        if (restoredId == Guid.Empty) throw new ArgumentException();
        if (restoredId != null) Id = restoredId.Value;
        TenantId = transaction.TenantId; StoreId = transaction.StoreId;
        ReturnTransactionId = transaction.Id; DocumentReference = Guard.Text(documentReference, 100);
        OriginalReceiptNumber = Guard.OptionalText(originalReceiptNumber, 100);
        // The amounts and the settlement state are read from the transaction at construction, so
        // the document keeps the values it had at that moment.
        ReturnMerchandiseCredit = transaction.ReturnMerchandiseCredit;
        ReturnDrsCredit = transaction.ReturnDrsCredit;
        NewGoodsTotal = transaction.NewGoodsTotal; ExchangeCalculatedBalance = transaction.ExchangeCalculatedBalance;
        RoundingAdjustment = transaction.RoundingAdjustment;
        FinalAmountDue = transaction.FinalAmountDue; SettlementState = transaction.SettlementState;
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public string? OriginalReceiptNumber { get; private set; }
    public decimal ReturnMerchandiseCredit { get; private set; }
    public decimal ReturnDrsCredit { get; private set; }
    public decimal NewGoodsTotal { get; private set; }
    public decimal ExchangeCalculatedBalance { get; private set; }
    public decimal RoundingAdjustment { get; private set; }
    public decimal FinalAmountDue { get; private set; }
    public ReturnSettlementState SettlementState { get; private set; }
}
/// <summary>Operation record linking a return transaction to its evidence; not inventory truth.</summary>
public sealed class ReturnMutation : Entity
{
    public string Actor { get; private set; } = "";
    public string Evidence { get; private set; } = "";

    private ReturnMutation()
    {
    }
    public ReturnMutation(ReturnTransaction transaction, Guid operationId, ReturnMutationKind kind, string actor, string evidence)
    {
        // Only the operation id is checked. Guard.Text limits the actor to 200 characters and the
        // evidence to 2000.
        if (operationId == Guid.Empty) throw new ArgumentException();
        TenantId = transaction.TenantId; StoreId = transaction.StoreId;
        ReturnTransactionId = transaction.Id; OperationId = operationId; Kind = kind;
        Actor = Guard.Text(actor, 200); Evidence = Guard.Text(evidence, 2000);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ReturnTransactionId { get; private set; }
    public Guid OperationId { get; private set; }
    public ReturnMutationKind Kind { get; private set; }
}
/// <summary>Durable per-store sale counter.</summary>
public sealed class SaleNumberSequence : Entity
{
    private SaleNumberSequence()
    {
    }

    public SaleNumberSequence(Tenant tenant, Store store)
    {
        // As in the return counter, Guard.Scope receives the tenant id and the store's TenantId
        // before any field is set.
        Guard.Scope(tenant.Id, store.TenantId);
        TenantId = tenant.Id;
        StoreId = store.Id;
    }

    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    /// <summary>
    /// This counter keeps its own LastValue, separate from ReturnNumberSequence, so a store's sale
    /// and return numbers advance independently and can take the same value.
    /// </summary>
    public long LastValue { get; private set; }

    /// <summary>Increments within the caller's transaction; callers must use isolation-safe transactions.</summary>
    public long Next()
    {
        // The check comes before the increment, so the wrap-around in the unchecked context can
        // never happen. A fresh counter returns 1 on its first call.
        if (LastValue == long.MaxValue)
            throw new InvalidOperationException("Sale number exhausted.");
        LastValue++;
        Touch();
        return LastValue;
    }
}
