/*
 * Web order contract: page through order observations by query, fetch one by id, and submit a
 * device transition that returns a result.
 */
using System.Net.Http.Json;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public interface IPosWebOrderGateway
{
    Task<WebOrderObservationPage> QueryAsync(WebOrderObservationQuery query, CancellationToken ct = default);
    Task<WebOrderObservation> GetAsync(Guid id, CancellationToken ct = default);
    Task<WebOrderResult> TransitionAsync(DeviceWebOrderTransition command, CancellationToken ct = default);
}
