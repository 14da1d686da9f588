/*
 * Lets a tenant sell an item by category rather than by product. A GenericCategorySalePolicy holds
 * the receipt text, tax class, age flag and minimum role for one category and bumps its Version on
 * each change, and GenericPolicyMutation logs a change with the version current at that moment.
 * GenericCartLine copies the policy's values into the cart when a line is added, so later policy
 * edits leave it unchanged. GenericSaleLine copies a cart line into a sale and works out its
 * totals, and both line types have RestoreOffline factories that rebuild a line from stored
 * values.
 */
namespace Jallavan.Domain;
public sealed class GenericCategorySalePolicy:Entity
{
public Guid TenantId{get;private set;}
public Guid CategoryId{get;private set;}
public string ReceiptName{get;private set;}=""; // effective merchant/customer-visible textual category
public Guid TaxClassId{get;private set;}
public bool Enabled{get;private set;}
public bool AgeRestricted{get;private set;}
public PlatformRole MinimumRole{get;private set;}
public RecordStatus Status{get;private set;}
/// <summary>
/// Starts at 1 and rises by one on each Configure or Archive; cart lines and mutations copy it as a
/// snapshot.
/// </summary>
public long Version{get;private set;}=1;
GenericCategorySalePolicy(){}
/// <summary>
/// New policies start disabled, with MANAGER as the minimum role unless told otherwise; the
/// category must belong to the same tenant.
/// </summary>
public GenericCategorySalePolicy(Tenant tenant,TenantCategory category,TaxClass taxClass,string receiptName,bool enabled=false,PlatformRole minimumRole=PlatformRole.MANAGER)
{Guard.Scope(tenant.Id,category.TenantId); TenantId=tenant.Id;CategoryId=category.Id;TaxClassId=taxClass.Id;ReceiptName=Guard.Text(receiptName);Enabled=enabled;MinimumRole=minimumRole;}
public void Configure(string receiptName,Guid taxClassId,bool enabled,bool ageRestricted,PlatformRole minimumRole)
{ReceiptName=Guard.Text(receiptName);if(taxClassId==Guid.Empty||!Enum.IsDefined(minimumRole))throw new ArgumentException();TaxClassId=taxClassId;Enabled=enabled;AgeRestricted=ageRestricted;MinimumRole=minimumRole;Version++;Touch();}
/// <summary>
/// Clearing Enabled and setting INACTIVE each block new GenericCartLine instances, which require
/// the policy to be both enabled and ACTIVE.
/// </summary>
public void Archive(){Enabled=false;Status=RecordStatus.INACTIVE;Version++;Touch();}
}
public sealed class GenericPolicyMutation:Entity
{public Guid TenantId{get;private set;}
public Guid PolicyId{get;private set;}
public Guid OperationId{get;private set;}
public GenericPolicyMutationKind Kind{get;private set;}
public string Actor{get;private set;}="";
public string Evidence{get;private set;}="";
public long VersionSnapshot{get;private set;}
GenericPolicyMutation(){}
/// <summary>
/// VersionSnapshot is whatever policy.Version holds when this is built, so building it after
/// Configure or Archive records the post-change version.
/// </summary>
public GenericPolicyMutation(GenericCategorySalePolicy policy,Guid operationId,GenericPolicyMutationKind kind,string actor,string evidence)
{if(operationId==Guid.Empty)throw new ArgumentException();
TenantId=policy.TenantId;PolicyId=policy.Id;OperationId=operationId;Kind=kind;Actor=Guard.Text(actor);Evidence=Guard.Text(evidence,2000);VersionSnapshot=policy.Version;}
}
/// <summary>Committed generic cart line with policy snapshots.</summary>
public sealed class GenericCartLine:Entity
{
public Guid TenantId{get;private set;}
public Guid CartId{get;private set;}
public Guid PolicyId{get;private set;}
public Guid CategoryId{get;private set;}
public string DisplaySnapshot{get;private set;}=""; // policy display at commit
public decimal Quantity{get;private set;}
public decimal UnitPriceBrutto{get;private set;}
public string Currency{get;private set;}=""; // Cart currency
public Guid TaxClassIdSnapshot{get;private set;}
public decimal TaxRateSnapshot{get;private set;}
public bool AgeRestrictedSnapshot{get;private set;}
public long PolicyVersionSnapshot{get;private set;}
public RecordStatus Status{get;private set;}
GenericCartLine(){}
/// <summary>
/// The cart must share its tenant with both the policy and the category.
/// </summary>
public GenericCartLine(Cart cart,GenericCategorySalePolicy policy,TenantCategory category,
decimal unitPriceBrutto,decimal taxRate,decimal quantity=1m)
{Guard.Scope(cart.TenantId,policy.TenantId);Guard.Scope(cart.TenantId,category.TenantId);
// Adding a line needs the policy enabled, ACTIVE and bound to this very category.
if(!policy.Enabled||policy.Status!=RecordStatus.ACTIVE||policy.CategoryId!=category.Id)throw new InvalidOperationException("Generic category sale is disabled.");
// Price must be positive with at most four decimals and quantity positive with at most six; for
// example a price of 1.23456 fails because rounding it to four places changes it. The tax rate is
// a fraction from 0 to 1.
if(unitPriceBrutto<=0||decimal.Round(unitPriceBrutto,4)!=unitPriceBrutto||quantity<=0||decimal.Round(quantity,6)!=quantity||taxRate<0||taxRate>1)throw new ArgumentOutOfRangeException();
TenantId=cart.TenantId;CartId=cart.Id;PolicyId=policy.Id;CategoryId=category.Id;
DisplaySnapshot=policy.ReceiptName;Quantity=quantity;UnitPriceBrutto=unitPriceBrutto;Currency=cart.Currency;
TaxClassIdSnapshot=policy.TaxClassId;TaxRateSnapshot=taxRate;AgeRestrictedSnapshot=policy.AgeRestricted;PolicyVersionSnapshot=policy.Version;}
/// <summary>
/// Rebuilds a line from offline-stored values without consulting the policy, so it checks only
/// non-empty ids, positive amounts, a tax rate from 0 to 1 and a version of at least 1; it sets
/// Status to ACTIVE explicitly, which the constructor does not.
/// </summary>
public static GenericCartLine RestoreOffline(Guid id,Cart cart,Guid policyId,Guid categoryId,
string display,decimal quantity,decimal unitPrice,Guid taxClassId,decimal taxRate,bool ageRestricted,long policyVersion)
{if(id==Guid.Empty||policyId==Guid.Empty||categoryId==Guid.Empty||taxClassId==Guid.Empty||
quantity<=0||unitPrice<=0||taxRate<0M||taxRate>1M||policyVersion<1)throw new InvalidOperationException("Offline generic Cart Line is invalid.");
return new(){Id=id,TenantId=cart.TenantId,CartId=cart.Id,PolicyId=policyId,CategoryId=categoryId,
DisplaySnapshot=Guard.Text(display),Quantity=quantity,UnitPriceBrutto=unitPrice,Currency=cart.Currency,
TaxClassIdSnapshot=taxClassId,TaxRateSnapshot=taxRate,AgeRestrictedSnapshot=ageRestricted,
PolicyVersionSnapshot=policyVersion,Status=RecordStatus.ACTIVE};}
public void Remove(){Status=RecordStatus.INACTIVE;Touch();}
}
public sealed class GenericSaleLine:Entity
{
public Guid TenantId{get;private set;}
public Guid SaleId{get;private set;}
public Guid GenericCartLineId{get;private set;}
public Guid PolicyIdSnapshot{get;private set;}
public Guid CategoryIdSnapshot{get;private set;}
public string DisplaySnapshot{get;private set;}=""; // policy receipt text snapshot
public decimal Quantity{get;private set;}
public decimal BaseUnitPriceBrutto{get;private set;}
public string Currency{get;private set;}=""; // Cart currency
public Guid TaxClassIdSnapshot{get;private set;}
public decimal TaxRateSnapshot{get;private set;}
public bool AgeRestrictedSnapshot{get;private set;}
public long PolicyVersionSnapshot{get;private set;}
public decimal BaseMerchandiseTotal{get;private set;}
public decimal CartDiscountTotal{get;private set;}
public decimal MerchandisePayableTotal{get;private set;}
public decimal FinalLineContribution{get;private set;}
GenericSaleLine(){}
/// <summary>
/// The sale and the cart line must share both tenant and cart.
/// </summary>
public GenericSaleLine(Sale sale,GenericCartLine line,decimal? cartDiscountPercent)
{Guard.Scope(sale.TenantId,line.TenantId);if(sale.CartId!=line.CartId)throw new ArgumentException();
TenantId=sale.TenantId;SaleId=sale.Id;GenericCartLineId=line.Id;PolicyIdSnapshot=line.PolicyId;
CategoryIdSnapshot=line.CategoryId;DisplaySnapshot=line.DisplaySnapshot;Quantity=line.Quantity;
BaseUnitPriceBrutto=line.UnitPriceBrutto;Currency=line.Currency;TaxClassIdSnapshot=line.TaxClassIdSnapshot;
TaxRateSnapshot=line.TaxRateSnapshot;AgeRestrictedSnapshot=line.AgeRestrictedSnapshot;
// Quantity 2 at 3.50 gives a base of 7.00; a 10 percent cart discount gives 0.70 and a payable
// total of 6.30. A null percent means no discount, and the final contribution equals the payable
// total.
PolicyVersionSnapshot=line.PolicyVersionSnapshot;BaseMerchandiseTotal=Quantity*BaseUnitPriceBrutto;
CartDiscountTotal=cartDiscountPercent.HasValue?BaseMerchandiseTotal*cartDiscountPercent.Value/100m:0M;
MerchandisePayableTotal=BaseMerchandiseTotal-CartDiscountTotal;FinalLineContribution=MerchandisePayableTotal;}
/// <summary>
/// Takes the stored discount and total but recomputes the base from the cart line and requires base
/// minus discount to equal the total exactly: with base 7.00 and discount 0.70, a total of 6.30
/// passes and 6.29 throws.
/// </summary>
public static GenericSaleLine RestoreOffline(Guid id,Sale sale,GenericCartLine line,
decimal cartDiscountTotal,decimal merchandiseTotal)
{var expectedBase=line.Quantity*line.UnitPriceBrutto;
if(id==Guid.Empty||sale.CartId!=line.CartId||expectedBase-cartDiscountTotal!=merchandiseTotal)
throw new InvalidOperationException("Offline generic Sale Line totals do not reconcile.");
return new(){Id=id,TenantId=sale.TenantId,SaleId=sale.Id,GenericCartLineId=line.Id,
PolicyIdSnapshot=line.PolicyId,CategoryIdSnapshot=line.CategoryId,DisplaySnapshot=line.DisplaySnapshot,
Quantity=line.Quantity,BaseUnitPriceBrutto=line.UnitPriceBrutto,Currency=line.Currency,
TaxClassIdSnapshot=line.TaxClassIdSnapshot,TaxRateSnapshot=line.TaxRateSnapshot,
AgeRestrictedSnapshot=line.AgeRestrictedSnapshot,PolicyVersionSnapshot=line.PolicyVersionSnapshot,
BaseMerchandiseTotal=expectedBase,CartDiscountTotal=cartDiscountTotal,
MerchandisePayableTotal=merchandiseTotal,FinalLineContribution=merchandiseTotal};}
}
