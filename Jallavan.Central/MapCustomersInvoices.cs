using Jallavan.Application;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// api/v1/pos/invoice-tests: the tenant's invoice journal (InvoiceTestStore, one SQLite file per tenant
/// and mode under the central's local data folder), issued, cancelled and found again through
/// InvoiceTestService with the Számla Agent (SzamlaTestInvoiceProvider, key JALLAVAN_SZAMLA_AGENT_KEY),
/// bank receipts through LiveInvoiceBankReceipts. The mode and switches are the tenant's settings
/// Szamlazz:Tenants:{tenant:N}:InvoiceMode (LIVE, else TEST_ONLY), CartTrialEnabled, LiveTransferEnabled
/// and DeliveryEnabled; invoicing is enabled when the agent key is set.
/// </summary>
public static class CustomersInvoiceRoutes
{
    sealed record Invoicing(string Mode, InvoiceTestStore Store, InvoiceTestConfig Config, LiveInvoiceBankReceipts Bank)
    {
        public InvoiceTestService Service()
        {
            var key = CustomersRoutes.AgentKey ?? throw new InvalidOperationException("INVOICE_TEST_NOT_ENABLED");
            // A live provider also needs a separate test key (SzamlaTestInvoiceProvider.CreateLive), which the host does not hold.
            return new(Store, Mode == "LIVE" ? SzamlaTestInvoiceProvider.CreateLive(key, "") : new SzamlaTestInvoiceProvider(key, ""), Mode);
        }
    }

    public static void MapInvoiceTests(this WebApplication app, Central central, RouteGroupBuilder api)
    {
        Invoicing For(DeviceScope scope)
        {
            string Setting(string name) => app.Configuration[$"Szamlazz:Tenants:{scope.TenantId:N}:{name}"] ?? "";
            bool Switch(string name) => string.Equals(Setting(name), "true", StringComparison.OrdinalIgnoreCase);
            var mode = Setting("InvoiceMode") == "LIVE" ? "LIVE" : "TEST_ONLY";
            var path = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "Central",
                $"invoice-{(mode == "LIVE" ? "live" : "tests")}-{scope.TenantId:N}.db");
            return new(mode, new InvoiceTestStore(path, mode), new InvoiceTestConfig(CustomersRoutes.AgentKey is not null, mode, Switch("CartTrialEnabled"))
                { LiveTransferEnabled = Switch("LiveTransferEnabled"), DeliveryEnabled = Switch("DeliveryEnabled") }, new LiveInvoiceBankReceipts(central.Factory));
        }

        async Task<InvoiceReceivable[]> Receivables(DeviceScope scope, Invoicing invoicing, CancellationToken ct) => invoicing.Mode == "LIVE"
            ? await invoicing.Bank.AnnotateProviderStateAsync(scope, invoicing.Store.Receivables(scope.StoreId), ct) : invoicing.Store.Receivables(scope.StoreId);

        // The invoice client's protocol is recorded on each call that names it, as the POS sends it.
        var invoices = api.MapGroup("pos/invoice-tests").AddEndpointFilter(async (context, next) =>
        {
            if (context.HttpContext.Request.Headers["X-Jallavan-Invoice-Client"] == "2")
                await new LiveInvoiceBankReceipts(central.Factory).RecordClientAsync(Central.Scope(context.HttpContext), central.Clock.UtcNow, context.HttpContext.RequestAborted);
            return await next(context);
        });

        invoices.MapGet("config", (HttpContext http) => For(Central.Scope(http)).Config);

        // Each request is issued (a retry of the same operation is answered from the journal); a refused
        // one is reported per operation, to be retried only while its sale has not reached the central yet.
        invoices.MapPost("sync", async (HttpContext http, InvoiceSyncRequest request, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var invoicing = For(scope);
            await invoicing.Bank.ReplayAsync(scope, invoicing.Store, ct);
            var errors = new List<InvoiceSyncError>();
            foreach (var item in request.Requests ?? [])
            {
                try
                {
                    await invoicing.Service().CreateAsync(scope, item, async () =>
                    {
                        await using var db = central.Factory.Create(scope.TenantId);
                        return await new EfPosCustomerService(db).GetAsync(scope.TenantId, item.CustomerId, ct);
                    }, central.Clock.UtcNow, ct, () => SaleSourceAsync(central, scope, item, ct));
                }
                catch (Exception error) when (error is ArgumentException or InvalidOperationException or KeyNotFoundException)
                {
                    errors.Add(new(item.OperationId, error.Message == "INVOICE_ACCEPTED_SALE_REQUIRED" ? "RETRY" : "BLOCKED", error.Message));
                }
            }
            var pdfs = new List<InvoiceSyncPdf>();
            foreach (var operation in request.PdfOperations ?? [])
                if (invoicing.Store.Get(scope.StoreId, operation) is { InvoiceNumber: not null })
                    try { pdfs.Add(new(operation, invoicing.Store.Pdf(scope.StoreId, operation, false))); }
                    catch (InvalidOperationException) { } // not stored yet: asked again at the next sync
            return new InvoiceSyncResult(invoicing.Config, invoicing.Store.List(scope.StoreId), await Receivables(scope, invoicing, ct), [.. pdfs], [.. errors]);
        });

        invoices.MapPost("overview", (HttpContext http, InvoiceOverviewQuery query) =>
        {
            var scope = Central.Scope(http);
            return For(scope).Store.PaymentOverview(scope.StoreId, query);
        });
        invoices.MapPost("payments", async (HttpContext http, InvoicePaymentConfirmation request, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var invoicing = For(scope);
            if (invoicing.Mode == "LIVE") await invoicing.Bank.ConfirmAsync(scope, invoicing.Store, request, central.Clock.UtcNow, ct);
            else invoicing.Store.ConfirmPayment(scope, request, central.Clock.UtcNow);
            return await Receivables(scope, invoicing, ct);
        });
        invoices.MapPost("{operation:guid}/cancel", (HttpContext http, Guid operation, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var invoicing = For(scope);
            return invoicing.Bank.CancelUnsettledAsync(scope, invoicing.Store, invoicing.Service(), operation, ct);
        });
        invoices.MapPost("{operation:guid}/reconcile", (HttpContext http, Guid operation, CancellationToken ct) =>
            For(Central.Scope(http)).Service().ReconcileAsync(Central.Scope(http), operation, central.Clock.UtcNow, ct));
        invoices.MapGet("{operation:guid}/pdf", (HttpContext http, Guid operation, bool? cancellation) =>
        {
            var scope = Central.Scope(http);
            return For(scope).Store.Pdf(scope.StoreId, operation, cancellation ?? false);
        });
    }

    /// <summary>
    /// The invoice source of a PAYMENT request: the sale as the device's terminal pushed it and the
    /// central accepted it (as LiveInvoiceIssuanceOutbox reads it).
    /// </summary>
    static async Task<InvoicePreviewSource> SaleSourceAsync(Central central, DeviceScope scope, InvoiceTestRequest request, CancellationToken ct)
    {
        await using var db = central.Factory.Create(scope.TenantId);
        var sale = await db.OfflineSaleAcceptances.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == scope.StoreId && x.TerminalId == scope.TerminalId && x.SaleId == request.SourceSaleId, ct)
            ?? throw new InvalidOperationException("INVOICE_ACCEPTED_SALE_REQUIRED");
        return PaymentInvoiceSource.FromAcceptedPackage(OfflineCashSaleContract.Parse(sale.PackageJson), scope, request);
    }
}
