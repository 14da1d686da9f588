/*
 * Declares an asynchronous call that returns a read-only list of discovered devices.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IDeviceDiscovery
{
    Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(CancellationToken cancellationToken = default);
}
