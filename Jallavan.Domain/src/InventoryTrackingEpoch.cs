/*
 * Records one tracking period of an inventory balance. It copies the balance's tenant, store,
 * product and id into itself and holds a non-negative baseline quantity and an operation id. It
 * links at most one baseline movement and can be closed once.
 */
namespace Jallavan.Domain;

/// <summary>
/// Scope fields come from the balance itself rather than separate arguments, so they always match
/// it. A negative baseline or an empty operation id throws before any field is set, and the actor
/// and reason text go through Guard.Text with limits of 200 and 1000.
/// </summary>
public sealed class InventoryTrackingEpoch:Entity{public string Actor{get;private set;}="";public string Reason{get;private set;}="";private InventoryTrackingEpoch(){}public InventoryTrackingEpoch(InventoryBalance balance,InventoryTrackingEpochKind kind,decimal baselineQuantity,Guid operationId,string actor,string reason,DateTimeOffset effectiveAt,Guid?priorEpochId=null){InventoryQuantity.ValidateNonNegative(baselineQuantity);if(operationId==Guid.Empty)throw new ArgumentException();TenantId=balance.TenantId;StoreId=balance.StoreId;ProductId=balance.ProductId;InventoryBalanceId=balance.Id;Kind=kind;BaselineQuantity=baselineQuantity;OperationId=operationId;Actor=Guard.Text(actor,200);Reason=Guard.Text(reason,1000);EffectiveAt=Guard.Utc(effectiveAt);PriorEpochId=priorEpochId;}
public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid ProductId{get;private set;}public Guid InventoryBalanceId{get;private set;}public Guid?PriorEpochId{get;private set;}public Guid?BaselineMovementId{get;private set;}public InventoryTrackingEpochKind Kind{get;private set;}public InventoryTrackingEpochStatus Status{get;private set;}public decimal BaselineQuantity{get;private set;}public Guid OperationId{get;private set;}public DateTimeOffset EffectiveAt{get;private set;}public DateTimeOffset?ClosedAt{get;private set;}

/// <summary>
/// BaselineMovementId is write-once: an empty id and a second link both throw, so it goes from null
/// to a single movement id and stays there.
/// </summary>
public void LinkBaseline(Guid movementId){if(movementId==Guid.Empty||BaselineMovementId is not null)throw new InvalidOperationException("Epoch baseline is already linked.");BaselineMovementId=movementId;Touch();}

/// <summary>
/// Only an ACTIVE epoch can close. A second call throws rather than being ignored, and ClosedAt is
/// passed through Guard.Utc.
/// </summary>
public void Close(DateTimeOffset at){if(Status!=InventoryTrackingEpochStatus.ACTIVE)throw new InvalidOperationException("Tracking epoch is already closed.");Status=InventoryTrackingEpochStatus.CLOSED;ClosedAt=Guard.Utc(at);Touch();}}
