/*
 * Adds the inventory tables to the EF Core model: stock balances, the movements that change them,
 * return disposition allocations, tracking policies with their mutation log, and shortage records.
 * Each entity carries TenantId, and its foreign keys are composite (TenantId, parent id) pairs
 * matched to (TenantId, Id) keys on the parent, so a row can only point at a parent in the same
 * tenant. Every relationship uses Restrict, so a parent row cannot be deleted while inventory rows
 * reference it. Check constraints keep before, after and quantity columns arithmetically
 * consistent inside the database, and each entity gets a query filter on the context's TenantId.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureInventory(ModelBuilder b)
    {
        b.Entity<InventoryBalance>().ToTable("inventory_balances", t =>
        {
            // A balance row can only be stored already initialized and with a ledger sequence of
            // at least 1.
            t.HasCheckConstraint("ck_inventory_balance", "initialized AND ledger_sequence >= 1");
        });
        // Allows at most one balance per store and product within a tenant.
        b.Entity<InventoryBalance>().HasAlternateKey(x => new { x.TenantId, x.StoreId, x.ProductId });
        // This key is the principal that movements and shortages point at through (TenantId,
        // InventoryBalanceId).
        b.Entity<InventoryBalance>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // Using (TenantId, Id) as the principal key means the store must belong to the balance's
        // own tenant.
        b.Entity<InventoryBalance>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryBalance>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // Precision 18 with scale 6 leaves 12 digits before the decimal point and 6 after it.
        b.Entity<InventoryBalance>().Property(x => x.Quantity).HasPrecision(18, 6);
        // EF Core puts the original Version in the UPDATE's WHERE clause and throws
        // DbUpdateConcurrencyException when no row matches; this only catches conflicts if Version
        // changes on every update.
        b.Entity<InventoryBalance>().Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        // The filter reads the context's TenantId each time a query runs, so queries return only
        // rows for the current tenant unless filters are ignored.
        b.Entity<InventoryBalance>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<InventoryMovement>().ToTable("inventory_movements", t =>
        {
            // Opening balances and rebaselines may have a quantity of zero; every other movement
            // type needs a positive quantity.
            t.HasCheckConstraint("ck_inventory_movement_quantity", "(type IN ('OPENING_BALANCE','REBASELINE') AND quantity >= 0) OR (type NOT IN ('OPENING_BALANCE','REBASELINE') AND quantity > 0)");
            // Direction fixes the arithmetic: before 10 with OUT 3 must give after 7, IN 3 must
            // give 13, and NONE is only allowed when sellable stock is not affected and after
            // equals before.
            t.HasCheckConstraint("ck_inventory_movement_effect", "(affects_sellable AND direction='IN' AND after_quantity=before_quantity+quantity) OR (affects_sellable AND direction='OUT' AND after_quantity=before_quantity-quantity) OR (NOT affects_sellable AND direction='NONE' AND after_quantity=before_quantity)");
            // Stock may go below zero only through a sellable OUT of type SALE_OUT or
            // EXCHANGE_SALE_OUT from a POS origin: before 2 with a 5-unit online POS sale gives an
            // accepted -3, but the same OUT from any other origin is rejected.
            t.HasCheckConstraint("ck_inventory_movement_negative_authority", "after_quantity >= 0 OR direction='IN' OR NOT affects_sellable OR (direction='OUT' AND type IN ('SALE_OUT','EXCHANGE_SALE_OUT') AND origin IN ('ONLINE_POS','OFFLINE_POS'))");
        });
        b.Entity<InventoryMovement>().HasOne<InventoryBalance>().WithMany().HasForeignKey(x => new { x.TenantId, x.InventoryBalanceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryMovement>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryMovement>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // This is a second relationship to TenantProduct, through OriginalProductId, kept separate
        // from the ProductId relationship above.
        b.Entity<InventoryMovement>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.OriginalProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // A unique EffectKey per tenant makes a repeated insert of the same effect fail in the
        // database rather than move stock twice.
        b.Entity<InventoryMovement>().HasIndex(x => new { x.TenantId, x.EffectKey }).IsUnique();
        b.Entity<InventoryMovement>().HasIndex(x => new { x.TenantId, x.OperationId });
        b.Entity<InventoryMovement>().HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId, x.CreatedAt });
        b.Entity<InventoryMovement>().HasIndex(x => new { x.TenantId, x.SourceTransactionId, x.SourceType });
        b.Entity<InventoryMovement>().Property(x => x.Quantity).HasPrecision(18, 6);
        b.Entity<InventoryMovement>().Property(x => x.BeforeQuantity).HasPrecision(18, 6);
        b.Entity<InventoryMovement>().Property(x => x.AfterQuantity).HasPrecision(18, 6);
        b.Entity<InventoryMovement>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<ReturnDispositionAllocation>().ToTable("return_disposition_allocations", t =>
        {
            // An allocation must move a positive quantity.
            t.HasCheckConstraint("ck_return_disposition_quantity", "quantity > 0");
        });
        b.Entity<ReturnDispositionAllocation>().HasOne<ReturnTransaction>().WithMany().HasForeignKey(x => new { x.TenantId, x.ReturnTransactionId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // Because the key includes ReturnTransactionId, the return line must belong to the same
        // return transaction that the previous relationship points at.
        b.Entity<ReturnDispositionAllocation>().HasOne<ReturnLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.ReturnTransactionId, x.ReturnLineId }).HasPrincipalKey(x => new { x.TenantId, x.ReturnTransactionId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<ReturnDispositionAllocation>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.OriginalProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<ReturnDispositionAllocation>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.OperationalProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // Only one allocation per return line and disposition; a second split into the same
        // disposition fails.
        b.Entity<ReturnDispositionAllocation>().HasIndex(x => new { x.TenantId, x.ReturnLineId, x.Disposition }).IsUnique();
        b.Entity<ReturnDispositionAllocation>().HasIndex(x => new { x.TenantId, x.OperationalProductId, x.CreatedAt });
        b.Entity<ReturnDispositionAllocation>().Property(x => x.Quantity).HasPrecision(18, 6);
        b.Entity<ReturnDispositionAllocation>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<InventoryTrackingPolicy>().ToTable("inventory_tracking_policies", t =>
        {
            // Scope decides which ids are set: neither for TENANT, store only for STORE, product
            // only for PRODUCT.
            t.HasCheckConstraint("ck_inventory_policy_scope", "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL)");
        });
        b.Entity<InventoryTrackingPolicy>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // This relationship uses the tenant's own key directly, since Tenant is not itself
        // tenant-scoped.
        b.Entity<InventoryTrackingPolicy>().HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryTrackingPolicy>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryTrackingPolicy>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The filtered unique indexes allow at most one tenant-wide policy, one per store and one
        // per product; the filter text is raw SQL and must match the stored scope values.
        b.Entity<InventoryTrackingPolicy>().HasIndex(x => x.TenantId).IsUnique().HasFilter("scope='TENANT'").HasDatabaseName("ux_inventory_tenant_policy");
        b.Entity<InventoryTrackingPolicy>().HasIndex(x => new { x.TenantId, x.StoreId }).IsUnique().HasFilter("scope='STORE'").HasDatabaseName("ux_inventory_store_policy");
        b.Entity<InventoryTrackingPolicy>().HasIndex(x => new { x.TenantId, x.ProductId }).IsUnique().HasFilter("scope='PRODUCT'").HasDatabaseName("ux_inventory_product_policy");
        b.Entity<InventoryTrackingPolicy>().Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        b.Entity<InventoryTrackingPolicy>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<InventoryPolicyMutation>().ToTable("inventory_policy_mutations", t =>
        {
            t.HasCheckConstraint("ck_inventory_policy_mutation_scope", "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL)");
        });
        b.Entity<InventoryPolicyMutation>().HasOne<InventoryTrackingPolicy>().WithMany().HasForeignKey(x => new { x.TenantId, x.PolicyId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // OperationId is unique per tenant, so replaying the same operation cannot log a second
        // mutation.
        b.Entity<InventoryPolicyMutation>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<InventoryPolicyMutation>().HasIndex(x => new { x.TenantId, x.PolicyId, x.CreatedAt });
        // BeforeMode is stored as enum text of up to 40 characters instead of a number.
        b.Entity<InventoryPolicyMutation>().Property(x => x.BeforeMode).HasConversion<string>().HasMaxLength(40);
        // This ToTable call names no table, so it only adds the constraint to the table mapped
        // above.
        b.Entity<InventoryPolicyMutation>().ToTable(t =>
        {
            t.HasCheckConstraint("ck_inventory_policy_before_mode", "before_mode IS NULL OR before_mode IN ('NOT_TRACKED','TRACKED_ADVISORY','TRACKED_ENFORCED')");
        });
        b.Entity<InventoryPolicyMutation>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<InventoryShortage>().ToTable("inventory_shortages", t =>
        {
            // Either the deduction is capped at available stock (before 4, request 10: deducted 4,
            // shortage 6, after 0) or the full request is deducted (deducted 10, shortage 6, after
            // -6); a positive shortage is required either way, so fully covered requests never
            // produce a row.
            t.HasCheckConstraint("ck_inventory_shortage", "requested_quantity > 0 AND deducted_quantity >= 0 AND shortage_quantity > 0 AND ((requested_quantity=deducted_quantity+shortage_quantity AND deducted_quantity <= GREATEST(before_quantity,0) AND after_quantity=before_quantity-deducted_quantity AND after_quantity >= 0) OR (deducted_quantity=requested_quantity AND shortage_quantity=requested_quantity-LEAST(requested_quantity,GREATEST(before_quantity,0)) AND after_quantity=before_quantity-requested_quantity))");
        });
        b.Entity<InventoryShortage>().HasOne<InventoryBalance>().WithMany().HasForeignKey(x => new { x.TenantId, x.InventoryBalanceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryShortage>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryShortage>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // As with movements, a unique EffectKey per tenant blocks recording the same shortage
        // twice.
        b.Entity<InventoryShortage>().HasIndex(x => new { x.TenantId, x.EffectKey }).IsUnique();
        b.Entity<InventoryShortage>().HasIndex(x => new { x.TenantId, x.SourceTransactionId, x.SourceType });
        b.Entity<InventoryShortage>().HasIndex(x => new { x.TenantId, x.StoreId, x.ProductId, x.CreatedAt });
        // The compiler does not check these names, so they must match InventoryShortage's
        // properties exactly.
        foreach (var e in new[] { "RequestedQuantity", "DeductedQuantity", "ShortageQuantity", "BeforeQuantity", "AfterQuantity" })
        {
            b.Entity<InventoryShortage>().Property(e).HasPrecision(18, 6);
        }
        b.Entity<InventoryShortage>().HasQueryFilter(x => x.TenantId == TenantId);
    }
}
