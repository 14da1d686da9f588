/*
 * Checks the reorder advice EfReorderService gives for a product received into stock under a
 * tenant-scope policy. ColaUnderSafetyStock builds the stock with the goods-receiving test helpers
 * and then sets the policy. Each test therefore starts from 15 units on hand against a safety
 * stock of 20. The tests call EvaluateAsync repeatedly and compare advisory ids to show when an
 * advisory is kept and when it is replaced.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Inventory;

[Collection(TestDatabase.Collection)]
public sealed class ReorderTests(TestDatabase database)
{
    /// <summary>
    /// One immutable actor is shared by the policy and evaluation commands.
    /// </summary>
    private static readonly ReorderActor Manager = new("buyer", PlatformRole.MANAGER);

    /// <summary>Cola received in two cartons of 6 onto 3 on hand, under a tenant policy that keeps twenty in stock.</summary>
    private async Task<(InventoryWorld World, TenantProduct Cola, Guid MappingId)> ColaUnderSafetyStock()
    {
        var w = new InventoryWorld(database, "Reorder");
        // Three on hand, with the product opened 30 days ago.
        var cola = w.AddProduct("Cola", 3m, openedAt: DateTimeOffset.UtcNow.AddDays(-30));
        var (supplier, mapping) = GoodsReceivingTests.Supplier(w, cola);
        // Submits an order for 2 supplier packages on the mapping and receives all of it. With
        // 6-unit cartons, on hand goes from 3 to 3 + 2 × 6 = 15.
        await GoodsReceivingTests.ReceiveAll(w, await GoodsReceivingTests.SubmittedOrder(w, supplier.Id, mapping.Id, 2m));
        await using var db = w.Db();
        // TENANT scope leaves the store and product ids null. The 20m value is the safety stock to
        // keep, and ROUND_UP rounds the need up to whole supplier packages.
        await new EfReorderService(db, w.Clock).SetPolicyAsync(new SetReorderPolicyCommand(w.Tenant.Id, ReorderPolicyScope.TENANT, null, null, null,
            new ReorderPolicyValues(true, ReorderDemandBasis.NET_SALES_QUANTITY, 28, 7, 14, 20m, 2, ReorderPackageRoundingMode.ROUND_UP, 1m,
                ReorderSupplierResolutionMode.PREFERRED_THEN_HISTORICAL_CHEAPEST, false, null, null, null, false),
            Manager, "keep twenty in stock", Guid.NewGuid()));
        return (w, cola, mapping.Id);
    }

    [Fact]
    public async Task A_reorder_suggestion_rounds_the_need_to_whole_supplier_packages_and_is_kept_as_one_advisory()
    {
        var (w, cola, mappingId) = await ColaUnderSafetyStock();
        await using var db = w.Db();
        var reorder = new EfReorderService(db, w.Clock);

        // The evaluation returns both the computed result and the advisory it keeps, which may be
        // null.
        var (result, advisory) = await reorder.EvaluateAsync(new EvaluateReorderAdvisoryCommand(w.Tenant.Id, w.Store.Id, cola.Id, Manager, Guid.NewGuid()));

        // 15 on hand against a safety stock of 20 and no sales: 5 short, one carton of 6.
        Assert.Equal(ReorderResultState.SUGGEST_ORDER, result.State);
        Assert.Equal(15m, result.OnHand);
        // The raw need is 20 − 15 = 5 units, before package rounding.
        Assert.Equal(5m, result.RawSuggestedMerchandiseQuantity);
        Assert.Equal(mappingId, result.MappingId);
        // ROUND_UP on 6-unit cartons gives ceil(5 / 6) = 1 carton, which is 1 × 6 = 6 units.
        Assert.Equal(1m, result.SuggestedSupplierQuantity);
        Assert.Equal(6m, result.SuggestedMerchandiseQuantity);
        Assert.NotNull(advisory);
        // Unchanged evidence must yield the same advisory row, not a new one.
        var (_, again) = await reorder.EvaluateAsync(new EvaluateReorderAdvisoryCommand(w.Tenant.Id, w.Store.Id, cola.Id, Manager, Guid.NewGuid()));
        Assert.Equal(advisory!.Id, again!.Id);
    }

    [Fact]
    public async Task Evidence_that_returns_to_an_earlier_fingerprint_still_supersedes_the_advisory_raised_in_between()
    {
        var (w, cola, mappingId) = await ColaUnderSafetyStock();
        await using var db = w.Db();
        var reorder = new EfReorderService(db, w.Clock);
        // Moves one unit in or out as a data-correction adjustment, on a fresh context of its own
        // that is disposed after the call.
        async Task Adjust(InventoryDirection direction)
        {
            await using var adjust = w.Db();
            await new EfManualInventoryAdjustmentService(adjust).AdjustAsync(new ManualAdjustmentCommand(w.Tenant.Id, w.Store.Id, cola.Id,
                direction, 1m, InventoryAdjustmentReason.DATA_CORRECTION, "buyer", PlatformRole.MANAGER, Guid.NewGuid(), DateTimeOffset.UtcNow));
        }
        // The first evaluation, at 15 on hand, raises the first advisory.
        await reorder.EvaluateAsync(new EvaluateReorderAdvisoryCommand(w.Tenant.Id, w.Store.Id, cola.Id, Manager, Guid.NewGuid()));
        await Adjust(InventoryDirection.IN);
        // At 16 on hand the evidence differs, so a second advisory is raised and kept as between.
        var (_, between) = await reorder.EvaluateAsync(new EvaluateReorderAdvisoryCommand(w.Tenant.Id, w.Store.Id, cola.Id, Manager, Guid.NewGuid()));

        // Back to 15 on hand: the first advisory's evidence again, so the one raised at 16 is stale.
        await Adjust(InventoryDirection.OUT);
        // The evidence matches the first advisory's again, yet the advisory raised at 16 must not
        // stay current.
        await reorder.EvaluateAsync(new EvaluateReorderAdvisoryCommand(w.Tenant.Id, w.Store.Id, cola.Id, Manager, Guid.NewGuid()));

        await using var check = w.Db();
        // Read on a fresh context so the status comes from the database rather than from entities
        // tracked by db.
        Assert.Equal(CommercialAdvisoryStatus.OBSOLETE, check.CommercialAdvisories.Single(x => x.Id == between!.Id).Status);
    }
}
