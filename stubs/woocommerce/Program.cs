// Stand-in for the WooCommerce REST API of the tester webshop (https://<JALLAVAN_TESTER_WEBSHOP_HOST>/wp-json/wc/v3/),
// not the real shop: a small program of the project's own that answers the calls of 007's TesterWooCommerceTransport,
// TesterWooCatalogReconciliationService and TesterWooProductBootstrapper and does the work itself (WooShop.cs).
// Products, categories and orders live in memory for as long as the program runs.
namespace Jallavan.Stubs.WooCommerce;

public static class Program
{
    /// <summary>
    /// dotnet Jallavan.Stubs.WooCommerce.dll [--urls https://localhost:443] [--webhook URL] [--tax-rate 27]
    /// The credential comes from JALLAVAN_TESTER_WOO_API_CREDENTIAL ({"consumerKey":"ck_…","consumerSecret":"cs_…"}),
    /// the webhook secret from JALLAVAN_TESTER_WOO_WEBHOOK_SECRET, the https certificate from Kestrel's configuration
    /// (Kestrel__Certificates__Default__Path and __KeyPath for PEM files).
    /// </summary>
    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var webhook = Option("--webhook", "");
        var options = new WooShopOptions(Environment.GetEnvironmentVariable("JALLAVAN_TESTER_WOO_API_CREDENTIAL") ?? "",
            Environment.GetEnvironmentVariable("JALLAVAN_TESTER_WOO_WEBHOOK_SECRET") ?? "",
            webhook.Length == 0 ? null : new Uri(webhook, UriKind.Absolute),
            decimal.Parse(Option("--tax-rate", "27"), System.Globalization.CultureInfo.InvariantCulture));
        var app = WooShop.Build(Option("--urls", "https://localhost:443"), options);
        await app.StartAsync();
        Console.WriteLine($"WooCommerce stand-in: {WooShop.Address(app)}wp-json/wc/v3/, orders placed at POST {WooShop.Address(app)}stand-in/orders, webhook {options.WebhookUrl?.ToString() ?? "(none)"}");
        await app.WaitForShutdownAsync();
    }
}
