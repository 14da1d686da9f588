/*
 * Holds one sale's receipt as an immutable value: identifiers, store and terminal details, locale
 * and local time, payment method, a breakdown of totals and the receipt lines.
 */
namespace Jallavan.Application;

/// <summary>
/// Record equality compares Lines by reference, so copies holding equal lines in separate lists are
/// unequal; OpeningHoursSnapshot is null when omitted.
/// </summary>
public sealed record ReceiptDocument(
    Guid ReceiptId,
    Guid SaleId,
    string ReceiptNumber,
    string LookupPayload,
    bool IsReprint,
    string LegalBusinessName,
    string StoreDisplayName,
    string Address,
    string TaxNumber,
    string TerminalCode,
    string TerminalName,
    string CompanyRegistration,
    string Contact,
    string Locale,
    string StoreTimeZoneId,
    DateTime LocalOccurrence,
    string OperatorReference,
    Domain.PaymentMethod PaymentMethod,
    string Currency,
    decimal BaseMerchandiseTotal,
    decimal LineDiscountTotal,
    decimal PromotionDiscountTotal,
    decimal CartDiscountTotal,
    decimal MerchandisePayableTotal,
    decimal DrsTotal,
    decimal CalculatedTotal,
    decimal RoundingAdjustment,
    decimal FinalPayableTotal,
    IReadOnlyList<ReceiptDocumentLine> Lines,
    string? OpeningHoursSnapshot = null);
