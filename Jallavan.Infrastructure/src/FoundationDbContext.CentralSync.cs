/*
 * Builds the EF Core model for the central sync tables, which hold device credentials, per-device
 * checkpoints, the change feed, received mutations, per-tenant retention state, identity
 * provisioning, offline sale and stocktake acceptances, and conflicts. Each of the nine entities
 * gets a query filter against the context's TenantId. Where a table has foreign keys, they include
 * TenantId, so a row can only point at a principal in its own tenant, and deletes of those
 * principals are restricted. The check constraints and index filters are raw PostgreSQL SQL over
 * snake_case column names, so they must be kept in step with the mapped column names.
 */
namespace Jallavan.Infrastructure;

using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureCentralSync(ModelBuilder b)
    {
        b.Entity<CentralDeviceCredential>(e =>
        {
            // The comparison is strict, so a credential whose valid_until equals its rotated_at is
            // rejected by the database.
            e.ToTable("central_device_credentials", t => t.HasCheckConstraint("ck_central_device_credential_expiry", "valid_until > rotated_at"));
            // The filter reads TenantId from the context instance on each query, so every query
            // through this context sees only that tenant's credentials unless filters are ignored.
            e.HasQueryFilter(x => x.TenantId == TenantId);
            e.HasIndex(x => x.CredentialId).IsUnique();
            // Because the unique index applies only to rows whose status is 'ACTIVE', a device can
            // have at most one active credential while keeping any number of credentials in other
            // states; the literal must match the stored status text exactly.
            e.HasIndex(x => new { x.TenantId, x.DeviceId }).IsUnique().HasFilter("status = 'ACTIVE'");
            e.Property(x => x.CredentialId).HasMaxLength(96);
            e.Property(x => x.SecretSalt).HasMaxLength(128);
            // Keying on TenantId plus DeviceId against the device's TenantId plus Id stops a
            // credential from naming a device in another tenant.
            e.HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Terminal>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            // When Version is stale on update, EF Core finds no matching row and raises a
            // concurrency exception instead of overwriting a concurrent rotation.
            e.Property(x => x.Version).IsConcurrencyToken();
        });
        b.Entity<CentralSyncCheckpoint>(e =>
        {
            e.ToTable("central_sync_checkpoints", t => t.HasCheckConstraint("ck_central_sync_checkpoint_sequence", "last_acknowledged_sequence >= 0"));
            e.HasQueryFilter(x => x.TenantId == TenantId);
            // This unique index allows exactly one checkpoint row per device within a tenant.
            e.HasIndex(x => new { x.TenantId, x.DeviceId }).IsUnique();
            e.HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.Property(x => x.Version).IsConcurrencyToken();
        });
        b.Entity<CentralSyncChange>(e =>
        {
            e.ToTable("central_sync_changes", t =>
            {
                t.HasCheckConstraint("ck_central_sync_change_version", "entity_version > 0");
                // Only contract versions 1 and 2 are accepted, and the dependency list must be a
                // JSON array; the defaults set below ("[]" and 1) satisfy this when a caller
                // leaves them unset.
                t.HasCheckConstraint("ck_central_sync_change_contract", "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'");
            });
            e.HasQueryFilter(x => x.TenantId == TenantId);
            // Sequence is assigned by the database on insert and is unique across all tenants, so
            // per-tenant reads see gaps and should walk it through the TenantId-plus-Sequence
            // index.
            e.Property(x => x.Sequence).ValueGeneratedOnAdd();
            e.HasIndex(x => x.Sequence).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.Sequence });
            e.Property(x => x.RecordKind).HasMaxLength(80);
            e.Property(x => x.PayloadJson).HasColumnType("jsonb").HasMaxLength(262_144);
            e.Property(x => x.DependencyOperationIdsJson).HasColumnType("jsonb").HasMaxLength(8_192).HasDefaultValue("[]");
            e.Property(x => x.ContractVersion).HasDefaultValue(1);
            // The database fills in its current time only when the entity leaves this property at
            // its CLR default on insert.
            e.Property(x => x.BusinessOccurredAtUtc).HasDefaultValueSql("CURRENT_TIMESTAMP");
            e.HasIndex(x => new { x.TenantId, x.OriginStoreId, x.Sequence }).HasDatabaseName("ix_sync_change_origin_store_sequence");
            e.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<CentralSyncMutation>(e =>
        {
            e.ToTable("central_sync_mutations", t => t.HasCheckConstraint("ck_central_sync_mutation_contract", "contract_version IN (1,2) AND jsonb_typeof(dependency_operation_ids_json)='array'"));
            e.HasQueryFilter(x => x.TenantId == TenantId);
            // A device can record a given OperationId only once per tenant, so a replayed mutation
            // fails on this index rather than being stored twice.
            e.HasIndex(x => new { x.TenantId, x.DeviceId, x.OperationId }).IsUnique();
            e.Property(x => x.MutationKind).HasMaxLength(80);
            e.Property(x => x.RequestFingerprint).HasMaxLength(128);
            e.Property(x => x.ErrorCode).HasMaxLength(100);
            e.Property(x => x.DependencyOperationIdsJson).HasColumnType("jsonb").HasMaxLength(8_192).HasDefaultValue("[]");
            e.Property(x => x.ContractVersion).HasDefaultValue(1);
            e.Property(x => x.BusinessOccurredAtUtc).HasDefaultValueSql("CURRENT_TIMESTAMP");
            // This index supports reading one store terminal's mutations in server commit order.
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.TerminalId, x.ServerCommittedAt }).HasDatabaseName("ix_sync_mutation_origin_time");
            e.HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<CentralSyncRetentionState>(e =>
        {
            e.ToTable("central_sync_retention_states", t => t.HasCheckConstraint("ck_central_sync_retention_sequence", "earliest_available_sequence >= 0"));
            e.HasQueryFilter(x => x.TenantId == TenantId);
            // Being unique on TenantId alone, the index keeps retention state to a single row per
            // tenant.
            e.HasIndex(x => x.TenantId).IsUnique();
            e.Property(x => x.Version).IsConcurrencyToken();
            e.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<PlatformIdentityProvisioning>(e =>
        {
            // Any provisioning whose administrative actor type is not 'PLATFORM_ADMIN' is rejected
            // by the database.
            e.ToTable("platform_identity_provisionings", t => t.HasCheckConstraint("ck_platform_identity_commissioning_actor", "administrative_actor_type = 'PLATFORM_ADMIN'"));
            e.HasQueryFilter(x => x.TenantId == TenantId);
            // Unlike the other unique indexes here, OperationId and TenantReference are unique
            // across all tenants, not per tenant.
            e.HasIndex(x => x.OperationId).IsUnique();
            e.HasIndex(x => x.TenantReference).IsUnique();
            e.Property(x => x.TenantReference).HasMaxLength(32);
            e.Property(x => x.AdministrativeActorId).HasMaxLength(256);
            e.Property(x => x.Reason).HasMaxLength(1000);
            e.Property(x => x.RequestFingerprint).HasMaxLength(64);
            e.HasOne<Tenant>().WithMany().HasForeignKey(x => x.TenantId).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Store>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Terminal>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            e.HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<OfflineSaleAcceptance>(e =>
        {
            e.ToTable("offline_sale_acceptances", t => t.HasCheckConstraint("ck_offline_sale_acceptance_amount", "settlement_amount >= 0"));
            e.HasQueryFilter(x => x.TenantId == TenantId);
            // Apart from the operation-id index, each index makes sale, payment and receipt ids
            // unique within a tenant, and sale and receipt numbers unique within a single terminal
            // of a store.
            e.HasIndex(x => new { x.TenantId, x.DeviceId, x.OperationId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.SaleId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.PaymentId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.ReceiptId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.TerminalId, x.SaleNumber }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.StoreId, x.TerminalId, x.ReceiptNumber }).IsUnique();
            e.Property(x => x.PackageJson).HasColumnType("jsonb").HasMaxLength(131_072);
            e.Property(x => x.RequestFingerprint).HasMaxLength(64);
            // Precision 28 with scale 14 leaves 14 digits before the decimal point and 14 after
            // it.
            e.Property(x => x.SettlementAmount).HasPrecision(28, 14);
            e.Property(x => x.Currency).HasMaxLength(3);
            e.HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            // The four-part key ties the accepted sale to a cash session of the same tenant, store
            // and terminal.
            e.HasOne<CashSession>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.CashSessionId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<OfflineStocktakeAttemptAcceptance>(e =>
        {
            // Counted and expected quantities must be non-negative, while BarcodeMultiplier has no
            // check here.
            e.ToTable("offline_stocktake_attempt_acceptances", t => t.HasCheckConstraint("ck_offline_stocktake_attempt_acceptance_quantity", "counted_quantity >= 0 AND expected_quantity >= 0"));
            e.HasQueryFilter(x => x.TenantId == TenantId);
            e.HasIndex(x => new { x.TenantId, x.DeviceId, x.OperationId }).IsUnique();
            e.HasIndex(x => new { x.TenantId, x.AttemptId }).IsUnique();
            e.Property(x => x.CountedQuantity).HasPrecision(28, 14);
            e.Property(x => x.ExpectedQuantity).HasPrecision(28, 14);
            e.Property(x => x.BarcodeMultiplier).HasPrecision(28, 14);
            e.Property(x => x.Method).HasMaxLength(40);
            e.Property(x => x.RequestFingerprint).HasMaxLength(64);
            e.Property(x => x.PackageJson).HasColumnType("jsonb").HasMaxLength(131_072);
            e.HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
            // The session must belong to the same tenant and store as the acceptance.
            e.HasOne<StocktakeSession>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.SessionId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        });
        b.Entity<CentralSyncConflict>(e =>
        {
            e.ToTable("central_sync_conflicts");
            e.HasQueryFilter(x => x.TenantId == TenantId);
            e.HasIndex(x => new { x.TenantId, x.DeviceId, x.OperationId }).IsUnique();
            // This index lets a tenant's conflicts be listed by state in creation order.
            e.HasIndex(x => new { x.TenantId, x.State, x.CreatedAtUtc });
            e.Property(x => x.ErrorCode).HasMaxLength(100);
            e.Property(x => x.EvidenceJson).HasColumnType("jsonb").HasMaxLength(16_384);
            e.Property(x => x.ResolutionReason).HasMaxLength(2_000);
            // Because the filter leaves out rows with no resolution operation, any number of
            // unresolved conflicts can exist, but one resolution operation id can resolve at most
            // one conflict per tenant.
            e.HasIndex(x => new { x.TenantId, x.ResolutionOperationId })
                .IsUnique()
                .HasFilter("resolution_operation_id IS NOT NULL");
            // A stale Version on update makes EF Core raise a concurrency exception, so two
            // resolutions of the same conflict cannot both be saved.
            e.Property(x => x.Version).IsConcurrencyToken();
            e.HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        });
    }
}
