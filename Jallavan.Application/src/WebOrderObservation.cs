/*
 * Immutable records holding an observed web order's priced lines and its fulfilment flags.
 */
namespace Jallavan.Application;

public sealed record WebOrderLineObservation(
    string Sku,
    string Name,
    decimal Quantity,
    decimal PackageQuantity,
    decimal UnitPriceBrutto,
    decimal VatRate,
    decimal DrsUnitFee,
    decimal DrsQuantity,
    decimal LineTotalBrutto);

/// <summary>
/// Records only whether a delivery date or slot exists, not their values.
/// </summary>
public sealed record WebOrderFulfilmentObservation(
    string Method,
    bool HasDeliveryDate,
    bool HasDeliverySlot,
    bool AgeDeclared,
    bool InvoiceRequested);
