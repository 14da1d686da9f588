/*
 * Immutable record with value equality that bundles the tenant, product, actor, reason and
 * operation identifiers for one command.
 */
namespace Jallavan.Application;

public sealed record ClearPreferredSupplierCommand(
    Guid TenantId,
    Guid ProductId,
    SupplierActor Actor,
    string Reason,
    Guid OperationId);
