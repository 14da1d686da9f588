/*
 * Loads and saves one product's advanced data for a tenant, returning a snapshot either way.
 */
namespace Jallavan.Application;

public interface IAdvancedProductService
{
    Task<AdvancedProductSnapshot> GetAsync(Guid tenantId,Guid productId,ManagementActor actor,CancellationToken cancellationToken=default);
    Task<AdvancedProductSnapshot> SaveAsync(SaveAdvancedProductCommand command,CancellationToken cancellationToken=default);
}
