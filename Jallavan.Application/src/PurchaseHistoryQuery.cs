/*
 * Immutable request describing a purchase-history lookup for one tenant and product on behalf of
 * an actor, with optional filters and paging.
 */
namespace Jallavan.Application;
public sealed record PurchaseHistoryQuery(
    Guid TenantId,
    Guid ProductId,
    CommercialActor Actor,
    Guid? SupplierId = null,
    Guid? StoreId = null,
    DateOnly? From = null,
    DateOnly? To = null,
    string? Currency = null,
    bool ComparableOnly = false,
    int Skip = 0,
    int Take = 100);
