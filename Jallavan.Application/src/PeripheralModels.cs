/*
 * Immutable records carry data for peripheral work: a product label whose derived properties
 * compute the price to show, a titled printout of text lines, a command identifying a sale and its
 * operation, and an action's outcome.
 */
using System.Globalization;

namespace Jallavan.Application;

public sealed record ProductLabelDocument(
    Guid ProductId,
    string BaseName,
    decimal Amount,
    string Unit,
    string Barcode,
    decimal SellingPriceBrutto,
    string Currency,
    bool DrsApplicable,
    decimal DrsFeeBrutto,
    decimal? PromotionPriceBrutto,
    string StoreDisplayName,
    string Profile,
    DateTimeOffset GeneratedAt)
{
    /// <summary>
    /// A set promotion price replaces the regular one, e.g. regular 10.00 with promotion 8.50 gives
    /// 8.50.
    /// </summary>
    public decimal EffectiveSellingPriceBrutto => PromotionPriceBrutto ?? SellingPriceBrutto;
    /// <summary>
    /// Null when DRS does not apply; otherwise adds the fee to the effective price, e.g. 8.50 +
    /// 0.50 = 9.00.
    /// </summary>
    public decimal? DrsInclusivePayableBrutto => DrsApplicable ? EffectiveSellingPriceBrutto + DrsFeeBrutto : null;
    public bool PromotionActive => PromotionPriceBrutto.HasValue;
    /// <summary>
    /// Invariant culture with "0.###" gives a dot decimal, at most three places and no trailing
    /// zeros, so 1.500 with "kg" gives "1.5 kg".
    /// </summary>
    public string AmountUnit => $"{Amount.ToString("0.###", CultureInfo.InvariantCulture)} {Unit}";
}

public sealed record DiagnosticPrintDocument(string Title, IReadOnlyList<string> Lines);

public sealed record PostCommitPeripheralCommand(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid SaleId,
    Guid ReceiptId,
    Guid OperationId,
    string Actor);

public sealed record PeripheralActionResult(
    Jallavan.Domain.PeripheralOperationKind Kind,
    Jallavan.Domain.PeripheralOperationStatus Status,
    string? Error,
    bool Replayed);
