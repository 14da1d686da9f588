/*
 * Domain entities for a point-of-sale register: cart pricing portions, cart and cash-session
 * mutation records, cart totals, per-store cash-session numbering, cash sessions with count and
 * variance approval, manual cash movements, and cash effects of sales and returns. Child entities
 * copy tenant, store, terminal, cart or session IDs from the object they are built from, so they
 * always match their parent. A live CashMovement or settlement effect requires the session to be
 * OPEN. ConfirmCount then either closes the session or leaves it waiting for ApproveVariance. The
 * offline restore factories rebuild history without the OPEN check, validating timestamps against
 * the session window instead.
 */
using System;
using System.Collections.Generic;

namespace Jallavan.Domain;

/// <summary>
/// A slice of one cart line's quantity that carries at most one pricing source
/// (ExclusiveDiscountSource). AppliedUnitPriceBrutto starts equal to the line's base price and
/// changes only through the discount methods below.
/// </summary>
public sealed class CartPricingPortion:Entity
{
 private CartPricingPortion(){}
 public CartPricingPortion(CartLine line,decimal quantity)
 {
  // The portion must lie in (0, line.Quantity]. For example, a line of 3 accepts 0.5 or 3 but
  // rejects 0 and 3.5.
  if(quantity<=0||quantity>line.Quantity)throw new ArgumentOutOfRangeException(nameof(quantity));
  TenantId=line.TenantId;CartId=line.CartId;CartLineId=line.Id;Quantity=quantity;BaseUnitPriceBrutto=line.BaseUnitPriceBrutto;AppliedUnitPriceBrutto=line.BaseUnitPriceBrutto;
 }
 /// <summary>
 /// Rebuilds a portion captured offline with its stored ID and pricing, bypassing the discount
 /// methods, so it repeats their invariants itself.
 /// </summary>
 public static CartPricingPortion RestoreOffline(Guid id,CartLine line,decimal quantity,decimal appliedUnitPrice,CartDiscountSource source,decimal? discountPercent,Guid? promotionId,Guid? reservationId,long? promotionVersion)
 {
  // A line with a negative base price (a signed line) must keep its price unchanged, use source
  // NONE and have a zero percent. A non-negative base only needs 0 ≤ applied ≤ base. For example,
  // base 1000 accepts applied 850, while base -200 accepts only applied -200.
  if(id==Guid.Empty||quantity<=0||quantity>line.Quantity||(line.BaseUnitPriceBrutto<0?appliedUnitPrice!=line.BaseUnitPriceBrutto||source!=CartDiscountSource.NONE||discountPercent.GetValueOrDefault()!=0:appliedUnitPrice<0||appliedUnitPrice>line.BaseUnitPriceBrutto))throw new ArgumentException("Invalid offline pricing portion.");
  // Only automatic promotions need a reservation. A restored MANUAL_AKCIO portion may carry none,
  // matching ApplyManualAkcio.
  if(source==CartDiscountSource.PROMOTION&&!reservationId.HasValue)throw new ArgumentException("Automatic Promotion reservation evidence is required.");
  // A zero percent on an undiscounted portion is stored as null, the same as a freshly constructed
  // portion.
  return new(){Id=id,TenantId=line.TenantId,CartId=line.CartId,CartLineId=line.Id,Quantity=quantity,BaseUnitPriceBrutto=line.BaseUnitPriceBrutto,AppliedUnitPriceBrutto=appliedUnitPrice,ExclusiveDiscountSource=source,DiscountPercent=source==CartDiscountSource.NONE&&discountPercent==0?null:discountPercent,PromotionId=promotionId,PromotionReservationId=reservationId,PromotionVersionSnapshot=promotionVersion};
 }
 public Guid TenantId{get;private set;}
 public Guid CartId{get;private set;}
 public Guid CartLineId{get;private set;}
 public decimal Quantity{get;private set;}
 public decimal BaseUnitPriceBrutto{get;private set;}
 public decimal AppliedUnitPriceBrutto{get;private set;}
  public CartDiscountSource ExclusiveDiscountSource{get;private set;}
 public decimal? DiscountPercent{get;private set;}
 public Guid? PromotionId{get;private set;}
 public Guid? PromotionReservationId{get;private set;}
  public long? PromotionVersionSnapshot{get;private set;}
  /// <summary>
  /// Checks only that the quantity is positive. Unlike the constructor, it does not compare against
  /// the line quantity, so callers must keep that bound.
  /// </summary>
  public void Resize(decimal quantity){if(quantity<=0)throw new ArgumentOutOfRangeException(nameof(quantity));Quantity=quantity;Touch();}
 public void ApplyLineDiscount(decimal percent)
 {
  // Signed-price lines cannot take percentage discounts, which keeps the restore rule that their
  // applied price equals the base.
  if(BaseUnitPriceBrutto<0)throw new InvalidOperationException("SIGNED_PRICE_DISCOUNT_FORBIDDEN");
  // Only NONE or LINE may precede a line discount. Re-applying a discount therefore replaces the
  // previous percent rather than stacking on a promotion.
  if(ExclusiveDiscountSource is not(CartDiscountSource.NONE or CartDiscountSource.LINE))throw new InvalidOperationException("Discount stacking is forbidden.");
  // The percent is first passed through Cart.Percent. For example, with base 1000 and 15%, the
  // applied price is 1000 × 0.85 = 850. Promotion references are cleared so the portion holds only
  // the line discount.
  percent=Cart.Percent(percent);ExclusiveDiscountSource=CartDiscountSource.LINE;DiscountPercent=percent;AppliedUnitPriceBrutto=BaseUnitPriceBrutto*(1-percent/100m);PromotionId=null;PromotionReservationId=null;PromotionVersionSnapshot=null;Touch();
 }
 /// <summary>
 /// Any source except PROMOTION is reset to NONE. Only the percent and price are reset here;
 /// ClearManualPricing and ClearAutomaticPromotion also drop the promotion references.
 /// </summary>
 public void RemoveLineDiscount(){if(ExclusiveDiscountSource==CartDiscountSource.PROMOTION)throw new InvalidOperationException("Promotion portion is reserved for Phase 3B.");ExclusiveDiscountSource=CartDiscountSource.NONE;DiscountPercent=null;AppliedUnitPriceBrutto=BaseUnitPriceBrutto;Touch();}
 /// <summary>
 /// Sets the applied price to the promotion's PromoPriceBrutto and snapshots its DefinitionVersion
 /// and the reservation. The portion must hold no other pricing first.
 /// </summary>
 public void ApplyPromotion(LimitedProductPromotion promotion,Guid reservationId)
 {
  if(ExclusiveDiscountSource!=CartDiscountSource.NONE||promotion.ProductId==Guid.Empty)throw new InvalidOperationException("Discount stacking is forbidden.");
  ExclusiveDiscountSource=CartDiscountSource.PROMOTION;AppliedUnitPriceBrutto=promotion.PromoPriceBrutto;DiscountPercent=null;PromotionId=promotion.Id;PromotionReservationId=reservationId;PromotionVersionSnapshot=promotion.DefinitionVersion;Touch();
 }
 /// <summary>
 /// Same pricing as ApplyPromotion but recorded as a manual selection, with the reservation
 /// optional.
 /// </summary>
 public void ApplyManualAkcio(LimitedProductPromotion promotion,Guid? reservationId) {
  if(ExclusiveDiscountSource!=CartDiscountSource.NONE||promotion.ProductId==Guid.Empty)throw new InvalidOperationException("Discount stacking is forbidden.");
  ExclusiveDiscountSource=CartDiscountSource.MANUAL_AKCIO;
  AppliedUnitPriceBrutto=promotion.PromoPriceBrutto;DiscountPercent=null;PromotionId=promotion.Id;PromotionReservationId=reservationId;PromotionVersionSnapshot=promotion.DefinitionVersion;Touch();
 }
  /// <summary>
  /// Reclassifies an automatic promotion as manual while keeping its price, promotion, reservation
  /// and version. It needs full automatic evidence so the manual record never lacks a reservation
  /// here.
  /// </summary>
  public void MarkPromotionAsManuallySelected() {
   if(ExclusiveDiscountSource!=CartDiscountSource.PROMOTION||PromotionId is null||PromotionReservationId is null)throw new InvalidOperationException("Automatic Promotion evidence required.");
   ExclusiveDiscountSource=CartDiscountSource.MANUAL_AKCIO;Touch();
  }
  /// <summary>
  /// Undoes only an automatic promotion and returns to base price; manual overrides go through
  /// ClearManualPricing.
  /// </summary>
  public void ClearAutomaticPromotion()
 {
  if(ExclusiveDiscountSource!=CartDiscountSource.PROMOTION)throw new InvalidOperationException("Automatic Promotion pricing required.");
  ExclusiveDiscountSource=CartDiscountSource.NONE;DiscountPercent=null;PromotionId=null;PromotionReservationId=null;PromotionVersionSnapshot=null;AppliedUnitPriceBrutto=BaseUnitPriceBrutto;Touch();
 }
  /// <summary>
  /// Reverts either a line discount or a manual promotion selection to base price, clearing every
  /// pricing reference.
  /// </summary>
  public void ClearManualPricing()
 {
  if(ExclusiveDiscountSource is not(CartDiscountSource.LINE or CartDiscountSource.MANUAL_AKCIO))throw new InvalidOperationException("No manual pricing override exists.");
  ExclusiveDiscountSource=CartDiscountSource.NONE;DiscountPercent=null;PromotionId=null;PromotionReservationId=null;PromotionVersionSnapshot=null;AppliedUnitPriceBrutto=BaseUnitPriceBrutto;Touch();
 }
}
/// <summary>
/// Records one cart change under an operation ID, with optional line reference and evidence text
/// limited to 2000 via Guard.Text.
/// </summary>
public sealed class CartMutation:Entity
{
    public string Evidence{get;private set;}="";
 private CartMutation(){}
 public CartMutation(Cart cart,Guid operationId,CartMutationKind kind,Guid? lineId,string evidence){if(operationId==Guid.Empty)throw new ArgumentException("Operation ID required.");TenantId=cart.TenantId;CartId=cart.Id;OperationId=operationId;Kind=kind;CartLineId=lineId;Evidence=Guard.Text(evidence,2000);}
 public Guid TenantId{get;private set;}public Guid CartId{get;private set;}public Guid OperationId{get;private set;}
 public CartMutationKind Kind{get;private set;}public Guid? CartLineId{get;private set;}
}
/// <summary>
/// Totals by category. RoundedMerchandisePayable adds the rounding adjustment to the merchandise
/// payable; for example, 1234 + 1 gives 1235.
/// </summary>
public readonly record struct CartTotals(string Currency,decimal BaseMerchandise,decimal LineDiscount,decimal PromotionDiscount,decimal CartDiscount,decimal MerchandisePayable,decimal Drs,decimal Calculated,decimal RoundingAdjustment,decimal FinalPayable){public decimal RoundedMerchandisePayable=>MerchandisePayable+RoundingAdjustment;}
/// <summary>
/// Per tenant and store counter that issues cash-session numbers.
/// </summary>
public sealed class CashSessionNumberSequence:Entity
{
 private CashSessionNumberSequence(){}
 public CashSessionNumberSequence(Guid tenantId,Guid storeId){if(tenantId==Guid.Empty||storeId==Guid.Empty)throw new ArgumentException();TenantId=tenantId;StoreId=storeId;}
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public long LastValue{get;private set;}
 /// <summary>
 /// Increments before returning, so the first call on a new sequence yields 1. It refuses at
 /// long.MaxValue instead of overflowing.
 /// </summary>
 public long Next(){if(LastValue==long.MaxValue)throw new InvalidOperationException("Cash Session number exhausted.");LastValue++;Touch();return LastValue;}
}
/// <summary>
/// A register session from opening float to closing count. Counting, variance and approval fields
/// stay null until ConfirmCount or ApproveVariance fills them.
/// </summary>
public sealed class CashSession:Entity
{
 private CashSession(){}
 public CashSession(Guid tenantId,Guid storeId,Guid terminalId,string reference,long number,decimal openingFloat,string currency,string opener,DateTimeOffset openedAt,Guid operationId)
 {if(tenantId==Guid.Empty||storeId==Guid.Empty||terminalId==Guid.Empty||operationId==Guid.Empty||number<=0||openingFloat<0)throw new ArgumentException();TenantId=tenantId;StoreId=storeId;TerminalId=terminalId;Reference=Guard.Text(reference,100);Number=number;OpeningFloat=openingFloat;Currency=Guard.Text(currency,3);Opener=Guard.Text(opener,200);OpenedAtUtc=Guard.Utc(openedAt);OpenOperationId=operationId;}
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid TerminalId{get;private set;}public string Reference{get;private set;}="";
 public long Number{get;private set;}public CashSessionStatus Status{get;private set;}public decimal OpeningFloat{get;private set;}
 public string Currency{get;private set;}="";public string Opener{get;private set;}="";public DateTimeOffset OpenedAtUtc{get;private set;}
 public Guid OpenOperationId{get;private set;}
 public decimal? ExpectedCashSnapshot{get;private set;}public decimal? CountedCash{get;private set;}
 public decimal? Variance{get;private set;}public string? VarianceReason{get;private set;}public string? Counter{get;private set;}
 public DateTimeOffset? CountedAtUtc{get;private set;}public string? VarianceApprover{get;private set;}
 public DateTimeOffset? VarianceApprovedAtUtc{get;private set;}
 public string? ClosedBy{get;private set;}public DateTimeOffset? ClosedAtUtc{get;private set;}
 /// <summary>
 /// Starts at 1 and is raised by each successful count or approval.
 /// </summary>
 public Guid? CloseOperationId{get;private set;}public long Version{get;private set;}=1;
 /// <summary>
 /// Records the closing count.
 /// </summary>
 public void ConfirmCount(decimal expected,decimal counted,string actor,string? reason,DateTimeOffset at,Guid operationId)
 {
  if(Status!=CashSessionStatus.OPEN)throw new InvalidOperationException("CASH_SESSION_NOT_OPEN");
  if(counted<0||operationId==Guid.Empty)throw new ArgumentOutOfRangeException();
  // Variance is counted minus expected. For example, expected 5000 and counted 4900 give -100,
  // which needs a reason; an exact match needs none.
  var diff=counted-expected;if(diff!=0&&string.IsNullOrWhiteSpace(reason))throw new InvalidOperationException("VARIANCE_REASON_REQUIRED");
  // The count's operation ID is stored as CloseOperationId even when approval is still pending.
  ExpectedCashSnapshot=expected;CountedCash=counted;Variance=diff;VarianceReason=diff==0?null:Guard.Text(reason!,1000);Counter=Guard.Text(actor,200);CountedAtUtc=Guard.Utc(at);CloseOperationId=operationId;
  // A zero variance closes immediately with the counter as closer. Any other variance waits for a
  // second person.
  if(diff==0){Status=CashSessionStatus.CLOSED;ClosedBy=Counter;ClosedAtUtc=CountedAtUtc;}else Status=CashSessionStatus.PENDING_VARIANCE_APPROVAL;
  Version++;Touch();
 }
 public void ApproveVariance(string approver,DateTimeOffset at)
 {
  // Approval only applies to a pending session with a non-zero variance and a recorded counter.
  if(Status!=CashSessionStatus.PENDING_VARIANCE_APPROVAL||Variance is null||Variance==0||Counter is null)throw new InvalidOperationException("VARIANCE_NOT_APPROVABLE");
  // The approver is compared to the counter with ordinal, case-sensitive equality after
  // Guard.Text, and the same person cannot approve their own variance.
  approver=Guard.Text(approver,200);if(string.Equals(approver,Counter,StringComparison.Ordinal))throw new UnauthorizedAccessException("VARIANCE_SELF_APPROVAL_FORBIDDEN");
  // The approver becomes the closer, and the close time is the approval time.
  VarianceApprover=approver;VarianceApprovedAtUtc=Guard.Utc(at);ClosedBy=approver;ClosedAtUtc=VarianceApprovedAtUtc;Status=CashSessionStatus.CLOSED;Version++;Touch();
 }
}
/// <summary>
/// A manual cash movement within an open session. The amount must be positive, and the currency is
/// always the session's.
/// </summary>
public sealed class CashMovement:Entity
{
 private CashMovement(){}
 public CashMovement(CashSession session,CashMovementType type,decimal amount,string reason,string actor,DateTimeOffset occurredAt,Guid operationId)
 {if(session.Status!=CashSessionStatus.OPEN)throw new InvalidOperationException("CASH_SESSION_NOT_OPEN");if(amount<=0||operationId==Guid.Empty)throw new ArgumentOutOfRangeException();TenantId=session.TenantId;StoreId=session.StoreId;TerminalId=session.TerminalId;SessionId=session.Id;Type=type;Amount=amount;Currency=session.Currency;Reason=Guard.Text(reason,1000);Actor=Guard.Text(actor,200);OccurredAtUtc=Guard.Utc(occurredAt);OperationId=operationId;}
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid TerminalId{get;private set;}public Guid SessionId{get;private set;}
 public CashMovementType Type{get;private set;}public decimal Amount{get;private set;}public string Currency{get;private set;}="";public string Reason{get;private set;}="";
 public string Actor{get;private set;}="";public DateTimeOffset OccurredAtUtc{get;private set;}public Guid OperationId{get;private set;}
}
/// <summary>
/// Links a cash sale payment or cash return settlement to the session it affects, with a direction
/// IN or OUT.
/// </summary>
public sealed class CashSessionSettlementEffect:Entity
{
 private CashSessionSettlementEffect(){}
 public CashSessionSettlementEffect(CashSession session,Payment payment,string actor)
 {
  // A sale effect needs an open session and a cash payment in the session currency. Its amount is
  // the payment's SettlementAmount and its direction is always IN.
  if(session.Status!=CashSessionStatus.OPEN||payment.Method!=PaymentMethod.CASH||payment.Currency!=session.Currency)throw new InvalidOperationException("INVALID_CASH_SALE_EFFECT");
  TenantId=session.TenantId;StoreId=session.StoreId;TerminalId=session.TerminalId;SessionId=session.Id;Source=CashSettlementEffectSource.SALE_PAYMENT;PaymentId=payment.Id;Direction=CashSettlementEffectDirection.IN;Amount=payment.SettlementAmount;Currency=payment.Currency;Actor=Guard.Text(actor,200);OccurredAtUtc=payment.RecordedAt;
 }
 public CashSessionSettlementEffect(CashSession session,ReturnSettlement settlement,Guid storeId,Guid terminalId,string actor)
 {
  // A return effect also requires the given store and terminal to match the session. STORE_REFUNDS
  // produces OUT; any other direction produces IN.
  if(session.Status!=CashSessionStatus.OPEN||settlement.Method!=PaymentMethod.CASH||settlement.Currency!=session.Currency||session.StoreId!=storeId||session.TerminalId!=terminalId)throw new InvalidOperationException("INVALID_CASH_RETURN_EFFECT");
  TenantId=session.TenantId;StoreId=storeId;TerminalId=terminalId;SessionId=session.Id;Source=CashSettlementEffectSource.RETURN_SETTLEMENT;ReturnSettlementId=settlement.Id;Direction=settlement.Direction==ReturnSettlementDirection.STORE_REFUNDS?CashSettlementEffectDirection.OUT:CashSettlementEffectDirection.IN;Amount=settlement.Amount;Currency=settlement.Currency;Actor=Guard.Text(actor,200);OccurredAtUtc=settlement.SettledAt;
 }
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid TerminalId{get;private set;}public Guid SessionId{get;private set;}
 public CashSettlementEffectSource Source{get;private set;}public Guid? PaymentId{get;private set;}public Guid? ReturnSettlementId{get;private set;}
 public CashSettlementEffectDirection Direction{get;private set;}public decimal Amount{get;private set;}public string Currency{get;private set;}="";
 public string Actor{get;private set;}="";public DateTimeOffset OccurredAtUtc{get;private set;}
 /// <summary>
 /// Skips the OPEN check so a closed session can absorb offline history. The payment time must fall
 /// within [OpenedAtUtc, ClosedAtUtc], and it has no upper limit while the session is unclosed.
 /// </summary>
 public static CashSessionSettlementEffect RestoreOfflineHistorical(CashSession session,Payment payment,string actor)
 {if(payment.Method!=PaymentMethod.CASH||payment.Currency!=session.Currency||payment.RecordedAt<session.OpenedAtUtc||(session.ClosedAtUtc.HasValue&&payment.RecordedAt>session.ClosedAtUtc.Value))throw new InvalidOperationException("OFFLINE_CASH_SESSION_OCCURRENCE_INVALID");
  return new(){TenantId=session.TenantId,StoreId=session.StoreId,TerminalId=session.TerminalId,SessionId=session.Id,Source=CashSettlementEffectSource.SALE_PAYMENT,PaymentId=payment.Id,Direction=CashSettlementEffectDirection.IN,Amount=payment.SettlementAmount,Currency=payment.Currency,Actor=Guard.Text(actor,200),OccurredAtUtc=payment.RecordedAt};
 }
 /// <summary>
 /// Same window rule for returns. Store and terminal come from the session and are not compared
 /// with other input.
 /// </summary>
 public static CashSessionSettlementEffect RestoreOfflineHistorical(CashSession session,ReturnSettlement settlement,string actor)
 {if(settlement.Method!=PaymentMethod.CASH||settlement.Currency!=session.Currency||settlement.SettledAt<session.OpenedAtUtc||(session.ClosedAtUtc.HasValue&&settlement.SettledAt>session.ClosedAtUtc.Value))throw new InvalidOperationException("OFFLINE_CASH_SESSION_OCCURRENCE_INVALID");
  return new(){TenantId=session.TenantId,StoreId=session.StoreId,TerminalId=session.TerminalId,SessionId=session.Id,Source=CashSettlementEffectSource.RETURN_SETTLEMENT,ReturnSettlementId=settlement.Id,Direction=settlement.Direction==ReturnSettlementDirection.STORE_REFUNDS?CashSettlementEffectDirection.OUT:CashSettlementEffectDirection.IN,Amount=settlement.Amount,Currency=settlement.Currency,Actor=Guard.Text(actor,200),OccurredAtUtc=settlement.SettledAt};
 }
}
/// <summary>
/// Audit record of a cash-session operation, keyed by operation ID, with a context fingerprint of
/// at most 64 characters.
/// </summary>
public sealed class CashSessionMutation:Entity
{
 private CashSessionMutation(){}
 public CashSessionMutation(CashSession session,Guid operationId,CashSessionMutationKind kind,string actor,string reason,string fingerprint,DateTimeOffset occurredAt)
 {if(operationId==Guid.Empty)throw new ArgumentException();TenantId=session.TenantId;StoreId=session.StoreId;TerminalId=session.TerminalId;SessionId=session.Id;OperationId=operationId;Kind=kind;Actor=Guard.Text(actor,200);Reason=Guard.Text(reason,2000);ContextFingerprint=Guard.Text(fingerprint,64);OccurredAtUtc=Guard.Utc(occurredAt);}
 public Guid TenantId{get;private set;}public Guid StoreId{get;private set;}public Guid TerminalId{get;private set;}public Guid SessionId{get;private set;}
 public Guid OperationId{get;private set;}public CashSessionMutationKind Kind{get;private set;}public string Actor{get;private set;}="";
 public string Reason{get;private set;}="";public string ContextFingerprint{get;private set;}="";public DateTimeOffset OccurredAtUtc{get;private set;}
}
