/*
 * Maps the commercial-intelligence tables: one pricing policy per tenant, advisories raised
 * against tenant products and stores, and append-only mutation records for both. Each entity with
 * a tenant-wide alternate key {TenantId, Id} is referenced through composite foreign keys, so a
 * row can only point at rows of the same tenant. Every foreign key uses Restrict, so deleting a
 * referenced row fails instead of cascading. Query filters compare against the context's TenantId,
 * so reads see one tenant at a time. Check constraints and unique indexes enforce value ranges,
 * lifecycle states and deduplication in the database.
 */
#nullable enable
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureCommercialIntelligence(ModelBuilder b)
    {
        b.Entity<CommercialIntelligencePolicy>(x =>
        {
            x.ToTable("commercial_intelligence_policies", t =>
            {
                // The savings percent and the cost-increase threshold must lie in 0..1 inclusive,
                // while the margin gap must stay below 1. The constraint SQL names columns
                // directly, so renaming a property also requires editing this text.
                t.HasCheckConstraint("ck_commercial_policy_values", "freshness_days >= 0 AND minimum_savings_absolute >= 0 AND minimum_savings_percent >= 0 AND minimum_savings_percent <= 1 AND margin_warning_gap >= 0 AND margin_warning_gap < 1 AND cost_increase_threshold_percent >= 0 AND cost_increase_threshold_percent <= 1");
                t.HasCheckConstraint("ck_commercial_policy_negative_severity", "negative_margin_severity IN ('HIGH','CRITICAL')");
            });
            x.HasAlternateKey(y => new { y.TenantId, y.Id });
            x.HasOne<Tenant>().WithMany().HasForeignKey(y => y.TenantId).OnDelete(DeleteBehavior.Restrict);
            // Unique on TenantId alone, so a tenant can have at most one policy row.
            x.HasIndex(y => y.TenantId).IsUnique().HasDatabaseName("ux_commercial_policy_tenant");
            // A second insert that reuses a tenant's CreateOperationId violates this index, so a
            // repeated create fails instead of producing a duplicate.
            x.HasIndex(y => new { y.TenantId, y.CreateOperationId }).IsUnique();
            x.Property(y => y.MinimumSavingsAbsolute).HasPrecision(28, 14);
            x.Property(y => y.MinimumSavingsPercent).HasPrecision(18, 12);
            x.Property(y => y.MarginWarningGap).HasPrecision(18, 12);
            x.Property(y => y.CostIncreaseThresholdPercent).HasPrecision(18, 12);
            // Existing rows start at version 1. As a concurrency token, the original value is
            // added to the UPDATE's WHERE clause, so a stale save throws
            // DbUpdateConcurrencyException.
            x.Property(y => y.Version).HasDefaultValue(1L).IsConcurrencyToken();
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });

        b.Entity<CommercialPolicyMutation>(x =>
        {
            x.ToTable("commercial_policy_mutations", t =>
                t.HasCheckConstraint("ck_commercial_policy_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')"));
            // The composite key targets the policy's {TenantId, Id} alternate key, so a mutation
            // cannot reference another tenant's policy.
            x.HasOne<CommercialIntelligencePolicy>().WithMany().HasForeignKey(y => new { y.TenantId, y.PolicyId })
                .HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasIndex(y => new { y.TenantId, y.OperationId }).IsUnique();
            x.HasIndex(y => new { y.TenantId, y.PolicyId, y.OccurredAt });
            x.Property(y => y.Actor).HasMaxLength(256);
            x.Property(y => y.Reason).HasMaxLength(1000);
            x.Property(y => y.ContextFingerprint).HasMaxLength(64);
            x.Property(y => y.BeforeState).HasMaxLength(8000);
            x.Property(y => y.AfterState).HasMaxLength(8000);
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });

        b.Entity<CommercialAdvisory>(x =>
        {
            x.ToTable("commercial_advisories", t =>
            {
                // PostgreSQL regex match: exactly 64 uppercase hexadecimal characters. Lowercase
                // values are rejected.
                t.HasCheckConstraint("ck_commercial_advisory_fingerprint", "evidence_fingerprint ~ '^[0-9A-F]{64}$'");
                // ACTIVE has neither timestamp, and DISMISSED has only dismissed_at_utc. OBSOLETE
                // requires obsoleted_at_utc and allows dismissed_at_utc either way, so a dismissed
                // advisory can later become obsolete.
                t.HasCheckConstraint("ck_commercial_advisory_lifecycle", "(status='ACTIVE' AND dismissed_at_utc IS NULL AND obsoleted_at_utc IS NULL) OR (status='DISMISSED' AND dismissed_at_utc IS NOT NULL AND obsoleted_at_utc IS NULL) OR (status='OBSOLETE' AND obsoleted_at_utc IS NOT NULL)");
            });
            x.HasAlternateKey(y => new { y.TenantId, y.Id });
            x.HasOne<TenantProduct>().WithMany().HasForeignKey(y => new { y.TenantId, y.ProductId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<Store>().WithMany().HasForeignKey(y => new { y.TenantId, y.StoreId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<Supplier>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReferenceSupplierId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<Supplier>().WithMany().HasForeignKey(y => new { y.TenantId, y.SuggestedSupplierId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<SupplierProductMapping>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReferenceMappingId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<SupplierProductMapping>().WithMany().HasForeignKey(y => new { y.TenantId, y.SuggestedMappingId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<GoodsReceivingLine>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReferenceReceivingLineId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasOne<GoodsReceivingLine>().WithMany().HasForeignKey(y => new { y.TenantId, y.SuggestedReceivingLineId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            // This is a self-reference: a replaced advisory points at its successor within the
            // same tenant, and Restrict prevents deleting a successor that is still referenced.
            x.HasOne<CommercialAdvisory>().WithMany().HasForeignKey(y => new { y.TenantId, y.ReplacedByAdvisoryId }).HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            // Nulls are not distinct, so two advisories with a null StoreId and otherwise equal
            // keys collide. Status is not part of the key, so even a dismissed or obsolete
            // advisory blocks a new one with the same fingerprint.
            x.HasIndex(y => new { y.TenantId, y.Type, y.ProductId, y.StoreId, y.EvidenceFingerprint })
                .IsUnique().AreNullsDistinct(false).HasDatabaseName("ux_commercial_advisory_fingerprint");
            // Status is the second key column so that per-tenant lookups by status, for example
            // active advisories for a store, can use this index.
            x.HasIndex(y => new { y.TenantId, y.Status, y.StoreId, y.ProductId, y.Type, y.Severity })
                .HasDatabaseName("ix_commercial_advisory_active");
            x.Property(y => y.EvidenceFingerprint).HasMaxLength(64);
            x.Property(y => y.Currency).HasMaxLength(3);
            x.Property(y => y.CostSource).HasMaxLength(80);
            x.Property(y => y.EvidencePayload).HasMaxLength(8000);
            // nameof keeps these string-based mappings checked at compile time. Money amounts get
            // 28,14 and the ratio columns below get 18,12.
            foreach (var property in new[] { nameof(CommercialAdvisory.ReferenceCost), nameof(CommercialAdvisory.CandidateCost), nameof(CommercialAdvisory.SavingsPerUnit), nameof(CommercialAdvisory.SellingPrice), nameof(CommercialAdvisory.GrossProfit) })
                x.Property(property).HasPrecision(28, 14);
            foreach (var property in new[] { nameof(CommercialAdvisory.SavingsPercent), nameof(CommercialAdvisory.GrossMargin), nameof(CommercialAdvisory.TargetMargin) })
                x.Property(property).HasPrecision(18, 12);
            x.Property(y => y.Version).HasDefaultValue(1L).IsConcurrencyToken();
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });

        b.Entity<CommercialAdvisoryMutation>(x =>
        {
            x.ToTable("commercial_advisory_mutations", t =>
                t.HasCheckConstraint("ck_commercial_advisory_mutation_role", "actor_role IN ('MANAGER','ADMIN','OWNER')"));
            x.HasOne<CommercialAdvisory>().WithMany().HasForeignKey(y => new { y.TenantId, y.AdvisoryId })
                .HasPrincipalKey(y => new { y.TenantId, y.Id }).OnDelete(DeleteBehavior.Restrict);
            x.HasIndex(y => new { y.TenantId, y.OperationId }).IsUnique();
            x.HasIndex(y => new { y.TenantId, y.AdvisoryId, y.OccurredAt });
            x.Property(y => y.Actor).HasMaxLength(256);
            x.Property(y => y.Reason).HasMaxLength(1000);
            // Stored as the enum's name rather than its number, so renaming an enum member changes
            // which stored values can be read back.
            x.Property(y => y.PriorStatus).HasConversion<string>().HasMaxLength(40);
            x.HasQueryFilter(y => y.TenantId == TenantId);
        });

        b.Entity<GoodsReceivingLine>(x =>
        {
            // This alternate key gives advisories a {TenantId, Id} principal for their reference
            // and suggested receiving-line foreign keys.
            x.HasAlternateKey(y => new { y.TenantId, y.Id });
            // Both indexes lead with tenant and product. The second also adds mapping, for
            // receiving-cost lookups narrowed to one supplier mapping.
            x.HasIndex(y => new { y.TenantId, y.ProductId, y.ReceivingId }).HasDatabaseName("ix_receiving_cost_product");
            x.HasIndex(y => new { y.TenantId, y.ProductId, y.MappingId, y.ReceivingId }).HasDatabaseName("ix_receiving_cost_mapping");
        });
    }
}
