/*
 * Exercises the sync routes as the POS calls them. SaleAsync opens a cash session in the tenant's
 * database and builds an offline cash sale of two units of the world's product, 2000 in total,
 * bound to that session and device. One test opens the event stream at the bootstrap's resume
 * cursor before pushing the sale. The sale then shows up as the first data line on the stream and
 * as the single pulled item after that cursor. Another test pushes the same body twice, and the
 * third records a retention state so that an older cursor gets a resync page.
 */
using System.Net.Http.Json;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure;

namespace Jallavan.Tests.Central;

/// <summary>
/// Bootstrap, pull, the events stream and push as the POS calls them: the push through 007's own
/// HttpOfflineSyncTransport and with the body of 006's copy.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class SyncRouteTests(TestDatabase database)
{
    /// <summary>A till's offline cash sale of the world's product, in a cash session opened for it.</summary>
    static async Task<OfflineCashSaleContract> SaleAsync(CentralWorld world)
    {
        // Short alias for the world's activation, which supplies every tenant, store, terminal and
        // device id of the sale.
        var a = world.Activation;
        CashSession session;
        // The session is opened directly through the service with a 5000 float, and the contract
        // later refers to its id.
        await using (var db = CentralWorld.Central.Factory.Create(a.TenantId))
            session = (await new EfCashSessionService(db, CentralWorld.Central.Clock).OpenAsync(new(a.TenantId, a.StoreId, a.TerminalId, 5_000m, "HUF", Guid.NewGuid(),
                new CashActor("cashier@test", PlatformRole.MANAGER)))).Session;
        var occurred = DateTimeOffset.UtcNow;
        // 2 units at 1000 each make the 2000 line total that the sale's totals repeat.
        var line = new OfflineSaleLineContract(Guid.NewGuid(), world.Tenant.Catalogue.ProductId, "Product", world.Barcode, 2m, 1000m, 1000m, 2000m, null, null, 0m, 0m, 1,
            CartLineId: Guid.NewGuid(), CartPricingPortionId: Guid.NewGuid(), SalePricingPortionId: Guid.NewGuid());
        // The receipt time is the occurrence converted to Budapest local time, which needs that
        // time zone id to exist on the machine.
        var receipt = new OfflineReceiptSnapshot("S01", "Sales Kft.", "Main Store", "1000 Budapest, Fo utca 1.", "12345678-2-42", "hu-HU",
            "Europe/Budapest", TimeZoneInfo.ConvertTimeBySystemTimeZoneId(occurred, "Europe/Budapest").DateTime, "POS-1", "POS-1");
        // Every total field is 2000 or 0, consistent with the single line and a cash payment.
        return new OfflineCashSaleContract(1, a.TenantId, a.StoreId, a.TerminalId, a.DeviceId, session.Id, Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(),
            "OFF-T1-0001", "S01-OFF-0001", "HUF", "cashier@test", occurred, 2000m, 0m, 2000m, 0m, 0m, 2000m, [line], Guid.NewGuid(), receipt, "CASH");
    }

    [Fact]
    public async Task Bootstrap_lists_the_catalogue_and_a_pushed_offline_sale_reaches_the_open_event_stream_and_the_pull()
    {
        var world = await CentralWorld.CreateAsync(database);
        // A page size of 1000 keeps the whole small catalogue in one page, so ResumeCursor marks
        // the end of the bootstrap.
        var bootstrap = await CentralWorld.Read<BootstrapPage>(await world.Device.GetAsync("api/v1/sync/bootstrap?pageSize=1000"));
        // The product payload carries the names that the POS's catalogue projection reads.
        var product = JsonDocument.Parse(Assert.Single(bootstrap.Items, x => x.RecordKind == "PRODUCT").PayloadJson).RootElement;
        Assert.Equal(world.Tenant.Catalogue.ProductId, product.GetProperty("Id").GetGuid());
        // 20 is the world's stock of the product, and the DRS fee is zero.
        Assert.Equal((20m, 0m), (product.GetProperty("AvailableQuantity").GetDecimal(), product.GetProperty("DrsFee").GetDecimal()));
        Assert.Equal(world.Tenant.Catalogue.SubcategoryId, product.GetProperty("PrimaryCategoryId").GetGuid());

        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
        // ResponseHeadersRead returns once headers arrive and leaves the stream open. The
        // 30-second token bounds the whole read, so a missing event fails instead of hanging.
        using var events = await world.Device.SendAsync(new HttpRequestMessage(HttpMethod.Get, "api/v1/sync/events?cursor=" + Uri.EscapeDataString(bootstrap.ResumeCursor!)),
            HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        events.EnsureSuccessStatusCode();
        // The sale is built only after the stream is open, so its push is a new change after the
        // resume cursor.
        var sale = await SaleAsync(world);
        // The queue entry is PENDING at attempt 0, and the sent body is the sale's canonical JSON.
        var pushed = await world.OfflineTransport().DeliverAsync(
            new(Guid.NewGuid(), sale.OperationId, OfflineOperationKind.CASH_SALE, OfflineQueueState.PENDING, 0, DateTimeOffset.UtcNow, null, null, null), sale.CanonicalJson());
        Assert.Equal(OfflineDeliveryDisposition.ACCEPTED, pushed.Disposition);

        using var reader = new StreamReader(await events.Content.ReadAsStreamAsync(timeout.Token));
        string line;
        // Lines of the event stream are skipped until the first "data: " line, and line[6..] drops
        // that six-character prefix.
        do line = (await reader.ReadLineAsync(timeout.Token))!; while (!line.StartsWith("data: ", StringComparison.Ordinal));
        // Web defaults give case-insensitive property names.
        var streamed = JsonSerializer.Deserialize<SyncChangeEnvelope>(line[6..], new JsonSerializerOptions(JsonSerializerDefaults.Web))!;
        Assert.Equal((sale.SaleId, pushed.CentralSequence), (streamed.EntityId, (long?)streamed.Sequence));
        // Pulling from the same cursor must yield exactly one item, with the sequence the stream
        // carried.
        var pulled = await CentralWorld.Read<SyncPullPage>(await world.Device.GetAsync("api/v1/sync/pull?pageSize=200&cursor=" + Uri.EscapeDataString(bootstrap.ResumeCursor!)));
        Assert.Equal(streamed.Sequence, Assert.Single(pulled.Items).Sequence);
    }

    [Fact]
    public async Task The_push_body_of_006_is_applied_with_its_operation_id_echoed_and_replayed_when_sent_again()
    {
        var world = await CentralWorld.CreateAsync(database);
        var sale = await SaleAsync(world);
        // The kind string, sinceCursor 1 and limit 2 form the push body as 006 sends it, with the
        // sale's operation id.
        var body = new { operationId = sale.OperationId, kind = "OFFLINE_CASH_SALE_V1", payload = sale.CanonicalJson(), sinceCursor = 1L, acknowledgedCursors = Array.Empty<Guid>(), limit = 2 };
        var first = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("/api/v1/sync/push", body));
        Assert.Equal(("APPLIED", sale.OperationId), (first.GetProperty("outcome").GetString(), first.GetProperty("operationId").GetGuid()));
        // The returned cursor decodes to a positive sequence.
        Assert.True(CentralSyncProtocol.DecodeCursor(first.GetProperty("cursor").GetString()) > 0);
        // The identical body, and so the same operation id, is answered REPLAYED.
        var again = await CentralWorld.Read<JsonElement>(await world.Device.PostAsJsonAsync("/api/v1/sync/push", body));
        Assert.Equal("REPLAYED", again.GetProperty("outcome").GetString());
    }

    [Fact]
    public async Task A_pull_from_before_the_retained_changes_answers_a_resync_page()
    {
        var world = await CentralWorld.CreateAsync(database);
        await using (var db = CentralWorld.Central.Factory.Create(world.Activation.TenantId))
        {
            // The retention state records 5 for the tenant, which the pull reports back as its
            // minimum available cursor.
            db.Add(new CentralSyncRetentionState(world.Activation.TenantId, 5, DateTimeOffset.UtcNow));
            await db.SaveChangesAsync();
        }
        // Cursor 1 lies before that minimum, so the page asks for a resync.
        var page = await CentralWorld.Read<SyncPullPage>(await world.Device.GetAsync("api/v1/sync/pull?pageSize=200&cursor=" + Uri.EscapeDataString(EfCentralSyncService.EncodeCursor(1))));
        Assert.True(page.RequiresResync);
        Assert.Equal(EfCentralSyncService.EncodeCursor(5), page.MinimumAvailableCursor);
    }
}
