using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Inventory;

[Collection(TestDatabase.Collection)]
public sealed class ReorderTests(TestDatabase database)
{
    private static readonly ReorderActor Manager = new("buyer", PlatformRole.MANAGER);

    [Fact]
    public async Task A_reorder_suggestion_rounds_the_need_to_whole_supplier_packages_and_is_kept_as_one_advisory()
    {
        var w = new InventoryWorld(database, "Reorder");
        // Opened thirty days ago, so the store's history covers that span.
        var cola = w.AddProduct("Cola", 3m, openedAt: DateTimeOffset.UtcNow.AddDays(-30));
        var (supplier, mapping) = GoodsReceivingTests.Supplier(w, cola);
        // Receiving 2 cartons of 6 on top of the opening 3 gives the 15 on hand asserted below.
        await GoodsReceivingTests.ReceiveAll(w, await GoodsReceivingTests.SubmittedOrder(w, supplier.Id, mapping.Id, 2m));
        await using var db = w.Db();
        var reorder = new EfReorderService(db, w.Clock);
        await reorder.SetPolicyAsync(new SetReorderPolicyCommand(w.Tenant.Id, ReorderPolicyScope.TENANT, null, null, null,
            new ReorderPolicyValues(true, ReorderDemandBasis.NET_SALES_QUANTITY, 28, 7, 14, 20m, 2, ReorderPackageRoundingMode.ROUND_UP, 1m,
                ReorderSupplierResolutionMode.PREFERRED_THEN_HISTORICAL_CHEAPEST, false, null, null, null, false),
            Manager, "keep twenty in stock", Guid.NewGuid()));

        var (result, advisory) = await reorder.EvaluateAsync(new EvaluateReorderAdvisoryCommand(w.Tenant.Id, w.Store.Id, cola.Id, Manager, Guid.NewGuid()));

        // 15 on hand against a safety stock of 20 and no sales: 5 short, one carton of 6.
        Assert.Equal(ReorderResultState.SUGGEST_ORDER, result.State);
        Assert.Equal(15m, result.OnHand);
        Assert.Equal(5m, result.RawSuggestedMerchandiseQuantity);
        Assert.Equal(mapping.Id, result.MappingId);
        // The 5 short is rounded up to whole supplier packages: one carton, 6 units.
        Assert.Equal(1m, result.SuggestedSupplierQuantity);
        Assert.Equal(6m, result.SuggestedMerchandiseQuantity);
        Assert.NotNull(advisory);
        // A second evaluation must reuse the first advisory, not add a new one.
        var (_, again) = await reorder.EvaluateAsync(new EvaluateReorderAdvisoryCommand(w.Tenant.Id, w.Store.Id, cola.Id, Manager, Guid.NewGuid()));
        Assert.Equal(advisory!.Id, again!.Id);
    }
}
