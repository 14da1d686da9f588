/*
 * Maps the device-facing endpoints. Activation and the handshake are open routes where the code or
 * credential is the proof; all other routes hang off central.Devices(app), and each of their
 * handlers reads the caller's DeviceScope from the HttpContext. Sync handlers build a fresh
 * EfCentralSyncService for every request. Update and operator handlers first look up the device's
 * release channel through central.ChannelAsync, then build the service for that channel. Operator
 * routes pass the operator token read from the request alongside the device scope.
 */
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Central;

/// <summary>Device activation and handshake, sync, updates, operators and remediation.</summary>
public static class DevicesRoutes
{
    sealed record HandshakeRequest(string CredentialId, string Secret);

    /// <summary>
    /// The push body of both POS transports: 007's HttpOfflineSyncTransport sends clientOperationId,
    /// operationType, centralCheckpoint, definitions and definitionVersion; 006's copy sends the same
    /// values as operationId, kind, sinceCursor, acknowledgedCursors and limit.
    /// </summary>
    sealed record PushRequest(Guid? ClientOperationId, Guid? OperationId, string? OperationType, string? Kind, string? Payload,
        long? CentralCheckpoint, long? SinceCursor, Guid[]? Definitions, Guid[]? AcknowledgedCursors, int? DefinitionVersion, int? Limit);

    /// <summary>
    /// Web defaults give camelCase property names, so each event line's JSON uses the same casing
    /// as the other JSON answers the POS reads.
    /// </summary>
    static readonly JsonSerializerOptions Web = new(JsonSerializerDefaults.Web);
    /// <summary>How often an open events stream looks for newly committed changes.</summary>
    static readonly TimeSpan EventPoll = TimeSpan.FromSeconds(1);

    public static void MapDevices(this WebApplication app, Central central)
    {
        // Before a device has a token: the activation code or the credential is the proof.
        app.MapPost("api/v1/device-activation/preview", (PreviewDeviceActivationCommand c, CancellationToken ct) => central.Activation(c.Channel).PreviewAsync(c, ct));
        // Before activation there is no device scope, so each activation step picks its service by
        // the channel named in the command itself.
        app.MapPost("api/v1/device-activation/begin", (BeginDeviceActivationCommand c, CancellationToken ct) => central.Activation(c.Channel).BeginAsync(c, ct));
        app.MapPost("api/v1/device-activation/complete", (CompleteDeviceActivationCommand c, CancellationToken ct) => central.Activation(c.Channel).CompleteAsync(c, ct));
        // A missing X-Jallavan-Sync-Protocol header reaches AuthenticateAsync as an empty string.
        // A null result from AuthenticateAsync becomes 401, and any token becomes 200 with the
        // token as body.
        app.MapPost("api/v1/device/handshake", async (HttpContext http, HandshakeRequest r, CancellationToken ct) =>
            await central.DeviceAuthentication.AuthenticateAsync(r.CredentialId, r.Secret, http.Request.Headers["X-Jallavan-Sync-Protocol"].ToString(), ct)
                is { } token ? Results.Ok(token) : Results.Unauthorized());

        var api = central.Devices(app);
        api.MapPost("operators/login", async (HttpContext http, OperatorLoginRequest r, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            // The channel comes from the device's scope, not from the request body, so a device
            // can only log in through its own channel's operator authentication.
            return await central.Operators(await central.ChannelAsync(scope, ct)).LoginAsync(scope, r, ct);
        });
        api.MapGet("device-activation/identity", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            return await central.Activation(await central.ChannelAsync(scope, ct)).IdentityAsync(scope, ct);
        });

        // A new service is built on every call, so no state carries over between requests. The app
        // configuration is handed to it as the invoice configuration.
        EfCentralSyncService Sync() => new(central.Factory, central.Clock, central.ReceiptTokens, invoiceConfiguration: app.Configuration);
        api.MapGet("sync/bootstrap", (HttpContext http, string? pageToken, int? pageSize, CancellationToken ct) =>
            Sync().BootstrapAsync(Central.Scope(http), pageToken, pageSize, ct));
        // The POS reads a resync demand from the page (it has no error path for it).
        api.MapGet("sync/pull", async (HttpContext http, string? cursor, int? pageSize, CancellationToken ct) =>
        {
            // The resync exception is turned into an ordinary page with no items, stamped with the
            // clock's now, with MinimumAvailableCursor passed in both cursor positions, so the POS
            // can restart from the oldest change still kept.
            try { return await Sync().PullAsync(Central.Scope(http), cursor, pageSize, ct); }
            catch (SyncResyncRequiredException e) { return new SyncPullPage([], e.MinimumAvailableCursor, false, central.Clock.UtcNow, true, e.MinimumAvailableCursor); }
        });
        api.MapGet("sync/diagnostics", (HttpContext http, CancellationToken ct) => Sync().DiagnosticsAsync(Central.Scope(http), ct));
        // Server-sent events: one `data: <SyncChangeEnvelope>` line per change after the cursor, in
        // sequence order, then each change as it is committed, until the POS disconnects.
        api.MapGet("sync/events", async (HttpContext http, string? cursor, CancellationToken ct) =>
        {
            var (scope, sync) = (Central.Scope(http), Sync());
            // The first page is pulled before StartAsync, so an error there, such as a resync
            // demand, still reaches the POS as a normal error response instead of a half-open
            // stream.
            var page = await sync.PullAsync(scope, cursor, CentralSyncProtocol.MaximumPageSize, ct);
            http.Response.ContentType = "text/event-stream";
            await http.Response.StartAsync(ct);
            // Only a cancellation caused by the request's own token, meaning the POS went away, is
            // swallowed. Any other exception leaves the loop and ends the stream.
            try
            {
                while (true)
                {
                    foreach (var change in page.Items)
                        await http.Response.WriteAsync("data: " + JsonSerializer.Serialize(change, Web) + "\n\n", ct);
                    await http.Response.Body.FlushAsync(ct);
                    // While HasMore is set, pages are pulled back to back to catch up. Only after
                    // a short page does the loop wait EventPoll (one second) before asking again
                    // from NextCursor.
                    if (!page.HasMore) await Task.Delay(EventPoll, ct);
                    page = await sync.PullAsync(scope, page.NextCursor, CentralSyncProtocol.MaximumPageSize, ct);
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested) { }
        });
        // The answer (SyncPushResult) carries outcome, errorCode, cursor and operationId, the keys both transports read.
        api.MapPost("sync/push", (HttpContext http, PushRequest r, CancellationToken ct) =>
            Sync().PushAsync(Central.Scope(http), new(r.ClientOperationId ?? r.OperationId ?? Guid.Empty, r.OperationType ?? r.Kind ?? "", r.Payload ?? "",
                r.CentralCheckpoint ?? r.SinceCursor ?? 0, r.Definitions ?? r.AcknowledgedCursors, null, r.DefinitionVersion ?? r.Limit ?? 1), ct));

        // Both helpers look up the channel again on every request, so a channel change applies
        // from the device's next call.
        async Task<EfPosUpdateService> UpdatesAsync(DeviceScope scope, CancellationToken ct) => new(central.Factory, central.Clock, await central.ChannelAsync(scope, ct));
        async Task<EfOperatorAuthentication> OperatorsAsync(DeviceScope scope, CancellationToken ct) => central.Operators(await central.ChannelAsync(scope, ct));
        api.MapGet("updates/check", async (HttpContext http, string? currentVersion, string architecture, int localSchema, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            // A missing currentVersion is checked as an empty string.
            return await (await UpdatesAsync(scope, ct)).CheckAsync(scope, currentVersion ?? "", architecture, localSchema, ct);
        });
        api.MapPost("updates/status", async (HttpContext http, PosUpdateReport report, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await (await UpdatesAsync(scope, ct)).ReportAsync(scope, report, ct);
            // The report is answered with a bare 200 and no body.
            return Results.Ok();
        });
        api.MapPost("updates/authorize", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            // The operator token from the request must grant POS_SOFTWARE_UPDATE, checked by the
            // operator authentication of the device's channel.
            return await (await OperatorsAsync(scope, ct)).RequireAsync(scope, Central.OperatorToken(http), "POS_SOFTWARE_UPDATE", ct);
        });
        // The release's ArtifactUrl (EfPosUpdateService): the stored bytes themselves, never a
        // redirect, from the folder that JALLAVAN_RELEASE_ARTIFACT_ROOT names (the publisher's storage).
        api.MapGet("updates/artifacts/{releaseId:guid}", async (HttpContext http, Guid releaseId, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var release = await (await UpdatesAsync(scope, ct)).ArtifactAsync(scope, releaseId, ct);
            // If JALLAVAN_RELEASE_ARTIFACT_ROOT is unset, an empty root is passed to Resolve. The
            // file is always served as application/zip under the release's own FileName.
            return Results.File(PosArtifactStorage.Resolve(Environment.GetEnvironmentVariable("JALLAVAN_RELEASE_ARTIFACT_ROOT") ?? "", release), "application/zip", release.FileName);
        });

        api.MapPost("operators/logout", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await (await OperatorsAsync(scope, ct)).LogoutAsync(scope, Central.OperatorToken(http), ct);
            // Logout always answers true once LogoutAsync returns without throwing.
            return true;
        });
        api.MapGet("operators/current", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            return await (await OperatorsAsync(scope, ct)).CurrentAsync(scope, Central.OperatorToken(http), ct);
        });
        api.MapPost("remediation/absence", async (HttpContext http, SaleAbandonmentTarget target, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            // The proof is checked against the operator token and the sale target, using the
            // channel's operator authentication and the central clock.
            return await new OperatorRemediationProof(central.Factory, await OperatorsAsync(scope, ct), central.Clock).VerifyAsync(scope, Central.OperatorToken(http), target, ct);
        });
    }
}
