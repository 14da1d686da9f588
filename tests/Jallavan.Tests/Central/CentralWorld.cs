using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jallavan.Infrastructure;
using Jallavan.Application;
using Jallavan.Domain;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Jallavan.Tests.Infrastructure;

namespace Jallavan.Tests.Central;

/// <summary>
/// A tenant on the central host (Jallavan.Central, in-process) as a POS meets it: provisioned by
/// `provision tenant` (with its store's receipt header), a device activated over HTTP with its P-256 key as DeviceActivationCoordinator
/// does, its handshake token on <see cref="Device"/>, and an operator of the given role logged in.
/// Use it in [Collection(TestDatabase.Collection)] test classes.
/// </summary>
public sealed class CentralWorld
{
    static readonly Lazy<WebApplicationFactory<Program>> Shared = new(() =>
    {
        foreach (var key in new[] { "JALLAVAN_CENTRAL_TOKEN_KEY", "JALLAVAN_ACTIVATION_RESULT_KEY", "JALLAVAN_RECEIPT_LOOKUP_KEY" })
            if (string.IsNullOrEmpty(Environment.GetEnvironmentVariable(key)))
                Environment.SetEnvironmentVariable(key, Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
        Environment.SetEnvironmentVariable("JALLAVAN_OBJECT_STORAGE_ROOT", Directory.CreateTempSubdirectory("jallavan-objects-").FullName);
        Environment.SetEnvironmentVariable("JALLAVAN_INVOICE_JOURNAL_ROOT", Directory.CreateTempSubdirectory("jallavan-invoices-").FullName);
        Environment.SetEnvironmentVariable("JALLAVAN_RELEASE_ARTIFACT_ROOT", Directory.CreateTempSubdirectory("jallavan-releases-").FullName);
        Task.Run(SzamlaStandIn.StartAsync).GetAwaiter().GetResult(); // the Számla Agent settings, the same for every test
        // The central's shop client reaches the WooCommerce stand-in when one runs (WooStandIn).
        return new WebApplicationFactory<Program>().WithWebHostBuilder(host => host.ConfigureTestServices(services =>
            services.AddHttpClient(Jallavan.Central.WebshopRoutes.Shop).ConfigurePrimaryHttpMessageHandler(() => new WooStandIn.ToShop())));
    });

    public static WebApplicationFactory<Program> Host => Shared.Value;
    public static Jallavan.Central.Central Central => Host.Services.GetRequiredService<Jallavan.Central.Central>();

    public Jallavan.Central.Provisioning.ProvisionedTenant Tenant { get; private init; } = null!;
    public DeviceActivationResult Activation { get; private init; } = null!;
    public string Barcode { get; private init; } = "";
    /// <summary>The device's client: Bearer token and sync protocol header set.</summary>
    public HttpClient Device { get; private init; } = null!;
    public string OperatorToken { get; private init; } = "";
    /// <summary>The sync cursor after what provisioning published: a pull from it shows what the test did.</summary>
    public string Cursor { get; private init; } = "";

    public static HttpClient Anonymous() => Host.CreateClient();

    public static async Task<CentralWorld> CreateAsync(TestDatabase database, PlatformRole role = PlatformRole.MANAGER, decimal price = 1000m, decimal quantity = 20m)
    {
        _ = database; // the collection's fixture has created the schema
        var reference = "T" + Guid.NewGuid().ToString("N")[..12];
        var barcode = "59" + Random.Shared.NextInt64(10_000_000_000, 99_999_999_999);
        var tenant = await Jallavan.Central.Provisioning.TenantAsync(Central, new(reference, "Tenant " + reference, "Main store", "POS-1",
            "Product " + reference, barcode, price, quantity, DeviceReleaseChannel.TESTER, "admin@test", "1051 Budapest, Próba utca 12.", "12345676-2-41"));
        var activation = await ActivateAsync(tenant.Code.ActivationCode);
        var device = Anonymous();
        device.DefaultRequestHeaders.Add("X-Jallavan-Sync-Protocol", "1");
        var token = await Read<DeviceToken>(await device.PostAsJsonAsync("api/v1/device/handshake", new { activation.CredentialId, Secret = activation.CredentialSecret }));
        device.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", token.AccessToken);
        await Jallavan.Central.Provisioning.OperatorAsync(Central, tenant.Identity.TenantId, "op-" + reference, "secret-" + reference, role, "admin@test");
        var login = await Read<OperatorLoginResult>(await device.PostAsJsonAsync("api/v1/operators/login", new OperatorLoginRequest("op-" + reference, "secret-" + reference)));
        var provisioned = await Read<SyncPullPage>(await device.GetAsync("api/v1/sync/pull?pageSize=200"));
        return new() { Tenant = tenant, Activation = activation, Barcode = barcode, Device = device, OperatorToken = login.AccessToken, Cursor = provisioned.NextCursor! };
    }

    /// <summary>Preview, begin, sign and complete, as DeviceActivationCoordinator sends them.</summary>
    public static async Task<DeviceActivationResult> ActivateAsync(string code, DeviceReleaseChannel channel = DeviceReleaseChannel.TESTER)
    {
        using var client = Anonymous();
        var authority = DeviceActivationPolicy.ExpectedAuthority(channel);
        var preview = await Read<DeviceActivationPreviewResult>(await client.PostAsJsonAsync("/api/v1/device-activation/preview", new PreviewDeviceActivationCommand(channel, authority, code)));
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var (installation, operation) = ("install-" + Guid.NewGuid().ToString("N"), Guid.NewGuid());
        var begin = await Read<DeviceActivationChallengeResult>(await client.PostAsJsonAsync("/api/v1/device-activation/begin",
            new BeginDeviceActivationCommand(channel, authority, code, installation, preview.SuggestedDeviceLabel, spki, "ECDSA_P256_SHA256", operation)));
        var signature = Convert.ToBase64String(key.SignData(Encoding.UTF8.GetBytes(begin.SignaturePayload), HashAlgorithmName.SHA256));
        return await Read<DeviceActivationResult>(await client.PostAsJsonAsync("/api/v1/device-activation/complete",
            new CompleteDeviceActivationCommand(channel, authority, code, begin.ChallengeId, begin.Nonce, installation, preview.SuggestedDeviceLabel, spki, "ECDSA_P256_SHA256", operation, signature)));
    }

    /// <summary>The changes after <see cref="Cursor"/>: what the test did.</summary>
    public async Task<IReadOnlyList<SyncChangeEnvelope>> PullAsync() =>
        (await Read<SyncPullPage>(await Device.GetAsync($"api/v1/sync/pull?pageSize=200&cursor={Uri.EscapeDataString(Cursor)}"))).Items;

    /// <summary>The device's offline queue transport (007's HttpOfflineSyncTransport) on its token.</summary>
    public HttpOfflineSyncTransport OfflineTransport() => new(Anonymous(), new DeviceTokens(this), new DeviceTokens(this));

    sealed class DeviceTokens(CentralWorld world) : ICentralAccessTokenSource, ICentralCheckpointSource
    {
        public Task<string> GetAccessTokenAsync(CancellationToken ct = default) => Task.FromResult(world.Device.DefaultRequestHeaders.Authorization!.Parameter!);
        public Task<long> GetCheckpointVersionAsync(CancellationToken ct = default) => Task.FromResult(1L);
    }

    /// <summary>The `code` of a refusal.</summary>
    public static async Task<string> Code(HttpResponseMessage response)
    {
        using (response) return (await response.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()!;
    }

    /// <summary>The body of a success response; any other status fails with its body.</summary>
    public static async Task<T> Read<T>(HttpResponseMessage response)
    {
        using (response)
        {
            Assert.True(response.IsSuccessStatusCode, $"{(int)response.StatusCode}: {await response.Content.ReadAsStringAsync()}");
            return (await response.Content.ReadFromJsonAsync<T>())!;
        }
    }
}
