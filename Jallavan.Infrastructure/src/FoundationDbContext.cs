/*
 * Maps the capability entitlement and feature configuration tables into the EF Core model, adding
 * Postgres check constraints, column length limits, indexes and optimistic concurrency.
 * ConfigureCapabilities ties each entity to its tenant through ConfigureTenant and makes the
 * entitlement mutation rows write-once through ImmutableEvidence. ConfigureTenant reads
 * modelBuilderInProgress, so that field must already hold the same builder that
 * ConfigureCapabilities receives.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Microsoft.Extensions.Configuration;
using Npgsql;
using NpgsqlTypes;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private readonly bool platformIdentityProvisioningWrite;

    /// <summary>
    /// Must run only after modelBuilderInProgress is set. If a different builder were passed in,
    /// the tenant scoping would land in another model than the table mappings.
    /// </summary>
    private void ConfigureCapabilities(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<TenantCapabilityEntitlement>(entity =>
        {
            entity.ToTable("tenant_capability_entitlements", table =>
            {
                // The key must be one uppercase letter followed by uppercase letters, digits or
                // underscores. For example, "LOYALTY_V2" passes, while "loyalty" and "2FA" are
                // rejected.
                table.HasCheckConstraint("ck_capability_entitlement_key", "capability_key ~ '^[A-Z][A-Z0-9_]*$'");
                // A null bound leaves that end of the window open. When both bounds are set, an
                // equal start and end is rejected because the comparison is strict.
                table.HasCheckConstraint("ck_capability_entitlement_validity", "valid_until_utc IS NULL OR valid_from_utc IS NULL OR valid_until_utc > valid_from_utc");
            });
            entity.Property(value => value.CapabilityKey).HasMaxLength(80);
            entity.Property(value => value.AdministrativeActorId).HasMaxLength(256);
            entity.Property(value => value.Reason).HasMaxLength(1000);
            // An update is conditioned on the Version value that was loaded. If the stored value
            // differs, SaveChanges raises a concurrency exception instead of overwriting the row.
            entity.Property(value => value.Version).IsConcurrencyToken();
            // Allows at most one entitlement row for each tenant and capability key.
            entity.HasIndex(value => new { value.TenantId, value.CapabilityKey }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.Lifecycle, value.ValidFromUtc, value.ValidUntilUtc });
        });
        ConfigureTenant<TenantCapabilityEntitlement>();
        // Passes ImmutableEvidence as the build action, so every property mapped at that point
        // rejects later updates.
        modelBuilder.Entity<TenantCapabilityEntitlementMutation>(ImmutableEvidence);
        ConfigureTenant<TenantCapabilityEntitlementMutation>();

        modelBuilder.Entity<TenantFeatureConfiguration>(entity =>
        {
            entity.ToTable("tenant_feature_configurations", table =>
                table.HasCheckConstraint("ck_tenant_feature_configuration_key", "capability_key ~ '^[A-Z][A-Z0-9_]*$'"));
            entity.Property(value => value.CapabilityKey).HasMaxLength(80);
            entity.Property(value => value.Actor).HasMaxLength(256);
            entity.Property(value => value.Reason).HasMaxLength(1000);
            entity.Property(value => value.Version).IsConcurrencyToken();
            entity.HasIndex(value => new { value.TenantId, value.CapabilityKey }).IsUnique();
        });
        ConfigureTenant<TenantFeatureConfiguration>();
        // StoreFeatureOverride gets only the tenant foreign key and query filter in this method.
        ConfigureTenant<StoreFeatureOverride>();
        modelBuilder.Entity<FeatureConfigurationMutation>(entity =>
        {
            entity.ToTable("feature_configuration_mutations", table =>
            {
                table.HasCheckConstraint("ck_feature_configuration_mutation_key", "capability_key ~ '^[A-Z][A-Z0-9_]*$'");
                // A tenant-wide change carries no store, and a store change must name one.
                table.HasCheckConstraint("ck_feature_configuration_scope", "(scope='TENANT' AND store_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL)");
                table.HasCheckConstraint("ck_feature_configuration_actor_role", "actor_role IN ('ADMIN','OWNER')");
            });
            entity.Property(value => value.CapabilityKey).HasMaxLength(80);
            entity.Property(value => value.BeforeState).HasMaxLength(40);
            entity.Property(value => value.AfterState).HasMaxLength(40);
            entity.Property(value => value.Actor).HasMaxLength(256);
            entity.Property(value => value.Reason).HasMaxLength(1000);
            entity.Property(value => value.ContextFingerprint).HasMaxLength(64);
            // A replayed OperationId for the same tenant fails on the unique index, so one
            // operation cannot be recorded twice.
            entity.HasIndex(value => new { value.TenantId, value.OperationId }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.CapabilityKey, value.OccurredAtUtc });
        });
        ConfigureTenant<FeatureConfigurationMutation>();
    }

    /// <summary>
    /// The builder of the model being created; OnModelCreating sets it so that helpers called
    /// without one, such as ConfigureTenant, reach it.
    /// </summary>
    private ModelBuilder? modelBuilderInProgress;

    /// <summary>
    /// Scopes T to this context's tenant: its TenantId must name an existing tenant, and queries
    /// see only the rows of the tenant the context was created for.
    /// </summary>
    private void ConfigureTenant<T>() where T : class
    {
        // The null-forgiving operator hides the compiler warning, but a null builder still throws
        // NullReferenceException here.
        var entity = modelBuilderInProgress!.Entity<T>();
        // Restrict makes deleting a tenant that still has these rows fail instead of cascading the
        // delete.
        entity.HasOne<Tenant>().WithMany().HasForeignKey("TenantId").OnDelete(DeleteBehavior.Restrict);
        // TenantId is a member of the context, so EF reads it from whichever context instance runs
        // the query.
        entity.HasQueryFilter(value => EF.Property<Guid>(value, "TenantId") == TenantId);
    }

    /// <summary>
    /// Evidence rows are written once: saving a changed value of any of their columns throws.
    /// </summary>
    private static void ImmutableEvidence<T>(EntityTypeBuilder<T> entity) where T : class
    {
        foreach (var property in entity.Metadata.GetProperties())
            property.SetAfterSaveBehavior(PropertySaveBehavior.Throw);
    }
}
