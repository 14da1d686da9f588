/*
 * Models a tenant's own products and the records attached to them: images, barcodes and
 * identifiers carried over from other systems. Every attached record takes a Tenant together with
 * the target and passes both tenant ids to Guard.Scope before assigning anything. TenantProduct
 * holds a lifecycle in which MERGED and TOMBSTONED block most edits. A merge can be undone only
 * while the product is MERGED. Money values are limited to four decimals, while amounts, margins
 * and quantities may have up to six.
 */
using System.Text.RegularExpressions;
namespace Jallavan.Domain;
public sealed class ProductImage : Entity
{
    public string AssetReference { get; private set; } = ""; public string Sha256 { get; private set; } = ""; public string MimeType { get; private set; } = "";
    private ProductImage() { }
    /// <summary>
    /// Sha256 must be exactly 64 lowercase hex characters, so an uppercase digest throws. A null
    /// byteLength passes because the lifted comparison with 0 is false. A negative length throws.
    /// </summary>
    public ProductImage(Tenant tenant, TenantProduct product, string assetReference, string sha256, string mimeType, long? byteLength = null, bool isPrimary = false, PublicationState publication = PublicationState.NOT_PUBLISHED)
    { Guard.Scope(tenant.Id, product.TenantId); if (!Regex.IsMatch(sha256, "^[0-9a-f]{64}$") || byteLength < 0) throw new ArgumentException("Invalid image metadata."); TenantId=tenant.Id;ProductId=product.Id;AssetReference=Guard.Text(assetReference,1000);Sha256=sha256;MimeType=Guard.Text(mimeType,100);ByteLength=byteLength;IsPrimary=isPrimary;Publication=publication; }
    public Guid TenantId { get; private set; } public Guid ProductId { get; private set; } public long? ByteLength { get; private set; } public bool IsPrimary { get; private set; } public PublicationState Publication { get; private set; } public RecordStatus Status { get; private set; }
    public void Retire() { Status=RecordStatus.INACTIVE; Touch(); }
}
public sealed class TenantProduct : Entity
{
    public string Name { get; private set; } = "";
    public string Unit { get; private set; } = "";
    public long Version { get; private set; } = 1;
    private TenantProduct() { }
    /// <summary>
    /// An explicit id replaces the Entity's Id, and Guid.Empty is rejected. DRS fields are set
    /// through SetDrs, so construction and later changes share the same ON/OFF rules.
    /// </summary>
    public TenantProduct(Tenant tenant, string name, decimal amount, string unit, decimal baseSellingPriceBrutto, decimal currentPurchaseCostBrutto, decimal targetGrossMargin, Guid? taxClassId = null, string? displayCode = null, Guid? globalProductId = null, DrsState drsState = DrsState.OFF, Guid? drsConfigurationId = null, bool ageRestricted = false, string? brand = null, string? manufacturer = null, decimal drsQuantityPerMerchandiseUnit = 1m, Guid? id = null)
    { if (id.HasValue) { if (id.Value == Guid.Empty) throw new ArgumentException("PRODUCT_ID_INVALID", nameof(id)); Id = id.Value; } TenantId=tenant.Id;Name=Guard.Text(name,200);Amount=Positive(amount, nameof(amount));Unit=Guard.Text(unit,32);BaseSellingPriceBrutto=SellingPrice(baseSellingPriceBrutto, nameof(baseSellingPriceBrutto));CurrentPurchaseCostBrutto=Money(currentPurchaseCostBrutto, nameof(currentPurchaseCostBrutto));TargetGrossMargin=Margin(targetGrossMargin);TaxClassId=taxClassId;DisplayCode=Guard.OptionalText(displayCode,64);GlobalProductId=globalProductId;SetDrs(drsState,drsConfigurationId,drsQuantityPerMerchandiseUnit);AgeRestricted=ageRestricted;Brand=Guard.OptionalText(brand,200);Manufacturer=Guard.OptionalText(manufacturer,200); }
    public Guid TenantId { get; private set; } public string? DisplayCode { get; private set; } public decimal Amount { get; private set; } public decimal BaseSellingPriceBrutto { get; private set; } public decimal CurrentPurchaseCostBrutto { get; private set; } public decimal TargetGrossMargin { get; private set; } public Guid? TaxClassId { get; private set; } public Guid? GlobalProductId { get; private set; } public DrsState DrsState { get; private set; } public Guid? DrsConfigurationId { get; private set; } public decimal DrsQuantityPerMerchandiseUnit { get; private set; } public bool AgeRestricted { get; private set; } public string? Brand { get; private set; } public string? Manufacturer { get; private set; } public Guid? MergedIntoProductId { get; private set; } public ProductStatus Status { get; private set; }

    /// <summary>
    /// EnsureMutable runs first, so a merged or tombstoned product throws before any field changes.
    /// </summary>
    public void UpdateLocalMetadata(string name, decimal amount, string unit, bool ageRestricted, string? brand = null, string? manufacturer = null)
    { EnsureMutable(); Name=Guard.Text(name,200);Amount=Positive(amount,nameof(amount));Unit=Guard.Text(unit,32);AgeRestricted=ageRestricted;Brand=Guard.OptionalText(brand,200);Manufacturer=Guard.OptionalText(manufacturer,200);Touch(); }
    public void UpdateCommercials(decimal baseSellingPriceBrutto, decimal currentPurchaseCostBrutto, decimal targetGrossMargin, Guid? taxClassId)
    { EnsureMutable(); BaseSellingPriceBrutto=SellingPrice(baseSellingPriceBrutto, nameof(baseSellingPriceBrutto));CurrentPurchaseCostBrutto=Money(currentPurchaseCostBrutto, nameof(currentPurchaseCostBrutto));TargetGrossMargin=Margin(targetGrossMargin);TaxClassId=taxClassId;Touch(); }
    public void LinkGlobalProduct(Guid? globalProductId) { EnsureMutable(); GlobalProductId=globalProductId; Touch(); }
    /// <summary>
    /// State ON must come with a configuration id, and OFF must come without one, as the inequality
    /// check requires. The quantity is checked only for ON. For OFF it is stored as 0, so
    /// SetDrs(OFF, null, 6) keeps 0. This method does not call EnsureMutable.
    /// </summary>
    public void SetDrs(DrsState state, Guid? configurationId, decimal quantityPerMerchandiseUnit = 1m)
    { if(!Enum.IsDefined(state)||(state==DrsState.ON)!=configurationId.HasValue) throw new ArgumentException("DRS ON requires a configuration; OFF must not reference one."); if(state==DrsState.ON&&(quantityPerMerchandiseUnit<=0||decimal.Round(quantityPerMerchandiseUnit,6)!=quantityPerMerchandiseUnit)) throw new ArgumentOutOfRangeException(nameof(quantityPerMerchandiseUnit));DrsState=state;DrsConfigurationId=configurationId;DrsQuantityPerMerchandiseUnit=state==DrsState.ON?quantityPerMerchandiseUnit:0m;Touch(); }
    public void Deactivate() { EnsureMutable(); Status=ProductStatus.INACTIVE; Touch(); }
    public void Reactivate() { EnsureMutable(); Status=ProductStatus.ACTIVE; Touch(); }
    /// <summary>
    /// Skips EnsureMutable, so a product can be tombstoned from any state, including MERGED.
    /// </summary>
    public void Tombstone() { Status=ProductStatus.TOMBSTONED; Touch(); }
    /// <summary>
    /// The survivor must belong to the same tenant, be a different product and be ACTIVE. The
    /// merged product keeps a pointer to it in MergedIntoProductId.
    /// </summary>
    public void MarkMergedInto(TenantProduct survivor) { EnsureMutable();Guard.Scope(TenantId,survivor.TenantId);if(survivor.Id==Id||survivor.Status!=ProductStatus.ACTIVE) throw new ArgumentException("Invalid merge survivor.");Status=ProductStatus.MERGED;MergedIntoProductId=survivor.Id;Touch(); }
    /// <summary>
    /// Always restores ACTIVE, so a product that was INACTIVE before the merge comes back ACTIVE.
    /// </summary>
    public void CompensateMerge() { if(Status!=ProductStatus.MERGED||MergedIntoProductId==null) throw new InvalidOperationException("Product is not merged.");Status=ProductStatus.ACTIVE;MergedIntoProductId=null;Touch(); }
    /// <summary>
    /// Runs the four updaters in this order, and each one checks mutability and calls Touch. If a
    /// later step throws, such as UpdateCommercials on a bad price, the metadata written by the
    /// earlier steps stays applied.
    /// </summary>
    public void ApplyResolvedValues(string name,decimal amount,string unit,decimal basePriceBrutto,decimal purchaseCostBrutto,decimal targetMargin,Guid? taxClassId,DrsState drsState,Guid? drsConfigurationId,bool ageRestricted,Guid? globalProductId,string? brand,string? manufacturer,decimal drsQuantityPerMerchandiseUnit=1m) { UpdateLocalMetadata(name,amount,unit,ageRestricted,brand,manufacturer); UpdateCommercials(basePriceBrutto,purchaseCostBrutto,targetMargin,taxClassId); SetDrs(drsState,drsConfigurationId,drsQuantityPerMerchandiseUnit); LinkGlobalProduct(globalProductId); }
    public void RegisterRecognitionDecision() { EnsureMutable();Touch(); }
    /// <summary>
    /// INACTIVE products remain editable; only MERGED and TOMBSTONED are locked.
    /// </summary>
    private void EnsureMutable() { if(Status is ProductStatus.MERGED or ProductStatus.TOMBSTONED) throw new InvalidOperationException("Product is immutable in its current lifecycle state."); }
    /// <summary>
    /// Checks only scale: 12.3456 passes and 12.34567 throws.
    /// </summary>
    private static decimal SellingPrice(decimal value,string name)=> decimal.Round(value,4)==value?value:throw new ArgumentOutOfRangeException(name);
    private static decimal Money(decimal value,string name)=> value>=0&&decimal.Round(value,4)==value?value:throw new ArgumentOutOfRangeException(name);
    private static decimal Positive(decimal value,string name)=> value>0&&decimal.Round(value,6)==value?value:throw new ArgumentOutOfRangeException(name);
    /// <summary>
    /// 0 up to, but not including, 1, with at most six decimals. So 0.25 passes and 1 throws.
    /// </summary>
    private static decimal Margin(decimal value)=>value>=0&&value<1&&decimal.Round(value,6)==value?value:throw new ArgumentOutOfRangeException(nameof(value));
}
public sealed class ProductBarcode : Entity
{
    public Guid TenantId { get; private set; } public Guid ProductId { get; private set; } public string Value { get; private set; } = ""; public string Provenance { get; private set; } = ""; public Guid? OperationId { get; private set; } public Guid? PreviousBarcodeId { get; private set; }
    private ProductBarcode() { }
    /// <summary>
    /// Only TOMBSTONED products are refused, so merged or inactive products can still get barcodes.
    /// The multiplier must be positive, at most 999,999,999,999 and have no more than six decimals.
    /// </summary>
    public ProductBarcode(Tenant tenant, TenantProduct product, string value, BarcodeType type, decimal multiplier = 1m, string provenance = "DIRECT", Guid? operationId = null, Guid? previousBarcodeId = null)
    { Guard.Scope(tenant.Id, product.TenantId); if(product.Status==ProductStatus.TOMBSTONED) throw new InvalidOperationException("Cannot add a barcode to a tombstoned product."); if(!Enum.IsDefined(type)||multiplier<=0||multiplier>999_999_999_999m||decimal.Round(multiplier,6)!=multiplier) throw new ArgumentException("Invalid barcode type/multiplier.");TenantId=tenant.Id;ProductId=product.Id;Value=Guard.Text(value,256);Type=type;Multiplier=multiplier;Provenance=Guard.Text(provenance,64);OperationId=operationId;PreviousBarcodeId=previousBarcodeId; }
    public BarcodeType Type { get; private set; } public decimal Multiplier { get; private set; } public RecordStatus Status { get; private set; }
    public void Retire(){Status=RecordStatus.INACTIVE;Touch();}
}
public sealed class LegacyIdentifier : Entity
{
    public string SourceSystem { get; private set; } = ""; public string SourceInstance { get; private set; } = "";
    public Guid TenantId { get; private set; } public Guid? ProductId { get; private set; } public Guid? DeviceId { get; private set; } public LegacyKind Kind { get; private set; } public string Value { get; private set; } = "";
    private LegacyIdentifier() { }
    private LegacyIdentifier(Tenant tenant, string sourceSystem, string sourceInstance, LegacyKind kind, string value) { TenantId=tenant.Id;SourceSystem=Guard.Text(sourceSystem,64);SourceInstance=Guard.Text(sourceInstance,100);Kind=kind;Value=Guard.Text(value,256); }
    /// <summary>
    /// Product identifiers may use any defined kind except DEVICE_ID and EXTERNAL_SALE_ID, which
    /// are reserved for the other two factories. The object initializer sets ProductId after the
    /// private constructor runs.
    /// </summary>
    public static LegacyIdentifier ForProduct(Tenant tenant,TenantProduct product,string source,string instance,LegacyKind kind,string value)
    { Guard.Scope(tenant.Id,product.TenantId); if(!Enum.IsDefined(kind) || kind is LegacyKind.DEVICE_ID or LegacyKind.EXTERNAL_SALE_ID) throw new ArgumentException("Wrong identifier target."); return new LegacyIdentifier(tenant,source,instance,kind,value){ProductId=product.Id}; }
    /// <summary>
    /// Fixes the kind to DEVICE_ID and sets only DeviceId.
    /// </summary>
    public static LegacyIdentifier ForDevice(Tenant tenant,Device device,string source,string instance,string value){Guard.Scope(tenant.Id,device.TenantId);return new LegacyIdentifier(tenant,source,instance,LegacyKind.DEVICE_ID,value){DeviceId=device.Id};}
    /// <summary>
    /// Produces a sale identifier with neither ProductId nor DeviceId set, and skips the scope
    /// check because there is no target.
    /// </summary>
    public static LegacyIdentifier UnboundSale(Tenant tenant,string source,string instance,string value)=> new(tenant,source,instance,LegacyKind.EXTERNAL_SALE_ID,value);
}
