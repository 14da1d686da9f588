/*
 * Records that carry a PDF invoice preview from request to result. The mode defaults to
 * PREVIEW_ONLY in both the config and the result. Each local item pairs its request with the
 * customer and a state string.
 */
using System;
using Jallavan.Application;

namespace Jallavan.Application;

public sealed record PosInvoicePreviewRequest(Guid OperationId, Guid SaleId, Guid CustomerId, long CustomerVersion, string ReceiptCode);
public sealed record PosInvoicePreviewConfig(bool Enabled, string Mode = "PREVIEW_ONLY");
public sealed record PosInvoicePreviewResult(Guid OperationId, Guid SaleId, Guid CustomerId, string PdfBase64, string PdfSha256, decimal Total, string Currency, string Mode = "PREVIEW_ONLY", string InvoiceNumber = null);
/// <summary>
/// PdfPath and Error default to null, so an item can hold just a state.
/// </summary>
public sealed record PosInvoicePreviewLocal(PosInvoicePreviewRequest Request, PosCustomer Customer, string State, string PdfPath = null, string Error = null);
public sealed record PosInvoicePreviewLocalResult(PosInvoicePreviewConfig Config, PosInvoicePreviewLocal[] Items, string Error = null);
