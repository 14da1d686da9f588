/*
 * Exercises expiry warnings and lot policy against the shared test database. The expiry tests
 * first set a store-scope lot policy with 30- and 14-day thresholds. They then baseline the milk
 * balance into a single lot whose expiry date is counted from today, and only after that run
 * EfExpiryManagementService.EvaluateStoreAsync. The baseline command needs the balance's current
 * Version, so the balance is read after the policy is written. Results are checked both through
 * what the evaluation returns and by counting CommercialAdvisories rows for the product.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Inventory;

[Collection(TestDatabase.Collection)]
public sealed class ExpiryTests(TestDatabase database)
{
    /// <summary>
    /// One immutable actor is shared by the policy, baseline and evaluation calls in every test.
    /// </summary>
    private static readonly LotActor Manager = new("manager", PlatformRole.MANAGER);

    /// <summary>A store whose milk is counted into one lot of 4 expiring in the given days, under a 30/14-day warning policy.</summary>
    private async Task<(InventoryWorld World, TenantProduct Milk)> BaselinedAsync(int daysToExpiry)
    {
        // Each call builds a fresh world, so one test's products and advisories are kept apart
        // from another's.
        var w = new InventoryWorld(database, "Expiry");
        var milk = w.AddProduct("Milk", 4m);
        await using var db = w.Db();
        await new EfLotPolicyService(db, w.Clock).ConfigureAsync(new ConfigureLotPolicyCommand(w.Tenant.Id, LotPolicyScope.STORE, w.Store.Id, null, null,
            new LotPolicyValues(LotTrackingMode.OPTIONAL, true, true, 30, 14, null, null, null, null, null, null), Manager, "expiry tests", Guid.NewGuid()));
        // AsNoTracking reads the balance as it stands after the policy write, and its Version is
        // handed to the baseline command.
        var balance = await db.InventoryBalances.AsNoTracking().SingleAsync(x => x.ProductId == milk.Id);
        await new EfLotAuthorityService(db, w.Clock).BaselineAsync(new BaselineProductLotsCommand(w.Tenant.Id, w.Store.Id, milk.Id, balance.Version,
            [new LotBaselineItem(null, 4m, DateOnly.FromDateTime(DateTime.UtcNow).AddDays(daysToExpiry))], 0m, Manager, Guid.NewGuid(), "counted lots"));
        return (w, milk);
    }

    [Fact]
    public async Task A_lot_near_expiry_raises_one_advisory_that_a_repeated_evaluation_reuses()
    {
        var w = new InventoryWorld(database, "Expiry");
        var milk = w.AddProduct("Milk", 4m);
        var manager = new LotActor("manager", PlatformRole.MANAGER);
        await using var db = w.Db();
        await new EfLotPolicyService(db, w.Clock).ConfigureAsync(new ConfigureLotPolicyCommand(w.Tenant.Id, LotPolicyScope.STORE, w.Store.Id, null, null,
            new LotPolicyValues(LotTrackingMode.OPTIONAL, true, true, 30, 14, null, null, null, null, null, null), manager, "expiry tests", Guid.NewGuid()));
        var balance = await db.InventoryBalances.AsNoTracking().SingleAsync(x => x.ProductId == milk.Id);
        await new EfLotAuthorityService(db, w.Clock).BaselineAsync(new BaselineProductLotsCommand(w.Tenant.Id, w.Store.Id, milk.Id, balance.Version,
            [new LotBaselineItem(null, 4m, DateOnly.FromDateTime(DateTime.UtcNow).AddDays(5))], 0m, manager, Guid.NewGuid(), "counted lots"));
        var expiry = new EfExpiryManagementService(db, w.Clock);

        // The two evaluations carry different operation ids, so getting the same advisory Id back
        // from both is what the test checks.
        var first = await expiry.EvaluateStoreAsync(w.Tenant.Id, w.Store.Id, manager, Guid.NewGuid());
        var again = await expiry.EvaluateStoreAsync(w.Tenant.Id, w.Store.Id, manager, Guid.NewGuid());

        // A lot expiring in 5 days is inside the 30/14-day window, so exactly one ACTIVE
        // EXPIRY_WARNING is expected.
        var advisory = Assert.Single(first);
        Assert.Equal((CommercialAdvisoryType.EXPIRY_WARNING, CommercialAdvisoryStatus.ACTIVE), (advisory.Type, advisory.Status));
        Assert.Equal(advisory.Id, Assert.Single(again).Id);
        // A count of one shows the second evaluation reused the row instead of inserting another.
        Assert.Equal(1, await db.CommercialAdvisories.CountAsync(x => x.ProductId == milk.Id));
    }

    [Fact]
    public async Task A_lot_far_from_expiry_raises_no_advisory()
    {
        // An expiry 100 days away lies beyond both the 30- and 14-day thresholds.
        var (w, milk) = await BaselinedAsync(100);
        await using var db = w.Db();

        Assert.Empty(await new EfExpiryManagementService(db, w.Clock).EvaluateStoreAsync(w.Tenant.Id, w.Store.Id, Manager, Guid.NewGuid()));
        Assert.Equal(0, await db.CommercialAdvisories.CountAsync(x => x.ProductId == milk.Id));
    }

    /// <summary>Holds an evaluation after its advisories are written, before its commit, until released.</summary>
    private sealed class HeldBeforeCommit : ILotFailureInjector
    {
        /// <summary>
        /// Completed by the first HitAsync call, which tells the test the evaluation has reached
        /// the injection point.
        /// </summary>
        public TaskCompletionSource Reached { get; } = new();
        /// <summary>
        /// Completed by the test; until then every HitAsync call returns a pending task, which
        /// stalls the evaluation.
        /// </summary>
        public TaskCompletionSource Released { get; } = new();
        /// <summary>
        /// The failure point is ignored. TrySetResult lets repeated hits pass without throwing, and
        /// all of them wait on the same Released task.
        /// </summary>
        public Task HitAsync(LotFailurePoint point, CancellationToken cancellationToken) { Reached.TrySetResult(); return Released.Task; }
    }

    [Fact]
    public async Task An_evaluation_waiting_on_a_running_one_reuses_the_advisory_it_raised()
    {
        var (w, milk) = await BaselinedAsync(5);
        var held = new HeldBeforeCommit();
        await using var firstDb = w.Db();
        await using var secondDb = w.Db();
        await using var db = w.Db();
        // Not awaited. The first evaluation runs until it is held at the injection point, after
        // writing its advisory and before committing.
        var first = new EfExpiryManagementService(firstDb, w.Clock, held).EvaluateStoreAsync(w.Tenant.Id, w.Store.Id, Manager, Guid.NewGuid());
        await held.Reached.Task;
        // Started on a separate context so it competes with the held evaluation for the same
        // store.
        var second = new EfExpiryManagementService(secondDb, w.Clock).EvaluateStoreAsync(w.Tenant.Id, w.Store.Id, Manager, Guid.NewGuid());
        // Polls every 20 ms until the second evaluation either finishes or appears in pg_locks
        // waiting on an ungranted advisory lock. EF Core's SqlQueryRaw for a scalar needs the
        // column aliased Value. Releasing before the wait is visible would let the test pass
        // without showing that the second run waited.
        while (!second.IsCompleted && await db.Database.SqlQueryRaw<int>("SELECT count(*)::int AS \"Value\" FROM pg_locks WHERE locktype = 'advisory' AND NOT granted").SingleAsync() == 0)
            await Task.Delay(20);
        // Lets the first evaluation commit, which frees whatever the second one was waiting on.
        held.Released.SetResult();

        // Both evaluations must return the same advisory, meaning the waiter reused the one the
        // first run raised.
        Assert.Equal(Assert.Single(await first).Id, Assert.Single(await second).Id);
        Assert.Equal(1, await db.CommercialAdvisories.CountAsync(x => x.ProductId == milk.Id));
    }

    [Fact]
    public async Task A_product_policy_without_a_store_puts_the_product_under_lot_authority_in_every_store()
    {
        var w = new InventoryWorld(database, "Lot policy");
        // AddStore adds a branch next to the world's own store, giving two stores.
        w.AddStore("Branch");
        var milk = w.AddProduct("Milk", null);
        await using var db = w.Db();

        // PRODUCT scope with a null store id names the product but no store.
        await new EfLotPolicyService(db, w.Clock).ConfigureAsync(new ConfigureLotPolicyCommand(w.Tenant.Id, LotPolicyScope.PRODUCT, null, milk.Id, null,
            new LotPolicyValues(LotTrackingMode.OPTIONAL, true, true, 30, 14, null, null, null, null, null, null), Manager, "milk lots", Guid.NewGuid()));

        // Two active authorities are expected, one for each of the world's two stores.
        Assert.Equal(2, await db.LotAuthorities.CountAsync(x => x.ProductId == milk.Id && x.State == LotAuthorityState.ACTIVE));
    }
}
