/*
 * Describes completed point-of-sale transactions (a summary row, its lines and a detail that
 * combines them) and a gateway contract for committing a sale and later reading its detail or
 * receipt or recovering the receipt.
 */
using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;
public sealed record PosTransactionRow(Guid SaleId,string SaleNumber,DateTimeOffset OccurredAt,string Status,string PaymentMethod,decimal FinalPayableTotal,decimal DrsTotal,string Currency,int LineCount,string ReceiptNumber);
public sealed record PosTransactionLine(Guid LineId,Guid? ProductId,string Display,string Barcode,decimal Quantity,decimal UnitPrice,decimal DiscountTotal,decimal DrsTotal,decimal FinalTotal,decimal? VatRate=null,string Origin="REGISTERED_PRODUCT",string? OpenItemCategory=null);
public sealed record PosTransactionDetail(PosTransactionRow Sale,IReadOnlyList<PosTransactionLine> Lines,Guid? StoreId=null,Guid? TerminalId=null,string? OperatorReference=null,string SyncState="CENTRAL_COMMITTED");
/// <summary>
/// Only CommitAsync has to be implemented. The other three members are default interface methods
/// that throw NotSupportedException, so callers must handle that exception when a gateway leaves
/// them out.
/// </summary>
public interface IPosSaleGateway{Task<PosSaleCommitResult> CommitAsync(PosSaleSubmission sale,CancellationToken ct=default);Task<PosTransactionDetail> DetailAsync(Guid saleId,CancellationToken ct=default){throw new NotSupportedException();}Task<ReceiptDocument> ReceiptAsync(Guid saleId,CancellationToken ct=default){throw new NotSupportedException();}Task<PosSaleCommitResult> RecoverReceiptAsync(Guid saleId,CancellationToken ct=default){throw new NotSupportedException();}}
