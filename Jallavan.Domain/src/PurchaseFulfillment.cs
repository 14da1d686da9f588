/*
 * Keeps running matched quantities for purchase order lines and goods-receiving lines, and stores
 * single and proposed matches between them. PurchaseOrderLineFulfillment and
 * ReceivingLineAllocationEntitlement each copy a starting quantity when constructed. They grow
 * their counter only through Allocate, which rejects a non-positive amount through
 * InventoryQuantity.ValidatePositive and any amount that would carry the counter past that
 * starting quantity. PurchaseOrderReceivingAllocation and ReceivingDraftPurchaseOrderAllocation
 * are filled once by their constructors and offer no way to change them. The classes hold no
 * references to one another and are tied together only by the ids they copy.
 */
namespace Jallavan.Domain;
public sealed class PurchaseOrderLineFulfillment:Entity
{
    private PurchaseOrderLineFulfillment(){}
    /// <summary>
    /// The ordered quantity is copied once here, so a later change to the purchase order line does
    /// not move the ceiling that Allocate checks against; ReceivedQuantity starts at zero.
    /// </summary>
    public PurchaseOrderLineFulfillment(PurchaseOrderLine line){TenantId=line.TenantId;PurchaseOrderId=line.PurchaseOrderId;PurchaseOrderLineId=line.Id;OriginalOrderedQuantity=line.OrderedMerchandiseQuantity;}
    public Guid TenantId{get;private set;}public Guid PurchaseOrderId{get;private set;}public Guid PurchaseOrderLineId{get;private set;}
    public decimal OriginalOrderedQuantity{get;private set;}public decimal ReceivedQuantity{get;private set;}
    /// <summary>
    /// Never negative; with 10 ordered and 7 received it reports 3.
    /// </summary>
    public decimal Outstanding=>Math.Max(OriginalOrderedQuantity-ReceivedQuantity,0);
    public long Version{get;private set;}=1;
    /// <summary>
    /// The ceiling check runs before the add, so a refused call leaves ReceivedQuantity as it was.
    /// With 10 ordered and 7 received, Allocate(3) succeeds and reaches exactly 10, while
    /// Allocate(4) would make 11 and throws PO_LINE_OVER_ALLOCATION.
    /// </summary>
    public void Allocate(decimal quantity){InventoryQuantity.ValidatePositive(quantity);if(ReceivedQuantity+quantity>OriginalOrderedQuantity)throw new InvalidOperationException("PO_LINE_OVER_ALLOCATION");ReceivedQuantity+=quantity;Touch();}
}
public sealed class ReceivingLineAllocationEntitlement:Entity
{
    private ReceivingLineAllocationEntitlement(){}
    /// <summary>
    /// Only merchandise lines with a positive accepted quantity qualify; a null or
    /// zero accepted quantity throws.
    /// </summary>
    public ReceivingLineAllocationEntitlement(GoodsReceivingLine line){if(line.Classification!=ReceivingLineClassification.MERCHANDISE||line.AcceptedPhysicalQuantity is null or<=0)throw new InvalidOperationException("RECEIVING_LINE_NOT_ALLOCATABLE");TenantId=line.TenantId;GoodsReceivingId=line.ReceivingId;GoodsReceivingLineId=line.Id;OriginalAllocatableQuantity=line.AcceptedPhysicalQuantity.Value;}
    public Guid TenantId{get;private set;}public Guid GoodsReceivingId{get;private set;}public Guid GoodsReceivingLineId{get;private set;}
    public decimal OriginalAllocatableQuantity{get;private set;}public decimal AllocatedQuantity{get;private set;}
    public decimal Remaining=>Math.Max(OriginalAllocatableQuantity-AllocatedQuantity,0);
    public long Version{get;private set;}=1;
    /// <summary>
    /// Same ceiling rule as the purchase order side: with 5 accepted and 5 already allocated,
    /// Remaining is 0 and any further positive amount throws RECEIVING_LINE_OVER_ALLOCATION.
    /// </summary>
    public void Allocate(decimal quantity){InventoryQuantity.ValidatePositive(quantity);if(AllocatedQuantity+quantity>OriginalAllocatableQuantity)throw new InvalidOperationException("RECEIVING_LINE_OVER_ALLOCATION");AllocatedQuantity+=quantity;Touch();}
}
public sealed class PurchaseOrderReceivingAllocation:Entity
{
    private PurchaseOrderReceivingAllocation(){}
    /// <summary>
    /// Every field is assigned here and all setters are private, so one allocation is a fixed
    /// record; the quantity must be positive, actor and evidence go through Guard.Text with limits
    /// of 256 and 4000, and the timestamp goes through Guard.Utc.
    /// </summary>
    public PurchaseOrderReceivingAllocation(Guid tenantId,Guid storeId,Guid supplierId,Guid poId,Guid poLineId,Guid receivingId,Guid receivingLineId,Guid historicalProductId,Guid productId,decimal quantity,PurchaseOrderAllocationSource source,Guid operationId,string actor,string evidence,DateTimeOffset at){InventoryQuantity.ValidatePositive(quantity);TenantId=tenantId;StoreId=storeId;SupplierId=supplierId;PurchaseOrderId=poId;PurchaseOrderLineId=poLineId;GoodsReceivingId=receivingId;GoodsReceivingLineId=receivingLineId;HistoricalProductId=historicalProductId;ProductId=productId;Quantity=quantity;Source=source;OperationId=operationId;Actor=Guard.Text(actor,256);Evidence=Guard.Text(evidence,4000);AllocatedAtUtc=Guard.Utc(at);}
    public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid SupplierId{get;private set;}public Guid PurchaseOrderId{get;private set;}public Guid PurchaseOrderLineId{get;private set;}public Guid GoodsReceivingId{get;private set;}public Guid GoodsReceivingLineId{get;private set;}public Guid HistoricalProductId{get;private set;}public Guid ProductId{get;private set;}public decimal Quantity{get;private set;}public PurchaseOrderAllocationSource Source{get;private set;}public Guid OperationId{get;private set;}public string Actor{get;private set;}="";public string Evidence{get;private set;}="";public DateTimeOffset AllocatedAtUtc{get;private set;}
}
public sealed class ReceivingDraftPurchaseOrderAllocation:Entity
{
    private ReceivingDraftPurchaseOrderAllocation(){}
    /// <summary>
    /// Holds a positive proposed quantity for one receiving draft line against one purchase order
    /// line; nothing here touches the fulfillment or entitlement counters.
    /// </summary>
    public ReceivingDraftPurchaseOrderAllocation(Guid tenantId,Guid draftId,Guid draftLineId,Guid poId,Guid poLineId,decimal proposedQuantity,Guid operationId){InventoryQuantity.ValidatePositive(proposedQuantity);TenantId=tenantId;ReceivingDraftId=draftId;ReceivingDraftLineId=draftLineId;PurchaseOrderId=poId;PurchaseOrderLineId=poLineId;ProposedQuantity=proposedQuantity;OperationId=operationId;}
    public Guid TenantId{get;private set;}public Guid ReceivingDraftId{get;private set;}public Guid ReceivingDraftLineId{get;private set;}public Guid PurchaseOrderId{get;private set;}public Guid PurchaseOrderLineId{get;private set;}public decimal ProposedQuantity{get;private set;}public Guid OperationId{get;private set;}
}
