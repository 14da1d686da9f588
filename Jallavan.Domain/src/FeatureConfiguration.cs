namespace Jallavan.Domain;
public static class CapabilityKeyRules
{
    public static string Required(string value)
    {
        value = Guard.Text(value, 80);
        // Canonical form is one uppercase ASCII letter followed by uppercase ASCII letters, digits
        // or underscores, so "LOYALTY_2" passes while "2FA", "Loyalty" and "LOYALTY-2" throw. The
        // value returned is the one Guard.Text gave back, checked against a length limit of 80.
        if (!char.IsAsciiLetterUpper(value[0]) || value != value.ToUpperInvariant() || value.Any(c => !(char.IsAsciiLetterUpper(c) || char.IsDigit(c) || c == '_'))) throw new ArgumentException("Capability key must be canonical uppercase ASCII and start with a letter.");
        return value;
    }
}
/// <summary>
/// Grants one tenant a capability key over an optional validity window, and records the
/// administrative actor, reason and operation for the grant and for each later change.
/// </summary>
public sealed class TenantCapabilityEntitlement : Entity
{
    private TenantCapabilityEntitlement() { }
    public TenantCapabilityEntitlement(Guid tenantId, string capabilityKey, CapabilityEntitlementSource source,
        DateTimeOffset? validFromUtc, DateTimeOffset? validUntilUtc, Guid operationId,
        PlatformAdministrativeActorType actorType, string actorId, string reason)
    {
        // Comparisons on nullable DateTimeOffset are false when either side is null, so an open
        // start or open end passes; only a window whose end is at or before its start throws. For
        // example, from 10:00 and until 10:00 is rejected, while until null is accepted.
        if (tenantId == Guid.Empty || operationId == Guid.Empty || validUntilUtc <= validFromUtc) throw new ArgumentException();
        TenantId = tenantId; CapabilityKey = CapabilityKeyRules.Required(capabilityKey); Source = source;
        // DateTimeOffset comparison uses the UTC instant, so the check above gives the same result
        // as it would after these values are normalised to UTC.
        ValidFromUtc = validFromUtc?.ToUniversalTime(); ValidUntilUtc = validUntilUtc?.ToUniversalTime();
        // Both operation ids begin as the granting operation; afterwards Change moves only
        // LastOperationId, so GrantOperationId keeps the identity of the original grant.
        GrantOperationId = LastOperationId = operationId; AdministrativeActorType = actorType;
        AdministrativeActorId = Guard.Text(actorId, 256); Reason = Guard.Text(reason, 1000);
    }
    public Guid TenantId { get; private set; }
    public string CapabilityKey { get; private set; } = "";
    public CapabilityEntitlementSource Source { get; private set; }
    /// <summary>
    /// The constructor never assigns this, so a new grant holds the enum's default value until
    /// Change sets a lifecycle.
    /// </summary>
    public CapabilityEntitlementLifecycle Lifecycle { get; private set; }
    public DateTimeOffset? ValidFromUtc { get; private set; }
    public DateTimeOffset? ValidUntilUtc { get; private set; }
    public Guid GrantOperationId { get; private set; }
    public Guid LastOperationId { get; private set; }
    public string AdministrativeActorId { get; private set; } = "";
    public PlatformAdministrativeActorType AdministrativeActorType { get; private set; }
    public string Reason { get; private set; } = "";
    public long Version { get; private set; } = 1;
    /// <summary>
    /// Replaces lifecycle, window, actor and reason together, under the same window rule as the
    /// constructor. Tenant, key, source and GrantOperationId stay as granted.
    /// </summary>
    public void Change(CapabilityEntitlementLifecycle lifecycle, DateTimeOffset? from, DateTimeOffset? until, Guid operationId,
        PlatformAdministrativeActorType actorType, string actorId, string reason)
    {
        if (operationId == Guid.Empty || until <= from) throw new ArgumentException();
        Lifecycle = lifecycle; ValidFromUtc = from?.ToUniversalTime(); ValidUntilUtc = until?.ToUniversalTime();
        LastOperationId = operationId; AdministrativeActorType = actorType; AdministrativeActorId = Guard.Text(actorId, 256);
        Reason = Guard.Text(reason, 1000); Touch();
    }
}
/// <summary>
/// Snapshot of one entitlement change. Tenant, entitlement id, key and source are read from the
/// entitlement when this is constructed, while the before and after values come only from the
/// parameters. The before values therefore have to be taken from the entitlement before Change
/// overwrites them.
/// </summary>
public sealed class TenantCapabilityEntitlementMutation : Entity
{
    private TenantCapabilityEntitlementMutation() { }
    public TenantCapabilityEntitlementMutation(TenantCapabilityEntitlement entitlement, CapabilityEntitlementMutationType type,
        CapabilityEntitlementLifecycle? beforeLifecycle, CapabilityEntitlementLifecycle afterLifecycle,
        DateTimeOffset? beforeFrom, DateTimeOffset? beforeUntil, DateTimeOffset? afterFrom, DateTimeOffset? afterUntil,
        Guid operationId, PlatformAdministrativeActorType actorType, string actorId, string reason,
        string fingerprint, DateTimeOffset at)
    {
        TenantId = entitlement.TenantId; EntitlementId = entitlement.Id; CapabilityKey = entitlement.CapabilityKey;
        Type = type; BeforeLifecycle = beforeLifecycle; AfterLifecycle = afterLifecycle; BeforeValidFromUtc = beforeFrom;
        BeforeValidUntilUtc = beforeUntil; AfterValidFromUtc = afterFrom; AfterValidUntilUtc = afterUntil;
        Source = entitlement.Source; OperationId = operationId; AdministrativeActorType = actorType;
        AdministrativeActorId = Guard.Text(actorId, 256); Reason = Guard.Text(reason, 1000);
        // The context fingerprint is held to at most 64 characters, and the occurrence time goes
        // through Guard.Utc rather than being stored as given.
        ContextFingerprint = Guard.Text(fingerprint, 64); OccurredAtUtc = Guard.Utc(at);
    }
    public Guid TenantId { get; private set; }
    public Guid EntitlementId { get; private set; }
    public string CapabilityKey { get; private set; } = "";
    public CapabilityEntitlementMutationType Type { get; private set; }
    public CapabilityEntitlementLifecycle? BeforeLifecycle { get; private set; }
    public CapabilityEntitlementLifecycle AfterLifecycle { get; private set; }
    public DateTimeOffset? BeforeValidFromUtc { get; private set; }
    public DateTimeOffset? BeforeValidUntilUtc { get; private set; }
    public DateTimeOffset? AfterValidFromUtc { get; private set; }
    public DateTimeOffset? AfterValidUntilUtc { get; private set; }
    public CapabilityEntitlementSource Source { get; private set; }
    public Guid OperationId { get; private set; }
    public PlatformAdministrativeActorType AdministrativeActorType { get; private set; }
    public string AdministrativeActorId { get; private set; } = "";
    public string Reason { get; private set; } = "";
    public string ContextFingerprint { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
}
/// <summary>
/// Tenant-wide desired state for one capability key. The creating operation is kept apart from the
/// most recent one.
/// </summary>
public sealed class TenantFeatureConfiguration : Entity
{
    private TenantFeatureConfiguration() { }
    public TenantFeatureConfiguration(Guid tenantId, string key, CapabilityDesiredState state,
        Guid operationId, string actor, string reason)
    {
        if (tenantId == Guid.Empty || operationId == Guid.Empty) throw new ArgumentException();
        TenantId = tenantId; CapabilityKey = CapabilityKeyRules.Required(key); DesiredState = state;
        CreateOperationId = LastOperationId = operationId; Actor = Guard.Text(actor, 256); Reason = Guard.Text(reason, 1000);
    }
    public Guid TenantId { get; private set; }
    public string CapabilityKey { get; private set; } = "";
    public CapabilityDesiredState DesiredState { get; private set; }
    public Guid CreateOperationId { get; private set; }
    public Guid LastOperationId { get; private set; }
    public string Actor { get; private set; } = "";
    public string Reason { get; private set; } = "";
    public long Version { get; private set; } = 1;
    /// <summary>
    /// Changes only the desired state and the audit fields; TenantId, CapabilityKey and
    /// CreateOperationId keep the values set at creation.
    /// </summary>
    public void Set(CapabilityDesiredState state, Guid operationId, string actor, string reason)
    { DesiredState = state; LastOperationId = operationId; Actor = Guard.Text(actor, 256); Reason = Guard.Text(reason, 1000); Touch(); }
}
/// <summary>
/// Per-store override of a capability key, scoped by both tenant and store, with the same creation
/// and last-operation tracking as the tenant configuration.
/// </summary>
public sealed class StoreFeatureOverride : Entity
{
    private StoreFeatureOverride() { }
    public StoreFeatureOverride(Guid tenantId, Guid storeId, string key, StoreCapabilityOverrideState state,
        Guid operationId, string actor, string reason)
    {
        if (tenantId == Guid.Empty || storeId == Guid.Empty || operationId == Guid.Empty) throw new ArgumentException();
        TenantId = tenantId; StoreId = storeId; CapabilityKey = CapabilityKeyRules.Required(key); OverrideState = state;
        CreateOperationId = LastOperationId = operationId; Actor = Guard.Text(actor, 256); Reason = Guard.Text(reason, 1000);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public string CapabilityKey { get; private set; } = "";
    public StoreCapabilityOverrideState OverrideState { get; private set; }
    public Guid CreateOperationId { get; private set; }
    public Guid LastOperationId { get; private set; }
    public string Actor { get; private set; } = "";
    public string Reason { get; private set; } = "";
    public long Version { get; private set; } = 1;
    public void Set(StoreCapabilityOverrideState state, Guid operationId, string actor, string reason)
    { OverrideState = state; LastOperationId = operationId; Actor = Guard.Text(actor, 256); Reason = Guard.Text(reason, 1000); Touch(); }
}
/// <summary>
/// Audit record of one configuration change at tenant or store scope. The before and after states
/// are stored as text of at most 40 characters, not as enum values.
/// </summary>
public sealed class FeatureConfigurationMutation : Entity
{
    private FeatureConfigurationMutation() { }
    public FeatureConfigurationMutation(Guid tenantId, Guid? storeId, string key, CapabilityConfigurationScope scope,
        CapabilityConfigurationMutationType type, string beforeState, string afterState, string actor, PlatformRole role,
        Guid operationId, string reason, string fingerprint, DateTimeOffset at)
    {
        // The key is validated again here, so a mutation can only be recorded under a canonical
        // capability key.
        TenantId = tenantId; StoreId = storeId; CapabilityKey = CapabilityKeyRules.Required(key); Scope = scope; Type = type;
        BeforeState = Guard.Text(beforeState, 40); AfterState = Guard.Text(afterState, 40); Actor = Guard.Text(actor, 256);
        ActorRole = role; OperationId = operationId; Reason = Guard.Text(reason, 1000);
        ContextFingerprint = Guard.Text(fingerprint, 64); OccurredAtUtc = Guard.Utc(at);
    }
    public Guid TenantId { get; private set; }
    public Guid? StoreId { get; private set; }
    public string CapabilityKey { get; private set; } = "";
    public CapabilityConfigurationScope Scope { get; private set; }
    public CapabilityConfigurationMutationType Type { get; private set; }
    public string BeforeState { get; private set; } = "";
    public string AfterState { get; private set; } = "";
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public Guid OperationId { get; private set; }
    public string Reason { get; private set; } = "";
    public string ContextFingerprint { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
}
/// <summary>
/// Amount plus a three-letter currency. Every value, including each operator result, goes through
/// the constructor checks.
/// </summary>
public readonly record struct Money
{
    public Money(decimal amount, string currency)
    {
        // Allows at most six decimal places: 1.500000 passes because rounding leaves it unchanged,
        // but 1.2345678 throws.
        if (decimal.Round(amount, 6) != amount) throw new ArgumentOutOfRangeException(nameof(amount));
        // A null currency makes currency?.Length null, which is not equal to 3, so it throws
        // before Any is reached. Lowercase "eur" or a four-letter code is also rejected.
        if (currency?.Length != 3 || currency.Any(c => c < 'A' || c > 'Z')) throw new ArgumentException("Use uppercase ISO currency.");
        Amount = amount; Currency = currency;
    }
    public decimal Amount { get; }
    public string Currency { get; }
    /// <summary>
    /// Addition and subtraction first require both currencies to match.
    /// </summary>
    public static Money operator +(Money a, Money b) { Same(a, b); return new(a.Amount + b.Amount, a.Currency); }
    public static Money operator -(Money a, Money b) { Same(a, b); return new(a.Amount - b.Amount, a.Currency); }
    /// <summary>
    /// Because the product is built with new, the six-place rule applies to the result. For
    /// example, 0.333333 × 0.5 = 0.1666665 has seven places and throws.
    /// </summary>
    public static Money operator *(Money a, decimal quantity) => new(a.Amount * quantity, a.Currency);
    private static void Same(Money a, Money b) { if (a.Currency != b.Currency) throw new InvalidOperationException("Currency mismatch."); }
}
/// <summary>
/// Sale cart for one tenant, store and terminal. It tracks status transitions, an optional
/// cart-wide discount percent and a set of totals that are supplied from outside.
/// </summary>
public sealed class Cart : Entity
{
    private Cart() { }
    public Cart(Tenant tenant, Store store, Terminal terminal, string? operatorReference = null)
    {
        Guard.Scope(tenant.Id, store.TenantId); Guard.Scope(tenant.Id, terminal.TenantId);
        // Separately from the tenant scope checks, the terminal must belong to this exact store.
        if (terminal.StoreId != store.Id) throw new ArgumentException("Terminal does not belong to Store.");
        // The cart currency is copied from the tenant. SetTotals later rejects any totals whose
        // currency differs from it.
        TenantId = tenant.Id; StoreId = store.Id; TerminalId = terminal.Id; Currency = tenant.Currency;
        OperatorReference = Guard.OptionalText(operatorReference, 200);
    }
    /// <summary>Rehydrates an offline snapshot and rejects empty identities.</summary>
    public static Cart RestoreOffline(Guid id, Guid tenantId, Guid storeId, Guid terminalId, string currency, string? operatorReference, CartTotals totals)
    {
        // The store and terminal ownership checks of the public constructor do not run on this
        // path; only the four ids are checked for being non-empty.
        if (id == Guid.Empty || tenantId == Guid.Empty || storeId == Guid.Empty || terminalId == Guid.Empty) throw new ArgumentException("Offline Cart identity is required.");
        var result = new Cart { Id = id, TenantId = tenantId, StoreId = storeId, TerminalId = terminalId, Currency = Guard.Text(currency, 3), OperatorReference = Guard.OptionalText(operatorReference, 200) };
        // Currency is assigned in the initializer above before SetTotals runs, so the totals are
        // compared against the restored currency. Status is not restored and keeps its default
        // value.
        result.SetTotals(totals); return result;
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public string? OperatorReference { get; private set; }
    public CartStatus Status { get; private set; }
    /// <summary>
    /// Null means no cart-wide discount is applied; RemoveCartDiscount returns the cart to this
    /// state.
    /// </summary>
    public decimal? CartDiscountPercent { get; private set; }
    public decimal BaseMerchandiseTotal { get; private set; }
    public decimal LineDiscountTotal { get; private set; }
    public decimal PromotionDiscountTotal { get; private set; }
    public decimal CartDiscountTotal { get; private set; }
    public decimal MerchandisePayableTotal { get; private set; }
    public decimal DrsTotal { get; private set; }
    public decimal CalculatedTotal { get; private set; }
    public decimal RoundingAdjustment { get; private set; }
    public decimal FinalPayableTotal { get; private set; }
    public string Currency { get; private set; } = "";
    public bool PromotionReservationExpired { get; private set; }
    public long Version { get; private set; } = 1;
    /// <summary>
    /// The percent is validated by Percent before it is stored, and the call only succeeds on an
    /// ACTIVE cart.
    /// </summary>
    public void ApplyCartDiscount(decimal percent) { EnsureActive(); CartDiscountPercent = Percent(percent); Touch(); }
    public void RemoveCartDiscount() { EnsureActive(); CartDiscountPercent = null; Touch(); }
    public void Hold() { EnsureActive(); Status = CartStatus.HELD; Touch(); }
    /// <summary>
    /// Status transitions: Hold moves ACTIVE to HELD, Resume moves HELD to ACTIVE, and Abandon
    /// accepts either one. Convert requires ACTIVE, so a held cart has to be resumed first.
    /// </summary>
    public void Resume() { if (Status != CartStatus.HELD) throw new InvalidOperationException("Only held Cart can resume."); Status = CartStatus.ACTIVE; Touch(); }
    public void Abandon() { if (Status is not (CartStatus.ACTIVE or CartStatus.HELD)) throw new InvalidOperationException("Cart cannot be abandoned."); Status = CartStatus.ABANDONED; Touch(); }
    /// <summary>
    /// Copies each figure exactly as given, with no status check and no arithmetic check between
    /// the figures; only a currency mismatch is rejected.
    /// </summary>
    public void SetTotals(CartTotals t)
    {
        if (t.Currency != Currency) throw new InvalidOperationException("Currency mismatch.");
        BaseMerchandiseTotal=t.BaseMerchandise; LineDiscountTotal=t.LineDiscount; PromotionDiscountTotal=t.PromotionDiscount;
        CartDiscountTotal=t.CartDiscount; MerchandisePayableTotal=t.MerchandisePayable; DrsTotal=t.Drs;
        CalculatedTotal=t.Calculated; RoundingAdjustment=t.RoundingAdjustment; FinalPayableTotal=t.FinalPayable; Touch();
    }
    /// <summary>
    /// These flag setters are not gated by cart status.
    /// </summary>
    public void MarkPromotionReservationExpired() { PromotionReservationExpired=true; Touch(); }
    public void ClearPromotionReservationExpired() { PromotionReservationExpired=false; Touch(); }
    public void Convert() { EnsureActive(); Status = CartStatus.CONVERTED; Touch(); }
    public void EnsureActive() { if (Status != CartStatus.ACTIVE) throw new InvalidOperationException("Cart is not active."); }
    /// <summary>
    /// Accepts values above 0 and up to 100 with at most four decimal places, and returns them
    /// unchanged. For example, 12.5 passes, while 0 and 100.00005 throw.
    /// </summary>
    public static decimal Percent(decimal value) { if(value <= 0 || value>100 || decimal.Round(value,4) != value) throw new ArgumentOutOfRangeException(nameof(value)); return value; }
}
/// <summary>
/// One product line in a cart. It holds price, barcode, tax and DRS values captured when the line
/// is created or restored offline, along with its quantity and applied price.
/// </summary>
public sealed class CartLine : Entity
{
    private CartLine() { }
    public CartLine(Cart cart, TenantProduct product, ProductBarcode? barcode, decimal quantity, string displaySnapshot,
        decimal baseUnitPrice, Guid? taxClassId, Guid? drsConfigurationId, decimal drsFee,
        decimal drsQuantityPerMerchandiseUnit, string currency)
    {
        Guard.Scope(cart.TenantId,product.TenantId);
        // Only an ACTIVE product can be added. A barcode is optional, but if present it must be
        // active, in the same tenant and assigned to this product.
        if(product.Status!=ProductStatus.ACTIVE) throw new InvalidOperationException("Product is not sale eligible.");
        if(barcode!=null){
            if(barcode.TenantId!=cart.TenantId || barcode.ProductId!=product.Id || barcode.Status!=RecordStatus.ACTIVE)
                throw new ArgumentException("Invalid barcode assignment.");
        }
        // Quantity must be positive with at most six decimal places; the DRS fee and the per-unit
        // DRS quantity cannot be negative.
        if(quantity<=0 || decimal.Round(quantity,6)!=quantity || drsFee<0 || drsQuantityPerMerchandiseUnit<0)
            throw new ArgumentOutOfRangeException();
        TenantId=cart.TenantId; CartId=cart.Id; ProductId=product.Id; BarcodeId=barcode?.Id;
        BarcodeValue=barcode?.Value; BarcodeType=barcode?.Type; BarcodeMultiplier=barcode?.Multiplier;
        Quantity=quantity; DisplaySnapshot=Guard.Text(displaySnapshot,500);
        // The applied price starts equal to the base price, and SetAppliedUnitPrice can later
        // lower it.
        BaseUnitPriceBrutto=baseUnitPrice; AppliedUnitPriceBrutto=baseUnitPrice;
        TaxClassIdSnapshot=taxClassId;
        // DRS applies exactly when a DRS configuration id is supplied.
        DrsApplicable=drsConfigurationId!=null;
        DrsConfigurationIdSnapshot=drsConfigurationId;
        DrsFeeSnapshot=drsFee;
        DrsQuantityPerMerchandiseUnit=drsQuantityPerMerchandiseUnit;
        Currency=currency;
    }
    public static CartLine RestoreOffline(Guid id, Cart cart, Guid productId, string displaySnapshot, string? barcodeValue, BarcodeType? barcodeType, decimal? barcodeMultiplier, decimal quantity, decimal baseUnitPrice, decimal appliedUnitPrice, Guid? taxClassId, Guid? drsConfigurationId, decimal drsFee, decimal drsQuantityPerUnit, string currency)
    {
        // When the base price is negative, the applied price must equal it exactly. Otherwise the
        // applied price must lie between 0 and the base price. For example, base 5.00 with applied
        // 4.50 passes, base 5.00 with applied 5.10 fails, and base -2.00 needs applied -2.00.
        if (id == Guid.Empty || productId == Guid.Empty || quantity <= 0 || decimal.Round(quantity, 6) != quantity || (baseUnitPrice < 0 ? appliedUnitPrice != baseUnitPrice : appliedUnitPrice < 0 || appliedUnitPrice > baseUnitPrice) || drsFee < 0 || drsQuantityPerUnit < 0)
            throw new ArgumentException("Invalid offline Cart Line snapshot.");
        // Without a DRS configuration, the fee and the per-unit quantity must both be zero, so
        // DrsApplicable false never carries DRS amounts on this path.
        if (drsConfigurationId == null && (drsFee != 0 || drsQuantityPerUnit != 0)) throw new ArgumentException("DRS snapshot is incomplete.");
        // BarcodeId and Status are not part of the snapshot. BarcodeId stays null and Status keeps
        // its default value.
        return new CartLine { Id = id, TenantId = cart.TenantId, CartId = cart.Id, ProductId = productId, BarcodeValue = Guard.OptionalText(barcodeValue, 200), BarcodeType = barcodeType, BarcodeMultiplier = barcodeMultiplier, Quantity = quantity, DisplaySnapshot = Guard.Text(displaySnapshot, 500), BaseUnitPriceBrutto = baseUnitPrice, AppliedUnitPriceBrutto = appliedUnitPrice, TaxClassIdSnapshot = taxClassId, DrsApplicable = drsConfigurationId != null, DrsConfigurationIdSnapshot = drsConfigurationId, DrsFeeSnapshot = drsFee, DrsQuantityPerMerchandiseUnit = drsQuantityPerUnit, Currency = Guard.Text(currency, 3) };
    }
    public Guid TenantId { get; private set; }
    public Guid CartId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid? BarcodeId { get; private set; }
    public string? BarcodeValue { get; private set; }
    public BarcodeType? BarcodeType { get; private set; }
    public decimal? BarcodeMultiplier { get; private set; }
    public decimal Quantity { get; private set; }
    public decimal BaseUnitPriceBrutto { get; private set; }
    public decimal AppliedUnitPriceBrutto { get; private set; }
    public Guid? TaxClassIdSnapshot { get; private set; }
    public bool DrsApplicable { get; private set; }
    public Guid? DrsConfigurationIdSnapshot { get; private set; }
    public decimal DrsFeeSnapshot { get; private set; }
    public decimal DrsQuantityPerMerchandiseUnit { get; private set; }
    public RecordStatus Status { get; private set; }
    public string DisplaySnapshot { get; private set; } = "";
    public string Currency { get; private set; } = "";
    public long Version { get; private set; } = 1;
    /// <summary>
    /// Uses the same quantity rule as the constructor. The owning cart's status is not checked
    /// here.
    /// </summary>
    public void ChangeQuantity(decimal value) { if (value <= 0 || decimal.Round(value, 6) != value) throw new ArgumentOutOfRangeException(nameof(value)); Quantity = value; Touch(); }
    /// <summary>
    /// The line is marked INACTIVE rather than deleted, so it keeps its identity and stored values.
    /// </summary>
    public void Remove() { Status = RecordStatus.INACTIVE; Touch(); }
    /// <summary>
    /// Applies the same applied-price rule as RestoreOffline, checked against the line's stored
    /// base price.
    /// </summary>
    public void SetAppliedUnitPrice(decimal value) { if (BaseUnitPriceBrutto < 0 ? value != BaseUnitPriceBrutto : value < 0 || value > BaseUnitPriceBrutto) throw new ArgumentOutOfRangeException(nameof(value)); AppliedUnitPriceBrutto = value; Touch(); }
}
