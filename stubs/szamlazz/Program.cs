// Stand-in for the szamlazz.hu Számla Agent (https://www.szamlazz.hu/szamla/), not the real service: a small
// program of the project's own that takes the same multipart XML requests that 007's Szamla* clients send and
// does the work itself (SzamlaAgent.cs). Invoices live in memory for as long as the program runs.
namespace Jallavan.Stubs.Szamlazz;

public static class Program
{
    /// <summary>
    /// dotnet Jallavan.Stubs.Szamlazz.dll [--urls http://127.0.0.1:5105] [--taxpayers FILE] [--live-key KEY]
    /// The agent address is then http://127.0.0.1:5105/szamla/ (JALLAVAN_SZAMLA_AGENT_URL of the central); the account of
    /// --live-key is a live one (its invoices are not test invoices), every other key's a test account.
    /// </summary>
    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var app = SzamlaAgent.Build(Option("--urls", "http://127.0.0.1:5105"), Option("--taxpayers", Path.Combine(AppContext.BaseDirectory, "taxpayers.json")),
            Option("--live-key", "") is { Length: > 0 } live ? [live] : []);
        await app.StartAsync();
        Console.WriteLine($"Számla Agent stand-in: {SzamlaAgent.Address(app)}");
        await app.WaitForShutdownAsync();
    }
}
