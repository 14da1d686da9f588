using Jallavan.Stubs.Szamlazz;

namespace Jallavan.Tests.Central;

/// <summary>
/// The szamlazz.hu stand-in (stubs/szamlazz) started once on a free loopback port (CentralWorld starts it with the host),
/// with the central's settings pointing at it: JALLAVAN_SZAMLA_AGENT_URL, JALLAVAN_SZAMLA_AGENT_KEY and
/// JALLAVAN_SZAMLA_TEST_AGENT_KEY, which the host reads when used; the agent key's account is a live one, as a LIVE tenant's provider reads it.
/// </summary>
public static class SzamlaStandIn
{
    static readonly Lazy<Task<string>> Started = new(async () =>
    {
        var key = "agent-key-" + Guid.NewGuid().ToString("N");
        var app = SzamlaAgent.Build("http://127.0.0.1:0", Path.Combine(AppContext.BaseDirectory, "taxpayers.json"), key);
        await app.StartAsync();
        Environment.SetEnvironmentVariable("JALLAVAN_SZAMLA_AGENT_URL", SzamlaAgent.Address(app));
        Environment.SetEnvironmentVariable("JALLAVAN_SZAMLA_AGENT_KEY", key);
        Environment.SetEnvironmentVariable("JALLAVAN_SZAMLA_TEST_AGENT_KEY", "test-agent-key-" + Guid.NewGuid().ToString("N"));
        return SzamlaAgent.Address(app);
    });

    public static Task<string> StartAsync() => Started.Value;
}
