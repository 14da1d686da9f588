/*
 * Maps the device activation entities (codes, challenges, installation bindings, lifecycle
 * mutations and receipts) onto tables in the EF Core model. Every entity gets a query filter on
 * the context's TenantId. Every foreign key pairs TenantId with the referenced key, so a row can
 * only reference a principal in the same tenant. Restrict deletes stop a referenced row from being
 * removed while dependents exist.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Infrastructure;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// The query filters capture the context's TenantId, so EF Core evaluates them per context
    /// instance rather than once at model build.
    /// </summary>
    private void ConfigureDeviceActivation(ModelBuilder b)
    {
        // The database enforces the attempt bounds. With maximum_attempts 5, failed_attempts may
        // range from 0 to 5, and an update writing 6 is rejected.
        b.Entity<DeviceActivationCode>().ToTable("device_activation_codes", t => t.HasCheckConstraint("ck_device_activation_code_attempts", "failed_attempts >= 0 AND failed_attempts <= maximum_attempts AND maximum_attempts BETWEEN 1 AND 20"));
        b.Entity<DeviceActivationCode>().HasQueryFilter(x => x.TenantId == TenantId);
        b.Entity<DeviceActivationCode>().HasIndex(x => x.CodeId).IsUnique();
        // This (TenantId, Id) key is the principal that the challenges' composite foreign key
        // targets.
        b.Entity<DeviceActivationCode>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // A repeated issue operation cannot insert a second code, because the unique index rejects
        // the duplicate IssueOperationId.
        b.Entity<DeviceActivationCode>().HasIndex(x => x.IssueOperationId).IsUnique();
        b.Entity<DeviceActivationCode>().HasIndex(x => new { x.TenantId, x.TerminalId, x.Status, x.ExpiresAtUtc });
        b.Entity<DeviceActivationCode>().Property(x => x.CodeId).HasMaxLength(80);
        b.Entity<DeviceActivationCode>().Property(x => x.ProtectedOneTimeSecret).HasMaxLength(2048);
        // Updates include the loaded Version in their WHERE clause. If no row matches, EF Core
        // throws DbUpdateConcurrencyException.
        b.Entity<DeviceActivationCode>().Property(x => x.Version).IsConcurrencyToken();
        // StoreId is part of the key, so the code's store must match the terminal's store.
        b.Entity<DeviceActivationCode>().HasOne<Terminal>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<DeviceActivationChallenge>().ToTable("device_activation_challenges");
        b.Entity<DeviceActivationChallenge>().HasQueryFilter(x => x.TenantId == TenantId);
        b.Entity<DeviceActivationChallenge>().HasIndex(x => x.OperationId).IsUnique();
        b.Entity<DeviceActivationChallenge>().Property(x => x.ProtectedNonce).HasMaxLength(2048);
        b.Entity<DeviceActivationChallenge>().HasOne<DeviceActivationCode>().WithMany().HasForeignKey(x => new { x.TenantId, x.ActivationCodeId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<DeviceInstallationBinding>().ToTable("device_installation_bindings");
        b.Entity<DeviceInstallationBinding>().HasQueryFilter(x => x.TenantId == TenantId);
        // The raw SQL filter limits uniqueness to ACTIVE rows. This allows one active binding per
        // terminal and channel, with any number of inactive ones.
        b.Entity<DeviceInstallationBinding>().HasIndex(x => new { x.TenantId, x.TerminalId, x.Channel }).HasFilter("status = 'ACTIVE'").IsUnique();
        // Likewise, one installation id can be actively bound only once per channel within a
        // tenant.
        b.Entity<DeviceInstallationBinding>().HasIndex(x => new { x.TenantId, x.Channel, x.InstallationId }).HasFilter("status = 'ACTIVE'").IsUnique();
        b.Entity<DeviceInstallationBinding>().HasIndex(x => x.ActivationOperationId).IsUnique();
        b.Entity<DeviceInstallationBinding>().Property(x => x.Version).IsConcurrencyToken();
        b.Entity<DeviceInstallationBinding>().HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<DeviceInstallationBinding>().HasOne<Terminal>().WithMany().HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId }).HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<DeviceLifecycleMutation>().ToTable("device_lifecycle_mutations");
        b.Entity<DeviceLifecycleMutation>().HasQueryFilter(x => x.TenantId == TenantId);
        b.Entity<DeviceLifecycleMutation>().HasIndex(x => x.OperationId).IsUnique();
        // This index supports per-terminal lookups ordered by occurrence time.
        b.Entity<DeviceLifecycleMutation>().HasIndex(x => new { x.TenantId, x.TerminalId, x.OccurredAtUtc });
        b.Entity<DeviceActivationReceipt>().ToTable("device_activation_receipts");
        b.Entity<DeviceActivationReceipt>().HasQueryFilter(x => x.TenantId == TenantId);
        b.Entity<DeviceActivationReceipt>().HasIndex(x => x.OperationId).IsUnique();
        b.Entity<DeviceActivationReceipt>().Property(x => x.ProtectedCredentialSecret).HasMaxLength(2048);
        b.Entity<DeviceActivationReceipt>().HasOne<Device>().WithMany().HasForeignKey(x => new { x.TenantId, x.DeviceId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
    }
}
