/*
 * Guards every save of this context by running ValidateWrites before Entity Framework writes
 * anything, so one broken rule throws InvalidOperationException and nothing is saved. The check
 * first detects changes, then walks each added, modified or deleted entry. It enforces tenant
 * scope against the context's TenantId, allowing platform provisioning inserts through. It then
 * blocks deletes of ledger and audit types, blocks edits to insert-only types, freezes identity
 * and evidence fields, and stops quantities from moving backward. Last, it bumps the Version of
 * each modified entry that passes every check.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Stops at the first rule an entry breaks, so later entries are not examined once one fails.
    /// </summary>
    private void ValidateWrites()
    {
        // Reports whether a purchase order is at SUBMITTED or a later state. A tracked order is
        // judged by its original Status, so moving it to SUBMITTED in the same save does not yet
        // lock its lines. An untracked order is read from the database with query filters ignored
        // and without tracking. If neither source finds the order, the enum's default value is
        // tested.
        bool awaitSubmitted(Guid purchaseOrderId){var o=ChangeTracker.Entries<PurchaseOrder>().FirstOrDefault(x=>x.Entity.Id==purchaseOrderId); var po=o is null ? PurchaseOrders.IgnoreQueryFilters().AsNoTracking().Where(x=>x.Id==purchaseOrderId).Select(x=>x.Status).FirstOrDefault() : (PurchaseOrderStatus)o.Property(nameof(PurchaseOrder.Status)).OriginalValue!; return po is PurchaseOrderStatus.SUBMITTED or PurchaseOrderStatus.PARTIALLY_RECEIVED or PurchaseOrderStatus.RECEIVED or PurchaseOrderStatus.CLOSED or PurchaseOrderStatus.CANCELLED;}
        // Entry states are read before base SaveChanges runs its own detection, so property edits
        // on tracked entities must be detected here or they would still look Unchanged and skip
        // every check.
        ChangeTracker.DetectChanges();
        // Unchanged and Detached entries are never checked and never get a Version bump.
        foreach (var entry in ChangeTracker.Entries().Where(x => x.State is EntityState.Modified or EntityState.Added or EntityState.Deleted))
        {
            const string tenantPropertyName = "TenantId";
            // Software update and operator security evidence may be inserted but never edited or
            // deleted. This runs before the tenant check, so it applies whatever the tenant scope.
            if(entry.Entity is TerminalSoftwareEvent or SoftwareReleaseArtifact or OperatorSecurityEvent && (entry.State is EntityState.Modified or EntityState.Deleted)) throw new InvalidOperationException("Software update audit evidence is immutable.");
            // The tenant is taken from a TenantId property when the entity type maps one. A Tenant
            // row uses its own Id. Any other entity gets null and skips the tenant check entirely.
            var hasTenantProperty=entry.Metadata.FindProperty(tenantPropertyName) is not null;
            var entityTenantId = hasTenantProperty
                ? (Guid?)entry.Property(tenantPropertyName).CurrentValue
                : (entry.Entity as Tenant)?.Id;
            // Only inserts of these five types are exempt, and only while
            // platformIdentityProvisioningWrite is set, so even provisioning cannot edit or delete
            // across tenants.
            var allowPlatformStandardProvisioning =
                platformIdentityProvisioningWrite &&
                entry.State == EntityState.Added &&
                (entry.Entity is Jallavan.Domain.Tenant or Store or Terminal or Device or PlatformIdentityProvisioning);
            // An empty context TenantId rejects every tenant-scoped write that is not exempt. For
            // example, an entity in tenant A saved through a context scoped to tenant B throws.
            if (entityTenantId.HasValue && (TenantId == Guid.Empty || entityTenantId.Value != TenantId) && !allowPlatformStandardProvisioning)
                throw new InvalidOperationException("Write denied: tenant scope mismatch.");
            // The delete block list is wider than the edit block list below. Types such as
            // PurchaseOrder, Supplier, InventoryBalance, PrintJob and CashSession may be updated
            // but never deleted.
            if(entry.State==EntityState.Deleted && entry.Entity is GlobalCatalogueChange or TenantGlobalCatalogueDelivery or TenantGlobalCatalogueConflict or DeviceLifecycleMutation or DeviceActivationReceipt or ProductDecisionAudit or GlobalBarcodeRelationshipObservation or GlobalCatalogSeedRecord or CartMutation or PromotionMutation or Sale or SaleLine or SalePricingPortion or Payment or SaleMutation or Receipt or ReceiptMutation or PrintMutation or PrintJob or PrintAttempt or ReturnTransaction or ReturnLine or ReturnPortionAllocation or ReturnDrsAllocation or ExchangeNewLine or ExchangeNewPortion or ReturnSettlement or ReturnApproval or ReturnDocument or ReturnMutation or InventoryMovement or ReturnDispositionAllocation or InventoryBalance or InventoryPolicyMutation or InventoryShortage or InventoryTrackingPolicy or InventoryTrackingEpoch or StocktakeSession or StocktakeLine or StocktakeCountAttempt or StocktakeApproval or ManualInventoryAdjustment or InventoryRebaseline or InventoryShortageResolution or Supplier or SupplierContact or SupplierMutation or SupplierProductMapping or SupplierMappingMutation or SupplierMappingReview or DocumentAsset or RecognitionJob or ReceivingDraft or ReceivingDraftLine or ReceivingDraftLot or ReceivingNumberSequence or GoodsReceiving or GoodsReceivingLine or ReceivedLot or ReceivingMutation or ReceivingDraftMutation or CommercialIntelligencePolicy or CommercialPolicyMutation or CommercialAdvisory or CommercialAdvisoryMutation or PurchaseOrder or PurchaseOrderLine or PurchaseOrderNumberSequence or PurchaseOrderMutation or PurchaseOrderLineFulfillment or ReceivingLineAllocationEntitlement or PurchaseOrderReceivingAllocation or ReceivingDraftPurchaseOrderAllocation or ReorderPolicy or ReorderPolicyMutation or LotPolicyMutation or LotQuantityEffect or LotBaseline or LotBaselineAllocation or StocktakeLotCountAttempt or ExpiryDisposal or TenantCapabilityEntitlement or TenantCapabilityEntitlementMutation or TenantFeatureConfiguration or StoreFeatureOverride or FeatureConfigurationMutation or DeviceBindingMutation or PeripheralOperation or CashSessionNumberSequence or CashSession or CashMovement or CashSessionSettlementEffect or CashSessionMutation or StockTransfer or StockTransferLine or StockTransferDispatch or StockTransferDispatchLine or StockTransferReceipt or StockTransferReceiptLine or StockTransferLotAllocation or StockTransferMutation or CentralSyncChange or CentralSyncMutation or CentralSyncRetentionState or PlatformIdentityProvisioning) throw new InvalidOperationException("Audit and observation evidence are immutable.");
            // Inserts end here, so new rows face no field checks and keep the Version they were
            // given.
            if(entry.State!=EntityState.Modified) continue;
            // Every type listed here is insert-only: once stored, any change at all is rejected.
            if(entry.Entity is GlobalCatalogueChange or TenantGlobalCatalogueDelivery or TenantGlobalCatalogueConflict or DeviceLifecycleMutation or DeviceActivationReceipt or ProductDecisionAudit or GlobalBarcodeRelationshipObservation or GlobalCatalogSeedRecord or CartMutation or PromotionMutation or Sale or SaleLine or SalePricingPortion or Payment or SaleMutation or Receipt or ReceiptMutation or PrintMutation or ReturnTransaction or ReturnLine or ReturnPortionAllocation or ReturnDrsAllocation or ExchangeNewLine or ExchangeNewPortion or ReturnSettlement or ReturnApproval or ReturnDocument or ReturnMutation or InventoryMovement or ReturnDispositionAllocation or InventoryPolicyMutation or InventoryShortage or StocktakeCountAttempt or StocktakeApproval or ManualInventoryAdjustment or InventoryRebaseline or InventoryShortageResolution or SupplierMutation or SupplierMappingMutation or GoodsReceiving or GoodsReceivingLine or ReceivingMutation or ReceivingDraftMutation or CommercialPolicyMutation or CommercialAdvisoryMutation or PurchaseOrderMutation or PurchaseOrderReceivingAllocation or ReceivingDraftPurchaseOrderAllocation or ReorderPolicyMutation or LotPolicyMutation or LotQuantityEffect or LotBaseline or LotBaselineAllocation or StocktakeLotCountAttempt or ExpiryDisposal or TenantCapabilityEntitlementMutation or FeatureConfigurationMutation or DeviceBindingMutation or StockTransferDispatch or StockTransferDispatchLine or StockTransferReceipt or StockTransferReceiptLine or StockTransferLotAllocation or StockTransferMutation or CentralSyncChange or CentralSyncMutation or PlatformIdentityProvisioning) throw new InvalidOperationException("Audit and observation evidence are immutable.");
            // The check uses the original status, so a transfer cannot be reopened from COMPLETED or
            // CANCELLED in the same save.
            if(entry.Entity is StockTransfer && entry.Property(nameof(StockTransfer.Status)).OriginalValue is StockTransferStatus transferStatus && transferStatus is StockTransferStatus.COMPLETED or StockTransferStatus.CANCELLED)throw new InvalidOperationException("Closed Stock Transfer is immutable.");
            // Each listed name must be a mapped property of that type, because entry.Property
            // throws for an unknown name. Fields not listed stay editable.
            if(entry.Entity is StockTransfer)foreach(var name in new[]{"TenantId","SourceStoreId","DestinationStoreId","Reference","Sequence","CreateOperationId"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Stock Transfer identity is immutable.");
            if(entry.Entity is StockTransferLine)foreach(var name in new[]{"TenantId","TransferId","ProductId","ProductSnapshot"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Stock Transfer Line identity/snapshot is immutable.");
            if(entry.Entity is TenantCapabilityEntitlement)foreach(var name in new[]{"TenantId","CapabilityKey","Source","GrantOperationId"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Capability Entitlement identity is immutable.");
            if(entry.Entity is TenantFeatureConfiguration)foreach(var name in new[]{"TenantId","CapabilityKey","CreateOperationId"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Tenant Feature identity is immutable.");
            if(entry.Entity is StoreFeatureOverride)foreach(var name in new[]{"TenantId","StoreId","CapabilityKey","CreateOperationId"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Store Feature identity is immutable.");
            if(entry.Entity is ReorderPolicy)foreach(var name in new[]{"TenantId","Scope","StoreId","ProductId","CreateOperationId"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Reorder Policy identity is immutable.");
            if(entry.Entity is LotPolicy)foreach(var name in new[]{"TenantId","Scope","StoreId","ProductId","CreateOperationId"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Lot Policy identity is immutable.");
            // Besides identity, a lot's origin is frozen: expiry date, supplier lot number and the
            // received lot it came from.
            if(entry.Entity is InventoryLot)foreach(var name in new[]{"TenantId","StoreId","ProductId","Source","ExpiryDate","SupplierLotNumber","ReceivedLotId","CreateOperationId"})if(entry.Property(name).IsModified)throw new InvalidOperationException("Inventory Lot identity/source evidence is immutable.");
            // Submission fields lock from SUBMITTED onward. Status itself and fields not listed stay
            // editable, which lets the order move through PARTIALLY_RECEIVED, RECEIVED and CLOSED.
            if(entry.Entity is PurchaseOrder po && entry.Property(nameof(PurchaseOrder.Status)).OriginalValue is PurchaseOrderStatus status && status is PurchaseOrderStatus.SUBMITTED or PurchaseOrderStatus.PARTIALLY_RECEIVED or PurchaseOrderStatus.RECEIVED or PurchaseOrderStatus.CLOSED or PurchaseOrderStatus.CANCELLED) foreach(var name in new[]{"StoreId","SupplierId","Source","SourceAdvisoryId","Currency","RequestedDeliveryDate","Reference","Sequence","SubmitOperationId","SubmittedBy","SubmittedAtUtc","SubmissionChannel"}) if(entry.Property(name).IsModified) throw new InvalidOperationException("Submitted Purchase Order evidence is immutable.");
            // Only edits to existing lines are caught here; an added line skipped this check at
            // the earlier continue. With an untracked order, the stored status decides.
            if(entry.Entity is PurchaseOrderLine line && awaitSubmitted(line.PurchaseOrderId)) throw new InvalidOperationException("Submitted Purchase Order Line is immutable.");
            // Received quantity may only grow. For example, 5 to 7 passes and 5 to 3 throws. The
            // ordered quantity is never changed. Both values are cast to decimal, so neither may
            // be null.
            if(entry.Entity is PurchaseOrderLineFulfillment && (entry.Property(nameof(PurchaseOrderLineFulfillment.OriginalOrderedQuantity)).IsModified || (decimal)entry.Property(nameof(PurchaseOrderLineFulfillment.ReceivedQuantity)).CurrentValue! < (decimal)entry.Property(nameof(PurchaseOrderLineFulfillment.ReceivedQuantity)).OriginalValue!)) throw new InvalidOperationException("Fulfillment evidence is monotonic.");
            // The same one-way rule applies to allocations: AllocatedQuantity cannot fall below
            // its stored value, and OriginalAllocatableQuantity is fixed.
            if(entry.Entity is ReceivingLineAllocationEntitlement && (entry.Property(nameof(ReceivingLineAllocationEntitlement.OriginalAllocatableQuantity)).IsModified || (decimal)entry.Property(nameof(ReceivingLineAllocationEntitlement.AllocatedQuantity)).CurrentValue! < (decimal)entry.Property(nameof(ReceivingLineAllocationEntitlement.AllocatedQuantity)).OriginalValue!)) throw new InvalidOperationException("Allocation evidence is monotonic.");
            // Only the evidence that produced an advisory is frozen; fields outside this list,
            // such as any status, stay editable.
            if(entry.Entity is CommercialAdvisory) foreach(var name in new[]{"Type","ProductId","StoreId","LotId","EvidenceFingerprint","ReferenceReceivingLineId","SuggestedReceivingLineId","ReferenceCost","CandidateCost","Currency","EvidencePayload"}) if(entry.Property(name).IsModified) throw new InvalidOperationException("Commercial Advisory evidence is immutable.");
            // FINALIZED or CANCELLED drafts are closed by their original status, so edits made
            // alongside closing in one save still pass.
            if(entry.Entity is ReceivingDraft && entry.Property(nameof(ReceivingDraft.Status)).OriginalValue is ReceivingDraftStatus closed && closed is ReceivingDraftStatus.FINALIZED or ReceivingDraftStatus.CANCELLED) throw new InvalidOperationException("Closed Receiving Draft is immutable.");
            // The received quantity is fixed at insert, even though other fields of the lot may
            // change.
            if(entry.Entity is ReceivedLot && entry.Property(nameof(ReceivedLot.ReceivedQuantity)).IsModified) throw new InvalidOperationException("Received Lot quantity is immutable.");
            // RETIRED mappings are frozen, while ACTIVE or other states may still change,
            // including transitioning to RETIRED.
            if(entry.Entity is SupplierProductMapping && entry.Property(nameof(SupplierProductMapping.Status)).OriginalValue is SupplierMappingStatus.RETIRED) throw new InvalidOperationException("Historical Supplier Mapping is immutable.");
            // Only an OPEN review can be updated, and the update that records the decision is
            // itself allowed.
            if(entry.Entity is SupplierMappingReview && entry.Property(nameof(SupplierMappingReview.State)).OriginalValue is not SupplierReviewState.OPEN) throw new InvalidOperationException("Decided Supplier Review is immutable.");
            // Covers primary and alternate keys. Distinct avoids checking a property twice when it
            // belongs to more than one key. This runs for every modified entry, not just the types
            // named above.
            foreach (var key in entry.Metadata.GetKeys().SelectMany(k => k.Properties).Distinct())
                if (entry.Property(key.Name).IsModified) throw new InvalidOperationException("Identity is immutable.");
            // The next Version is derived from the original value, not the current one, so a
            // caller-set Version is overwritten. For example, a stored 4 is always written as 5.
            if (entry.Metadata.FindProperty("Version") is not null)
            {
                // The property must be a non-null long, or this cast throws.
                var original = (long)entry.Property("Version").OriginalValue!;
                entry.Property("Version").CurrentValue = original + 1;
                // Marking it modified forces the new value into the UPDATE even when no other
                // change touched it.
                entry.Property("Version").IsModified = true;
            }
        }
    }
    /// <summary>
    /// Other SaveChanges overloads route to this one in Entity Framework Core, so every synchronous
    /// save is validated first.
    /// </summary>
    public override int SaveChanges(bool acceptAllChangesOnSuccess) { ValidateWrites(); return base.SaveChanges(acceptAllChangesOnSuccess); }
    /// <summary>
    /// Validation runs synchronously before the async save starts. The purchase order lookup may
    /// therefore run a blocking database query on this path.
    /// </summary>
    public override Task<int> SaveChangesAsync(bool acceptAllChangesOnSuccess, CancellationToken cancellationToken = default) { ValidateWrites(); return base.SaveChangesAsync(acceptAllChangesOnSuccess, cancellationToken); }
}
