/*
 * Declares immutable records for product data, a sale with its offline cash-sale contract under a
 * scope, and an acknowledgement carrying hash and sequence.
 */
using DorleNix;
using Jallavan.Application;

namespace Jallavan.QaCheckout;

/// <summary>
/// As a positional record, two products compare equal when every field matches, including the
/// nullable ones.
/// </summary>
public sealed record QaProduct(
    Guid Id, string Ean, string Name, decimal Price, decimal? Vat,
    Guid? Tax, decimal? Stock, bool Drs, Guid? DrsConfig, decimal? Fee,
    int DrsUnits, bool WebshopEnabled, string? WooId, bool TracksUnits);

public sealed record QaEnvelope(QaScope Scope, SaleRecord Sale, OfflineCashSaleContract Contract);
public sealed record QaAck(QaScope Scope, string SaleId, string Hash, long Sequence, bool Replayed);
