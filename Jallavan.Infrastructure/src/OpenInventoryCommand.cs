using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Opens stock for one product at one store; Origin defaults to ADJUSTMENT when omitted.
/// </summary>
public sealed record OpenInventoryCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    decimal Quantity,
    Guid OperationId,
    string SourceReference,
    string Actor,
    DateTimeOffset EffectiveAt,
    InventoryOrigin Origin = InventoryOrigin.ADJUSTMENT);
