/*
 * Request to evaluate one store product's reorder advisory, tagged with an operation id.
 */
namespace Jallavan.Application;

public sealed record EvaluateReorderAdvisoryCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    ReorderActor Actor,
    Guid OperationId);
