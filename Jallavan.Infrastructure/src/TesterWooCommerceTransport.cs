/*
 * Sends one claimed web publication to the tester shop for a tenant's channel. It loads the active
 * channel and its active credential reference, requires the channel URL to pass the tester-webshop
 * authority check and the references to match fixed names, and fetches the credential material. It
 * then issues a Basic-authenticated PUT of the payload and turns responses and transport failures
 * into a WooTransportResult.
 */
using System.Text;
using System.Net.Http.Headers;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
/// <summary>Tenant-owned Tester transport: resolves the channel's credential reference and endpoint authority before sending.</summary>
public sealed class TesterWooCommerceTransport : IWooCommerceTransport
{
    HttpClient _client; ITenantDbContextFactory _factory; ICommerceCredentialMaterialProvider _secrets;
    public TesterWooCommerceTransport(HttpClient client, ITenantDbContextFactory factory, ICommerceCredentialMaterialProvider secrets) { _client = client; _factory = factory; _secrets = secrets; }
    public async Task<WooTransportResult> SendAsync(Guid tenantId, Guid channelId, WebPublicationClaim publication, CancellationToken ct = default)
    {
        await using var db = _factory.Create(tenantId);
        // SingleAsync throws when no active channel has this id, so an inactive channel never
        // sends.
        var channel = await db.CommerceChannels.AsNoTracking().SingleAsync(x => x.Id == channelId && x.State == CommerceChannelState.ACTIVE, ct);
        var authority = JallavanEndpointAuthority.RequireTesterWebshop(new Uri(channel.BaseUrl, UriKind.Absolute));
        var credential = await db.CommerceCredentialReferences.AsNoTracking()
            .SingleAsync(x => x.ChannelId == channelId && x.State == CommerceCredentialState.ACTIVE, ct);
        // Both references must equal the fixed tester names before any secret is read.
        if (credential.ApiSecretReference != "env:JALLAVAN_TESTER_WOO_API_CREDENTIAL" || credential.WebhookSecretReference != "env:JALLAVAN_TESTER_WOO_WEBHOOK_SECRET")
            throw new InvalidOperationException("TESTER_WOO_SECRET_REFERENCE_BLOCKED");
        var material = await _secrets.GetAsync(credential.ApiSecretReference, ct) ?? throw new InvalidOperationException("TESTER_WOO_CREDENTIAL_UNAVAILABLE");
        var route = Route(publication); using var request = new HttpRequestMessage(HttpMethod.Put, new Uri(authority, route));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(material.ConsumerKey + ":" + material.ConsumerSecret)));
        // The key is the publication id without hyphens, so every attempt for the same publication
        // carries the same key.
        request.Headers.TryAddWithoutValidation("Idempotency-Key", publication.PublicationId.ToString("N"));
        request.Content = new StringContent(publication.PayloadJson, Encoding.UTF8, "application/json");
        try
        {
            // Only the headers are awaited. A cancellation the caller did not request is reported
            // as a timeout after send, while caller cancellation propagates. Request errors become
            // HTTP_TRANSPORT_ plus the error kind.
            using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseHeadersRead, ct);
            var total = response.Headers.TryGetValues("X-WP-Total", out var values) ? values.FirstOrDefault() : null;
            // SafeError is null on success and otherwise names the status, so 404 gives HTTP_404.
            return new WooTransportResult(checked((int)response.StatusCode), false, total, response.IsSuccessStatusCode ? null : $"HTTP_{(int)response.StatusCode}");
        }
        catch (OperationCanceledException) when (!ct.IsCancellationRequested) { return new WooTransportResult(null, true, null, "timeout after send"); }
        catch (HttpRequestException error) { return new WooTransportResult(null, false, null, "HTTP_TRANSPORT_" + error.HttpRequestError); }
    }
    static string Route(WebPublicationClaim p) {
        // The aggregate key must be a positive integer shop id. Key "42" routes ORDER_STATUS to
        // wp-json/wc/v3/orders/42 and any other kind to wp-json/wc/v3/products/42.
        if (!long.TryParse(p.AggregateKey, out var id) || id <= 0) throw new InvalidOperationException("WOO_EXTERNAL_ID_REQUIRED");
        return p.Kind == WebPublicationKind.ORDER_STATUS ? $"wp-json/wc/v3/orders/{id}" : $"wp-json/wc/v3/products/{id}";
    }
}
