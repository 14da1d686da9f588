/*
 * Records write-once audit entities for inventory governance: stocktake count attempts, manager
 * approvals of stocktake sessions, manual stock adjustments, rebaselines onto a new tracking
 * epoch, and shortage resolutions. Each constructor validates its arguments first. It then copies
 * tenant, store and related ids from the parent object it receives (a stocktake line, session,
 * balance or shortage) and stores the remaining values through the Guard text and time helpers.
 * None of these classes has a method that changes a property after construction. Every type except
 * the count attempt rejects roles below MANAGER.
 */
namespace Jallavan.Domain;
/// <summary>
/// One physical count of a stocktake line. It keeps the expected quantity together with the balance
/// version, ledger sequence, tracking epoch and product version it was counted against, so the
/// record shows which inventory state the count was taken from.
/// </summary>
public sealed class StocktakeCountAttempt:Entity
{
    private StocktakeCountAttempt(){}
    public StocktakeCountAttempt(StocktakeLine line,Guid operationId,string actor,StocktakeCountMethod method,decimal physicalQuantity,decimal expectedQuantity,long balanceVersion,long ledgerSequence,Guid trackingEpochId,long productVersion,DateTimeOffset countedAt,string? barcode,decimal? barcodeMultiplier,string? note)
    {
        // The ledger sequence must be at least 1. The balance and product versions are not
        // range-checked. These failures throw ArgumentException without a message.
        if(operationId==Guid.Empty||trackingEpochId==Guid.Empty||ledgerSequence<1)throw new ArgumentException();
        // Zero is accepted for both the counted and the expected quantity. All checks run before
        // any property is assigned.
        InventoryQuantity.ValidateNonNegative(physicalQuantity);
        InventoryQuantity.ValidateNonNegative(expectedQuantity);
        // Only BARCODE_SCAN counts need a non-blank barcode; other methods may pass null. The
        // barcode multiplier is stored unchecked for every method.
        if(method==StocktakeCountMethod.BARCODE_SCAN&&string.IsNullOrWhiteSpace(barcode))throw new ArgumentException("Barcode scan evidence is required.");
        // The scope ids come from the line rather than from separate arguments, so an attempt
        // cannot name a different tenant, store, session or product than its line.
        TenantId=line.TenantId;StoreId=line.StoreId;SessionId=line.SessionId;LineId=line.Id;ProductId=line.ProductId;
        OperationId=operationId;Actor=Guard.Text(actor,200);Method=method;PhysicalQuantity=physicalQuantity;ExpectedQuantity=expectedQuantity;
        BalanceVersion=balanceVersion;LedgerSequence=ledgerSequence;TrackingEpochId=trackingEpochId;ProductVersion=productVersion;
        CountedAt=Guard.Utc(countedAt);Barcode=Guard.OptionalText(barcode,200);BarcodeMultiplier=barcodeMultiplier;Note=Guard.OptionalText(note,2000);
    }
    public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid SessionId{get;private set;}public Guid LineId{get;private set;}public Guid ProductId{get;private set;}public Guid OperationId{get;private set;}
    public string Actor{get;private set;}="";
    public StocktakeCountMethod Method{get;private set;}public decimal PhysicalQuantity{get;private set;}public decimal ExpectedQuantity{get;private set;}
    public long BalanceVersion{get;private set;}public long LedgerSequence{get;private set;}public Guid TrackingEpochId{get;private set;}public long ProductVersion{get;private set;}
    public DateTimeOffset CountedAt{get;private set;}public string? Barcode{get;private set;}public decimal? BarcodeMultiplier{get;private set;}public string? Note{get;private set;}
}
/// <summary>
/// Manager sign-off for a whole stocktake session, with required free-text evidence of up to 2000
/// characters.
/// </summary>
public sealed class StocktakeApproval:Entity
{
    private StocktakeApproval(){}
    public StocktakeApproval(StocktakeSession session,Guid operationId,string actor,PlatformRole role,string evidence)
    {
        // The comparison depends on enum order, so any role declared at or above MANAGER passes.
        // An empty operation id also raises UnauthorizedAccessException here, not
        // ArgumentException.
        if(operationId==Guid.Empty||role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager approval required.");
        TenantId=session.TenantId;StoreId=session.StoreId;SessionId=session.Id;OperationId=operationId;Actor=Guard.Text(actor,200);Role=role;Evidence=Guard.Text(evidence,2000);
    }
    public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid SessionId{get;private set;}public Guid OperationId{get;private set;}public string Actor{get;private set;}="";public PlatformRole Role{get;private set;}public string Evidence{get;private set;}="";
}
/// <summary>
/// A manager-authorized IN or OUT movement against one balance, recorded within a tracking epoch
/// and linked to the movement id it produced.
/// </summary>
public sealed class ManualInventoryAdjustment:Entity
{
    private ManualInventoryAdjustment(){}
    public ManualInventoryAdjustment(InventoryBalance balance,InventoryTrackingEpoch epoch,Guid movementId,InventoryDirection direction,decimal quantity,InventoryAdjustmentReason reason,string actor,PlatformRole role,Guid operationId,string reference,DateTimeOffset effectiveAt,string? note)
    {
        // The role is checked first, so an unauthorized caller gets UnauthorizedAccessException
        // even if the quantity or ids are also invalid.
        if(role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager approval required.");
        InventoryQuantity.ValidatePositive(quantity);
        // The quantity is always positive and the sign is carried by Direction. Any
        // InventoryDirection member other than IN or OUT is rejected.
        if(direction is not(InventoryDirection.IN or InventoryDirection.OUT)||operationId==Guid.Empty||movementId==Guid.Empty)throw new ArgumentException();
        TenantId=balance.TenantId;StoreId=balance.StoreId;ProductId=balance.ProductId;InventoryBalanceId=balance.Id;TrackingEpochId=epoch.Id;MovementId=movementId;Direction=direction;Quantity=quantity;Reason=reason;Actor=Guard.Text(actor,200);ActorRole=role;OperationId=operationId;Reference=Guard.Text(reference,100);EffectiveAt=Guard.Utc(effectiveAt);Note=Guard.OptionalText(note,2000);
        // This check runs after the properties are assigned, but the throw still aborts
        // construction. It tests the raw note argument, so a whitespace-only note is rejected for
        // OTHER.
        if(reason==InventoryAdjustmentReason.OTHER&&string.IsNullOrWhiteSpace(note))throw new ArgumentException("OTHER adjustment requires evidence.");
    }
    public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid ProductId{get;private set;}public Guid InventoryBalanceId{get;private set;}public Guid TrackingEpochId{get;private set;}public Guid MovementId{get;private set;}
    public InventoryDirection Direction{get;private set;}public decimal Quantity{get;private set;}public InventoryAdjustmentReason Reason{get;private set;}public string Actor{get;private set;}="";public PlatformRole ActorRole{get;private set;}public Guid OperationId{get;private set;}public string Reference{get;private set;}="";public DateTimeOffset EffectiveAt{get;private set;}public string? Note{get;private set;}
}
/// <summary>
/// Records a balance moving to a new tracking epoch and mode. The counted physical quantity becomes
/// the baseline, posted as the movement given in movementId.
/// </summary>
public sealed class InventoryRebaseline:Entity
{
    private InventoryRebaseline(){}
    public InventoryRebaseline(InventoryBalance balance,Guid? priorEpochId,InventoryTrackingEpoch epoch,Guid movementId,InventoryTrackingMode oldMode,InventoryTrackingMode newMode,decimal quantity,string actor,PlatformRole role,string reason,Guid operationId,DateTimeOffset effectiveAt)
    {
        if(role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager approval required.");
        // A baseline of zero is allowed.
        InventoryQuantity.ValidateNonNegative(quantity);
        // Only the new mode must not be UNSET. The old mode may be UNSET, and priorEpochId is
        // stored as given, including null.
        if(operationId==Guid.Empty||movementId==Guid.Empty||newMode==InventoryTrackingMode.UNSET)throw new ArgumentException();
        TenantId=balance.TenantId;StoreId=balance.StoreId;ProductId=balance.ProductId;InventoryBalanceId=balance.Id;PriorEpochId=priorEpochId;NewEpochId=epoch.Id;BaselineMovementId=movementId;OldMode=oldMode;NewMode=newMode;PhysicalQuantity=quantity;Actor=Guard.Text(actor,200);ActorRole=role;Reason=Guard.Text(reason,1000);OperationId=operationId;EffectiveAt=Guard.Utc(effectiveAt);
    }
    public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid ProductId{get;private set;}public Guid InventoryBalanceId{get;private set;}public Guid? PriorEpochId{get;private set;}public Guid NewEpochId{get;private set;}
    public Guid BaselineMovementId{get;private set;}public InventoryTrackingMode OldMode{get;private set;}public InventoryTrackingMode NewMode{get;private set;}public decimal PhysicalQuantity{get;private set;}
    public string Actor{get;private set;}="";public PlatformRole ActorRole{get;private set;}public string Reason{get;private set;}="";public Guid OperationId{get;private set;}public DateTimeOffset EffectiveAt{get;private set;}
}
/// <summary>
/// A manager's decision on a shortage, optionally linked to the stocktake session or manual
/// adjustment that settled it.
/// </summary>
public sealed class InventoryShortageResolution:Entity
{
    private InventoryShortageResolution(){}
    /// <summary>
    /// Neither link is required and both may be given. Neither link is checked against the chosen
    /// state.
    /// </summary>
    public InventoryShortageResolution(InventoryShortage shortage,InventoryShortageResolutionState state,string actor,PlatformRole role,string reason,Guid operationId,Guid? stocktakeSessionId=null,Guid? manualAdjustmentId=null)
    {
        // An empty operation id is reported as UnauthorizedAccessException, the same as a role
        // below MANAGER.
        if(role<PlatformRole.MANAGER||operationId==Guid.Empty)throw new UnauthorizedAccessException("Manager approval required.");
        TenantId=shortage.TenantId;StoreId=shortage.StoreId;ProductId=shortage.ProductId;ShortageId=shortage.Id;State=state;Actor=Guard.Text(actor,200);ActorRole=role;Reason=Guard.Text(reason,1000);OperationId=operationId;StocktakeSessionId=stocktakeSessionId;ManualAdjustmentId=manualAdjustmentId;
    }
    public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid ProductId{get;private set;}public Guid ShortageId{get;private set;}public InventoryShortageResolutionState State{get;private set;}
    public string Actor{get;private set;}="";public PlatformRole ActorRole{get;private set;}public string Reason{get;private set;}="";public Guid OperationId{get;private set;}public Guid? StocktakeSessionId{get;private set;}public Guid? ManualAdjustmentId{get;private set;}
}
