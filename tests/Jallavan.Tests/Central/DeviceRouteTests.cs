/*
 * Tests of device activation and authentication: a new world's activated device is bound to the
 * provisioned terminal and reports its identity. A bogus bearer token, a handshake without
 * protocol, and a second preview of the world's used activation code are each refused.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Tests.Infrastructure;

namespace Jallavan.Tests.Central;

[Collection(TestDatabase.Collection)]
public sealed class DeviceRouteTests(TestDatabase database)
{
    [Fact]
    public async Task A_provisioned_terminal_is_taken_over_by_an_activated_device_that_handshakes_and_logs_an_operator_in()
    {
        var world = await CentralWorld.CreateAsync(database);
        Assert.Equal(world.Tenant.Identity.TerminalId, world.Activation.TerminalId);
        Assert.False(string.IsNullOrEmpty(world.OperatorToken));
        // The POS compares the identity with its binding, the channel as a number (1 = TESTER).
        using var response = await world.Device.GetAsync("api/v1/device-activation/identity");
        var identity = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        // The tuple checks the device id and the numeric channel together.
        Assert.Equal((world.Activation.DeviceId, 1), (identity.GetProperty("deviceId").GetGuid(), identity.GetProperty("channel").GetInt32()));
    }

    [Fact]
    public async Task A_refused_device_token_is_401_and_a_used_activation_code_is_refused_with_its_code()
    {
        var world = await CentralWorld.CreateAsync(database);
        using var stranger = CentralWorld.Anonymous();
        // A syntactically valid bearer header with a token the host does not recognise gets 401 on
        // the diagnostics route.
        stranger.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", "not-a-token");
        using (var refused = await stranger.GetAsync("api/v1/sync/diagnostics"))
            Assert.Equal(HttpStatusCode.Unauthorized, refused.StatusCode);
        // The handshake body holds only the credential id and secret, sent from an anonymous
        // client with no other headers, and it still gets 401.
        using (var noProtocol = await CentralWorld.Anonymous().PostAsJsonAsync("api/v1/device/handshake", new { world.Activation.CredentialId, Secret = world.Activation.CredentialSecret }))
            Assert.Equal(HttpStatusCode.Unauthorized, noProtocol.StatusCode);

        // The preview names the TESTER channel with its expected authority, so the refusal comes
        // from the code itself and not from a channel or host mismatch.
        using var preview = await CentralWorld.Anonymous().PostAsJsonAsync("/api/v1/device-activation/preview", new PreviewDeviceActivationCommand(DeviceReleaseChannel.TESTER,
            DeviceActivationPolicy.ExpectedAuthority(DeviceReleaseChannel.TESTER), world.Tenant.Code.ActivationCode));
        Assert.False(preview.IsSuccessStatusCode);
        // The refusal body carries a machine-readable code field, and the test checks that instead
        // of the status code.
        Assert.Equal("ACTIVATION_CODE_UNAVAILABLE", (await preview.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString());
    }
}
