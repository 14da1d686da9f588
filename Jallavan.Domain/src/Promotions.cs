/*
 * Tracks a limited-quantity promotional price for one active tenant product in one store, the
 * per-cart-line reservations taken against it, and audit records of its quota changes. The
 * promotion keeps TotalQuota split into reserved, consumed and available parts. A
 * PromotionReservation copies the promotion's price and definition version when it is created, and
 * it expires after the promotion's reservation lifetime. Both classes have Release and Consume
 * over the same quantities, but nothing here links them, so a caller must apply each quota change
 * to both objects. PromotionMutation stores the available quantity before and after a change.
 */
namespace Jallavan.Domain;
/// <summary>
/// Every method here keeps ReservedQuantity + ConsumedQuantity at or below TotalQuota. Reserve
/// grants at most the available amount, Release and Consume take at most the reserved amount, and
/// Edit cannot lower the quota below their sum.
/// </summary>
public sealed class LimitedProductPromotion:Entity{
public string Currency{get;private set;}=""; public long Version{get;private set;}=1;
/// <summary>
/// Activate, Pause, End and Edit increment this, but Reserve, Release and Consume do not. A
/// reservation can compare its snapshot with it to see whether the terms have changed since the
/// reservation was made.
/// </summary>
public long DefinitionVersion{get;private set;}=1;
private LimitedProductPromotion(){}
public LimitedProductPromotion(Tenant tenant,Store store,TenantProduct product,decimal promoPriceBrutto,decimal totalQuota,DateTimeOffset validFrom,DateTimeOffset validUntil,TimeSpan reservationLifetime){
// The store and the product must both belong to the given tenant.
Guard.Scope(tenant.Id,store.TenantId);Guard.Scope(tenant.Id,product.TenantId);
if(product.Status!=ProductStatus.ACTIVE)throw new InvalidOperationException("Product is not promotion eligible.");
// The price must be non-negative with at most 4 decimal places, so 12.34565 fails because rounding
// changes it. The quota must be positive with at most 6 decimals. The window must be non-empty and
// the lifetime positive.
if(promoPriceBrutto<0||decimal.Round(promoPriceBrutto,4)!=promoPriceBrutto||totalQuota<=0||decimal.Round(totalQuota,6)!=totalQuota||validUntil<=validFrom||reservationLifetime<=TimeSpan.Zero)throw new ArgumentException("Invalid promotion values.");
// Currency comes from the tenant, not from a parameter. The lifetime is kept as whole seconds, so
// 90.7 s becomes 90. The checked cast throws OverflowException if the value exceeds the int range.
TenantId=tenant.Id;StoreId=store.Id;ProductId=product.Id;Currency=tenant.Currency;PromoPriceBrutto=promoPriceBrutto;TotalQuota=totalQuota;ValidFrom=Guard.Utc(validFrom);ValidUntil=Guard.Utc(validUntil);ReservationLifetimeSeconds=checked((int)reservationLifetime.TotalSeconds);}
public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid ProductId{get;private set;}
public decimal PromoPriceBrutto{get;private set;}public decimal TotalQuota{get;private set;}public decimal ReservedQuantity{get;private set;}public decimal ConsumedQuantity{get;private set;}
/// <summary>
/// Example: total 100, reserved 30 and consumed 50 leave 20 available.
/// </summary>
public decimal AvailableQuantity=>TotalQuota-ReservedQuantity-ConsumedQuantity;
public DateTimeOffset ValidFrom{get;private set;}public DateTimeOffset ValidUntil{get;private set;}public int ReservationLifetimeSeconds{get;private set;}
public PromotionStatus Status{get;private set;}
/// <summary>
/// The window is half-open: allocation is allowed from ValidFrom up to, but not at, ValidUntil.
/// </summary>
public bool IsAllocatable(DateTimeOffset now)=>Status==PromotionStatus.ACTIVE&&now>=ValidFrom&&now<ValidUntil&&AvailableQuantity>0;
/// <summary>
/// "EXHAUSTED" is reported only when the promotion would be allocatable except that no quota is
/// left. Outside the window an active promotion still reports "ACTIVE".
/// </summary>
public string EffectiveState(DateTimeOffset now)=>Status==PromotionStatus.ACTIVE&&now>=ValidFrom&&now<ValidUntil&&AvailableQuantity<=0?"EXHAUSTED":Status.ToString();
/// <summary>
/// The promotion can be activated before ValidFrom, but it only becomes allocatable once the window
/// opens.
/// </summary>
public void Activate(DateTimeOffset now){if(Status is not (PromotionStatus.DRAFT or PromotionStatus.PAUSED))throw new InvalidOperationException();if(now>=ValidUntil)throw new InvalidOperationException("Promotion window ended.");Status=PromotionStatus.ACTIVE;DefinitionVersion++;Touch();}
public void Pause(){if(Status!=PromotionStatus.ACTIVE)throw new InvalidOperationException();Status=PromotionStatus.PAUSED;DefinitionVersion++;Touch();}
/// <summary>
/// End is allowed from DRAFT, ACTIVE or PAUSED, so a promotion can be ended without ever having
/// been activated.
/// </summary>
public void End(){if(Status is PromotionStatus.ENDED or PromotionStatus.CANCELLED)throw new InvalidOperationException();Status=PromotionStatus.ENDED;DefinitionVersion++;Touch();}
/// <summary>
/// Example: with 30 reserved and 50 consumed, a quota of 79 is rejected and 80 is accepted. Bad
/// input here throws InvalidOperationException, not ArgumentException.
/// </summary>
public void Edit(decimal promoPriceBrutto,decimal totalQuota,DateTimeOffset validFrom,DateTimeOffset validUntil){if(promoPriceBrutto<0||decimal.Round(promoPriceBrutto,4)!=promoPriceBrutto||totalQuota<ReservedQuantity+ConsumedQuantity||validUntil<=validFrom)throw new InvalidOperationException("Unsafe promotion edit.");PromoPriceBrutto=promoPriceBrutto;TotalQuota=totalQuota;ValidFrom=Guard.Utc(validFrom);ValidUntil=Guard.Utc(validUntil);DefinitionVersion++;Touch();}
/// <summary>
/// The request may be granted only in part, so callers must use the return value. With 5 available
/// and 8 requested, it returns 5 and reserves 5. It returns 0 instead of throwing when the
/// promotion is not allocatable, but malformed input still throws first.
/// </summary>
public decimal Reserve(decimal requested,DateTimeOffset now){if(requested<=0||decimal.Round(requested,6)!=requested)throw new ArgumentOutOfRangeException(nameof(requested));if(!IsAllocatable(now))return 0;decimal granted=Math.Min(requested,AvailableQuantity);ReservedQuantity+=granted;Touch();return granted;}
public void Release(decimal quantity){if(quantity<=0||quantity>ReservedQuantity)throw new InvalidOperationException("Invalid release.");ReservedQuantity-=quantity;Touch();}
/// <summary>
/// Moves quantity from reserved to consumed, so the available quantity does not change.
/// </summary>
public void Consume(decimal quantity){if(quantity<=0||quantity>ReservedQuantity)throw new InvalidOperationException("Invalid consume.");ReservedQuantity-=quantity;ConsumedQuantity+=quantity;Touch();}}

public sealed class PromotionReservation:Entity{
public long Version{get;private set;}=1;
private PromotionReservation(){}
public PromotionReservation(LimitedProductPromotion promotion,Cart cart,CartLine line,CartPricingPortion portion,decimal quantity,Guid operationId,DateTimeOffset createdAt){
// Quantity is checked only against the pricing portion, not against the promotion's available
// quota.
if(operationId==Guid.Empty||quantity<=0||quantity>portion.Quantity)throw new ArgumentException("Invalid reservation.");
// Every link must match: the promotion's tenant and store with the cart, its product with the
// line, the line with the cart, and the portion with the line.
if(promotion.TenantId!=cart.TenantId||promotion.StoreId!=cart.StoreId||promotion.ProductId!=line.ProductId||line.CartId!=cart.Id||portion.CartLineId!=line.Id)throw new ArgumentException("Reservation scope mismatch.");
// Example: created at 10:00:00 with a lifetime of 900 seconds, the reservation expires at
// 10:15:00.
TenantId=cart.TenantId;StoreId=cart.StoreId;PromotionId=promotion.Id;ProductId=line.ProductId;CartId=cart.Id;CartLineId=line.Id;PricingPortionId=portion.Id;Quantity=quantity;ActiveQuantity=quantity;PromoPriceBruttoSnapshot=promotion.PromoPriceBrutto;BasePriceBruttoSnapshot=portion.BaseUnitPriceBrutto;PromotionVersionSnapshot=promotion.DefinitionVersion;OperationId=operationId;ExpiresAt=Guard.Utc(createdAt).AddSeconds(promotion.ReservationLifetimeSeconds);}
public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid PromotionId{get;private set;}public Guid ProductId{get;private set;}public Guid CartId{get;private set;}public Guid CartLineId{get;private set;}public Guid PricingPortionId{get;private set;}
/// <summary>
/// Quantity stays at the original amount, while ActiveQuantity falls as the hold is released,
/// expired or consumed.
/// </summary>
public decimal Quantity{get;private set;}public decimal ActiveQuantity{get;private set;}
public decimal PromoPriceBruttoSnapshot{get;private set;}public decimal BasePriceBruttoSnapshot{get;private set;}public long PromotionVersionSnapshot{get;private set;}
public Guid OperationId{get;private set;}public DateTimeOffset ExpiresAt{get;private set;}
public PromotionReservationStatus Status{get;private set;}
/// <summary>
/// Release can be partial. With 5 active, releasing 2 leaves 3 and the status stays ACTIVE.
/// Releasing the last 3 brings it to zero and sets RELEASED.
/// </summary>
public void Release(decimal quantity){if(Status!=PromotionReservationStatus.ACTIVE||quantity<=0||quantity>ActiveQuantity)throw new InvalidOperationException();ActiveQuantity-=quantity;if(ActiveQuantity==0)Status=PromotionReservationStatus.RELEASED;Touch();}
/// <summary>
/// Read ActiveQuantity before calling this if the promotion's reserved count is to be released,
/// because Expire sets it to zero and leaves the promotion's counters unchanged.
/// </summary>
public void Expire(DateTimeOffset now){if(Status!=PromotionReservationStatus.ACTIVE||now<ExpiresAt)throw new InvalidOperationException();ActiveQuantity=0;Status=PromotionReservationStatus.EXPIRED;Touch();}
/// <summary>
/// Consume takes the whole active quantity at once; there is no partial consume.
/// </summary>
public void Consume(){if(Status!=PromotionReservationStatus.ACTIVE||ActiveQuantity<=0)throw new InvalidOperationException();ActiveQuantity=0;Status=PromotionReservationStatus.CONSUMED;Touch();}}

public sealed class PromotionMutation:Entity{
public string Actor{get;private set;}="";
public string Evidence{get;private set;}="";
private PromotionMutation(){}
public PromotionMutation(LimitedProductPromotion promotion,Guid operationId,PromotionMutationKind kind,Guid? reservationId,Guid? cartId,string actor,decimal quantity,decimal beforeAvailable,decimal afterAvailable,string evidence){
// Quantity and the before and after figures are stored as given. Only the operation id is checked,
// and the actor and evidence text are passed through Guard.Text with limits of 200 and 2000.
if(operationId==Guid.Empty)throw new ArgumentException();TenantId=promotion.TenantId;StoreId=promotion.StoreId;PromotionId=promotion.Id;OperationId=operationId;Kind=kind;ReservationId=reservationId;CartId=cartId;Actor=Guard.Text(actor,200);Quantity=quantity;BeforeAvailable=beforeAvailable;AfterAvailable=afterAvailable;Evidence=Guard.Text(evidence,2000);}
public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid PromotionId{get;private set;}public Guid OperationId{get;private set;}
public PromotionMutationKind Kind{get;private set;}
public Guid? ReservationId{get;private set;}public Guid? CartId{get;private set;}
public decimal Quantity{get;private set;}public decimal BeforeAvailable{get;private set;}public decimal AfterAvailable{get;private set;}}
