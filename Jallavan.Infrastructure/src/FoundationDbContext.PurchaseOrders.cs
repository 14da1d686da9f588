/*
 * Maps the purchase-order tables into the EF Core model: orders, order lines, per-store number
 * sequences, mutations, line fulfillments, receiving entitlements, receiving allocations and draft
 * allocation proposals. Every relationship pairs TenantId with the target id through a composite
 * principal key, and every entity gets a query filter on the context's TenantId, so rows can
 * neither be read across tenants nor point at another tenant's rows. Check constraints put
 * quantity, price and status rules in the database as well. Quantity and money columns are passed
 * by name to PoQty and PoMoney.
 */
using System;
using System.Security.Cryptography;
using Microsoft.Data.Sqlite;
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigurePurchaseOrders(ModelBuilder b)
    {
        // AND binds tighter than OR, so this reads as: status DRAFT or READY, or else all four
        // submit columns set. For example, an order with any other status and a null reference is
        // rejected on write.
        b.Entity<PurchaseOrder>().ToTable("purchase_orders", t => t.HasCheckConstraint("ck_purchase_order_submitted",
            "status IN ('DRAFT','READY') OR submit_operation_id IS NOT NULL AND submitted_at_utc IS NOT NULL AND reference IS NOT NULL AND sequence IS NOT NULL"));
        // This wider key lets receiving allocations reference an order by tenant, store, supplier
        // and id together. Because of that, an allocation's StoreId and SupplierId must match the
        // order's.
        b.Entity<PurchaseOrder>().HasAlternateKey(x => new { x.TenantId, x.StoreId, x.SupplierId, x.Id });
        // This key is the principal for lines, mutations and other rows that reference an order
        // only by tenant and id.
        b.Entity<PurchaseOrder>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // Restrict means a store, supplier or advisory cannot be deleted while an order still
        // references it.
        b.Entity<PurchaseOrder>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrder>().HasOne<Supplier>().WithMany().HasForeignKey(x => new { x.TenantId, x.SupplierId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrder>().HasOne<CommercialAdvisory>().WithMany().HasForeignKey(x => new { x.TenantId, x.SourceAdvisoryId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The filter lets any number of orders without a reference coexist. The check constraint
        // above requires a reference on submitted orders, so those must be unique per tenant and
        // store.
        b.Entity<PurchaseOrder>().HasIndex(x => new { x.TenantId, x.StoreId, x.Reference }).IsUnique().HasFilter("reference IS NOT NULL").HasDatabaseName("ux_purchase_order_reference");
        // A second order created with the same operation id in the same tenant fails on this
        // unique index.
        b.Entity<PurchaseOrder>().HasIndex(x => new { x.TenantId, x.CreateOperationId }).IsUnique();
        // This index is filtered so that unsubmitted orders, whose submit operation id is null, do
        // not collide with each other.
        b.Entity<PurchaseOrder>().HasIndex(x => new { x.TenantId, x.SubmitOperationId }).IsUnique().HasFilter("submit_operation_id IS NOT NULL");
        // TenantId leads each index because the query filter always adds an equality on it.
        b.Entity<PurchaseOrder>().HasIndex(x => new { x.TenantId, x.SupplierId, x.Status }).HasDatabaseName("ix_purchase_order_supplier_open");
        b.Entity<PurchaseOrder>().HasIndex(x => new { x.TenantId, x.StoreId, x.ExpectedDeliveryDate, x.Status }).HasDatabaseName("ix_purchase_order_expected_delivery");
        b.Entity<PurchaseOrder>().HasIndex(x => new { x.TenantId, x.SupplierExternalReference }).HasDatabaseName("ix_purchase_order_external_reference");
        // Precision (18, 6) allows up to 12 integer digits and 6 decimals.
        b.Entity<PurchaseOrder>().Property(x => x.ShortfallQuantityAtClose).HasPrecision(18, 6);
        // EF puts the original Version in the WHERE clause of updates and deletes. If another
        // writer changed the row, no rows match and SaveChanges throws
        // DbUpdateConcurrencyException.
        b.Entity<PurchaseOrder>().Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        // EF reads the context instance's TenantId each time a query runs. Getting rows outside
        // the tenant needs IgnoreQueryFilters.
        b.Entity<PurchaseOrder>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<PurchaseOrderLine>().ToTable("purchase_order_lines", t =>
        {
            // A package multiplier may be null; when it is set, it must be positive like both
            // quantities.
            t.HasCheckConstraint("ck_purchase_order_line_quantity", "supplier_order_quantity > 0 AND ordered_merchandise_quantity > 0 AND (package_multiplier IS NULL OR package_multiplier > 0)");
            // The VAT rate is a fraction, so 23 percent is stored as 0.23. A value of 23 fails
            // this check.
            t.HasCheckConstraint("ck_purchase_order_line_price", "(expected_net_unit IS NULL OR expected_net_unit >= 0) AND (expected_brutto_unit IS NULL OR expected_brutto_unit >= 0) AND (expected_vat_rate IS NULL OR expected_vat_rate BETWEEN 0 AND 1)");
            // HISTORICAL_RECEIVING requires a source receiving line, and UNKNOWN requires all
            // three expected prices to be null. If price_source is null, both comparisons yield
            // NULL and the check passes, because SQL rejects only a false result.
            t.HasCheckConstraint("ck_purchase_order_line_source", "(price_source <> 'HISTORICAL_RECEIVING' OR price_source_receiving_line_id IS NOT NULL) AND (price_source <> 'UNKNOWN' OR expected_net_unit IS NULL AND expected_vat_rate IS NULL AND expected_brutto_unit IS NULL)");
        });
        b.Entity<PurchaseOrderLine>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // Fulfillments, receiving allocations and draft proposals reference a line through this
        // key. Their PurchaseOrderId must therefore equal the line's own order.
        b.Entity<PurchaseOrderLine>().HasAlternateKey(x => new { x.TenantId, x.PurchaseOrderId, x.Id });
        // Deleting an order cascades to its lines. A line still referenced by a receiving
        // allocation, which uses Restrict, blocks that delete.
        b.Entity<PurchaseOrderLine>().HasOne<PurchaseOrder>().WithMany().HasForeignKey(x => new { x.TenantId, x.PurchaseOrderId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        b.Entity<PurchaseOrderLine>().HasOne<Supplier>().WithMany().HasForeignKey(x => new { x.TenantId, x.SupplierId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrderLine>().HasOne<SupplierProductMapping>().WithMany().HasForeignKey(x => new { x.TenantId, x.MappingId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // A line points at a product twice, through HistoricalProductId and ProductId, and both
        // links use Restrict.
        b.Entity<PurchaseOrderLine>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.HistoricalProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrderLine>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrderLine>().HasOne<GoodsReceivingLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.PriceSourceReceivingLineId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The nameof arguments keep these string property names compile-checked when properties
        // are renamed.
        PoQty<PurchaseOrderLine>(b, nameof(PurchaseOrderLine.SupplierOrderQuantity), nameof(PurchaseOrderLine.PackageMultiplier), nameof(PurchaseOrderLine.OrderedMerchandiseQuantity));
        PoMoney<PurchaseOrderLine>(b, nameof(PurchaseOrderLine.ExpectedNetUnit), nameof(PurchaseOrderLine.ExpectedBruttoUnit));
        b.Entity<PurchaseOrderLine>().Property(x => x.ExpectedVatRate).HasPrecision(9, 6);
        b.Entity<PurchaseOrderLine>().Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        b.Entity<PurchaseOrderLine>().HasIndex(x => new { x.TenantId, x.ProductId, x.PurchaseOrderId }).HasDatabaseName("ix_purchase_order_product");
        b.Entity<PurchaseOrderLine>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<PurchaseOrderNumberSequence>().ToTable("purchase_order_number_sequences");
        // Each store of a tenant has at most one sequence row.
        b.Entity<PurchaseOrderNumberSequence>().HasIndex(x => new { x.TenantId, x.StoreId }).IsUnique();
        b.Entity<PurchaseOrderNumberSequence>().HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrderNumberSequence>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<PurchaseOrderMutation>().ToTable("purchase_order_mutations");
        b.Entity<PurchaseOrderMutation>().HasOne<PurchaseOrder>().WithMany().HasForeignKey(x => new { x.TenantId, x.PurchaseOrderId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        // A mutation is removed when either its order or its line is deleted.
        b.Entity<PurchaseOrderMutation>().HasOne<PurchaseOrderLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.PurchaseOrderLineId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        // Reusing an operation id within a tenant fails on this unique index.
        b.Entity<PurchaseOrderMutation>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<PurchaseOrderMutation>().HasQueryFilter(x => x.TenantId == TenantId);

        // Received may reach but not exceed the original quantity. For example, with 10 ordered,
        // 10 is accepted and 10.5 is rejected.
        b.Entity<PurchaseOrderLineFulfillment>().ToTable("purchase_order_line_fulfillments", t => t.HasCheckConstraint("ck_po_fulfillment", "original_ordered_quantity > 0 AND received_quantity >= 0 AND received_quantity <= original_ordered_quantity"));
        // This key allows one fulfillment row per order line.
        b.Entity<PurchaseOrderLineFulfillment>().HasAlternateKey(x => new { x.TenantId, x.PurchaseOrderLineId });
        // The shared PurchaseOrderId column forces the fulfillment's order to be the line's order.
        b.Entity<PurchaseOrderLineFulfillment>().HasOne<PurchaseOrderLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.PurchaseOrderId, x.PurchaseOrderLineId }).HasPrincipalKey(x => new { x.TenantId, x.PurchaseOrderId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        PoQty<PurchaseOrderLineFulfillment>(b, nameof(PurchaseOrderLineFulfillment.OriginalOrderedQuantity), nameof(PurchaseOrderLineFulfillment.ReceivedQuantity));
        b.Entity<PurchaseOrderLineFulfillment>().Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        b.Entity<PurchaseOrderLineFulfillment>().HasIndex(x => new { x.TenantId, x.PurchaseOrderId, x.ReceivedQuantity });
        b.Entity<PurchaseOrderLineFulfillment>().HasQueryFilter(x => x.TenantId == TenantId);

        // Allocated may reach but not exceed the original allocatable quantity, and the original
        // must be positive.
        b.Entity<ReceivingLineAllocationEntitlement>().ToTable("receiving_line_allocation_entitlements", t => t.HasCheckConstraint("ck_receiving_allocation_entitlement", "original_allocatable_quantity > 0 AND allocated_quantity >= 0 AND allocated_quantity <= original_allocatable_quantity"));
        // This key allows one entitlement per goods receiving line.
        b.Entity<ReceivingLineAllocationEntitlement>().HasAlternateKey(x => new { x.TenantId, x.GoodsReceivingLineId });
        // The receiving line's ReceivingId column is matched to this row's GoodsReceivingId, so
        // the entitlement's receiving must own that line.
        b.Entity<ReceivingLineAllocationEntitlement>().HasOne<GoodsReceivingLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.GoodsReceivingId, x.GoodsReceivingLineId }).HasPrincipalKey(x => new { x.TenantId, x.ReceivingId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        PoQty<ReceivingLineAllocationEntitlement>(b, nameof(ReceivingLineAllocationEntitlement.OriginalAllocatableQuantity), nameof(ReceivingLineAllocationEntitlement.AllocatedQuantity));
        b.Entity<ReceivingLineAllocationEntitlement>().Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        b.Entity<ReceivingLineAllocationEntitlement>().HasQueryFilter(x => x.TenantId == TenantId);

        b.Entity<PurchaseOrderReceivingAllocation>().ToTable("purchase_order_receiving_allocations", t => t.HasCheckConstraint("ck_po_receiving_allocation_quantity", "quantity > 0"));
        // StoreId and SupplierId are shared with the goods receiving link below, so the order and
        // the receiving must belong to the same store and supplier.
        b.Entity<PurchaseOrderReceivingAllocation>().HasOne<PurchaseOrder>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.SupplierId, x.PurchaseOrderId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.SupplierId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // PurchaseOrderId is shared with the order link, which forces the line to belong to that
        // order.
        b.Entity<PurchaseOrderReceivingAllocation>().HasOne<PurchaseOrderLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.PurchaseOrderId, x.PurchaseOrderLineId }).HasPrincipalKey(x => new { x.TenantId, x.PurchaseOrderId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrderReceivingAllocation>().HasOne<GoodsReceiving>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.SupplierId, x.GoodsReceivingId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.SupplierId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // GoodsReceivingId is shared with the receiving link, which forces the receiving line to
        // belong to that receiving.
        b.Entity<PurchaseOrderReceivingAllocation>().HasOne<GoodsReceivingLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.GoodsReceivingId, x.GoodsReceivingLineId }).HasPrincipalKey(x => new { x.TenantId, x.ReceivingId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<PurchaseOrderReceivingAllocation>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // A repeated operation id in the same tenant cannot record a second allocation.
        b.Entity<PurchaseOrderReceivingAllocation>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<PurchaseOrderReceivingAllocation>().HasIndex(x => new { x.TenantId, x.PurchaseOrderLineId });
        b.Entity<PurchaseOrderReceivingAllocation>().HasIndex(x => new { x.TenantId, x.GoodsReceivingLineId });
        b.Entity<PurchaseOrderReceivingAllocation>().Property(x => x.Quantity).HasPrecision(18, 6);
        b.Entity<PurchaseOrderReceivingAllocation>().HasQueryFilter(x => x.TenantId == TenantId);

        // Only positive proposed quantities are stored.
        b.Entity<ReceivingDraftPurchaseOrderAllocation>().ToTable("receiving_draft_purchase_order_allocations", t => t.HasCheckConstraint("ck_receiving_draft_po_proposal", "proposed_quantity > 0"));
        b.Entity<ReceivingDraftPurchaseOrderAllocation>().HasOne<ReceivingDraft>().WithMany().HasForeignKey(x => new { x.TenantId, x.ReceivingDraftId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        b.Entity<ReceivingDraftPurchaseOrderAllocation>().HasOne<ReceivingDraftLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.ReceivingDraftLineId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        // Deleting the order line removes its draft proposals, as do deleting the draft or the
        // draft line.
        b.Entity<ReceivingDraftPurchaseOrderAllocation>().HasOne<PurchaseOrderLine>().WithMany().HasForeignKey(x => new { x.TenantId, x.PurchaseOrderId, x.PurchaseOrderLineId }).HasPrincipalKey(x => new { x.TenantId, x.PurchaseOrderId, x.Id }).OnDelete(DeleteBehavior.Cascade);
        // One operation may propose quantities for several lines but only one per line.
        b.Entity<ReceivingDraftPurchaseOrderAllocation>().HasIndex(x => new { x.TenantId, x.OperationId, x.PurchaseOrderLineId }).IsUnique();
        b.Entity<ReceivingDraftPurchaseOrderAllocation>().Property(x => x.ProposedQuantity).HasPrecision(18, 6);
        b.Entity<ReceivingDraftPurchaseOrderAllocation>().HasQueryFilter(x => x.TenantId == TenantId);
    }
}
