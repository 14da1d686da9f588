/*
 * Tests checkout from a scanned cart to a committed sale. ShopAsync gives each test a world with
 * one priced product, its barcode and an open cash session. ScannedCartAsync and SellAsync are the
 * path in order: create the cart and scan, prepare checkout, then finalize with the prepared total
 * and the version. Each step uses its own context, and every command carries the cart version
 * returned by the step before it, since each write advances that version. The other tests branch
 * from the same path to check discounts, refusals and a transfer payment.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// A cart scanned at the till, prepared for cash and finalized into a sale with its payment and
/// the cash effect in the open session.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class CheckoutTests(TestDatabase database)
{
    /// <summary>A shop whose product carries an EAN of its own, so tenants of other tests never share it.</summary>
    internal static async Task<(SalesWorld World, CashSession Session, TenantProduct Product)> ShopAsync(TestDatabase database, decimal price = 450m)
    {
        // The product gets the default price of 450 and the world's own EAN.
        var w = new SalesWorld(database);
        var product = new TenantProduct(w.Tenant, "Milk", 1m, "l", price, 300m, 0.2m);
        await using var db = w.Db();
        db.Products.Add(product);
        db.Barcodes.Add(new ProductBarcode(w.Tenant, product, w.Ean, BarcodeType.UNIT));
        await db.SaveChangesAsync();
        // The session opens with a float of 5,000, which the cash sale test adds to.
        var session = (await new EfCashSessionService(db, w.Clock).OpenAsync(new OpenCashSessionCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id,
            5_000m, "HUF", Guid.NewGuid(), new CashActor("cashier@test", PlatformRole.MANAGER)))).Session;
        return (w, session, product);
    }

    internal static async Task<Cart> ScannedCartAsync(SalesWorld w, int scans)
    {
        await using var db = w.Db();
        var carts = new EfCartService(db);
        var cart = await carts.CreateAsync(new CreateCartCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, Guid.NewGuid(), "cashier@test"));
        for (var i = 0; i < scans; i++)
            cart = await carts.ScanAsync(new ScanCartCommand(w.Tenant.Id, cart.Id, w.Ean, Guid.NewGuid(), cart.Version));
        return cart;
    }

    internal static async Task<Sale> SellAsync(SalesWorld w, Cart cart)
    {
        await using var db = w.Db();
        var checkout = new EfCheckoutService(db, w.Clock);
        // Prepare advances the cart's version again, so finalize uses prepared.Cart.Version, not
        // cart.Version.
        var prepared = await checkout.PrepareAsync(new PrepareCheckoutCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, cart.Id, PaymentMethod.CASH, Guid.NewGuid(), cart.Version));
        // The cash handed over is exactly the prepared payable total.
        var sold = await checkout.FinalizeAsync(new FinalizeSaleCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, cart.Id, PaymentMethod.CASH,
            prepared.Cart.FinalPayableTotal, "HUF", Guid.NewGuid(), prepared.Cart.Version));
        return sold.Sale;
    }

    [Fact]
    public async Task A_scanned_cart_is_sold_for_cash_into_the_open_session()
    {
        var (w, session, _) = await ShopAsync(database);
        var cart = await ScannedCartAsync(w, 2);
        // Two scans at 450 each give 900.
        Assert.Equal(900m, cart.FinalPayableTotal);

        var sale = await SellAsync(w, cart);

        Assert.Equal((SaleStatus.COMMITTED, 900m), (sale.Status, sale.FinalPayableTotal));
        await using var db = w.Db();
        Assert.Equal(900m, (await db.Payments.SingleAsync(x => x.SaleId == sale.Id)).SettlementAmount);
        Assert.Equal(CartStatus.CONVERTED, (await db.Carts.SingleAsync(x => x.Id == cart.Id)).Status);
        var active = await new EfCashSessionService(db, w.Clock).ActiveAsync(w.Tenant.Id, w.Store.Id, w.Terminal.Id, new CashActor("m", PlatformRole.MANAGER));
        // The float of 5,000 plus the 900 cash sale gives 5,900.
        Assert.Equal(5_900m, active!.Breakdown.ExpectedCash);
    }

    [Fact]
    public async Task Finalize_refuses_a_stale_cart_version_a_short_payment_and_a_second_finalize()
    {
        var (w, _, _) = await ShopAsync(database);
        var cart = await ScannedCartAsync(w, 1);
        await using var db = w.Db();
        var checkout = new EfCheckoutService(db, w.Clock);
        var prepared = (await checkout.PrepareAsync(new PrepareCheckoutCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, cart.Id, PaymentMethod.CASH, Guid.NewGuid(), cart.Version))).Cart;
        FinalizeSaleCommand Finalize(decimal amount, long version) =>
            new(w.Tenant.Id, w.Store.Id, w.Terminal.Id, cart.Id, PaymentMethod.CASH, amount, "HUF", Guid.NewGuid(), version);

        // A version one behind the prepared cart is stale and is refused on concurrency.
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => checkout.FinalizeAsync(Finalize(prepared.FinalPayableTotal, prepared.Version - 1)));
        // Clearing the tracker drops whatever the refused call left tracked, so the next attempt
        // reads fresh state from the database. The same holds after each later call.
        db.ChangeTracker.Clear();
        // Paying one unit less than the payable total is refused even with the correct version.
        await Assert.ThrowsAsync<InvalidOperationException>(() => checkout.FinalizeAsync(Finalize(prepared.FinalPayableTotal - 1m, prepared.Version)));
        db.ChangeTracker.Clear();
        await checkout.FinalizeAsync(Finalize(prepared.FinalPayableTotal, prepared.Version));
        db.ChangeTracker.Clear();
        // Finalizing advanced the cart's version, so the current version is read untracked to
        // prove that the next refusal comes from the converted state, not from a stale version.
        var converted = await db.Carts.AsNoTracking().SingleAsync(x => x.Id == cart.Id);
        await Assert.ThrowsAsync<InvalidOperationException>(() => checkout.FinalizeAsync(Finalize(prepared.FinalPayableTotal, converted.Version)));
    }

    [Fact]
    public async Task A_cart_discount_is_carried_onto_the_sale_lines()
    {
        var (w, _, _) = await ShopAsync(database);
        var cart = await ScannedCartAsync(w, 2);
        await using (var db = w.Db())
            cart = await new EfCartService(db).ApplyCartDiscountAsync(w.Tenant.Id, cart.Id, 10m, Guid.NewGuid(), cart.Version);
        Assert.Equal(810m, cart.FinalPayableTotal);

        var sale = await SellAsync(w, cart);

        await using var read = w.Db();
        var lines = await read.SaleLines.Where(x => x.SaleId == sale.Id).ToListAsync();
        // The per-line cart discount totals add up to the 90 taken off, and the sale keeps the
        // discounted 810.
        Assert.Equal((90m, 810m), (lines.Sum(x => x.CartDiscountTotal), sale.FinalPayableTotal));
    }

    [Fact]
    public async Task Finalize_refuses_a_portion_without_a_discount_of_its_own_that_carries_discount_evidence()
    {
        var (w, _, _) = await ShopAsync(database);
        var cart = await ScannedCartAsync(w, 1);
        await using var db = w.Db();
        var checkout = new EfCheckoutService(db, w.Clock);
        var prepared = (await checkout.PrepareAsync(new PrepareCheckoutCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, cart.Id, PaymentMethod.CASH, Guid.NewGuid(), cart.Version))).Cart;
        // Raw SQL sets a discount percent on the prepared pricing portions outside the services.
        // This puts the stored portions in a form the finalize check refuses.
        await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE jallavan.cart_pricing_portions SET discount_percent = 5 WHERE cart_id = {cart.Id}");
        // The tracker is cleared so that finalize reads the changed rows rather than the earlier
        // tracked ones.
        db.ChangeTracker.Clear();

        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => checkout.FinalizeAsync(new FinalizeSaleCommand(w.Tenant.Id, w.Store.Id,
            w.Terminal.Id, cart.Id, PaymentMethod.CASH, prepared.FinalPayableTotal, "HUF", Guid.NewGuid(), prepared.Version)));
        // The refusal carries this exact message.
        Assert.Equal("Discount stacking/evidence violation.", error.Message);
    }

    [Fact]
    public async Task A_transfer_sale_is_finalized_with_its_payment_pending()
    {
        var (w, _, _) = await ShopAsync(database);
        var cart = await ScannedCartAsync(w, 1);
        await using var db = w.Db();
        var checkout = new EfCheckoutService(db, w.Clock);
        var prepared = (await checkout.PrepareAsync(new PrepareCheckoutCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, cart.Id, PaymentMethod.TRANSFER, Guid.NewGuid(), cart.Version))).Cart;

        // A transfer sale finalizes at the payable total like a cash sale.
        var sold = await checkout.FinalizeAsync(new FinalizeSaleCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, cart.Id, PaymentMethod.TRANSFER,
            prepared.FinalPayableTotal, "HUF", Guid.NewGuid(), prepared.Version));

        await using var read = w.Db();
        // Its payment is stored as PENDING, not settled at once.
        Assert.Equal(PaymentStatus.PENDING, (await read.Payments.SingleAsync(x => x.SaleId == sold.Sale.Id)).Status);
    }
}
