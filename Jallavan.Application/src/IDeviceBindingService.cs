/*
 * Declares listing, saving and unbinding of device bindings, with listing scoped by tenant, store
 * and terminal identifiers.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IDeviceBindingService
{
    Task<IReadOnlyList<DeviceBindingSnapshot>> ListAsync(Guid tenantId, Guid storeId, Guid terminalId, CancellationToken cancellationToken = default);
    Task<DeviceBindingSnapshot> SaveAsync(SaveDeviceBindingCommand command, CancellationToken cancellationToken = default);
    Task UnbindAsync(UnbindDeviceCommand command, CancellationToken cancellationToken = default);
}
