using Jallavan.Application;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// api/v1/pos/invoice-tests: the tenant's invoice journal (InvoiceTestStore, one SQLite file per tenant
/// and mode in JALLAVAN_INVOICE_JOURNAL_ROOT, else the central's local data folder), issued, cancelled and
/// found again through InvoiceTestService with the Számla Agent (SzamlaTestInvoiceProvider, key
/// JALLAVAN_SZAMLA_AGENT_KEY; a LIVE provider also holds the separate test key JALLAVAN_SZAMLA_TEST_AGENT_KEY),
/// bank receipts through LiveInvoiceBankReceipts. The mode and switches are the tenant's settings
/// Szamlazz:Tenants:{tenant:N}:InvoiceMode (LIVE, else TEST_ONLY), CartTrialEnabled, LiveTransferEnabled
/// and DeliveryEnabled; invoicing is enabled when the agent key is set. The LIVE invoices that pushed
/// sales queue (LiveInvoiceIssuanceOutbox) are issued by the host's dispatcher loop below.
/// </summary>
public static class CustomersInvoiceRoutes
{
    sealed record Invoicing(string Mode, InvoiceTestStore Store, InvoiceTestConfig Config, LiveInvoiceBankReceipts Bank)
    {
        public InvoiceTestService Service() => new(Store, Provider(), Mode);

        public SzamlaTestInvoiceProvider Provider()
        {
            var key = CustomersRoutes.AgentKey ?? throw new InvalidOperationException("INVOICE_TEST_NOT_ENABLED");
            var testKey = Environment.GetEnvironmentVariable("JALLAVAN_SZAMLA_TEST_AGENT_KEY") ?? ""; // a live provider needs it (SzamlaTestInvoiceProvider.CreateLive)
            return Mode == "LIVE" ? SzamlaTestInvoiceProvider.CreateLive(key, testKey) : new SzamlaTestInvoiceProvider(key, "");
        }
    }

    public static void MapInvoiceTests(this WebApplication app, Central central, RouteGroupBuilder api)
    {
        Invoicing For(Guid tenant)
        {
            string Setting(string name) => app.Configuration[$"Szamlazz:Tenants:{tenant:N}:{name}"] ?? "";
            bool Switch(string name) => string.Equals(Setting(name), "true", StringComparison.OrdinalIgnoreCase);
            var mode = Setting("InvoiceMode") == "LIVE" ? "LIVE" : "TEST_ONLY";
            var path = Path.Combine(Environment.GetEnvironmentVariable("JALLAVAN_INVOICE_JOURNAL_ROOT") is { Length: > 0 } root ? root
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "Central"), $"invoice-{(mode == "LIVE" ? "live" : "tests")}-{tenant:N}.db");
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

        invoices.MapGet("config", (HttpContext http) => For(Central.Scope(http).TenantId).Config);

        // Each request is issued (a retry of the same operation is answered from the journal); a refused
        // one is reported per operation, to be retried only while its sale has not reached the central yet.
        invoices.MapPost("sync", async (HttpContext http, InvoiceSyncRequest request, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var invoicing = For(scope.TenantId);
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
                    }, central.Clock.UtcNow, ct, async () =>
                    {
                        await using var db = central.Factory.Create(scope.TenantId);
                        return await LiveInvoiceIssuanceOutbox.PaymentSourceAsync(db, scope, item, ct);
                    });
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
            return For(scope.TenantId).Store.PaymentOverview(scope.StoreId, query);
        });
        invoices.MapPost("payments", async (HttpContext http, InvoicePaymentConfirmation request, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var invoicing = For(scope.TenantId);
            if (invoicing.Mode == "LIVE") await invoicing.Bank.ConfirmAsync(scope, invoicing.Store, request, central.Clock.UtcNow, ct);
            else invoicing.Store.ConfirmPayment(scope, request, central.Clock.UtcNow);
            return await Receivables(scope, invoicing, ct);
        });
        invoices.MapPost("{operation:guid}/cancel", (HttpContext http, Guid operation, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            var invoicing = For(scope.TenantId);
            return invoicing.Bank.CancelUnsettledAsync(scope, invoicing.Store, invoicing.Service(), operation, ct);
        });
        invoices.MapPost("{operation:guid}/reconcile", (HttpContext http, Guid operation, CancellationToken ct) =>
            For(Central.Scope(http).TenantId).Service().ReconcileAsync(Central.Scope(http), operation, central.Clock.UtcNow, ct));
        invoices.MapGet("{operation:guid}/pdf", (HttpContext http, Guid operation, bool? cancellation) =>
        {
            var scope = Central.Scope(http);
            return For(scope.TenantId).Store.Pdf(scope.StoreId, operation, cancellation ?? false);
        });

        // The dispatcher of the LIVE invoice outbox (rows written with the pushed sale, claimed and settled
        // by DispatchOneAsync): while the host runs, every few seconds each tenant whose InvoiceMode is LIVE
        // is served until none of its requests is due, then each of its confirmed bank receipts that is due is
        // sent to the provider as a bank credit (SyncOneProviderReceiptAsync); beside it, each active webshop channel's queued publications
        // are sent (WebshopRoutes.PublishAsync).
        app.Lifetime.ApplicationStarted.Register(() => _ = Task.Run(async () =>
        {
            var stopping = app.Lifetime.ApplicationStopping;
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            do
            {
                foreach (var tenant in app.Configuration.GetSection("Szamlazz:Tenants").GetChildren())
                    if (tenant["InvoiceMode"] == "LIVE" && Guid.TryParse(tenant.Key, out var id))
                        try
                        {
                            var invoicing = For(id);
                            while (await new LiveInvoiceIssuanceOutbox(central.Factory).DispatchOneAsync(id, invoicing.Store, invoicing.Service(), central.Clock.UtcNow, stopping)) { }
                            List<Guid> due;
                            await using (var db = central.Factory.Create(id))
                                due = await db.Database.SqlQuery<Guid>($"SELECT store_id AS \"Value\" FROM jallavan.invoice_bank_receipts WHERE tenant_id = {id} AND provider_state IN ('PENDING','SENDING','UNKNOWN','REVIEW') AND provider_next_at <= now()").ToListAsync(stopping);
                            foreach (var store in due) // one row per due receipt; each call takes one
                                await invoicing.Bank.SyncOneProviderReceiptAsync(new DeviceScope(id, store, Guid.Empty, Guid.Empty, Guid.Empty), invoicing.Store, invoicing.Provider(), stopping);
                        }
                        catch (Exception error) when (!stopping.IsCancellationRequested) { app.Logger.LogError(error, "LIVE invoice outbox of tenant {Tenant}", id); }
                try { await WebshopRoutes.PublishAsync(central, app.Services.GetRequiredService<IHttpClientFactory>().CreateClient(WebshopRoutes.Shop), app.Logger, stopping); }
                catch (Exception error) when (!stopping.IsCancellationRequested) { app.Logger.LogError(error, "Web publications"); }
            }
            while (await timer.WaitForNextTickAsync(stopping));
        }));
    }
}
