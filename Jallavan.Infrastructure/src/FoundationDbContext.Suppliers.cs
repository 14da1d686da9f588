/*
 * Maps the supplier area onto the database: suppliers, their contacts, a supplier change log,
 * supplier-to-product mappings, a mapping change log and mapping reviews. Each of these six
 * entities gets a query filter on the context's TenantId. Child tables reference their parents
 * through a composite (TenantId, Id) key, so a row can only point at a parent in its own tenant.
 * Every relationship uses Restrict deletes, and unique per-tenant operation-id indexes let a
 * repeated operation fail rather than write twice.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    private void ConfigureSuppliers(ModelBuilder b){
        // The (TenantId, Id) alternate key is the principal key that the contact, mutation,
        // mapping and review foreign keys below target; it is what makes a cross-tenant parent
        // reference fail at the database.
        b.Entity<Supplier>().ToTable("suppliers"); b.Entity<Supplier>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // Restrict means deleting a tenant that still has suppliers fails instead of cascading.
        b.Entity<Supplier>().HasOne<Tenant>().WithMany().HasForeignKey(x=>x.TenantId).OnDelete(DeleteBehavior.Restrict);
        // A second supplier insert carrying the same CreateOperationId in the same tenant violates
        // this index, so replaying a create cannot produce a duplicate supplier.
        b.Entity<Supplier>().HasIndex(x=>new{x.TenantId,x.CreateOperationId}).IsUnique();
        b.Entity<Supplier>().HasIndex(x=>new{x.TenantId,x.Status,x.LegalName});
        // This index and the next are not unique, so two suppliers in a tenant may share an
        // account reference or tax identifier.
        b.Entity<Supplier>().HasIndex(x=>new{x.TenantId,x.AccountReference});
        b.Entity<Supplier>().HasIndex(x=>new{x.TenantId,x.TaxIdentifier});
        b.Entity<Supplier>().Property(x=>x.LegalName).HasMaxLength(300); b.Entity<Supplier>().Property(x=>x.DisplayName).HasMaxLength(200);
        b.Entity<Supplier>().Property(x=>x.Country).HasMaxLength(2); b.Entity<Supplier>().Property(x=>x.PostalCode).HasMaxLength(32);
        b.Entity<Supplier>().Property(x=>x.City).HasMaxLength(120); b.Entity<Supplier>().Property(x=>x.AddressLine).HasMaxLength(300);
        b.Entity<Supplier>().Property(x=>x.AddressLine2).HasMaxLength(300); b.Entity<Supplier>().Property(x=>x.TaxIdentifier).HasMaxLength(100);
        b.Entity<Supplier>().Property(x=>x.RegistrationIdentifier).HasMaxLength(100); b.Entity<Supplier>().Property(x=>x.Email).HasMaxLength(320);
        b.Entity<Supplier>().Property(x=>x.Phone).HasMaxLength(100); b.Entity<Supplier>().Property(x=>x.Website).HasMaxLength(500);
        b.Entity<Supplier>().Property(x=>x.AccountReference).HasMaxLength(128); b.Entity<Supplier>().Property(x=>x.Note).HasMaxLength(2000);
        // EF adds the original Version to the WHERE clause of updates and deletes; if another
        // writer changed it, zero rows match and SaveChanges throws a concurrency exception. This
        // configuration does not increment Version itself; the writing code has to change it.
        b.Entity<Supplier>().Property(x=>x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        // The filter reads the context's TenantId when each query runs, so queries on this context
        // return only that tenant's suppliers unless filters are ignored.
        b.Entity<Supplier>().HasQueryFilter(x=>x.TenantId==TenantId);
        b.Entity<SupplierContact>().ToTable("supplier_contacts"); b.Entity<SupplierContact>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // The foreign key includes TenantId, so a contact's TenantId must equal its supplier's
        // TenantId.
        b.Entity<SupplierContact>().HasOne<Supplier>().WithMany().HasForeignKey(x=>new{x.TenantId,x.SupplierId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SupplierContact>().HasIndex(x=>new{x.TenantId,x.SupplierId,x.Status,x.Role});
        b.Entity<SupplierContact>().Property(x=>x.Name).HasMaxLength(200); b.Entity<SupplierContact>().Property(x=>x.Email).HasMaxLength(320); b.Entity<SupplierContact>().Property(x=>x.Phone).HasMaxLength(100);
        b.Entity<SupplierContact>().Property(x=>x.Version).HasDefaultValue(1L).IsConcurrencyToken(); b.Entity<SupplierContact>().HasQueryFilter(x=>x.TenantId==TenantId);
        // The raw SQL uses snake_case column names, so this constraint only works while the role
        // column is named actor_role; any other role value is rejected on insert.
        b.Entity<SupplierMutation>().ToTable("supplier_mutations",t=>t.HasCheckConstraint("ck_supplier_mutation_role","actor_role IN ('MANAGER','ADMIN','OWNER')"));
        b.Entity<SupplierMutation>().HasOne<Supplier>().WithMany().HasForeignKey(x=>new{x.TenantId,x.SupplierId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        // One mutation row per operation per tenant; the second index serves a supplier's history
        // ordered by OccurredAt.
        b.Entity<SupplierMutation>().HasIndex(x=>new{x.TenantId,x.OperationId}).IsUnique(); b.Entity<SupplierMutation>().HasIndex(x=>new{x.TenantId,x.SupplierId,x.OccurredAt});
        b.Entity<SupplierMutation>().Property(x=>x.Actor).HasMaxLength(256); b.Entity<SupplierMutation>().Property(x=>x.Reason).HasMaxLength(1000);
        b.Entity<SupplierMutation>().Property(x=>x.ContextFingerprint).HasMaxLength(64); b.Entity<SupplierMutation>().Property(x=>x.BeforeState).HasMaxLength(8000);
        b.Entity<SupplierMutation>().Property(x=>x.AfterState).HasMaxLength(8000); b.Entity<SupplierMutation>().HasQueryFilter(x=>x.TenantId==TenantId);
        b.Entity<SupplierProductMapping>().ToTable("supplier_product_mappings", t=>{
            // ACTIVE and REVIEW_REQUIRED rows need both valid_until and retire_operation_id null,
            // and RETIRED rows need both set. Retiring therefore has to set status, valid_until
            // and retire_operation_id in one update, and any other non-null status fails every
            // branch.
            t.HasCheckConstraint("ck_supplier_mapping_validity","(status='ACTIVE' AND valid_until IS NULL AND retire_operation_id IS NULL) OR (status='RETIRED' AND valid_until IS NOT NULL AND retire_operation_id IS NOT NULL) OR (status='REVIEW_REQUIRED' AND valid_until IS NULL AND retire_operation_id IS NULL)");
            // A preferred mapping must be ACTIVE, so retiring a preferred mapping must also clear
            // is_preferred. Amount and multiplier may be null but never zero or negative.
            t.HasCheckConstraint("ck_supplier_mapping_preferred","NOT is_preferred OR status='ACTIVE'"); t.HasCheckConstraint("ck_supplier_mapping_amount","amount_evidence IS NULL OR amount_evidence > 0"); t.HasCheckConstraint("ck_supplier_mapping_multiplier","package_multiplier IS NULL OR package_multiplier > 0"); });
        b.Entity<SupplierProductMapping>().HasAlternateKey(x=>new{x.TenantId,x.Id});
        b.Entity<SupplierProductMapping>().HasOne<Supplier>().WithMany().HasForeignKey(x=>new{x.TenantId,x.SupplierId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SupplierProductMapping>().HasOne<TenantProduct>().WithMany().HasForeignKey(x=>new{x.TenantId,x.ProductId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        // Unlike the other relationships this key is a single column, so the tax class is matched
        // on its own key without the tenant.
        b.Entity<SupplierProductMapping>().HasOne<TaxClass>().WithMany().HasForeignKey(x=>x.VatClassEvidence).OnDelete(DeleteBehavior.Restrict);
        // ReplacesMappingId links a mapping to the one it supersedes in the same tenant; Restrict
        // keeps a replaced mapping from being deleted while a successor refers to it.
        b.Entity<SupplierProductMapping>().HasOne<SupplierProductMapping>().WithMany().HasForeignKey(x=>new{x.TenantId,x.ReplacesMappingId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SupplierProductMapping>().HasIndex(x=>new{x.TenantId,x.CreateOperationId}).IsUnique();
        // Only ACTIVE rows are indexed, so a supplier can keep many retired rows for code X but at
        // most one active mapping for it. A second active insert for X fails until the first
        // leaves ACTIVE.
        b.Entity<SupplierProductMapping>().HasIndex(x=>new{x.TenantId,x.SupplierId,x.CanonicalItemCode}).IsUnique().HasFilter("status='ACTIVE'").HasDatabaseName("ux_active_supplier_item_code");
        // Across all suppliers, a product can have at most one ACTIVE preferred mapping. Making
        // another mapping preferred fails unless the current one stops being preferred or active.
        b.Entity<SupplierProductMapping>().HasIndex(x=>new{x.TenantId,x.ProductId}).IsUnique().HasFilter("status='ACTIVE' AND is_preferred").HasDatabaseName("ux_preferred_supplier_mapping");
        b.Entity<SupplierProductMapping>().HasIndex(x=>new{x.TenantId,x.ProductId,x.Status}); b.Entity<SupplierProductMapping>().HasIndex(x=>new{x.TenantId,x.SupplierId,x.Status,x.SupplierItemCode});
        b.Entity<SupplierProductMapping>().Property(x=>x.SupplierItemCode).HasMaxLength(256); b.Entity<SupplierProductMapping>().Property(x=>x.CanonicalItemCode).HasMaxLength(256);
        b.Entity<SupplierProductMapping>().Property(x=>x.SupplierDescription).HasMaxLength(1000); b.Entity<SupplierProductMapping>().Property(x=>x.SupplierBarcode).HasMaxLength(256);
        b.Entity<SupplierProductMapping>().Property(x=>x.UnitEvidence).HasMaxLength(64); b.Entity<SupplierProductMapping>().Property(x=>x.OrderUnit).HasMaxLength(128);
        b.Entity<SupplierProductMapping>().Property(x=>x.SourceReference).HasMaxLength(500); b.Entity<SupplierProductMapping>().Property(x=>x.CreatedByActor).HasMaxLength(256);
        // Precision (18,6) allows 12 digits before the decimal point and 6 after.
        b.Entity<SupplierProductMapping>().Property(x=>x.AmountEvidence).HasPrecision(18,6); b.Entity<SupplierProductMapping>().Property(x=>x.PackageMultiplier).HasPrecision(18,6);
        b.Entity<SupplierProductMapping>().Property(x=>x.Version).HasDefaultValue(1L).IsConcurrencyToken(); b.Entity<SupplierProductMapping>().HasQueryFilter(x=>x.TenantId==TenantId);
        b.Entity<SupplierMappingMutation>().ToTable("supplier_mapping_mutations",t=>t.HasCheckConstraint("ck_supplier_mapping_mutation_role","actor_role IN ('MANAGER','ADMIN','OWNER')"));
        // Mapping mutations use the same composite tenant key, so a log row cannot reference
        // another tenant's mapping.
        b.Entity<SupplierMappingMutation>().HasOne<SupplierProductMapping>().WithMany().HasForeignKey(x=>new{x.TenantId,x.MappingId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        // OperationId is unique per tenant, so one operation yields at most one mapping mutation
        // row; the second index lists a mapping's history by time.
        b.Entity<SupplierMappingMutation>().HasIndex(x=>new{x.TenantId,x.OperationId}).IsUnique(); b.Entity<SupplierMappingMutation>().HasIndex(x=>new{x.TenantId,x.MappingId,x.OccurredAt});
        b.Entity<SupplierMappingMutation>().Property(x=>x.Actor).HasMaxLength(256); b.Entity<SupplierMappingMutation>().Property(x=>x.Reason).HasMaxLength(1000);
        b.Entity<SupplierMappingMutation>().Property(x=>x.ContextFingerprint).HasMaxLength(64); b.Entity<SupplierMappingMutation>().Property(x=>x.Evidence).HasMaxLength(8000);
        b.Entity<SupplierMappingMutation>().Property(x=>x.BeforeState).HasMaxLength(8000); b.Entity<SupplierMappingMutation>().Property(x=>x.AfterState).HasMaxLength(8000);
        b.Entity<SupplierMappingMutation>().HasQueryFilter(x=>x.TenantId==TenantId);
        b.Entity<SupplierMappingReview>().ToTable("supplier_mapping_reviews"); b.Entity<SupplierMappingReview>().HasAlternateKey(x=>new{x.TenantId,x.Id});
        b.Entity<SupplierMappingReview>().HasOne<Supplier>().WithMany().HasForeignKey(x=>new{x.TenantId,x.SupplierId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SupplierMappingReview>().HasOne<TenantProduct>().WithMany().HasForeignKey(x=>new{x.TenantId,x.MappedProductId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        // Besides the supplier and product, a review can point at the mapping it concerns, always
        // within its own tenant.
        b.Entity<SupplierMappingReview>().HasOne<SupplierProductMapping>().WithMany().HasForeignKey(x=>new{x.TenantId,x.MappingId}).HasPrincipalKey(x=>new{x.TenantId,x.Id}).OnDelete(DeleteBehavior.Restrict);
        b.Entity<SupplierMappingReview>().HasIndex(x=>new{x.TenantId,x.OpenOperationId}).IsUnique();
        // The filter leaves undecided reviews (null decision_operation_id) out of the index, so
        // many can coexist while each decision operation is used at most once.
        b.Entity<SupplierMappingReview>().HasIndex(x=>new{x.TenantId,x.DecisionOperationId}).IsUnique().HasFilter("decision_operation_id IS NOT NULL");
        // At most one OPEN review per supplier, canonical code and evidence fingerprint. Once that
        // review leaves OPEN, identical evidence can open a new one.
        b.Entity<SupplierMappingReview>().HasIndex(x=>new{x.TenantId,x.SupplierId,x.CanonicalItemCode,x.EvidenceFingerprint}).IsUnique().HasFilter("state='OPEN'").HasDatabaseName("ux_open_supplier_mapping_review");
        b.Entity<SupplierMappingReview>().HasIndex(x=>new{x.TenantId,x.SupplierId,x.OpenedAt});
        b.Entity<SupplierMappingReview>().Property(x=>x.SupplierItemCode).HasMaxLength(256); b.Entity<SupplierMappingReview>().Property(x=>x.CanonicalItemCode).HasMaxLength(256);
        b.Entity<SupplierMappingReview>().Property(x=>x.EvidenceFingerprint).HasMaxLength(64); b.Entity<SupplierMappingReview>().Property(x=>x.Evidence).HasMaxLength(8000);
        b.Entity<SupplierMappingReview>().Property(x=>x.CandidateProductIds).HasMaxLength(8000); b.Entity<SupplierMappingReview>().Property(x=>x.Conflicts).HasMaxLength(8000);
        b.Entity<SupplierMappingReview>().Property(x=>x.DecidedByActor).HasMaxLength(256); b.Entity<SupplierMappingReview>().Property(x=>x.DecisionReason).HasMaxLength(1000);
        b.Entity<SupplierMappingReview>().Property(x=>x.DecisionEvidence).HasMaxLength(8000);
        // Reviews use the same Version concurrency check as the other mutable entities, so two
        // concurrent decisions on one review cannot both be saved.
        b.Entity<SupplierMappingReview>().Property(x=>x.Version).HasDefaultValue(1L).IsConcurrencyToken();
        b.Entity<SupplierMappingReview>().HasQueryFilter(x=>x.TenantId==TenantId);
    }
}
