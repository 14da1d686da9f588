using Jallavan.Application;
namespace Jallavan.Infrastructure;
public sealed class WebPublicationDispatcher
{
    IWebPublicationService jes; IWooCommerceTransport jet; IClock jeu;
    public WebPublicationDispatcher(IWebPublicationService queue, IWooCommerceTransport transport, IClock clock) { jes = queue; jet = transport; jeu = clock; }
    public async Task<WebPublicationDispatchResult> DispatchOneAsync(Guid tenantId, Guid channelId, CancellationToken ct = default)
    {
        // A null claim means nothing is queued for this channel, and nothing is sent or recorded.
        var claim = await jes.ClaimAsync(tenantId, channelId, jeu.UtcNow, ct);
        if (claim is null) return new(false, null, null);
        var result = await jet.SendAsync(tenantId, channelId, claim, ct);
        // The attempt number is passed so the policy can weigh how many tries have already been
        // made.
        var disposition = WebRemoteDeliveryPolicy.Classify(result.StatusCode, result.TimedOutAfterSend, claim.AttemptNumber);
        // Completion records success and the reconciliation flag separately; any other disposition
        // is stored with both false.
        await jes.CompleteAsync(tenantId, claim.PublicationId, disposition == WebRemoteDisposition.SUCCESS, disposition == WebRemoteDisposition.UNKNOWN_RESULT, result.SafeError, jeu.UtcNow, ct);
        return new(true, claim.PublicationId, disposition);
    }
}
