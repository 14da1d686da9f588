using System.Net.Http.Headers;
using System.Text;
using Jallavan.Application;
using Jallavan.Central;
using Jallavan.Stubs.WooCommerce;
using Jallavan.Tests.Infrastructure;

namespace Jallavan.Tests.Central;

/// <summary>
/// The WooCommerce stand-in (stubs/woocommerce) started once per run on a loopback port with the settings that
/// both sides read (JALLAVAN_TESTER_WOO_API_CREDENTIAL, JALLAVAN_TESTER_WOO_WEBHOOK_SECRET), its webhook delivered
/// to the in-process central for one tenant whose webshop `provision webshop` set up through it. The central's shop
/// client (CentralWorld) goes through <see cref="ToShop"/>: the channel stays https://&lt;tester webshop host&gt;/.
/// </summary>
public sealed class WooStandIn
{
    static readonly object Gate = new();
    static Task<WooStandIn>? started;
    static string address = "";

    public CentralWorld World { get; private init; } = null!;
    /// <summary>The stand-in's own address, with the shop's Basic credential.</summary>
    public HttpClient Shop { get; private init; } = null!;

    public static Task<WooStandIn> StartAsync(TestDatabase database) { lock (Gate) return started ??= Task.Run(() => Start(database)); }

    static async Task<WooStandIn> Start(TestDatabase database)
    {
        const string credential = """{"consumerKey":"ck_standin","consumerSecret":"cs_standin"}""";
        var secret = "whsec_" + Guid.NewGuid().ToString("N");
        Environment.SetEnvironmentVariable("JALLAVAN_TESTER_WOO_API_CREDENTIAL", credential);
        Environment.SetEnvironmentVariable("JALLAVAN_TESTER_WOO_WEBHOOK_SECRET", secret);
        var world = await CentralWorld.CreateAsync(database);
        var app = WooShop.Build("http://127.0.0.1:0", new(credential, secret,
            new Uri(new Uri("http://localhost/"), WebshopRoutes.Webhook(world.Tenant.Identity.TenantId, "tester-webshop")), WebhookHandler: CentralWorld.Host.Server.CreateHandler()));
        await app.StartAsync();
        address = WooShop.Address(app);
        await Provisioning.WebshopAsync(CentralWorld.Central, world.Tenant.Identity.TenantId, "tester-webshop", new HttpClient(new ToShop()), "admin@test");
        var shop = new HttpClient { BaseAddress = new Uri(address) };
        shop.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("ck_standin:cs_standin")));
        return new() { World = world, Shop = shop };
    }

    /// <summary>Sends a request for https://&lt;tester webshop host&gt;/… to the stand-in's loopback address.</summary>
    public sealed class ToShop() : DelegatingHandler(new SocketsHttpHandler())
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
        {
            if (address.Length > 0 && string.Equals(request.RequestUri!.Host, JallavanEndpointAuthority.TesterWebshopHost, StringComparison.OrdinalIgnoreCase))
                request.RequestUri = new Uri(new Uri(address), request.RequestUri.PathAndQuery);
            return base.SendAsync(request, ct);
        }
    }
}
