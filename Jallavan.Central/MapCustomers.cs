using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// Customers and taxpayer lookup, receipt settings, invoices (MapCustomersInvoices.cs), web orders,
/// the isolated webshop test orders and the live transition of a tester terminal.
/// </summary>
public static class CustomersRoutes
{
    sealed record TaxLookup(string Tax);

    /// <summary>A webshop test step as the POS sends it (006 TestWebCommand); the payment is simulated, so its payment tag is not read.</summary>
    sealed record TestWebCommand(Guid OperationId, long ExpectedVersion, string TargetState);

    /// <summary>The Számla Agent key (JALLAVAN_SZAMLA_AGENT_KEY), read when used.</summary>
    internal static string? AgentKey => Environment.GetEnvironmentVariable("JALLAVAN_SZAMLA_AGENT_KEY") is { Length: > 0 } key ? key : null;

    public static void MapCustomers(this WebApplication app, Central central)
    {
        var api = central.Devices(app);

        api.MapGet("pos/customers/{id:guid}", async (HttpContext http, Guid id, CancellationToken ct) =>
        {
            await using var db = central.Factory.Create(Central.Scope(http).TenantId);
            return await new EfPosCustomerService(db).GetAsync(db.TenantId, id, ct);
        });
        api.MapPut("pos/customers/{id:guid}", async (HttpContext http, PosCustomerSave request, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            return await new EfPosCustomerService(db).SaveAsync(scope, request, central.Clock.UtcNow, ct);
        });
        api.MapGet("pos/customers", async (HttpContext http, Guid? after, CancellationToken ct) =>
        {
            await using var db = central.Factory.Create(Central.Scope(http).TenantId);
            return await new EfPosCustomerService(db).ReadAsync(db.TenantId, after, ct);
        });
        api.MapPost("pos/customers/tax-lookup", async (TaxLookup request, CancellationToken ct) =>
        {
            var key = AgentKey ?? throw new InvalidOperationException("TAX_LOOKUP_UNAVAILABLE");
            try { return await SzamlaTaxpayerClient.LookupAsync(request.Tax ?? "", key, ct); }
            catch (Exception error) when (error is HttpRequestException || error is TaskCanceledException && !ct.IsCancellationRequested) // unreachable or timed out
            { throw new InvalidOperationException("TAXPAYER_SERVICE_UNAVAILABLE"); }
        });

        api.MapGet("pos/receipt-settings", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            return await new EfPosReceiptSettingsService(db).ReadAsync(scope.TenantId, scope.StoreId, ct);
        });
        api.MapPut("pos/receipt-settings", async (HttpContext http, PosReceiptSettingsSave request, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            return await new EfPosReceiptSettingsService(db).SaveAsync(scope, request, central.Clock.UtcNow, ct);
        });

        app.MapInvoiceTests(central, api);

        var webOrders = new DeviceWebOrderService(central.Factory, central.Clock);
        api.MapGet("pos/web-orders", (HttpContext http, string? cursor, int? pageSize, string? state, string? search, CancellationToken ct) =>
            webOrders.QueryAsync(Central.Scope(http), new(cursor, pageSize, state, search), ct));
        api.MapGet("pos/web-orders/{id:guid}", (HttpContext http, Guid id, CancellationToken ct) => webOrders.GetAsync(Central.Scope(http), id, ct));
        api.MapPost("pos/web-orders/{id:guid}/transitions", (HttpContext http, DeviceWebOrderTransition command, CancellationToken ct) =>
            webOrders.TransitionAsync(Central.Scope(http), command, ct));

        api.MapGet("pos/webshop-test/orders", (HttpContext http, CancellationToken ct) => WebshopTestAsync(central, Central.Scope(http), false, ct));
        api.MapPost("pos/webshop-test/orders/{id:guid}/transitions", async (HttpContext http, Guid id, TestWebCommand command, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using (var db = central.Factory.Create(scope.TenantId))
            {
                var channels = TesterChannels(db, scope);
                if (!await db.WebOrders.AnyAsync(x => x.Id == id && x.StoreId == scope.StoreId && channels.Any(c => c.Id == x.ChannelId), ct)) throw new KeyNotFoundException("WEB_ORDER_NOT_FOUND");
            }
            if (!Enum.TryParse<WebOrderState>(command.TargetState, out var target)) throw new ArgumentException("INVALID_WEB_ORDER_TRANSITION");
            await webOrders.TransitionAsync(scope, new(id, target, command.ExpectedVersion, command.OperationId, central.Clock.UtcNow), ct);
            bool moved; // whether this step took the order's stock from the store
            await using (var db = central.Factory.Create(scope.TenantId))
                moved = await db.InventoryMovements.AnyAsync(x => x.SourceTransactionId == id && x.OperationId == command.OperationId, ct);
            return await WebshopTestAsync(central, scope, moved, ct);
        });

        // A LIVE activation code for the terminal of the tester device that asks, issued by its
        // logged-in operator (EfDeviceActivationService lets only an OWNER or ADMIN issue one).
        api.MapPost("pos/live-transition/prepare", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var (actor, role) = await central.ActorAsync(scope, ct);
            var code = await central.Activation(DeviceReleaseChannel.LIVE).IssueAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId, DeviceReleaseChannel.LIVE,
                DeviceActivationPurpose.NEW_DEVICE, central.Clock.UtcNow.AddHours(24), 5, Guid.NewGuid(), actor, role, "live transition"), ct);
            await using var db = central.Factory.Create(scope.TenantId);
            var terminal = await db.Terminals.AsNoTracking().SingleAsync(x => x.Id == scope.TerminalId, ct);
            return new
            {
                scope.TenantId, scope.StoreId, scope.TerminalId, TerminalCode = terminal.Code, Authority = DeviceActivationPolicy.ExpectedAuthority(DeviceReleaseChannel.LIVE),
                code.ActivationCode, code.ValidUntilUtc
            };
        });
    }

    sealed record TestWebLine(string Sku, string Name, decimal Quantity, decimal UnitPriceBrutto, decimal DrsUnitFee, decimal DrsQuantity, decimal LineTotalBrutto);
    sealed record TestWebOrder(Guid Id, string ExternalNumber, string State, long Version, DateTimeOffset OccurredAt, string Customer, System.Text.Json.JsonElement Fulfilment,
        TestWebLine[] Lines, decimal Merchandise, decimal Drs, decimal Total, bool IsTest, string[] Allowed);
    sealed record TestWebPage(string Mode, bool LiveStockChanged, bool LiveRevenueChanged, string SourcePos, TestWebOrder[] Orders);

    /// <summary>
    /// The isolated webshop test orders of the device's store: the orders of its channels on the tester
    /// webshop (JallavanEndpointAuthority.TesterWebshopHost, the one host EfTesterCommerceProvisioningService
    /// admits). The flags say whether the call itself changed live stock or revenue, as the POS reads them:
    /// stock when the call's step moved stock (a web order fulfilment), never for a list; revenue never,
    /// as no sale is recorded from a web order (nothing writes a SaleSource.WEBSHOP sale).
    /// </summary>
    static async Task<TestWebPage> WebshopTestAsync(Central central, DeviceScope scope, bool stockChanged, CancellationToken ct)
    {
        await using var db = central.Factory.Create(scope.TenantId);
        var channels = await TesterChannels(db, scope).Select(x => new { x.Id, x.Name }).ToListAsync(ct);
        var ids = channels.Select(x => x.Id).ToArray();
        var orders = await db.WebOrders.AsNoTracking().Where(x => x.StoreId == scope.StoreId && ids.Contains(x.ChannelId)).OrderByDescending(x => x.OccurredAt).Take(200).ToListAsync(ct);
        var orderIds = orders.Select(x => x.Id).ToArray();
        var lines = await db.WebOrderLines.AsNoTracking().Where(x => orderIds.Contains(x.OrderId)).ToListAsync(ct);
        return new("TEST", stockChanged, false, string.Join(", ", channels.Select(x => x.Name)), [.. orders.Select(o =>
        {
            var rows = lines.Where(x => x.OrderId == o.Id).Select(x => new TestWebLine(x.Sku, x.NameSnapshot, x.Quantity, x.UnitPriceBrutto, x.DrsUnitFee, x.DrsQuantity, x.LineTotalBrutto)).ToArray();
            return new TestWebOrder(o.Id, o.ExternalNumber, o.State.ToString(), o.Version, o.OccurredAt, o.CustomerReference, Fulfilment(o.DeliverySnapshot), rows,
                rows.Sum(x => x.UnitPriceBrutto * x.Quantity), rows.Sum(x => x.DrsUnitFee * x.DrsQuantity), rows.Sum(x => x.LineTotalBrutto), true,
                [.. WebOrderLifecycle.AllowedTransitions(o.State).Select(x => x.ToString())]);
        })]);
    }

    /// <summary>The store's channels on the tester webshop.</summary>
    static IQueryable<CommerceChannel> TesterChannels(FoundationDbContext db, DeviceScope scope)
    {
        var tester = "https://" + JallavanEndpointAuthority.TesterWebshopHost + "/";
        return db.CommerceChannels.AsNoTracking().Where(x => x.FulfilmentStoreId == scope.StoreId && x.BaseUrl.ToLower() == tester.ToLower());
    }

    /// <summary>The order's delivery snapshot as the JSON object the POS reads its details from; {} when it is none.</summary>
    static System.Text.Json.JsonElement Fulfilment(string snapshot)
    {
        try { using var json = System.Text.Json.JsonDocument.Parse(snapshot); if (json.RootElement.ValueKind == System.Text.Json.JsonValueKind.Object) return json.RootElement.Clone(); }
        catch (System.Text.Json.JsonException) { }
        return System.Text.Json.JsonDocument.Parse("{}").RootElement.Clone();
    }
}
