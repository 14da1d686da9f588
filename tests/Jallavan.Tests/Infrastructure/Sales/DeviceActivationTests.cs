/*
 * Tests device activation end to end with DeviceHarness. A code issued by an owner activates one
 * device, whose credential authenticates and resolves back to the world's tenant, store and
 * terminal. The code cannot be used again, an altered code or credential secret is refused, and a
 * staff role cannot issue a code.
 */
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Sales;

[Collection(TestDatabase.Collection)]
public sealed class DeviceActivationTests(TestDatabase database)
{
    [Fact]
    public async Task An_issued_code_activates_a_device_whose_credential_authenticates()
    {
        var w = new SalesWorld(database);
        var service = DeviceHarness.Activation(w);
        var code = await DeviceHarness.IssueAsync(w, service);
        var device = await DeviceHarness.ActivateAsync(w, service, code.ActivationCode);

        Assert.Equal(w.Terminal.Id, device.TerminalId);
        // A first completion of a new activation is not reported as replayed.
        Assert.False(device.Replayed);
        await using (var db = w.Db())
            Assert.Equal(DeviceStatus.ACTIVE, (await db.Devices.SingleAsync(x => x.Id == device.DeviceId)).Status);
        // The scope read back from the device's token must match the world the code was issued
        // for.
        var scope = await DeviceHarness.ScopeAsync(w, device);
        Assert.Equal((w.Tenant.Id, w.Store.Id, w.Terminal.Id, device.DeviceId), (scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId));
    }

    [Fact]
    public async Task A_used_code_cannot_activate_a_second_device()
    {
        var w = new SalesWorld(database);
        var service = DeviceHarness.Activation(w);
        var code = await DeviceHarness.IssueAsync(w, service);
        await DeviceHarness.ActivateAsync(w, service, code.ActivationCode);
        // The harness makes a new key and installation id on each call, so this is a different
        // device trying the code that was already used.
        var error = await Assert.ThrowsAsync<DeviceActivationException>(() => DeviceHarness.ActivateAsync(w, service, code.ActivationCode, "Other PC"));
        Assert.Equal("ACTIVATION_CODE_UNAVAILABLE", error.Message);
    }

    [Fact]
    public async Task A_wrong_secret_or_a_wrong_credential_secret_is_refused()
    {
        var w = new SalesWorld(database);
        var service = DeviceHarness.Activation(w);
        var code = await DeviceHarness.IssueAsync(w, service);
        // The code's last four characters are replaced with "AAAA" to make a code the service does
        // not accept.
        var forged = code.ActivationCode[..^4] + "AAAA";
        var error = await Assert.ThrowsAsync<DeviceActivationException>(() => DeviceHarness.ActivateAsync(w, service, forged));
        Assert.Equal("ACTIVATION_CODE_INVALID", error.Message);

        var device = await DeviceHarness.ActivateAsync(w, service, code.ActivationCode);
        // This authentication instance has a new random token key. Here it only checks the
        // credential secret.
        var auth = new EfCentralDeviceAuthentication(database.Factory, new CentralTokenProtector(RandomNumberGenerator.GetBytes(32)), w.Clock);
        // Appending one character to the secret makes authentication return null rather than
        // throw.
        Assert.Null(await auth.AuthenticateAsync(device.CredentialId, device.CredentialSecret + "x", "1"));
    }

    [Fact]
    public async Task Only_an_owner_or_admin_may_issue_a_code()
    {
        var w = new SalesWorld(database);
        // The same command that the harness sends with the OWNER role is refused with the STAFF
        // role.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => DeviceHarness.Activation(w).IssueAsync(new IssueDeviceActivationCodeCommand(
            w.Tenant.Id, w.Store.Id, w.Terminal.Id, DeviceReleaseChannel.LIVE, DeviceActivationPurpose.NEW_DEVICE, w.Clock.UtcNow.AddHours(1), 3,
            Guid.NewGuid(), "staff@test", PlatformRole.STAFF, "new till")));
    }
}
