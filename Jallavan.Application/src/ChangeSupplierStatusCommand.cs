/*
 * Immutable record carrying one supplier status change with its version, actor and reason.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
public sealed record ChangeSupplierStatusCommand(Guid TenantId, Guid SupplierId, long ExpectedVersion, SupplierStatus Status, SupplierActor Actor, string Reason, Guid OperationId);
