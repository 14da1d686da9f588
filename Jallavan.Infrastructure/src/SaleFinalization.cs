/*
 * Immutable records carrying a sale-finalization request and the results returned by checkout
 * preparation and sale finalization.
 */
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Callers that omit the last two arguments get Actor "operator" and a null PaymentReference.
/// </summary>
public sealed record FinalizeSaleCommand(Guid TenantId, Guid StoreId, Guid TerminalId, Guid CartId,
    PaymentMethod Method, decimal PaymentAmount, string Currency, Guid OperationId, long ExpectedCartVersion,
    string Actor = "operator", string? PaymentReference = null);

public sealed record CheckoutPreparationResult(Cart Cart, CheckoutPreparationState State);

public sealed record SaleFinalizationResult(Sale Sale, bool Replayed, IReadOnlyList<InventoryShortage> Shortages);
