/*
 * Builds the fixture that the inventory tests share: one new tenant and store per instance, with
 * the store's inventory policy set to TRACKED_ADVISORY through EfInventoryPolicyService. Each
 * helper opens its own short-lived tenant context from Db, writes or reads, and disposes it, so no
 * tracked state passes between calls. Async services are waited on synchronously because the
 * constructor and these helpers are not async.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Inventory;

/// <summary>
/// One tenant with a store whose inventory is tracked (advisory), set up through the program's own
/// services; products are added with a unit barcode and an opening balance.
/// </summary>
internal sealed class InventoryWorld
{
    public TestDatabase Database { get; }
    public Tenant Tenant { get; }
    public Store Store { get; }
    /// <summary>
    /// A real clock, so service timestamps and the default opening time are the current time.
    /// </summary>
    public IClock Clock { get; } = new SystemClock();

    public InventoryWorld(TestDatabase database, string name)
    {
        Database = database;
        // Eight hex characters of a new GUID make the tenant name unique on the shared database,
        // for example "Scope 3f2a9c1b".
        Tenant = database.NewTenant(name + " " + Guid.NewGuid().ToString("N")[..8]);
        Store = database.NewStore(Tenant);
        using var db = Db();
        new EfInventoryPolicyService(db).SetAsync(new SetInventoryPolicyCommand(Tenant.Id, InventoryPolicyScope.STORE, Store.Id,
            InventoryTrackingMode.TRACKED_ADVISORY, "test", Guid.NewGuid(), "inventory tests track the store")).GetAwaiter().GetResult();
    }

    /// <summary>
    /// Returns a new context for this tenant on every call. The caller owns it and must dispose it.
    /// </summary>
    public FoundationDbContext Db() => Database.For(Tenant.Id);

    public Store AddStore(string name)
    {
        // Extra stores get the same tracked policy, so transfers between stores move tracked
        // balances at both ends.
        var store = Database.NewStore(Tenant, name);
        using var db = Db();
        new EfInventoryPolicyService(db).SetAsync(new SetInventoryPolicyCommand(Tenant.Id, InventoryPolicyScope.STORE, store.Id,
            InventoryTrackingMode.TRACKED_ADVISORY, "test", Guid.NewGuid(), "inventory tests track the store")).GetAwaiter().GetResult();
        return store;
    }

    /// <summary>A product with a unit barcode and, when opening is given, an opening balance in the store.</summary>
    public TenantProduct AddProduct(string name, decimal? opening, Store? store = null, string? barcode = null, DateTimeOffset? openedAt = null)
    {
        using var db = Db();
        // The tenant is reloaded in this context, so the new product and barcode refer to an
        // entity tracked here.
        var tenant = db.Tenants.Single(x => x.Id == Tenant.Id);
        var product = new TenantProduct(tenant, name, 0.5m, "l", 399m, 250m, 0.2m);
        db.Add(product);
        // When no barcode is given, a 13-character number is generated: "599" followed by ten
        // digits from the range 1,000,000,000 to 9,999,999,999.
        db.Add(new ProductBarcode(tenant, product, barcode ?? ("599" + Random.Shared.NextInt64(1_000_000_000L, 9_999_999_999L)), BarcodeType.UNIT));
        db.SaveChanges();
        // With opening null no balance row is written, and Balance for that product then throws
        // from Single.
        if (opening is { } quantity) Open(product, quantity, store ?? Store, openedAt);
        return product;
    }

    public void Open(TenantProduct product, decimal quantity, Store store, DateTimeOffset? at = null)
    {
        using var db = Db();
        // The opening movement's reference is "OPEN-" plus the product name. The time defaults to
        // now.
        new EfInventoryService(db).OpenAsync(new OpenInventoryCommand(Tenant.Id, store.Id, product.Id, quantity, Guid.NewGuid(),
            "OPEN-" + product.Name, "test", at ?? DateTimeOffset.UtcNow)).GetAwaiter().GetResult();
    }

    public decimal Balance(Guid productId, Store? store = null)
    {
        using var db = Db();
        var storeId = (store ?? Store).Id;
        // Single throws if the product was never opened in that store.
        return db.InventoryBalances.Single(x => x.StoreId == storeId && x.ProductId == productId).Quantity;
    }
}
