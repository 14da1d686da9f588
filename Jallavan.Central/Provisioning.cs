using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// `provision tenant` and `provision operator`: the central's own set-up services, started as one
/// typed command, printing what a POS needs next.
/// tenant: EfPlatformIdentityProvisioningService (tenant, store, terminal and its commissioned
/// device), EfTesterCatalogProvisioningService (the tester product with its categories and opening
/// stock, then on the standard VAT class through EfProductDetailService), EfDeviceActivationService.IssueAsync (the code that lets a POS take over the terminal).
/// operator: EfOperatorAdministration.ProvisionTesterAsync, which requires an activated TESTER device.
/// webshop: the tenant's channel on the tester webshop (WebshopAsync).
/// </summary>
public static class Provisioning
{
    public sealed record TenantPlan(string Reference, string Name, string Store, string Terminal, string Product, string Barcode,
        decimal Price, decimal Quantity, DeviceReleaseChannel Channel, string Admin, string Address, string TaxNumber);

    public sealed record ProvisionedTenant(PlatformIdentityProvisioningResult Identity, TesterCatalogProvisioningResult Catalogue, IssuedDeviceActivationCode Code);

    public sealed record ProvisionedWebshop(TesterCommerceProvisioningResult Channel, IReadOnlyList<BootstrapTesterWooProductResult> Products,
        TesterWooCatalogReconciliationPreview Preview, TesterWooCatalogReconciliationResult Reconciled);

    public static async Task<int> RunAsync(string[] args, Central central, TextWriter output)
    {
        var o = new Dictionary<string, string>(StringComparer.Ordinal);
        for (var i = 1; i + 1 < args.Length; i += 2) o[args[i].TrimStart('-')] = args[i + 1];
        string Get(string key, string? fallback = null) => o.GetValueOrDefault(key) ?? fallback ?? throw new ArgumentException($"--{key} is required");
        var admin = Get("admin", Environment.UserName);
        switch (args.FirstOrDefault())
        {
            case "tenant":
                var t = await TenantAsync(central, new(Get("reference"), Get("name"), Get("store", "Main store"), Get("terminal", "POS-1"),
                    Get("product"), Get("barcode"), decimal.Parse(Get("price")), decimal.Parse(Get("quantity", "0")),
                    Enum.Parse<DeviceReleaseChannel>(Get("channel", "TESTER")), admin, Get("address"), Get("tax-number")));
                output.WriteLine($"tenant {t.Identity.TenantId}\nstore {t.Identity.StoreId}\nterminal {t.Identity.TerminalId}\nproduct {t.Catalogue.ProductId} {t.Catalogue.Sku}");
                output.WriteLine($"activation-code {t.Code.ActivationCode} ({t.Code.Channel}, {t.Code.Purpose}, valid until {t.Code.ValidUntilUtc:O})");
                return 0;
            case "operator":
                var role = Enum.Parse<PlatformRole>(Get("role", "STAFF"));
                await OperatorAsync(central, Guid.Parse(Get("tenant")), Get("login"), Get("password"), role, admin);
                output.WriteLine($"operator {Get("login")} ({role})");
                return 0;
            case "webshop":
                using (var shop = new HttpClient())
                {
                    var (tenant, key) = (Guid.Parse(Get("tenant")), Get("key", "tester-webshop"));
                    var w = await WebshopAsync(central, tenant, key, shop, admin);
                    output.WriteLine($"channel {w.Channel.ChannelId} {key} on {w.Channel.BaseUrl}{(w.Channel.Replayed ? " (already provisioned)" : "")}");
                    foreach (var p in w.Products) output.WriteLine($"shop product {p.ProductId} sku {p.Sku} ({(p.Replayed ? "updated" : "created")})");
                    output.WriteLine($"linked {w.Reconciled.LinkedCount} by reconciliation, {w.Preview.AlreadyLinkedCount} already linked, {w.Preview.UnmatchedWooCount} of {w.Preview.WooProductCount} shop products unmatched");
                    output.WriteLine($"webhook {Get("central", $"https://{JallavanEndpointAuthority.TesterCentralHost}/")}{WebshopRoutes.Webhook(tenant, key)} (order.created, signed with JALLAVAN_TESTER_WOO_WEBHOOK_SECRET)");
                }
                return 0;
            default:
                output.WriteLine("usage: provision tenant --reference REF --name NAME --address ADDRESS --tax-number NUMBER --product NAME --barcode CODE --price GROSS [--quantity Q] [--store NAME] [--terminal CODE] [--channel TESTER|LIVE]\n" +
                                 "       provision operator --tenant ID --login LOGIN --password PASSWORD [--role STAFF|MANAGER|ADMIN|OWNER]\n" +
                                 "       provision webshop --tenant ID [--key CHANNEL] [--central URL]");
                return 2;
        }
    }

    public static async Task<ProvisionedTenant> TenantAsync(Central central, TenantPlan p, CancellationToken ct = default)
    {
        var actor = new PlatformAdministrativeActor(p.Admin, PlatformAdministrativeActorType.PLATFORM_ADMIN);
        // The terminal's commissioned device: its key stays with no one, so the POS that activates
        // takes the terminal over (TRANSFER_REPLACEMENT).
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        var identity = await new EfPlatformIdentityProvisioningService(central.Factory, central.Clock).ProvisionAsync(new(p.Reference, p.Name, p.Name,
            "HU", "HUF", p.Store, "Europe/Budapest", "", p.Terminal, p.Terminal, Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()),
            "ECDSA_P256_SHA256", Guid.NewGuid(), actor, "provision tenant"), ct);
        TesterCatalogProvisioningResult catalogue;
        await using (var db = central.Factory.Create(identity.TenantId))
            catalogue = await new EfTesterCatalogProvisioningService(db).ProvisionAsync(new(identity.TenantId, identity.StoreId,
                "JALLAVAN TESTER " + p.Product, "TESTER-" + p.Barcode, p.Barcode, 1, "db", p.Price, 0, 0, "JALLAVAN TESTER", "JALLAVAN TESTER " + p.Product,
                p.Quantity, false, Guid.NewGuid(), p.Admin, central.Clock.UtcNow.ToUniversalTime()), ct);
        // The store tracks its inventory (advisory, as the tester catalogue import sets it), so manual
        // adjustments and receivings move the stock that the catalogue opened.
        await using (var db = central.Factory.Create(identity.TenantId))
            await new EfInventoryPolicyService(db).SetAsync(new(identity.TenantId, InventoryPolicyScope.STORE, identity.StoreId,
                InventoryTrackingMode.TRACKED_ADVISORY, p.Admin, Guid.NewGuid(), "provision tenant"), ct);
        // The store's receipt header (store code S01), which receipts, receipt settings and the offline
        // authority read, and the market's cash rounding to 5 forints, which the POS applies to a cash
        // total (CartPresentationProjector) and checkout reads from PaymentRoundingRules.
        await using (var db = central.Factory.Create(identity.TenantId))
        {
            db.Add(new ReceiptStoreConfiguration((await db.Tenants.FindAsync([identity.TenantId], ct))!, (await db.Stores.FindAsync([identity.StoreId], ct))!,
                "S01", p.Name, p.Store, p.Address, p.TaxNumber));
            if (!await db.PaymentRoundingRules.AnyAsync(x => x.Market == "HU" && x.Currency == "HUF" && x.Status == RecordStatus.ACTIVE, ct))
                db.Add(new PaymentRoundingRule("HU", "HUF", 5m, 0, RoundingApplicability.CASH_ONLY));
            // The market's VAT classes, which products carry (pos/tax-classes) and an invoice line needs.
            foreach (var rate in new[] { 27, 18, 5 })
                if (!await db.TaxClasses.AnyAsync(x => x.Country == "HU" && x.Code == $"HU-{rate}", ct))
                {
                    var vat = new TaxClass("HU", $"HU-{rate}", $"ÁFA {rate}%");
                    db.AddRange(vat, new TaxRate(vat, rate / 100m, new DateTimeOffset(2012, 1, 1, 0, 0, 0, TimeSpan.Zero)));
                }
            await db.SaveChangesAsync(ct);
            // The tester product is sold at the standard rate.
            var product = new EfProductDetailService(db);
            var snapshot = (await product.GetAsync(identity.TenantId, catalogue.ProductId, ct))!;
            await product.SaveAsync(identity.TenantId, snapshot with { TaxClassId = await db.TaxClasses.Where(x => x.Code == "HU-27").Select(x => x.Id).SingleAsync(ct) },
                new ManagementActor(p.Admin, PlatformRole.ADMIN), Guid.NewGuid(), ct);
        }
        var code = await central.Activation(p.Channel).IssueAsync(new(identity.TenantId, identity.StoreId, identity.TerminalId, p.Channel,
            DeviceActivationPurpose.TRANSFER_REPLACEMENT, central.Clock.UtcNow.AddHours(24), 5, Guid.NewGuid(), p.Admin, PlatformRole.ADMIN, "provision tenant"), ct);
        return new(identity, catalogue, code);
    }

    /// <summary>
    /// The tenant's channel on the tester webshop https://&lt;JALLAVAN_TESTER_WEBSHOP_HOST&gt;/ with the two references that
    /// EfTesterCommerceProvisioningService requires (the credential JALLAVAN_TESTER_WOO_API_CREDENTIAL, the webhook secret
    /// JALLAVAN_TESTER_WOO_WEBHOOK_SECRET): the tester catalogue (the products of EfTesterCatalogProvisioningService, by
    /// their TESTER_COMMISSIONING barcode) put into the shop by TesterWooProductBootstrapper with price and stock, the
    /// channel provisioned with the first of them mapped (its operation ids follow from the tenant and key, so a repeat
    /// replays), then the shop's catalogue linked by EAN through TesterWooCatalogReconciliationService, preview then apply.
    /// </summary>
    public static async Task<ProvisionedWebshop> WebshopAsync(Central central, Guid tenant, string key, HttpClient shop, string admin, CancellationToken ct = default)
    {
        const string api = "env:JALLAVAN_TESTER_WOO_API_CREDENTIAL", webhook = "env:JALLAVAN_TESTER_WOO_WEBHOOK_SECRET";
        var baseUrl = $"https://{JallavanEndpointAuthority.TesterWebshopHost}/";
        Guid Id(string what) => new(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{tenant:D}:{key}:{what}")).AsSpan(0, 16));
        var secrets = new EnvironmentCommerceCredentialMaterialProvider();
        await using var db = central.Factory.Create(tenant);
        var store = await db.Stores.SingleAsync(ct);
        var catalogue = await (from b in db.Barcodes
                               where b.Provenance == "TESTER_COMMISSIONING" && b.Status == RecordStatus.ACTIVE
                               join p in db.Products on b.ProductId equals p.Id
                               where p.Status == ProductStatus.ACTIVE
                               join a in db.ProductCategoryAssignments on p.Id equals a.ProductId
                               where a.IsPrimary && a.Status == RecordStatus.ACTIVE
                               join sub in db.Categories on a.CategoryId equals sub.Id
                               join top in db.Categories on sub.ParentId equals (Guid?)top.Id
                               join stock in db.InventoryBalances on p.Id equals stock.ProductId
                               where stock.StoreId == store.Id
                               orderby b.Value
                               select new
                               {
                                   p.Id, p.Name, b.Value, p.BaseSellingPriceBrutto, stock.Quantity, p.AgeRestricted, Top = top, Sub = sub,
                                   Fee = db.DrsConfigurations.Where(x => x.Id == p.DrsConfigurationId).Select(x => x.FeeAmount).FirstOrDefault()
                               }).ToListAsync(ct);
        if (catalogue.Count == 0) throw new InvalidOperationException("TESTER_CATALOG_NOT_FOUND");
        var bootstrapper = new TesterWooProductBootstrapper(shop, secrets);
        var products = new List<BootstrapTesterWooProductResult>();
        foreach (var x in catalogue)
            products.Add(await bootstrapper.BootstrapAsync(new(baseUrl, api, x.Name, x.Value, x.Top.Name, $"jallavan-tester-{x.Top.Id:N}", x.Sub.Name, $"jallavan-tester-{x.Sub.Id:N}",
                x.BaseSellingPriceBrutto, Math.Max(0, x.Quantity), true, x.AgeRestricted, x.Fee), ct));
        var credential = Environment.GetEnvironmentVariable(api[4..]) ?? "";
        var channel = await new EfTesterCommerceProvisioningService(db).ProvisionAsync(new(tenant, store.Id, key, "Tester webshop", baseUrl, api, webhook,
            WooWebhookAuthenticator.Sha256(System.Text.Encoding.UTF8.GetBytes(credential)), Id("channel"), Id("credential"),
            [new(catalogue[0].Id, products[0].ProductId, null, products[0].Sku, Id("mapping"))], admin), ct);
        var reconciliation = new TesterWooCatalogReconciliationService(db, shop, secrets);
        var command = new ReconcileTesterWooCatalogCommand(tenant, channel.ChannelId, Guid.NewGuid(), admin);
        var preview = await reconciliation.PreviewAsync(command, ct);
        return new(channel, products, preview, await reconciliation.ApplyAsync(command, preview.RequestFingerprint, ct));
    }

    public static Task<Guid> OperatorAsync(Central central, Guid tenant, string login, string password, PlatformRole role, string admin, CancellationToken ct = default) =>
        new EfOperatorAdministration(central.Factory, central.Clock, DeviceReleaseChannel.TESTER).ProvisionTesterAsync(new(tenant, login, password, role,
            new Dictionary<string, bool>(), Guid.NewGuid(), new(admin, PlatformAdministrativeActorType.PLATFORM_ADMIN), "provision operator"), ct);
}
