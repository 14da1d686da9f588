/*
 * Immutable point-of-sale records: a taxpayer lookup split into address parts, an exchange receipt
 * with its lines, totals and seller details, and a request listing already known identifiers.
 */
using System;
using System.Collections.Generic;

namespace Jallavan.Application;

public sealed record PosTaxpayerLookup(
    string Name,
    string TaxNumber,
    string PostalCode,
    string City,
    string Street,
    string HouseNumber,
    string AddressExtra);

public sealed record PosExchangeReceiptLine(
    string Name,
    string Barcode,
    decimal Quantity,
    decimal BasePrice,
    decimal Total,
    bool Drs);

/// <summary>
/// Only Footer and Contact are optional; both default to null.
/// </summary>
public sealed record PosExchangeReceipt(
    Guid SaleId,
    string ReceiptNumber,
    string TerminalCode,
    DateTime LocalOccurrence,
    string OperatorReference,
    string Payment,
    decimal FinalPayableTotal,
    decimal MerchandisePayableTotal,
    decimal DrsTotal,
    decimal RoundingAdjustment,
    string LegalBusinessName,
    string StoreDisplayName,
    string Address,
    string TaxNumber,
    IReadOnlyList<PosExchangeReceiptLine> Lines,
    string? Footer = null,
    string? Contact = null);

/// <summary>
/// Record equality compares this array by reference, not by its contents.
/// </summary>
public sealed record PosExchangeHistoryRequest(Guid[] KnownIds);
