/*
 * Records that carry a point-of-sale sale: the submitted payment and lines, optional invoice and
 * transfer details, and the commit result. Only IsOpenItem computes anything.
 */
using System.Text.Json.Serialization;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PosSaleLineSubmission(
    string Barcode,
    decimal Quantity,
    string? OpenItemType = null,
    string? OpenItemCategory = null,
    string? DisplayName = null,
    decimal? UnitPriceBrutto = null,
    bool AgeRestricted = false,
    decimal? DiscountPercent = null)
{
    /// <summary>
    /// A line counts as an open item when OpenItemType contains non-whitespace text; a null, empty
    /// or blank value means a plain barcode line.
    /// </summary>
    public bool IsOpenItem => !string.IsNullOrWhiteSpace(OpenItemType);
}

public sealed record PosSaleSubmission(
    Guid OperationId,
    string PaymentMethod,
    decimal ExpectedFinalPayableTotal,
    IReadOnlyList<PosSaleLineSubmission> Lines,
    string? OperatorReference = null)
{
    /// <summary>
    /// With System.Text.Json, these three optional properties are left out of the JSON when null
    /// rather than written as null.
    /// </summary>
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public Guid? InvoiceOperationId { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public InvoiceTestRequest? InvoiceIntent { get; init; }
    [JsonIgnore(Condition = JsonIgnoreCondition.WhenWritingNull)]
    public DateOnly? TransferDueOn { get; init; }
}

public sealed record PosSaleCommitResult(
    Guid SaleId,
    string SaleNumber,
    Guid ReceiptId,
    string ReceiptNumber,
    decimal FinalPayableTotal,
    string Currency,
    bool Replayed,
    int ShortageCount,
    bool PendingSync = false);
