using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Central;

/// <summary>Device activation and handshake, sync, updates, operators and remediation.</summary>
public static class DevicesRoutes
{
    sealed record HandshakeRequest(string CredentialId, string Secret);

    public static void MapDevices(this WebApplication app, Central central)
    {
        // Before a device has a token: the activation code or the credential is the proof.
        app.MapPost("api/v1/device-activation/preview", (PreviewDeviceActivationCommand c, CancellationToken ct) => central.Activation(c.Channel).PreviewAsync(c, ct));
        app.MapPost("api/v1/device-activation/begin", (BeginDeviceActivationCommand c, CancellationToken ct) => central.Activation(c.Channel).BeginAsync(c, ct));
        app.MapPost("api/v1/device-activation/complete", (CompleteDeviceActivationCommand c, CancellationToken ct) => central.Activation(c.Channel).CompleteAsync(c, ct));
        app.MapPost("api/v1/device/handshake", async (HttpContext http, HandshakeRequest r, CancellationToken ct) =>
            await central.DeviceAuthentication.AuthenticateAsync(r.CredentialId, r.Secret, http.Request.Headers["X-Jallavan-Sync-Protocol"].ToString(), ct)
                is { } token ? Results.Ok(token) : Results.Unauthorized());

        var api = central.Devices(app);
        api.MapPost("operators/login", async (HttpContext http, OperatorLoginRequest r, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            return await central.Operators(await central.ChannelAsync(scope, ct)).LoginAsync(scope, r, ct);
        });
    }
}
