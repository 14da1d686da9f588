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
/// </summary>
public static class Provisioning
{
    public sealed record TenantPlan(string Reference, string Name, string Store, string Terminal, string Product, string Barcode,
        decimal Price, decimal Quantity, DeviceReleaseChannel Channel, string Admin, string Address, string TaxNumber);

    public sealed record ProvisionedTenant(PlatformIdentityProvisioningResult Identity, TesterCatalogProvisioningResult Catalogue, IssuedDeviceActivationCode Code);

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
            default:
                output.WriteLine("usage: provision tenant --reference REF --name NAME --address ADDRESS --tax-number NUMBER --product NAME --barcode CODE --price GROSS [--quantity Q] [--store NAME] [--terminal CODE] [--channel TESTER|LIVE]\n" +
                                 "       provision operator --tenant ID --login LOGIN --password PASSWORD [--role STAFF|MANAGER|ADMIN|OWNER]");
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

    public static Task<Guid> OperatorAsync(Central central, Guid tenant, string login, string password, PlatformRole role, string admin, CancellationToken ct = default) =>
        new EfOperatorAdministration(central.Factory, central.Clock, DeviceReleaseChannel.TESTER).ProvisionTesterAsync(new(tenant, login, password, role,
            new Dictionary<string, bool>(), Guid.NewGuid(), new(admin, PlatformAdministrativeActorType.PLATFORM_ADMIN), "provision operator"), ct);
}
