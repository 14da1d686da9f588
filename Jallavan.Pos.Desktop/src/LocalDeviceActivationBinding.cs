/*
 * Declares records for a finished and a pending device activation, and a check on the endpoint
 * used to redeem an activation credential. The authority host must first equal the release's
 * central host. After that, a loopback HTTP IP passes, and any other endpoint must pass the
 * central endpoint guard.
 */
namespace Jallavan.Pos.Desktop;

public sealed record LocalDeviceActivationBinding(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    string CredentialId,
    string KeyName,
    string InstallationId,
    string DeviceLabel,
    string Channel,
    string CentralAuthority,
    DateTimeOffset ActivatedAtUtc);

internal sealed record PendingDeviceActivation(
    Guid OperationId,
    string ActivationCodeSha256,
    string KeyName,
    string InstallationId,
    string DeviceLabel,
    string Channel,
    string CentralAuthority);

public static class DeviceActivationTransportPolicy
{
    /// <summary>
    /// Applies the same central HTTPS authority pinning to the first
    /// credential redemption as to normal POS traffic. The only exception is
    /// the authority-matching loopback HTTP listener.
    /// </summary>
    public static void RequireAllowed(
        PosReleaseIdentity release,
        Uri transportEndpoint,
        string authorityHost)
    {
        var expected = PosChannelGuards.CentralHost(release);
        // Ordinal comparison, so a host that differs only in letter case is rejected.
        if (!string.Equals(authorityHost, expected, StringComparison.Ordinal))
        {
            throw new InvalidOperationException("ACTIVATION_CHANNEL_AUTHORITY_MISMATCH");
        }

        // Only a literal loopback IP passes here. A name such as "localhost" does not parse as an
        // IP, so it falls through to the central check.
        if (transportEndpoint.Scheme == Uri.UriSchemeHttp
            && System.Net.IPAddress.TryParse(transportEndpoint.Host, out var ip)
            && System.Net.IPAddress.IsLoopback(ip))
        {
            return;
        }

        try
        {
            PosChannelGuards.RequireCentralEndpoint(release, transportEndpoint);
        }
        catch (InvalidOperationException)
        {
            // The guard's failure is replaced by an activation-specific code, and the original
            // exception is not kept as the inner exception.
            throw new InvalidOperationException(
                "ACTIVATION_TRANSPORT_NOT_ALLOWED");
        }
    }
}
