using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Microsoft.EntityFrameworkCore.Migrations;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Infrastructure.Migrations;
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
    /// with btree_gist), then the guard functions, triggers and constraints the migrations hold, the
    /// live invoice tables and the POS customer tables that code reaches with its own SQL.
    /// Returns false, doing nothing, when the database already has tables.
    /// </summary>
    public bool CreateSchema()
    {
        using var db = Create(Guid.Empty);
        if (!db.Database.EnsureCreated()) return false;
        var guards = new MigrationBuilder(db.Database.ProviderName);
        AddGuardSql(guards);
        guards.Operations.AddRange(new LiveInvoiceTransfer { ActiveProvider = db.Database.ProviderName }.UpOperations);
        // The POS customer tables have no entity: EfPosCustomerService reads and writes them with its
        // own SQL, by these columns and keys.
        guards.Sql("""
            CREATE TABLE jallavan.pos_customer_profiles(tenant_id uuid NOT NULL, id uuid NOT NULL, version bigint NOT NULL,
                profile jsonb NOT NULL, updated_at timestamp with time zone NOT NULL, PRIMARY KEY (tenant_id, id));
            CREATE TABLE jallavan.pos_customer_operations(tenant_id uuid NOT NULL, operation_id uuid NOT NULL, device_id uuid NOT NULL,
                fingerprint text NOT NULL, result jsonb NOT NULL, occurred_at timestamp with time zone NOT NULL,
                PRIMARY KEY (tenant_id, operation_id));
            """);
        var commands = db.GetService<IMigrationsSqlGenerator>().Generate(guards.Operations, db.Model);
        db.GetService<IMigrationCommandExecutor>().ExecuteNonQuery(commands, db.GetService<IRelationalConnection>());
        return true;
    }

    /// <summary>
    /// The guard functions, triggers and constraints of the migrations, in migration order: the
    /// shared trigger functions (identity, version, evidence) first, as later guards use them.
    /// </summary>
    private static void AddGuardSql(MigrationBuilder m)
    {
        IdentityFoundation.AddDatabaseGuards(m);
        ProductMasterFoundation.AddProductMasterGuards(m);
        ProductRecognitionFoundation.AddRecognitionGuards(m);
        GlobalCatalogSeedImport.AddCatalogSeedGuards(m);
        SaleTransactionFoundation.AddSaleTransactionGuards(m);
        ReceiptPrintingFoundation.AddReceiptPrintingGuards(m);
        ReturnExchangeFoundation.AddReturnExchangeGuards(m);
        InventoryMovementFoundation.AddInventoryGuards(m);
        StocktakeAdjustmentFoundation.AddStocktakeGuards(m);
        SupplierMasterMappingFoundation.AddSupplierGuards(m);
        GoodsReceivingFoundation.AddReceivingGuards(m);
        CommercialIntelligenceFoundation.AddCommercialIntelligenceGuards(m);
        PurchaseOrderFoundation.AddPurchaseOrderGuards(m);
        ReorderFoundation.AddGuards(m);
        LotExpiryFoundation.AddGuards(m);
        CapabilityFoundation.AddGuards(m);
        GenericCategorySaleFoundation.AddGuards(m);
        ReorderParticipationFoundation.AddGuards(m);
        CartPricingFoundation.AddCartPricingGuards(m);
        PromotionReservationFoundation.AddPromotionReservationGuards(m);
        new StockTransferFoundation().UpGuards(m);
        new CentralSyncFoundation().UpGuards(m);
        new OfflineSyncFoundation().UpGuards(m);
    }
}
