using System;
using System.Linq;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using System.Linq.Expressions;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class FoundationDbContext(DbContextOptions<FoundationDbContext> options)
    : DbContext(options)
{
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<TenantSubscriptionSnapshot> TenantSubscriptionSnapshots => Set<TenantSubscriptionSnapshot>();
    public DbSet<TenantProduct> TenantProducts => Set<TenantProduct>();
    public DbSet<Store> Stores => Set<Store>();
    public DbSet<StoreProfileVersion> StoreProfileVersions => Set<StoreProfileVersion>();
    public DbSet<ReceiptStoreConfiguration> ReceiptStoreConfigurations => Set<ReceiptStoreConfiguration>();
    public DbSet<StoreOpeningHour> StoreOpeningHours => Set<StoreOpeningHour>();
    public DbSet<ReceiptNumberSequence> ReceiptNumberSequences => Set<ReceiptNumberSequence>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<ReceiptSequence> ReceiptSequences => Set<ReceiptSequence>();
    public DbSet<ReceiptItemSnapshot> ReceiptItemSnapshots => Set<ReceiptItemSnapshot>();
    public DbSet<ReceiptPreviewInitializationRequest> ReceiptPreviewInitializationRequests => Set<ReceiptPreviewInitializationRequest>();
    public DbSet<ReceiptIntegrityIssue> ReceiptIntegrityIssues => Set<ReceiptIntegrityIssue>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<PrintAttempt> PrintAttempts => Set<PrintAttempt>();
    public DbSet<PrinterTarget> PrinterTargets => Set<PrinterTarget>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<DeviceActivationCode> DeviceActivationCodes => Set<DeviceActivationCode>();
    public DbSet<DeviceCredential> DeviceCredentials => Set<DeviceCredential>();
    public DbSet<SyncChangeRecord> SyncChangeRecords => Set<SyncChangeRecord>();
    public DbSet<GlobalCatalogueChange> GlobalCatalogueChanges => Set<GlobalCatalogueChange>();
    public DbSet<TenantGlobalCatalogueCheckpoint> TenantGlobalCatalogueCheckpoints => Set<TenantGlobalCatalogueCheckpoint>();
    public DbSet<SyncOperationIdentity> SyncOperationIdentities => Set<SyncOperationIdentity>();
    public DbSet<UpdateChannel> UpdateChannels => Set<UpdateChannel>();
    public DbSet<SoftwareRelease> SoftwareReleases => Set<SoftwareRelease>();
    public DbSet<SoftwareReleaseArtifact> SoftwareReleaseArtifacts => Set<SoftwareReleaseArtifact>();
    public DbSet<SoftwareRolloutWave> SoftwareRolloutWaves => Set<SoftwareRolloutWave>();
    public DbSet<DeviceUpdateState> DeviceUpdateStates => Set<DeviceUpdateState>();
    public DbSet<SoftwareUpdateEvent> SoftwareUpdateEvents => Set<SoftwareUpdateEvent>();
    public DbSet<InventoryBalance> InventoryBalances => Set<InventoryBalance>();
    public DbSet<InventoryTrackingPolicy> InventoryTrackingPolicies => Set<InventoryTrackingPolicy>();
    public DbSet<InventoryPolicyMutation> InventoryPolicyMutations => Set<InventoryPolicyMutation>();
    public DbSet<LotPolicy> LotPolicies => Set<LotPolicy>();
    public DbSet<LotPolicyMutation> LotPolicyMutations => Set<LotPolicyMutation>();
    public DbSet<LotAuthority> LotAuthorities => Set<LotAuthority>();
    public DbSet<LotAuthorityEpoch> LotAuthorityEpochs => Set<LotAuthorityEpoch>();
    public DbSet<InventoryLot> InventoryLots => Set<InventoryLot>();
    public DbSet<LotProjection> LotProjections => Set<LotProjection>();
    public DbSet<UnlottedProjection> UnlottedProjections => Set<UnlottedProjection>();
    public DbSet<InventoryMovement> InventoryMovements => Set<InventoryMovement>();
    public DbSet<InventoryShortage> InventoryShortages => Set<InventoryShortage>();
    public DbSet<ReturnDispositionAllocation> ReturnDispositionAllocations => Set<ReturnDispositionAllocation>();
    public DbSet<TaxProfile> TaxProfiles => Set<TaxProfile>();
    public DbSet<UploadedObject> UploadedObjects => Set<UploadedObject>();
    public DbSet<ProductImportBatch> ProductImportBatches => Set<ProductImportBatch>();
    public DbSet<ProductImportRowResult> ProductImportRowResults => Set<ProductImportRowResult>();
    public DbSet<ProductImportCommit> ProductImportCommits => Set<ProductImportCommit>();

    protected override void OnModelCreating(ModelBuilder builder)
    {
        builder.Entity<ReceiptStoreConfiguration>(x =>
        {
            // Store codes are 2 to 16 characters: an uppercase letter or digit first, then
            // uppercase letters, digits, underscores or hyphens. For example, "S1" and "MAIN-01"
            // pass, while "a1" and a single "A" fail.
            x.ToTable("receipt_store_configurations", t => t.HasCheckConstraint("ck_receipt_store_code", "store_code ~ '^[A-Z0-9][A-Z0-9_-]{1,15}$'"));
            x.Property(p => p.DefaultTimeZone).HasMaxLength(64);
            x.Property(p => p.Label).HasMaxLength(512);
            x.Property(p => p.Address).HasMaxLength(1024);
            x.Property(p => p.Phone).HasMaxLength(64);
            x.Property(p => p.TaxId).HasMaxLength(64);
            x.Property(p => p.BranchCode).HasMaxLength(32);
            x.Property(p => p.ReceiptPrefix).HasMaxLength(16);
            x.Property(p => p.Footer).HasMaxLength(1024);
            x.Property(p => p.PaperWidthMilliimeters).HasPrecision(8, 2);
            x.Property(p => p.Version).IsConcurrencyToken();
            x.HasIndex(p => p.StoreId).IsUnique();
        });
        builder.Entity<StoreOpeningHour>(x =>
        {
            // An open day needs both times, with close after open. A closed day must have both
            // times null. Hours cannot run past midnight, because close_time must be greater than
            // open_time.
            x.ToTable("store_opening_hours", t => t.HasCheckConstraint("ck_store_opening_hour_state", "(is_open AND open_time IS NOT NULL AND close_time IS NOT NULL AND close_time > open_time) OR (NOT is_open AND open_time IS NULL AND close_time IS NULL)"));
            // Each store configuration has at most one row per weekday.
            x.HasIndex(p => new { p.StoreConfigurationId, p.DayOfWeek }).IsUnique();
        });
        builder.Entity<ReceiptNumberSequence>(x =>
        {
            // The counter starts at zero and must never go negative. The Version token makes two
            // concurrent increments conflict instead of both succeeding.
            x.ToTable("receipt_number_sequences", t => t.HasCheckConstraint("ck_receipt_sequence", "last_value >= 0"));
            x.Property(p => p.Version).IsConcurrencyToken();
            x.HasIndex(p => p.StoreId).IsUnique();
        });
        builder.Entity<Receipt>(x =>
        {
            x.ToTable("receipts", t =>
            {
                t.HasCheckConstraint("ck_receipts_payment_method_snapshot", "payment_method_snapshot IN ('CASH','CARD','TRANSFER')");
                // This enforces the whole totals chain in the database. Example: base 100.00 -
                // line 5.00 - promotion 3.00 - cart 2.00 = payable 90.00; + drs 0.50 = calculated
                // 90.50; + rounding -0.50 = final 90.00, and the payment snapshot must also be
                // 90.00. Discounts are stored as non-negative amounts and subtracted.
                // audited_payable_total is not part of this chain.
                t.HasCheckConstraint("ck_receipt_totals", "base_merchandise_total >= 0 AND line_discount_total >= 0 AND promotion_discount_total >= 0 AND cart_discount_total >= 0 AND base_merchandise_total-line_discount_total-promotion_discount_total-cart_discount_total=merchandise_payable_total AND merchandise_payable_total+drs_total=calculated_total AND calculated_total+rounding_adjustment=final_payable_total AND payment_amount_snapshot=final_payable_total");
                // Only tokens with the "v1." prefix are accepted. The hash must be 64 uppercase
                // hex characters, so a lowercase hex digest is rejected.
                t.HasCheckConstraint("ck_receipt_token", "protected_lookup_token LIKE 'v1.%' AND lookup_token_hash ~ '^[0-9A-F]{64}$'");
            });
            x.Property(p => p.StoreCodeSnapshot).HasMaxLength(32);
            x.Property(p => p.ReceiptNumber).HasMaxLength(63);
            x.Property(p => p.ProtectedLookupToken).HasMaxLength(4096);
            x.Property(p => p.LookupTokenHash).HasMaxLength(64);
            x.Property(p => p.ReceiptKind).HasMaxLength(32);
            x.Property(p => p.CurrencyCode).HasMaxLength(3);
            x.Property(p => p.StoreLabelSnapshot).HasMaxLength(512);
            x.Property(p => p.DrsProductCodeSnapshot).HasMaxLength(128);
            x.Property(p => p.DrsProductNameSnapshot).HasMaxLength(512);
            x.Property(p => p.OpenedBy).HasMaxLength(256);
            x.Property(p => p.CancelReason).HasMaxLength(1000);
            x.Property(p => p.CorrectionReason).HasMaxLength(1000);
            x.Property(p => p.SupersessionReason).HasMaxLength(1000);
            // All these nullable text columns share a 256-character limit.
            foreach (var property in new Expression<Func<Receipt, string?>>[] { p => p.ApplicationVersion, p => p.HardwareFingerprint, p => p.FingerprintClass, p => p.OperatingSystemIdentity, p => p.GeneratedByUser, p => p.CorrectedByUser, p => p.SupersededByUser, p => p.CancelledByUser, p => p.SupersededByReceiptNumber, p => p.CorrectionOriginalReceiptNumber, p => p.CancellationOriginalReceiptNumber }) x.Property(property).HasMaxLength(256);
            // Money uses two decimal places. Any value with more scale is rounded by the column
            // type.
            foreach (var property in new Expression<Func<Receipt, decimal>>[] { p => p.BaseMerchandiseTotal, p => p.LineDiscountTotal, p => p.PromotionDiscountTotal, p => p.CartDiscountTotal, p => p.MerchandisePayableTotal, p => p.DrsTotal, p => p.AuditedPayableTotal, p => p.CalculatedTotal, p => p.FinalPayableTotal, p => p.RoundingAdjustment }) x.Property(property).HasPrecision(18, 2);
            x.Property(p => p.Version).IsConcurrencyToken();
            x.HasIndex(p => p.UsageFacts); x.HasIndex(p => p.LookupTokenHash); x.HasIndex(p => p.ReceiptNumber); x.HasIndex(p => p.InitializationRequestId).IsUnique();
            // This serves lookups filtered by tenant and store and then narrowed by fingerprint
            // class and issue time.
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.FingerprintClass, p.IssuedAt, p.ReceiptNumber });
            // The four user columns each hold a foreign key to a Device row. Restrict blocks
            // deleting a device that is still referenced.
            foreach (var property in new Expression<Func<Receipt, object?>>[] { p => p.GeneratedByUser, p => p.CorrectedByUser, p => p.SupersededByUser, p => p.CancelledByUser })
                x.HasOne<Device>().WithMany().HasForeignKey(property).OnDelete(DeleteBehavior.Restrict);
            // Links to the original receipt go through (TenantId, ReceiptNumber), so they can only
            // reach a receipt in the same tenant. This also makes that pair an alternate key, so a
            // receipt number must be unique within a tenant.
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => new { p.TenantId, p.CorrectionOriginalReceiptNumber }).HasPrincipalKey(p => new { p.TenantId, p.ReceiptNumber }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => new { p.TenantId, p.SupersededByReceiptNumber }).HasPrincipalKey(p => new { p.TenantId, p.ReceiptNumber }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => new { p.TenantId, p.CancellationOriginalReceiptNumber }).HasPrincipalKey(p => new { p.TenantId, p.ReceiptNumber }).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<ReceiptSequence>(x =>
        {
            // Each receipt has at most one sequence row.
            x.HasIndex(p => p.ReceiptId).IsUnique();
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => p.ReceiptId).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<ReceiptItemSnapshot>(x =>
        {
            x.Property(p => p.ProductDisplayName).HasMaxLength(240);
            x.Property(p => p.PackSizeSnapshot).HasMaxLength(64);
            x.Property(p => p.UnitDescriptionSnapshot).HasMaxLength(32);
            x.Property(p => p.TaxIndicator).HasMaxLength(32);
            foreach (var property in new Expression<Func<ReceiptItemSnapshot, decimal>>[] { p => p.QuantitySold, p => p.UnitPrice, p => p.BaseLineTotal, p => p.LineDiscountTotal, p => p.PromotionAllocationTotal, p => p.CartAllocationTotal, p => p.MerchandisePayableTotal, p => p.DrsUnitRate, p => p.DrsLineTotal, p => p.FinalLinePayableTotal }) x.Property(property).HasPrecision(18, 2);
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => p.ReceiptId).OnDelete(DeleteBehavior.Restrict);
            // The composite key makes a line item reference only a product that belongs to its own
            // tenant.
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(p => new { p.TenantId, p.TenantProductId }).HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<ReceiptPreviewInitializationRequest>(x =>
        {
            x.Property(p => p.FinalPayableTotal).HasPrecision(18, 2);
            x.HasIndex(p => p.PreviewReceiptId);
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => p.PreviewReceiptId).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<ReceiptIntegrityIssue>(x => x.HasIndex(p => new { p.TenantId, p.StoreId, p.ReceiptNumber }));
        builder.Entity<PrintJob>(x =>
        {
            x.Property(p => p.CurrentClaimant).HasMaxLength(256);
            x.Property(p => p.TargetResolutionCode).HasMaxLength(64);
            x.Property(p => p.DiagnosticCode).HasMaxLength(64);
            // The row version makes concurrent claim or lease updates on the same job fail with a
            // concurrency error. Without it, the last write would win silently.
            x.Property(p => p.RowVersion).IsRowVersion();
            // Each receipt has at most one print job.
            x.HasIndex(p => p.ReceiptId).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.State, p.QueuedAt });
            // This supports scans for jobs in a store whose lease has expired.
            x.HasIndex(p => new { p.StoreId, p.State, p.LeaseExpiresAt }).HasDatabaseName("ix_print_job_store_state_lease");
            // A PROCESSING job must carry its claimant, claim time, target and a lease that ends
            // after the claim. Every other state must clear the claimant, claim time and lease
            // together. A release that leaves any of these set is rejected.
            x.ToTable(t => t.HasCheckConstraint("ck_print_job_claim", "attempt_count >= 0 AND ((state='PROCESSING' AND current_claimant IS NOT NULL AND claimed_at IS NOT NULL AND lease_expires_at > claimed_at AND current_target_id IS NOT NULL) OR (state<>'PROCESSING' AND current_claimant IS NULL AND claimed_at IS NULL AND lease_expires_at IS NULL))"));
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => p.ReceiptId).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<PrintAttempt>(x =>
        {
            x.Property(p => p.ClaimantId).HasMaxLength(256);
            x.Property(p => p.ResultCode).HasMaxLength(64);
            x.Property(p => p.AbandonmentReason).HasMaxLength(64);
            x.Property(p => p.PrinterResolutionCode).HasMaxLength(64);
            foreach (var property in new Expression<Func<PrintAttempt, string?>>[] { p => p.ContentSha256, p => p.NormalizedRendererProfileSha256, p => p.PrinterContractSha256 }) x.Property(property).HasMaxLength(64);
            // Attempt numbers are unique per job and start at 1, as ck_print_attempt_time
            // requires.
            x.HasIndex(p => new { p.PrintJobId, p.AttemptNumber }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.ClaimantId, p.ResultRecordedAt });
            x.ToTable(t => t.HasCheckConstraint("ck_print_attempt_time", "attempt_number > 0 AND lease_expires_at > claimed_at"));
            x.HasOne<PrintJob>().WithMany().HasForeignKey(p => p.PrintJobId).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<Receipt>().WithMany().HasForeignKey(p => p.ReceiptId).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<PrinterTarget>(x =>
        {
            x.Property(p => p.ExhaustionEvidenceCode).HasMaxLength(64);
            x.Property(p => p.RowVersion).IsRowVersion();
            // A physical printer identity can appear only once per tenant and store.
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.StableIdentityFingerprint }).IsUnique().HasDatabaseName("uq_printer_target_stable_identity");
            x.HasIndex(p => new { p.StoreId, p.Status, p.DiscoveryPriority }).HasDatabaseName("ix_printer_target_store_status_priority");
            // The composite key stops a target from pointing at another tenant's store.
            x.HasOne<Store>().WithMany().HasForeignKey(p => new { p.TenantId, p.StoreId }).HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<Tenant>(x =>
        {
            x.Property(p => p.BusinessName).HasMaxLength(240); x.Property(p => p.NormalizedBusinessName).HasMaxLength(240).IsRequired();
            // Normalized business names are unique across all tenants, not just within one.
            x.HasIndex(p => p.NormalizedBusinessName).IsUnique();
        });
        builder.Entity<TenantSubscriptionSnapshot>(x =>
        {
            AddReplicationFacts(x);
            x.Property(p => p.Currency).HasMaxLength(3);
            // Despite the Minor name, this column stores two decimal places.
            x.Property(p => p.MonthlyChargeMinor).HasColumnType("numeric(18,2)");
            x.Property(p => p.VatMode).HasMaxLength(32);
            x.Property(p => p.FeatureFingerprints).HasMaxLength(1024);
            x.Property(p => p.ReferenceFingerprint).HasMaxLength(128);
            // Snapshot versions must not repeat for a tenant.
            x.HasIndex(p => new { p.TenantId, p.SnapshotVersion }).IsUnique();
            x.HasIndex(p => p.FeatureFingerprints);
        });
        builder.Entity<TenantProduct>(x =>
        {
            AddReplicationFacts(x);
            x.Property(p => p.Name).HasMaxLength(240); x.Property(p => p.NormalizedName).HasMaxLength(240).IsRequired();
            x.Property(p => p.Barcode).HasMaxLength(128); x.Property(p => p.InternalCode).HasMaxLength(64);
            x.Property(p => p.PackSizeText).HasMaxLength(64); x.Property(p => p.UnitDescription).HasMaxLength(32);
            x.Property(p => p.SalePrice).HasColumnType("numeric(18,2)");
            x.Property(p => p.VatIndicator).HasMaxLength(32);
            // This index is not unique, so two products in a tenant may share a normalized name.
            x.HasIndex(p => new { p.TenantId, p.NormalizedName });
            x.HasIndex(p => new { p.TenantId, p.Barcode })
                .IsUnique()
                .HasFilter("\"Barcode\" IS NOT NULL AND \"Barcode\" <> '' AND \"LifecycleState\" = 'ACTIVE'");
        });
        builder.Entity<Store>(x =>
        {
            AddReplicationFacts(x);
            x.Property(p => p.Name).HasMaxLength(240); x.Property(p => p.Location).HasMaxLength(512); x.Property(p => p.NormalizedName).HasMaxLength(240).IsRequired();
            // This index is not unique, so two stores in a tenant may share a normalized name.
            x.HasIndex(p => new { p.TenantId, p.NormalizedName });
        });
        builder.Entity<StoreProfileVersion>(x =>
        {
            AddReplicationFacts(x);
            x.Property(p => p.BranchCode).HasMaxLength(32);
            x.Property(p => p.LegalOrTradeName).HasMaxLength(240);
            x.Property(p => p.ReceiptTaxId).HasMaxLength(64);
            x.Property(p => p.Address).HasMaxLength(512);
            x.Property(p => p.Phone).HasMaxLength(64);
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProfileVersionNumber });
        });
        builder.Entity<Device>(x => x.Property(p => p.Name).HasMaxLength(240));
        // The attempt ceiling must be between 1 and 20. The failure count may reach the ceiling
        // but not go past it, so the code that increments it must stop there.
        builder.Entity<DeviceActivationCode>().ToTable(t => t.HasCheckConstraint("ck_device_activation_code_attempts", "failed_attempts >= 0 AND failed_attempts <= maximum_attempts AND maximum_attempts BETWEEN 1 AND 20"));
        builder.Entity<GlobalCatalogueChange>().ToTable(t =>
        {
            // Sequences start at 1, and checkpoints start at 0, which means nothing has been
            // applied yet.
            t.HasCheckConstraint("ck_global_catalogue_change_sequence", "sequence > 0");
            t.HasCheckConstraint("ck_global_catalogue_change_version", "global_product_version > 0");
        });
        builder.Entity<TenantGlobalCatalogueCheckpoint>().ToTable(t => t.HasCheckConstraint("ck_tenant_global_catalogue_checkpoint_sequence", "last_applied_sequence >= 0"));
        builder.Entity<SoftwareReleaseArtifact>().ToTable(t =>
        {
            t.HasCheckConstraint("ck_software_artifact_role", "role IN ('INSTALLER','UPDATE_PAYLOAD')");
            t.HasCheckConstraint("ck_software_artifact_size", "bytes > 0");
            // The hash must be 64 lowercase hex characters. This is the opposite case from the
            // receipt lookup hash.
            t.HasCheckConstraint("ck_software_artifact_hash", "sha256 ~ '^[0-9a-f]{64}$'");
        });
        builder.Entity<InventoryBalance>(x =>
        {
            // Every balance row must already be initialized, and its ledger_sequence must be at
            // least 1.
            x.ToTable("inventory_balances", t => t.HasCheckConstraint("ck_inventory_balance", "initialized AND ledger_sequence >= 1"));
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            x.Property(p => p.PhysicalQuantity).HasPrecision(18, 6);
            x.Property(p => p.OpenPhysicalIdentificationQuantity).HasPrecision(18, 6);
            x.Property(p => p.OpenPhysicalIdentificationOriginalQuantity).HasPrecision(18, 6);
            x.Property(p => p.OpenPhysicalIdentificationFamilyKey).HasMaxLength(256);
        });
        builder.Entity<InventoryTrackingPolicy>(x =>
        {
            // Each scope fixes which keys are set. TENANT has neither key, STORE has only
            // store_id, and PRODUCT has only product_id. There is no store-plus-product scope
            // here, unlike lot policies.
            x.ToTable("inventory_tracking_policies", t => t.HasCheckConstraint("ck_inventory_policy_scope", "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL)"));
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Reason).HasMaxLength(1000);
            x.Property(p => p.Version).IsConcurrencyToken();
            // Treating NULLs as equal lets the unique index allow only one TENANT row per tenant,
            // and likewise one row per store or product. With distinct NULLs, duplicates with null
            // keys would all pass.
            x.HasIndex(p => new { p.TenantId, p.Scope, p.StoreId, p.ProductId }).IsUnique().AreNullsDistinct(false);
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId });
        });
        builder.Entity<InventoryPolicyMutation>(x =>
        {
            x.ToTable("inventory_policy_mutations", t =>
            {
                // This mirrors the policy scope rule, so each mutation records a valid scope.
                t.HasCheckConstraint("ck_inventory_policy_mutation_scope", "(scope='TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope='STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope='PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL)");
                // before_mode is null when no policy existed before the mutation.
                t.HasCheckConstraint("ck_inventory_policy_before_mode", "before_mode IS NULL OR before_mode IN ('NOT_TRACKED','TRACKED_ADVISORY','TRACKED_ENFORCED')");
            });
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Reason).HasMaxLength(1000);
            x.Property(p => p.ContextFingerprint).HasMaxLength(64);
            // Each tenant can use an OperationId only once here, so a retried mutation cannot be
            // recorded twice.
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
        });
        builder.Entity<LotPolicy>(x =>
        {
            // Lot policies add STORE_PRODUCT, which needs both keys.
            x.ToTable("lot_policies", t => t.HasCheckConstraint(
                "ck_lot_policy_scope",
                "(scope = 'TENANT' AND store_id IS NULL AND product_id IS NULL) OR " +
                "(scope = 'STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR " +
                "(scope = 'PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL) OR " +
                "(scope = 'STORE_PRODUCT' AND store_id IS NOT NULL AND product_id IS NOT NULL)"));
            x.Property(p => p.Actor).HasMaxLength(256);
            x.Property(p => p.Version).IsConcurrencyToken();
            // NULLs are treated as equal here for the same reason as in the inventory policy
            // index.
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
            x.HasOne<LotPolicy>().WithMany().HasForeignKey(p => new { p.TenantId, p.PolicyId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<LotAuthority>(x =>
        {
            x.ToTable("lot_authorities");
            x.Property(p => p.Version).IsConcurrencyToken();
            // There is one authority row per tenant, store and product.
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
            // Only one epoch per tenant, store and product may be ACTIVE at a time. Epochs with
            // any other status can pile up.
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId }).IsUnique().HasFilter("status = 'ACTIVE'");
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
        });
        builder.Entity<InventoryLot>(x =>
        {
            x.ToTable("inventory_lots");
            x.Property(p => p.RemainingQuantity).HasPrecision(18, 6);
            x.Property(p => p.SupplierLotNumber).HasMaxLength(256);
            x.Property(p => p.CreatedBy).HasMaxLength(256);
            x.Property(p => p.BlockReason).HasMaxLength(1000);
            x.Property(p => p.Version).IsConcurrencyToken();
            // Each received lot maps to at most one inventory lot.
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
            // A lot has one projection per authority epoch, so a new epoch needs new projection
            // rows.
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
            // Each authority epoch has a single unlotted projection.
            x.HasIndex(p => new { p.TenantId, p.AuthorityEpochId }).IsUnique();
        });
        builder.Entity<InventoryMovement>(x =>
        {
            x.ToTable("inventory_movements", t =>
            {
                // Opening balances and rebaselines may record zero. Every other movement type must
                // move a positive quantity.
                t.HasCheckConstraint("ck_inventory_movement_quantity", "(type IN ('OPENING_BALANCE','REBASELINE') AND quantity >= 0) OR (type NOT IN ('OPENING_BALANCE','REBASELINE') AND quantity > 0)");
                // Direction must match the arithmetic. IN adds quantity, OUT subtracts it, and
                // NONE leaves the sellable quantity unchanged and is only allowed when the
                // movement does not affect sellable stock. Example: OUT with before 5 and quantity
                // 2 must store after 3.
                t.HasCheckConstraint("ck_inventory_movement_effect", "(affects_sellable AND direction='IN' AND after_quantity=before_quantity+quantity) OR (affects_sellable AND direction='OUT' AND after_quantity=before_quantity-quantity) OR (NOT affects_sellable AND direction='NONE' AND after_quantity=before_quantity)");
                // Only point-of-sale sale movements, whether online or offline, may drive sellable
                // stock below zero. Any other outgoing movement that would end below zero is
                // rejected.
                t.HasCheckConstraint("ck_inventory_movement_negative_authority", "after_quantity >= 0 OR direction='IN' OR NOT affects_sellable OR (direction='OUT' AND type IN ('SALE_OUT','EXCHANGE_SALE_OUT') AND origin IN ('ONLINE_POS','OFFLINE_POS'))");
            });
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            x.Property(p => p.BeforeQuantity).HasPrecision(18, 6);
            x.Property(p => p.AfterQuantity).HasPrecision(18, 6);
            x.Property(p => p.PhysicalQuantity).HasPrecision(18, 6);
            x.Property(p => p.PhysicalBeforeQuantity).HasPrecision(18, 6);
            x.Property(p => p.PhysicalAfterQuantity).HasPrecision(18, 6);
            x.Property(p => p.PhysicalDeltaQuantity).HasPrecision(18, 6);
            x.Property(p => p.Reason).HasMaxLength(1000);
            x.Property(p => p.Metadata).HasMaxLength(2000);
            // Version here is a length-limited text column, not a concurrency token.
            x.Property(p => p.Version).HasMaxLength(64);
            // A movement's sequence is unique within its tenant, store and product.
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.ProductId, p.Sequence }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.OperationId }).IsUnique();
            x.HasIndex(p => new { p.TenantId, p.ReplacementForSaleLineId }).IsUnique().HasFilter("\"LinkedMovementId\" IS NULL AND \"ReplacementForSaleLineId\" IS NOT NULL");
            x.HasIndex(p => new { p.TenantId, p.SaleOperationId, p.StoreId, p.ProductId }).IsUnique().HasFilter("\"Type\" = 'SALE_OUT' AND \"SaleOperationId\" IS NOT NULL");
            x.HasIndex(p => new { p.TenantId, p.StoreId, p.RequestFamilyKey }).IsUnique().HasFilter("\"RequestFamilyKey\" IS NOT NULL");
            x.HasIndex(p => new { p.TenantId, p.OperationKind, p.OperationId }).IsUnique().HasFilter("\"OperationKind\" IS NOT NULL");
        });
        builder.Entity<InventoryShortage>(x =>
        {
            // The constraint allows two shapes. Example with before 3 and requested 5: capped,
            // deducting 3 with shortage 2 and after 0; or full, deducting 5 with shortage 2 and
            // after -2. In both, shortage is whatever the available non-negative stock could not
            // cover, and it must be greater than zero.
            x.ToTable("inventory_shortages", t => t.HasCheckConstraint("ck_inventory_shortage", "requested_quantity > 0 AND deducted_quantity >= 0 AND shortage_quantity > 0 AND ((requested_quantity=deducted_quantity+shortage_quantity AND deducted_quantity <= GREATEST(before_quantity,0) AND after_quantity=before_quantity-deducted_quantity AND after_quantity >= 0) OR (deducted_quantity=requested_quantity AND shortage_quantity=requested_quantity-LEAST(requested_quantity,GREATEST(before_quantity,0)) AND after_quantity=before_quantity-requested_quantity))"));
            x.Property(p => p.RequestedQuantity).HasPrecision(18, 6);
            x.Property(p => p.DeductedQuantity).HasPrecision(18, 6);
            x.Property(p => p.ShortageQuantity).HasPrecision(18, 6);
            x.Property(p => p.BeforeQuantity).HasPrecision(18, 6);
            x.Property(p => p.AfterQuantity).HasPrecision(18, 6);
            x.HasOne<InventoryMovement>().WithMany()
                .HasForeignKey(p => new { p.TenantId, p.MovementId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id })
                .OnDelete(DeleteBehavior.Restrict);
        });
        builder.Entity<ReturnDispositionAllocation>(x =>
        {
            x.ToTable("return_disposition_allocations", t =>
                t.HasCheckConstraint("ck_return_disposition_quantity", "quantity > 0"));
            x.Property(p => p.Quantity).HasPrecision(18, 6);
            // The unique index on the full key stops a retried operation from allocating the same
            // sale line, return line and destination twice.
            x.HasIndex(p => new { p.TenantId, p.OperationId, p.SaleLineId, p.ReturnLineId, p.DestinationMovementId }).IsUnique();
            x.HasOne<InventoryMovement>().WithMany().HasForeignKey(p => new { p.TenantId, p.ReturnMovementId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<InventoryMovement>().WithMany().HasForeignKey(p => new { p.TenantId, p.DestinationMovementId })
                .HasPrincipalKey(p => new { p.TenantId, p.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        // This must run last so it renames every property configured above, including ones added
        // by the calls before it. The check constraint SQL relies on these snake_case names. Only
        // column names change here; tables not given an explicit name keep their default names.
        foreach (var entity in builder.Model.GetEntityTypes())
            foreach (var property in entity.GetProperties())
                property.SetColumnName(ToSnakeCase(property.Name));
    }

    /// <summary>
    /// An underscore goes before every uppercase letter except the first, and everything is
    /// lowercased. For example, "ReceiptId" becomes "receipt_id", "ContentSha256" becomes
    /// "content_sha256" because digits get no underscore, and consecutive capitals split, so "ABC"
    /// becomes "a_b_c".
    /// </summary>
    private static string ToSnakeCase(string name) => string.Concat(name.Select((c, i) => i > 0 && char.IsUpper(c) ? "_" + char.ToLowerInvariant(c) : char.ToLowerInvariant(c).ToString()));

    /// <summary>
    /// Every replicated catalogue entity must store both its global version and its change
    /// sequence, and neither may be null.
    /// </summary>
    private static void AddReplicationFacts<T>(EntityTypeBuilder<T> builder) where T : ReplicatedCatalogueEntity { builder.Property(p => p.GlobalVersion).IsRequired(); builder.Property(p => p.ChangeSequence).IsRequired(); }
}
