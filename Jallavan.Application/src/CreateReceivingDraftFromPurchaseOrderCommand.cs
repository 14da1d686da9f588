/*
 * Immutable request to draft goods receiving from a purchase order, with decimal quantities keyed
 * by Guid.
 */
namespace Jallavan.Application;

public sealed record CreateReceivingDraftFromPurchaseOrderCommand(Guid TenantId, Guid PurchaseOrderId, IReadOnlyDictionary<Guid, decimal> RequestedQuantities, Guid OperationId, string Actor, Jallavan.Domain.PlatformRole ActorRole);
