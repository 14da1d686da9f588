/*
 * Models supplier purchase orders: a header with a method-gated status lifecycle, lines that tie a
 * supplier item to a product with an expected price, a counter per tenant and store, and an audit
 * record for each change. The header's fulfillment status is derived from received and ordered
 * totals that the caller supplies. The sequence number and reference are passed into Submit by the
 * caller. Lines copy the tenant, order and supplier ids from the order when they are created.
 */
namespace Jallavan.Domain;
/// <summary>
/// Supplier purchase order moving DRAFT, READY, SUBMITTED, then PARTIALLY_RECEIVED or
/// RECEIVED, and finally CLOSED or CANCELLED.
/// </summary>
public sealed class PurchaseOrder:Entity{
public string Currency{get;private set;}="HUF"; public string CreatedBy{get;private set;}=""; public string SupplierSnapshot{get;private set;}=""; public string StoreSnapshot{get;private set;}="";
public long Version{get;private set;}=1;
private PurchaseOrder(){}
/// <summary>
/// All four ids must be non-empty. Currency is normalized by CurrencyCode, and the notes are
/// optional with a 2000-character limit. The supplier and store snapshots are required text with a
/// 4000-character limit.
/// </summary>
public PurchaseOrder(Guid tenantId,Guid storeId,Guid supplierId,PurchaseOrderSource source,Guid? sourceAdvisoryId,string currency,Guid operationId,string actor,DateTimeOffset at,DateOnly? requestedDeliveryDate,string internalNote,string supplierNote,string supplierSnapshot,string storeSnapshot){if(tenantId==Guid.Empty||storeId==Guid.Empty||supplierId==Guid.Empty||operationId==Guid.Empty)throw new ArgumentException();TenantId=tenantId;StoreId=storeId;SupplierId=supplierId;Source=source;SourceAdvisoryId=sourceAdvisoryId;Currency=CurrencyCode(currency);CreateOperationId=operationId;CreatedBy=Guard.Text(actor,256);CreatedAtUtc=Guard.Utc(at);RequestedDeliveryDate=requestedDeliveryDate;InternalNote=Guard.OptionalText(internalNote,2000);SupplierFacingNote=Guard.OptionalText(supplierNote,2000);SupplierSnapshot=Guard.Text(supplierSnapshot,4000);StoreSnapshot=Guard.Text(storeSnapshot,4000);}
public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid SupplierId{get;private set;}public PurchaseOrderSource Source{get;private set;}public Guid? SourceAdvisoryId{get;private set;}
public PurchaseOrderStatus Status{get;private set;}
public Guid CreateOperationId{get;private set;}public DateTimeOffset CreatedAtUtc{get;private set;}
public Guid? SubmitOperationId{get;private set;}public string? SubmittedBy{get;private set;}public DateTimeOffset? SubmittedAtUtc{get;private set;}public PurchaseOrderSubmissionChannel? SubmissionChannel{get;private set;}public string? Reference{get;private set;}public long? Sequence{get;private set;}public string? SupplierExternalReference{get;private set;}public DateOnly? RequestedDeliveryDate{get;private set;}public DateOnly? ExpectedDeliveryDate{get;private set;}public string? InternalNote{get;private set;}public string? SupplierFacingNote{get;private set;}public Guid? SupplierContactId{get;private set;}public string? SupplierContactSnapshot{get;private set;}
public Guid? ClosedOperationId{get;private set;}public string? ClosedBy{get;private set;}public DateTimeOffset? ClosedAtUtc{get;private set;}public string? ClosureReason{get;private set;}public decimal? ShortfallQuantityAtClose{get;private set;}
public Guid? CancelOperationId{get;private set;}public string? CancelledBy{get;private set;}public DateTimeOffset? CancelledAtUtc{get;private set;}public string? CancellationReason{get;private set;}
/// <summary>
/// Allowed in DRAFT or READY, and it always sets the status back to DRAFT. A READY order that is
/// edited therefore needs Ready() again before Submit will accept it.
/// </summary>
public void EditHeader(Guid storeId,Guid supplierId,string currency,DateOnly? requestedDate,string? internalNote,string? supplierNote,Guid? contactId,string? contactSnapshot){EnsureDraft();StoreId=storeId;SupplierId=supplierId;Currency=CurrencyCode(currency);RequestedDeliveryDate=requestedDate;InternalNote=Guard.OptionalText(internalNote,2000);SupplierFacingNote=Guard.OptionalText(supplierNote,2000);SupplierContactId=contactId;SupplierContactSnapshot=Guard.OptionalText(contactSnapshot,4000);Status=PurchaseOrderStatus.DRAFT; Touch();}
/// <summary>
/// Unlike Ready, this does nothing instead of throwing when the order is not READY.
/// </summary>
public void Demote(){ if(Status==PurchaseOrderStatus.READY){Status=PurchaseOrderStatus.DRAFT;Touch();} }
/// <summary>
/// Calling this on an order that is already READY is allowed and leaves it READY.
/// </summary>
public void Ready(){ if(Status is not (PurchaseOrderStatus.DRAFT or PurchaseOrderStatus.READY))throw new InvalidOperationException("PO_NOT_EDITABLE");Status=PurchaseOrderStatus.READY;Touch();}
/// <summary>
/// Only a READY order can be submitted. The sequence and reference are stored as given, and the
/// reference is limited to 100 characters.
/// </summary>
public void Submit(Guid operationId,string actor,PurchaseOrderSubmissionChannel channel,string reference,long sequence,DateTimeOffset at){if(Status!=PurchaseOrderStatus.READY)throw new InvalidOperationException("PO_NOT_READY");SubmitOperationId=operationId;SubmittedBy=Guard.Text(actor,256);SubmissionChannel=channel;Reference=Guard.Text(reference,100);Sequence=sequence;SubmittedAtUtc=Guard.Utc(at);Status=PurchaseOrderStatus.SUBMITTED;Touch();}
/// <summary>
/// Allowed once the order is submitted and before it is closed or cancelled. Passing null clears
/// the internal note, because the note is overwritten rather than merged.
/// </summary>
public void UpdateOperational(string? externalReference,DateOnly? expectedDeliveryDate,string? note){EnsureSubmittedOpenOrReceived();SupplierExternalReference=Guard.OptionalText(externalReference,256);ExpectedDeliveryDate=expectedDeliveryDate;InternalNote=Guard.OptionalText(note,2000);Touch();}
/// <summary>
/// Status follows totals: nothing received gives SUBMITTED, at least the ordered amount gives RECEIVED
/// (over-delivery included), anything between gives PARTIALLY_RECEIVED. Example: 4 of 10 gives
/// PARTIALLY_RECEIVED.
/// </summary>
public void ApplyFulfillment(decimal received,decimal ordered){if(Status is PurchaseOrderStatus.CLOSED or PurchaseOrderStatus.CANCELLED)throw new InvalidOperationException("PO_CLOSED");if(SubmitOperationId is null)throw new InvalidOperationException("PO_NOT_SUBMITTED");Status=received<=0?PurchaseOrderStatus.SUBMITTED:received>=ordered?PurchaseOrderStatus.RECEIVED:PurchaseOrderStatus.PARTIALLY_RECEIVED;Touch();}
/// <summary>
/// The shortfall is stored as passed in; nothing here computes it.
/// </summary>
public void Close(Guid operationId,string actor,string reason,decimal shortfall,DateTimeOffset at){if(Status is not (PurchaseOrderStatus.SUBMITTED or PurchaseOrderStatus.PARTIALLY_RECEIVED or PurchaseOrderStatus.RECEIVED))throw new InvalidOperationException("PO_NOT_CLOSABLE");ClosedOperationId=operationId;ClosedBy=Guard.Text(actor,256);ClosureReason=Guard.Text(reason,1000);ShortfallQuantityAtClose=shortfall;ClosedAtUtc=Guard.Utc(at);Status=PurchaseOrderStatus.CLOSED;Touch();}
/// <summary>
/// Cancellation is possible only before any receipt. Once the order is PARTIALLY_RECEIVED or
/// RECEIVED, it can only be closed.
/// </summary>
public void Cancel(Guid operationId,string actor,string reason,DateTimeOffset at){if(Status is not (PurchaseOrderStatus.DRAFT or PurchaseOrderStatus.READY or PurchaseOrderStatus.SUBMITTED))throw new InvalidOperationException("PO_NOT_CANCELLABLE");CancelOperationId=operationId;CancelledBy=Guard.Text(actor,256);CancellationReason=Guard.Text(reason,1000);CancelledAtUtc=Guard.Utc(at);Status=PurchaseOrderStatus.CANCELLED;Touch();}
/// <summary>
/// Public so other code can check editability, and it treats READY as editable.
/// </summary>
public void EnsureDraft(){if(Status is not (PurchaseOrderStatus.DRAFT or PurchaseOrderStatus.READY))throw new InvalidOperationException("PO_NOT_EDITABLE");}
/// <summary>
/// Any status not listed here is allowed, which is SUBMITTED, PARTIALLY_RECEIVED and RECEIVED among
/// the transitions above.
/// </summary>
private void EnsureSubmittedOpenOrReceived(){if(Status is PurchaseOrderStatus.DRAFT or PurchaseOrderStatus.READY or PurchaseOrderStatus.CLOSED or PurchaseOrderStatus.CANCELLED)throw new InvalidOperationException("PO_OPERATION_NOT_ALLOWED");}
/// <summary>
/// The text is limited to 3 characters, upper-cased, and must then be exactly three letters A–Z.
/// "huf" becomes "HUF", while "HU" or "H1F" is rejected.
/// </summary>
private static string CurrencyCode(string value){value=Guard.Text(value,3).ToUpperInvariant();if(value.Length!=3||value.Any(x=>x<'A'||x>'Z'))throw new ArgumentException("Invalid currency.");return value;}
}
public sealed class PurchaseOrderLine:Entity{
public string SupplierItemCode{get;private set;}="";
public string ProductSnapshot{get;private set;}="";
public long Version{get;private set;}=1;
private PurchaseOrderLine(){}
/// <summary>
/// The quantities must be positive, and the multiplier must be positive when given. VAT is a
/// fraction from 0 to 1, so 0.27 passes and 27 fails. Null prices or rates pass the range checks
/// because lifted comparisons with null are false. The order, tenant and supplier ids are copied
/// from po, and ValidatePriceSource runs last.
/// </summary>
public PurchaseOrderLine(PurchaseOrder po,Guid mappingId,long mappingVersion,Guid historicalProductId,Guid productId,string itemCode,string productSnapshot,string? supplierDescription,string? supplierBarcode,decimal supplierOrderQuantity,string? supplierOrderUnit,decimal? packageMultiplier,decimal orderedQuantity,decimal? expectedNet,decimal? expectedVatRate,decimal? expectedBrutto,ExpectedPriceSource priceSource,Guid? priceSourceReceivingLineId,DateTimeOffset? observedAt,string? freshness,bool? drs,string? note){InventoryQuantity.ValidatePositive(supplierOrderQuantity);InventoryQuantity.ValidatePositive(orderedQuantity);if(packageMultiplier is not null)InventoryQuantity.ValidatePositive(packageMultiplier.Value);if(expectedNet<0||expectedBrutto<0||expectedVatRate is < 0 or > 1)throw new ArgumentOutOfRangeException();TenantId=po.TenantId;PurchaseOrderId=po.Id;SupplierId=po.SupplierId;MappingId=mappingId;MappingVersion=mappingVersion;HistoricalProductId=historicalProductId;ProductId=productId;SupplierItemCode=Guard.Text(itemCode,256);ProductSnapshot=Guard.Text(productSnapshot,4000);SupplierDescription=Guard.OptionalText(supplierDescription,1000);SupplierBarcode=Guard.OptionalText(supplierBarcode,256);SupplierOrderQuantity=supplierOrderQuantity;SupplierOrderUnit=Guard.OptionalText(supplierOrderUnit,128);PackageMultiplier=packageMultiplier;OrderedMerchandiseQuantity=orderedQuantity;ExpectedNetUnit=expectedNet;ExpectedVatRate=expectedVatRate;ExpectedBruttoUnit=expectedBrutto;PriceSource=priceSource;PriceSourceReceivingLineId=priceSourceReceivingLineId;PriceObservedAt=observedAt.HasValue?Guard.Utc(observedAt.Value):null;PriceFreshness=Guard.OptionalText(freshness,64);ExpectedDrs=drs;Note=Guard.OptionalText(note,1000);ValidatePriceSource();}
public Guid TenantId{get;private set;}public Guid PurchaseOrderId{get;private set;}public Guid SupplierId{get;private set;}public Guid MappingId{get;private set;}public long MappingVersion{get;private set;}public Guid HistoricalProductId{get;private set;}public Guid ProductId{get;private set;}public string? SupplierDescription{get;private set;}public string? SupplierBarcode{get;private set;}public decimal SupplierOrderQuantity{get;private set;}public string? SupplierOrderUnit{get;private set;}public decimal? PackageMultiplier{get;private set;}public decimal OrderedMerchandiseQuantity{get;private set;}
public decimal? ExpectedNetUnit{get;private set;}public decimal? ExpectedVatRate{get;private set;}public decimal? ExpectedBruttoUnit{get;private set;}public ExpectedPriceSource PriceSource{get;private set;}public Guid? PriceSourceReceivingLineId{get;private set;}public DateTimeOffset? PriceObservedAt{get;private set;}public string? PriceFreshness{get;private set;}public bool? ExpectedDrs{get;private set;}public string? Note{get;private set;}
public bool Removed{get;private set;}
/// <summary>
/// Rejected after Remove. Here the price range checks run only in ValidatePriceSource, so bad
/// prices throw InvalidOperationException instead of the constructor's ArgumentOutOfRangeException.
/// </summary>
public void Update(decimal supplierQty,string unit,decimal? multiplier,decimal ordered,decimal? net,decimal? vat,decimal? brutto,ExpectedPriceSource source,Guid? receivingLineId,DateTimeOffset? observedAt,string freshness,bool? drs,string? note){if(Removed)throw new InvalidOperationException("PO_LINE_REMOVED");InventoryQuantity.ValidatePositive(supplierQty);InventoryQuantity.ValidatePositive(ordered);if(multiplier is not null)InventoryQuantity.ValidatePositive(multiplier.Value);SupplierOrderQuantity=supplierQty;SupplierOrderUnit=Guard.OptionalText(unit,128);PackageMultiplier=multiplier;OrderedMerchandiseQuantity=ordered;ExpectedNetUnit=net;ExpectedVatRate=vat;ExpectedBruttoUnit=brutto;PriceSource=source;PriceSourceReceivingLineId=receivingLineId;PriceObservedAt=observedAt;PriceFreshness=Guard.OptionalText(freshness,64);ExpectedDrs=drs;Note=Guard.OptionalText(note,1000);ValidatePriceSource();Touch();}
/// <summary>
/// This is a soft delete that can be called more than once; the line stays but refuses further
/// updates.
/// </summary>
public void Remove(){ if(Removed)return;Removed=true;Touch();}
private void ValidatePriceSource(){
 // An UNKNOWN source must not carry a net or gross unit price, though a VAT rate may still be set.
 if(PriceSource==ExpectedPriceSource.UNKNOWN&&(ExpectedNetUnit is not null||ExpectedBruttoUnit is not null))throw new InvalidOperationException("UNKNOWN_PRICE_HAS_VALUE");
 // A price taken from an earlier receipt must name the receiving line it came from.
 if(PriceSource==ExpectedPriceSource.HISTORICAL_RECEIVING&&PriceSourceReceivingLineId is null)throw new InvalidOperationException("HISTORICAL_SOURCE_REQUIRED");
 if(ExpectedNetUnit<0||ExpectedBruttoUnit<0||ExpectedVatRate is <0 or >1)throw new InvalidOperationException("INVALID_EXPECTED_PRICE");}
}
/// <summary>
/// Keeps one counter for each tenant and store.
/// </summary>
public sealed class PurchaseOrderNumberSequence:Entity{
private PurchaseOrderNumberSequence(){}
public PurchaseOrderNumberSequence(Guid tenantId,Guid storeId){TenantId=tenantId;StoreId=storeId;}
public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public long LastValue{get;private set;}
/// <summary>
/// Increments before returning, so a new counter gives 1 first and then 2.
/// </summary>
public long Next(){LastValue++;return LastValue;}
}
public sealed class PurchaseOrderMutation:Entity{
public string Actor{get;private set;}="";public string Reason{get;private set;}="";public string ContextFingerprint{get;private set;}="";
private PurchaseOrderMutation(){}
/// <summary>
/// An audit entry for one action on an order, optionally tied to one line. The fingerprint is
/// limited to 64 characters, and the before and after states are optional text up to 8000
/// characters each.
/// </summary>
public PurchaseOrderMutation(PurchaseOrder po,Guid operationId,PurchaseOrderMutationAction action,string actor,PlatformRole role,string reason,string fingerprint,DateTimeOffset at,Guid? lineId=null,string? before=null,string? after=null){if(operationId==Guid.Empty)throw new ArgumentException();TenantId=po.TenantId;PurchaseOrderId=po.Id;PurchaseOrderLineId=lineId;OperationId=operationId;Action=action;Actor=Guard.Text(actor,256);ActorRole=role;Reason=Guard.Text(reason,2000);ContextFingerprint=Guard.Text(fingerprint,64);BeforeState=Guard.OptionalText(before,8000);AfterState=Guard.OptionalText(after,8000);OccurredAt=Guard.Utc(at);}
public Guid TenantId{get;private set;}public Guid PurchaseOrderId{get;private set;}public Guid? PurchaseOrderLineId{get;private set;}public Guid OperationId{get;private set;}
public PurchaseOrderMutationAction Action{get;private set;}public PlatformRole ActorRole{get;private set;}public string? BeforeState{get;private set;}public string? AfterState{get;private set;}public DateTimeOffset OccurredAt{get;private set;}
}
