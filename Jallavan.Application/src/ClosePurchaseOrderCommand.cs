/*
 * Immutable request to close a purchase order, carrying actor, role and reason.
 */
namespace Jallavan.Application;

public sealed record ClosePurchaseOrderCommand(Guid TenantId, Guid PurchaseOrderId, long ExpectedVersion, Guid OperationId, string Actor, Jallavan.Domain.PlatformRole ActorRole, string Reason);
