/*
 * Drives the POS sale, exchange, cash-session and offline-authority routes. TillAsync creates a
 * world, adds a second untracked product priced 452 with a random barcode, and opens a 5000 cash
 * session over the device route. Sale builds the submission body those routes take, and each
 * posted body keeps its operation id. The local records read only the response fields the tests
 * check. The tests cover cash rounding and replay, refused sales, an exchange, a cash session's
 * count, approval and close, and the offline authority snapshot.
 */
using System.Net;
using System.Net.Http.Json;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Tests.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Central;

/// <summary>
/// Sales on the central host as 005's TesterCentralSaleGateway, TesterCentralCashGateway and
/// TesterCentralRuntimeSession call them.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class SaleRouteTests(TestDatabase database)
{
    // The fields of 005's PosSaleCommitResult, PosTransactionRow and PosCashSessionProjection read here.
    sealed record Committed(Guid SaleId, string SaleNumber, Guid ReceiptId, string ReceiptNumber, decimal FinalPayableTotal, string Currency, bool Replayed);
    /// <summary>
    /// A transaction list row as read from the transactions route.
    /// </summary>
    sealed record Row(Guid SaleId, string Status, string PaymentMethod, decimal FinalPayableTotal, int LineCount, string ReceiptNumber);
    sealed record Cash(Guid Id, string Status, long Version, decimal ExpectedCash, decimal? Variance);
    /// <summary>
    /// The offline authority reply: the till's authority, the product projections and the receipt
    /// header.
    /// </summary>
    sealed record OfflineAuthority(OfflineAuthoritySnapshot Authority, OfflineProductProjection[] Products, OfflineReceiptSnapshot Receipt);

    /// <summary>
    /// A till (its store's receipt header comes with provisioning), a second product (452, its stock not
    /// tracked) and an open cash session of 5000.
    /// </summary>
    async Task<(CentralWorld World, string Second)> TillAsync(PlatformRole role = PlatformRole.MANAGER)
    {
        // The role is passed through to the world's operator, and exchanges use ADMIN.
        var world = await CentralWorld.CreateAsync(database, role);
        // "59" plus an 11-digit random number makes a 13-character barcode that differs between
        // tests sharing the database.
        var second = "59" + Random.Shared.NextInt64(10_000_000_000, 99_999_999_999);
        await using (var db = CentralWorld.Central.Factory.Create(world.Tenant.Identity.TenantId))
        {
            var tenant = await db.Tenants.SingleAsync();
            // 452 is the price behind the 1452 cash total and the exchange difference below.
            var product = new TenantProduct(tenant, "Milk", 1m, "l", 452m, 300m, 0.2m);
            db.AddRange(product, new ProductBarcode(tenant, product, second, BarcodeType.UNIT));
            await db.SaveChangesAsync();
            // The product-scope NOT_TRACKED policy keeps this product out of stock tracking, so
            // only the world's product gets an inventory anchor.
            await new EfInventoryPolicyService(db).SetAsync(new(tenant.Id, InventoryPolicyScope.PRODUCT, product.Id,
                InventoryTrackingMode.NOT_TRACKED, "admin@test", Guid.NewGuid(), "a product without stock"));
        }
        // The cash session is opened over the device route with a 5000 opening float.
        await CentralWorld.Read<Cash>(await world.Device.PostAsJsonAsync("api/v1/pos/cash-session", new { openingFloat = 5000m, operationId = Guid.NewGuid() }));
        return (world, second);
    }

    /// <summary>A PosSaleSubmission as the POS serializes it.</summary>
    static object Sale(string method, decimal total, params (string Barcode, decimal Quantity)[] lines) => new
    {
        operationId = Guid.NewGuid(), paymentMethod = method, expectedFinalPayableTotal = total,
        lines = lines.Select(x => new { barcode = x.Barcode, quantity = x.Quantity, ageRestricted = false, isOpenItem = false }), operatorReference = "TESTER"
    };

    [Fact]
    public async Task A_cash_sale_of_two_items_is_listed_with_its_receipt_and_pulled_as_its_SALE_change()
    {
        var (world, second) = await TillAsync();
        // 1452 paid in cash: the market's rounding to 5, as the POS shows it.
        var sale = Sale("CASH", 1450m, (world.Barcode, 1m), (second, 1m));

        // The same object is posted twice, so both requests share one operation id.
        var committed = await CentralWorld.Read<Committed>(await world.Device.PostAsJsonAsync("api/v1/pos/sales", sale));
        // The repeat returns the first sale and receipt, flagged as replayed.
        var replay = await CentralWorld.Read<Committed>(await world.Device.PostAsJsonAsync("api/v1/pos/sales", sale));

        Assert.Equal((1450m, "HUF", false), (committed.FinalPayableTotal, committed.Currency, committed.Replayed));
        Assert.Equal((committed.SaleId, committed.ReceiptId, true), (replay.SaleId, replay.ReceiptId, replay.Replayed));
        // Despite two posts, only one transaction exists.
        var row = Assert.Single(await CentralWorld.Read<Row[]>(await world.Device.GetAsync("api/v1/pos/transactions?pageSize=5000")));
        Assert.Equal((committed.SaleId, "COMMITTED", "CASH", 2, committed.ReceiptNumber), (row.SaleId, row.Status, row.PaymentMethod, row.LineCount, row.ReceiptNumber));
        var detail = await CentralWorld.Read<JsonElement>(await world.Device.GetAsync($"api/v1/pos/transactions/{committed.SaleId}"));
        Assert.Equal(2, detail.GetProperty("lines").GetArrayLength());
        var receipt = await CentralWorld.Read<ReceiptDocument>(await world.Device.GetAsync($"api/v1/pos/transactions/{committed.SaleId}/receipt"));
        Assert.Equal((committed.ReceiptNumber, 1450m, 2), (receipt.ReceiptNumber, receipt.FinalPayableTotal, receipt.Lines.Count));

        var change = Assert.Single(await world.PullAsync(), x => x.RecordKind == "SALE");
        var payload = JsonDocument.Parse(change.PayloadJson).RootElement;
        Assert.Equal((committed.SaleId, committed.ReceiptId, 1450m, false), (change.EntityId, payload.GetProperty("ReceiptId").GetGuid(),
            payload.GetProperty("FinalPayableTotal").GetDecimal(), payload.GetProperty("InventoryConflict").GetBoolean()));
        var anchor = Assert.Single(payload.GetProperty("InventoryAnchors").EnumerateArray());
        // 19 is the world product's stock of 20 less the one unit sold, and the untracked milk
        // line has no anchor.
        Assert.Equal((world.Tenant.Catalogue.ProductId, 19m), (anchor.GetProperty("ProductId").GetGuid(), anchor.GetProperty("Quantity").GetDecimal()));
    }

    [Fact]
    public async Task A_sale_at_another_total_or_for_cash_without_an_open_session_is_refused()
    {
        var world = await CentralWorld.CreateAsync(database);

        // The world's product costs 1000, so an expected card total of 999 differs from the
        // computed total.
        using var changed = await world.Device.PostAsJsonAsync("api/v1/pos/sales", Sale("CARD", 999m, (world.Barcode, 1m)));
        // This world never opened a cash session, because TillAsync is not used here.
        using var cash = await world.Device.PostAsJsonAsync("api/v1/pos/sales", Sale("CASH", 1000m, (world.Barcode, 1m)));

        Assert.Equal((HttpStatusCode.UnprocessableEntity, "POS_SALE_TOTAL_CHANGED"), (changed.StatusCode, (await changed.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()));
        Assert.Equal((HttpStatusCode.UnprocessableEntity, "ACTIVE_CASH_SESSION_REQUIRED"), (cash.StatusCode, (await cash.Content.ReadFromJsonAsync<JsonElement>()).GetProperty("code").GetString()));
        // Neither refused sale was recorded.
        Assert.Empty(await CentralWorld.Read<Row[]>(await world.Device.GetAsync("api/v1/pos/transactions?pageSize=5000")));
    }

    [Fact]
    public async Task An_exchange_takes_an_item_back_for_another_and_is_in_the_exchange_history()
    {
        var (world, second) = await TillAsync(PlatformRole.ADMIN);

        // Returning one milk (-452) and selling one world product (+1000) nets 548, which cash
        // rounding to 5 makes 550.
        var committed = await CentralWorld.Read<Committed>(await world.Device.PostAsJsonAsync("api/v1/pos/exchanges",
            Sale("CASH", 550m, (second, -1m), (world.Barcode, 1m))));

        Assert.Equal(550m, committed.FinalPayableTotal);
        var history = await CentralWorld.Read<PosExchangeHistoryPage>(await world.Device.PostAsJsonAsync("api/v1/pos/exchanges/history", new PosExchangeHistoryRequest([])));
        var receipt = Assert.Single(history.Receipts);
        Assert.Equal((committed.SaleId, committed.ReceiptNumber, 2), (receipt.SaleId, receipt.ReceiptNumber, receipt.Lines.Count));
        // The exchange is pulled as a POS_EXCHANGE change keyed by the sale id.
        Assert.Contains(await world.PullAsync(), x => x.RecordKind == "POS_EXCHANGE" && x.EntityId == committed.SaleId);
    }

    [Fact]
    public async Task A_cash_session_takes_a_movement_is_counted_short_approved_by_another_operator_and_refuses_a_stale_version()
    {
        var (world, _) = await TillAsync();
        // Every cash-session call goes through this helper, which reads the session projection
        // from the reply.
        async Task<Cash> Post(string path, object body) => await CentralWorld.Read<Cash>(await world.Device.PostAsJsonAsync("api/v1/pos/cash-session" + path, body));
        var open = await CentralWorld.Read<Cash>(await world.Device.GetAsync("api/v1/pos/cash-session"));

        // The cash-in of 500 on the 5000 float gives the expected 5500.
        var moved = await Post("/movements", new { type = "CASH_IN", amount = 500m, reason = "change", expectedVersion = open.Version, operationId = Guid.NewGuid() });
        // One less than the current version is stale, so the cash-out is refused with 409 and not
        // applied.
        using var stale = await world.Device.PostAsJsonAsync("api/v1/pos/cash-session/movements",
            new { type = "CASH_OUT", amount = 100m, reason = "bank", expectedVersion = open.Version - 1, operationId = Guid.NewGuid() });
        // Counting 5400 against the expected 5500 leaves a variance of -100, which needs approval.
        var counted = await Post("/count", new { countedCash = 5400m, varianceReason = "short", expectedVersion = moved.Version, operationId = Guid.NewGuid() });
        // A second manager operator is provisioned and logged in on the same device before the
        // approval.
        await Jallavan.Central.Provisioning.OperatorAsync(CentralWorld.Central, world.Tenant.Identity.TenantId, "approver", "approver-secret", PlatformRole.MANAGER, "admin@test");
        await CentralWorld.Read<OperatorLoginResult>(await world.Device.PostAsJsonAsync("api/v1/operators/login", new OperatorLoginRequest("approver", "approver-secret")));
        // The approval sends the version returned by the count.
        var approved = await Post("/approve", new { expectedVersion = counted.Version, operationId = Guid.NewGuid() });

        Assert.Equal(5500m, moved.ExpectedCash);
        Assert.Equal(HttpStatusCode.Conflict, stale.StatusCode);
        Assert.Equal(("PENDING_VARIANCE_APPROVAL", -100m), (counted.Status, counted.Variance));
        Assert.Equal("CLOSED", approved.Status);
        using var none = await world.Device.GetAsync("api/v1/pos/cash-session");
        // With the session closed, the current-session route answers 204.
        Assert.Equal(HttpStatusCode.NoContent, none.StatusCode);
        // The closed session is the only entry in the history, under its original id.
        var history = Assert.Single(await CentralWorld.Read<Cash[]>(await world.Device.GetAsync("api/v1/pos/cash-sessions?pageSize=30")));
        Assert.Equal((open.Id, "CLOSED"), (history.Id, history.Status));
    }

    [Fact]
    public async Task The_offline_authority_names_the_till_its_open_session_its_products_stock_and_the_receipt_header()
    {
        var (world, _) = await TillAsync();
        var open = await CentralWorld.Read<Cash>(await world.Device.GetAsync("api/v1/pos/cash-session"));

        var authority = await CentralWorld.Read<OfflineAuthority>(await world.Device.GetAsync("api/v1/pos/offline-authority"));

        // The authority names this device and its open session, and reports the terminal as
        // active.
        Assert.Equal((world.Activation.DeviceId, open.Id, true, true), (authority.Authority.DeviceId, authority.Authority.CashSessionId,
            authority.Authority.CashSessionOpen, authority.Authority.TerminalActive));
        var product = Assert.Single(authority.Products, x => x.Barcode == world.Barcode);
        // The snapshot shows the world's product at price 1000 with a known stock of 20, since
        // nothing was sold in this test.
        Assert.Equal((world.Tenant.Catalogue.ProductId, 1000m, 20m), (product.ProductId, product.SellingPriceBrutto, product.KnownQuantity));
        // The receipt header comes from provisioning, with store code S01 and its tax number.
        Assert.Equal(("S01", "12345676-2-41"), (authority.Receipt.StoreCode, authority.Receipt.TaxNumber));
    }
}
