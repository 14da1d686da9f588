/*
 * Drives the stocktake, transfer, purchase-order and receiving services against the shared test
 * database and checks how each one refuses. Every test builds a fresh InventoryWorld, opens a
 * context scoped to that world's tenant, and brings a service to the refused call. It then reads
 * back counts, balances, quantities or status to show that the refusal left the stored data as it
 * was. The kind of refusal is shown by the exception type: UnauthorizedAccessException for a
 * tenant or role mismatch, DbUpdateConcurrencyException for a stale version, and
 * InvalidOperationException for a step the document's state does not allow.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Inventory;

/// <summary>
/// What the stocktake, transfer, purchasing and receiving services refuse: a command for another
/// tenant than the context's, a write against a version the caller did not see, and a step the
/// document's state does not allow. Nothing is written when they refuse.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class InventoryRefusalTests(TestDatabase database)
{
    /// <summary>
    /// A staff-role actor used for every transfer command. Creating, submitting and dispatching all
    /// succeed with it, so the transfer refusals here come from state or version, not from role.
    /// </summary>
    private static readonly StockTransferActor Clerk = new("clerk", PlatformRole.STAFF);
    /// <summary>
    /// The role given to the stocktake and purchasing actors. The stocktake test shows that
    /// finalising refuses the STAFF role and accepts this one.
    /// </summary>
    private const PlatformRole Manager = PlatformRole.MANAGER;

    /// <summary>
    /// Each name selects one branch of the switch in the theory. Any name other than the first
    /// three falls through to the receiving branch.
    /// </summary>
    public static TheoryData<string> Services => ["stocktake", "transfer", "purchase order", "receiving"];

    [Theory]
    [MemberData(nameof(Services))]
    public async Task A_command_for_another_tenant_is_refused(string service)
    {
        // The two worlds have separate tenants. The context below belongs to w, while every
        // command names other's tenant and store ids, so every call mismatches the context.
        var w = new InventoryWorld(database, "Scope");
        var other = new InventoryWorld(database, "Other");
        // Cola is created in the other tenant with an opening balance of 5. It supplies a valid
        // product id for the transfer line.
        var cola = other.AddProduct("Cola", 5m);
        await using var db = w.Db();
        // Each branch is a delegate, so the call runs inside Assert.ThrowsAsync and is not run
        // while the switch is built. The transfer branch calls other.AddStore inside its delegate,
        // so that store is created through the other tenant's own context just before the service
        // call. The receiving branch uses a random draft id and still expects the tenant refusal,
        // not a lookup failure.
        Func<Task> act = service switch
        {
            "stocktake" => () => new EfStocktakeWorkspaceOperations(db, w.Clock).CreateAsync(
                new StocktakeWorkspaceContext(other.Tenant.Id, other.Store.Id, new StocktakeActor("x", Manager)), StocktakeType.FULL_STORE, [], Guid.NewGuid()),
            "transfer" => () => new EfStockTransferService(db, w.Clock).CreateAsync(new CreateStockTransferCommand(other.Tenant.Id, other.Store.Id,
                other.AddStore("Branch").Id, [new TransferLineInput(cola.Id, 1m)], Guid.NewGuid(), Clerk)),
            "purchase order" => () => new EfPurchaseOrderService(db, w.Clock).CreateDraftAsync(new CreatePurchaseOrderDraftCommand(other.Tenant.Id,
                other.Store.Id, Guid.NewGuid(), PurchaseOrderSource.MANUAL, null, "HUF", null, null, null, Guid.NewGuid(), "buyer", Manager)),
            _ => () => new EfGoodsReceivingService(db, w.Clock).FinalizeAsync(new FinalizeReceivingCommand(other.Tenant.Id, Guid.NewGuid(), 1,
                Guid.NewGuid(), "receiver", Manager, "evidence")),
        };
        await Assert.ThrowsAsync<UnauthorizedAccessException>(act);
        // The three counts are read through w's context for a tenant created in this test, so any
        // row written by a refused call would make the sum greater than zero.
        Assert.Equal(0, await db.StocktakeSessions.CountAsync() + await db.StockTransfers.CountAsync() + await db.PurchaseOrders.CountAsync());
    }

    [Fact]
    public async Task A_count_against_a_line_version_the_counter_did_not_see_is_refused()
    {
        var w = new InventoryWorld(database, "Stale count");
        var cola = w.AddProduct("Cola", 5m);
        await using var db = w.Db();
        var ops = new EfStocktakeWorkspaceOperations(db, w.Clock);
        var context = new StocktakeWorkspaceContext(w.Tenant.Id, w.Store.Id, new StocktakeActor("counter", Manager));
        var session = await ops.CreateAsync(context, StocktakeType.FULL_STORE, [], Guid.NewGuid());
        // A FULL_STORE session created with no product list has exactly one line here, because
        // cola is the store's only product. Single relies on that.
        var seen = session.Lines.Single().Version;
        // The first count is made with the version the counter saw and succeeds. It records 4 and
        // moves the line past the seen version.
        await ops.SetCountAsync(context, session.SessionId, cola.Id, 4m, seen, Guid.NewGuid());

        // The second count sends the same, now outdated, version. It must fail on concurrency
        // rather than overwrite 4 with 9.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => ops.SetCountAsync(context, session.SessionId, cola.Id, 9m, seen, Guid.NewGuid()));
        // The quantity is read back to confirm that the refused write of 9 was not kept.
        Assert.Equal(4m, (await ops.GetAsync(context, session.SessionId)).Lines.Single().PhysicalQuantity);
    }

    [Fact]
    public async Task A_transfer_step_against_a_stale_version_is_refused_and_moves_no_stock()
    {
        var w = new InventoryWorld(database, "Stale transfer");
        var branch = w.AddStore("Branch");
        var cola = w.AddProduct("Cola", 5m);
        await using var db = w.Db();
        var transfers = new EfStockTransferService(db, w.Clock);
        var created = await transfers.CreateAsync(new CreateStockTransferCommand(w.Tenant.Id, w.Store.Id, branch.Id, [new TransferLineInput(cola.Id, 2m)], Guid.NewGuid(), Clerk));
        // Submitting advances the transfer's version, so created.Version is stale from here on.
        var submitted = await transfers.SubmitAsync(new SubmitStockTransferCommand(w.Tenant.Id, created.TransferId, created.Version, Guid.NewGuid(), Clerk));

        // Dispatch is given the pre-submit version, although the transfer is in a state that would
        // otherwise allow dispatch.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => transfers.DispatchAsync(
            new DispatchStockTransferCommand(w.Tenant.Id, submitted.TransferId, created.Version, Guid.NewGuid(), Clerk)));
        // The opening balance of 5 is unchanged, so the refused dispatch took nothing from the
        // source store.
        Assert.Equal(5m, w.Balance(cola.Id));
    }

    [Fact]
    public async Task Transfers_refuse_steps_out_of_order()
    {
        var w = new InventoryWorld(database, "Transfer order");
        var branch = w.AddStore("Branch");
        var cola = w.AddProduct("Cola", 5m);
        await using var db = w.Db();
        var transfers = new EfStockTransferService(db, w.Clock);
        var t = await transfers.CreateAsync(new CreateStockTransferCommand(w.Tenant.Id, w.Store.Id, branch.Id, [new TransferLineInput(cola.Id, 2m)], Guid.NewGuid(), Clerk));

        // Dispatching a draft that was never submitted, and receiving a transfer never dispatched.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transfers.DispatchAsync(new DispatchStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk)));
        // Each successful step reassigns t, so the next command carries the newest version and
        // only the state can be the cause of a refusal.
        t = await transfers.SubmitAsync(new SubmitStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));
        // The receipt line id is taken from the submitted transfer's only line, so the command is
        // complete and only the missing dispatch is wrong.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transfers.ReceiveAsync(new ReceiveStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version,
            Guid.NewGuid(), Clerk, [new TransferReceiptLineInput(t.Lines.Single().LineId, 2m)])));
        // A dispatched transfer can no longer be cancelled.
        t = await transfers.DispatchAsync(new DispatchStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));
        // The refused cancel comes after dispatch, which has already moved stock.
        await Assert.ThrowsAsync<InvalidOperationException>(() => transfers.CancelAsync(new CancelStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk)));
        // Dispatch took the 2 on the line from the opening 5, leaving 3. The refused cancel did
        // not return the 2.
        Assert.Equal(3m, w.Balance(cola.Id));
    }

    [Fact]
    public async Task A_committed_stocktake_cannot_be_cancelled_and_a_clerk_cannot_finalise()
    {
        var w = new InventoryWorld(database, "Stocktake order");
        var cola = w.AddProduct("Cola", 5m);
        await using var db = w.Db();
        var ops = new EfStocktakeWorkspaceOperations(db, w.Clock);
        var manager = new StocktakeWorkspaceContext(w.Tenant.Id, w.Store.Id, new StocktakeActor("manager", Manager));
        // The with expression copies the manager context and changes only the actor, so both
        // contexts share tenant and store.
        var clerk = manager with { Actor = new StocktakeActor("clerk", PlatformRole.STAFF) };
        // A clerk may create, count and review. Only finalising is limited by role.
        var s = await ops.CreateAsync(clerk, StocktakeType.FULL_STORE, [], Guid.NewGuid());
        // The count of 5 matches the opening balance, so the session commits without a difference.
        s = await ops.SetCountAsync(clerk, s.SessionId, cola.Id, 5m, s.Lines.Single().Version, Guid.NewGuid());
        s = await ops.ReviewAsync(clerk, s.SessionId, s.Version);
        // The review result reports to a clerk that it cannot finalise. The next line shows the
        // service enforcing the same rule.
        Assert.False(s.CanFinalize);
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => ops.FinalizeAsync(clerk, s.SessionId, s.Version, Guid.NewGuid(), "evidence"));

        // The manager finalises with the same s.Version that the clerk used, so the refused
        // attempt did not advance the session's version.
        s = await ops.FinalizeAsync(manager, s.SessionId, s.Version, Guid.NewGuid(), "evidence");
        // Once committed, the session refuses cancel even with its current version.
        await Assert.ThrowsAsync<InvalidOperationException>(() => ops.CancelAsync(manager, s.SessionId, s.Version, Guid.NewGuid()));
        Assert.Equal(StocktakeStatus.COMMITTED, (await ops.GetAsync(manager, s.SessionId)).Status);
    }

    [Fact]
    public async Task Purchasing_refuses_submitting_a_draft_and_finalising_a_receiving_that_is_not_ready()
    {
        var w = new InventoryWorld(database, "Purchasing order");
        var cola = w.AddProduct("Cola", 3m);
        // A helper from the receiving tests that returns a supplier and a product mapping for
        // cola.
        var (supplier, mapping) = GoodsReceivingTests.Supplier(w, cola);
        await using var db = w.Db();
        var orders = new EfPurchaseOrderService(db, w.Clock);
        // The draft is created and then submitted with no lines added between the two calls.
        var po = await orders.CreateDraftAsync(new CreatePurchaseOrderDraftCommand(w.Tenant.Id, w.Store.Id, supplier.Id, PurchaseOrderSource.MANUAL, null, "HUF", null, null, null, Guid.NewGuid(), "buyer", Manager));
        await Assert.ThrowsAsync<InvalidOperationException>(() => orders.SubmitAsync(new SubmitPurchaseOrderCommand(w.Tenant.Id, po.Id, po.Version,
            PurchaseOrderSubmissionChannel.MANUAL, Guid.NewGuid(), "buyer", Manager, "sent")));

        // The helper returns an order that is already submitted, for quantity 1 of the mapped
        // product.
        po = await GoodsReceivingTests.SubmittedOrder(w, supplier.Id, mapping.Id, 1m);
        var draft = await orders.CreateReceivingDraftAsync(new CreateReceivingDraftFromPurchaseOrderCommand(w.Tenant.Id, po.Id, null!, Guid.NewGuid(), "receiver", Manager));
        // Nothing is entered on the receiving draft between creating it and finalising it, and
        // finalising refuses it.
        await Assert.ThrowsAsync<InvalidOperationException>(() => new EfGoodsReceivingService(db, w.Clock).FinalizeAsync(
            new FinalizeReceivingCommand(w.Tenant.Id, draft.Id, draft.Version, Guid.NewGuid(), "receiver", Manager, "evidence")));
        // The opening 3 is unchanged, so the refused receiving booked no stock.
        Assert.Equal(3m, w.Balance(cola.Id));
    }
}
