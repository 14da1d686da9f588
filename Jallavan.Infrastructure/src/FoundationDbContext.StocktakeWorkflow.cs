/*
 * Maps the stocktake and inventory-correction entities to tables, keys, indexes and database check
 * constraints on this tenant-scoped context. Almost every relationship is a composite foreign key
 * that starts with TenantId and targets a (TenantId, Id) alternate key, so a row can only point at
 * rows of its own tenant. Unique (TenantId, OperationId) indexes make a repeated operation id fail
 * at insert. Every entity configured here except InventoryMovement gets a query filter on the
 * context's TenantId. Every delete behaviour is Restrict, so removing a referenced principal fails
 * instead of cascading.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext
{
    /// <summary>
    /// Called with the model builder during model creation; each block below configures one entity
    /// and does not depend on the others' order.
    /// </summary>
    private void ConfigureStocktake(ModelBuilder b)
    {
        b.Entity<InventoryTrackingEpoch>(e =>
        {
            // The constraint ties status to closed_at: an ACTIVE epoch must have a null closed_at
            // and a CLOSED one a non-null closed_at. The raw SQL names snake_case columns and must
            // be edited by hand if a property or status value is renamed.
            e.ToTable("inventory_tracking_epochs", t => t.HasCheckConstraint("ck_inventory_epoch", "baseline_quantity >= 0 AND ((status='ACTIVE' AND closed_at IS NULL) OR (status='CLOSED' AND closed_at IS NOT NULL))"));
            // This alternate key exists so that movements, stocktake lines, count attempts,
            // adjustments and rebaselines can reference an epoch by (TenantId, Id).
            e.HasAlternateKey(x => new { x.TenantId, x.Id });
            e.HasOne<InventoryBalance>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.InventoryBalanceId }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Store>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.StoreId }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantProduct>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.ProductId }).OnDelete(DeleteBehavior.Restrict);
            // Filtered on ACTIVE, this allows at most one active epoch per tenant, store and
            // product while leaving any number of closed epochs.
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId }).IsUnique().HasFilter("status='ACTIVE'").HasDatabaseName("ux_inventory_active_epoch");
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            e.Property(x => x.BaselineQuantity).HasPrecision(18, 6);
            // The filter reads the context instance's TenantId when each query runs, so queries
            // see only that tenant's rows unless filters are ignored.
            e.HasQueryFilter(x => x.TenantId == TenantId);
        }); 
        b.Entity<InventoryMovement>(e =>
        {
            e.HasOne<InventoryTrackingEpoch>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.TrackingEpochId }).OnDelete(DeleteBehavior.Restrict);
            // Ledger sequence numbers are unique within an epoch, so two writers that pick the
            // same next sequence for one epoch cannot both insert.
            e.HasIndex(x => new { x.TenantId, x.TrackingEpochId, x.LedgerSequence }).IsUnique();
        });

        b.Entity<StocktakeSession>(e =>
        {
            e.ToTable("stocktake_sessions");
            e.HasAlternateKey(x => new { x.TenantId, x.Id });
            // This second key lets lines and approvals reference a session together with its
            // StoreId, so a child row's StoreId must equal its session's.
            e.HasAlternateKey(x => new { x.TenantId, x.StoreId, x.Id });
            e.HasOne<Store>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.StoreId }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.CreateOperationId }).IsUnique();
            // The filter keeps uncommitted sessions, whose commit_operation_id is null, out of the
            // index, so only committed ones must have distinct commit ids.
            e.HasIndex(x => new { x.TenantId, x.CommitOperationId }).IsUnique().HasFilter("commit_operation_id IS NOT NULL");
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.Status, x.OpenedAt });
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.Reference }).IsUnique();
            // EF Core puts the originally read Version in the UPDATE's WHERE clause; if another
            // writer changed the row first, SaveChanges throws a concurrency exception.
            e.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });
        b.Entity<StocktakeLine>(e =>
        {
            // The opening snapshot must record a non-negative expected quantity and a balance
            // version and ledger sequence of at least 1.
            e.ToTable("stocktake_lines", t => t.HasCheckConstraint("ck_stocktake_line_quantities", "opening_expected_quantity >= 0 AND opening_balance_version >= 1 AND opening_ledger_sequence >= 1"));
            e.HasAlternateKey(x => new { x.TenantId, x.Id });
            e.HasAlternateKey(x => new { x.TenantId, x.SessionId, x.Id });
            // Because the key includes StoreId, a line cannot belong to a session of another
            // store.
            e.HasOne<StocktakeSession>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).HasForeignKey(x => new { x.TenantId, x.StoreId, x.SessionId }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<TenantProduct>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.ProductId }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<InventoryTrackingEpoch>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.TrackingEpochId }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.SessionId, x.ProductId }).IsUnique();
            // Filtered on the boolean active_ownership column, this lets only one line across all
            // sessions of a store hold a given product at a time; lines with it false are not
            // limited.
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId }).IsUnique().HasFilter("active_ownership").HasDatabaseName("ux_active_stocktake_product_ownership");
            // Index for finding a product's stocktake lines in creation order.
            e.HasIndex(x => new { x.TenantId, x.ProductId, x.CreatedAt });
            e.Property(x => x.OpeningExpectedQuantity).HasPrecision(18, 6);
            e.Property(x => x.ApprovedVariance).HasPrecision(18, 6);
            e.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<StocktakeCountAttempt>(e =>
        {
            e.ToTable("stocktake_count_attempts", t => t.HasCheckConstraint("ck_stocktake_count_attempt", "physical_quantity >= 0 AND expected_quantity >= 0 AND balance_version >= 1 AND ledger_sequence >= 1 AND (barcode_multiplier IS NULL OR barcode_multiplier > 0)"));
            e.HasAlternateKey(x => new { x.TenantId, x.Id });
            // Targeting the line's (TenantId, SessionId, Id) key forces an attempt's SessionId to
            // match its line's session.
            e.HasOne<StocktakeLine>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.SessionId, x.Id }).HasForeignKey(x => new { x.TenantId, x.SessionId, x.LineId }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<InventoryTrackingEpoch>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.TrackingEpochId }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.LineId, x.CreatedAt });
            // Configured by string name, so renaming one of these properties fails only when the
            // model is built, not at compile time.
            foreach (var p in new[] { "PhysicalQuantity", "ExpectedQuantity", "BarcodeMultiplier" }) e.Property(p).HasPrecision(18, 6);
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });
        b.Entity<StocktakeApproval>(e =>
        {
            // Approvals are limited by the database to the MANAGER, ADMIN and OWNER roles.
            e.ToTable("stocktake_approvals", t => t.HasCheckConstraint("ck_stocktake_approval_role", "role IN ('MANAGER','ADMIN','OWNER')"));
            e.HasOne<StocktakeSession>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).HasForeignKey(x => new { x.TenantId, x.StoreId, x.SessionId }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ManualInventoryAdjustment>(e =>
        {
            // Quantity is always positive and the sign comes from direction, so an OUT of 5 is
            // stored as quantity 5 with direction OUT.
            e.ToTable("manual_inventory_adjustments", t => t.HasCheckConstraint("ck_manual_adjustment", "quantity > 0 AND direction IN ('IN','OUT') AND actor_role IN ('MANAGER','ADMIN','OWNER')"));
            e.HasAlternateKey(x => new { x.TenantId, x.Id });
            e.HasOne<InventoryBalance>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.InventoryBalanceId }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<InventoryTrackingEpoch>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.TrackingEpochId }).OnDelete(DeleteBehavior.Restrict);
            // An adjustment points at the movement it produced, and Restrict keeps that movement
            // from being deleted under it.
            e.HasOne<InventoryMovement>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.MovementId }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId, x.CreatedAt });
            e.Property(x => x.Quantity).HasPrecision(18, 6);
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });
        b.Entity<InventoryRebaseline>(e =>
        {
            // A rebaseline only moves stock into one of the two TRACKED modes and records a
            // non-negative physical quantity.
            e.ToTable("inventory_rebaselines", t => t.HasCheckConstraint("ck_inventory_rebaseline", "physical_quantity >= 0 AND new_mode IN ('TRACKED_ADVISORY','TRACKED_ENFORCED') AND actor_role IN ('MANAGER','ADMIN','OWNER')"));
            e.HasOne<InventoryBalance>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.InventoryBalanceId }).OnDelete(DeleteBehavior.Restrict);
            // NewEpochId links the rebaseline to the epoch it opened and BaselineMovementId to its
            // baseline movement.
            e.HasOne<InventoryTrackingEpoch>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.NewEpochId }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<InventoryMovement>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.BaselineMovementId }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId, x.CreatedAt });
            e.Property(x => x.PhysicalQuantity).HasPrecision(18, 6);
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });
        b.Entity<InventoryShortageResolution>(e =>
        {
            e.ToTable("inventory_shortage_resolutions", t => t.HasCheckConstraint("ck_shortage_resolution_role", "actor_role IN ('MANAGER','ADMIN','OWNER')"));
            e.HasOne<InventoryShortage>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.ShortageId }).OnDelete(DeleteBehavior.Restrict);
            // Unlike lines and approvals, this references the session only by (TenantId, Id), so a
            // resolution's StoreId is not checked against the session's.
            e.HasOne<StocktakeSession>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.StocktakeSessionId }).OnDelete(DeleteBehavior.Restrict);
            // A resolution may point at the manual adjustment used to settle the shortage.
            e.HasOne<ManualInventoryAdjustment>().WithMany().HasPrincipalKey(x => new { x.TenantId, x.Id }).HasForeignKey(x => new { x.TenantId, x.ManualAdjustmentId }).OnDelete(DeleteBehavior.Restrict);
            e.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.ShortageId, x.CreatedAt });
            e.HasQueryFilter(x => x.TenantId == TenantId);
        });
    }
}
