/*
 * Maps the reorder tables into the EF Core model: tenant, store and product policies,
 * per-store-product participation, acknowledgements, and the mutation records kept for policies
 * and participation. Each entity here gets a query filter on the context's TenantId. Links to
 * stores, products, policies and participations go through composite (TenantId, Id) keys, so a row
 * can only point at a parent row of the same tenant. Check constraints and filtered unique indexes
 * enforce scope and value rules in the database, so bad rows fail when saved.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureReorder(ModelBuilder b)
    {
        b.Entity<ReorderPolicy>(e => {
            e.ToTable("reorder_policies", t => {
                // The scope decides which of store_id and product_id must be set. For example, a
                // STORE_PRODUCT row with a null product_id fails, and a TENANT row needs both to
                // be null. A scope outside these four values matches no branch and is rejected.
                t.HasCheckConstraint("ck_reorder_policy_scope",
                    "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL)" +
                    " OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL)" +
                    " OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL)" +
                    " OR (scope='STORE_PRODUCT' AND store_id IS NOT NULL AND product_id IS NOT NULL)");
                // Null passes every clause, so each setting is optional. When both are set,
                // minimum_history_days may not exceed lookback_days: lookback 30 with minimum 45
                // is rejected. Order minimum and order multiple must be above zero, while safety,
                // suggested-minimum and maximum stock may be zero.
                t.HasCheckConstraint("ck_reorder_policy_values",
                    "(demand_basis IS NULL OR demand_basis IN ('GROSS_SALES_QUANTITY','NET_SALES_QUANTITY'))" +
                    " AND (package_rounding_mode IS NULL OR package_rounding_mode IN ('ROUND_UP','ROUND_NEAREST','EXACT_IF_ALLOWED'))" +
                    " AND (supplier_resolution_mode IS NULL OR supplier_resolution_mode IN ('PREFERRED_ONLY','PREFERRED_THEN_HISTORICAL_CHEAPEST','EXPLICIT_ONLY'))" +
                    " AND (lookback_days IS NULL OR lookback_days BETWEEN 1 AND 3660)" +
                    " AND (minimum_history_days IS NULL OR minimum_history_days BETWEEN 1 AND 3660)" +
                    " AND (lookback_days IS NULL OR minimum_history_days IS NULL OR minimum_history_days <= lookback_days)" +
                    " AND (target_coverage_days IS NULL OR target_coverage_days BETWEEN 0 AND 3660)" +
                    " AND (default_lead_time_days IS NULL OR default_lead_time_days BETWEEN 0 AND 3660)" +
                    " AND (safety_stock_quantity IS NULL OR safety_stock_quantity >= 0)" +
                    " AND (minimum_suggested_merchandise_quantity IS NULL OR minimum_suggested_merchandise_quantity >= 0)" +
                    " AND (minimum_supplier_order_quantity IS NULL OR minimum_supplier_order_quantity > 0)" +
                    " AND (supplier_order_multiple IS NULL OR supplier_order_multiple > 0)" +
                    " AND (maximum_stock_quantity IS NULL OR maximum_stock_quantity >= 0)");
            });
            // The alternate key (TenantId, Id) is the principal key that the policy mutation
            // foreign key targets.
            e.HasAlternateKey(x => new { x.TenantId, x.Id });
            // With Restrict, deleting a tenant, store or product that still has policies fails
            // rather than cascading.
            e.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            // The filters limit each unique index to one scope. A tenant can therefore have one
            // TENANT policy, one STORE policy per store, and so on, while a STORE and a
            // STORE_PRODUCT policy can still share a store.
            e.HasIndex(x => x.TenantId).IsUnique().HasFilter("scope='TENANT'").HasDatabaseName("ux_reorder_tenant_policy");
            e.HasIndex(x => new { x.TenantId, x.StoreId }).IsUnique().HasFilter("scope='STORE'").HasDatabaseName("ux_reorder_store_policy");
            e.HasIndex(x => new { x.TenantId, x.ProductId }).IsUnique().HasFilter("scope='PRODUCT'").HasDatabaseName("ux_reorder_product_policy");
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId }).IsUnique()
             .HasFilter("scope='STORE_PRODUCT'").HasDatabaseName("ux_reorder_store_product_policy");
            e.HasIndex(x => new { x.TenantId, x.Scope, x.StoreId, x.ProductId }).HasDatabaseName("ix_reorder_policy_resolution");
            // A second create carrying the same operation id in the same tenant violates this
            // index on insert.
            e.HasIndex(x => new { x.TenantId, x.CreateOperationId }).IsUnique();
            // Enums are stored as their names, and those names must match the literals in
            // ck_reorder_policy_values.
            e.Property(x => x.DemandBasis).HasConversion<string>().HasMaxLength(40);
            e.Property(x => x.PackageRoundingMode).HasConversion<string>().HasMaxLength(40);
            e.Property(x => x.SupplierResolutionMode).HasConversion<string>().HasMaxLength(40);
            // Sets precision 18,6 on each quantity column by property name.
            foreach (var name in new[] { nameof(ReorderPolicy.SafetyStockQuantity), nameof(ReorderPolicy.MinimumSuggestedMerchandiseQuantity),
                nameof(ReorderPolicy.MinimumSupplierOrderQuantity), nameof(ReorderPolicy.SupplierOrderMultiple), nameof(ReorderPolicy.MaximumStockQuantity) })
                e.Property(name).HasPrecision(18, 6);
            e.Property(x => x.Actor).HasMaxLength(256);
            // Version starts at 1. As a concurrency token it is part of the update's WHERE clause,
            // so a stale Version makes the save throw DbUpdateConcurrencyException.
            e.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            // The context's TenantId is read when each query runs, so queries return only that
            // tenant's policies.
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReorderPolicyMutation>(e => {
            e.ToTable("reorder_policy_mutations", t => {
                // Only these three roles can be written as the actor of a policy change.
                t.HasCheckConstraint("ck_reorder_policy_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')");
            });
            // Restrict stops deletion of any policy that has recorded mutations.
            e.HasOne<ReorderPolicy>().WithMany().HasForeignKey(x => new { x.TenantId, x.PolicyId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            // Supports reading one policy's history in OccurredAt order.
            e.HasIndex(x => new { x.TenantId, x.PolicyId, x.OccurredAt });
            e.Property(x => x.Actor).HasMaxLength(256);
            e.Property(x => x.Reason).HasMaxLength(1000);
            e.Property(x => x.ContextFingerprint).HasMaxLength(64);
            e.Property(x => x.BeforeState).HasMaxLength(8000);
            e.Property(x => x.AfterState).HasMaxLength(8000);
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReorderParticipation>(e => {
            e.ToTable("reorder_participations");
            e.HasAlternateKey(x => new { x.TenantId, x.Id });
            // Allows at most one participation row per store and product within a tenant.
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId }).IsUnique();
            e.HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.Actor).HasMaxLength(256);
            e.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReorderParticipationMutation>(e => {
            e.ToTable("reorder_participation_mutations", t => {
                t.HasCheckConstraint("ck_reorder_participation_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')");
            });
            e.HasOne<ReorderParticipation>().WithMany().HasForeignKey(x => new { x.TenantId, x.ParticipationId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            // The stored ActorRole names must be one of the three values allowed by the role
            // check.
            e.Property(x => x.Action).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.ActorRole).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Actor).HasMaxLength(256);
            e.Property(x => x.Reason).HasMaxLength(1000);
            e.Property(x => x.ContextFingerprint).HasMaxLength(64);
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReorderAcknowledgement>(e => {
            e.ToTable("reorder_acknowledgements", t => {
                // The first check requires wait_until to be strictly later, so a wait of zero
                // length is rejected. The second allows a recommended quantity of zero but not
                // below it.
                t.HasCheckConstraint("ck_reorder_acknowledgement_time", "wait_until > occurred_at");
                t.HasCheckConstraint("ck_reorder_acknowledgement_quantity", "recommended_quantity >= 0");
            });
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            // WaitUntil comes last so acknowledgements for one store-product can be range-scanned
            // by time.
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId, x.WaitUntil });
            e.HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId })
             .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.RecommendedQuantity).HasPrecision(18, 6);
            e.Property(x => x.State).HasConversion<string>().HasMaxLength(50);
            e.Property(x => x.ActorRole).HasConversion<string>().HasMaxLength(20);
            e.Property(x => x.Actor).HasMaxLength(256);
            e.Property(x => x.ContextFingerprint).HasMaxLength(64);
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });

        // These add reorder lookup indexes to entities whose mapping is not in this method.
        b.Entity<ReturnLine>().HasIndex(x => new { x.TenantId, x.CurrentOperationalProductId, x.ReturnTransactionId })
            .HasDatabaseName("ix_reorder_return_product");
        b.Entity<CommercialAdvisory>().HasIndex(x => new { x.TenantId, x.StoreId, x.Type, x.Status, x.ProductId })
            .HasDatabaseName("ix_reorder_advisory_store");
    }
}
