/*
 * Defines immutable audit and acceptance records for lot-tracked inventory and offline sync: lot
 * baselines and their per-lot allocations, stocktake lot count attempts, expiry disposals,
 * accepted offline sales and stocktake counts, and central sync conflicts. Each public constructor
 * checks its input and then copies the values into private-set properties. After construction,
 * only two methods change anything: `Accept` on a count attempt and `Resolve` on a conflict. Scope
 * flows downward: a baseline takes tenant, store and product from its authority epoch, and an
 * allocation takes tenant and baseline id from its baseline.
 */
namespace Jallavan.Domain;

public sealed class LotBaseline : Entity
{
    /// <summary>
    /// The parameterless constructor is private, so outside this class a baseline can only be built
    /// from a `LotAuthorityEpoch` and a full argument list.
    /// </summary>
    private LotBaseline() { }
    /// <summary>
    /// Tenant, store, product and authority epoch all come from the `epoch` object, so a baseline
    /// cannot be scoped apart from the epoch it belongs to. Balance quantity and version are stored
    /// exactly as passed.
    /// </summary>
    public LotBaseline(LotAuthorityEpoch epoch, Guid inventoryEpochId, decimal balanceQuantity,
        long balanceVersion, Guid operationId, string actor, PlatformRole role, string reason,
        string fingerprint, DateTimeOffset at)
    {
        TenantId = epoch.TenantId; StoreId = epoch.StoreId; ProductId = epoch.ProductId;
        AuthorityEpochId = epoch.Id; InventoryTrackingEpochId = inventoryEpochId;
        BalanceQuantity = balanceQuantity; BalanceVersion = balanceVersion; OperationId = operationId;
        Actor = Guard.Text(actor, 256); ActorRole = role; Reason = Guard.Text(reason, 1000);
        ContextFingerprint = Guard.Text(fingerprint, 64); OccurredAtUtc = Guard.Utc(at);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid AuthorityEpochId { get; private set; }
    public Guid InventoryTrackingEpochId { get; private set; }
    /// <summary>
    /// This is the product-level balance at baseline time. The per-lot split lives in
    /// `LotBaselineAllocation` rows that point back through `BaselineId`.
    /// </summary>
    public decimal BalanceQuantity { get; private set; }
    public long BalanceVersion { get; private set; }
    public Guid OperationId { get; private set; }
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public string Reason { get; private set; } = "";
    public string ContextFingerprint { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
}

public sealed class LotBaselineAllocation : Entity
{
    private LotBaselineAllocation() { }
    public LotBaselineAllocation(LotBaseline baseline, LotEffectTarget target, Guid? lotId, decimal quantity,
        DateOnly? expiry, string? supplierLot, string evidence)
    {
        // The quantity check runs before any property is assigned, so a rejected quantity stops
        // construction before the target and lot id rule is applied.
        InventoryQuantity.ValidateNonNegative(quantity);
        // LOT needs a lot id and UNLOTTED must have none. Other target values pass this check
        // with or without a lot id.
        if ((target == LotEffectTarget.LOT && lotId is null) || (target == LotEffectTarget.UNLOTTED && lotId is not null))
        { throw new ArgumentException(); }
        // Tenant and baseline id are read from the baseline instance rather than passed in, so an
        // allocation always shares its baseline's tenant. Expiry and supplier lot number are
        // optional, and only the supplier lot number goes through `Guard`.
        TenantId = baseline.TenantId; BaselineId = baseline.Id; Target = target; LotId = lotId;
        Quantity = quantity; ExpiryDate = expiry; SupplierLotNumber = Guard.OptionalText(supplierLot, 256);
        Evidence = Guard.Text(evidence, 1000);
    }
    public Guid TenantId { get; private set; }
    public Guid BaselineId { get; private set; }
    public LotEffectTarget Target { get; private set; }
    public Guid? LotId { get; private set; }
    public decimal Quantity { get; private set; }
    public DateOnly? ExpiryDate { get; private set; }
    public string? SupplierLotNumber { get; private set; }
    public string Evidence { get; private set; } = "";
}

public sealed class StocktakeLotCountAttempt : Entity
{
    private StocktakeLotCountAttempt() { }
    /// <summary>
    /// Records one count of one lot target during a stocktake. It captures the counted and expected
    /// quantities together with the lot ledger sequence, lot version and product balance version
    /// seen at count time. Only `physical` goes through the non-negative check; `expected` is
    /// stored as given.
    /// </summary>
    public StocktakeLotCountAttempt(Guid tenantId, Guid sessionId, Guid lineId, Guid epochId,
        LotEffectTarget target, Guid? lotId, decimal physical, decimal expected, long sequence, long lotVersion,
        long balanceVersion, Guid operationId, string actor, StocktakeCountMethod method, DateTimeOffset at, string? note)
    {
        InventoryQuantity.ValidateNonNegative(physical);
        TenantId = tenantId; StocktakeSessionId = sessionId; StocktakeLineId = lineId; AuthorityEpochId = epochId;
        Target = target; LotId = lotId; PhysicalQuantity = physical; ExpectedQuantity = expected;
        LotLedgerSequence = sequence; LotVersion = lotVersion; ProductBalanceVersion = balanceVersion;
        OperationId = operationId; Actor = Guard.Text(actor, 256); Method = method; CountedAtUtc = Guard.Utc(at);
        Note = Guard.OptionalText(note, 1000);
    }
    public Guid TenantId { get; private set; }
    public Guid StocktakeSessionId { get; private set; }
    public Guid StocktakeLineId { get; private set; }
    public Guid AuthorityEpochId { get; private set; }
    public LotEffectTarget Target { get; private set; }
    public Guid? LotId { get; private set; }
    public decimal PhysicalQuantity { get; private set; }
    public decimal ExpectedQuantity { get; private set; }
    public long LotLedgerSequence { get; private set; }
    public long LotVersion { get; private set; }
    public long ProductBalanceVersion { get; private set; }
    public Guid OperationId { get; private set; }
    public string Actor { get; private set; } = "";
    public StocktakeCountMethod Method { get; private set; }
    public DateTimeOffset CountedAtUtc { get; private set; }
    public string? Note { get; private set; }
    /// <summary>
    /// Every new attempt starts with `Accepted` false. `Accept` has no state check, so calling it
    /// again leaves the flag true and calls `Touch` again.
    /// </summary>
    public bool Accepted { get; private set; }
    public void Accept() { Accepted = true; Touch(); }
}

public sealed class ExpiryDisposal : Entity
{
    private ExpiryDisposal() { }
    /// <summary>
    /// Stores one disposal of expired lot stock together with its inventory movement and lot effect
    /// ids, plus before and after values at both lot and product-balance level. The constructor
    /// does no arithmetic, so it never checks `Quantity` against the before and after pairs.
    /// `SourceAdvisoryId` is optional.
    /// </summary>
    public ExpiryDisposal(Guid tenantId, Guid storeId, Guid productId, Guid lotId, Guid epochId, Guid movementId,
        Guid effectId, Guid? advisoryId, decimal quantity, DateOnly expiry, decimal lotBefore, decimal lotAfter,
        decimal balanceBefore, decimal balanceAfter, Guid operationId, string actor, PlatformRole role, string reason, DateTimeOffset at)
    { TenantId = tenantId; StoreId = storeId; ProductId = productId; LotId = lotId; AuthorityEpochId = epochId; InventoryMovementId = movementId; LotEffectId = effectId; SourceAdvisoryId = advisoryId; Quantity = quantity; ExpiryDate = expiry; LotBefore = lotBefore; LotAfter = lotAfter; BalanceBefore = balanceBefore; BalanceAfter = balanceAfter; OperationId = operationId; Actor = Guard.Text(actor, 256); ActorRole = role; Reason = Guard.Text(reason, 1000); OccurredAtUtc = Guard.Utc(at); }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid LotId { get; private set; }
    public Guid AuthorityEpochId { get; private set; }
    public Guid InventoryMovementId { get; private set; }
    public Guid LotEffectId { get; private set; }
    public Guid? SourceAdvisoryId { get; private set; }
    public decimal Quantity { get; private set; }
    public DateOnly ExpiryDate { get; private set; }
    public decimal LotBefore { get; private set; }
    public decimal LotAfter { get; private set; }
    public decimal BalanceBefore { get; private set; }
    public decimal BalanceAfter { get; private set; }
    public Guid OperationId { get; private set; }
    public string Actor { get; private set; } = "";
    public PlatformRole ActorRole { get; private set; }
    public string Reason { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
}

public sealed class OfflineSaleAcceptance : Entity
{
    private OfflineSaleAcceptance() { }
    public OfflineSaleAcceptance(Guid tenantId, Guid storeId, Guid terminalId, Guid deviceId, Guid cashSessionId,
        Guid saleId, Guid paymentId, Guid receiptId, Guid operationId, string saleNumber, string receiptNumber,
        decimal amount, string currency, string actor, DateTimeOffset occurredAt, string requestFingerprint,
        string packageJson, DateTimeOffset acceptedAt)
    {
        // All nine identifiers must be non-empty and `amount` must not be negative. Zero passes:
        // an amount of 0 is accepted, while -0.01 throws. Both kinds of failure use the same error
        // code, even though its name only mentions identity.
        if (new[] { tenantId, storeId, terminalId, deviceId, cashSessionId, saleId, paymentId, receiptId, operationId }.Any(x => x == Guid.Empty) || amount < 0)
        { throw new ArgumentException("OFFLINE_ACCEPTANCE_IDENTITY_INVALID"); }
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; DeviceId = deviceId; CashSessionId = cashSessionId;
        SaleId = saleId; PaymentId = paymentId; ReceiptId = receiptId; OperationId = operationId;
        // The sale and receipt numbers, the currency and the package JSON are all required text,
        // and each is passed to `Guard.Text` with its own numeric argument.
        SaleNumber = Guard.Text(saleNumber, 100); ReceiptNumber = Guard.Text(receiptNumber, 100); SettlementAmount = amount;
        Currency = Guard.Text(currency, 3); Actor = Guard.Text(actor, 200); OccurredAtUtc = Guard.Utc(occurredAt);
        RequestFingerprint = Guard.Text(requestFingerprint, 64); PackageJson = Guard.Text(packageJson, 131072);
        AcceptedAtUtc = Guard.Utc(acceptedAt);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid DeviceId { get; private set; }
    public Guid CashSessionId { get; private set; }
    public Guid SaleId { get; private set; }
    public Guid PaymentId { get; private set; }
    public Guid ReceiptId { get; private set; }
    public Guid OperationId { get; private set; }
    public string SaleNumber { get; private set; } = "";
    public string ReceiptNumber { get; private set; } = "";
    public decimal SettlementAmount { get; private set; }
    public string Currency { get; private set; } = "";
    public string Actor { get; private set; } = "";
    public DateTimeOffset OccurredAtUtc { get; private set; }
    public string RequestFingerprint { get; private set; } = "";
    public string PackageJson { get; private set; } = "";
    /// <summary>
    /// Every acceptance starts as `ACCEPTED`, and no member of this class changes `State`.
    /// </summary>
    public OfflineAcceptanceState State { get; private set; } = OfflineAcceptanceState.ACCEPTED;
    public DateTimeOffset AcceptedAtUtc { get; private set; }
}

public sealed class CentralSyncConflict : Entity
{
    private CentralSyncConflict() { }
    public CentralSyncConflict(Guid tenantId, Guid storeId, Guid terminalId, Guid deviceId, Guid operationId,
        SyncConflictKind kind, string errorCode, string evidenceJson, DateTimeOffset createdAt)
    {
        // All five identifiers must be non-empty; otherwise a plain `ArgumentException` is thrown
        // with no message or error code.
        if (new[] { tenantId, storeId, terminalId, deviceId, operationId }.Any(x => x == Guid.Empty)) { throw new ArgumentException(); }
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; DeviceId = deviceId; OperationId = operationId;
        Kind = kind; ErrorCode = Guard.Text(errorCode, 100); EvidenceJson = Guard.Text(evidenceJson, 16384); CreatedAtUtc = Guard.Utc(createdAt);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid DeviceId { get; private set; }
    public Guid OperationId { get; private set; }
    public SyncConflictKind Kind { get; private set; }
    public string ErrorCode { get; private set; } = "";
    public string EvidenceJson { get; private set; } = "";
    /// <summary>
    /// A new conflict starts `OPEN` with `Version` 1 and no resolution fields set.
    /// </summary>
    public SyncConflictState State { get; private set; } = SyncConflictState.OPEN;
    public Guid? ResolutionOperationId { get; private set; }
    public string? ResolutionReason { get; private set; }
    public string? ResolvedBy { get; private set; }
    public long Version { get; private set; } = 1;
    public DateTimeOffset CreatedAtUtc { get; private set; }
    public DateTimeOffset? ResolvedAtUtc { get; private set; }
    /// <summary>
    /// Allowed only once: the first call moves the conflict from `OPEN` to `RESOLVED` and `Version`
    /// from 1 to 2, and any later call throws because `State` is no longer `OPEN`. An empty
    /// resolution operation id gets the same `CONFLICT_NOT_RESOLVABLE` error as an already-resolved
    /// conflict.
    /// </summary>
    public void Resolve(Guid resolutionOperationId, string reason, string actor, DateTimeOffset at)
    {
        if (State != SyncConflictState.OPEN || resolutionOperationId == Guid.Empty) { throw new InvalidOperationException("CONFLICT_NOT_RESOLVABLE"); }
        ResolutionOperationId = resolutionOperationId; ResolutionReason = Guard.Text(reason, 2000); ResolvedBy = Guard.Text(actor, 200); ResolvedAtUtc = Guard.Utc(at);
        State = SyncConflictState.RESOLVED; Version++; Touch();
    }
}

public sealed class OfflineStocktakeAttemptAcceptance : Entity
{
    private OfflineStocktakeAttemptAcceptance() { }
    public OfflineStocktakeAttemptAcceptance(Guid tenantId, Guid storeId, Guid terminalId, Guid deviceId, Guid sessionId, Guid lineId, Guid productId, Guid attemptId, Guid operationId, decimal countedQuantity, decimal expectedQuantity, long balanceVersion, long ledgerSequence, Guid trackingEpochId, long productVersion, string method, string? barcode, decimal? barcodeMultiplier, string actor, DateTimeOffset countedAt, string? note, string requestFingerprint, string packageJson, DateTimeOffset acceptedAt)
    {
        // Ten identifiers must be non-empty, both quantities must be zero or more, and the balance
        // version, ledger sequence and product version must each be at least 1. For example, a
        // count of 0 with `balanceVersion` 1 passes, but `balanceVersion` 0 throws
        // `OFFLINE_STOCKTAKE_ACCEPTANCE_INVALID`. `BarcodeMultiplier` is not checked.
        if (new[] { tenantId, storeId, terminalId, deviceId, sessionId, lineId, productId, attemptId, operationId, trackingEpochId }.Any(x => x == Guid.Empty) || countedQuantity < 0 || expectedQuantity < 0 || balanceVersion < 1 || ledgerSequence < 1 || productVersion < 1)
        { throw new ArgumentException("OFFLINE_STOCKTAKE_ACCEPTANCE_INVALID"); }
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; DeviceId = deviceId; SessionId = sessionId; LineId = lineId; ProductId = productId;
        AttemptId = attemptId; OperationId = operationId; CountedQuantity = countedQuantity; ExpectedQuantity = expectedQuantity; BalanceVersion = balanceVersion;
        // `Method` is kept as free text here, whereas `StocktakeLotCountAttempt` uses the
        // `StocktakeCountMethod` enum.
        LedgerSequence = ledgerSequence; TrackingEpochId = trackingEpochId; ProductVersion = productVersion; Method = Guard.Text(method, 40); Barcode = Guard.OptionalText(barcode, 200);
        BarcodeMultiplier = barcodeMultiplier; Actor = Guard.Text(actor, 200); CountedAtUtc = Guard.Utc(countedAt); Note = Guard.OptionalText(note, 2000);
        RequestFingerprint = Guard.Text(requestFingerprint, 64); PackageJson = Guard.Text(packageJson, 131072); AcceptedAtUtc = Guard.Utc(acceptedAt);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid DeviceId { get; private set; }
    public Guid SessionId { get; private set; }
    public Guid LineId { get; private set; }
    public Guid ProductId { get; private set; }
    public Guid AttemptId { get; private set; }
    public Guid OperationId { get; private set; }
    public decimal CountedQuantity { get; private set; }
    public decimal ExpectedQuantity { get; private set; }
    public long BalanceVersion { get; private set; }
    public long LedgerSequence { get; private set; }
    public Guid TrackingEpochId { get; private set; }
    public long ProductVersion { get; private set; }
    public string Method { get; private set; } = "";
    public string? Barcode { get; private set; }
    public decimal? BarcodeMultiplier { get; private set; }
    public string Actor { get; private set; } = "";
    public DateTimeOffset CountedAtUtc { get; private set; }
    public string? Note { get; private set; }
    public string RequestFingerprint { get; private set; } = "";
    public string PackageJson { get; private set; } = "";
    /// <summary>
    /// As with offline sales, every stocktake acceptance starts as `ACCEPTED`, and nothing in this
    /// class changes it.
    /// </summary>
    public OfflineAcceptanceState State { get; private set; } = OfflineAcceptanceState.ACCEPTED;
    public DateTimeOffset AcceptedAtUtc { get; private set; }
}
