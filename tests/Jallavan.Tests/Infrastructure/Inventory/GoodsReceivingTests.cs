/*
 * Integration test for receiving goods against a purchase order, with helpers that other tests can
 * reuse. Supplier seeds a supplier and a carton mapping, and SubmittedOrder takes an order from
 * draft through ready to submitted. ReceiveAll turns the order into a receiving draft, resolves
 * every line, marks the draft ready and finalises it. Each state-changing call passes the version
 * returned by the previous step, along with a fresh operation id, and the test then checks the
 * stock balance and the final statuses.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Inventory;

[Collection(TestDatabase.Collection)]
public sealed class GoodsReceivingTests(TestDatabase database)
{
    private const PlatformRole Manager = PlatformRole.MANAGER;

    /// <summary>
    /// The tenant and product are loaded through this context, so the new supplier and mapping
    /// point at entities it tracks. The mapping packs 6 units into a carton.
    /// </summary>
    internal static (Supplier Supplier, SupplierProductMapping Mapping) Supplier(InventoryWorld w, TenantProduct product)
    {
        using var db = w.Db();
        var tenant = db.Tenants.Single(x => x.Id == w.Tenant.Id);
        var supplier = new Supplier(tenant, "Drinks Kft", "Drinks", "HU", null, null, null, null, null, null, null, null, null, null, null, Guid.NewGuid());
        db.Add(supplier);
        var local = db.Products.Single(x => x.Id == product.Id);
        var mapping = new SupplierProductMapping(supplier, local, "DK-1", "DK-1", "Cola 0.5", null, 0.5m, "l", null, null, "karton", 6m,
            SupplierMappingProvenance.MANUAL_MANAGER, null, Guid.NewGuid(), "test", DateTimeOffset.UtcNow);
        db.Add(mapping);
        db.SaveChanges();
        return (supplier, mapping);
    }

    /// <summary>
    /// Creates a draft, adds one line, marks it ready and submits it. Each later call uses the
    /// Version returned by the one before.
    /// </summary>
    internal static async Task<PurchaseOrder> SubmittedOrder(InventoryWorld w, Guid supplierId, Guid mappingId, decimal cartons)
    {
        await using var db = w.Db();
        var orders = new EfPurchaseOrderService(db, w.Clock);
        var po = await orders.CreateDraftAsync(new CreatePurchaseOrderDraftCommand(w.Tenant.Id, w.Store.Id, supplierId, PurchaseOrderSource.MANUAL, null, "HUF", null, null, null, Guid.NewGuid(), "buyer", Manager));
        // The line orders the given number of cartons at 6 units each, for cartons × 6 units in
        // total. The three amounts agree: 200 plus 27 percent of 200 is 254.
        await orders.AddLineAsync(new AddPurchaseOrderLineCommand(w.Tenant.Id, po.Id, new PurchaseOrderLineInput(mappingId, cartons, "karton", 6m, cartons * 6m,
            200m, 0.27m, 254m, ExpectedPriceSource.MANUAL, null, null, "FRESH", null, null!), Guid.NewGuid(), "buyer", Manager));
        po = await orders.MarkReadyAsync(new MarkPurchaseOrderReadyCommand(w.Tenant.Id, po.Id, po.Version, Guid.NewGuid(), "buyer", Manager));
        return await orders.SubmitAsync(new SubmitPurchaseOrderCommand(w.Tenant.Id, po.Id, po.Version, PurchaseOrderSubmissionChannel.MANUAL, Guid.NewGuid(), "buyer", Manager, "sent by phone"));
    }

    /// <summary>Receives everything outstanding on the order: draft from the order, lines resolved, ready, finalised.</summary>
    internal static async Task<FinalizeReceivingResult> ReceiveAll(InventoryWorld w, PurchaseOrder po)
    {
        await using var db = w.Db();
        var draft = await new EfPurchaseOrderService(db, w.Clock).CreateReceivingDraftAsync(
            new CreateReceivingDraftFromPurchaseOrderCommand(w.Tenant.Id, po.Id, new Dictionary<Guid, decimal>(), Guid.NewGuid(), "receiver", Manager));
        var drafts = new EfReceivingDraftService(db, w.Clock);
        // Each draft line is resolved with its own current Version.
        foreach (var line in await db.ReceivingDraftLines.Where(x => x.DraftId == draft.Id).ToListAsync())
            await drafts.ResolveLineAsync(new ResolveReceivingLineCommand(w.Tenant.Id, draft.Id, line.Id, line.Version, false, Guid.NewGuid(), "receiver", Manager));
        // The draft is read again after the lines are resolved, so MarkReady receives its current
        // Version.
        draft = await db.ReceivingDrafts.SingleAsync(x => x.Id == draft.Id);
        draft = await drafts.MarkReadyAsync(new MarkReceivingReadyCommand(w.Tenant.Id, draft.Id, draft.Version, Guid.NewGuid(), "receiver", Manager));
        return await new EfGoodsReceivingService(db, w.Clock).FinalizeAsync(
            new FinalizeReceivingCommand(w.Tenant.Id, draft.Id, draft.Version, Guid.NewGuid(), "receiver", Manager, "delivery note checked"));
    }

    [Fact]
    public async Task Goods_received_against_a_purchase_order_enter_stock_and_fulfil_the_order()
    {
        var w = new InventoryWorld(database, "Receiving");
        var cola = w.AddProduct("Cola", 3m);
        var (supplier, mapping) = Supplier(w, cola);
        // Two cartons are ordered, which is 2 × 6 = 12 units.
        var po = await SubmittedOrder(w, supplier.Id, mapping.Id, 2m);

        var result = await ReceiveAll(w, po);

        Assert.False(result.Replayed);
        // A single receipt yields exactly one inventory movement.
        Assert.Single(result.InventoryMovementIds);
        // The expected balance is 15 = 3 + 12: the figure passed to AddProduct plus the units
        // received.
        Assert.Equal(15m, w.Balance(cola.Id));
        await using var read = w.Db();
        // Receiving everything moves the order to RECEIVED, and the draft linked to the receipt
        // ends as FINALIZED.
        Assert.Equal(PurchaseOrderStatus.RECEIVED, (await read.PurchaseOrders.SingleAsync(x => x.Id == po.Id)).Status);
        Assert.Equal(ReceivingDraftStatus.FINALIZED, (await read.ReceivingDrafts.SingleAsync(x => x.GoodsReceivingId == result.Receiving.Id)).Status);
    }
}
