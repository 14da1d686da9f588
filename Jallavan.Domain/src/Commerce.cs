/*
 * Domain entities for two areas: mapping supplier item codes to tenant products, with audit
 * records and review decisions, and linking a tenant to an external web shop through channels,
 * product mappings, credential references, bootstrap runs, incoming orders, order lines, stock
 * reservations, deliveries and order mutation records. Most constructors take a parent entity
 * (supplier, channel, order) and copy its TenantId and Id, so scope comes from the parent rather
 * than from the caller. Every constructor or method that accepts an operation id rejects
 * Guid.Empty. State-changing methods call Touch after assigning. Several rules compare enum values
 * by their declared order.
 */
namespace Jallavan.Domain;
/// <summary>
/// Audit record of one change to a supplier. It stores who acted, with what role and reason, and
/// the before and after state as text.
/// </summary>
public sealed class SupplierMutation:Entity{
public Guid TenantId{get;private set;}public Guid SupplierId{get;private set;}public Guid OperationId{get;private set;}
public SupplierMutationAction Action{get;private set;}public string Actor{get;private set;}="";public PlatformRole ActorRole{get;private set;}
public string Reason{get;private set;}="";public string ContextFingerprint{get;private set;}="";public string BeforeState{get;private set;}="";public string AfterState{get;private set;}="";public DateTimeOffset OccurredAt{get;private set;}
private SupplierMutation(){}
public SupplierMutation(Supplier supplier,Guid operationId,SupplierMutationAction action,string actor,PlatformRole role,string reason,string contextFingerprint,string beforeState,string afterState,DateTimeOffset occurredAt){
// The role check uses the numeric order of PlatformRole, so any member declared after MANAGER
// passes. An empty operation id raises the same UnauthorizedAccessException as a low role.
if(operationId==Guid.Empty||role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager role or above required.");
// Tenant and supplier ids come from the supplier instance. Every text goes through Guard.Text with
// its own bound, for example 64 for the fingerprint and 8000 for each state snapshot.
TenantId=supplier.TenantId;SupplierId=supplier.Id;OperationId=operationId;Action=action;Actor=Guard.Text(actor,256);ActorRole=role;Reason=Guard.Text(reason,1000);ContextFingerprint=Guard.Text(contextFingerprint,64);BeforeState=Guard.Text(beforeState,8000);AfterState=Guard.Text(afterState,8000);OccurredAt=Guard.Utc(occurredAt);}
}
/// <summary>
/// Links one supplier item code to one tenant product, with optional evidence, a validity window
/// and a replacement chain. Status changes only through the constructor argument and Retire.
/// </summary>
public sealed class SupplierProductMapping:Entity{
public Guid TenantId{get;private set;}public Guid SupplierId{get;private set;}public Guid ProductId{get;private set;}
public string SupplierItemCode{get;private set;}="";public string CanonicalItemCode{get;private set;}="";public string? SupplierDescription{get;private set;}public string? SupplierBarcode{get;private set;}
/// <summary>
/// Each evidence field is nullable, and null means no evidence was supplied. Amount and package
/// multiplier must be positive with at most six decimal places.
/// </summary>
public decimal? AmountEvidence{get;private set;}public string? UnitEvidence{get;private set;}public bool? DrsEvidence{get;private set;}public Guid? VatClassEvidence{get;private set;}public string? OrderUnit{get;private set;}public decimal? PackageMultiplier{get;private set;}
public SupplierMappingProvenance Provenance{get;private set;}public string? SourceReference{get;private set;}public SupplierMappingStatus Status{get;private set;}public bool IsPreferred{get;private set;}
/// <summary>
/// ReplacesMappingId is fixed when the mapping is created. ReplacedByMappingId and
/// RetireOperationId are filled only by Retire, which links the old and new mappings both ways.
/// </summary>
public Guid CreateOperationId{get;private set;}public string CreatedByActor{get;private set;}="";public Guid? RetireOperationId{get;private set;}public Guid? ReplacesMappingId{get;private set;}public Guid? ReplacedByMappingId{get;private set;}
public DateTimeOffset ValidFrom{get;private set;}public DateTimeOffset? ValidUntil{get;private set;}public long Version{get;private set;}=1;
private SupplierProductMapping(){}
/// <summary>
/// Both supplier and product must be ACTIVE and the operation id non-empty before any field is set.
/// The status defaults to ACTIVE but can be passed in explicitly.
/// </summary>
public SupplierProductMapping(Supplier supplier,TenantProduct product,string itemCode,string canonicalItemCode,string? description,string? barcode,decimal? amount,string? unit,bool? drsEvidence,Guid? vatClassEvidence,string? orderUnit,decimal? packageMultiplier,SupplierMappingProvenance provenance,string? sourceReference,Guid createOperationId,string actor,DateTimeOffset validFrom,Guid? replacesMappingId=null,SupplierMappingStatus status=SupplierMappingStatus.ACTIVE){
if(supplier.Status!=SupplierStatus.ACTIVE||product.Status!=ProductStatus.ACTIVE)throw new InvalidOperationException("Supplier and Product must be active.");
// Guard.Scope receives the tenant ids of both supplier and product before any assignment.
Guard.Scope(supplier.TenantId,product.TenantId);if(createOperationId==Guid.Empty)throw new ArgumentException();
ValidateMultiplier(packageMultiplier);
TenantId=supplier.TenantId;SupplierId=supplier.Id;ProductId=product.Id;SupplierItemCode=Guard.Text(itemCode,256);CanonicalItemCode=Guard.Text(canonicalItemCode,256);SupplierDescription=Guard.OptionalText(description,1000);SupplierBarcode=Guard.OptionalText(barcode,256);AmountEvidence=amount;UnitEvidence=Guard.OptionalText(unit,64);DrsEvidence=drsEvidence;VatClassEvidence=vatClassEvidence;OrderUnit=Guard.OptionalText(orderUnit,128);PackageMultiplier=packageMultiplier;Provenance=provenance;SourceReference=Guard.OptionalText(sourceReference,500);CreateOperationId=createOperationId;CreatedByActor=Guard.Text(actor,256);ValidFrom=Guard.Utc(validFrom);ReplacesMappingId=replacesMappingId;Status=status;
if(amount.HasValue&&(amount.Value<=0||decimal.Round(amount.Value,6)!=amount.Value))throw new ArgumentOutOfRangeException(nameof(amount));
}
/// <summary>
/// Only an ACTIVE mapping can retire. Retiring clears IsPreferred and sets ValidUntil, so a retired
/// mapping stays closed and can never be preferred again, because Status has no path back to
/// ACTIVE.
/// </summary>
public void Retire(Guid operationId,DateTimeOffset at,Guid? replacedBy=null){if(Status!=SupplierMappingStatus.ACTIVE)throw new InvalidOperationException("Only active mapping can retire.");if(operationId==Guid.Empty)throw new ArgumentException();Status=SupplierMappingStatus.RETIRED;IsPreferred=false;RetireOperationId=operationId;ValidUntil=Guard.Utc(at);ReplacedByMappingId=replacedBy;Touch();}
/// <summary>
/// Setting preferred needs ACTIVE status, but clearing it is allowed in any status. A call that
/// changes nothing returns early without calling Touch.
/// </summary>
public void SetPreferred(bool preferred){if(preferred&&Status!=SupplierMappingStatus.ACTIVE)throw new InvalidOperationException("Preferred mapping must be active.");if(IsPreferred==preferred)return;IsPreferred=preferred;Touch();}
/// <summary>
/// Replaces every evidence field at once, so passing null clears that field. Both numeric checks
/// run before any assignment, so a rejected call leaves the mapping unchanged. Item codes and
/// ProductId stay fixed; moving to another product means retiring this mapping and creating a new
/// one.
/// </summary>
public void UpdateEvidence(string? description,string? barcode,decimal? amount,string? unit,bool? drsEvidence,Guid? vatClassEvidence,string? orderUnit,decimal? packageMultiplier,SupplierMappingProvenance provenance,string? sourceReference){if(Status!=SupplierMappingStatus.ACTIVE)throw new InvalidOperationException("Historical mapping is immutable.");ValidateMultiplier(packageMultiplier);if(amount.HasValue&&(amount.Value<=0||decimal.Round(amount.Value,6)!=amount.Value))throw new ArgumentOutOfRangeException(nameof(amount));SupplierDescription=Guard.OptionalText(description,1000);SupplierBarcode=Guard.OptionalText(barcode,256);AmountEvidence=amount;UnitEvidence=Guard.OptionalText(unit,64);DrsEvidence=drsEvidence;VatClassEvidence=vatClassEvidence;OrderUnit=Guard.OptionalText(orderUnit,128);PackageMultiplier=packageMultiplier;Provenance=provenance;SourceReference=Guard.OptionalText(sourceReference,500);Touch();}
/// <summary>
/// Null passes. 12 and 0.5 pass, while 0, -1 and 0.0000001 (seven decimal places) throw.
/// </summary>
static void ValidateMultiplier(decimal? value){if(value.HasValue&&(value.Value<=0||decimal.Round(value.Value,6)!=value.Value))throw new ArgumentOutOfRangeException(nameof(value));}
}
/// <summary>
/// Audit record of one change to a supplier mapping. Unlike SupplierMutation it takes raw tenant,
/// supplier and mapping ids, so the caller supplies the scope. OldProductId and NewProductId record
/// a product switch when there is one.
/// </summary>
public sealed class SupplierMappingMutation:Entity{public Guid TenantId{get;private set;}public Guid SupplierId{get;private set;}public Guid MappingId{get;private set;}public Guid OperationId{get;private set;}public SupplierMappingMutationAction Action{get;private set;}public string Actor{get;private set;}="";public PlatformRole ActorRole{get;private set;}public string Reason{get;private set;}="";public string ContextFingerprint{get;private set;}="";public Guid? OldProductId{get;private set;}public Guid? NewProductId{get;private set;}public string Evidence{get;private set;}="";public string BeforeState{get;private set;}="";public string AfterState{get;private set;}="";public DateTimeOffset OccurredAt{get;private set;}
private SupplierMappingMutation(){}
/// <summary>
/// Uses the same role gate as SupplierMutation: an empty operation id or a role ordered below
/// MANAGER throws UnauthorizedAccessException.
/// </summary>
public SupplierMappingMutation(Guid tenantId,Guid supplierId,Guid mappingId,Guid operationId,SupplierMappingMutationAction action,string actor,PlatformRole role,string reason,string contextFingerprint,Guid? oldProductId,Guid? newProductId,string evidence,string beforeState,string afterState,DateTimeOffset occurredAt){if(operationId==Guid.Empty||role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager role or above required.");TenantId=tenantId;SupplierId=supplierId;MappingId=mappingId;OperationId=operationId;Action=action;Actor=Guard.Text(actor,256);ActorRole=role;Reason=Guard.Text(reason,1000);ContextFingerprint=Guard.Text(contextFingerprint,64);OldProductId=oldProductId;NewProductId=newProductId;Evidence=Guard.Text(evidence,8000);BeforeState=Guard.Text(beforeState,8000);AfterState=Guard.Text(afterState,8000);OccurredAt=Guard.Utc(occurredAt);}}
/// <summary>
/// An open question about which product an unmapped supplier item code should map to. It holds the
/// evidence, the candidate product ids and the conflicts as text, and records one decision.
/// </summary>
public sealed class SupplierMappingReview:Entity{public Guid TenantId{get;private set;}public Guid SupplierId{get;private set;}public string SupplierItemCode{get;private set;}="";public string CanonicalItemCode{get;private set;}="";public string EvidenceFingerprint{get;private set;}="";public string Evidence{get;private set;}="";public string CandidateProductIds{get;private set;}="";public string Conflicts{get;private set;}="";public SupplierReviewState State{get;private set;}public Guid? MappedProductId{get;private set;}public Guid? MappingId{get;private set;}public Guid OpenOperationId{get;private set;}public Guid? DecisionOperationId{get;private set;}public string? DecidedByActor{get;private set;}public string? DecisionReason{get;private set;}public string? DecisionEvidence{get;private set;}public DateTimeOffset OpenedAt{get;private set;}public DateTimeOffset? DecidedAt{get;private set;}public long Version{get;private set;}=1;
private SupplierMappingReview(){}
/// <summary>
/// The constructor never sets State, so a new review starts at the enum's default value. Decide
/// accepts it only if that value is OPEN.
/// </summary>
public SupplierMappingReview(Supplier supplier,string itemCode,string canonicalItemCode,string fingerprint,string evidence,string candidates,string conflicts,Guid openOperationId,DateTimeOffset openedAt){if(openOperationId==Guid.Empty)throw new ArgumentException();TenantId=supplier.TenantId;SupplierId=supplier.Id;SupplierItemCode=Guard.Text(itemCode,256);CanonicalItemCode=Guard.Text(canonicalItemCode,256);EvidenceFingerprint=Guard.Text(fingerprint,64);Evidence=Guard.Text(evidence,8000);CandidateProductIds=Guard.Text(candidates,8000);Conflicts=Guard.Text(conflicts,8000);OpenOperationId=openOperationId;OpenedAt=Guard.Utc(openedAt);}
/// <summary>
/// Decide can run once, and only into a non-OPEN state. MAP_TO_EXISTING_PRODUCT needs both a
/// product id and a mapping id. Other outcomes may pass them or leave them null, and whatever is
/// passed is stored as given.
/// </summary>
public void Decide(SupplierReviewState state,string actor,string reason,string decisionEvidence,Guid operationId,DateTimeOffset at,Guid? productId=null,Guid? mappingId=null){if(State!=SupplierReviewState.OPEN||state==SupplierReviewState.OPEN)throw new InvalidOperationException("Review is not open.");if(operationId==Guid.Empty)throw new ArgumentException();if(state==SupplierReviewState.MAP_TO_EXISTING_PRODUCT&&(productId==null||mappingId==null))throw new ArgumentException("Mapped decision requires Product and Mapping.");State=state;MappedProductId=productId;MappingId=mappingId;DecisionOperationId=operationId;DecidedByActor=Guard.Text(actor,256);DecisionReason=Guard.Text(reason,1000);DecisionEvidence=Guard.Text(decisionEvidence,8000);DecidedAt=Guard.Utc(at);Touch();}
}
/// <summary>
/// A tenant's external web shop, tied to one fulfilment store of the same tenant. Orders from the
/// channel take their StoreId from FulfilmentStoreId.
/// </summary>
public sealed class CommerceChannel:Entity{public Guid TenantId{get;private set;}public Guid FulfilmentStoreId{get;private set;}public string Key{get;private set;}="";public string Name{get;private set;}="";public CommerceChannelType Type{get;private set;}public string BaseUrl{get;private set;}="";public CommerceChannelState State{get;private set;}public Guid CreateOperationId{get;private set;}public long Version{get;private set;}=1;
/// <summary>
/// The URL is validated after Guard.Text. It must parse as an absolute URI with the https scheme,
/// so an http address or a relative path such as "/shop" throws.
/// </summary>
private CommerceChannel(){} public CommerceChannel(Tenant tenant,Store fulfilmentStore,string key,string name,string baseUrl,Guid operationId){Guard.Scope(tenant.Id,fulfilmentStore.TenantId);if(operationId==Guid.Empty)throw new ArgumentException();TenantId=tenant.Id;FulfilmentStoreId=fulfilmentStore.Id;Key=Guard.Text(key,64);Name=Guard.Text(name,200);BaseUrl=Guard.Text(baseUrl,500);if(!Uri.TryCreate(BaseUrl,UriKind.Absolute,out var uri)||uri.Scheme!=Uri.UriSchemeHttps)throw new ArgumentException("HTTPS channel URL required.");CreateOperationId=operationId;}
/// <summary>
/// Neither method checks the current state, and both call Touch even when the state does not
/// change.
/// </summary>
public void Activate(){State=CommerceChannelState.ACTIVE;Touch();} public void Pause(){State=CommerceChannelState.PAUSED;Touch();}
}
/// <summary>
/// Maps a tenant product to an external product id, and optionally a variation id, on one channel.
/// </summary>
public sealed class CommerceProductMapping:Entity{public Guid TenantId{get;private set;}public Guid ChannelId{get;private set;}public Guid ProductId{get;private set;}public long ExternalProductId{get;private set;}public long? ExternalVariationId{get;private set;}public string Sku{get;private set;}="";public CommerceMappingState State{get;private set;}public Guid OperationId{get;private set;}public long Version{get;private set;}=1;private CommerceProductMapping(){}
/// <summary>
/// Tenant ids must match and the external ids must be positive. The pattern "is &lt;=0" lets a null
/// variation through, so (42, null) is accepted while (42, 0) and (0, null) throw.
/// </summary>
public CommerceProductMapping(CommerceChannel channel,TenantProduct product,long externalProductId,long? externalVariationId,string sku,Guid operationId){if(channel.TenantId!=product.TenantId||externalProductId<=0||externalVariationId is <=0||operationId==Guid.Empty)throw new ArgumentException();TenantId=channel.TenantId;ChannelId=channel.Id;ProductId=product.Id;ExternalProductId=externalProductId;ExternalVariationId=externalVariationId;Sku=Guard.Text(sku,256);OperationId=operationId;}
/// <summary>
/// Retires unconditionally, so repeating the call is allowed and calls Touch again.
/// </summary>
public void Retire(){State=CommerceMappingState.RETIRED;Touch();}
}
/// <summary>
/// Holds the API and webhook reference strings and a fingerprint for one channel, with a lifecycle
/// state.
/// </summary>
public sealed class CommerceCredentialReference:Entity{public Guid TenantId{get;private set;}public Guid ChannelId{get;private set;}public string ApiSecretReference{get;private set;}="";public string WebhookSecretReference{get;private set;}="";public string Fingerprint{get;private set;}="";public CommerceCredentialState State{get;private set;}public Guid OperationId{get;private set;}public long Version{get;private set;}=1;private CommerceCredentialReference(){}
public CommerceCredentialReference(CommerceChannel channel,string apiSecretReference,string webhookSecretReference,string fingerprint,Guid operationId){if(operationId==Guid.Empty)throw new ArgumentException();TenantId=channel.TenantId;ChannelId=channel.Id;ApiSecretReference=Guard.Text(apiSecretReference,500);WebhookSecretReference=Guard.Text(webhookSecretReference,500);Fingerprint=Guard.Text(fingerprint,64);OperationId=operationId;}
/// <summary>
/// Both transitions are unconditional; nothing here stops a revoked reference from entering
/// ROTATING.
/// </summary>
public void BeginRotation(){State=CommerceCredentialState.ROTATING;Touch();}public void Revoke(){State=CommerceCredentialState.REVOKED;Touch();}
}
/// <summary>
/// Tracks a resumable import run for a channel: a plan fingerprint, a continuation cursor and
/// running review and conflict counts.
/// </summary>
public sealed class CommerceBootstrapRun:Entity{public Guid TenantId{get;private set;}public Guid ChannelId{get;private set;}public string PlanFingerprint{get;private set;}="";public string? ContinuationCursor{get;private set;}public CommerceBootstrapState State{get;private set;}public int ReviewedCount{get;private set;}public int ConflictCount{get;private set;}public Guid OperationId{get;private set;}public long Version{get;private set;}=1;private CommerceBootstrapRun(){}
/// <summary>
/// A dry run starts in DRY_RUN and a real run starts in READY.
/// </summary>
public CommerceBootstrapRun(CommerceChannel channel,string planFingerprint,bool dryRun,Guid operationId){if(operationId==Guid.Empty)throw new ArgumentException();TenantId=channel.TenantId;ChannelId=channel.Id;PlanFingerprint=Guard.Text(planFingerprint,64);OperationId=operationId;State=dryRun?CommerceBootstrapState.DRY_RUN:CommerceBootstrapState.READY;}
/// <summary>
/// The counts may stay equal or grow but never fall, so from 10 reviewed and 2 conflicts, (12, 2)
/// is accepted and (9, 3) throws. A null cursor marks the run COMPLETED and any other cursor marks
/// it RUNNING. The current State is not checked, so the cursor alone picks the next state.
/// </summary>
public void Checkpoint(string? cursor,int reviewed,int conflicts){if(reviewed<ReviewedCount||conflicts<ConflictCount)throw new InvalidOperationException("BOOTSTRAP_CHECKPOINT_REGRESSION");ContinuationCursor=Guard.OptionalText(cursor,500);ReviewedCount=reviewed;ConflictCount=conflicts;State=cursor==null?CommerceBootstrapState.COMPLETED:CommerceBootstrapState.RUNNING;Touch();}
}
/// <summary>
/// An order received from a channel. It keeps external identifiers, a payment state, a normalised
/// payload hash and text snapshots of the customer and delivery.
/// </summary>
public sealed class WebOrder:Entity{public Guid TenantId{get;private set;}public Guid ChannelId{get;private set;}public Guid StoreId{get;private set;}public string ExternalOrderId{get;private set;}="";public string ExternalNumber{get;private set;}="";public WebOrderState State{get;private set;}public WebPaymentState PaymentState{get;private set;}public string Currency{get;private set;}="";public string PayloadHash{get;private set;}="";public string CustomerReference{get;private set;}="";public string DeliverySnapshot{get;private set;}="";public string? PaymentReference{get;private set;}public DateTimeOffset OccurredAt{get;private set;}public long Version{get;private set;}=1;
private WebOrder(){}
/// <summary>
/// StoreId is copied from the channel's fulfilment store. State is not set here, so it starts at
/// WebOrderState's default value.
/// </summary>
public WebOrder(CommerceChannel channel,string externalOrderId,string externalNumber,string currency,WebPaymentState paymentState,string payloadHash,string customerReference,string deliverySnapshot,string? paymentReference,DateTimeOffset occurredAt){TenantId=channel.TenantId;ChannelId=channel.Id;StoreId=channel.FulfilmentStoreId;ExternalOrderId=Guard.Text(externalOrderId,128);ExternalNumber=Guard.Text(externalNumber,128);Currency=Guard.Text(currency,3);PaymentState=paymentState;PayloadHash=Hash(payloadHash);CustomerReference=Guard.Text(customerReference,200);DeliverySnapshot=Guard.Text(deliverySnapshot,4000);PaymentReference=Guard.OptionalText(paymentReference,256);OccurredAt=Guard.Utc(occurredAt);}
/// <summary>
/// Forward moves go through Move. Cancel works from any state except COMPLETED, including an
/// already cancelled order. MarkConflict does nothing on a COMPLETED or CANCELLED order instead of
/// throwing.
/// </summary>
public void Accept()=>Move(WebOrderState.ACCEPTED);public void BeginPicking()=>Move(WebOrderState.PICKING);public void Ready()=>Move(WebOrderState.READY);public void Complete()=>Move(WebOrderState.COMPLETED);public void Cancel(){if(State==WebOrderState.COMPLETED)throw new InvalidOperationException("COMPLETED_ORDER_IMMUTABLE");State=WebOrderState.CANCELLED;Touch();}public void MarkConflict(){if(State is not(WebOrderState.COMPLETED or WebOrderState.CANCELLED)){State=WebOrderState.CONFLICT;Touch();}}
/// <summary>
/// Progress follows the declared order of WebOrderState values: a target equal to or below the
/// current state throws, and so does any move out of COMPLETED or CANCELLED. Steps may be skipped,
/// so Ready() straight after ACCEPTED passes if READY is declared later.
/// </summary>
private void Move(WebOrderState next){if(next<=State||State is WebOrderState.COMPLETED or WebOrderState.CANCELLED)throw new InvalidOperationException("ORDER_STATUS_REGRESSION");State=next;Touch();}
/// <summary>
/// Accepts exactly 64 hexadecimal characters and lowercases them, so "AB12…" (64 chars) is stored
/// as "ab12…". A value of 63 characters or one containing 'g' throws.
/// </summary>
static string Hash(string value)=>value.Length==64&&value.All(Uri.IsHexDigit)?value.ToLowerInvariant():throw new ArgumentException("SHA-256 required.");
}
/// <summary>
/// One line of a web order. ProductId is nullable so a line can be stored before it is matched to a
/// tenant product.
/// </summary>
public sealed class WebOrderLine:Entity{public Guid TenantId{get;private set;}public Guid OrderId{get;private set;}public Guid? ProductId{get;private set;}public string ExternalLineId{get;private set;}="";public string Sku{get;private set;}="";public string NameSnapshot{get;private set;}="";public decimal Quantity{get;private set;}public decimal PackageQuantity{get;private set;}public decimal UnitPriceBrutto{get;private set;}public decimal VatRate{get;private set;}public decimal DrsUnitFee{get;private set;}public decimal DrsQuantity{get;private set;}public decimal LineTotalBrutto{get;private set;}public string RawSnapshot{get;private set;}="";
private WebOrderLine(){}
/// <summary>
/// Quantity and package quantity must be positive. Price, fees, DRS quantity and total may be zero
/// but not negative. The VAT rate is a fraction between 0 and 1, so 0.27 passes and 27 throws.
/// </summary>
public WebOrderLine(WebOrder order,string externalLineId,Guid? productId,string sku,string name,decimal quantity,decimal packageQuantity,decimal unitPriceBrutto,decimal vatRate,decimal drsUnitFee,decimal drsQuantity,decimal lineTotalBrutto,string rawSnapshot){if(quantity<=0||packageQuantity<=0||unitPriceBrutto<0||vatRate<0||vatRate>1||drsUnitFee<0||drsQuantity<0||lineTotalBrutto<0)throw new ArgumentOutOfRangeException();TenantId=order.TenantId;OrderId=order.Id;ProductId=productId;ExternalLineId=Guard.Text(externalLineId,128);Sku=Guard.Text(sku,256);NameSnapshot=Guard.Text(name,500);Quantity=quantity;PackageQuantity=packageQuantity;UnitPriceBrutto=unitPriceBrutto;VatRate=vatRate;DrsUnitFee=drsUnitFee;DrsQuantity=drsQuantity;LineTotalBrutto=lineTotalBrutto;RawSnapshot=Guard.Text(rawSnapshot,8000);}}
/// <summary>
/// Stock held in a store for one order line until it is consumed or released.
/// </summary>
public sealed class WebInventoryReservation:Entity{public Guid TenantId{get;private set;}public Guid OrderId{get;private set;}public Guid OrderLineId{get;private set;}public Guid StoreId{get;private set;}public Guid ProductId{get;private set;}public decimal Quantity{get;private set;}public WebReservationState State{get;private set;}public Guid OperationId{get;private set;}public DateTimeOffset? ClosedAt{get;private set;}
private WebInventoryReservation(){}
/// <summary>
/// Quantity must be positive. State is not set, so the reservation starts at the enum's default
/// value.
/// </summary>
public WebInventoryReservation(WebOrder order,WebOrderLine line,Guid storeId,Guid productId,decimal quantity,Guid operationId){if(quantity<=0||operationId==Guid.Empty)throw new ArgumentException();TenantId=order.TenantId;OrderId=order.Id;OrderLineId=line.Id;StoreId=storeId;ProductId=productId;Quantity=quantity;OperationId=operationId;}
public void Consume(DateTimeOffset now)=>Close(WebReservationState.CONSUMED,now);public void Release(DateTimeOffset now)=>Close(WebReservationState.RELEASED,now);
/// <summary>
/// Only an ACTIVE reservation closes, and later calls return silently. The first Consume or Release
/// wins and repeats are harmless.
/// </summary>
void Close(WebReservationState state,DateTimeOffset now){if(State!=WebReservationState.ACTIVE)return;State=state;ClosedAt=Guard.Utc(now);Touch();}
}
/// <summary>
/// Record of one inbound delivery for a channel, keyed by DeliveryId and a payload hash. It notes
/// whether the delivery was applied, replayed or rejected.
/// </summary>
public sealed class WebDelivery:Entity{public Guid TenantId{get;private set;}public Guid ChannelId{get;private set;}public string DeliveryId{get;private set;}="";public WebDeliverySource Source{get;private set;}public WebDeliveryState State{get;private set;}public string PayloadHash{get;private set;}="";public Guid? OrderId{get;private set;}public DateTimeOffset ReceivedAt{get;private set;}
private WebDelivery(){}
public WebDelivery(CommerceChannel channel,string deliveryId,WebDeliverySource source,string payloadHash,DateTimeOffset receivedAt){TenantId=channel.TenantId;ChannelId=channel.Id;DeliveryId=Guard.Text(deliveryId,200);Source=source;PayloadHash=Guard.Text(payloadHash,64);ReceivedAt=Guard.Utc(receivedAt);}
/// <summary>
/// Apply and Replay both link the order. Reject leaves any earlier OrderId in place. None of the
/// three checks the current state.
/// </summary>
public void Apply(Guid orderId){OrderId=orderId;State=WebDeliveryState.APPLIED;Touch();}public void Replay(Guid orderId){OrderId=orderId;State=WebDeliveryState.REPLAYED;Touch();}public void Reject(){State=WebDeliveryState.REJECTED;Touch();}
}
/// <summary>
/// Audit record of one operation on a web order, with a free-text kind, a fingerprint and the
/// actor.
/// </summary>
public sealed class WebOrderMutation:Entity{public Guid TenantId{get;private set;}public Guid OrderId{get;private set;}public Guid OperationId{get;private set;}public string Kind{get;private set;}="";public string Fingerprint{get;private set;}="";public string Actor{get;private set;}="";public DateTimeOffset OccurredAt{get;private set;}
private WebOrderMutation(){}
/// <summary>
/// Tenant and order ids come from the order instance. An empty operation id throws before anything
/// is assigned.
/// </summary>
public WebOrderMutation(WebOrder order,Guid operationId,string kind,string fingerprint,string actor,DateTimeOffset occurredAt){if(operationId==Guid.Empty)throw new ArgumentException();TenantId=order.TenantId;OrderId=order.Id;OperationId=operationId;Kind=Guard.Text(kind,64);Fingerprint=Guard.Text(fingerprint,64);Actor=Guard.Text(actor,200);OccurredAt=Guard.Utc(occurredAt);}
}
