using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>A clock the test moves by hand.</summary>
public sealed class TestClock(DateTimeOffset now) : IClock
{
    public DateTimeOffset UtcNow { get; set; } = now;
}

/// <summary>
/// One tenant with a store and a till, made through the test database, and the services built over
/// TenantDbContextFactory contexts of that tenant as the program builds them.
/// </summary>
public sealed class SalesWorld
{
    public SalesWorld(TestDatabase database)
    {
        Database = database;
        Tenant = database.NewTenant("Sales " + Guid.NewGuid().ToString("N")[..8]);
        Store = database.NewStore(Tenant);
        Terminal = new Terminal(Tenant, Store, "T1", "Till 1");
        using var db = Db();
        db.Terminals.Add(Terminal);
        db.SaveChanges();
    }

    public TestDatabase Database { get; }
    public Tenant Tenant { get; }
    public Store Store { get; }
    public Terminal Terminal { get; }
    public TestClock Clock { get; } = new(DateTimeOffset.UtcNow);

    /// <summary>A 13-digit barcode value of this world's own.</summary>
    public string Ean { get; } = "59" + Random.Shared.NextInt64(10_000_000_000, 99_999_999_999).ToString();

    public FoundationDbContext Db() => Database.Factory.Create(Tenant.Id);
}
