/*
 * Declares a management dashboard read for a tenant, store, period and actor. Also declares a
 * product editor that loads a snapshot by id and saves a draft snapshot under an actor and an
 * operation id.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IManagementReportingService
{
    Task<ManagementDashboardSnapshot> DashboardAsync(Guid tenantId, Guid storeId, ManagementPeriod period, ManagementActor actor, CancellationToken cancellationToken = default);
}

public interface IProductDetailService
{
    Task<ProductEditorSnapshot> GetAsync(Guid tenantId, Guid productId, CancellationToken cancellationToken = default);
    Task<ProductEditorSnapshot> SaveAsync(Guid tenantId, ProductEditorSnapshot draft, ManagementActor actor, Guid operationId, CancellationToken cancellationToken = default);
}
