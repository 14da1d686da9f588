/*
 * Declares the entity sets of an Entity Framework Core context and the two ways to build it. The
 * public constructor takes an optional tenant id. The internal one always stores Guid.Empty as
 * TenantId and records the platformIdentityProvisioningWrite flag instead. TenantId is get-only,
 * so whichever constructor runs fixes it for the context's whole lifetime. Every set property is
 * expression-bodied, so each read calls Set<T>() rather than reading a stored field. The sets
 * cover tenants and devices, catalogue, checkout, returns, inventory, suppliers, purchasing,
 * reordering and lots.
 */
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    /// <summary>
    /// Omitting tenantId gives default(Guid), which is Guid.Empty, so new
    /// FoundationDbContext(options) ends up with the same TenantId as the internal constructor.
    /// Only the platformIdentityProvisioningWrite field, which this constructor never assigns,
    /// tells the two apart. The options are handed to the DbContext base unchanged.
    /// </summary>
    public FoundationDbContext(DbContextOptions<FoundationDbContext> options, Guid tenantId = default)
        : base(options)
    {
        TenantId = tenantId;
    }

    /// <summary>
    /// Being internal, this overload can only be called from inside this assembly. Overload
    /// resolution picks it when the second argument is a bool, and picks the public one when that
    /// argument is a Guid or is left out. A bool argument therefore never turns into a tenant id.
    /// </summary>
    internal FoundationDbContext(DbContextOptions<FoundationDbContext> options, bool platformIdentityProvisioningWrite)
        : base(options)
    {
        // TenantId is pinned to Guid.Empty whatever the caller intends, so a context built this
        // way carries no tenant id of its own.
        TenantId = Guid.Empty;
        // The `this.` qualifier is required because the parameter has the same name as the field
        // and shadows it. Without it the parameter would be assigned to itself and the field would
        // keep its default.
        this.platformIdentityProvisioningWrite = platformIdentityProvisioningWrite;
    }

    /// <summary>
    /// There is no setter, so the property can only be assigned in the constructors above. A caller
    /// that needs a different tenant has to create a new context.
    /// </summary>
    public Guid TenantId { get; }

    /// <summary>
    /// Each property here returns Set&lt;T&gt;() for its entity type, so a type listed here still
    /// has to belong to the context's model before queries against its set can run.
    /// </summary>
    public DbSet<Tenant> Tenants => Set<Tenant>();
    public DbSet<Store> Stores => Set<Store>();
    public DbSet<Terminal> Terminals => Set<Terminal>();
    public DbSet<Device> Devices => Set<Device>();
    public DbSet<TerminalDeviceBinding> TerminalDeviceBindings => Set<TerminalDeviceBinding>();
    public DbSet<DeviceBindingMutation> DeviceBindingMutations => Set<DeviceBindingMutation>();
    public DbSet<PeripheralOperation> PeripheralOperations => Set<PeripheralOperation>();
    /// <summary>
    /// The property name differs from the entity type here and in Barcodes, Categories,
    /// DuplicateReviews and Promotions. When tracing where a table is used, search by the type
    /// names: TenantProduct, ProductBarcode, TenantCategory, PossibleDuplicateReview and
    /// LimitedProductPromotion.
    /// </summary>
    public DbSet<TenantProduct> Products => Set<TenantProduct>();
    public DbSet<ProductBarcode> Barcodes => Set<ProductBarcode>();
    public DbSet<StoreOpeningHour> StoreOpeningHours => Set<StoreOpeningHour>();
    public DbSet<LegacyIdentifier> LegacyIdentifiers => Set<LegacyIdentifier>();
    public DbSet<Feature> Features => Set<Feature>();
    public DbSet<Plan> Plans => Set<Plan>();
    public DbSet<PlanFeature> PlanFeatures => Set<PlanFeature>();
    public DbSet<TenantFeature> TenantFeatures => Set<TenantFeature>();
    /// <summary>
    /// The sets from here through TenantGlobalCatalogueConflicts use entity types with Global and
    /// TenantGlobal prefixes. These are separate types from TenantProduct and ProductBarcode above,
    /// so each has its own set.
    /// </summary>
    public DbSet<GlobalProduct> GlobalProducts => Set<GlobalProduct>();
    public DbSet<GlobalBarcode> GlobalBarcodes => Set<GlobalBarcode>();
    public DbSet<GlobalDataSource> GlobalDataSources => Set<GlobalDataSource>();
    public DbSet<GlobalProductObservation> GlobalProductObservations => Set<GlobalProductObservation>();
    public DbSet<GlobalCanonicalAttribute> GlobalCanonicalAttributes => Set<GlobalCanonicalAttribute>();
    public DbSet<TenantCategory> Categories => Set<TenantCategory>();
    public DbSet<ProductCategoryAssignment> ProductCategoryAssignments => Set<ProductCategoryAssignment>();
    public DbSet<CategoryChannelMapping> CategoryChannelMappings => Set<CategoryChannelMapping>();
    public DbSet<ProductImage> ProductImages => Set<ProductImage>();
    public DbSet<TaxClass> TaxClasses => Set<TaxClass>();
    public DbSet<TaxRate> TaxRates => Set<TaxRate>();
    public DbSet<DrsConfiguration> DrsConfigurations => Set<DrsConfiguration>();
    public DbSet<PaymentRoundingRule> PaymentRoundingRules => Set<PaymentRoundingRule>();
    public DbSet<PossibleDuplicateReview> DuplicateReviews => Set<PossibleDuplicateReview>();
    public DbSet<ProductMergeRelation> ProductMergeRelations => Set<ProductMergeRelation>();
    public DbSet<ProductDecisionAudit> ProductDecisionAudits => Set<ProductDecisionAudit>();
    public DbSet<GlobalBarcodeRelationship> GlobalBarcodeRelationships => Set<GlobalBarcodeRelationship>();
    public DbSet<GlobalBarcodeRelationshipObservation> GlobalBarcodeRelationshipObservations => Set<GlobalBarcodeRelationshipObservation>();
    public DbSet<GlobalCatalogImportBatch> GlobalCatalogImportBatches => Set<GlobalCatalogImportBatch>();
    public DbSet<GlobalCatalogSeedRecord> GlobalCatalogSeedRecords => Set<GlobalCatalogSeedRecord>();
    public DbSet<GlobalCatalogueChange> GlobalCatalogueChanges => Set<GlobalCatalogueChange>();
    public DbSet<TenantGlobalCatalogueCheckpoint> TenantGlobalCatalogueCheckpoints => Set<TenantGlobalCatalogueCheckpoint>();
    public DbSet<TenantGlobalProductMetadata> TenantGlobalProductMetadata => Set<TenantGlobalProductMetadata>();
    public DbSet<TenantGlobalCatalogueDelivery> TenantGlobalCatalogueDeliveries => Set<TenantGlobalCatalogueDelivery>();
    public DbSet<TenantGlobalCatalogueConflict> TenantGlobalCatalogueConflicts => Set<TenantGlobalCatalogueConflict>();
    /// <summary>
    /// Carts are stored as a header, lines and pricing portions, plus CartMutation records. The
    /// promotion sets that follow have the same pairing of records with a mutation type.
    /// </summary>
    public DbSet<Cart> Carts => Set<Cart>();
    public DbSet<CartLine> CartLines => Set<CartLine>();
    public DbSet<CartPricingPortion> CartPricingPortions => Set<CartPricingPortion>();
    public DbSet<CartMutation> CartMutations => Set<CartMutation>();
    public DbSet<LimitedProductPromotion> Promotions => Set<LimitedProductPromotion>();
    public DbSet<PromotionReservation> PromotionReservations => Set<PromotionReservation>();
    public DbSet<PromotionMutation> PromotionMutations => Set<PromotionMutation>();
    /// <summary>
    /// Sales, receipts, returns, receiving and purchase orders each have their own *NumberSequence
    /// entity and set, rather than sharing one sequence table.
    /// </summary>
    public DbSet<SaleNumberSequence> SaleNumberSequences => Set<SaleNumberSequence>();
    public DbSet<Sale> Sales => Set<Sale>();
    public DbSet<SaleLine> SaleLines => Set<SaleLine>();
    public DbSet<SalePricingPortion> SalePricingPortions => Set<SalePricingPortion>();
    public DbSet<Payment> Payments => Set<Payment>();
    public DbSet<SaleMutation> SaleMutations => Set<SaleMutation>();
    public DbSet<ReceiptStoreConfiguration> ReceiptStoreConfigurations => Set<ReceiptStoreConfiguration>();
    public DbSet<ReceiptNumberSequence> ReceiptNumberSequences => Set<ReceiptNumberSequence>();
    public DbSet<Receipt> Receipts => Set<Receipt>();
    public DbSet<ReceiptMutation> ReceiptMutations => Set<ReceiptMutation>();
    public DbSet<PrinterTarget> PrinterTargets => Set<PrinterTarget>();
    public DbSet<PrintJob> PrintJobs => Set<PrintJob>();
    public DbSet<PrintAttempt> PrintAttempts => Set<PrintAttempt>();
    public DbSet<PrintMutation> PrintMutations => Set<PrintMutation>();
    /// <summary>
    /// Returns are spread over many sets: entitlements per line and per portion, the transaction
    /// with its lines and allocations, exchange lines, settlement, approval, documents and
    /// mutations.
    /// </summary>
    public DbSet<ReturnNumberSequence> ReturnNumberSequences => Set<ReturnNumberSequence>();
    public DbSet<ReturnEntitlement> ReturnEntitlements => Set<ReturnEntitlement>();
    public DbSet<ReturnPortionEntitlement> ReturnPortionEntitlements => Set<ReturnPortionEntitlement>();
    public DbSet<ReturnTransaction> ReturnTransactions => Set<ReturnTransaction>();
    public DbSet<ReturnLine> ReturnLines => Set<ReturnLine>();
    public DbSet<ReturnPortionAllocation> ReturnPortionAllocations => Set<ReturnPortionAllocation>();
    public DbSet<ReturnDrsAllocation> ReturnDrsAllocations => Set<ReturnDrsAllocation>();
    public DbSet<ExchangeNewLine> ExchangeNewLines => Set<ExchangeNewLine>();
    public DbSet<ExchangeNewPortion> ExchangeNewPortions => Set<ExchangeNewPortion>();
    public DbSet<ReturnSettlement> ReturnSettlements => Set<ReturnSettlement>();
    public DbSet<ReturnApproval> ReturnApprovals => Set<ReturnApproval>();
    public DbSet<ReturnDocument> ReturnDocuments => Set<ReturnDocument>();
    public DbSet<ReturnMutation> ReturnMutations => Set<ReturnMutation>();
    /// <summary>
    /// InventoryBalance and InventoryMovement are separate sets, so a balance row and the movement
    /// rows behind it are written through different DbSet properties.
    /// </summary>
    public DbSet<InventoryBalance> InventoryBalances => Set<InventoryBalance>();
    public DbSet<InventoryMovement> InventoryMovements => Set<InventoryMovement>();
    public DbSet<ReturnDispositionAllocation> ReturnDispositionAllocations => Set<ReturnDispositionAllocation>();
    public DbSet<InventoryTrackingPolicy> InventoryTrackingPolicies => Set<InventoryTrackingPolicy>();
    public DbSet<InventoryPolicyMutation> InventoryPolicyMutations => Set<InventoryPolicyMutation>();
    public DbSet<InventoryShortage> InventoryShortages => Set<InventoryShortage>();
    public DbSet<InventoryTrackingEpoch> InventoryTrackingEpochs => Set<InventoryTrackingEpoch>();
    public DbSet<StocktakeSession> StocktakeSessions => Set<StocktakeSession>();
    public DbSet<StocktakeLine> StocktakeLines => Set<StocktakeLine>();
    public DbSet<StocktakeCountAttempt> StocktakeCountAttempts => Set<StocktakeCountAttempt>();
    public DbSet<StocktakeApproval> StocktakeApprovals => Set<StocktakeApproval>();
    public DbSet<ManualInventoryAdjustment> ManualInventoryAdjustments => Set<ManualInventoryAdjustment>();
    public DbSet<InventoryRebaseline> InventoryRebaselines => Set<InventoryRebaseline>();
    public DbSet<InventoryShortageResolution> InventoryShortageResolutions => Set<InventoryShortageResolution>();
    /// <summary>
    /// Supplier records and supplier-to-product mappings each have their own mutation set, and
    /// mappings also have a review set.
    /// </summary>
    public DbSet<Supplier> Suppliers => Set<Supplier>();
    public DbSet<SupplierContact> SupplierContacts => Set<SupplierContact>();
    public DbSet<SupplierMutation> SupplierMutations => Set<SupplierMutation>();
    public DbSet<SupplierProductMapping> SupplierProductMappings => Set<SupplierProductMapping>();
    public DbSet<SupplierMappingMutation> SupplierMappingMutations => Set<SupplierMappingMutation>();
    public DbSet<SupplierMappingReview> SupplierMappingReviews => Set<SupplierMappingReview>();
    /// <summary>
    /// The sets from documents and recognition jobs through receiving drafts, receivings and
    /// received lots form one group, with separate mutation sets for drafts and for finished
    /// receivings.
    /// </summary>
    public DbSet<DocumentAsset> DocumentAssets => Set<DocumentAsset>();
    public DbSet<RecognitionJob> RecognitionJobs => Set<RecognitionJob>();
    public DbSet<ReceivingDraft> ReceivingDrafts => Set<ReceivingDraft>();
    public DbSet<ReceivingDraftLine> ReceivingDraftLines => Set<ReceivingDraftLine>();
    public DbSet<ReceivingDraftLot> ReceivingDraftLots => Set<ReceivingDraftLot>();
    public DbSet<ReceivingNumberSequence> ReceivingNumberSequences => Set<ReceivingNumberSequence>();
    public DbSet<GoodsReceiving> GoodsReceivings => Set<GoodsReceiving>();
    public DbSet<GoodsReceivingLine> GoodsReceivingLines => Set<GoodsReceivingLine>();
    public DbSet<ReceivedLot> ReceivedLots => Set<ReceivedLot>();
    public DbSet<ReceivingMutation> ReceivingMutations => Set<ReceivingMutation>();
    public DbSet<ReceivingDraftMutation> ReceivingDraftMutations => Set<ReceivingDraftMutation>();
    /// <summary>
    /// Commercial policies and advisories each pair a record set with its own mutation set.
    /// </summary>
    public DbSet<CommercialIntelligencePolicy> CommercialIntelligencePolicies => Set<CommercialIntelligencePolicy>();
    public DbSet<CommercialPolicyMutation> CommercialPolicyMutations => Set<CommercialPolicyMutation>();
    public DbSet<CommercialAdvisory> CommercialAdvisories => Set<CommercialAdvisory>();
    public DbSet<CommercialAdvisoryMutation> CommercialAdvisoryMutations => Set<CommercialAdvisoryMutation>();
    /// <summary>
    /// Purchase orders are held as header, lines, number sequence and mutations. The fulfillment
    /// and allocation sets after them link purchase order lines with receiving lines and receiving
    /// drafts.
    /// </summary>
    public DbSet<PurchaseOrder> PurchaseOrders => Set<PurchaseOrder>();
    public DbSet<PurchaseOrderLine> PurchaseOrderLines => Set<PurchaseOrderLine>();
    public DbSet<PurchaseOrderNumberSequence> PurchaseOrderNumberSequences => Set<PurchaseOrderNumberSequence>();
    public DbSet<PurchaseOrderMutation> PurchaseOrderMutations => Set<PurchaseOrderMutation>();
    public DbSet<PurchaseOrderLineFulfillment> PurchaseOrderLineFulfillments => Set<PurchaseOrderLineFulfillment>();
    public DbSet<ReceivingLineAllocationEntitlement> ReceivingLineAllocationEntitlements => Set<ReceivingLineAllocationEntitlement>();
    public DbSet<PurchaseOrderReceivingAllocation> PurchaseOrderReceivingAllocations => Set<PurchaseOrderReceivingAllocation>();
    public DbSet<ReceivingDraftPurchaseOrderAllocation> ReceivingDraftPurchaseOrderAllocations => Set<ReceivingDraftPurchaseOrderAllocation>();
    /// <summary>
    /// Reorder policies and participations each have a mutation set, while acknowledgements stand
    /// alone without one.
    /// </summary>
    public DbSet<ReorderPolicy> ReorderPolicies => Set<ReorderPolicy>();
    public DbSet<ReorderPolicyMutation> ReorderPolicyMutations => Set<ReorderPolicyMutation>();
    public DbSet<ReorderParticipation> ReorderParticipations => Set<ReorderParticipation>();
    public DbSet<ReorderParticipationMutation> ReorderParticipationMutations => Set<ReorderParticipationMutation>();
    public DbSet<ReorderAcknowledgement> ReorderAcknowledgements => Set<ReorderAcknowledgement>();
    /// <summary>
    /// The lot-tracking sets run from here through ExpiryDisposals: policies, authorities with
    /// epochs, lots, projections for lotted and unlotted stock, quantity effects, baselines with
    /// allocations, and lot-level stocktake count attempts.
    /// </summary>
    public DbSet<LotPolicy> LotPolicies => Set<LotPolicy>();
    public DbSet<LotPolicyMutation> LotPolicyMutations => Set<LotPolicyMutation>();
    public DbSet<LotAuthority> LotAuthorities => Set<LotAuthority>();
    public DbSet<LotAuthorityEpoch> LotAuthorityEpochs => Set<LotAuthorityEpoch>();
    public DbSet<InventoryLot> InventoryLots => Set<InventoryLot>();
    public DbSet<LotProjection> LotProjections => Set<LotProjection>();
    public DbSet<UnlottedProjection> UnlottedProjections => Set<UnlottedProjection>();
    public DbSet<LotQuantityEffect> LotQuantityEffects => Set<LotQuantityEffect>();
    public DbSet<LotBaseline> LotBaselines => Set<LotBaseline>();
    public DbSet<LotBaselineAllocation> LotBaselineAllocations => Set<LotBaselineAllocation>();
    public DbSet<StocktakeLotCountAttempt> StocktakeLotCountAttempts => Set<StocktakeLotCountAttempt>();
    public DbSet<ExpiryDisposal> ExpiryDisposals => Set<ExpiryDisposal>();
    /// <summary>
    /// This set is the last one exposed by the context. Any new entity set added to the context
    /// goes alongside the others in this class.
    /// </summary>
    public DbSet<TenantCapabilityEntitlement> TenantCapabilityEntitlements => Set<TenantCapabilityEntitlement>();
}
