/*
 * Declares a read of web availability entries for one tenant and store.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IWebAvailabilityProjectionService
{
    Task<IReadOnlyList<WebAvailability>> ListAsync(Guid tenantId, Guid storeId, CancellationToken ct = default);
}
