/*
 * Sets up a receipted cash sale and runs returns against it through the prepare-then-commit flow
 * of the return service. The tests check the credit paid back, the quantity still returnable and
 * which stock lots the units go back to. SoldAsync builds the shop through the checkout helpers
 * and saves a receipt store configuration. It can run a stock setup before the sale, then sells,
 * issues a receipt and hands back the sale, its single line and the scannable receipt payload.
 * Each test clears the change tracker after a commit so later reads and prepares see the database
 * and not cached entities.
 */
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// A cash sale's receipt is scanned back, part of the sold quantity is returned against it, and
/// the return's entitlements stop the same units coming back twice.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class ReturnTests(TestDatabase database)
{
    // The receipt and return services take the lookup-token key from the environment, as the
    // program does.
    static ReturnTests()
    {
        // The key is only set when the variable is absent, so a value already in the environment
        // wins. The static constructor runs once, before any test of this class.
        if (Environment.GetEnvironmentVariable("JALLAVAN_RECEIPT_LOOKUP_KEY") is null)
            Environment.SetEnvironmentVariable("JALLAVAN_RECEIPT_LOOKUP_KEY", Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)));
    }

    private sealed record Sold(SalesWorld World, Sale Sale, SaleLine Line, string ReceiptPayload);

    /// <summary>
    /// The optional stock callback runs after the receipt configuration is saved but before the
    /// sale, so any inventory or lots it creates are in place when the units are sold.
    /// </summary>
    private async Task<Sold> SoldAsync(int units, Func<FoundationDbContext, SalesWorld, TenantProduct, Task>? stock = null)
    {
        var (w, _, product) = await CheckoutTests.ShopAsync(database);
        await using (var db = w.Db())
        {
            db.Add(new ReceiptStoreConfiguration(w.Tenant, w.Store, "S01", "Sales Kft.", "Main Store", "1000 Budapest, Fo utca 1.", "12345678-2-42"));
            await db.SaveChangesAsync();
            if (stock is not null) await stock(db, w, product);
        }
        // The sale is made only after the setup context above has been disposed.
        var sale = await CheckoutTests.SellAsync(w, await CheckoutTests.ScannedCartAsync(w, units));
        await using var rdb = w.Db();
        var receipt = await new EfReceiptService(rdb, w.Clock).CreateAsync(
            new CreateReceiptCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, sale.Id, Guid.NewGuid(), "cashier@test"));
        // SingleAsync expects the scanned cart to produce exactly one sale line and throws if it
        // produces none or several.
        var line = await rdb.SaleLines.AsNoTracking().SingleAsync(x => x.SaleId == sale.Id);
        // The payload built from the receipt's lookup token stands for the scanned receipt that
        // the return command carries.
        return new Sold(w, sale, line, ReceiptLookupPayload.Create(receipt.LookupToken));
    }

    /// <summary>
    /// Each return selects only the one sale line, with the quantity the test asks for.
    /// </summary>
    private static PrepareReceiptReturnCommand Return(Sold s, decimal quantity) =>
        new(s.World.Tenant.Id, s.World.Store.Id, s.World.Terminal.Id, s.ReceiptPayload, [new ReturnSelection(s.Line.Id, quantity)], null, PaymentMethod.CASH,
            ReturnReasonCode.CHANGED_MIND, "cashier@test", PlatformRole.MANAGER);

    /// <summary>
    /// The commit carries one disposition per prepared line, with that line's full prepared
    /// quantity, so nothing is left undecided.
    /// </summary>
    private static FinalizeReturnCommand Commit(ReturnPreparation prepared) =>
        new(prepared, Guid.NewGuid(), prepared.Lines.Select(x => new ReturnDispositionDecision(x.SaleLineId, x.Quantity, 0m, "cashier@test")).ToArray());

    [Fact]
    public async Task Part_of_a_receipted_sale_is_returned_for_its_paid_value()
    {
        var s = await SoldAsync(3);
        await using var db = s.World.Db();
        var returns = new EfReturnService(db, s.World.Clock);

        var prepared = await returns.PrepareReceiptAsync(Return(s, 2m));
        // Three units were sold and two are returned. A credit of 900 means each unit is valued at
        // 450.
        Assert.Equal((ReturnTransactionType.RETURN_WITH_RECEIPT, 900m), (prepared.Type, prepared.ReturnMerchandiseCredit));
        var committed = await returns.CommitAsync(Commit(prepared));

        Assert.False(committed.Replayed);
        Assert.Equal(s.Sale.Id, committed.Transaction.OriginalSaleId);
        db.ChangeTracker.Clear();
        // Three sold minus two returned leaves one unit still returnable on the line's
        // entitlement.
        Assert.Equal(1m, (await db.ReturnEntitlements.SingleAsync(x => x.SaleLineId == s.Line.Id)).RemainingQuantity);
    }

    [Fact]
    public async Task Units_already_returned_cannot_be_returned_again()
    {
        var s = await SoldAsync(1);
        await using var db = s.World.Db();
        var returns = new EfReturnService(db, s.World.Clock);
        await returns.CommitAsync(Commit(await returns.PrepareReceiptAsync(Return(s, 1m))));
        db.ChangeTracker.Clear();
        // The single unit was fully returned above, so a second prepare for it is expected to fail
        // before anything is committed.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => returns.PrepareReceiptAsync(Return(s, 1m)));
        Assert.Equal("RETURN_QUANTITY_NO_LONGER_AVAILABLE", error.Message);
    }

    [Fact]
    public async Task A_sale_line_returned_in_two_parts_puts_each_unit_back_into_the_lot_it_came_from()
    {
        var manager = new LotActor("manager@test", PlatformRole.MANAGER);
        // The earlier lot expires in 60 days and the later one in 90, which fixes the
        // first-expiry-first order.
        var expiry = DateOnly.FromDateTime(DateTime.UtcNow).AddDays(60);
        // Two lots of 2, sold first-expiry-first: 2 from the earlier lot, then 1 from the later one.
        var s = await SoldAsync(3, async (db, w, milk) =>
        {
            await new EfInventoryPolicyService(db).SetAsync(new SetInventoryPolicyCommand(w.Tenant.Id, InventoryPolicyScope.STORE, w.Store.Id,
                InventoryTrackingMode.TRACKED_ADVISORY, "test", Guid.NewGuid(), "the store tracks stock"));
            await new EfInventoryService(db).OpenAsync(new OpenInventoryCommand(w.Tenant.Id, w.Store.Id, milk.Id, 4m, Guid.NewGuid(), "OPEN-MILK", "test", w.Clock.UtcNow));
            await new EfLotPolicyService(db, w.Clock).ConfigureAsync(new ConfigureLotPolicyCommand(w.Tenant.Id, LotPolicyScope.STORE, w.Store.Id, null, null,
                new LotPolicyValues(LotTrackingMode.OPTIONAL, true, true, 30, 14, null, null, null, null, null, null), manager, "lots", Guid.NewGuid()));
            // The balance version is read so the lot baseline below is made against the current
            // inventory state.
            var balance = await db.InventoryBalances.AsNoTracking().SingleAsync(x => x.ProductId == milk.Id);
            await new EfLotAuthorityService(db, w.Clock).BaselineAsync(new BaselineProductLotsCommand(w.Tenant.Id, w.Store.Id, milk.Id, balance.Version,
                [new LotBaselineItem(null, 2m, expiry), new LotBaselineItem(null, 2m, expiry.AddDays(30))], 0m, manager, Guid.NewGuid(), "counted lots"));
        });
        await using var db = s.World.Db();
        var returns = new EfReturnService(db, s.World.Clock);

        // Each unit goes back in its own prepare and commit, with the tracker cleared between
        // them.
        await returns.CommitAsync(Commit(await returns.PrepareReceiptAsync(Return(s, 1m))));
        db.ChangeTracker.Clear();
        await returns.CommitAsync(Commit(await returns.PrepareReceiptAsync(Return(s, 1m))));

        db.ChangeTracker.Clear();
        var lots = await db.InventoryLots.Where(x => x.ProductId == s.Line.ProductId).ToDictionaryAsync(x => x.Id, x => x.ExpiryDate);
        // Lots are ordered by expiry. After the sale the earlier lot holds 0 and the later lot
        // holds 1. One unit going back to each gives 1 and 2.
        var remaining = (await db.LotProjections.Where(x => lots.Keys.Contains(x.LotId)).ToListAsync()).OrderBy(x => lots[x.LotId]).Select(x => x.RemainingQuantity);
        Assert.Equal([1m, 2m], remaining);
    }
}
