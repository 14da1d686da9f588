/*
 * Maps peripheral device bindings, their mutation records and peripheral operations into the EF
 * Core model. Mutations and operations reference a binding through tenant, store, terminal and
 * binding id, so a referenced binding must belong to the same terminal. All three entities are
 * filtered to the context's current tenant.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigurePeripherals(ModelBuilder b)
    {
        b.Entity<TerminalDeviceBinding>().ToTable("terminal_device_bindings");
        // This composite key is the principal that other rows reference, which keeps each
        // reference inside one tenant, store and terminal.
        b.Entity<TerminalDeviceBinding>().HasAlternateKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id });
        b.Entity<TerminalDeviceBinding>().HasOne<Terminal>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The dependency reuses the binding's own tenant, store and terminal columns, so a cash
        // drawer can only depend on a binding of the same terminal, and Restrict blocks deleting
        // that binding while it is referenced.
        b.Entity<TerminalDeviceBinding>().HasOne<TerminalDeviceBinding>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId, Id = x.DependencyBindingId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // At most one binding per role on each terminal, so a second receipt printer on the same
        // terminal fails the insert.
        b.Entity<TerminalDeviceBinding>().HasIndex(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Role }).IsUnique();
        // Repeating a create with the same operation id violates this index instead of adding a
        // second binding.
        b.Entity<TerminalDeviceBinding>().HasIndex(x => new { x.TenantId, x.CreateOperationId }).IsUnique();
        b.Entity<TerminalDeviceBinding>().ToTable(t =>
        {
            // Each role allows exactly one adapter type, so a BARCODE_SCANNER row with
            // WINDOWS_PRINT_QUEUE is rejected.
            t.HasCheckConstraint("ck_device_binding_role_adapter",
                "(role IN ('RECEIPT_PRINTER','LABEL_PRINTER') AND adapter_type = 'WINDOWS_PRINT_QUEUE') OR " +
                "(role = 'BARCODE_SCANNER' AND adapter_type = 'HID_KEYBOARD') OR " +
                "(role = 'CASH_DRAWER' AND adapter_type = 'RECEIPT_PRINTER_DRAWER') OR " +
                "(role IN ('PAYMENT_TERMINAL','CUSTOMER_DISPLAY') AND adapter_type = 'DEFERRED')");
            // Cash drawers must name a dependency, and every other role must leave it null.
            t.HasCheckConstraint("ck_device_binding_dependency", "(role = 'CASH_DRAWER' AND dependency_binding_id IS NOT NULL) OR (role <> 'CASH_DRAWER' AND dependency_binding_id IS NULL)");
        });
        b.Entity<TerminalDeviceBinding>().Property(x => x.LocalIdentifier).HasMaxLength(500);
        b.Entity<TerminalDeviceBinding>().Property(x => x.FriendlyName).HasMaxLength(256);
        b.Entity<TerminalDeviceBinding>().Property(x => x.Profile).HasMaxLength(100);
        // An update whose Version no longer matches the stored row fails as a concurrency conflict
        // instead of overwriting it.
        b.Entity<TerminalDeviceBinding>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<TerminalDeviceBinding>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<DeviceBindingMutation>().ToTable("device_binding_mutations");
        b.Entity<DeviceBindingMutation>().HasOne<TerminalDeviceBinding>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.BindingId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<DeviceBindingMutation>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<DeviceBindingMutation>().Property(x => x.Evidence).HasMaxLength(2000);
        b.Entity<DeviceBindingMutation>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<PeripheralOperation>().ToTable("peripheral_operations");
        b.Entity<PeripheralOperation>().HasOne<TerminalDeviceBinding>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId, Id = x.BindingId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PeripheralOperation>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        // Allows at most one automatic drawer opening and one automatic receipt print per sale,
        // and leaves other kinds and sale-less operations unrestricted.
        b.Entity<PeripheralOperation>().HasIndex(x => new { x.TenantId, x.SaleId, x.Kind }).IsUnique().HasFilter("sale_id IS NOT NULL AND kind IN ('AUTO_CASH_DRAWER','AUTO_RECEIPT_PRINT')").HasDatabaseName("ux_sale_automatic_peripheral_action");
        b.Entity<PeripheralOperation>().Property(x => x.TargetSnapshot).HasMaxLength(500);
        b.Entity<PeripheralOperation>().Property(x => x.Error).HasMaxLength(2000);
        b.Entity<PeripheralOperation>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<PeripheralOperation>().HasQueryFilter(x => x.TenantId == TenantId);
    }
}
