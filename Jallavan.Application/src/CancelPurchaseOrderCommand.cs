/*
 * Immutable request to cancel a purchase order; as a record, it compares by value.
 */
namespace Jallavan.Application;

public sealed record CancelPurchaseOrderCommand(Guid TenantId, Guid PurchaseOrderId, long ExpectedVersion, Guid OperationId, string Actor, Jallavan.Domain.PlatformRole ActorRole, string Reason);
