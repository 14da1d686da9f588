/*
 * Tests customer invoices on the central through the invoice-tests routes, each tied to a sale the
 * device pushed and the central accepted. A helper opens a cash session and pushes a cash or
 * transfer sale of two products at 1000 each, so every invoice totals 2000. A LIVE intent can ride
 * on that sale. Invoices are issued directly through the sync route, or by the host's background
 * dispatcher once the tenant's settings switch it to LIVE. For the dispatcher, the tests poll the
 * sync route until the document or payment state arrives. The results are checked for states,
 * totals, PDFs, cancellation and the bank credit the provider records.
 */
using System.Net;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;

namespace Jallavan.Tests.Central;

/// <summary>
/// A customer invoice for a sale that the central accepted, issued by the szamlazz.hu stand-in through
/// api/v1/pos/invoice-tests as the POS sends it (X-Jallavan-Invoice-Client: 2), then cancelled,
/// reconciled and its PDFs read; a LIVE sale's invoice issued by the host's outbox dispatcher.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class InvoiceRouteTests(TestDatabase database)
{
    static async Task<HttpResponseMessage> Send(CentralWorld world, HttpMethod method, string path, object? body = null)
    {
        // With no body the request has no content, as GET calls need. The request is disposed
        // here, while the response is left to the caller, whose Read or Code disposes it.
        using var request = new HttpRequestMessage(method, "api/v1/pos/invoice-tests" + path) { Content = body is null ? null : JsonContent.Create(body) };
        // The server records this client protocol per tenant, as the first test reads back from
        // the database.
        request.Headers.Add("X-Jallavan-Invoice-Client", "2");
        return await world.Device.SendAsync(request);
    }

    /// <summary>A sale of two tester products (in cash unless named) pushed by the world's device and accepted by the central; with a buyer, it carries a LIVE invoice intent.</summary>
    static async Task<Guid> AcceptedSaleAsync(CentralWorld world, PosCustomer? liveBuyer = null, Guid invoice = default, string payment = "CASH")
    {
        var central = CentralWorld.Central;
        // The device's bearer token is resolved to its tenant, store, terminal and device, so the
        // pushed sale matches the device that pushes it.
        var scope = (await central.DeviceAuthentication.ValidateTokenAsync(world.Device.DefaultRequestHeaders.Authorization!.Parameter!))!;
        Guid session;
        // The sale refers to this session's id, so the session is opened directly on a
        // tenant-scoped context before the sale is built.
        await using (var db = central.Factory.Create(scope.TenantId))
            session = (await new EfCashSessionService(db, central.Clock).OpenAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId, 5_000m, "HUF", Guid.NewGuid(),
                new CashActor("cashier@test", PlatformRole.MANAGER)))).Session.Id;
        var occurred = central.Clock.UtcNow;
        // Quantity 2 at unit price 1000 gives a line total of 2000, at tax rate 0.27.
        var line = new OfflineSaleLineContract(Guid.NewGuid(), world.Tenant.Catalogue.ProductId, "Tester product", world.Barcode, 2m, 1000m, 1000m, 2000m, null, 0.27m, 0m, 0m, 1,
            Unit: "pcs", CartLineId: Guid.NewGuid(), CartPricingPortionId: Guid.NewGuid(), SalePricingPortionId: Guid.NewGuid());
        // The receipt's local time is the central clock's instant converted to Europe/Budapest.
        var receipt = new OfflineReceiptSnapshot("S01", "Minta Kft.", "Main store", "1051 Budapest, Próba utca 12.", "12345676-2-41", "hu-HU", "Europe/Budapest",
            TimeZoneInfo.ConvertTimeBySystemTimeZoneId(occurred, "Europe/Budapest").DateTime, "POS-1", "POS-1");
        var sale = new OfflineCashSaleContract(1, scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId, session, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            "OFF-1", "S01-OFF-1", "HUF", "cashier@test", occurred, 2000m, 0m, 2000m, 0m, 0m, 2000m, [line], Guid.NewGuid(), receipt, payment);
        // A transfer is due eight days after the sale's local date.
        if (payment == "TRANSFER") sale = sale with { TransferDueOn = DateOnly.FromDateTime(receipt.LocalOccurrence).AddDays(8) };
        if (liveBuyer is not null)
            sale = sale with { InvoiceOperationId = invoice, InvoiceIntent = new(invoice, liveBuyer.Id, liveBuyer.Version, "PAYMENT", payment, sale.SaleId, sale.ReceiptNumber, null, liveBuyer) { IssuanceMode = "LIVE", DueOn = sale.TransferDueOn } };
        var pushed = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("api/v1/sync/push",
            new { operationId = sale.OperationId, kind = OfflineSyncProtocol.OfflineCashSaleV1, payload = sale.CanonicalJson(), sinceCursor = 1L }));
        // APPLIED confirms the central accepted the sale. Invoice sync requires an accepted sale.
        Assert.Equal("APPLIED", pushed.GetProperty("outcome").GetString());
        return sale.SaleId;
    }

    static async Task<PosCustomer> BuyerAsync(CentralWorld world)
    {
        var id = Guid.NewGuid();
        return await CentralWorld.Read<PosCustomer>(await world.Device.PutAsJsonAsync($"api/v1/pos/customers/{id}", new PosCustomerSave(Guid.NewGuid(), 0, CustomerRouteTests.Company(id))));
    }

    [Fact]
    public async Task An_invoice_for_an_accepted_sale_is_issued_cancelled_and_reconciled_and_its_pdfs_are_read()
    {
        var world = await CentralWorld.CreateAsync(database);
        // The tuple's parts run left to right, so the buyer is saved before the sale is pushed.
        var (buyer, sale, operation) = (await BuyerAsync(world), await AcceptedSaleAsync(world), Guid.NewGuid());

        var config = await CentralWorld.Read<InvoiceTestConfig>(await Send(world, HttpMethod.Get, "/config"));
        // The request issues one invoice and asks for the same operation's documents and PDFs in
        // the reply.
        var synced = await CentralWorld.Read<InvoiceSyncResult>(await Send(world, HttpMethod.Post, "/sync",
            new InvoiceSyncRequest([new(operation, buyer.Id, buyer.Version, "PAYMENT", "CASH", sale, "S01-OFF-1")], [operation])));
        var cancelled = await CentralWorld.Read<InvoiceTestDocument>(await Send(world, HttpMethod.Post, $"/{operation}/cancel", new { }));
        // Reconciling an already cancelled invoice leaves its state CANCELLED.
        var reconciled = await CentralWorld.Read<InvoiceTestDocument>(await Send(world, HttpMethod.Post, $"/{operation}/reconcile", new { }));
        // The cancellation flag selects the cancellation document's PDF rather than the invoice's.
        var storno = await CentralWorld.Read<InvoiceTestPdf>(await Send(world, HttpMethod.Get, $"/{operation}/pdf?cancellation=true"));

        Assert.Equal((true, "TEST_ONLY"), (config.Enabled, config.Mode));
        Assert.Empty(synced.Errors);
        var issued = Assert.Single(synced.Documents);
        Assert.Equal(("READY", 2000m, sale), (issued.State, issued.Total, issued.SourceSaleId));
        var pdf = Convert.FromBase64String(Assert.Single(synced.Pdfs).Pdf.PdfBase64);
        // A valid PDF starts with the bytes "%PDF-".
        Assert.True(pdf.AsSpan().StartsWith("%PDF-"u8));
        Assert.Equal(("CANCELLED", "CANCELLED"), (cancelled.State, reconciled.State));
        Assert.Equal(cancelled.CancellationNumber, storno.Number);
        // The reported Sha256 is the lowercase hex SHA-256 of the decoded PDF bytes.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(Convert.FromBase64String(storno.PdfBase64))).ToLowerInvariant(), storno.Sha256);
        await using var db = CentralWorld.Central.Factory.Create(world.Tenant.Identity.TenantId);
        // EF Core turns the interpolated tenant id into a parameter. Scalar SqlQuery needs its
        // result column named Value.
        Assert.Equal(2, await db.Database.SqlQuery<int>($"SELECT protocol AS \"Value\" FROM jallavan.invoice_client_capabilities WHERE tenant_id = {world.Tenant.Identity.TenantId}").SingleAsync());
    }

    [Fact]
    public async Task An_invoice_for_a_sale_the_central_has_not_accepted_waits_and_an_unknown_one_is_not_found()
    {
        var world = await CentralWorld.CreateAsync(database);
        var (buyer, operation) = (await BuyerAsync(world), Guid.NewGuid());

        var synced = await CentralWorld.Read<InvoiceSyncResult>(await Send(world, HttpMethod.Post, "/sync",
            new InvoiceSyncRequest([new(operation, buyer.Id, buyer.Version, "PAYMENT", "CASH", Guid.NewGuid(), "S01-OFF-9")], [])));
        // No document exists for this operation, so the cancel returns 404.
        var cancel = await Send(world, HttpMethod.Post, $"/{operation}/cancel", new { });

        Assert.Equal(new InvoiceSyncError(operation, "RETRY", "INVOICE_ACCEPTED_SALE_REQUIRED"), Assert.Single(synced.Errors));
        Assert.Empty(synced.Documents);
        Assert.Equal(HttpStatusCode.NotFound, cancel.StatusCode);
    }

    /// <summary>Tenant LIVE (with transfers), a sale pushed with a LIVE invoice intent, and the invoice-tests sync polled until the host's dispatcher has issued it.</summary>
    static async Task<(Guid Sale, Guid Operation, Func<Task<InvoiceSyncResult>> Sync, InvoiceSyncResult Synced)> LiveInvoiceAsync(CentralWorld world, string payment)
    {
        var settings = CentralWorld.Host.Services.GetRequiredService<IConfiguration>();
        // The settings are written into the host's live configuration, keyed by the tenant id,
        // before the sale is pushed.
        foreach (var (name, value) in new[] { ("InvoiceMode", "LIVE"), ("LiveInvoiceEnabled", "true"), ("LiveTransferEnabled", "true") })
            settings[$"Szamlazz:Tenants:{world.Tenant.Identity.TenantId:N}:{name}"] = value;
        var (buyer, operation) = (await BuyerAsync(world), Guid.NewGuid());
        var sale = await AcceptedSaleAsync(world, buyer, operation, payment);

        // Each call issues nothing new and only reads back this operation's state.
        async Task<InvoiceSyncResult> Sync() => await CentralWorld.Read<InvoiceSyncResult>(await Send(world, HttpMethod.Post, "/sync", new InvoiceSyncRequest([], [operation])));
        var synced = await Sync();
        // Polls every 500 ms for up to 60 tries, about 30 seconds, until exactly one READY
        // document appears. After a timeout it returns the last reply and leaves the failure to
        // the caller's assertions.
        for (var wait = 0; synced.Documents is not [{ State: "READY" }] && wait < 60; wait++) { await Task.Delay(500); synced = await Sync(); }
        return (sale, operation, Sync, synced);
    }

    [Fact]
    public async Task A_live_sale_pushed_with_an_invoice_intent_is_issued_by_the_outbox_dispatcher()
    {
        var world = await CentralWorld.CreateAsync(database);
        var (sale, _, _, synced) = await LiveInvoiceAsync(world, "CASH");

        var issued = Assert.Single(synced.Documents);
        Assert.Equal(("LIVE", "READY", 2000m, sale), (synced.Config.Mode, issued.State, issued.Total, issued.SourceSaleId));
        Assert.True(Convert.FromBase64String(Assert.Single(synced.Pdfs).Pdf.PdfBase64).AsSpan().StartsWith("%PDF-"u8));
    }

    [Fact]
    public async Task A_live_transfer_invoice_confirmed_paid_has_its_bank_credit_sent_to_the_provider_by_the_host()
    {
        var world = await CentralWorld.CreateAsync(database);
        var (_, operation, sync, synced) = await LiveInvoiceAsync(world, "TRANSFER");
        // The invoice number is later used to read the payments recorded with the provider.
        var number = Assert.Single(synced.Documents).InvoiceNumber!;
        // The payment date is today's date in Europe/Budapest, taken from the central clock.
        var paidOn = DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(CentralWorld.Central.Clock.UtcNow, "Europe/Budapest").DateTime);
        var receipt = Guid.NewGuid();

        // Confirms a payment of the full 2000 under a new receipt id.
        var confirmed = await CentralWorld.Read<InvoiceReceivable[]>(await Send(world, HttpMethod.Post, "/payments", new InvoicePaymentConfirmation(receipt, operation, 2000m, paidOn, "cashier@test")));
        // The confirmation only queues the credit, which starts PENDING. This loop polls the same
        // way until the host has sent it and the state reads SYNCED.
        for (var wait = 0; synced.Receivables is not [{ Payment.ProviderState: "SYNCED" }] && wait < 60; wait++) { await Task.Delay(500); synced = await sync(); }

        Assert.Equal("PENDING", Assert.Single(confirmed).Payment.ProviderState);
        Assert.Equal("SYNCED", Assert.Single(synced.Receivables).Payment.ProviderState);
        // The provider is read directly, using the agent keys from the environment.
        var provider = SzamlaTestInvoiceProvider.CreateLive(Environment.GetEnvironmentVariable("JALLAVAN_SZAMLA_AGENT_KEY")!, Environment.GetEnvironmentVariable("JALLAVAN_SZAMLA_TEST_AGENT_KEY")!);
        // The provider holds one credit with the paid date, the full amount and a reference built
        // from the receipt id.
        Assert.Equal(new ProviderBankCredit(paidOn, 2000m, "JALLAVAN-BANK-" + receipt.ToString("N")), Assert.Single((await provider.ReadPaymentsAsync(number, default)).Credits));
    }
}
