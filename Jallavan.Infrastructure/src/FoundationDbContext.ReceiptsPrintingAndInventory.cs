/*
 * Adds the receipt, printing, device activation, catalogue sync, software release and inventory
 * parts of the EF Core model to FoundationDbContext. It sets table names, length and precision
 * limits, concurrency tokens, unique and composite indexes, tenant-scoped foreign keys, and
 * PostgreSQL check constraints that enforce arithmetic and state rules in the database itself.
 * ConfigureReceiptsPrintingAndInventory does all of this on one ModelBuilder, then renames every
 * column in the model to snake_case with ToSnakeCase. The constraint and filter SQL is written
 * against those snake_case names, so the renaming loop must stay last, after every entity here is
 * registered.
 */
using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq.Expressions;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Each of these properties calls Set&lt;T&gt;() on every read rather than caching a set in a
    /// field.
    /// </summary>
    public DbSet<TenantProduct> TenantProducts => Set<TenantProduct>();
    public DbSet<SoftwareRelease> SoftwareReleases => Set<SoftwareRelease>();
    public DbSet<SoftwareReleaseArtifact> SoftwareReleaseArtifacts => Set<SoftwareReleaseArtifact>();

    /// <summary>
    /// Check constraints and the index filter are raw SQL, so they refer to columns such as
    /// store_code and last_value, which exist only after the renaming loop at the end of this
    /// method runs.
    /// </summary>
    private void ConfigureReceiptsPrintingAndInventory(ModelBuilder builder)
    {
        builder.Entity<ReceiptStoreConfiguration>(x =>
        {
            // The code must start with an uppercase letter or digit, followed by 1 to 15 of
            // uppercase letters, digits, '_' or '-', giving 2 to 16 characters. For example,
            // "ST-01" passes, while "a1" and "X" fail.
            x.ToTable("receipt_store_configurations", t => t.HasCheckConstraint("ck_receipt_store_code", "store_code ~ '^[A-Z0-9][A-Z0-9_-]{1,15}$'"));
            x.Property(p => p.Address).HasMaxLength(1024);
            x.Property(p => p.Version).IsConcurrencyToken();
            x.HasIndex(p => p.StoreId).IsUnique();
        });
        builder.Entity<StoreOpeningHour>(x =>
        {
            // An open day needs both times, with close strictly after open, so a span past
            // midnight such as 22:00 to 02:00 is rejected. A closed day must have both times null.
            x.ToTable("store_opening_hours", t => t.HasCheckConstraint("ck_store_opening_hour_state", "(is_open AND open_time IS NOT NULL AND close_time IS NOT NULL AND close_time > open_time) OR (NOT is_open AND open_time IS NULL AND close_time IS NULL)"));
        });
        builder.Entity<ReceiptNumberSequence>(x =>
        {
            // The counter starts at zero and must never go negative.
            x.ToTable("receipt_number_sequences", t => t.HasCheckConstraint("ck_receipt_sequence", "last_value >= 0"));
            // One counter per store and local day, the key EfReceiptService seeds on.
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.LocalDate }).IsUnique();
        });
        builder.Entity<Receipt>(x =>
        {
            x.ToTable("receipts", t =>
            {
                // Only these three uppercase payment method values can be stored.
                t.HasCheckConstraint("ck_receipts_payment_method_snapshot", "payment_method_snapshot IN ('CASH','CARD','TRANSFER')");
                // The totals must chain exactly. For example, base 100.00 minus discounts of 5.00,
                // 3.00 and 2.00 gives a payable of 90.00. Adding drs 0.50 gives a calculated total
                // of 90.50. A rounding adjustment of -0.50 gives a final total of 90.00, and the
                // payment snapshot must also be 90.00.
                t.HasCheckConstraint("ck_receipt_totals", "base_merchandise_total >= 0 AND line_discount_total >= 0 AND promotion_discount_total >= 0 AND cart_discount_total >= 0 AND base_merchandise_total-line_discount_total-promotion_discount_total-cart_discount_total=merchandise_payable_total AND merchandise_payable_total+drs_total=calculated_total AND calculated_total+rounding_adjustment=final_payable_total AND payment_amount_snapshot=final_payable_total");
                // The hash must be 64 uppercase hex characters, which matches its 64-character
                // column length. The software artifact hash further down is lowercase.
                t.HasCheckConstraint("ck_receipt_token", "protected_lookup_token LIKE 'v1.%' AND lookup_token_hash ~ '^[0-9A-F]{64}$'");
            });
            x.Property(p => p.StoreCodeSnapshot).HasMaxLength(32);
            x.Property(p => p.ReceiptNumber).HasMaxLength(63);
            x.Property(p => p.ProtectedLookupToken).HasMaxLength(4096);
            x.Property(p => p.LookupTokenHash).HasMaxLength(64);
        });
        builder.Entity<PrintJob>(x =>
        {
            x.Property(p => p.CurrentClaimant).HasMaxLength(256);
            // The unique receipt index allows at most one print job per receipt.
            x.HasIndex(p => p.ReceiptId).IsUnique();
            x.HasIndex(p => new { p.StoreId, p.State, p.LeaseExpiresAt }).HasDatabaseName("ix_print_job_store_state_lease");
            // A PROCESSING job needs a claimant, a claim time, a lease ending after that claim and
            // a current target. Any other state needs claimant, claim time and lease all null, so
            // leaving PROCESSING requires clearing all three in the same update.
            x.ToTable(t => t.HasCheckConstraint("ck_print_job_claim", "attempt_count >= 0 AND ((state='PROCESSING' AND current_claimant IS NOT NULL AND claimed_at IS NOT NULL AND lease_expires_at > claimed_at AND current_target_id IS NOT NULL) OR (state<>'PROCESSING' AND current_claimant IS NULL AND claimed_at IS NULL AND lease_expires_at IS NULL))"));
            // Restrict stops deletion of a receipt that still has a print job.
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => p.ReceiptId).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<PrintAttempt>(x =>
        {
            // Attempt numbers are unique within a job and, by the check below, start above zero.
            x.HasIndex(p => new { p.PrintJobId, p.AttemptNumber }).IsUnique();
            x.ToTable(t => t.HasCheckConstraint("ck_print_attempt_time", "attempt_number > 0 AND lease_expires_at > claimed_at"));
            x.HasOne<PrintJob>().WithMany().HasForeignKey(p => p.PrintJobId).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => p.ReceiptId).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<PrinterTarget>(x =>
        {
            // Keying on (TenantId, StoreId) against Store's (TenantId, Id) means a printer target
            // can only point at a store of its own tenant.
            x.HasOne<Store>().WithMany().HasForeignKey(p => new { p.TenantId, p.StoreId }).HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        // Failed attempts stay between zero and the maximum, and the maximum itself is limited to
        // 1 through 20.
        builder.Entity<DeviceActivationCode>().ToTable(t => t.HasCheckConstraint("ck_device_activation_code_attempts", "failed_attempts >= 0 AND failed_attempts <= maximum_attempts AND maximum_attempts BETWEEN 1 AND 20"));
        builder.Entity<GlobalCatalogueChange>().ToTable(t =>
        {
            t.HasCheckConstraint("ck_global_catalogue_change_sequence", "sequence > 0");
            t.HasCheckConstraint("ck_global_catalogue_change_version", "global_product_version > 0");
        });
        // Sequence is assigned by the database on insert, as for central sync changes.
        builder.Entity<GlobalCatalogueChange>().Property(x => x.Sequence).ValueGeneratedOnAdd();
        // The sequence is unique and, by the check above, above zero.
        builder.Entity<GlobalCatalogueChange>().HasIndex(x => x.Sequence).IsUnique();
        // A checkpoint of 0 lies below every change sequence, since those start above zero.
        builder.Entity<TenantGlobalCatalogueCheckpoint>().ToTable(t => t.HasCheckConstraint("ck_tenant_global_catalogue_checkpoint_sequence", "last_applied_sequence >= 0"));
        builder.Entity<SoftwareReleaseArtifact>().ToTable(t =>
        {
            t.HasCheckConstraint("ck_software_artifact_role", "role IN ('INSTALLER','UPDATE_PAYLOAD')");
            t.HasCheckConstraint("ck_software_artifact_size", "bytes > 0");
            // The hash must be 64 lowercase hex characters, and the size must be at least one
            // byte.
            t.HasCheckConstraint("ck_software_artifact_hash", "sha256 ~ '^[0-9a-f]{64}$'");
        });
        builder.Entity<InventoryBalance>(x =>
        {
            // A balance row can exist only once it is initialized and has a ledger sequence of at
            // least 1.
            x.ToTable("inventory_balances", t => t.HasCheckConstraint("ck_inventory_balance", "initialized AND ledger_sequence >= 1"));
            // Precision (18, 6) allows 12 digits before the decimal point and 6 after it.
            x.Property(p => p.Quantity).HasPrecision(18, 6);
        });
        builder.Entity<InventoryTrackingPolicy>(x =>
        {
            // The scope decides which keys are set: TENANT sets neither, STORE sets only the
            // store, and PRODUCT sets only the product.
            x.ToTable("inventory_tracking_policies", t => t.HasCheckConstraint("ck_inventory_policy_scope", "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL)"));
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Version).IsConcurrencyToken();
            // AreNullsDistinct(false) makes nulls compare equal in this unique index, so a second
            // TENANT-scope row for the same tenant collides instead of slipping past on null store
            // and product.
            x.HasIndex(p => new { p.TenantId, p.Scope, p.StoreId, p.ProductId }).IsUnique().AreNullsDistinct(false);
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId });
        });
        builder.Entity<InventoryPolicyMutation>(x =>
        {
            x.ToTable("inventory_policy_mutations", t =>
            {
                t.HasCheckConstraint("ck_inventory_policy_mutation_scope", "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL)");
                // A null before_mode is allowed alongside the three named modes.
                t.HasCheckConstraint("ck_inventory_policy_before_mode", "before_mode IS NULL OR before_mode IN ('NOT_TRACKED','TRACKED_ADVISORY','TRACKED_ENFORCED')");
            });
            x.Property(p => p.Actor).HasMaxLength(256);
            // An operation id can be recorded only once per tenant, so a repeated insert with the
            // same id fails.
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
        });
        builder.Entity<LotPolicy>(x =>
        {
            // This adds STORE_PRODUCT, which sets both keys, to the three scopes used by tracking
            // policies.
            x.ToTable("lot_policies", t => t.HasCheckConstraint(
                "ck_lot_policy_scope",
                "(scope = 'TENANT' AND store_id IS NULL AND product_id IS NULL) OR " +
                "(scope = 'STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR " +
                "(scope = 'PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL) OR " +
                "(scope = 'STORE_PRODUCT' AND store_id IS NOT NULL AND product_id IS NOT NULL)"));
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Version).IsConcurrencyToken();
            x.HasIndex(p => new { p.TenantId, p.Scope, p.StoreId, p.ProductId }).IsUnique().AreNullsDistinct(false);
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId });
        });
        builder.Entity<LotPolicyMutation>(x =>
        {
            x.ToTable("lot_policy_mutations");
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Reason).HasMaxLength(1000);
            x.Property(p => p.ContextFingerprint).HasMaxLength(64);
            x.Property(p => p.BeforeSnapshot).HasMaxLength(8000);
            x.Property(p => p.AfterSnapshot).HasMaxLength(8000);
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
            // The composite key keeps each mutation inside its policy's tenant, and Restrict
            // blocks deleting a policy that has mutations.
            x.HasOne<LotPolicy>().WithMany().HasForeignKey(p => new { p.TenantId, p.PolicyId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<LotAuthority>(x =>
        {
            x.ToTable("lot_authorities");
            x.Property(p => p.Version).IsConcurrencyToken();
            // Each tenant, store and product pair has exactly one authority row.
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId }).IsUnique();
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(p => new { p.TenantId, p.ProductId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<LotAuthorityEpoch>(x =>
        {
            x.ToTable("lot_authority_epochs");
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Reason).HasMaxLength(1000);
            x.Property(p => p.BalanceQuantitySnapshot).HasPrecision(18, 6);
            // The filter allows at most one ACTIVE epoch per tenant, store and product, and any
            // number in other statuses. Its status column name depends on the snake_case renaming.
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId }).IsUnique().HasFilter("status = 'ACTIVE'");
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
        });
        builder.Entity<InventoryLot>(x =>
        {
            x.ToTable("inventory_lots");
            x.Property(p => p.SupplierLotNumber).HasMaxLength(256);
            x.Property(p => p.CreatedBy).HasMaxLength(256);
            x.Property(p => p.BlockReason).HasMaxLength(1000);
            // Each received lot id maps to at most one inventory lot.
            x.HasIndex(p => p.ReceivedLotId).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ExpiryDate });
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId });
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(p => new { p.TenantId, p.ProductId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<LotProjection>(x =>
        {
            x.ToTable("lot_projections", t => t.HasCheckConstraint("ck_lot_projection_nonnegative", "remaining_quantity >= 0"));
            x.Property(p => p.RemainingQuantity).HasPrecision(18, 6);
            x.Property(p => p.Version).IsConcurrencyToken();
            // A lot has at most one projection per authority epoch, and its remaining quantity can
            // never go below zero.
            x.HasIndex(p => new { p.TenantId, p.AuthorityEpochId, p.LotId }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId, p.RemainingQuantity });
            x.HasOne<InventoryLot>().WithMany().HasForeignKey(p => new { p.TenantId, p.LotId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<UnlottedProjection>(x =>
        {
            x.ToTable("unlotted_projections", t => t.HasCheckConstraint("ck_unlotted_projection_nonnegative", "remaining_quantity >= 0"));
            x.Property(p => p.RemainingQuantity).HasPrecision(18, 6);
            x.Property(p => p.Version).IsConcurrencyToken();
            // Each authority epoch has at most one unlotted projection.
            x.HasIndex(p => new { p.TenantId, p.AuthorityEpochId }).IsUnique();
        });
        builder.Entity<InventoryMovement>(x =>
        {
            x.ToTable("inventory_movements", t =>
            {
                // OPENING_BALANCE and REBASELINE may carry a zero quantity, while every other type
                // needs a positive one.
                t.HasCheckConstraint("ck_inventory_movement_quantity", "(type IN ('OPENING_BALANCE','REBASELINE') AND quantity >= 0) OR (type NOT IN ('OPENING_BALANCE','REBASELINE') AND quantity > 0)");
                // IN adds, OUT subtracts and NONE leaves the quantity unchanged. For example,
                // before 10 with an OUT of 3 must give after 7. NONE is valid only when the
                // movement does not affect sellable stock.
                t.HasCheckConstraint("ck_inventory_movement_effect", "(affects_sellable AND direction='IN' AND after_quantity=before_quantity+quantity) OR (affects_sellable AND direction='OUT' AND after_quantity=before_quantity-quantity) OR (NOT affects_sellable AND direction='NONE' AND after_quantity=before_quantity)");
                // Sellable stock may drop below zero only through SALE_OUT or EXCHANGE_SALE_OUT
                // from ONLINE_POS or OFFLINE_POS. For example, before 2 with a POS sale of 5 can
                // end at -3, but any other OUT reaching -3 is rejected.
                t.HasCheckConstraint("ck_inventory_movement_negative_authority", "after_quantity >= 0 OR direction='IN' OR NOT affects_sellable OR (direction='OUT' AND type IN ('SALE_OUT','EXCHANGE_SALE_OUT') AND origin IN ('ONLINE_POS','OFFLINE_POS'))");
            });
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            x.Property(p => p.BeforeQuantity).HasPrecision(18, 6);
            x.Property(p => p.AfterQuantity).HasPrecision(18, 6);
        });
        builder.Entity<InventoryShortage>(x =>
        {
            // A shortage row requires the request to exceed the available stock, with two allowed
            // outcomes. In the capped outcome, before 3 and requested 5 give deducted 3, shortage
            // 2 and after 0. In the full outcome, deducted 5, shortage 2 and after -2. A negative
            // before counts as zero available.
            x.ToTable("inventory_shortages", t => t.HasCheckConstraint("ck_inventory_shortage", "requested_quantity > 0 AND deducted_quantity >= 0 AND shortage_quantity > 0 AND ((requested_quantity=deducted_quantity+shortage_quantity AND deducted_quantity <= GREATEST(before_quantity,0) AND after_quantity=before_quantity-deducted_quantity AND after_quantity >= 0) OR (deducted_quantity=requested_quantity AND shortage_quantity=requested_quantity-LEAST(requested_quantity,GREATEST(before_quantity,0)) AND after_quantity=before_quantity-requested_quantity))"));
            x.Property(p => p.RequestedQuantity).HasPrecision(18, 6);
            x.Property(p => p.DeductedQuantity).HasPrecision(18, 6);
            x.Property(p => p.ShortageQuantity).HasPrecision(18, 6);
            x.Property(p => p.BeforeQuantity).HasPrecision(18, 6);
            x.Property(p => p.AfterQuantity).HasPrecision(18, 6);
        });
        builder.Entity<ReturnDispositionAllocation>(x =>
        {
            x.ToTable("return_disposition_allocations", t =>
                t.HasCheckConstraint("ck_return_disposition_quantity", "quantity > 0"));
            x.Property(p => p.Quantity).HasPrecision(18, 6);
        });
        // This loop renames only the column names, not the tables, and it covers every entity type
        // in the model at this point, including ones configured elsewhere.
        foreach (var entity in builder.Model.GetEntityTypes())
            foreach (var property in entity.GetProperties())
                property.SetColumnName(ToSnakeCase(property.Name));
    }

    /// <summary>
    /// Each uppercase letter after the first gets a '_' and is lowercased, and the first character
    /// is only lowercased. For example, "LookupTokenHash" becomes "lookup_token_hash", "Sha256"
    /// becomes "sha256", and consecutive capitals such as "ABC" become "a_b_c".
    /// </summary>
    private static string ToSnakeCase(string name) => string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));
}
