/*
 * Request to draft a purchase order from one advisory and mapping; the note defaults to null.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record CreatePurchaseOrderDraftFromReorderCommand(
    Guid TenantId,
    Guid StoreId,
    Guid ProductId,
    Guid AdvisoryId,
    Guid MappingId,
    ReorderActor Actor,
    Guid OperationId,
    string? Note = null);
