using Microsoft.EntityFrameworkCore;
using System.Text.Json;
using Jallavan.Domain;
using Jallavan.Application.Persistence;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext(DbContextOptions<FoundationDbContext> options) : DbContext(options)
{
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<AdministrativeSession> AdministrativeSessions => Set<AdministrativeSession>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<StoreFeatureOverride> StoreFeatureOverrides => Set<StoreFeatureOverride>();
    public DbSet<TenantProduct> Products => Set<TenantProduct>();
    public DbSet<ProductBarcode> Barcodes => Set<ProductBarcode>();
    public DbSet<LegacyIdentifier> LegacyIdentifiers => Set<LegacyIdentifier>();
    public DbSet<TenantFeature> TenantFeatures => Set<TenantFeature>();
    public DbSet<GlobalProduct> GlobalProducts => Set<GlobalProduct>();
    public DbSet<GlobalBarcode> GlobalBarcodes => Set<GlobalBarcode>();
    public DbSet<GlobalProductObservation> GlobalProductObservations => Set<GlobalProductObservation>();
    public DbSet<GlobalCanonicalAttribute> GlobalCanonicalAttributes => Set<GlobalCanonicalAttribute>();
    public DbSet<TenantCategory> Categories => Set<TenantCategory>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();
    public DbSet<TaxClass> TaxClasses => Set<TaxClass>();
    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<DrsConfiguration> DrsConfigurations => Set<DrsConfiguration>();
    public DbSet<PaymentRoundingRule> PaymentRoundingRules => Set<PaymentRoundingRule>();
    public DbSet<PossibleDuplicateReview> PossibleDuplicateReviews => Set<PossibleDuplicateReview>();
    public DbSet<ProductMergeRelation> ProductMergeRelations => Set<ProductMergeRelation>();
    public DbSet<GlobalBarcodeRelationship> GlobalBarcodeRelationships => Set<GlobalBarcodeRelationship>();
    public DbSet<Cart> Carts => Set<Cart>();
    public DbSet<CartLine> CartLines => Set<CartLine>();
    public DbSet<CartPricingPortion> CartPricingPortions => Set<CartPricingPortion>();
    public DbSet<GenericCategorySalePolicy> GenericCategorySalePolicies => Set<GenericCategorySalePolicy>();
    public DbSet<GenericCartLine> GenericCartLines => Set<GenericCartLine>();
    public DbSet<GenericSaleLine> GenericSaleLines => Set<GenericSaleLine>();
    public DbSet<LimitedProductPromotion> LimitedProductPromotions => Set<LimitedProductPromotion>();
    public DbSet<PromotionReservation> PromotionReservations => Set<PromotionReservation>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SalePricingPortion> SalePricingPortions => Set<SalePricingPortion>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<CashSession> CashSessions => Set<CashSession>();
    public DbSet<CashSessionNumberSequence> CashSessionSequences => Set<CashSessionNumberSequence>();
    public DbSet<CashMovement> CashMovements => Set<CashMovement>();
    public DbSet<CashSessionSettlementEffect> CashSessionSettlementEffects => Set<CashSessionSettlementEffect>();
    public DbSet<CommercialAdvisory> CommercialAdvisories => Set<CommercialAdvisory>();
    public DbSet<CommercialAdvisoryMutation> CommercialAdvisoryMutations => Set<CommercialAdvisoryMutation>();
    public DbSet<VisibleProductSalesAnalyticsRead> VisibleProductSalesAnalyticsReads => Set<VisibleProductSalesAnalyticsRead>();
    public DbSet<CommercialIntelligencePolicy> CommercialIntelligencePolicies => Set<CommercialIntelligencePolicy>();
    public DbSet<IdentifierResolutionOutboxMessage> IdentifierResolutionOutbox => Set<IdentifierResolutionOutboxMessage>();
    public DbSet<CommercialPolicyMutation> CommercialPolicyMutations => Set<CommercialPolicyMutation>();
    public DbSet<CentralDeviceCredential> CentralDeviceCredentials => Set<CentralDeviceCredential>();
    public DbSet<CentralSyncChange> CentralSyncChanges => Set<CentralSyncChange>();
    public DbSet<CentralSyncMutation> CentralSyncMutations => Set<CentralSyncMutation>();
    public DbSet<CentralSyncCheckpoint> CentralSyncCheckpoints => Set<CentralSyncCheckpoint>();
    public DbSet<CentralSyncRetentionState> CentralSyncRetentionStates => Set<CentralSyncRetentionState>();
    public DbSet<PlatformIdentityProvisioning> PlatformIdentityProvisionings => Set<PlatformIdentityProvisioning>();
    public DbSet<ImmutableDomainEvent> ImmutableEvents => Set<ImmutableDomainEvent>();
    public DbSet<OfflineSaleAcceptance> OfflineSaleAcceptances => Set<OfflineSaleAcceptance>();
    public DbSet<OfflineStocktakeAttemptAcceptance>
        OfflineStocktakeAttemptAcceptances => Set<OfflineStocktakeAttemptAcceptance>();

    protected override void OnModelCreating(ModelBuilder model)
    {
        // Key-only mappings; entities with their own block below also get constraints and indexes
        // there.
        model.Entity<Store>().ToTable("stores").HasKey(value => value.Id);
        model.Entity<SaleSequence>().ToTable("sale_sequences").HasKey(value => value.TenantId);
        model.Entity<Sale>().ToTable("sales").HasKey(value => new { value.TenantId, value.Id });
        model.Entity<SaleLine>().ToTable("sale_lines").HasKey(value => new { value.TenantId, value.SaleId, value.Id });
        model.Entity<SalePricingPortion>().ToTable("sale_pricing_portions").HasKey(value => new { value.TenantId, value.SaleId, value.Id });
        model.Entity<Payment>().ToTable("payments").HasKey(value => new { value.TenantId, value.Id });
        model.Entity<ImmutableDomainEvent>().ToTable("immutable_events").HasKey(value => value.Id);
        model.Entity<OfflineSaleAcceptance>().ToTable("offline_sale_acceptances").HasKey(value => value.Id);
        model.Entity<OfflineStocktakeAttemptAcceptance>().ToTable("offline_stocktake_attempt_acceptances").HasKey(value => value.Id);

        model.Entity<Tenant>(entity =>
        {
            entity.ToTable("tenants", table => { table.HasCheckConstraint("ck_tenant_country", "country ~ '^[A-Z]{2}$'"); table.HasCheckConstraint("ck_tenant_currency", "currency ~ '^[A-Z]{3}$'"); });
            entity.HasIndex(value => value.Slug).IsUnique();
            // Version is a concurrency token, so a save that read a stale version fails instead of
            // overwriting.
            entity.Property(value => value.Version).IsConcurrencyToken();
        });

        model.Entity<AdministrativeSession>(entity =>
        {
            entity.ToTable("administrative_sessions");
            entity.HasIndex(value => value.AccessTokenDigest).IsUnique();
            entity.HasIndex(value => new { value.Status, value.ExpiresAt });
        });

        model.Entity<OfflineSaleAcceptance>(entity =>
        {
            entity.ToTable("offline_sale_acceptances", table => table.HasCheckConstraint("ck_offline_sale_acceptance_amount", "settlement_amount >= 0"));
            // Continuity sequence numbers are unique per store, so two offline sales cannot claim
            // the same position in the device's sequence.
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.ContinuitySequence }).IsUnique();
            // One acceptance per request, cart and payload hash per store; a replay with the same
            // hash hits this index instead of creating a second sale.
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.RequestId, value.CartId, value.PayloadHash }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.AcceptedAt });
        });

        model.Entity<OfflineStocktakeAttemptAcceptance>(entity =>
        {
            entity.ToTable("offline_stocktake_attempt_acceptances", table => table.HasCheckConstraint("ck_offline_stocktake_attempt_acceptance_quantity", "counted_quantity >= 0 AND expected_quantity >= 0"));
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.ContinuitySequence }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.StocktakeId, value.CountId, value.SourceEventId, value.PayloadHash }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.StocktakeId, value.AcceptedAt });
        });
        model.Entity<IdentifierResolutionOutboxMessage>(entity =>
        {
            entity.ToTable("identifier_resolution_outbox");
            // Unpublished rows have a null PublishedAt and group first in PostgreSQL's default
            // ordering. CreatedAt then Id give a stable order within them.
            entity.HasIndex(value => new { value.PublishedAt, value.CreatedAt, value.Id });
        });

        model.Entity<Device>(entity =>
        {
            entity.ToTable(
                "devices",
                table =>
                {
                    // Each status fixes which timestamps and key fields may be set. ACTIVE needs a
                    // public key, a fingerprint and the ECDSA_P256_SHA256 algorithm. REVOKED keeps
                    // the key and needs revoked_at no earlier than activated_at. PENDING may have
                    // neither timestamp.
                    table.HasCheckConstraint(
                        "ck_device_state",
                        "(status = 'PENDING' AND activated_at IS NULL AND revoked_at IS NULL)"
                        + " OR (status = 'ACTIVE' AND activated_at IS NOT NULL"
                        + " AND revoked_at IS NULL AND public_key_spki IS NOT NULL"
                        + " AND key_fingerprint IS NOT NULL AND key_algorithm = 'ECDSA_P256_SHA256')"
                        + " OR (status = 'REVOKED' AND activated_at IS NOT NULL"
                        + " AND revoked_at >= activated_at AND public_key_spki IS NOT NULL"
                        + " AND key_fingerprint IS NOT NULL)");
                    // A device can only have been seen after activation; a pending device must
                    // keep last_seen_at null.
                    table.HasCheckConstraint(
                        "ck_device_seen",
                        "last_seen_at IS NULL OR (activated_at IS NOT NULL"
                        + " AND last_seen_at >= activated_at)");
                });
            entity.HasOne<Store>().WithMany().HasForeignKey(
                value => new { value.TenantId, value.StoreId }).OnDelete(DeleteBehavior.Restrict);
            entity.HasIndex(value =>
                new { value.TenantId, value.StoreId, value.Name }).IsUnique();
        });
        model.Entity<StoreFeatureOverride>(entity =>
        {
            entity.ToTable(
                "store_feature_overrides",
                table => table.HasCheckConstraint(
                    "ck_store_feature_override_key",
                    "capability_key ~ '^[A-Z][A-Z0-9_]*$'"));
            entity.Property(value => value.CapabilityKey).HasMaxLength(80);
            entity.Property(value => value.Actor).HasMaxLength(256);
            entity.Property(value => value.Reason).HasMaxLength(1000);
            entity.Property(value => value.Version).IsConcurrencyToken();
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.CapabilityKey })
                .IsUnique();
            // The key links to the store's (TenantId, Id), so an override cannot point at another
            // tenant's store.
            entity.HasOne<Store>()
                .WithMany()
                .HasForeignKey(value => new { value.TenantId, value.StoreId })
                .HasPrincipalKey(value => new { value.TenantId, value.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<TenantProduct>(entity =>
        {
            // DRS ON needs a configuration and a positive quantity per merchandise unit; OFF needs
            // neither. target_gross_margin lies in [0, 1).
            entity.ToTable("products", table => { table.HasCheckConstraint("ck_product_amount", "amount > 0"); table.HasCheckConstraint("ck_product_metadata", "length(btrim(name)) > 0 AND length(btrim(unit)) > 0"); table.HasCheckConstraint("ck_product_money", "current_purchase_cost_brutto >= 0"); table.HasCheckConstraint("ck_product_target_margin", "target_gross_margin >= 0 AND target_gross_margin < 1"); table.HasCheckConstraint("ck_product_drs", "(drs_state = 'ON' AND drs_configuration_id IS NOT NULL AND drs_quantity_per_merchandise_unit > 0) OR (drs_state = 'OFF' AND drs_configuration_id IS NULL AND drs_quantity_per_merchandise_unit = 0)"); });
            entity.HasIndex(value => new { value.TenantId, value.Id }).IsUnique();
            // Keyset paging over the catalog by creation time with Id as tie breaker. The included
            // columns let list pages come from the index alone.
            entity.HasIndex(value => new { value.TenantId, value.CreatedAt, value.Id })
                .IncludeProperties(value => new { value.Sku, value.Name, value.Amount, value.Unit })
                .HasDatabaseName("ix_products_catalog_created_keyset");
        });
        model.Entity<ProductBarcode>(entity =>
        {
            entity.ToTable("barcodes", table => table.HasCheckConstraint("ck_barcode_multiplier", "multiplier > 0"));
            // One barcode may map to several products if each mapping has a different multiplier,
            // for example a single item and a pack.
            entity.HasIndex(value => new { value.TenantId, value.Barcode, value.Multiplier }).IsUnique();
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<LegacyIdentifier>(entity =>
        {
            // The kind fixes which target may be set. EXTERNAL_SALE_ID points at neither a product
            // nor a device, DEVICE_ID only at a device, and the product kinds only at a product.
            entity.ToTable("legacy_identifiers", table => table.HasCheckConstraint("ck_legacy_target", "(kind = 'EXTERNAL_SALE_ID' AND product_id IS NULL AND device_id IS NULL) OR (kind = 'DEVICE_ID' AND device_id IS NOT NULL AND product_id IS NULL) OR (kind IN ('CENTRAL_PRODUCT_ID','EAN','WOO_PRODUCT_ID','WOO_VARIATION_ID','WOO_SKU') AND product_id IS NOT NULL AND device_id IS NULL)"));
            entity.HasIndex(value => new { value.TenantId, value.Kind, value.Value }).IsUnique();
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<Device>().WithMany().HasForeignKey(value => new { value.TenantId, value.DeviceId }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<TenantFeature>(entity =>
        {
            // MANUAL rows force a feature on or off. PLAN, ADDON and TRIAL rows only grant it. A
            // plan id is present exactly for PLAN rows.
            entity.ToTable("tenant_entitlements", table => { table.HasCheckConstraint("ck_entitlement_window", "valid_until IS NULL OR valid_until > valid_from"); table.HasCheckConstraint("ck_entitlement_effect", "(source = 'MANUAL' AND effect IN ('FORCE_ENABLED','FORCE_DISABLED')) OR (source IN ('PLAN','ADDON','TRIAL') AND effect = 'GRANT')"); table.HasCheckConstraint("ck_entitlement_plan", "(source = 'PLAN' AND plan_id IS NOT NULL) OR (source <> 'PLAN' AND plan_id IS NULL)"); });
            entity.HasIndex(value => new { value.TenantId, value.Source, value.EffectiveFeatureKey }).IsUnique();
        });
        model.Entity<GlobalProduct>(entity =>
        {
            entity.ToTable("global_products", table => table.HasCheckConstraint("ck_global_product_values", "amount > 0 AND confidence >= 0 AND confidence <= 1"));
            entity.HasIndex(value => value.Barcode).IsUnique();
            entity.HasIndex(value => value.EmbeddingChecksum);
            entity.HasIndex(value => value.EmbeddingVersion);
        });
        model.Entity<GlobalBarcode>(entity =>
        {
            entity.ToTable(
                "global_barcodes",
                table => table.HasCheckConstraint(
                    "ck_global_barcode_multiplier",
                    "multiplier > 0"));
            entity.HasIndex(value => new { value.Barcode, value.Multiplier })
                .IsUnique()
                .HasDatabaseName("ux_global_barcodes_barcode_multiplier");
            entity.HasOne<GlobalProduct>()
                .WithMany()
                .HasForeignKey(value => value.GlobalProductId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasIndex(value => value.GlobalProductId)
                .HasDatabaseName("ix_global_barcodes_global_product");
        });
        model.Entity<GlobalProductObservation>(entity =>
        {
            // The declared value_type must match the field, so readers can parse the value by
            // field name.
            entity.ToTable("global_product_observations", table => { table.HasCheckConstraint("ck_observation_confidence", "confidence >= 0 AND confidence <= 1"); table.HasCheckConstraint("ck_observation_support", "support_count > 0"); table.HasCheckConstraint("ck_observation_type", "(field = 'AMOUNT' AND value_type = 'DECIMAL') OR (field IN ('DRS_APPLICABLE','AGE_RESTRICTED') AND value_type = 'BOOLEAN') OR (field IN ('NAME','UNIT','BRAND','MANUFACTURER') AND value_type = 'TEXT')"); });
            entity.HasIndex(value => new { value.GlobalProductId, value.Field });
            entity.HasOne<GlobalProduct>().WithMany().HasForeignKey(value => value.GlobalProductId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<GlobalCanonicalAttribute>(entity =>
        {
            entity.ToTable("global_canonical_attributes", table => { table.HasCheckConstraint("ck_canonical_confidence", "confidence >= 0 AND confidence <= 1"); table.HasCheckConstraint("ck_canonical_support", "support_count > 0"); });
            entity.HasIndex(value => new { value.GlobalProductId, value.Field }).IsUnique();
            // Restrict keeps a chosen observation from being deleted while an attribute selects
            // it.
            entity.HasOne<GlobalProductObservation>().WithMany().HasForeignKey(value => value.SelectedObservationId).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<GlobalProduct>().WithMany().HasForeignKey(value => value.GlobalProductId).OnDelete(DeleteBehavior.Cascade);
        });
        // Only direct self-parenting is rejected; longer cycles pass this check.
        model.Entity<TenantCategory>(entity => entity.ToTable("categories", table => table.HasCheckConstraint("ck_category_not_self_parent", "parent_id IS NULL OR parent_id <> id")));
        model.Entity<ProductImage>(entity =>
        {
            entity.ToTable("product_images", table => { table.HasCheckConstraint("ck_image_hash", "sha256 ~ '^[0-9a-f]{64}$'"); table.HasCheckConstraint("ck_image_length", "byte_length IS NULL OR byte_length >= 0"); });
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<TaxClass>(entity =>
        {
            entity.ToTable("tax_classes", table => table.HasCheckConstraint("ck_tax_class_country", "country ~ '^[A-Z]{2}$'"));
            entity.HasIndex(value => new { value.TenantId, value.Country, value.Name }).IsUnique();
        });
        model.Entity<TaxRate>(entity =>
        {
            entity.ToTable("tax_rates", table => { table.HasCheckConstraint("ck_tax_rate_value", "rate >= 0 AND rate <= 1"); table.HasCheckConstraint("ck_tax_rate_window", "valid_until IS NULL OR valid_until > valid_from"); });
            // One tax rate may start per tenant, country and ValidFrom. TaxClassId is not in this
            // key.
            entity.HasIndex(value => new { value.TenantId, value.Country, value.ValidFrom }).IsUnique();
            entity.HasOne<TaxClass>().WithMany().HasForeignKey(value => value.TaxClassId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<DrsConfiguration>(entity =>
        {
            entity.ToTable("drs_configurations", table => { table.HasCheckConstraint("ck_drs_market", "market ~ '^[A-Z]{2}$' AND currency ~ '^[A-Z]{3}$'"); table.HasCheckConstraint("ck_drs_fee", "fee_amount >= 0"); table.HasCheckConstraint("ck_drs_window", "valid_until IS NULL OR valid_until > valid_from"); });
            entity.HasIndex(value => new { value.TenantId, value.Market, value.ValidFrom }).IsUnique();
        });
        model.Entity<PaymentRoundingRule>(entity => entity.ToTable("payment_rounding_rules", table => { table.HasCheckConstraint("ck_rounding_market", "market ~ '^[A-Z]{2}$' AND currency ~ '^[A-Z]{3}$'"); table.HasCheckConstraint("ck_rounding_values", "increment > 0 AND decimal_places >= 0 AND decimal_places <= 4"); }));
        model.Entity<PossibleDuplicateReview>(entity => entity.ToTable("possible_duplicate_reviews", table => table.HasCheckConstraint("ck_review_products", "first_product_id <> second_product_id AND score >= 0 AND score <= 1 AND evidence_version > 0")));
        // ACTIVE merges are open-ended with no end operation; INACTIVE ones need both valid_until
        // and end_operation_id. A product cannot merge into itself.
        model.Entity<ProductMergeRelation>(entity => entity.ToTable("product_merge_relations", table => table.HasCheckConstraint("ck_merge_relation", "source_product_id <> survivor_product_id AND (status = 'ACTIVE' AND valid_until IS NULL AND end_operation_id IS NULL OR status = 'INACTIVE' AND valid_until IS NOT NULL AND end_operation_id IS NOT NULL)")));
        model.Entity<GlobalBarcodeRelationship>(entity => entity.ToTable("global_barcode_relationships", table => table.HasCheckConstraint("ck_relationship_counts", "barcode_a <> barcode_b AND same_product_count >= 0 AND keep_separate_count >= 0 AND confidence >= 0 AND confidence <= 1")));
        model.Entity<Cart>(entity =>
        {
            // Totals must add up in the row itself: calculated_total = merchandise_payable_total +
            // drs_total, and final_payable_total = calculated_total + rounding_adjustment. For
            // example 10.00 + 0.50 = 10.50, then with -0.02 rounding the final total is 10.48.
            // Rounding may be negative, so it has no sign check.
            entity.ToTable("carts", table => { table.HasCheckConstraint("ck_cart_money", "line_discount_total >= 0 AND promotion_discount_total >= 0 AND cart_discount_total >= 0 AND drs_total >= 0 AND calculated_total = merchandise_payable_total + drs_total AND final_payable_total = calculated_total + rounding_adjustment"); table.HasCheckConstraint("ck_cart_discount", "cart_discount_percent IS NULL OR (cart_discount_percent > 0 AND cart_discount_percent <= 100)"); });
            entity.HasIndex(value => new { value.TenantId, value.Id }).IsUnique();
        });
        model.Entity<CartLine>(entity =>
        {
            // Negative base prices are allowed, but such a line must be charged exactly its base
            // price. Non-negative lines may only be discounted, never marked up. A line without
            // DRS must carry a zero fee and a zero DRS quantity.
            entity.ToTable("cart_lines", table => { table.HasCheckConstraint("ck_cart_line_values", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND applied_unit_price_brutto >= 0 AND applied_unit_price_brutto <= base_unit_price_brutto) OR (base_unit_price_brutto < 0 AND applied_unit_price_brutto = base_unit_price_brutto)) AND drs_fee_snapshot >= 0 AND drs_quantity_per_merchandise_unit >= 0"); table.HasCheckConstraint("ck_cart_line_drs", "(drs_applicable AND drs_configuration_id_snapshot IS NOT NULL) OR (NOT drs_applicable AND drs_configuration_id_snapshot IS NULL AND drs_fee_snapshot = 0 AND drs_quantity_per_merchandise_unit = 0)"); });
            entity.HasOne<Cart>().WithMany().HasForeignKey(value => new { value.TenantId, value.CartId }).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CartPricingPortion>(entity =>
        {
            // The same price rules as cart lines. A negative-price portion may not carry a
            // discount percent. A percent, when set, lies in (0, 100].
            entity.ToTable("cart_pricing_portions", table => table.HasCheckConstraint("ck_cart_portion_values", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND applied_unit_price_brutto >= 0 AND applied_unit_price_brutto <= base_unit_price_brutto) OR (base_unit_price_brutto < 0 AND applied_unit_price_brutto = base_unit_price_brutto AND discount_percent IS NULL)) AND (discount_percent IS NULL OR (discount_percent > 0 AND discount_percent <= 100))"));
            // Portions of one cart line are ordered by OrderPosition, and each position is used at
            // most once per line.
            entity.HasIndex(value => new { value.TenantId, value.CartId, value.CartLineId, value.OrderPosition }).IsUnique();
        });
        model.Entity<GenericCategorySalePolicy>(entity => entity.ToTable("generic_category_sale_policies", table => table.HasCheckConstraint("ck_generic_policy_role", "minimum_role IN ('STAFF','MANAGER','ADMIN','OWNER')")));
        model.Entity<GenericCartLine>(entity => entity.ToTable("generic_cart_lines", table => table.HasCheckConstraint("ck_generic_cart_values", "quantity > 0 AND unit_price_brutto > 0 AND tax_rate_snapshot >= 0 AND tax_rate_snapshot <= 1")));
        model.Entity<LimitedProductPromotion>(entity =>
        {
            // Reserved plus consumed may never exceed total_quota. An update that reserves past
            // the quota fails here, so this check is the final guard against overselling.
            entity.ToTable("limited_product_promotions", table => { table.HasCheckConstraint("ck_promotion_quota", "total_quota > 0 AND reserved_quantity >= 0 AND consumed_quantity >= 0 AND reserved_quantity + consumed_quantity <= total_quota"); table.HasCheckConstraint("ck_promotion_values", "promo_price_brutto >= 0 AND valid_until > valid_from AND reservation_lifetime_seconds > 0"); });
            entity.HasIndex(value => new { value.TenantId, value.ProductId, value.ValidFrom, value.ValidUntil }).IsUnique();
        });
        model.Entity<PromotionReservation>(entity =>
        {
            // An ACTIVE reservation must still hold a positive quantity. Any other status must
            // hold zero, so releasing or consuming a reservation has to zero active_quantity when
            // it changes the status.
            entity.ToTable("promotion_reservations", table => table.HasCheckConstraint("ck_reservation_state", "quantity > 0 AND active_quantity >= 0 AND active_quantity <= quantity AND ((status = 'ACTIVE' AND active_quantity > 0) OR (status <> 'ACTIVE' AND active_quantity = 0))"));
            entity.HasOne<CartLine>().WithMany().HasForeignKey(value => new { value.TenantId, value.CartId, value.CartLineId }).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<LimitedProductPromotion>().WithMany().HasForeignKey(value => new { value.TenantId, value.PromotionId }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<Sale>(entity =>
        {
            // Each total is derived from the one before it: base - line - promotion - cart
            // discounts = merchandise payable; plus DRS = calculated; plus rounding = final, which
            // may not go below zero. For example 20.00 - 1.00 - 2.00 - 0.00 = 17.00; + 0.60 =
            // 17.60; - 0.01 = 17.59.
            entity.ToTable("sales", table => table.HasCheckConstraint("ck_sale_totals", "base_merchandise_total >= 0 AND line_discount_total >= 0 AND promotion_discount_total >= 0 AND cart_discount_total >= 0 AND base_merchandise_total - line_discount_total - promotion_discount_total - cart_discount_total = merchandise_payable_total AND merchandise_payable_total + drs_total = calculated_total AND calculated_total + rounding_adjustment = final_payable_total AND final_payable_total >= 0"));
        });
        model.Entity<SaleLine>(entity =>
        {
            // Per line the same chain holds, ending in final_line_contribution instead of a
            // rounded total.
            entity.ToTable("sale_lines", table => table.HasCheckConstraint("ck_sale_line_totals", "quantity > 0 AND base_merchandise_total - line_discount_total - promotion_discount_total - cart_discount_total = merchandise_payable_total AND merchandise_payable_total + drs_total = final_line_contribution"));
            entity.HasOne<Sale>().WithMany().HasForeignKey(value => new { value.TenantId, value.SaleId }).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<SalePricingPortion>(entity => entity.ToTable("sale_pricing_portions", table => table.HasCheckConstraint("ck_sale_portion_totals", "quantity > 0 AND base_unit_price_brutto >= applied_unit_price_brutto AND applied_unit_price_brutto >= 0 AND base_merchandise_total - line_discount_total - promotion_discount_total - cart_discount_total = merchandise_payable_total")));
        model.Entity<Payment>(entity =>
        {
            // Only transfers may be PENDING; cash and card payments are stored as COMPLETED.
            entity.ToTable("payments", table => { table.HasCheckConstraint("ck_payment_amount", "settlement_amount >= 0"); table.HasCheckConstraint("ck_payments_method", "method IN ('CASH','CARD','TRANSFER')"); table.HasCheckConstraint("ck_payments_status", "status='COMPLETED' OR (status='PENDING' AND method='TRANSFER')"); });
            entity.HasOne<Sale>().WithMany().HasForeignKey(value => new { value.TenantId, value.SaleId }).OnDelete(DeleteBehavior.Restrict);
            entity.HasIndex(value => new { value.TenantId, value.SaleId, value.Status, value.Method });
        });
        model.Entity<GenericSaleLine>(entity => entity.ToTable("generic_sale_lines", table => table.HasCheckConstraint("ck_generic_sale_values", "quantity > 0 AND base_unit_price_brutto > 0 AND tax_rate_snapshot >= 0 AND tax_rate_snapshot <= 1 AND base_merchandise_total - cart_discount_total = merchandise_payable_total AND merchandise_payable_total = final_line_contribution")));
        model.Entity<CashSession>(entity =>
        {
            // OPEN has no count. PENDING_VARIANCE_APPROVAL needs a nonzero variance and a reason,
            // and is not yet closed. CLOSED needs an approver exactly when the variance is
            // nonzero.
            entity.ToTable("cash_sessions", table => { table.HasCheckConstraint("ck_cash_session_money", "opening_float >= 0 AND counted_cash >= 0"); table.HasCheckConstraint("ck_cash_session_close", "(status='OPEN' AND counted_cash IS NULL AND variance IS NULL AND closed_at_utc IS NULL) OR (status='PENDING_VARIANCE_APPROVAL' AND counted_cash IS NOT NULL AND variance <> 0 AND variance_reason IS NOT NULL AND closed_at_utc IS NULL) OR (status='CLOSED' AND counted_cash IS NOT NULL AND variance IS NOT NULL AND closed_at_utc IS NOT NULL AND ((variance=0 AND variance_approver IS NULL) OR (variance<>0 AND variance_approver IS NOT NULL)))"); });
            entity.HasIndex(value => new { value.TenantId, value.Id }).IsUnique();
            // Covers lookups of a store's sessions by opening time and returns Id and
            // SessionNumber without touching the table.
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.OpenedAt })
                .IncludeProperties(value => new { value.Id, value.SessionNumber })
                .HasDatabaseName("ix_cash_sessions_store_daily");
        });
        model.Entity<CashSessionNumberSequence>(entity =>
        {
            entity.ToTable("cash_session_sequences", table =>
                table.HasCheckConstraint("ck_cash_session_sequence", "last_value >= 0"));
        });
        model.Entity<CashMovement>(entity =>
        {
            entity.ToTable("cash_movements", table => table.HasCheckConstraint("ck_cash_movement_amount", "amount > 0"));
            entity.HasOne<CashSession>().WithMany().HasForeignKey(value => new { value.TenantId, value.CashSessionId }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CashSessionSettlementEffect>(entity =>
        {
            // Each effect comes from either a sale payment, which is always direction IN, or a
            // return settlement, never both. The unique indexes below let a payment or return
            // settlement count only once against a cash session.
            entity.ToTable("cash_session_settlement_effects", table => table.HasCheckConstraint("ck_cash_effect_source", "amount >= 0 AND ((source='SALE_PAYMENT' AND payment_id IS NOT NULL AND return_settlement_id IS NULL AND direction='IN') OR (source='RETURN_SETTLEMENT' AND payment_id IS NULL AND return_settlement_id IS NOT NULL))"));
            // Rows for return settlements have a null PaymentId; PostgreSQL treats nulls as
            // distinct, so they do not collide here.
            entity.HasIndex(value => new { value.TenantId, value.PaymentId }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.ReturnSettlementId }).IsUnique();
            entity.HasOne<CashSession>().WithMany().HasForeignKey(value => new { value.TenantId, value.CashSessionId }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CommercialIntelligencePolicy>(entity =>
        {
            entity.ToTable("commercial_intelligence_policies", t =>
            {
                t.HasCheckConstraint(
                    "ck_commercial_policy_values",
                    "freshness_days >= 0 AND minimum_savings_absolute >= 0 AND minimum_savings_percent >= 0"
                    + " AND minimum_savings_percent <= 1 AND margin_warning_gap >= 0 AND margin_warning_gap < 1"
                    + " AND cost_increase_threshold_percent >= 0 AND cost_increase_threshold_percent <= 1");
                t.HasCheckConstraint("ck_commercial_policy_negative_severity",
                    "negative_margin_severity IN ('HIGH','CRITICAL')");
            });
        });

        model.Entity<CommercialPolicyMutation>(entity =>
        {
            entity.ToTable("commercial_policy_mutations", t =>
                t.HasCheckConstraint("ck_commercial_policy_mutation_role",
                    "actor_role IN ('MANAGER','ADMIN','OWNER')"));
        });

        model.Entity<CommercialAdvisory>(entity =>
        {
            entity.ToTable("commercial_advisories", t =>
            {
                t.HasCheckConstraint("ck_commercial_advisory_fingerprint",
                    "evidence_fingerprint ~ '^[0-9A-F]{64}$'");
                t.HasCheckConstraint("ck_commercial_advisory_lifecycle",
                    "(status='ACTIVE' AND dismissed_at_utc IS NULL AND obsoleted_at_utc IS NULL)"
                    + " OR (status='DISMISSED' AND dismissed_at_utc IS NOT NULL AND obsoleted_at_utc IS NULL)"
                    + " OR (status='OBSOLETE' AND obsoleted_at_utc IS NOT NULL)");
            });
            // Column order matches the sort used for listing advisories; Id last breaks ties so
            // paging is stable.
            entity.HasIndex(value => new { value.TenantId, value.ConfigurationVersion, value.AdvisoryKey,
                value.ProductId, value.EvidenceFingerprint, value.UpdatedAtUtc, value.Id })
                .HasDatabaseName("ix_commercial_advisories_deterministic_order");
        });

        model.Entity<CommercialAdvisoryMutation>(entity =>
        {
            entity.ToTable("commercial_advisory_mutations", t =>
                t.HasCheckConstraint("ck_commercial_advisory_mutation_role",
                    "actor_role IN ('MANAGER','ADMIN','OWNER')"));
        });

        model.Entity<CentralDeviceCredential>(entity =>
        {
            entity.ToTable("central_device_credentials", t =>
                t.HasCheckConstraint("ck_central_device_credential_expiry",
                    "valid_until > rotated_at"));
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.DeviceId });
            entity.HasIndex(value => value.CredentialId).IsUnique();
        });

        model.Entity<CentralSyncChange>(entity =>
        {
            entity.ToTable("central_sync_changes", t =>
            {
                t.HasCheckConstraint("ck_central_sync_change_version", "entity_version > 0");
                // Only contract versions 1 and 2 are accepted, and the dependency list must be
                // stored as a JSON array.
                t.HasCheckConstraint("ck_central_sync_change_contract",
                    "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'");
            });
            // Sequence numbers are unique per tenant across stores; the store index serves
            // per-store reads in sequence order.
            entity.HasIndex(value => new { value.TenantId, value.SequenceNumber }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.SequenceNumber });
        });

        model.Entity<CentralSyncMutation>(entity =>
        {
            entity.ToTable("central_sync_mutations", t =>
                t.HasCheckConstraint("ck_central_sync_mutation_contract",
                    "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'"));
            // A device repeating a mutation with the same ClientMutationId under one credential
            // hits this index rather than applying twice.
            entity.HasIndex(value => new {
                value.TenantId, value.CredentialId, value.DeviceId, value.ClientMutationId })
                .IsUnique();
        });

        model.Entity<CentralSyncCheckpoint>(entity =>
        {
            entity.ToTable("central_sync_checkpoints", t =>
                t.HasCheckConstraint("ck_central_sync_checkpoint_sequence",
                    "last_acknowledged_sequence >= 0"));
            // One checkpoint per domain, credential, device and replica.
            entity.HasIndex(value => new { value.TenantId, value.Domain, value.CredentialId,
                value.DeviceId, value.ReplicaId }).IsUnique();
        });

        model.Entity<CentralSyncRetentionState>(entity =>
        {
            entity.ToTable("central_sync_retention_states", t =>
                t.HasCheckConstraint("ck_central_sync_retention_sequence",
                    "earliest_available_sequence >= 0"));
            entity.HasIndex(value => new { value.TenantId, value.Domain }).IsUnique();
        });

        model.Entity<PlatformIdentityProvisioning>(entity =>
        {
            entity.ToTable("platform_identity_provisionings", t =>
                t.HasCheckConstraint("ck_platform_identity_commissioning_actor",
                    "administrative_actor_type = 'PLATFORM_ADMIN'"));
            entity.HasIndex(value => new { value.PlatformIdentityId, value.Generation });
            entity.HasIndex(value => new { value.PlatformIdentityId, value.Generation, value.OperationId }).IsUnique();
            entity.HasIndex(value => new { value.PlatformIdentityId, value.Generation, value.RequestId }).IsUnique();
        });
    }
}
