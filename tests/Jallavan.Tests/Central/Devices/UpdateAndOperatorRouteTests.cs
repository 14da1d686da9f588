/*
 * Tests of the software update and operator routes. The first publishes a zipped tester release
 * into the artifact root named by JALLAVAN_RELEASE_ARTIFACT_ROOT, has the device report its
 * version, then checks for updates and downloads the artifact byte for byte. The second runs in a
 * STAFF world and sends every call through AsOperator with the operator token header. It checks
 * the current operator, the update capability, an absence proof for an unknown sale, and refusal
 * after logout.
 */
using System.IO.Compression;
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure;

namespace Jallavan.Tests.Central;

[Collection(TestDatabase.Collection)]
public sealed class UpdateAndOperatorRouteTests(TestDatabase database)
{
    /// <summary>
    /// The body, when given, is sent as JSON. The operator token goes in its own header, and the
    /// message is sent through world.Device.
    /// </summary>
    static HttpRequestMessage AsOperator(HttpMethod method, string path, CentralWorld world, object? body = null)
    {
        var request = new HttpRequestMessage(method, path) { Content = body is null ? null : JsonContent.Create(body) };
        request.Headers.Add("X-Jallavan-Operator-Token", world.OperatorToken);
        return request;
    }

    [Fact]
    public async Task A_device_that_reported_its_version_is_offered_a_published_release_and_downloads_its_bytes()
    {
        var world = await CentralWorld.CreateAsync(database);
        // A release published as the tester publisher stores it, under the host's artifact root (CentralWorld's).
        var (root, source) = (Environment.GetEnvironmentVariable("JALLAVAN_RELEASE_ARTIFACT_ROOT")!, Path.GetTempFileName());
        // The archive holds one empty entry, so the payload is a valid zip file.
        using (var zip = ZipFile.Open(source, ZipArchiveMode.Update)) zip.CreateEntry("pos.txt");
        var bytes = await File.ReadAllBytesAsync(source);
        var (release, artifact) = (Guid.NewGuid(), Guid.NewGuid());
        // The previous value is kept, even if null, and is restored in finally so later tests see
        // the process setting unchanged.
        var channel = Environment.GetEnvironmentVariable("JALLAVAN_RELEASE_CHANNEL");
        Environment.SetEnvironmentVariable("JALLAVAN_RELEASE_CHANNEL", "TESTER"); // the tester publisher's process setting, for this call only
        try
        {
            // The artifact's declared size and lowercase hex SHA-256 are computed from the same
            // bytes. The dictionary maps the artifact id to its source file.
            await new TesterSoftwareReleasePublisher(database.Factory).PublishAsync(new(new(release, "JALLAVAN POS TESTER", "9.0.0", SoftwareChannel.TESTER, "win-x64", "",
                1, 1, "1.0.0", "v1", "1", DateTimeOffset.UtcNow), [new(artifact, SoftwareArtifactRole.UPDATE_PAYLOAD, "pos-9.0.0.zip", "application/zip", bytes.Length,
                Convert.ToHexStringLower(SHA256.HashData(bytes)), "UNSIGNED_TESTER", null!)]), new Dictionary<Guid, string> { [artifact] = source }, root);
        }
        finally { Environment.SetEnvironmentVariable("JALLAVAN_RELEASE_CHANNEL", channel); }

        // The device first reports version 1.0.0 at the CHECKED stage on the tester channel.
        using (var report = await world.Device.PostAsJsonAsync("api/v1/updates/status", new PosUpdateReport(Guid.NewGuid(), null, null, "1.0.0", SoftwareChannel.TESTER,
                   PosUpdateStage.CHECKED, Telemetry: new("JALLAVAN POS TESTER", "1.0.0", "1.0.0", "UPDATE_V1", 1, DateTimeOffset.UtcNow))))
            report.EnsureSuccessStatusCode();
        // The check names version 1.0.0 and win-x64, the architecture the release was published
        // for.
        var check = await CentralWorld.Read<PosUpdateCheck>(await world.Device.GetAsync("api/v1/updates/check?currentVersion=1.0.0&architecture=win-x64&localSchema=1"));
        Assert.Equal(("UPDATE_AVAILABLE", release), (check.Availability, check.Latest?.ReleaseId));

        // ArtifactUrl is absolute, and only its path and query are used, so the request goes
        // through the test client's own base address.
        using var download = await world.Device.GetAsync(new Uri(check.Latest!.ArtifactUrl).PathAndQuery);
        Assert.Equal(HttpStatusCode.OK, download.StatusCode);
        // The Content-Length header equals the published byte count.
        Assert.Equal(bytes.Length, download.Content.Headers.ContentLength);
        Assert.Equal(bytes, await download.Content.ReadAsByteArrayAsync());
    }

    [Fact]
    public async Task An_operator_is_current_authorizes_an_update_gets_an_absence_proof_and_is_refused_after_logout()
    {
        var world = await CentralWorld.CreateAsync(database, PlatformRole.STAFF);
        var a = world.Activation;
        var current = await CentralWorld.Read<AuthenticatedOperator>(await world.Device.SendAsync(AsOperator(HttpMethod.Get, "api/v1/operators/current", world)));
        Assert.Equal(a.DeviceId, current.DeviceId);
        Assert.Contains("POS_SOFTWARE_UPDATE", (await CentralWorld.Read<AuthenticatedOperator>(await world.Device.SendAsync(AsOperator(HttpMethod.Post, "api/v1/updates/authorize", world)))).Capabilities);
        // The sale id is freshly made and unknown to the central host.
        var target = new SaleAbandonmentTarget(Guid.NewGuid(), Guid.NewGuid(), a.TenantId, a.StoreId, a.TerminalId, a.DeviceId, "PENDING", "PENDING", "f", [], "o");
        var proof = await CentralWorld.Read<SaleAbandonmentServerProof>(await world.Device.SendAsync(AsOperator(HttpMethod.Post, "api/v1/remediation/absence", world, target)));
        // The proof reports zero sales for that sale id.
        Assert.Equal((target.SaleId, 0), (proof.SaleId, proof.Sales));

        // Logout answers true. After it the same token gets 403 on the current-operator route.
        Assert.True(await CentralWorld.Read<bool>(await world.Device.SendAsync(AsOperator(HttpMethod.Post, "api/v1/operators/logout", world))));
        using var after = await world.Device.SendAsync(AsOperator(HttpMethod.Get, "api/v1/operators/current", world));
        Assert.Equal(HttpStatusCode.Forbidden, after.StatusCode);
    }
}
