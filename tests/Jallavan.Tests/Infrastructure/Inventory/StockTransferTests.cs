/*
 * Drives EfStockTransferService through a transfer between two stores: create, submit, dispatch
 * and receive. Every call after create takes the transfer Version returned by the step before, so
 * the tests reassign t after each step and pass t.Version on. Dispatch takes stock off the sending
 * store's balance and records it as in transit on the line, and receipt adds it to the receiving
 * store. Refusals surface as InvalidOperationException carrying an error code as the message,
 * which the tests compare.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Inventory;

[Collection(TestDatabase.Collection)]
public sealed class StockTransferTests(TestDatabase database)
{
    /// <summary>
    /// A STAFF actor runs every transfer step in these tests.
    /// </summary>
    private static readonly StockTransferActor Clerk = new("clerk", PlatformRole.STAFF);

    [Fact]
    public async Task A_transfer_dispatched_from_one_store_is_received_in_the_other()
    {
        var w = new InventoryWorld(database, "Transfer");
        var branch = w.AddStore("Branch");
        var cola = w.AddProduct("Cola", 10m);
        // The branch starts with 2 cola and the world's own store with 10.
        w.Open(cola, 2m, branch);
        await using var db = w.Db();
        var transfers = new EfStockTransferService(db, w.Clock);

        // Create takes the source and destination stores, the initial lines and an operation id;
        // here that is one line of 4.
        var t = await transfers.CreateAsync(new CreateStockTransferCommand(w.Tenant.Id, w.Store.Id, branch.Id, [new TransferLineInput(cola.Id, 4m)], Guid.NewGuid(), Clerk));
        t = await transfers.SubmitAsync(new SubmitStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));
        // After dispatch the main store has 10 − 4 = 6, and the 4 units are held as InTransit on
        // the line.
        t = await transfers.DispatchAsync(new DispatchStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));
        Assert.Equal(StockTransferStatus.DISPATCHED, t.Status);
        Assert.Equal(6m, w.Balance(cola.Id));
        Assert.Equal(4m, t.Lines.Single().InTransit);

        // Receiving all 4 against the line completes the transfer.
        t = await transfers.ReceiveAsync(new ReceiveStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk,
            [new TransferReceiptLineInput(t.Lines.Single().LineId, 4m)]));
        Assert.Equal(StockTransferStatus.COMPLETED, t.Status);
        // The source stays at 6 and the branch rises from 2 to 2 + 4 = 6.
        Assert.Equal(6m, w.Balance(cola.Id));
        Assert.Equal(6m, w.Balance(cola.Id, branch));
    }

    [Fact]
    public async Task A_draft_starts_empty_as_the_workspace_creates_it_and_is_submitted_only_with_a_scanned_line()
    {
        var w = new InventoryWorld(database, "Transfer draft");
        var branch = w.AddStore("Branch");
        // One random digit from 0 to 9 is appended to the barcode value.
        var cola = w.AddProduct("Cola", 10m, barcode: "5990000000111" + Random.Shared.Next(10));
        await using var db = w.Db();
        var transfers = new EfStockTransferService(db, w.Clock);

        // An empty line list is accepted at create and leaves a draft.
        var t = await transfers.CreateAsync(new CreateStockTransferCommand(w.Tenant.Id, w.Store.Id, branch.Id, [], Guid.NewGuid(), Clerk));
        // Submitting with no lines is refused. Because t is not reassigned, its Version is still
        // the one the scan passes.
        var empty = await Assert.ThrowsAsync<InvalidOperationException>(() => transfers.SubmitAsync(new SubmitStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk)));
        // Scanning the product's stored barcode adds a line for it and returns a new Version.
        t = await transfers.ScanAsync(new ScanStockTransferBarcodeCommand(w.Tenant.Id, t.TransferId, t.Version, db.Barcodes.Single(x => x.ProductId == cola.Id).Value, Guid.NewGuid(), Clerk));
        t = await transfers.SubmitAsync(new SubmitStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));

        Assert.Equal("TRANSFER_LINES_REQUIRED", empty.Message);
        // After the scan, the submitted transfer holds a single line for cola.
        Assert.Equal((StockTransferStatus.SUBMITTED, cola.Id), (t.Status, t.Lines.Single().ProductId));
    }

    [Fact]
    public async Task Every_line_of_a_dispatch_moves_its_own_stock()
    {
        var w = new InventoryWorld(database, "Transfer lines");
        var branch = w.AddStore("Branch");
        var cola = w.AddProduct("Cola", 10m);
        var water = w.AddProduct("Water", 8m);
        await using var db = w.Db();
        var transfers = new EfStockTransferService(db, w.Clock);
        // One transfer with two lines: 4 cola and 3 water.
        var t = await transfers.CreateAsync(new CreateStockTransferCommand(w.Tenant.Id, w.Store.Id, branch.Id,
            [new TransferLineInput(cola.Id, 4m), new TransferLineInput(water.Id, 3m)], Guid.NewGuid(), Clerk));
        t = await transfers.SubmitAsync(new SubmitStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));
        t = await transfers.DispatchAsync(new DispatchStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));

        // Each line is taken from its own product: cola 10 − 4 = 6 and water 8 − 3 = 5.
        Assert.Equal(6m, w.Balance(cola.Id));
        Assert.Equal(5m, w.Balance(water.Id));
    }

    [Fact]
    public async Task A_lot_split_over_two_receipt_rows_is_received_no_more_than_it_was_dispatched()
    {
        var w = new InventoryWorld(database, "Transfer lots");
        var branch = w.AddStore("Branch");
        var milk = w.AddProduct("Milk", 10m);
        w.Open(milk, 2m, branch);
        await using var db = w.Db();
        var manager = new LotActor("manager", PlatformRole.MANAGER);
        // Puts milk under lot authority in both stores. Each store is baselined into one lot equal
        // to its balance (10 in the main store, 2 in the branch) that expires in 60 days.
        foreach (var (store, quantity) in new[] { (w.Store, 10m), (branch, 2m) })
        {
            await new EfLotPolicyService(db, w.Clock).ConfigureAsync(new ConfigureLotPolicyCommand(w.Tenant.Id, LotPolicyScope.STORE, store.Id, null, null,
                new LotPolicyValues(LotTrackingMode.OPTIONAL, true, true, 30, 14, null, null, null, null, null, null), manager, "transfer lots", Guid.NewGuid()));
            // The balance is filtered by store as well, because milk now has a balance in both
            // stores.
            var balance = await db.InventoryBalances.AsNoTracking().SingleAsync(x => x.StoreId == store.Id && x.ProductId == milk.Id);
            await new EfLotAuthorityService(db, w.Clock).BaselineAsync(new BaselineProductLotsCommand(w.Tenant.Id, store.Id, milk.Id, balance.Version,
                [new LotBaselineItem(null, quantity, DateOnly.FromDateTime(DateTime.UtcNow).AddDays(60))], 0m, manager, Guid.NewGuid(), "counted lots"));
        }
        // The main store's single lot, which the dispatch draws from.
        var lot = await db.InventoryLots.SingleAsync(x => x.StoreId == w.Store.Id && x.ProductId == milk.Id);
        var transfers = new EfStockTransferService(db, w.Clock);
        var t = await transfers.CreateAsync(new CreateStockTransferCommand(w.Tenant.Id, w.Store.Id, branch.Id, [new TransferLineInput(milk.Id, 4m)], Guid.NewGuid(), Clerk));
        t = await transfers.SubmitAsync(new SubmitStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk));
        var line = t.Lines.Single().LineId;
        // The dispatch names the lot, taking all 4 units of the line from it.
        t = await transfers.DispatchAsync(new DispatchStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk, [new TransferLotInput(line, lot.Id, 4m)]));

        // The receipt line claims 4 in total but lists the same lot twice at 3 each. Each row
        // alone is under the 4 dispatched, so the refusal shows the rows are added up per lot to
        // 6.
        var over = await Assert.ThrowsAsync<InvalidOperationException>(() => transfers.ReceiveAsync(new ReceiveStockTransferCommand(w.Tenant.Id, t.TransferId, t.Version, Guid.NewGuid(), Clerk,
            [new TransferReceiptLineInput(line, 4m, [new TransferLotInput(line, lot.Id, 3m), new TransferLotInput(line, lot.Id, 3m)])])));
        Assert.Equal("TRANSFER_LOT_OVER_RECEIVE", over.Message);
    }
}
