/*
 * Maps the software-distribution entities to tables by registering them on the given ModelBuilder.
 * Releases and artifacts carry no tenant filter here, while inventory and event rows are
 * tenant-owned and filtered by the context's TenantId. Artifacts reference releases, and inventory
 * and events reference devices through a composite tenant-and-id key.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Diagnostics;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// EF DbContext. Row-level multi-tenancy: every tenant-owned table carries TenantId and a
/// global query filter that pins rows to the tenant bound to the current context.
/// </summary>
public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureSoftwareDistribution(ModelBuilder b)
    {
        b.Entity<SoftwareRelease>().ToTable("software_releases");
        b.Entity<SoftwareRelease>().HasKey(x => x.Id);
        // A product, version and channel triple may exist only once, so a duplicate release insert
        // fails.
        b.Entity<SoftwareRelease>()
            .HasIndex(x => new { x.Product, x.Version, x.Channel })
            .IsUnique();
        // The length cap is 32 * 1024 = 32768.
        b.Entity<SoftwareRelease>().Property(x => x.DescriptorJson)
            .HasColumnType("jsonb").HasMaxLength(32 * 1024);

        b.Entity<SoftwareReleaseArtifact>().ToTable("software_release_artifacts", t =>
        {
            t.HasCheckConstraint("ck_software_artifact_role",
                "role IN ('INSTALLER','UPDATE_PAYLOAD')");
            t.HasCheckConstraint("ck_software_artifact_size", "bytes > 0");
            // The digest must be exactly 64 lowercase hex characters, so an uppercase hash is
            // rejected by the database.
            t.HasCheckConstraint("ck_software_artifact_hash", "sha256 ~ '^[0-9a-f]{64}$'");
        });
        b.Entity<SoftwareReleaseArtifact>().HasKey(x => x.Id);
        // Each release can have at most one artifact per role.
        b.Entity<SoftwareReleaseArtifact>()
            .HasIndex(x => new { x.ReleaseId, x.Role })
            .IsUnique();
        // Two artifacts cannot share one storage key.
        b.Entity<SoftwareReleaseArtifact>().HasIndex(x => x.StorageKey).IsUnique();
        // Restrict, so a release cannot be deleted while its artifacts still exist.
        b.Entity<SoftwareReleaseArtifact>()
            .HasOne<SoftwareRelease>().WithMany().HasForeignKey(x => x.ReleaseId)
            .OnDelete(DeleteBehavior.Restrict);

        b.Entity<TerminalSoftwareInventory>().ToTable("terminal_software_inventory");
        b.Entity<TerminalSoftwareInventory>().HasKey(x => x.Id);
        // Hides rows whose TenantId differs from the one bound to this context.
        b.Entity<TerminalSoftwareInventory>().HasQueryFilter(x => x.TenantId == TenantId);
        // Allows one inventory row per device within a tenant.
        b.Entity<TerminalSoftwareInventory>()
            .HasIndex(x => new { x.TenantId, x.DeviceId })
            .IsUnique();
        // Including TenantId in the key means a row can only reference a device of its own tenant.
        b.Entity<TerminalSoftwareInventory>()
            .HasOne<Device>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.DeviceId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);

        b.Entity<TerminalSoftwareEvent>().ToTable("terminal_software_events");
        b.Entity<TerminalSoftwareEvent>().HasKey(x => x.Id);
        b.Entity<TerminalSoftwareEvent>().HasQueryFilter(x => x.TenantId == TenantId);
        // The length cap is 8 * 1024 = 8192.
        b.Entity<TerminalSoftwareEvent>().Property(x => x.ReportJson)
            .HasColumnType("jsonb").HasMaxLength(8 * 1024);
        b.Entity<TerminalSoftwareEvent>()
            .HasOne<Device>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.DeviceId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // This index is not unique, so a device can have many events.
        b.Entity<TerminalSoftwareEvent>()
            .HasIndex(x => new { x.TenantId, x.DeviceId, x.AtUtc });
    }
}
