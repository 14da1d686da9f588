/*
 * Declares immutable records for an invoice sync: a request holding test requests and PDF
 * operation ids, and a result bundling config, documents, receivables, PDFs and errors, each error
 * keyed by operation id.
 */
namespace Jallavan.Application;

public sealed record InvoiceReceivable(Guid InvoiceOperation, Guid CustomerId, string CustomerName, string InvoiceNumber, DateTimeOffset CreatedAtUtc, DateOnly? DueOn, decimal Total, decimal Remaining, string State, InvoicePaymentReceipt Payment);

public sealed record InvoiceSyncRequest(InvoiceTestRequest[] Requests, Guid[] PdfOperations);

public sealed record InvoiceSyncError(Guid OperationId, string State, string Code);
/// <summary>
/// Pairs each returned PDF with an operation id, the kind of id listed in
/// InvoiceSyncRequest.PdfOperations.
/// </summary>
public sealed record InvoiceSyncPdf(Guid OperationId, InvoiceTestPdf Pdf);

public sealed record InvoiceSyncResult(InvoiceTestConfig Config, InvoiceTestDocument[] Documents, InvoiceReceivable[] Receivables, InvoiceSyncPdf[] Pdfs, InvoiceSyncError[] Errors);
