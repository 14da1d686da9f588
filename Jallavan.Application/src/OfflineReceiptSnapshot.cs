/*
 * Immutable record of store, terminal and locale details with a time zone identifier and a
 * DateTime; the last three members default to null and may be omitted.
 */
namespace Jallavan.Application;

public sealed record OfflineReceiptSnapshot(
    string StoreCode,
    string LegalBusinessName,
    string StoreDisplayName,
    string Address,
    string TaxNumber,
    string Locale,
    string StoreTimeZoneId,
    DateTime LocalOccurrence,
    string TerminalCode,
    string TerminalName,
    string? CompanyRegistration = null,
    string? Contact = null,
    string? OpeningHours = null);
