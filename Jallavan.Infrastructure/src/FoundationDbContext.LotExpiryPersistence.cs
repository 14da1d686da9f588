/*
 * Maps the lot, expiry and stocktake records onto Entity Framework Core tables.
 * ConfigureLotManagement takes the model builder and sets each entity's table name, decimal
 * precision, length limits, concurrency tokens, check constraints and indexes. It passes every
 * entity it configures except CommercialAdvisory through Tenant, which adds the tenant foreign key
 * and query filter. LedgerCommon supplies the shared column settings for the policy mutation and
 * authority ledgers.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Metadata.Builders;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed partial class FoundationDbContext
{
 private void ConfigureLotManagement(ModelBuilder b)
 {
  // Policy scope decides which of store and product must be set; for example, STORE_PRODUCT needs
  // both. The unique index treats nulls as equal, so a second (tenant, TENANT, null, null) policy
  // row is rejected. An authority epoch index lets only one epoch per tenant, store and product be
  // ACTIVE, while any number of other epochs may remain.
  b.Entity<LotPolicy>(x=>{x.ToTable("lot_policies",t=>t.HasCheckConstraint("ck_lot_policy_scope","(scope = 'TENANT' AND store_id IS NULL AND product_id IS NULL) OR (scope = 'STORE' AND store_id IS NOT NULL AND product_id IS NULL) OR (scope = 'PRODUCT' AND store_id IS NULL AND product_id IS NOT NULL) OR (scope = 'STORE_PRODUCT' AND store_id IS NOT NULL AND product_id IS NOT NULL)"));x.Property(p=>p.Version).IsConcurrencyToken();x.Property(p=>p.Actor).HasMaxLength(256);x.HasIndex(p=>new{p.TenantId,p.Scope,p.StoreId,p.ProductId}).IsUnique().AreNullsDistinct(false);x.HasIndex(p=>new{p.TenantId,p.StoreId,p.ProductId});Tenant(x);});b.Entity<LotPolicyMutation>(x=>{LedgerCommon(x);x.HasIndex(p=>new{p.TenantId,p.OperationId}).IsUnique();Tenant(x);});b.Entity<LotAuthority>(x=>{LedgerCommon(x);Tenant(x);});b.Entity<LotAuthorityEpoch>(x=>{x.ToTable("lot_authority_epochs");x.Property(p=>p.Actor).HasMaxLength(256);x.Property(p=>p.Reason).HasMaxLength(1000);x.Property(p=>p.BalanceQuantitySnapshot).HasPrecision(18,6);x.HasIndex(p=>new{p.TenantId,p.StoreId,p.ProductId}).IsUnique().HasFilter("status = 'ACTIVE'");x.HasIndex(p=>new{p.TenantId,p.OperationId}).IsUnique();Tenant(x);});
  b.Entity<InventoryLot>(x=>{x.ToTable("inventory_lots");x.HasIndex(p=>p.ExpiryDate);Tenant(x);});
  // Unlike unlotted rows, it has no non-negative check.
  b.Entity<LotProjection>(x=>{x.ToTable("lot_projections");x.Property(p=>p.RemainingQuantity).HasPrecision(18,6);x.Property(p=>p.Version).IsConcurrencyToken();Tenant(x);});
  // Each authority epoch has at most one unlotted projection, and its remaining quantity cannot
  // drop below zero.
  b.Entity<UnlottedProjection>(x=>{x.ToTable("unlotted_projections",t=>t.HasCheckConstraint("ck_unlotted_projection_nonnegative","remaining_quantity >= 0"));x.Property(p=>p.RemainingQuantity).HasPrecision(18,6);x.Property(p=>p.Version).IsConcurrencyToken();x.HasIndex(p=>new{p.TenantId,p.AuthorityEpochId}).IsUnique();Tenant(x);});
  // Each effect row must carry correct arithmetic: IN with before 5 and quantity 2 must store
  // after 7, and OUT must store 3. An OUT of 6 from 5 fails because after would be negative.
  // Quantity is strictly positive, so direction alone gives the sign. LedgerSequence is unique per
  // tenant, epoch and lot with nulls equal, so unlotted effects share one sequence per epoch.
  b.Entity<LotQuantityEffect>(x=>{x.ToTable("lot_quantity_effects",t=>{t.HasCheckConstraint("ck_lot_effect_quantity","quantity > 0");t.HasCheckConstraint("ck_lot_effect_after","after_quantity >= 0");t.HasCheckConstraint("ck_lot_effect_arithmetic","(direction = 'IN' AND after_quantity = before_quantity + quantity) OR (direction = 'OUT' AND after_quantity = before_quantity - quantity)");t.HasCheckConstraint("ck_lot_effect_target","(target = 'LOT' AND lot_id IS NOT NULL) OR (target = 'UNLOTTED' AND lot_id IS NULL)");});foreach(var p in new []{nameof(LotQuantityEffect.Quantity),nameof(LotQuantityEffect.BeforeQuantity),nameof(LotQuantityEffect.AfterQuantity)})x.Property(p).HasPrecision(18,6);x.Property(p=>p.EffectKey).HasMaxLength(300);x.Property(p=>p.Actor).HasMaxLength(256);x.Property(p=>p.Evidence).HasMaxLength(2000);x.HasIndex(p=>new{p.TenantId,p.EffectKey}).IsUnique();x.HasIndex(p=>new{p.TenantId,p.AuthorityEpochId,p.LotId,p.LedgerSequence}).IsUnique().AreNullsDistinct(false);x.HasIndex(p=>new{p.TenantId,p.LotId,p.AuthorityEpochId,p.LedgerSequence});x.HasIndex(p=>new{p.TenantId,p.SourceType,p.SourceEntityId,p.SourceLineId});Tenant(x);});
  b.Entity<LotBaseline>(x=>{x.ToTable("lot_baselines");x.Property(p=>p.Actor).HasMaxLength(256);x.Property(p=>p.Reason).HasMaxLength(1000);x.Property(p=>p.BalanceQuantity).HasPrecision(18,6);x.Property(p=>p.ContextFingerprint).HasMaxLength(64);x.HasIndex(p=>new{p.TenantId,p.OperationId}).IsUnique();Tenant(x);});
  // With nulls equal, a baseline holds at most one allocation per lot and a single unlotted
  // allocation.
  b.Entity<LotBaselineAllocation>(x=>{x.ToTable("lot_baseline_allocations",t=>t.HasCheckConstraint("ck_lot_baseline_target","(target = 'LOT' AND lot_id IS NOT NULL) OR (target = 'UNLOTTED' AND lot_id IS NULL)"));x.Property(p=>p.Quantity).HasPrecision(18,6);x.Property(p=>p.Evidence).HasMaxLength(1000);x.Property(p=>p.SupplierLotNumber).HasMaxLength(256);x.HasIndex(p=>new{p.TenantId,p.BaselineId,p.Target,p.LotId}).IsUnique().AreNullsDistinct(false);Tenant(x);});
  // Only the operation id is unique, so one stocktake line may have several count attempts for the
  // same target and lot.
  b.Entity<StocktakeLotCountAttempt>(x=>{x.ToTable("stocktake_lot_count_attempts",t=>t.HasCheckConstraint("ck_stocktake_lot_quantity","physical_quantity >= 0 AND expected_quantity >= 0"));x.Property(p=>p.PhysicalQuantity).HasPrecision(18,6);x.Property(p=>p.ExpectedQuantity).HasPrecision(18,6);x.Property(p=>p.Actor).HasMaxLength(256);x.Property(p=>p.Note).HasMaxLength(1000);x.HasIndex(p=>new{p.TenantId,p.OperationId}).IsUnique();x.HasIndex(p=>new{p.TenantId,p.StocktakeLineId,p.Target,p.LotId});Tenant(x);});
  // A disposal must take a positive quantity no larger than both the lot and the balance. For
  // example, lot before 10 and quantity 4 require lot after 6, and balance before must also be at
  // least 4.
  b.Entity<ExpiryDisposal>(x=>{x.ToTable("expiry_disposals",t=>t.HasCheckConstraint("ck_expiry_disposal_quantity","quantity > 0 AND lot_before >= quantity AND lot_after = lot_before - quantity AND balance_before >= quantity AND balance_after = balance_before - quantity"));foreach(var p in new []{nameof(ExpiryDisposal.Quantity),nameof(ExpiryDisposal.LotBefore),nameof(ExpiryDisposal.LotAfter),nameof(ExpiryDisposal.BalanceBefore),nameof(ExpiryDisposal.BalanceAfter)})x.Property(p).HasPrecision(18,6);x.Property(p=>p.Actor).HasMaxLength(256);x.Property(p=>p.Reason).HasMaxLength(1000);x.HasIndex(p=>new{p.TenantId,p.OperationId}).IsUnique();x.HasIndex(p=>new{p.TenantId,p.StoreId,p.ProductId,p.LotId});Tenant(x);});
  // Expiry warnings must name both a store and a lot; other advisory types may leave them null.
  b.Entity<CommercialAdvisory>().ToTable("commercial_advisories",t=>t.HasCheckConstraint("ck_expiry_advisory_lot","type <> 'EXPIRY_WARNING' OR (store_id IS NOT NULL AND lot_id IS NOT NULL)"));
  // Matching (TenantId, LotId) against the lot's (TenantId, Id) lets an advisory reference only a
  // lot of its own tenant. Restrict blocks deleting a lot that advisories still point to.
  b.Entity<CommercialAdvisory>().HasOne<InventoryLot>().WithMany().HasForeignKey(x=>new{x.TenantId,x.LotId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
  b.Entity<CommercialAdvisory>().HasIndex(x=>new{x.TenantId,x.StoreId,x.Type,x.Status,x.LotId,x.ProductId}).HasDatabaseName("ix_expiry_advisory_store");
 }
 /// <summary>
 /// Scopes a lot record to this context's tenant: its TenantId must name an existing tenant, and
 /// queries see only the current tenant's rows.
 /// </summary>
 private void Tenant<T>(EntityTypeBuilder<T> x) where T : class
 {
  // Restrict blocks deleting a tenant while any of these rows still reference it.
  x.HasOne<Jallavan.Domain.Tenant>().WithMany().HasForeignKey("TenantId").OnDelete(DeleteBehavior.Restrict);
  // TenantId is read from the context instance when each query runs, so two contexts with
  // different tenants see different rows.
  x.HasQueryFilter(value => EF.Property<Guid>(value, "TenantId") == TenantId);
 }
 /// <summary>
 /// The settings lot ledger rows share with the other lot records: actor, reason and context
 /// fingerprint lengths, and Version as the concurrency token, for whichever of them T has.
 /// </summary>
 private static void LedgerCommon<T>(EntityTypeBuilder<T> x) where T : class
 {
  // Names T lacks are skipped, so one helper serves ledger types with different columns.
  foreach (var (name, length) in new[] { ("Actor", 256), ("Reason", 1000), ("ContextFingerprint", 64) })
   if (x.Metadata.FindProperty(name) is not null) x.Property(name).HasMaxLength(length);
  // As a concurrency token, Version is checked on update, and a row changed since loading raises a
  // concurrency exception instead of being overwritten.
  if (x.Metadata.FindProperty("Version") is not null) x.Property("Version").IsConcurrencyToken();
 }
}
