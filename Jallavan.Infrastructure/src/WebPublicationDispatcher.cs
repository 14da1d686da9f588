/*
 * Runs one delivery step for a channel. It claims the next publication at the current time and
 * sends it. It classifies the outcome from the status, the after-send timeout flag and the attempt
 * number, then records that outcome. An empty queue returns false without sending.
 */
using Jallavan.Application;
namespace Jallavan.Infrastructure;
public sealed class WebPublicationDispatcher
{
    IWebPublicationService _queue; IWooCommerceTransport _transport; IClock _clock;
    public WebPublicationDispatcher(IWebPublicationService queue, IWooCommerceTransport transport, IClock clock) { _queue = queue; _transport = transport; _clock = clock; }
    public async Task<WebPublicationDispatchResult> DispatchOneAsync(Guid tenantId, Guid channelId, CancellationToken ct = default)
    {
        var claim = await _queue.ClaimAsync(tenantId, channelId, _clock.UtcNow, ct);
        if (claim is null) return new(false, null, null);
        var result = await _transport.SendAsync(tenantId, channelId, claim, ct);
        var disposition = WebRemoteDeliveryPolicy.Classify(result.StatusCode, result.TimedOutAfterSend, claim.AttemptNumber);
        // Success is passed as true only for SUCCESS, and unknown only for UNKNOWN_RESULT. The
        // completion time is read again after the send.
        await _queue.CompleteAsync(tenantId, claim.PublicationId, disposition == WebRemoteDisposition.SUCCESS, disposition == WebRemoteDisposition.UNKNOWN_RESULT, result.SafeError, _clock.UtcNow, ct);
        return new(true, claim.PublicationId, disposition);
    }
}
