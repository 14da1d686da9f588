/*
 * Maps the receiving area into the EF Core model: uploaded document assets, editable receiving
 * drafts with their lines and lots, recognition jobs, finalized goods receivings with their lines
 * and received lots, per-store number sequences, and mutation logs for drafts and receivings. Each
 * entity exposes a (TenantId, …) alternate key, and every foreign key includes TenantId and points
 * at such a key, so a row can only reference rows of its own tenant. Every entity gets a query
 * filter on the context's TenantId, and every relationship uses Restrict delete. Check constraints
 * enforce state and quantity rules in the database itself.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Runs entirely on the passed ModelBuilder. Entity blocks only add configuration; the
    /// draft-to-receiving link is declared separately after both entities because the two tables
    /// reference each other.
    /// </summary>
    private void ConfigureReceiving(ModelBuilder b)
    {
        b.Entity<DocumentAsset>(t =>
        {
            t.ToTable("document_assets", c =>
            {
                // The digest must be exactly 64 uppercase hexadecimal characters. A lowercase
                // digest is rejected, so values must be upper-cased before saving.
                c.HasCheckConstraint("ck_document_asset_hash", "sha256 ~ '^[0-9A-F]{64}$'");
                c.HasCheckConstraint("ck_document_asset_size", "size_bytes >= 0");
            });
            // This key acts as the principal for the tenant-qualified foreign keys from drafts and
            // recognition jobs.
            t.HasAlternateKey(x => new { x.TenantId, x.Id });
            t.HasOne<Store>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Only one asset per tenant can carry a given CreateOperationId. Repeating a create
            // with the same id violates this index instead of adding a second row.
            t.HasIndex(x => new { x.TenantId, x.CreateOperationId }).IsUnique();
            // Supports lookup by content hash and size. It is not unique, so identical files can
            // still be stored as separate assets.
            t.HasIndex(x => new { x.TenantId, x.Sha256, x.SizeBytes });
            // The version is checked in the WHERE clause of updates and deletes. A concurrent
            // change makes SaveChanges throw DbUpdateConcurrencyException. It is not incremented
            // automatically; the value must be changed on each update.
            t.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            // TenantId is read from this context instance at query time, so rows of other tenants
            // are hidden unless IgnoreQueryFilters is used.
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReceivingDraft>(t =>
        {
            // goods_receiving_id is set exactly when the status is FINALIZED. For example, a
            // FINALIZED draft without a receiving is rejected, and so is a non-finalized draft
            // that has one.
            t.ToTable("receiving_drafts", c => c.HasCheckConstraint("ck_receiving_draft_finalization", "(status='FINALIZED' AND goods_receiving_id IS NOT NULL) OR (status<>'FINALIZED' AND goods_receiving_id IS NULL)"));
            t.HasAlternateKey(x => new { x.TenantId, x.Id });
            // The key that includes the store lets goods receivings reference a draft together
            // with its store. A receiving can therefore only come from a draft of the same store.
            t.HasAlternateKey(x => new { x.TenantId, x.StoreId, x.Id });
            t.HasOne<Store>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<Supplier>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.SupplierId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // The draft's primary asset must be an asset of the same tenant.
            t.HasOne<DocumentAsset>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.PrimaryAssetId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasIndex(x => new { x.TenantId, x.CreateOperationId }).IsUnique();
            // Serves listing a store's drafts filtered by status.
            t.HasIndex(x => new { x.TenantId, x.StoreId, x.Status });
            t.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<RecognitionJob>(t =>
        {
            // completed_at is required for COMPLETED and FAILED and forbidden for PENDING and
            // RUNNING. A status outside these four fails both branches and is rejected.
            t.ToTable("recognition_jobs", c => c.HasCheckConstraint("ck_recognition_completion", "(status IN ('COMPLETED','FAILED') AND completed_at IS NOT NULL) OR (status IN ('PENDING','RUNNING') AND completed_at IS NULL)"));
            t.HasAlternateKey(x => new { x.TenantId, x.Id });
            t.HasOne<ReceivingDraft>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.DraftId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<DocumentAsset>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.AssetId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            // The filter leaves jobs without an apply operation out of the index, so many jobs may
            // have none, while a set value is unique per tenant.
            t.HasIndex(x => new { x.TenantId, x.ApplyOperationId }).IsUnique().HasFilter("apply_operation_id IS NOT NULL");
            // Caps the stored canonical result at 32000 characters.
            t.Property(x => x.CanonicalResult).HasMaxLength(32000);
            t.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReceivingDraftLine>(t =>
        {
            t.ToTable("receiving_draft_lines", c =>
            {
                // Each value may be absent, but zero and negative values are rejected.
                c.HasCheckConstraint("ck_receiving_draft_line_quantity", "(supplier_quantity IS NULL OR supplier_quantity > 0) AND (package_multiplier IS NULL OR package_multiplier > 0)");
                // AND binds tighter than OR, so a sellable quantity, when present, needs a
                // physical quantity and must satisfy 0 <= sellable <= physical. With physical 10,
                // sellable 12 is rejected and 0 is accepted.
                c.HasCheckConstraint("ck_receiving_draft_line_sellable", "accepted_sellable_quantity IS NULL OR accepted_physical_quantity IS NOT NULL AND accepted_sellable_quantity >= 0 AND accepted_sellable_quantity <= accepted_physical_quantity");
            });
            t.HasAlternateKey(x => new { x.TenantId, x.Id });
            t.HasOne<ReceivingDraft>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.DraftId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<SupplierProductMapping>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.MappingId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Two separate links to TenantProduct: HistoricalProductId here and ProductId below.
            // Both must belong to the same tenant.
            t.HasOne<TenantProduct>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.HistoricalProductId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<TenantProduct>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.ProductId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<InventoryTrackingPolicy>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.InventoryPolicyId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // SourceLineKey is unique within a draft, which keeps one line per source line.
            t.HasIndex(x => new { x.TenantId, x.DraftId, x.SourceLineKey }).IsUnique();
            t.HasIndex(x => new { x.TenantId, x.ProductId });
            t.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            // Property names are passed through nameof, so renaming a property also updates the
            // list; the helper receives the whole ModelBuilder.
            Quantities<ReceivingDraftLine>(b, new[] { nameof(ReceivingDraftLine.SupplierQuantity), nameof(ReceivingDraftLine.PackageMultiplier), nameof(ReceivingDraftLine.DocumentMerchandiseQuantity), nameof(ReceivingDraftLine.AcceptedPhysicalQuantity), nameof(ReceivingDraftLine.AcceptedSellableQuantity) });
            Money<ReceivingDraftLine>(b, new[] { nameof(ReceivingDraftLine.NetUnit), nameof(ReceivingDraftLine.NetTotal), nameof(ReceivingDraftLine.VatTotal), nameof(ReceivingDraftLine.BruttoUnit), nameof(ReceivingDraftLine.BruttoTotal), nameof(ReceivingDraftLine.SuggestedRetailBrutto) });
            // Precision 9,6 allows three integer digits and six decimals. For example, a rate of
            // 0.27 is stored as 0.270000.
            t.Property(x => x.VatRate).HasPrecision(9, 6);
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReceivingDraftLot>(t =>
        {
            // A lot must hold a positive quantity; zero-quantity lots are rejected.
            t.ToTable("receiving_draft_lots", c => c.HasCheckConstraint("ck_receiving_draft_lot_quantity", "quantity > 0"));
            t.HasAlternateKey(x => new { x.TenantId, x.Id });
            t.HasOne<ReceivingDraftLine>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.DraftLineId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Precision 18,6 leaves twelve integer digits and six decimals.
            t.Property(x => x.Quantity).HasPrecision(18, 6);
            t.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReceivingNumberSequence>(t =>
        {
            // The alternate key on (TenantId, StoreId) allows one sequence row per store, and its
            // counter never goes below zero.
            t.ToTable("receiving_number_sequences", c => c.HasCheckConstraint("ck_receiving_sequence", "last_value >= 0"));
            t.HasAlternateKey(x => new { x.TenantId, x.StoreId });
            t.HasOne<Store>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<GoodsReceiving>(t =>
        {
            t.ToTable("goods_receivings");
            t.HasAlternateKey(x => new { x.TenantId, x.Id });
            // The key that includes the store is the principal for drafts, received lots and
            // mutations, which tie their store to the receiving's store.
            t.HasAlternateKey(x => new { x.TenantId, x.StoreId, x.Id });
            t.HasOne<Store>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<Supplier>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.SupplierId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Because StoreId is part of the key, the receiving's store must equal its source
            // draft's store.
            t.HasOne<ReceivingDraft>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId, x.SourceDraftId })
                .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // A draft can be finalized into at most one receiving.
            t.HasIndex(x => new { x.TenantId, x.SourceDraftId }).IsUnique();
            // A FinalizationOperationId is unique per tenant, so repeating a finalization with the
            // same id cannot create a second receiving.
            t.HasIndex(x => new { x.TenantId, x.FinalizationOperationId }).IsUnique();
            // Receiving references are unique per store, not across the tenant.
            t.HasIndex(x => new { x.TenantId, x.StoreId, x.Reference }).IsUnique();
            // Only one receiving per supplier, document type and reference key is allowed. Rows
            // without a key are excluded by the filter, so they never collide.
            t.HasIndex(x => new { x.TenantId, x.SupplierId, x.DocumentType, x.DocumentReferenceKey })
                .IsUnique()
                .HasFilter("document_reference_key IS NOT NULL")
                .HasDatabaseName("ux_supplier_document_reference");
            t.HasIndex(x => new { x.TenantId, x.SupplierId, x.FinalizedAtUtc });
            Money<GoodsReceiving>(b, new[] { nameof(GoodsReceiving.NetTotal), nameof(GoodsReceiving.VatTotal), nameof(GoodsReceiving.BruttoTotal), nameof(GoodsReceiving.DrsTotal), nameof(GoodsReceiving.DiscountTotal), nameof(GoodsReceiving.FreightTotal), nameof(GoodsReceiving.OtherChargeTotal) });
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        // This is the reverse of the SourceDraftId link, so draft and receiving point at each
        // other. With Restrict on both sides, neither row can be deleted while the other refers to
        // it.
        b.Entity<ReceivingDraft>()
            .HasOne<GoodsReceiving>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.StoreId, x.GoodsReceivingId })
            .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);

        b.Entity<GoodsReceivingLine>(t =>
        {
            // By precedence, MERCHANDISE lines need a product, a mapping and a non-negative
            // sellable quantity. Other classifications are not checked here.
            t.ToTable("goods_receiving_lines", c => c.HasCheckConstraint("ck_goods_receiving_line_merchandise", "classification<>'MERCHANDISE' OR product_id IS NOT NULL AND mapping_id IS NOT NULL AND accepted_sellable_quantity >= 0"));
            // The key includes ReceivingId so a received lot can require its line to belong to the
            // lot's own receiving.
            t.HasAlternateKey(x => new { x.TenantId, x.ReceivingId, x.Id });
            t.HasOne<GoodsReceiving>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.ReceivingId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<ReceivingDraftLine>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.SourceDraftLineId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<SupplierProductMapping>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.MappingId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<TenantProduct>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.HistoricalProductId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<TenantProduct>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.ProductId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Each draft line appears at most once per receiving.
            t.HasIndex(x => new { x.TenantId, x.ReceivingId, x.SourceDraftLineId }).IsUnique();
            t.HasIndex(x => new { x.TenantId, x.ProductId, x.ReceivingId });
            Quantities<GoodsReceivingLine>(b, new[] { nameof(GoodsReceivingLine.SupplierQuantity), nameof(GoodsReceivingLine.PackageMultiplier), nameof(GoodsReceivingLine.DocumentQuantity), nameof(GoodsReceivingLine.AcceptedPhysicalQuantity), nameof(GoodsReceivingLine.AcceptedSellableQuantity) });
            Money<GoodsReceivingLine>(b, new[] { nameof(GoodsReceivingLine.NetUnit), nameof(GoodsReceivingLine.NetTotal), nameof(GoodsReceivingLine.VatTotal), nameof(GoodsReceivingLine.BruttoUnit), nameof(GoodsReceivingLine.BruttoTotal), nameof(GoodsReceivingLine.SuggestedRetailBrutto) });
            t.Property(x => x.VatRate).HasPrecision(9, 6);
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReceivedLot>(t =>
        {
            // With received 10, remaining may range from 0 to 10; 11 or a negative value is
            // rejected, and received must be positive.
            t.ToTable("received_lots", c => c.HasCheckConstraint("ck_received_lot_quantity", "received_quantity > 0 AND remaining_quantity >= 0 AND remaining_quantity <= received_quantity"));
            t.HasAlternateKey(x => new { x.TenantId, x.Id });
            t.HasOne<Store>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<TenantProduct>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.ProductId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // The lot's store must match the receiving's store, because StoreId is part of this
            // key.
            t.HasOne<GoodsReceiving>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId, x.ReceivingId })
                .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Sharing ReceivingId with the link above forces the lot's line to come from that same
            // receiving.
            t.HasOne<GoodsReceivingLine>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.ReceivingId, x.ReceivingLineId })
                .HasPrincipalKey(x => new { x.TenantId, x.ReceivingId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            t.HasOne<Supplier>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.SupplierId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // Ordered for per-store expiry lookups, narrowed by product and status.
            t.HasIndex(x => new { x.TenantId, x.StoreId, x.ExpiryDate, x.ProductId, x.Status });
            // Supports tracing supplier lot numbers per product. It is not unique.
            t.HasIndex(x => new { x.TenantId, x.SupplierId, x.ProductId, x.SupplierLotNumber });
            t.Property(x => x.ReceivedQuantity).HasPrecision(18, 6);
            t.Property(x => x.RemainingQuantity).HasPrecision(18, 6);
            t.Property(x => x.Version).HasDefaultValue(1L).IsConcurrencyToken();
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReceivingMutation>(t =>
        {
            t.ToTable("receiving_mutations");
            // Mutation rows carry no Version token and no alternate key; each row is tied to a
            // receiving in the same store.
            t.HasOne<GoodsReceiving>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.StoreId, x.ReceivingId })
                .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // A given OperationId can be recorded only once per tenant.
            t.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });

        b.Entity<ReceivingDraftMutation>(t =>
        {
            t.ToTable("receiving_draft_mutations");
            t.HasOne<ReceivingDraft>().WithMany()
                .HasForeignKey(x => new { x.TenantId, x.DraftId })
                .HasPrincipalKey(x => new { x.TenantId, x.Id })
                .OnDelete(DeleteBehavior.Restrict);
            // As for receivings, a draft mutation's OperationId is unique per tenant.
            t.HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
            // Orders a draft's mutations by OccurredAt for timeline reads.
            t.HasIndex(x => new { x.TenantId, x.DraftId, x.OccurredAt });
            t.HasQueryFilter(x => x.TenantId == TenantId);
        });
    }
}
