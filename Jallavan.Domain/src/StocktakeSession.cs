/*
 * Models a stocktake. A session moves from OPEN through COUNTING and REVIEW to COMMITTED, or to
 * CANCELLED from any state except COMMITTED. Each line snapshots one product's balance, tracking
 * epoch and policy when it is created, and holds ownership until Complete or Release clears it.
 * Accept, MarkStale and Complete all require that ownership. Session methods never inspect lines,
 * so the caller must keep the session and line states in step.
 */
namespace Jallavan.Domain;

/// <summary>
/// The store must belong to the tenant, as checked by Guard.Scope. OpenedAt takes the current UTC
/// time, while Commit and Cancel take their time from the caller.
/// </summary>
public sealed class StocktakeSession:Entity{public string Reference{get;private set;}="";public string Actor{get;private set;}="";public long Version{get;private set;}=1;private StocktakeSession(){}public StocktakeSession(Tenant tenant,Store store,StocktakeType type,string reference,Guid operationId,string actor,string? note){Guard.Scope(tenant.Id,store.TenantId);if(operationId==Guid.Empty)throw new ArgumentException();TenantId=tenant.Id;StoreId=store.Id;Type=type;Reference=Guard.Text(reference,100);CreateOperationId=operationId;Actor=Guard.Text(actor,200);Note=Guard.OptionalText(note,2000);OpenedAt=DateTimeOffset.UtcNow;Status=StocktakeStatus.OPEN;}public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public StocktakeType Type{get;private set;}public StocktakeStatus Status{get;private set;}public Guid CreateOperationId{get;private set;}public Guid?CommitOperationId{get;private set;}public Guid?CancelOperationId{get;private set;}public string?Note{get;private set;}public DateTimeOffset OpenedAt{get;private set;}public DateTimeOffset?CompletedAt{get;private set;}

/// <summary>
/// A repeat call is harmless: OPEN becomes COUNTING, COUNTING stays as it is without a Touch, and
/// any other state throws.
/// </summary>
public void MarkCounting(){if(Status==StocktakeStatus.OPEN){Status=StocktakeStatus.COUNTING;Touch();}else if(Status!=StocktakeStatus.COUNTING)throw new InvalidOperationException("Session does not accept counts.");}
/// <summary>
/// REVIEW can be entered straight from OPEN, skipping counting, and re-entering REVIEW calls Touch
/// again.
/// </summary>
public void MarkReview(){if(Status is not(StocktakeStatus.OPEN or StocktakeStatus.COUNTING or StocktakeStatus.REVIEW))throw new InvalidOperationException("Session cannot enter review.");Status=StocktakeStatus.REVIEW;Touch();}

/// <summary>
/// A state other than REVIEW and an empty operation id both throw. A session that is already
/// COMMITTED cannot get back to REVIEW, so the commit id and time are set only once.
/// </summary>
public void Commit(Guid operationId,DateTimeOffset at){if(Status!=Jallavan.Domain.StocktakeStatus.REVIEW||operationId==Guid.Empty)throw new InvalidOperationException("Stocktake must be reviewed before commit.");Status=StocktakeStatus.COMMITTED;CommitOperationId=operationId;CompletedAt=Guard.Utc(at);Touch();}

/// <summary>
/// The order of checks matters. COMMITTED always throws first. An already CANCELLED session then
/// returns before the operation id is checked, so a repeat cancel with any id, even an empty one,
/// keeps the first CancelOperationId.
/// </summary>
public void Cancel(Guid operationId,DateTimeOffset at){if(Status==StocktakeStatus.COMMITTED)throw new InvalidOperationException("Committed Stocktake cannot be cancelled.");if(Status==StocktakeStatus.CANCELLED)return;if(operationId==Guid.Empty)throw new ArgumentException();Status=StocktakeStatus.CANCELLED;CancelOperationId=operationId;CompletedAt=Guard.Utc(at);Touch();}}
/// <summary>
/// Every scope check must pass: the same tenant and store, the balance belonging to this product,
/// and the epoch being the balance's current one. The opening quantity, version and ledger sequence
/// are frozen from the balance at this moment, and Status is left at its default.
/// </summary>
public sealed class StocktakeLine:Entity{public string ProductReferenceSnapshot{get;private set;}="";public long Version{get;private set;}=1;private StocktakeLine(){}public StocktakeLine(StocktakeSession session,TenantProduct product,InventoryBalance balance,InventoryTrackingEpoch epoch,InventoryTrackingMode mode,Guid?policyId,long?policyVersion){if(session.TenantId!=product.TenantId||session.TenantId!=balance.TenantId||session.StoreId!=balance.StoreId||product.Id!=balance.ProductId||epoch.Id!=balance.CurrentTrackingEpochId)throw new ArgumentException("Stocktake Line scope is invalid.");TenantId=session.TenantId;StoreId=session.StoreId;SessionId=session.Id;ProductId=product.Id;TrackingEpochId=epoch.Id;OpeningExpectedQuantity=balance.Quantity;OpeningBalanceVersion=balance.Version;OpeningLedgerSequence=balance.LedgerSequence;TrackingModeSnapshot=mode;PolicyIdSnapshot=policyId;PolicyVersionSnapshot=policyVersion;ProductVersionSnapshot=product.Version;ProductReferenceSnapshot=Guard.Text(product.Name,300);ActiveOwnership=true;}
/// <summary>
/// AcceptedCountAttemptId stays null until Accept sets it, and AdjustmentMovementId stays null
/// until Complete sets it.
/// </summary>
public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid SessionId{get;private set;}public Guid ProductId{get;private set;}public Guid TrackingEpochId{get;private set;}public Guid?AcceptedCountAttemptId{get;private set;}public Guid?AdjustmentMovementId{get;private set;}
public decimal OpeningExpectedQuantity{get;private set;}public long OpeningBalanceVersion{get;private set;}public long OpeningLedgerSequence{get;private set;}public InventoryTrackingMode TrackingModeSnapshot{get;private set;}public Guid?PolicyIdSnapshot{get;private set;}public long?PolicyVersionSnapshot{get;private set;}public long ProductVersionSnapshot{get;private set;}public StocktakeLineStatus Status{get;private set;}public bool ActiveOwnership{get;private set;}
/// <summary>
/// This stays null until Complete. It holds exactly what the caller passes and is not computed from
/// the counts.
/// </summary>
public decimal?ApprovedVariance{get;private set;}

/// <summary>
/// Status compares the attempt's own physical and expected quantities, not the line's opening
/// figure: equal gives MATCH, more gives SURPLUS, less gives SHORTAGE.
/// </summary>
public void Accept(StocktakeCountAttempt attempt){if(!ActiveOwnership||attempt.LineId!=Id)throw new InvalidOperationException("Count cannot be accepted.");AcceptedCountAttemptId=attempt.Id;Status=attempt.PhysicalQuantity==attempt.ExpectedQuantity?StocktakeLineStatus.MATCH:attempt.PhysicalQuantity>attempt.ExpectedQuantity?StocktakeLineStatus.SURPLUS:StocktakeLineStatus.SHORTAGE;Touch();}
/// <summary>
/// STALE blocks Complete until a later Accept replaces the status.
/// </summary>
public void MarkStale(){if(!ActiveOwnership)throw new InvalidOperationException();Status=StocktakeLineStatus.STALE;Touch();}
/// <summary>
/// The line must have a status from Accept other than STALE. Afterwards ownership is off, so
/// Accept, MarkStale and a second Complete all throw. movementId may be null.
/// </summary>
public void Complete(decimal variance,Guid?movementId){if(!ActiveOwnership||Status==default(StocktakeLineStatus)||Status==StocktakeLineStatus.STALE)throw new InvalidOperationException("Line is not committable.");ApprovedVariance=variance;AdjustmentMovementId=movementId;ActiveOwnership=false;Touch();}
/// <summary>
/// This does nothing when ownership is already gone, so it may follow Complete or be repeated
/// without error.
/// </summary>
public void Release(){if(!ActiveOwnership)return;ActiveOwnership=false;Touch();}}
