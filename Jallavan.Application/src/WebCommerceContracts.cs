/*
 * Declares the web commerce contracts: webhook secret and credential lookups, web order intake and
 * transitions, channel configuration and product mapping, a publication queue and a WooCommerce
 * transport. A publication is enqueued, claimed per tenant and channel at a given time, and sent
 * through the transport as that claim. It is then completed with success and unknown-result flags.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public interface IWebshopSecretProvider
{
    ValueTask<string> GetWebhookSecretAsync(Guid tenantId, Guid channelId, CancellationToken ct = default);
}

public interface IWebOrderService
{
    Task<WebOrderResult> ReceiveAsync(ReceiveWebOrderCommand command, CancellationToken ct = default);
    Task<WebOrderResult> TransitionAsync(TransitionWebOrderCommand command, CancellationToken ct = default);
    Task<IReadOnlyList<WebAvailability>> AvailabilityAsync(Guid tenantId, Guid channelId, IEnumerable<Guid> productIds, CancellationToken ct = default);
}

public interface ICommerceChannelService
{
    Task<CommerceChannel> ConfigureAsync(ConfigureCommerceChannelCommand command, CancellationToken ct = default);
    Task<CommerceProductMapping> MapProductAsync(MapCommerceProductCommand command, CancellationToken ct = default);
}

public interface IWebPublicationService
{
    Task<WebPublication> EnqueueAsync(QueueWebPublicationCommand command, CancellationToken ct = default);
    /// <summary>
    /// ClaimAsync returns a nullable claim, so callers must handle a null result.
    /// </summary>
    Task<WebPublicationClaim?> ClaimAsync(Guid tenantId, Guid channelId, DateTimeOffset now, CancellationToken ct = default);
    /// <summary>
    /// Completion takes both a success flag and an unknownResult flag, plus an optional error
    /// message.
    /// </summary>
    Task CompleteAsync(Guid tenantId, Guid publicationId, bool success, bool unknownResult, string? error, DateTimeOffset now, CancellationToken ct = default);
}

public interface IWooCommerceTransport
{
    Task<WooTransportResult> SendAsync(Guid tenantId, Guid channelId, WebPublicationClaim publication, CancellationToken ct = default);
}

public interface ICommerceCredentialMaterialProvider
{
    ValueTask<CommerceCredentialMaterial> GetAsync(string secretReference, CancellationToken ct = default);
}
