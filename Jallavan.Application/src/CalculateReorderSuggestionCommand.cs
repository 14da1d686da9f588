/*
 * Request for one store product's reorder suggestion; the mapping and evaluation time default to
 * null.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record CalculateReorderSuggestionCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    ReorderActor Actor,
    Guid? MappingId = null,
    DateTimeOffset? EvaluationTime = null);
