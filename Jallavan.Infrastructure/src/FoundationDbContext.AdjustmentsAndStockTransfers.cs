/*
 * Maps the inventory adjustment, rebaseline, shortage resolution and stock transfer entities for
 * EF Core, setting table names, database check constraints, column lengths, decimal precision,
 * concurrency tokens and unique indexes. Every relationship uses a (TenantId, key) foreign key
 * against a (TenantId, Id) principal key, so a row can only reference a parent in the same tenant.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureAdjustmentsAndStockTransfers(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<ManualInventoryAdjustment>(x =>
        {
            // The database rejects zero or negative quantities, any direction other than 'IN' or
            // 'OUT', and any actor role outside the three listed.
            x.ToTable("manual_inventory_adjustments", t => t.HasCheckConstraint("ck_manual_adjustment", "quantity > 0 AND direction IN ('IN','OUT') AND actor_role IN ('MANAGER','ADMIN','OWNER')"));
        });
        modelBuilder.Entity<InventoryRebaseline>(x =>
        {
            x.ToTable("inventory_rebaselines", t => t.HasCheckConstraint("ck_inventory_rebaseline", "physical_quantity >= 0 AND new_mode IN ('TRACKED_ADVISORY','TRACKED_ENFORCED') AND actor_role IN ('MANAGER','ADMIN','OWNER')"));
            Quantity(x.Property(p => p.PhysicalQuantity));
        });
        modelBuilder.Entity<InventoryShortageResolution>(x =>
        {
            x.ToTable("inventory_shortage_resolutions", t => t.HasCheckConstraint("ck_shortage_resolution_role", "actor_role IN ('MANAGER','ADMIN','OWNER')"));
        });
        modelBuilder.Entity<StockTransferNumberSequence>(x =>
        {
            x.ToTable("stock_transfer_number_sequences", t => t.HasCheckConstraint("ck_stock_transfer_sequence", "last_value >= 0"));
            // The alternate key allows one sequence row per tenant and source store, and the check
            // keeps last_value from going below zero.
            x.HasAlternateKey(p => new { p.TenantId, p.SourceStoreId });
            x.HasOne<Store>().WithMany().HasForeignKey(p => new { p.TenantId, p.SourceStoreId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<StockTransfer>(x =>
        {
            x.ToTable("stock_transfers", t => t.HasCheckConstraint("ck_stock_transfer_stores", "source_store_id <> destination_store_id"));
            // EF adds Version to the WHERE clause of updates and deletes, so if another writer has
            // changed the row, SaveChanges throws DbUpdateConcurrencyException instead of
            // overwriting it.
            x.Property(p => p.Version).IsConcurrencyToken();
            x.Property(p => p.Reference).HasMaxLength(100);
            x.Property(p => p.CreatedBy).HasMaxLength(200);
            x.Property(p => p.SubmittedBy).HasMaxLength(200);
            x.Property(p => p.DispatchedBy).HasMaxLength(200);
            x.Property(p => p.CancelledBy).HasMaxLength(200);
            x.Property(p => p.Note).HasMaxLength(2000);
            // This (TenantId, Id) key is the principal key that transfer lines and dispatches
            // point their composite foreign keys at.
            x.HasAlternateKey(p => new { p.TenantId, p.Id });
            // References are unique per tenant and source store, the same scope as the number
            // sequence rows.
            x.HasIndex(p => new { p.TenantId, p.SourceStoreId, p.Reference }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.Status, p.CreatedAtUtc });
            // Each operation id can be stored at most once per tenant, so a second transfer row
            // carrying the same create, submit, dispatch or cancel id is rejected by the database.
            x.HasIndex(p => new { p.TenantId, p.CreateOperationId }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.SubmitOperationId }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.DispatchOperationId }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.CancelOperationId }).IsUnique();
            // BOTH stores are composite-FK (tenant_id, ...) to (tenant_id, id) with distinct columns.
            x.HasOne<Store>().WithMany().HasForeignKey(p => new { p.TenantId, p.SourceStoreId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            // Restrict means a store cannot be deleted while any transfer names it as source or
            // destination.
            x.HasOne<Store>().WithMany().HasForeignKey(p => new { p.TenantId, p.DestinationStoreId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });

        modelBuilder.Entity<StockTransferLine>(x =>
        {
            // The quantities must satisfy received <= dispatched <= requested. For example,
            // requested 10, dispatched 8 and received 8 is accepted, but received 9 with
            // dispatched 8 fails the check.
            x.ToTable("stock_transfer_lines", t => t.HasCheckConstraint("ck_stock_transfer_line_quantities", "requested_quantity > 0 AND dispatched_quantity >= 0 AND received_quantity >= 0 AND received_quantity <= dispatched_quantity AND dispatched_quantity <= requested_quantity"));
            // Precision (18, 6) allows 12 digits before the decimal point and 6 after it. Using
            // nameof keeps these strings in step with the property names.
            foreach (var q in new[] { nameof(StockTransferLine.RequestedQuantity), nameof(StockTransferLine.DispatchedQuantity), nameof(StockTransferLine.ReceivedQuantity) })
                x.Property(q).HasPrecision(18, 6);
            x.Property(p => p.ProductSnapshot).HasMaxLength(2000);
            x.Property(p => p.Version).IsConcurrencyToken();
            x.HasAlternateKey(p => new { p.TenantId, p.TransferId, p.Id });
            // A product can appear on at most one line of a given transfer.
            x.HasIndex(p => new { p.TenantId, p.TransferId, p.ProductId }).IsUnique();   // 1 line/(tenant,transfer,product)
            x.HasOne<StockTransfer>().WithMany().HasForeignKey(p => new { p.TenantId, p.TransferId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(p => new { p.TenantId, p.ProductId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            // RemainingQuantity gets no column, so SQL queries cannot filter or sort on it.
            x.Ignore(p => p.RemainingQuantity);
        });

        modelBuilder.Entity<StockTransferDispatch>(x =>
        {
            x.ToTable("stock_transfer_dispatches");
            x.Property(p => p.Actor).HasMaxLength(200);
            x.Property(p => p.ContextFingerprint).HasMaxLength(64);
            x.HasAlternateKey(p => new { p.TenantId, p.Id });
            // A transfer can have at most one dispatch row.
            x.HasIndex(p => new { p.TenantId, p.TransferId }).IsUnique();   // ONE dispatch note per transfer
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
            x.HasOne<StockTransfer>().WithMany().HasForeignKey(p => new { p.TenantId, p.TransferId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
