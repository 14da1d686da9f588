/*
 * Reads a webhook secret from an environment variable named after the tenant and channel ids as
 * hyphen-free hex, upper-cased, and returns null when it is unset.
 */
using Jallavan.Application;
namespace Jallavan.Infrastructure;
public sealed class EnvironmentWebshopSecretProvider : IWebshopSecretProvider
{
    public ValueTask<string?> GetWebhookSecretAsync(Guid tenantId, Guid channelId, CancellationToken ct = default)
        => ValueTask.FromResult(Environment.GetEnvironmentVariable($"JALLAVAN_WOO_WEBHOOK_SECRET_{tenantId:N}_{channelId:N}".ToUpperInvariant()));
}
