/*
 * Covers offline sale sync end to end through EfCentralSyncService. TillAsync activates a device,
 * adds a product, opens a cash session and advances the clock. Package builds an offline cash sale
 * contract for that till, and Push wraps its canonical JSON in a push command keyed by the sale's
 * operation id. The tests push packages and then check the ingested rows, replay and operation-id
 * reuse, scope and session refusals, and that a pull from a bootstrap's resume cursor still
 * returns a sale pushed while the bootstrap ran.
 */
using System.Data.Common;
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// A till's offline cash sale pushed to the central (EfCentralSyncService.PushAsync), ingested
/// into sale, payment, receipt and cash effect, and pulled back by the devices.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class OfflineSaleSyncTests(TestDatabase database)
{
    /// <summary>
    /// Bundles everything a test needs from one activated till; it is passed to Package and Push.
    /// </summary>
    private sealed record Till(SalesWorld World, DeviceScope Scope, CashSession Session, TenantProduct Product, EfCentralSyncService Sync);

    private async Task<Till> TillAsync()
    {
        var w = new SalesWorld(database);
        var activation = DeviceHarness.Activation(w);
        // Issues an activation code, activates the device with it and then reads back the device's
        // scope.
        var device = await DeviceHarness.ActivateAsync(w, activation, (await DeviceHarness.IssueAsync(w, activation)).ActivationCode);
        var scope = await DeviceHarness.ScopeAsync(w, device);
        // Milk with a base selling price of 450, so two units total 900.
        var product = new TenantProduct(w.Tenant, "Milk", 1m, "l", 450m, 300m, 0.2m);
        CashSession session;
        await using (var db = w.Db())
        {
            db.Products.Add(product);
            await db.SaveChangesAsync();
            // Opens the till's cash session with 5,000 HUF.
            session = (await new EfCashSessionService(db, w.Clock).OpenAsync(new OpenCashSessionCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id,
                5_000m, "HUF", Guid.NewGuid(), new CashActor("cashier@test", PlatformRole.MANAGER)))).Session;
        }
        // Moving the clock 5 minutes ahead lets Package date the sale one minute ago, which is
        // still after the session opened.
        w.Clock.UtcNow = w.Clock.UtcNow.AddMinutes(5);
        // The sync service works through the database factory and a receipt lookup token protector
        // with a random 32-byte key.
        var sync = new EfCentralSyncService(database.Factory, w.Clock, new AesReceiptLookupTokenProtector(RandomNumberGenerator.GetBytes(32)));
        return new Till(w, scope, session, product, sync);
    }

    private static OfflineCashSaleContract Package(Till t, decimal quantity = 2m, Guid? storeId = null)
    {
        var operation = Guid.NewGuid();
        // 450 × 2 = 900 at the default quantity.
        var total = t.Product.BaseSellingPriceBrutto * quantity;
        // One minute before now, which is four minutes after the session opened.
        var occurred = t.World.Clock.UtcNow.AddMinutes(-1);
        var line = new OfflineSaleLineContract(Guid.NewGuid(), t.Product.Id, "Milk 1 l", "5990000000017", quantity, t.Product.BaseSellingPriceBrutto,
            t.Product.BaseSellingPriceBrutto, total, null, null, 0m, 0m, 1, CartLineId: Guid.NewGuid(), CartPricingPortionId: Guid.NewGuid(),
            SalePricingPortionId: Guid.NewGuid());
        // The receipt snapshot shows the sale time as Europe/Budapest local time.
        var receipt = new OfflineReceiptSnapshot("S01", "Sales Kft.", "Main Store", "1000 Budapest, Fo utca 1.", "12345678-2-42", "hu-HU",
            "Europe/Budapest", TimeZoneInfo.ConvertTimeBySystemTimeZoneId(occurred, "Europe/Budapest").DateTime, "T1", "Till 1");
        // Tenant, terminal, device and session come from the till, and storeId lets a test name a
        // different store. The other ids are fresh Guids unless a test overrides them with a with
        // expression.
        return new OfflineCashSaleContract(1, t.Scope.TenantId, storeId ?? t.Scope.StoreId, t.Scope.TerminalId, t.Scope.DeviceId, t.Session.Id,
            Guid.NewGuid(), Guid.NewGuid(), Guid.NewGuid(), operation, "OFF-T1-0001", "S01-OFF-0001", "HUF", "cashier@test", occurred,
            total, 0m, total, 0m, 0m, total, [line], Guid.NewGuid(), receipt, "CASH");
    }

    /// <summary>
    /// The operation id keys the push, and the payload is the contract's canonical JSON under the
    /// offline cash sale protocol.
    /// </summary>
    private static SyncPushCommand Push(OfflineCashSaleContract sale) =>
        new(sale.OperationId, OfflineSyncProtocol.OfflineCashSaleV1, sale.CanonicalJson(), 1);

    [Fact]
    public async Task A_pushed_offline_cash_sale_is_ingested_and_pulled_back()
    {
        var t = await TillAsync();
        var sale = Package(t);

        var pushed = await t.Sync.PushAsync(t.Scope, Push(sale));

        // APPLIED means the package was ingested.
        Assert.Equal("APPLIED", pushed.Outcome);
        await using (var db = t.World.Db())
        {
            var stored = await db.Sales.SingleAsync(x => x.Id == sale.SaleId);
            // The sale keeps the offline sale number as its reference and 900 as its payable
            // total.
            Assert.Equal((sale.SaleNumber, 900m), (stored.Reference, stored.FinalPayableTotal));
            Assert.Equal(900m, (await db.Payments.SingleAsync(x => x.SaleId == sale.SaleId)).SettlementAmount);
            Assert.Equal(sale.ReceiptNumber, (await db.Receipts.SingleAsync(x => x.SaleId == sale.SaleId)).ReceiptNumber);
            // A single cash effect of 900 lands on the till's session.
            Assert.Equal(900m, (await db.CashSessionSettlementEffects.SingleAsync(x => x.SessionId == t.Session.Id)).Amount);
            Assert.True(await db.OfflineSaleAcceptances.AnyAsync(x => x.OperationId == sale.OperationId));
        }
        // Pulls from the beginning, with a null cursor.
        var page = await t.Sync.PullAsync(t.Scope, null, null);
        var change = Assert.Single(page.Items, x => x.OperationId == sale.OperationId);
        Assert.Equal(("SALE", sale.SaleId), (change.RecordKind, change.EntityId));
        // The cursor the push returned is the encoded sequence of the sale's change.
        Assert.Equal(pushed.Cursor, EfCentralSyncService.EncodeCursor(change.Sequence));
    }

    [Fact]
    public async Task A_repeated_push_replays_and_a_reused_operation_id_is_refused()
    {
        var t = await TillAsync();
        var sale = Package(t);
        var first = await t.Sync.PushAsync(t.Scope, Push(sale));

        // The same operation id and the same payload give REPLAYED with the original cursor.
        var again = await t.Sync.PushAsync(t.Scope, Push(sale));
        Assert.Equal(("REPLAYED", first.Cursor), (again.Outcome, again.Cursor));
        // The same operation id with 3 units, a total of 1,350, and new sale ids.
        var altered = Package(t, 3m) with { OperationId = sale.OperationId };
        // A different payload under an operation id that has already been used is refused.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => t.Sync.PushAsync(t.Scope, Push(altered)));
        Assert.Equal("OPERATION_ID_REUSED", error.Message);
        await using var db = t.World.Db();
        // Only the first sale exists; the altered package's sale was never written.
        Assert.Equal(1, await db.Sales.CountAsync(x => x.Id == sale.SaleId || x.Id == altered.SaleId));
    }

    [Fact]
    public async Task A_package_naming_another_store_is_refused()
    {
        var t = await TillAsync();
        // A random store id outside the device scope is refused with UnauthorizedAccessException.
        var error = await Assert.ThrowsAsync<UnauthorizedAccessException>(() => t.Sync.PushAsync(t.Scope, Push(Package(t, storeId: Guid.NewGuid()))));
        Assert.Equal("OFFLINE_SALE_SCOPE_INVALID", error.Message);
    }

    [Fact]
    public async Task A_sale_outside_its_cash_session_is_recorded_as_a_conflict()
    {
        var t = await TillAsync();
        // The package names a cash session that does not exist.
        var sale = Package(t) with { CashSessionId = Guid.NewGuid() };
        var result = await t.Sync.PushAsync(t.Scope, Push(sale));
        // The result reports a conflict with an error code instead of throwing.
        Assert.Equal(("CONFLICT", "OFFLINE_CASH_SESSION_INVALID"), (result.Outcome, result.ErrorCode));
        await using var db = t.World.Db();
        Assert.False(await db.Sales.AnyAsync(x => x.Id == sale.SaleId));
        // No sale is written, but a conflict row keyed by the operation id is.
        Assert.True(await db.CentralSyncConflicts.AnyAsync(x => x.OperationId == sale.OperationId));
    }

    /// <summary>Runs an action once, just before the bootstrap reads the barcodes, its last catalogue query.</summary>
    private sealed class BeforeBarcodes(Func<Task> action) : DbCommandInterceptor, ITenantDbContextFactory
    {
        /// <summary>
        /// Cleared to null before the action runs, so the action runs once even if later commands
        /// also match.
        /// </summary>
        private Func<Task>? pending = action;
        /// <summary>
        /// Every context this factory creates carries the interceptor, so each command the
        /// bootstrap issues passes through ReaderExecutingAsync.
        /// </summary>
        public FoundationDbContext Create(Guid tenantId) => new(new DbContextOptionsBuilder<FoundationDbContext>()
            .UseNpgsql(Environment.GetEnvironmentVariable("JALLAVAN_TEST_DB")).AddInterceptors(this).Options, tenantId);
        public override async ValueTask<InterceptionResult<DbDataReader>> ReaderExecutingAsync(DbCommand command, CommandEventData eventData,
            InterceptionResult<DbDataReader> result, CancellationToken cancellationToken = default)
        {
            // Matching the product_barcodes table name picks out the bootstrap's barcode query,
            // and awaiting the action holds that query until the push has finished.
            if (pending is { } run && command.CommandText.Contains("product_barcodes")) { pending = null; await run(); }
            return result;
        }
    }

    [Fact]
    public async Task A_sale_pushed_while_a_bootstrap_reads_the_catalogue_is_pulled_from_the_bootstrap_cursor()
    {
        var t = await TillAsync();
        var sale = Package(t);
        // The bootstrap uses the intercepting factory while the push goes through the till's own
        // sync service, so the push commits in the middle of the bootstrap.
        var bootstrap = await new EfCentralSyncService(new BeforeBarcodes(() => t.Sync.PushAsync(t.Scope, Push(sale))), t.World.Clock)
            .BootstrapAsync(t.Scope, null, null);

        // A pull from the bootstrap's resume cursor must still return the sale pushed during the
        // bootstrap.
        var page = await t.Sync.PullAsync(t.Scope, bootstrap.ResumeCursor, null);
        Assert.Single(page.Items, x => x.OperationId == sale.OperationId);
    }
}
