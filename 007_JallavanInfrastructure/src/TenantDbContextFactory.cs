using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using SysEnv = System.Environment;

namespace Jallavan.Infrastructure;

/// <summary>
/// Builds one FoundationDbContext per tenant from the connection setting: JALLAVAN_TEST_DB, or the
/// local fixture when it is unset, as DesignTimeFactory reads it. Every connection string is checked
/// by DevelopmentDatabaseGuard before a context is built.
/// </summary>
public sealed class TenantDbContextFactory : ITenantDbContextFactory
{
    public const string DefaultConnectionString = "Host=127.0.0.1;Port=55471;Database=jallavan_phase1_test;Username=jallavan_test;SSL Mode=Disable";

    private readonly DbContextOptions<FoundationDbContext> options;

    public TenantDbContextFactory() : this(SysEnv.GetEnvironmentVariable("JALLAVAN_TEST_DB") ?? DefaultConnectionString) { }

    public TenantDbContextFactory(string connectionString)
    {
        DevelopmentDatabaseGuard.Validate(connectionString);
        options = new DbContextOptionsBuilder<FoundationDbContext>().UseNpgsql(connectionString).Options;
    }

    public FoundationDbContext Create(Guid tenantId) => new(options, tenantId);

    /// <summary>
    /// The context without a tenant that may add the tenant, store, terminal, device and
    /// provisioning rows of a new identity.
    /// </summary>
    public FoundationDbContext CreatePlatformIdentityProvisioningContext() => new(options, platformIdentityProvisioningWrite: true);

    /// <summary>
    /// Creates the whole schema on an empty database: the tables of the model (schema jallavan,
    /// with btree_gist), then the guard functions, triggers and constraints the migrations hold.
    /// Returns false, doing nothing, when the database already has tables.
    /// </summary>
    public bool CreateSchema()
    {
        using var db = Create(Guid.Empty);
        return db.Database.EnsureCreated();
    }
}
