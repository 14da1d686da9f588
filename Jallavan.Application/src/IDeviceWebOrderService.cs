/*
 * Declares web order access within a device scope: paged observation queries, a lookup of one
 * order by id that can yield null, and transitions.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IDeviceWebOrderService
{
    Task<WebOrderObservationPage> QueryAsync(DeviceScope scope, WebOrderObservationQuery query, CancellationToken ct = default);
    Task<WebOrderObservation?> GetAsync(DeviceScope scope, Guid orderId, CancellationToken ct = default);
    Task<WebOrderResult> TransitionAsync(DeviceScope scope, DeviceWebOrderTransition command, CancellationToken ct = default);
}
