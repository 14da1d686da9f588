/*
 * Runs stocktakes through EfStocktakeWorkspaceOperations, and a rebaseline after tracking is
 * paused. A session is created, its lines are counted by quantity or by barcode, reviewed and then
 * finalised. Each call takes the session or line Version and returns the session carrying the new
 * ones the next call needs. The second test checks that rebaselining a product in one store after
 * both stores stopped tracking re-enables tracking there only.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Inventory;

[Collection(TestDatabase.Collection)]
public sealed class StocktakeTests(TestDatabase database)
{
    /// <summary>
    /// Builds the workspace context for the world's tenant and store; the role defaults to MANAGER.
    /// </summary>
    private static StocktakeWorkspaceContext Context(InventoryWorld w, PlatformRole role = PlatformRole.MANAGER)
        => new(w.Tenant.Id, w.Store.Id, new StocktakeActor("stocktaker", role));

    [Fact]
    public async Task A_counted_stocktake_is_finalised_and_moves_the_balance_by_the_variance()
    {
        var w = new InventoryWorld(database, "Stocktake");
        var cola = w.AddProduct("Cola", 10m);
        var water = w.AddProduct("Water", 1m);
        await using var db = w.Db();
        var ops = new EfStocktakeWorkspaceOperations(db, w.Clock);
        // No product list, as the workspace's Start sends: every tracked product is counted.
        var session = await ops.CreateAsync(Context(w), StocktakeType.FULL_STORE, null!, Guid.NewGuid());
        // Both products, cola and water, are in the session.
        Assert.Equal(2, session.ProductCount);
        // No line shows an expected quantity while counting is under way.
        Assert.All(session.Lines, x => Assert.Null(x.ExpectedQuantity));

        var colaLine = session.Lines.Single(x => x.ProductId == cola.Id);
        // Passes the line's own Version; the returned session carries the updated ones.
        session = await ops.SetCountAsync(Context(w), session.SessionId, cola.Id, 7m, colaLine.Version, Guid.NewGuid());
        var waterLine = session.Lines.Single(x => x.ProductId == water.Id);
        // Counts water by scanning its line's barcode.
        session = await ops.ScanAsync(Context(w), session.SessionId, waterLine.Barcode, waterLine.Version, Guid.NewGuid());
        // Both lines now have a count.
        Assert.Equal(0, session.RemainingCount);

        // After review, cola's variance is 7 − 10 = −3.
        session = await ops.ReviewAsync(Context(w), session.SessionId, session.Version);
        Assert.True(session.CanFinalize);
        Assert.Equal(-3m, session.Lines.Single(x => x.ProductId == cola.Id).Variance);
        // Finalising takes the session Version and a reason.
        session = await ops.FinalizeAsync(Context(w), session.SessionId, session.Version, Guid.NewGuid(), "counted twice");

        Assert.Equal(StocktakeStatus.COMMITTED, session.Status);
        // Cola moves by the variance, 10 + (−3) = 7, and water's balance stays 1.
        Assert.Equal(7m, w.Balance(cola.Id));
        Assert.Equal(1m, w.Balance(water.Id));
    }

    [Fact]
    public async Task A_count_after_a_tracking_gap_rebaselines_the_product_and_tracks_only_its_own_store_again()
    {
        var w = new InventoryWorld(database, "Rebaseline");
        var branch = w.AddStore("Branch");
        var cola = w.AddProduct("Cola", 10m);
        w.Open(cola, 3m, branch);
        await using var db = w.Db();
        // Turns tracking off at store scope in both stores.
        foreach (var store in new[] { w.Store, branch })
            await new EfInventoryPolicyService(db).SetAsync(new SetInventoryPolicyCommand(w.Tenant.Id, InventoryPolicyScope.STORE, store.Id,
                InventoryTrackingMode.NOT_TRACKED, "test", Guid.NewGuid(), "tracking paused"));

        // Rebaselines cola in the branch only, to a counted 5 with TRACKED_ADVISORY.
        await new EfInventoryRebaselineService(db).RebaselineAsync(new RebaselineInventoryCommand(w.Tenant.Id, branch.Id, cola.Id,
            InventoryTrackingMode.TRACKED_ADVISORY, 5m, "manager", PlatformRole.MANAGER, "counted after the gap", Guid.NewGuid(), DateTimeOffset.UtcNow));

        var policies = new EfInventoryPolicyResolver(db);
        Assert.Equal(InventoryTrackingMode.TRACKED_ADVISORY, (await policies.ResolveAsync(w.Tenant.Id, branch.Id, [cola.Id]))[cola.Id].Mode);
        // The main store stays NOT_TRACKED, so the rebaseline reached only its own store.
        Assert.Equal(InventoryTrackingMode.NOT_TRACKED, (await policies.ResolveAsync(w.Tenant.Id, w.Store.Id, [cola.Id]))[cola.Id].Mode);
        // The branch balance goes from 3 to the counted 5.
        Assert.Equal(5m, w.Balance(cola.Id, branch));
        // Reconciliation reports MATCH right after the rebaseline.
        Assert.Equal(InventoryReconciliationStatus.MATCH, (await new EfInventoryService(db).ReconcileAsync(w.Tenant.Id, branch.Id, cola.Id)).Status);
    }
}
