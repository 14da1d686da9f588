/*
 * Checks EfOperatorAuthentication on an activated tester till. A helper builds a new world, then
 * issues and activates a tester device and provisions a STAFF operator through
 * EfOperatorAdministration. It returns the world with that device's scope. The tests log in and
 * resolve the token back to operator, terminal and device, then log out. They also cover the
 * lockout after repeated wrong passwords and the token's binding to one device and credential.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// A tester operator commissioned by the platform logs in on an activated tester till, and the
/// session token then identifies them.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class OperatorLoginTests(TestDatabase database)
{
    /// <summary>
    /// Each call makes a new SalesWorld, so two calls give two tills of different tenants. The
    /// steps run in order: activation, code issue, activation with that code, operator
    /// provisioning, then scope.
    /// </summary>
    private async Task<(SalesWorld World, DeviceScope Device)> TesterTillAsync(string login, string password)
    {
        var w = new SalesWorld(database);
        var activation = DeviceHarness.Activation(w, DeviceReleaseChannel.TESTER);
        var code = await DeviceHarness.IssueAsync(w, activation, DeviceReleaseChannel.TESTER);
        var device = await DeviceHarness.ActivateAsync(w, activation, code.ActivationCode, channel: DeviceReleaseChannel.TESTER);
        await new EfOperatorAdministration(database.Factory, w.Clock, DeviceReleaseChannel.TESTER).ProvisionTesterAsync(new OperatorProvisionCommand(
            w.Tenant.Id, login, password, PlatformRole.STAFF, new Dictionary<string, bool>(), Guid.NewGuid(),
            new PlatformAdministrativeActor("platform@test", PlatformAdministrativeActorType.PLATFORM_ADMIN), "tester staff"));
        return (w, await DeviceHarness.ScopeAsync(w, device));
    }

    /// <summary>
    /// Built with the TESTER channel, matching how the till and operator were made.
    /// </summary>
    private static EfOperatorAuthentication Authentication(SalesWorld w) => new(w.Database.Factory, w.Clock, DeviceReleaseChannel.TESTER);

    [Fact]
    public async Task A_provisioned_operator_logs_in_and_the_token_names_them_on_that_till()
    {
        var (w, device) = await TesterTillAsync("anna", "correct horse");
        var auth = Authentication(w);

        // "  ANNA " logs in as the operator provisioned as "anna", so the login is matched after
        // trimming and ignoring case.
        var login = await auth.LoginAsync(device, new OperatorLoginRequest("  ANNA ", "correct horse"));

        var current = await auth.CurrentAsync(device, login.AccessToken);
        Assert.Equal((login.Operator.OperatorId, w.Terminal.Id, device.DeviceId), (current.OperatorId, current.TerminalId, current.DeviceId));
        await auth.LogoutAsync(device, login.AccessToken);
        // Once logged out, the same token no longer resolves.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.CurrentAsync(device, login.AccessToken));
    }

    [Fact]
    public async Task Five_wrong_passwords_lock_the_account_even_for_the_right_one()
    {
        var (w, device) = await TesterTillAsync("bela", "right password");
        var auth = Authentication(w);
        // After five failed attempts the right password is also refused, with the same
        // OPERATOR_AUTHENTICATION_FAILED message.
        for (var i = 0; i < 5; i++)
            await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.LoginAsync(device, new OperatorLoginRequest("bela", "wrong")));
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.LoginAsync(device, new OperatorLoginRequest("bela", "right password")));
        Assert.Equal("OPERATOR_AUTHENTICATION_FAILED", error.Message);
    }

    [Fact]
    public async Task A_token_is_refused_on_another_till_and_a_login_from_an_unbound_device_is_refused()
    {
        var (w, device) = await TesterTillAsync("cili", "pw-123456");
        var (_, other) = await TesterTillAsync("dora", "pw-654321");
        var auth = Authentication(w);
        var login = await auth.LoginAsync(device, new OperatorLoginRequest("cili", "pw-123456"));
        // The record copy changes only DeviceId to the other till's device, and the token is
        // refused there.
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => auth.CurrentAsync(device with { DeviceId = other.DeviceId }, login.AccessToken));
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() =>
            auth.LoginAsync(device with { CredentialId = Guid.NewGuid() }, new OperatorLoginRequest("cili", "pw-123456")));
        Assert.Equal("OPERATOR_DEVICE_SCOPE_INVALID", error.Message);
    }
}
