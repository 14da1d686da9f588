using System.Net;
using System.Net.Http.Json;
using Jallavan.Application;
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
    }
}
