/*
 * Models stock transfers between two different stores of one tenant. A per-source-store counter
 * supplies sequence numbers. The transfer header follows DRAFT, SUBMITTED, DISPATCHED, then
 * PARTIALLY_RECEIVED or COMPLETED, and can be cancelled only before dispatch. Lines track
 * requested, dispatched and received quantities. Dispatch, receipt, lot-allocation and mutation
 * records capture each event, with per-line entries pointing at inventory movement ids. Header and
 * line state are kept separately: nothing here makes StockTransfer.Dispatch or ApplyReceipt call
 * the line methods, so callers must keep them in step.
 */
using System.Security.Cryptography;

namespace Jallavan.Domain;
/// <summary>
/// Numbers transfers per tenant and source store. LastValue starts at 0.
/// </summary>
public sealed class StockTransferNumberSequence:Entity{
    private StockTransferNumberSequence(){}
    public StockTransferNumberSequence(Guid tenantId,Guid sourceStoreId){
        if(tenantId==Guid.Empty||sourceStoreId==Guid.Empty) throw new ArgumentException();
        TenantId=tenantId;SourceStoreId=sourceStoreId;
    }
    public Guid TenantId{get;private set;}public Guid SourceStoreId{get;private set;}public long LastValue{get;private set;}
    /// <summary>
    /// Increments and then returns, so a new sequence yields 1, then 2, then 3. It does not call
    /// Touch.
    /// </summary>
    public long Next(){return LastValue+=1;}
}
/// <summary>
/// Status is not set by the constructor, so a new transfer starts at the enum's default value.
/// Submit only works if that value is DRAFT.
/// </summary>
public sealed class StockTransfer:Entity{
    private StockTransfer(){}
    public StockTransfer(Guid tenantId,Guid sourceStoreId,Guid destinationStoreId,string reference,long sequence,string actor,Guid operationId,DateTimeOffset at,string note){
        // Source and destination must differ. The sequence number and reference are stored as
        // given, with no check against the sequence entity.
        if(tenantId==Guid.Empty||sourceStoreId==Guid.Empty||destinationStoreId==Guid.Empty||operationId==Guid.Empty||sourceStoreId==destinationStoreId)throw new ArgumentException();
        TenantId=tenantId;SourceStoreId=sourceStoreId;DestinationStoreId=destinationStoreId;Reference=Guard.Text(reference,100);Sequence=sequence;CreatedBy=Guard.Text(actor,200);CreateOperationId=operationId;CreatedAtUtc=Guard.Utc(at);Note=Guard.OptionalText(note,2000);
    }
    public Guid TenantId{get;private set;}public Guid SourceStoreId{get;private set;}public Guid DestinationStoreId{get;private set;}
    public string Reference{get;private set;}=""; public long Sequence{get;private set;}public StockTransferStatus Status{get;private set;}
    public Guid CreateOperationId{get;private set;}public DateTimeOffset CreatedAtUtc{get;private set;}public string? Note{get;private set;}
    public string CreatedBy{get;private set;}=""; public string? SubmittedBy{get;private set;}public Guid? SubmitOperationId{get;private set;}public DateTimeOffset? SubmittedAtUtc{get;private set;}
    public string? DispatchedBy{get;private set;}public Guid? DispatchOperationId{get;private set;}public DateTimeOffset? DispatchedAtUtc{get;private set;}public DateTimeOffset? CompletedAtUtc{get;private set;}
    public string? CancelledBy{get;private set;}public Guid? CancelOperationId{get;private set;}public DateTimeOffset? CancelledAtUtc{get;private set;}
    public long Version{get;private set;}=1;
    /// <summary>
    /// Allowed only from DRAFT; from any other status Require throws TRANSFER_REQUIRES_DRAFT. The
    /// operation id is not checked for empty here.
    /// </summary>
    public void Submit(string actor,Guid operationId,DateTimeOffset at){Require(StockTransferStatus.DRAFT);SubmittedBy=Guard.Text(actor,200);SubmitOperationId=operationId;SubmittedAtUtc=Guard.Utc(at);Status=StockTransferStatus.SUBMITTED;Touch();}
    /// <summary>
    /// Performs only the DRAFT check and Touch. It lets edits to draft content bump the header
    /// while refusing them once the transfer has left DRAFT.
    /// </summary>
    public void DraftChanged(){Require(StockTransferStatus.DRAFT);Touch();}
    /// <summary>
    /// Allowed only from SUBMITTED. Line quantities are not changed here.
    /// </summary>
    public void Dispatch(string actor,Guid operationId,DateTimeOffset at){Require(StockTransferStatus.SUBMITTED);DispatchedBy=Guard.Text(actor,200);DispatchOperationId=operationId;DispatchedAtUtc=Guard.Utc(at);Status=StockTransferStatus.DISPATCHED;Touch();}
    /// <summary>
    /// Can be repeated while PARTIALLY_RECEIVED. The caller decides completeness; it is not
    /// computed from the lines. For example, two calls with false followed by one with true end in
    /// COMPLETED with CompletedAtUtc set.
    /// </summary>
    public void ApplyReceipt(bool complete,DateTimeOffset at){if(Status is not(StockTransferStatus.DISPATCHED or StockTransferStatus.PARTIALLY_RECEIVED))throw new InvalidOperationException("TRANSFER_NOT_RECEIVABLE");Status=complete?StockTransferStatus.COMPLETED:StockTransferStatus.PARTIALLY_RECEIVED;if(complete)CompletedAtUtc=Guard.Utc(at);Touch();}
    /// <summary>
    /// DISPATCHED, PARTIALLY_RECEIVED, COMPLETED and an already CANCELLED transfer all throw.
    /// </summary>
    public void Cancel(string actor,Guid operationId,DateTimeOffset at){if(Status is not(StockTransferStatus.DRAFT or StockTransferStatus.SUBMITTED))throw new InvalidOperationException("TRANSFER_CANNOT_CANCEL_AFTER_DISPATCH");CancelledBy=Guard.Text(actor,200);CancelOperationId=operationId;CancelledAtUtc=Guard.Utc(at);Status=StockTransferStatus.CANCELLED;Touch();}
    /// <summary>
    /// The error code embeds the enum name, for example TRANSFER_REQUIRES_SUBMITTED.
    /// </summary>
    private void Require(StockTransferStatus status){if(Status!=status)throw new InvalidOperationException($"TRANSFER_REQUIRES_{status}");}
}
public sealed class StockTransferLine:Entity{
    private StockTransferLine(){}
    public StockTransferLine(StockTransfer transfer,Guid productId,decimal requestedQuantity,string productSnapshot){InventoryQuantity.ValidatePositive(requestedQuantity);TenantId=transfer.TenantId;TransferId=transfer.Id;ProductId=productId;RequestedQuantity=requestedQuantity;ProductSnapshot=Guard.Text(productSnapshot,2000);}
    public Guid TenantId{get;private set;}public Guid TransferId{get;private set;}public Guid ProductId{get;private set;}
    public decimal RequestedQuantity{get;private set;}public decimal DispatchedQuantity{get;private set;}public decimal ReceivedQuantity{get;private set;}
    /// <summary>
    /// For example, 10 dispatched and 4 received leaves 6. Before dispatch this is 0, so Receive
    /// fails on an undispatched line.
    /// </summary>
    public decimal RemainingQuantity=>DispatchedQuantity-ReceivedQuantity;
    public string ProductSnapshot{get;private set;}=""; public long Version{get;private set;}=1;
    /// <summary>
    /// Editable only while nothing has been dispatched or received. The header status is not
    /// consulted.
    /// </summary>
    public void Change(decimal quantity,string snapshot){if(DispatchedQuantity!=0||ReceivedQuantity!=0)throw new InvalidOperationException("DISPATCHED_LINE_IMMUTABLE");InventoryQuantity.ValidatePositive(quantity);RequestedQuantity=quantity;ProductSnapshot=Guard.Text(snapshot,2000);Touch();}
    /// <summary>
    /// Copies the requested quantity once. Because that quantity is positive, a second call finds a
    /// nonzero DispatchedQuantity and throws.
    /// </summary>
    public void Dispatch(){if(DispatchedQuantity!=0)throw new InvalidOperationException("LINE_ALREADY_DISPATCHED");DispatchedQuantity=RequestedQuantity;Touch();}
    /// <summary>
    /// With 6 remaining, receiving 6 succeeds and leaves 0; any further Receive then throws
    /// TRANSFER_OVER_RECEIVE.
    /// </summary>
    public void Receive(decimal quantity){InventoryQuantity.ValidatePositive(quantity);if(quantity>RemainingQuantity)throw new InvalidOperationException("TRANSFER_OVER_RECEIVE");ReceivedQuantity+=quantity;Touch();}
}
/// <summary>
/// One dispatch event for a transfer, with a context fingerprint of up to 64 characters.
/// </summary>
public sealed class StockTransferDispatch:Entity{
    private StockTransferDispatch(){}
    public StockTransferDispatch(StockTransfer transfer,Guid operationId,string actor,DateTimeOffset at,string fingerprint){TenantId=transfer.TenantId;TransferId=transfer.Id;OperationId=operationId;Actor=Guard.Text(actor,200);OccurredAtUtc=Guard.Utc(at);ContextFingerprint=Guard.Text(fingerprint,64);}
    public Guid TenantId{get;private set;}public Guid TransferId{get;private set;}public Guid OperationId{get;private set;}public string Actor{get;private set;}="";public DateTimeOffset OccurredAtUtc{get;private set;}public string ContextFingerprint{get;private set;}="";
}
public sealed class StockTransferDispatchLine:Entity{
    private StockTransferDispatchLine(){}
    /// <summary>
    /// The quantity is read from line.DispatchedQuantity at this moment, so building this before
    /// line.Dispatch records 0.
    /// </summary>
    public StockTransferDispatchLine(StockTransferDispatch dispatch,StockTransferLine line,Guid movementId){TenantId=dispatch.TenantId;DispatchId=dispatch.Id;TransferId=line.TransferId;TransferLineId=line.Id;ProductId=line.ProductId;Quantity=line.DispatchedQuantity;InventoryMovementId=movementId;}
    public Guid TenantId{get;private set;}public Guid DispatchId{get;private set;}public Guid TransferId{get;private set;}public Guid TransferLineId{get;private set;}public Guid ProductId{get;private set;}public decimal Quantity{get;private set;}public Guid InventoryMovementId{get;private set;}
}
public sealed class StockTransferReceipt:Entity{
    private StockTransferReceipt(){}
    /// <summary>
    /// The destination store is copied from the transfer, not passed in.
    /// </summary>
    public StockTransferReceipt(StockTransfer transfer,Guid operationId,string actor,DateTimeOffset at,string fingerprint,string? note){TenantId=transfer.TenantId;TransferId=transfer.Id;DestinationStoreId=transfer.DestinationStoreId;OperationId=operationId;Actor=Guard.Text(actor,200);OccurredAtUtc=Guard.Utc(at);ContextFingerprint=Guard.Text(fingerprint,64);Note=Guard.OptionalText(note,2000);}
    public Guid TenantId{get;private set;}public Guid TransferId{get;private set;}public Guid DestinationStoreId{get;private set;}public Guid OperationId{get;private set;}
    public string Actor{get;private set;}="";public DateTimeOffset OccurredAtUtc{get;private set;}public string ContextFingerprint{get;private set;}="";public string? Note{get;private set;}
}
public sealed class StockTransferReceiptLine:Entity{
    private StockTransferReceiptLine(){}
    /// <summary>
    /// The quantity is given explicitly and must be positive. It is not compared with the line's
    /// remaining quantity here; that check lives in StockTransferLine.Receive.
    /// </summary>
    public StockTransferReceiptLine(StockTransferReceipt receipt,StockTransferLine line,decimal quantity,Guid movementId){InventoryQuantity.ValidatePositive(quantity);TenantId=receipt.TenantId;ReceiptId=receipt.Id;TransferId=line.TransferId;TransferLineId=line.Id;ProductId=line.ProductId;Quantity=quantity;InventoryMovementId=movementId;}
    public Guid TenantId{get;private set;}public Guid ReceiptId{get;private set;}public Guid TransferId{get;private set;}public Guid TransferLineId{get;private set;}public Guid ProductId{get;private set;}public decimal Quantity{get;private set;}public Guid InventoryMovementId{get;private set;}
}
/// <summary>
/// Links a transfer line event, identified by EventType and EventId, to the source lot and an
/// optional destination lot. It takes raw ids with no empty-id checks.
/// </summary>
public sealed class StockTransferLotAllocation:Entity{
    private StockTransferLotAllocation(){}
    public StockTransferLotAllocation(Guid tenantId,Guid transferId,Guid transferLineId,StockTransferLotEventType eventType,Guid eventId,Guid sourceLotId,Guid? destinationLotId,decimal quantity,DateOnly? expiry,string? supplierLot){InventoryQuantity.ValidatePositive(quantity);TenantId=tenantId;TransferId=transferId;TransferLineId=transferLineId;EventType=eventType;EventId=eventId;SourceLotId=sourceLotId;DestinationLotId=destinationLotId;Quantity=quantity;ExpiryDate=expiry;SupplierLotNumber=Guard.OptionalText(supplierLot,256);}
    public Guid TenantId{get;private set;}public Guid TransferId{get;private set;}public Guid TransferLineId{get;private set;}public StockTransferLotEventType EventType{get;private set;}public Guid EventId{get;private set;}public Guid SourceLotId{get;private set;}public Guid? DestinationLotId{get;private set;}public decimal Quantity{get;private set;}public DateOnly? ExpiryDate{get;private set;}public string? SupplierLotNumber{get;private set;}
}
/// <summary>
/// Audit entry for an action on a transfer, with the acting user, a context fingerprint and
/// optional evidence.
/// </summary>
public sealed class StockTransferMutation:Entity{
    private StockTransferMutation(){}
    public StockTransferMutation(StockTransfer transfer,Guid operationId,StockTransferMutationAction action,string actor,string fingerprint,string? evidence,DateTimeOffset at){TenantId=transfer.TenantId;TransferId=transfer.Id;OperationId=operationId;Action=action;Actor=Guard.Text(actor,200);ContextFingerprint=Guard.Text(fingerprint,64);Evidence=Guard.OptionalText(evidence,2000);OccurredAtUtc=Guard.Utc(at);}
    public Guid TenantId{get;private set;}public Guid TransferId{get;private set;}public Guid OperationId{get;private set;}public StockTransferMutationAction Action{get;private set;}public string Actor{get;private set;}="";public string ContextFingerprint{get;private set;}="";public string? Evidence{get;private set;}public DateTimeOffset OccurredAtUtc{get;private set;}
}
