/*
 * Configures the EF Core model for stock transfer dispatches, receipts, lot allocations and
 * mutations, for supplier and supplier-mapping mutations, and for web order lines and
 * reservations, largely through database check constraints, unique indexes and composite foreign
 * keys. Each relationship targets a principal key that starts with TenantId, so a row can only
 * reference a parent in the same tenant, and deletes are restricted. A first loop then snake-cases
 * every table name and pins four enum columns to fixed names. A second loop adds IN-list checks
 * built from enum member names, and it must come after the first because the constraint names read
 * the already renamed tables.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Both closing loops walk every entity type registered in the model at the time of the call,
    /// not only the entities configured in this method.
    /// </summary>
    private void ConfigureTransferWebAndSupplierChecks(ModelBuilder modelBuilder)
    {
        modelBuilder.Entity<StockTransferDispatchLine>(x =>
        {
            // The check rejects zero and negative quantities in the database itself, and precision
            // 18,6 allows 12 integer digits and 6 decimal places.
            x.ToTable("stock_transfer_dispatch_lines", t =>
                t.HasCheckConstraint("ck_stock_transfer_dispatch_line_quantity", "quantity > 0"));
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            // The unique index lets a transfer line appear at most once per dispatch within a
            // tenant.
            x.HasIndex(p => new { p.TenantId, p.DispatchId, p.TransferLineId }).IsUnique();
            x.HasOne<StockTransferDispatch>().WithMany().HasForeignKey(p => new { p.TenantId, p.DispatchId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            // Including TransferId in the key means the referenced line must belong to the same
            // transfer that this row names, not just exist in the tenant.
            x.HasOne<StockTransferLine>().WithMany().HasForeignKey(p => new { p.TenantId, p.TransferId, p.TransferLineId })
                .HasPrincipalKey(p => new { p.TenantId, p.TransferId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<InventoryMovement>().WithMany().HasForeignKey(p => new { p.TenantId, p.InventoryMovementId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<StockTransferReceipt>(x =>
        {
            x.ToTable("stock_transfer_receipts");
            x.Property(p => p.Actor).HasMaxLength(200);
            x.Property(p => p.ContextFingerprint).HasMaxLength(64);
            x.Property(p => p.Note).HasMaxLength(2000);
            // This alternate key on TenantId and Id is the principal key that receipt lines point
            // to below.
            x.HasAlternateKey(p => new { p.TenantId, p.Id });
            // The unique key on OperationId stops a repeated operation from inserting a second
            // receipt for the same tenant.
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.TransferId, p.OccurredAtUtc });
            x.HasOne<StockTransfer>().WithMany().HasForeignKey(p => new { p.TenantId, p.TransferId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<StockTransferReceiptLine>(x =>
        {
            x.ToTable("stock_transfer_receipt_lines", t =>
                t.HasCheckConstraint("ck_stock_transfer_receipt_line_quantity", "quantity > 0"));
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            x.HasIndex(p => new { p.TenantId, p.ReceiptId, p.TransferLineId }).IsUnique();
            // The receipt reference is tenant-scoped, so it can only match a receipt whose
            // TenantId equals this row's TenantId.
            x.HasOne<StockTransferReceipt>().WithMany().HasForeignKey(p => new { p.TenantId, p.ReceiptId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<StockTransferLine>().WithMany().HasForeignKey(p => new { p.TenantId, p.TransferId, p.TransferLineId })
                .HasPrincipalKey(p => new { p.TenantId, p.TransferId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<InventoryMovement>().WithMany().HasForeignKey(p => new { p.TenantId, p.InventoryMovementId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<StockTransferLotAllocation>(x =>
        {
            x.ToTable("stock_transfer_lot_allocations", t => t.HasCheckConstraint("ck_stock_transfer_lot_quantity", "quantity > 0"));
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            x.Property(p => p.SupplierLotNumber).HasMaxLength(256);
            // Unlike the dispatch and receipt line indexes, this one is not unique, so several
            // allocations may share the same event, line and source lot.
            x.HasIndex(p => new { p.TenantId, p.EventType, p.EventId, p.TransferLineId, p.SourceLotId });
            x.HasOne<StockTransferLine>().WithMany().HasForeignKey(p => new { p.TenantId, p.TransferId, p.TransferLineId })
                .HasPrincipalKey(p => new { p.TenantId, p.TransferId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<InventoryLot>().WithMany().HasForeignKey(p => new { p.TenantId, p.SourceLotId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        modelBuilder.Entity<StockTransferMutation>(x =>
        {
            x.ToTable("stock_transfer_mutations");
            x.Property(p => p.Actor).HasMaxLength(200);
            x.Property(p => p.ContextFingerprint).HasMaxLength(64);
            x.Property(p => p.Evidence).HasMaxLength(2000);
            // Action is part of the unique key, so one operation id can record several mutations
            // as long as each has a different action.
            x.HasIndex(p => new { p.TenantId, p.OperationId, p.Action }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.TransferId, p.OccurredAtUtc });
            x.HasOne<StockTransfer>().WithMany().HasForeignKey(p => new { p.TenantId, p.TransferId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        // Only the three uppercase role literals pass the check, so any other value or casing is
        // rejected on insert.
        modelBuilder.Entity<SupplierMutation>(x => x.ToTable("supplier_mutations", t => t.HasCheckConstraint("ck_supplier_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')")));
        modelBuilder.Entity<SupplierProductMapping>(x => x.ToTable("supplier_product_mappings", t => {
            // ACTIVE and REVIEW_REQUIRED require valid_until and retire_operation_id to be null,
            // while RETIRED requires both to be set. For example, a RETIRED row with a null
            // valid_until fails, and any other status string matches no branch.
            t.HasCheckConstraint("ck_supplier_mapping_validity", "(status='ACTIVE' AND valid_until IS NULL AND retire_operation_id IS NULL) OR (status='RETIRED' AND valid_until IS NOT NULL AND retire_operation_id IS NOT NULL) OR (status='REVIEW_REQUIRED' AND valid_until IS NULL AND retire_operation_id IS NULL)");
            // A row with is_preferred true passes only when its status is ACTIVE.
            t.HasCheckConstraint("ck_supplier_mapping_preferred", "NOT is_preferred OR status='ACTIVE'");
            // Null passes this check, but zero does not.
            t.HasCheckConstraint("ck_supplier_mapping_amount", "amount_evidence IS NULL OR amount_evidence > 0");
            t.HasCheckConstraint("ck_supplier_mapping_multiplier", "package_multiplier IS NULL OR package_multiplier > 0");
        }));
        modelBuilder.Entity<SupplierMappingMutation>(x => x.ToTable("supplier_mapping_mutations", t => t.HasCheckConstraint("ck_supplier_mapping_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')")));
        // vat_rate is bounded to the range 0 to 1 inclusive, so 0.23 passes and 23 fails.
        modelBuilder.Entity<WebOrderLine>(x => x.ToTable("web_order_lines", t => t.HasCheckConstraint("ck_web_order_line_values", "quantity > 0 AND package_quantity > 0 AND unit_price_brutto >= 0 AND vat_rate >= 0 AND vat_rate <= 1 AND drs_unit_fee >= 0 AND drs_quantity >= 0 AND line_total_brutto >= 0")));
        modelBuilder.Entity<WebInventoryReservation>(x => x.ToTable("web_inventory_reservations", t => t.HasCheckConstraint("ck_web_reservation_quantity", "quantity > 0")));
        // Each enum member name is quoted and the names are joined with a comma and a space. For
        // example, members A and B give 'A', 'B', so the checks hold only where the column stores
        // names as text.
        var statusValues = string.Join(", ", Enum.GetValues<StockTransferStatus>().Select(v => $"'{v}'"));
        var actionValues = string.Join(", ", Enum.GetValues<StockTransferMutationAction>().Select(v => $"'{v}'"));
        var lotEventValues = string.Join(", ", Enum.GetValues<StockTransferLotEventType>().Select(v => $"'{v}'"));
        var inventoryMovementSourceValues = string.Join(", ", Enum.GetValues<InventorySourceType>().Select(v => $"'{v}'"));
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // The null-forgiving operator assumes every entity type in the model has a table name.
            entity.SetTableName(ToSnakeCase(entity.GetTableName()!));
            if (entity.ClrType == typeof(StockTransfer))
            {
                // Single throws if no enum-typed property named Status exists, or if more than one
                // does, so renaming the property or changing its type stops model building.
                entity.GetProperties().Where(p => p.ClrType == typeof(StockTransferStatus))
                    .Single(p => p.Name == nameof(StockTransfer.Status))
                    .SetColumnName("status");
            }
            if (entity.ClrType == typeof(StockTransferMutation))
            {
                entity.GetProperties().Where(p => p.ClrType == typeof(StockTransferMutationAction))
                    .Single(p => p.Name == nameof(StockTransferMutation.Action))
                    .SetColumnName("action");
            }
            if (entity.ClrType == typeof(StockTransferLotAllocation))
            {
                entity.GetProperties().Where(p => p.ClrType == typeof(StockTransferLotEventType))
                    .Single(p => p.Name == nameof(StockTransferLotAllocation.EventType))
                    .SetColumnName("event_type");
            }
            if (entity.ClrType == typeof(InventoryMovement))
            {
                entity.GetProperties()
                    .Where(p => p.ClrType == typeof(InventorySourceType))
                    .Single(p => p.Name == nameof(InventoryMovement.SourceType))
                    .SetColumnName("source_type");
            }
        }
        // This loop runs only after the renaming loop has finished, so entity.GetTableName() below
        // already returns the snake-cased name.
        foreach (var entity in modelBuilder.Model.GetEntityTypes())
        {
            // The constraint name uses the raw property name, while the expression uses
            // ToSnakeCase(name). That expression must match the column names set in the first
            // loop, such as status or event_type.
            void AddCheck(string name, string values)
                => modelBuilder.Entity(entity.ClrType).ToTable(t =>
                    t.HasCheckConstraint("ck_" + entity.GetTableName() + "_" + name, ToSnakeCase(name) + " IN (" + values + ")"));
            if (entity.ClrType == typeof(StockTransfer)) AddCheck(nameof(StockTransfer.Status), statusValues);
            if (entity.ClrType == typeof(StockTransferMutation)) AddCheck(nameof(StockTransferMutation.Action), actionValues);
            if (entity.ClrType == typeof(StockTransferLotAllocation))
            {
                AddCheck(nameof(StockTransferLotAllocation.EventType), lotEventValues);
            }
            // SourceType gets the same IN-list check over InventorySourceType names, on the
            // source_type column named in the first loop.
            if (entity.ClrType == typeof(InventoryMovement)) AddCheck(nameof(InventoryMovement.SourceType), inventoryMovementSourceValues);
        }
    }
}
