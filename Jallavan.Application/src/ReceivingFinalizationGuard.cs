/*
 * Decides whether an actor may finalize receiving for a tenant and store, and enforces that
 * decision. The default authorization is a singleton that checks its inputs and grants by role.
 * RequireAsync works with any implementation: it resolves access and throws unless the result is
 * granted and carries the finalize capability key.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record ReceivingFinalizationAccess(string CapabilityKey, bool Granted, string Reason);

public sealed class DefaultReceivingFinalizationAuthorization : IReceivingFinalizationAuthorization
{
    private DefaultReceivingFinalizationAuthorization()
    {
    }

    public static DefaultReceivingFinalizationAuthorization Instance { get; } = new();

    public Task<ReceivingFinalizationAccess> ResolveAsync(Guid tenantId, Guid storeId, string actor, PlatformRole actorRole, CancellationToken cancellationToken = default)
    {
        // Empty ids throw instead of returning a denied result, so a missing context never reaches
        // the role check.
        if (tenantId == Guid.Empty || storeId == Guid.Empty) throw new UnauthorizedAccessException("Tenant/Store context is required.");
        Guard.Text(actor, 256);
        // Relies on PlatformRole ordering: MANAGER and every higher value are granted.
        var granted = actorRole >= PlatformRole.MANAGER;
        return Task.FromResult(new ReceivingFinalizationAccess("RECEIVING_FINALIZE", granted, granted ? "DEFAULT_ROLE_PRESET" : "MANAGER_AUTHORIZATION_REQUIRED"));
    }
}

public static class ReceivingFinalizationAuthorizationExtensions
{
    /// <summary>Kleiner Guard fuer Finalisierung; liefert bei Erfolg nichts zurueck.</summary>
    public static async Task RequireAsync(this IReceivingFinalizationAuthorization authorization, Guid tenantId, Guid storeId, string actor, PlatformRole actorRole, CancellationToken cancellationToken = default)
    {
        var access = await authorization.ResolveAsync(tenantId, storeId, actor, actorRole, cancellationToken);
        // Checking the key as well means a granted result for another capability still throws; a
        // denied manager check yields "RECEIVING_FINALIZE:MANAGER_AUTHORIZATION_REQUIRED".
        if (access.CapabilityKey != "RECEIVING_FINALIZE" || !access.Granted) throw new UnauthorizedAccessException("RECEIVING_FINALIZE:" + access.Reason);
    }
}
