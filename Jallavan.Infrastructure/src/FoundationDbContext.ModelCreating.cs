/*
 * Builds the Entity Framework Core model for the PostgreSQL database. It maps entities to tables
 * in one schema and declares CHECK constraints, composite keys, unique indexes and foreign keys
 * with their delete rules. It then hands the same builder to a series of configuration methods.
 * After all of them have run, it installs a tenant filter on Tenant and on every entity type that
 * has a TenantId property and no filter of its own, so queries through one context instance see
 * only that instance's tenant. Separate conventions store enums as names and DateTime values
 * without a zone.
 */
using Microsoft.EntityFrameworkCore;
using System.Linq.Expressions;
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Each access calls Set&lt;T&gt;() on this context, so the property holds nothing of its own;
    /// the entity type behind it is configured in OnModelCreating.
    /// </summary>
    public DbSet<PossibleDuplicateReview> PossibleDuplicateReviews => Set<PossibleDuplicateReview>();
    public DbSet<LimitedProductPromotion> LimitedProductPromotions => Set<LimitedProductPromotion>();
    public DbSet<CashSessionNumberSequence> CashSessionSequences => Set<CashSessionNumberSequence>();

    /// <summary>
    /// EF Core normally builds this model once per context type and reuses it, so per-instance
    /// state reaches queries only through the tenant filters, which read TenantId from whichever
    /// context runs the query.
    /// </summary>
    protected override void OnModelCreating(ModelBuilder model)
    {
        // Exposes the builder to other members for the length of the build; the field is set back
        // to null as the last step of this method.
        modelBuilderInProgress = model;
        // Every table lives in schema jallavan, as the raw and trigger SQL name them, and the
        // guard SQL needs btree_gist.
        model.HasDefaultSchema("jallavan");
        model.HasPostgresExtension("btree_gist");
        // Store's primary key is Id alone. The override foreign key below names (TenantId, Id) as
        // its principal key, which makes EF add that pair as an alternate key, so an override can
        // point only to a store of its own tenant.
        model.Entity<Store>().ToTable("stores").HasKey(value => value.Id);
        // One PlanFeature row per plan and feature pair; a second row for the same pair breaks the
        // primary key.
        model.Entity<PlanFeature>().HasKey(value => new { value.PlanId, value.FeatureId });
        // One sale number counter per store, the key EfCheckoutService seeds on.
        model.Entity<SaleNumberSequence>().ToTable("sale_number_sequences").HasIndex(value => new { value.TenantId, value.StoreId }).IsUnique();
        // Sales are keyed by (TenantId, Id), so the sale-line and payment foreign keys, which give
        // no principal key, bind to this composite key and cannot reach a sale of another tenant.
        model.Entity<Sale>().ToTable("sales").HasKey(value => new { value.TenantId, value.Id });
        model.Entity<SaleLine>().ToTable("sale_lines");
        model.Entity<SalePricingPortion>().ToTable("sale_pricing_portions");
        model.Entity<Payment>().ToTable("payments").HasKey(value => new { value.TenantId, value.Id });
        // Both acceptance types are mapped again further down; EF merges repeated Entity calls
        // into one entity type, and the later ToTable with the same name adds the CHECK
        // constraint.
        model.Entity<OfflineSaleAcceptance>().ToTable("offline_sale_acceptances").HasKey(value => value.Id);
        model.Entity<OfflineStocktakeAttemptAcceptance>().ToTable("offline_stocktake_attempt_acceptances").HasKey(value => value.Id);

        model.Entity<Tenant>(entity =>
        {
            // The ~ operator is a PostgreSQL POSIX regex match anchored by ^ and $. For country,
            // 'HU' passes while 'hu' or 'HUN' fail; currency needs exactly three capitals, so
            // 'HUF' passes.
            entity.ToTable("tenants", table => { table.HasCheckConstraint("ck_tenant_country", "country ~ '^[A-Z]{2}$'"); table.HasCheckConstraint("ck_tenant_currency", "currency ~ '^[A-Z]{3}$'"); });
        });


        model.Entity<OfflineSaleAcceptance>(entity =>
        {
            entity.ToTable("offline_sale_acceptances", table => table.HasCheckConstraint("ck_offline_sale_acceptance_amount", "settlement_amount >= 0"));
        });

        model.Entity<OfflineStocktakeAttemptAcceptance>(entity =>
        {
            // Both quantities may be zero but never negative.
            entity.ToTable("offline_stocktake_attempt_acceptances", table => table.HasCheckConstraint("ck_offline_stocktake_attempt_acceptance_quantity", "counted_quantity >= 0 AND expected_quantity >= 0"));
        });

        model.Entity<Device>(entity =>
        {
            entity.ToTable(
                "devices",
                table =>
                {
                    // Ties each status to its timestamps and key. PENDING has neither activation
                    // nor revocation time. ACTIVE has been activated, not revoked, and carries a
                    // key whose algorithm must be ECDSA_P256_SHA256. REVOKED keeps its key and
                    // fingerprint and needs revoked_at no earlier than activated_at, with no check
                    // on the algorithm. Any other status fails all three branches.
                    table.HasCheckConstraint(
                        "ck_device_state",
                        "(status = 'PENDING' AND activated_at IS NULL AND revoked_at IS NULL)"
                        + " OR (status = 'ACTIVE' AND activated_at IS NOT NULL"
                        + " AND revoked_at IS NULL AND public_key_spki IS NOT NULL"
                        + " AND key_fingerprint IS NOT NULL AND key_algorithm = 'ECDSA_P256_SHA256')"
                        + " OR (status = 'REVOKED' AND activated_at IS NOT NULL"
                        + " AND revoked_at >= activated_at AND public_key_spki IS NOT NULL"
                        + " AND key_fingerprint IS NOT NULL)");
                    // A device that was never activated cannot have a last-seen time, and once
                    // activated, last_seen_at cannot precede activated_at.
                    table.HasCheckConstraint(
                        "ck_device_seen",
                        "last_seen_at IS NULL OR (activated_at IS NOT NULL"
                        + " AND last_seen_at >= activated_at)");
                });
        });
        model.Entity<StoreFeatureOverride>(entity =>
        {
            // Keys are upper-case words of letters, digits and underscores that start with a
            // letter: 'ABC_1' passes, while 'abc' and '1ABC' fail. With the length limit below, a
            // key is also at most 80 characters.
            entity.ToTable(
                "store_feature_overrides",
                table => table.HasCheckConstraint(
                    "ck_store_feature_override_key",
                    "capability_key ~ '^[A-Z][A-Z0-9_]*$'"));
            entity.Property(value => value.CapabilityKey).HasMaxLength(80);
            entity.Property(value => value.Actor).HasMaxLength(256);
            entity.Property(value => value.Reason).HasMaxLength(1000);
            // As a concurrency token, Version's original value joins the WHERE clause of each
            // UPDATE and DELETE. A row changed elsewhere since it was read then affects no rows,
            // and SaveChanges throws DbUpdateConcurrencyException.
            entity.Property(value => value.Version).IsConcurrencyToken();
            // One override per capability per store within a tenant; a second insert for the same
            // triple fails.
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.CapabilityKey })
                .IsUnique();
            // Restrict means a store that still has overrides cannot be deleted, and the composite
            // key keeps an override's store inside its own tenant.
            entity.HasOne<Store>()
                .WithMany()
                .HasForeignKey(value => new { value.TenantId, value.StoreId })
                .HasPrincipalKey(value => new { value.TenantId, value.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });

        model.Entity<TenantProduct>(entity =>
        {
            // DRS settings move together: ON needs a configuration and a positive quantity per
            // unit, while OFF needs no configuration and a quantity of exactly zero.
            // target_gross_margin is a fraction below one, so 0.25 passes and 1 fails. Names and
            // units made only of blanks are refused after btrim.
            entity.ToTable("tenant_products", table => { table.HasCheckConstraint("ck_product_amount", "amount > 0"); table.HasCheckConstraint("ck_product_metadata", "length(btrim(name)) > 0 AND length(btrim(unit)) > 0"); table.HasCheckConstraint("ck_product_money", "current_purchase_cost_brutto >= 0"); table.HasCheckConstraint("ck_product_target_margin", "target_gross_margin >= 0 AND target_gross_margin < 1"); table.HasCheckConstraint("ck_product_drs", "(drs_state = 'ON' AND drs_configuration_id IS NOT NULL AND drs_quantity_per_merchandise_unit > 0) OR (drs_state = 'OFF' AND drs_configuration_id IS NULL AND drs_quantity_per_merchandise_unit = 0)"); });
            // This unique (TenantId, Id) index matches the principal key that barcodes, images,
            // cart lines, sale lines and legacy identifiers reference.
            entity.HasIndex(value => new { value.TenantId, value.Id }).IsUnique();
        });
        model.Entity<ProductBarcode>(entity =>
        {
            entity.ToTable("product_barcodes", table => table.HasCheckConstraint("ck_barcode_multiplier", "multiplier > 0"));
            // A product that still has barcodes cannot be deleted, and a barcode can only name a
            // product of its own tenant.
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<LegacyIdentifier>(entity =>
        {
            // The kind decides which target column is filled: EXTERNAL_SALE_ID uses neither,
            // DEVICE_ID only device_id, and the product kinds such as EAN only product_id. A kind
            // outside these lists fails every branch.
            entity.ToTable("legacy_identifiers", table => table.HasCheckConstraint("ck_legacy_target", "(kind = 'EXTERNAL_SALE_ID' AND product_id IS NULL AND device_id IS NULL) OR (kind = 'DEVICE_ID' AND device_id IS NOT NULL AND product_id IS NULL) OR (kind IN ('CENTRAL_PRODUCT_ID','EAN','WOO_PRODUCT_ID','WOO_VARIATION_ID','WOO_SKU') AND product_id IS NOT NULL AND device_id IS NULL)"));
            // The same value may repeat under different kinds, but not twice under one kind in one
            // tenant.
            entity.HasIndex(value => new { value.TenantId, value.Kind, value.Value }).IsUnique();
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Restrict);
            // Naming (TenantId, Id) as the principal key keeps a DEVICE_ID identifier inside its
            // device's tenant; Restrict blocks deleting a device or product that an identifier
            // still points to.
            entity.HasOne<Device>().WithMany().HasForeignKey(value => new { value.TenantId, value.DeviceId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<TenantFeature>(entity =>
        {
            // MANUAL rows force a feature on or off, while PLAN, ADDON and TRIAL rows only grant
            // it. plan_id is set exactly when the source is PLAN. A window needs valid_until
            // strictly after valid_from, or no end at all.
            entity.ToTable("tenant_features", table => { table.HasCheckConstraint("ck_entitlement_window", "valid_until IS NULL OR valid_until > valid_from"); table.HasCheckConstraint("ck_entitlement_effect", "(source = 'MANUAL' AND effect IN ('FORCE_ENABLED','FORCE_DISABLED')) OR (source IN ('PLAN','ADDON','TRIAL') AND effect = 'GRANT')"); table.HasCheckConstraint("ck_entitlement_plan", "(source = 'PLAN' AND plan_id IS NOT NULL) OR (source <> 'PLAN' AND plan_id IS NULL)"); });
        });
        model.Entity<GlobalProduct>(entity =>
        {
            // Confidence is a fraction from 0 to 1 inclusive, and amount must be positive.
            entity.ToTable("global_products", table => table.HasCheckConstraint("ck_global_product_values", "amount > 0 AND confidence >= 0 AND confidence <= 1"));
        });
        model.Entity<GlobalBarcode>(entity =>
        {
            entity.ToTable(
                "global_barcodes",
                table => table.HasCheckConstraint(
                    "ck_global_barcode_multiplier",
                    "multiplier > 0"));
            // Global barcodes block deletion of their product, whereas observations and canonical
            // attributes below are deleted along with it.
            entity.HasOne<GlobalProduct>()
                .WithMany()
                .HasForeignKey(value => value.GlobalProductId)
                .OnDelete(DeleteBehavior.Restrict);
            entity.HasIndex(value => value.GlobalProductId)
                .HasDatabaseName("ix_global_barcodes_global_product");
        });
        model.Entity<GlobalProductObservation>(entity =>
        {
            // Each field has one allowed value type: AMOUNT is DECIMAL, the two flags are BOOLEAN
            // and the four text fields are TEXT; any other field name fails. support_count must be
            // at least 1.
            entity.ToTable("global_product_observations", table => { table.HasCheckConstraint("ck_observation_confidence", "confidence >= 0 AND confidence <= 1"); table.HasCheckConstraint("ck_observation_support", "support_count > 0"); table.HasCheckConstraint("ck_observation_type", "(field = 'AMOUNT' AND value_type = 'DECIMAL') OR (field IN ('DRS_APPLICABLE','AGE_RESTRICTED') AND value_type = 'BOOLEAN') OR (field IN ('NAME','UNIT','BRAND','MANUFACTURER') AND value_type = 'TEXT')"); });
            // Not unique, so a product can hold many observations per field; canonical attributes
            // below allow only one.
            entity.HasIndex(value => new { value.GlobalProductId, value.Field });
            // Deleting a global product deletes its observations.
            entity.HasOne<GlobalProduct>().WithMany().HasForeignKey(value => value.GlobalProductId).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<GlobalCanonicalAttribute>(entity =>
        {
            entity.ToTable("global_canonical_attributes", table => { table.HasCheckConstraint("ck_canonical_confidence", "confidence >= 0 AND confidence <= 1"); table.HasCheckConstraint("ck_canonical_support", "support_count > 0"); });
            // At most one canonical value per product and field.
            entity.HasIndex(value => new { value.GlobalProductId, value.Field }).IsUnique();
            entity.HasOne<GlobalProduct>().WithMany().HasForeignKey(value => value.GlobalProductId).OnDelete(DeleteBehavior.Cascade);
        });
        // The check compares a row only with its own parent_id, so a category cannot name itself
        // as its parent.
        model.Entity<TenantCategory>(entity => entity.ToTable("tenant_categories", table => table.HasCheckConstraint("ck_category_not_self_parent", "parent_id IS NULL OR parent_id <> id")));
        model.Entity<ProductImage>(entity =>
        {
            // The hash must be 64 lower-case hex digits, so an upper-case digest is refused,
            // unlike the upper-case evidence fingerprint on advisories. byte_length may be NULL
            // but not negative.
            entity.ToTable("product_images", table => { table.HasCheckConstraint("ck_image_hash", "sha256 ~ '^[0-9a-f]{64}$'"); table.HasCheckConstraint("ck_image_length", "byte_length IS NULL OR byte_length >= 0"); });
            // Images are deleted with their product, but the Restrict on barcodes and legacy
            // identifiers still blocks deleting a product that has any of those.
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Cascade);
        });
        model.Entity<TaxClass>(entity =>
        {
            entity.ToTable("tax_classes", table => table.HasCheckConstraint("ck_tax_class_country", "country ~ '^[A-Z]{2}$'"));
        });
        model.Entity<TaxRate>(entity =>
        {
            // The rate is a fraction, so 27 percent is stored as 0.27 and 27 fails. The Restrict
            // below means a tax class that still has rates cannot be deleted.
            entity.ToTable("tax_rates", table => { table.HasCheckConstraint("ck_tax_rate_value", "rate >= 0 AND rate <= 1"); table.HasCheckConstraint("ck_tax_rate_window", "valid_until IS NULL OR valid_until > valid_from"); });
            entity.HasOne<TaxClass>().WithMany().HasForeignKey(value => value.TaxClassId).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<DrsConfiguration>(entity =>
        {
            entity.ToTable("drs_configurations", table => { table.HasCheckConstraint("ck_drs_market", "market ~ '^[A-Z]{2}$' AND currency ~ '^[A-Z]{3}$'"); table.HasCheckConstraint("ck_drs_fee", "fee_amount >= 0"); table.HasCheckConstraint("ck_drs_window", "valid_until IS NULL OR valid_until > valid_from"); });
        });
        // The increment must be positive and decimal_places must lie between 0 and 4. Market and
        // currency follow the same two- and three-capital patterns as tenants and DRS
        // configurations.
        model.Entity<PaymentRoundingRule>(entity => entity.ToTable("payment_rounding_rules", table => { table.HasCheckConstraint("ck_rounding_market", "market ~ '^[A-Z]{2}$' AND currency ~ '^[A-Z]{3}$'"); table.HasCheckConstraint("ck_rounding_values", "increment > 0 AND decimal_places >= 0 AND decimal_places <= 4"); }));
        // The two products must differ, score lies in 0..1 and evidence_version starts at 1.
        model.Entity<PossibleDuplicateReview>(entity => entity.ToTable("possible_duplicate_reviews", table => table.HasCheckConstraint("ck_review_products", "first_product_id <> second_product_id AND score >= 0 AND score <= 1 AND evidence_version > 0")));
        // AND binds tighter than OR in SQL, so the inner part reads as (ACTIVE with no end) OR
        // (INACTIVE with both valid_until and end_operation_id set). Either branch must hold
        // together with source differing from survivor.
        model.Entity<ProductMergeRelation>(entity => entity.ToTable("product_merge_relations", table => table.HasCheckConstraint("ck_merge_relation", "source_product_id <> survivor_product_id AND (status = 'ACTIVE' AND valid_until IS NULL AND end_operation_id IS NULL OR status = 'INACTIVE' AND valid_until IS NOT NULL AND end_operation_id IS NOT NULL)")));
        // A barcode cannot be related to itself; counts are non-negative and confidence stays
        // within 0..1.
        model.Entity<GlobalBarcodeRelationship>(entity => entity.ToTable("global_barcode_relationships", table => table.HasCheckConstraint("ck_relationship_counts", "barcode_a <> barcode_b AND same_product_count >= 0 AND keep_separate_count >= 0 AND confidence >= 0 AND confidence <= 1")));
        model.Entity<Cart>(entity =>
        {
            // Worked example: merchandise_payable_total 1000 and drs_total 50 force
            // calculated_total 1050, and a rounding_adjustment of -2 then forces
            // final_payable_total 1048. Nothing bounds the rounding, so it may be negative. A cart
            // discount percent must lie in (0, 100] when set.
            entity.ToTable("carts", table => { table.HasCheckConstraint("ck_cart_money", "line_discount_total >= 0 AND promotion_discount_total >= 0 AND cart_discount_total >= 0 AND drs_total >= 0 AND calculated_total = merchandise_payable_total + drs_total AND final_payable_total = calculated_total + rounding_adjustment"); table.HasCheckConstraint("ck_cart_discount", "cart_discount_percent IS NULL OR (cart_discount_percent > 0 AND cart_discount_percent <= 100)"); });
            entity.HasIndex(value => new { value.TenantId, value.Id }).IsUnique();
        });
        model.Entity<CartLine>(entity =>
        {
            // A negative base price is accepted only when the applied price equals it, so negative
            // lines take no discount; otherwise the applied price must lie between 0 and the base
            // price. DRS snapshots follow drs_applicable: off means no configuration, a zero fee
            // and a zero quantity.
            entity.ToTable("cart_lines", table => { table.HasCheckConstraint("ck_cart_line_values", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND applied_unit_price_brutto >= 0 AND applied_unit_price_brutto <= base_unit_price_brutto) OR (base_unit_price_brutto < 0 AND applied_unit_price_brutto = base_unit_price_brutto)) AND drs_fee_snapshot >= 0 AND drs_quantity_per_merchandise_unit >= 0"); table.HasCheckConstraint("ck_cart_line_drs", "(drs_applicable AND drs_configuration_id_snapshot IS NOT NULL) OR (NOT drs_applicable AND drs_configuration_id_snapshot IS NULL AND drs_fee_snapshot = 0 AND drs_quantity_per_merchandise_unit = 0)"); });
            entity.HasOne<Cart>().WithMany().HasForeignKey(value => new { value.TenantId, value.CartId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<CartPricingPortion>(entity =>
        {
            // Uses the same price rule as cart lines, and a negative-price portion must also have
            // no discount_percent; a set percent lies in (0, 100].
            entity.ToTable("cart_pricing_portions", table => table.HasCheckConstraint("ck_cart_portion_values", "quantity > 0 AND ((base_unit_price_brutto >= 0 AND applied_unit_price_brutto >= 0 AND applied_unit_price_brutto <= base_unit_price_brutto) OR (base_unit_price_brutto < 0 AND applied_unit_price_brutto = base_unit_price_brutto AND discount_percent IS NULL)) AND (discount_percent IS NULL OR (discount_percent > 0 AND discount_percent <= 100))"));
        });
        model.Entity<GenericCategorySalePolicy>(entity => entity.ToTable("generic_category_sale_policies", table => table.HasCheckConstraint("ck_generic_policy_role", "minimum_role IN ('STAFF','MANAGER','ADMIN','OWNER')")));
        model.Entity<GenericCartLine>(entity => entity.ToTable("generic_cart_lines", table => table.HasCheckConstraint("ck_generic_cart_values", "quantity > 0 AND unit_price_brutto > 0 AND tax_rate_snapshot >= 0 AND tax_rate_snapshot <= 1")));
        model.Entity<LimitedProductPromotion>(entity =>
        {
            // Quota check: with total_quota 10, reserved 3 and consumed 7 the row is valid, and
            // reserving one more unit fails because 11 > 10. The promo price may be zero, and the
            // reservation lifetime must be positive.
            entity.ToTable("promotions", table => { table.HasCheckConstraint("ck_promotion_quota", "total_quota > 0 AND reserved_quantity >= 0 AND consumed_quantity >= 0 AND reserved_quantity + consumed_quantity <= total_quota"); table.HasCheckConstraint("ck_promotion_values", "promo_price_brutto >= 0 AND valid_until > valid_from AND reservation_lifetime_seconds > 0"); });
            // The unique index rejects only an identical product and window pair within a tenant;
            // it does not compare windows that merely overlap.
            entity.HasIndex(value => new { value.TenantId, value.ProductId, value.ValidFrom, value.ValidUntil }).IsUnique();
        });
        model.Entity<PromotionReservation>(entity =>
        {
            // A reservation is ACTIVE exactly when active_quantity is above zero. active_quantity
            // may sit below quantity while still ACTIVE, and every other status must have it at
            // zero.
            entity.ToTable("promotion_reservations", table => table.HasCheckConstraint("ck_reservation_state", "quantity > 0 AND active_quantity >= 0 AND active_quantity <= quantity AND ((status = 'ACTIVE' AND active_quantity > 0) OR (status <> 'ACTIVE' AND active_quantity = 0))"));
            // The principal key (TenantId, CartId, Id) makes EF add that triple as an alternate
            // key on CartLine, so a reservation's CartId must match the cart of the line it names.
            entity.HasOne<CartLine>().WithMany().HasForeignKey(value => new { value.TenantId, value.CartId, value.CartLineId }).HasPrincipalKey(value => new { value.TenantId, value.CartId, value.Id }).OnDelete(DeleteBehavior.Restrict);
            entity.HasOne<LimitedProductPromotion>().WithMany().HasForeignKey(value => new { value.TenantId, value.PromotionId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        model.Entity<Sale>(entity =>
        {
            // Worked chain: base 1200 minus line discount 100, promotion 50 and cart discount 50
            // gives merchandise_payable_total 1000. Adding drs_total 30 gives calculated_total
            // 1030, and rounding_adjustment -5 gives final_payable_total 1025, which must not be
            // negative.
            entity.ToTable("sales", table => table.HasCheckConstraint("ck_sale_totals", "base_merchandise_total >= 0 AND line_discount_total >= 0 AND promotion_discount_total >= 0 AND cart_discount_total >= 0 AND base_merchandise_total - line_discount_total - promotion_discount_total - cart_discount_total = merchandise_payable_total AND merchandise_payable_total + drs_total = calculated_total AND calculated_total + rounding_adjustment = final_payable_total AND final_payable_total >= 0"));
        });
        model.Entity<SaleLine>(entity =>
        {
            // Applies the same chain per line, ending at final_line_contribution; there is no
            // rounding term, which exists only on the sale.
            entity.ToTable("sale_lines", table => table.HasCheckConstraint("ck_sale_line_totals", "quantity > 0 AND base_merchandise_total - line_discount_total - promotion_discount_total - cart_discount_total = merchandise_payable_total AND merchandise_payable_total + drs_total = final_line_contribution"));
            // Deleting a sale deletes its lines, but the Restrict on payments below blocks
            // deleting any sale that has a payment.
            entity.HasOne<Sale>().WithMany().HasForeignKey(value => new { value.TenantId, value.SaleId }).OnDelete(DeleteBehavior.Cascade);
            entity.HasOne<TenantProduct>().WithMany().HasForeignKey(value => new { value.TenantId, value.ProductId }).HasPrincipalKey(value => new { value.TenantId, value.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        // Unlike cart portions, a sale portion cannot carry a negative price: the applied price
        // must lie between 0 and the base price.
        model.Entity<SalePricingPortion>(entity => entity.ToTable("sale_pricing_portions", table => table.HasCheckConstraint("ck_sale_portion_totals", "quantity > 0 AND base_unit_price_brutto >= applied_unit_price_brutto AND applied_unit_price_brutto >= 0 AND base_merchandise_total - line_discount_total - promotion_discount_total - cart_discount_total = merchandise_payable_total")));
        model.Entity<Payment>(entity =>
        {
            // Only transfers may be PENDING; cash and card payments must be COMPLETED.
            entity.ToTable("payments", table => { table.HasCheckConstraint("ck_payment_amount", "settlement_amount >= 0"); table.HasCheckConstraint("ck_payments_method", "method IN ('CASH','CARD','TRANSFER')"); table.HasCheckConstraint("ck_payments_status", "status='COMPLETED' OR (status='PENDING' AND method='TRANSFER')"); });
            entity.HasOne<Sale>().WithMany().HasForeignKey(value => new { value.TenantId, value.SaleId }).OnDelete(DeleteBehavior.Restrict);
            // A plain lookup index, so a sale may have several payments with the same status and
            // method.
            entity.HasIndex(value => new { value.TenantId, value.SaleId, value.Status, value.Method });
        });
        // Generic lines know only a cart discount: merchandise_payable_total is the base minus the
        // cart discount and equals the line contribution, with no DRS term. The base price must be
        // positive.
        model.Entity<GenericSaleLine>(entity => entity.ToTable("generic_sale_lines", table => table.HasCheckConstraint("ck_generic_sale_values", "quantity > 0 AND base_unit_price_brutto > 0 AND tax_rate_snapshot >= 0 AND tax_rate_snapshot <= 1 AND base_merchandise_total - cart_discount_total = merchandise_payable_total AND merchandise_payable_total = final_line_contribution")));
        model.Entity<CashSession>(entity =>
        {
            // Each status fixes which closing fields are set. OPEN has no count, variance or close
            // time. PENDING_VARIANCE_APPROVAL has a count, a non-zero variance and a reason, but
            // no close time. CLOSED has all three, with an approver exactly when variance is
            // non-zero. For a missing count, counted_cash >= 0 yields NULL, which a CHECK lets
            // through.
            entity.ToTable("cash_sessions", table => { table.HasCheckConstraint("ck_cash_session_money", "opening_float >= 0 AND counted_cash >= 0"); table.HasCheckConstraint("ck_cash_session_close", "(status='OPEN' AND counted_cash IS NULL AND variance IS NULL AND closed_at_utc IS NULL) OR (status='PENDING_VARIANCE_APPROVAL' AND counted_cash IS NOT NULL AND variance <> 0 AND variance_reason IS NOT NULL AND closed_at_utc IS NULL) OR (status='CLOSED' AND counted_cash IS NOT NULL AND variance IS NOT NULL AND closed_at_utc IS NOT NULL AND ((variance=0 AND variance_approver IS NULL) OR (variance<>0 AND variance_approver IS NOT NULL)))"); });
            entity.HasIndex(value => new { value.TenantId, value.Id }).IsUnique();
        });
        model.Entity<CashSessionNumberSequence>(entity =>
        {
            // last_value may be zero but never negative.
            entity.ToTable("cash_session_sequences", table =>
                table.HasCheckConstraint("ck_cash_session_sequence", "last_value >= 0"));
        });
        model.Entity<CashMovement>(entity =>
        {
            // Amount must be strictly positive.
            entity.ToTable("cash_movements", table => table.HasCheckConstraint("ck_cash_movement_amount", "amount > 0"));
        });
        model.Entity<CashSessionSettlementEffect>(entity =>
        {
            // A sale payment effect names a payment, no return settlement, and direction IN. A
            // return settlement effect names only the settlement and leaves direction
            // unconstrained. The amount may be zero.
            entity.ToTable("cash_session_settlement_effects", table => table.HasCheckConstraint("ck_cash_effect_source", "amount >= 0 AND ((source='SALE_PAYMENT' AND payment_id IS NOT NULL AND return_settlement_id IS NULL AND direction='IN') OR (source='RETURN_SETTLEMENT' AND payment_id IS NULL AND return_settlement_id IS NOT NULL))"));
            // PostgreSQL treats NULLs as distinct in a unique index, so rows with a NULL PaymentId
            // or ReturnSettlementId never collide, while each payment and each return settlement
            // can back at most one effect per tenant.
            entity.HasIndex(value => new { value.TenantId, value.PaymentId }).IsUnique();
            entity.HasIndex(value => new { value.TenantId, value.ReturnSettlementId }).IsUnique();
        });
        model.Entity<CommercialIntelligencePolicy>(entity =>
        {
            entity.ToTable("commercial_intelligence_policies", t =>
            {
                // Percent and gap values are fractions: minimum_savings_percent and
                // cost_increase_threshold_percent lie in 0..1, and margin_warning_gap lies in [0,
                // 1).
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
            // STAFF is absent from the list, so only MANAGER, ADMIN and OWNER mutations can be
            // recorded; advisory mutations below follow the same rule.
            entity.ToTable("commercial_policy_mutations", t =>
                t.HasCheckConstraint("ck_commercial_policy_mutation_role",
                    "actor_role IN ('MANAGER','ADMIN','OWNER')"));
        });

        model.Entity<CommercialAdvisory>(entity =>
        {
            entity.ToTable("commercial_advisories", t =>
            {
                // Requires 64 upper-case hex digits; lower-case input fails, the opposite of the
                // image hash check.
                t.HasCheckConstraint("ck_commercial_advisory_fingerprint",
                    "evidence_fingerprint ~ '^[0-9A-F]{64}$'");
                // OBSOLETE needs only obsoleted_at_utc, so an advisory dismissed earlier may keep
                // its dismissal time.
                t.HasCheckConstraint("ck_commercial_advisory_lifecycle",
                    "(status='ACTIVE' AND dismissed_at_utc IS NULL AND obsoleted_at_utc IS NULL)"
                    + " OR (status='DISMISSED' AND dismissed_at_utc IS NOT NULL AND obsoleted_at_utc IS NULL)"
                    + " OR (status='OBSOLETE' AND obsoleted_at_utc IS NOT NULL)");
            });
        });

        model.Entity<CommercialAdvisoryMutation>(entity =>
        {
            entity.ToTable("commercial_advisory_mutations", t =>
                t.HasCheckConstraint("ck_commercial_advisory_mutation_role",
                    "actor_role IN ('MANAGER','ADMIN','OWNER')"));
        });

        model.Entity<CentralDeviceCredential>(entity =>
        {
            // A credential must expire strictly after its rotation time.
            entity.ToTable("central_device_credentials", t =>
                t.HasCheckConstraint("ck_central_device_credential_expiry",
                    "valid_until > rotated_at"));
            entity.HasIndex(value => new { value.TenantId, value.StoreId, value.DeviceId });
            // CredentialId is unique across all tenants, while the tenant, store and device index
            // is non-unique and allows several credentials per device.
            entity.HasIndex(value => value.CredentialId).IsUnique();
        });

        model.Entity<CentralSyncChange>(entity =>
        {
            entity.ToTable("central_sync_changes", t =>
            {
                t.HasCheckConstraint("ck_central_sync_change_version", "entity_version > 0");
                // Only contract versions 1 and 2 are accepted, and the dependency list must be a
                // JSON array, so '[]' passes while '{}' or a bare string fails.
                t.HasCheckConstraint("ck_central_sync_change_contract",
                    "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'");
            });
        });

        model.Entity<CentralSyncMutation>(entity =>
        {
            entity.ToTable("central_sync_mutations", t =>
                t.HasCheckConstraint("ck_central_sync_mutation_contract",
                    "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'"));
        });

        model.Entity<CentralSyncCheckpoint>(entity =>
        {
            // Sequence positions may start at zero but never go negative; the retention state
            // below follows the same rule.
            entity.ToTable("central_sync_checkpoints", t =>
                t.HasCheckConstraint("ck_central_sync_checkpoint_sequence",
                    "last_acknowledged_sequence >= 0"));
        });

        model.Entity<CentralSyncRetentionState>(entity =>
        {
            entity.ToTable("central_sync_retention_states", t =>
                t.HasCheckConstraint("ck_central_sync_retention_sequence",
                    "earliest_available_sequence >= 0"));
        });

        model.Entity<PlatformIdentityProvisioning>(entity =>
        {
            // Only PLATFORM_ADMIN may be recorded as the commissioning actor.
            entity.ToTable("platform_identity_provisionings", t =>
                t.HasCheckConstraint("ck_platform_identity_commissioning_actor",
                    "administrative_actor_type = 'PLATFORM_ADMIN'"));
        });

        // Each Configure method gets the same builder. They run after the inline blocks above, and
        // the tenant filter loop below runs after all of them, so it also reaches their entity
        // types unless those types declare a filter themselves.
        ConfigureCapabilities(model);
        ConfigureCommercialIntelligence(model);
        ConfigurePeripherals(model);
        ConfigureCentralSync(model);
        ConfigureDeviceActivation(model);
        ConfigureSoftwareDistribution(model);
        ConfigureInventory(model);
        ConfigurePurchaseOrders(model);
        ConfigureReceiving(model);
        ConfigureReorder(model);
        ConfigureReturns(model);
        ConfigureSuppliers(model);
        ConfigureWebshop(model);
        ConfigureCommerceEvidence(model);
        ConfigureCashSessions(model);
        ConfigureLotManagement(model);
        ConfigureStocktake(model);
        // The decimal precision pass, then the table names, and last the column names, each over
        // every entity configured before it.
        ConfigureReceivingReturnsAndStocktakeChecks(model);
        ConfigureAdjustmentsAndStockTransfers(model);
        ConfigureTransferWebAndSupplierChecks(model);
        ConfigureReceiptsPrintingAndInventory(model);
        // A context sees only its own tenant: its tenant row, and the rows of every tenant-scoped
        // entity that no block above gave a filter (the services read Tenants.SingleAsync() and
        // step past the filter with IgnoreQueryFilters where they mean to).
        model.Entity<Tenant>().HasQueryFilter(value => value.Id == TenantId);
        // Picks each entity type with a TenantId property and no filter declared on it, so filters
        // set earlier, including Tenant's filter on Id, are not replaced. ToList takes the
        // snapshot before the loop starts changing the model.
        foreach (var entity in model.Model.GetEntityTypes().Where(e => e.FindProperty("TenantId") is not null && !e.GetDeclaredQueryFilters().Any()).ToList())
        {
            // Builds value => EF.Property<Guid>(value, "TenantId") == this.TenantId by hand, since
            // the CLR type is known only at run time; reading the property by name also works when
            // TenantId is a shadow property.
            var value = Expression.Parameter(entity.ClrType, "value");
            var tenantId = Expression.Call(typeof(EF), nameof(EF.Property), new[] { typeof(Guid) }, value, Expression.Constant("TenantId"));
            // Referencing this through a constant lets EF Core treat TenantId as a context member
            // and read it from the context that runs each query, even though the model itself is
            // built once and cached.
            model.Entity(entity.ClrType).HasQueryFilter(Expression.Lambda(Expression.Equal(tenantId, Expression.Property(Expression.Constant(this), nameof(TenantId))), value));
        }
        // Clears the field now that the model is complete.
        modelBuilderInProgress = null;
    }

    /// <summary>
    /// Enums are stored as their names: the CHECK constraints and the raw SQL compare names.
    /// </summary>
    protected override void ConfigureConventions(ModelConfigurationBuilder configurationBuilder)
    {
        // Every enum property maps to its member name, so renaming a member changes the stored
        // text; existing rows and the CHECK lists that spell those names would then no longer
        // match.
        configurationBuilder.Properties<Enum>().HaveConversion<string>();
        // A DateTime here is a store's local wall-clock time (Receipt.LocalOccurrenceSnapshot); instants
        // are DateTimeOffset. It is stored as it reads, without a zone.
        configurationBuilder.Properties<DateTime>().HaveColumnType("timestamp without time zone");
    }
}
