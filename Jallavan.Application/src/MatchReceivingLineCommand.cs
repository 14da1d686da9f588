/*
 * Immutable request to match a goods receiving line to a purchase order line, with quantity and
 * evidence.
 */
namespace Jallavan.Application;

public sealed record MatchReceivingLineCommand(Guid TenantId, Guid PurchaseOrderLineId, Guid GoodsReceivingLineId, decimal Quantity, Guid OperationId, string Actor, Jallavan.Domain.PlatformRole ActorRole, string Evidence);
