using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure;

/// <summary>
/// The PostgreSQL database of the test run (JALLAVAN_TEST_DB; start it with
/// `. scripts/test-db.sh`). The schema is created once per run, fresh, through the program's own
/// entry point (TenantDbContextFactory.CreateSchema); contexts are handed out per tenant by
/// TenantDbContextFactory, as the Ef* services get them.
/// Use it with [Collection(TestDatabase.Collection)] and a TestDatabase constructor parameter.
/// </summary>
public sealed class TestDatabase
{
    public const string Collection = "PostgreSQL database";

    public TestDatabase()
    {
        var connectionString = Environment.GetEnvironmentVariable("JALLAVAN_TEST_DB")
            ?? throw new InvalidOperationException("JALLAVAN_TEST_DB is not set: run `. scripts/test-db.sh` first.");
        Factory = new TenantDbContextFactory(connectionString);
        using (var db = Factory.Create(Guid.Empty))
            db.Database.ExecuteSqlRaw("DROP SCHEMA IF EXISTS jallavan CASCADE");
        if (!Factory.CreateSchema())
            throw new InvalidOperationException("The test database holds tables outside schema jallavan; use an empty database.");
    }

    public TenantDbContextFactory Factory { get; }

    /// <summary>A context scoped to one tenant, as ITenantDbContextFactory.Create builds it.</summary>
    public FoundationDbContext For(Guid tenantId) => Factory.Create(tenantId);

    /// <summary>Adds a new tenant (through the platform provisioning context) and returns it.</summary>
    public Tenant NewTenant(string name = "Test Tenant")
    {
        var tenant = new Tenant(name, name, "HU", "HUF");
        using var db = Factory.CreatePlatformIdentityProvisioningContext();
        db.Tenants.Add(tenant);
        db.SaveChanges();
        return tenant;
    }

    /// <summary>Adds a store of the tenant and returns it.</summary>
    public Store NewStore(Tenant tenant, string name = "Main Store")
    {
        var store = new Store(tenant, name, "Europe/Budapest");
        using var db = For(tenant.Id);
        db.Stores.Add(store);
        db.SaveChanges();
        return store;
    }
}

[CollectionDefinition(TestDatabase.Collection)]
public sealed class TestDatabaseCollection : ICollectionFixture<TestDatabase> { }
