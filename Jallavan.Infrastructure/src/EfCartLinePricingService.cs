/*
 * Applies and removes manual pricing overrides, either a manual percentage discount or a manual
 * AKCIÓ promotion price, on one pricing portion of a cart line, and reports a line's pricing
 * state. Each mutating command checks tenant scope and computes a fingerprint. Inside a
 * serializable transaction it then either replays a recorded operation or locks the cart and the
 * portion rows with FOR UPDATE before changing them. Promotion quota moves through reservations
 * and PromotionMutation records whose ids come from Child. Each mutation adds a CartMutation,
 * recalculates cart totals and saves before commit, with failure-injection hooks after those
 * saves.
 */
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using System.Collections.Generic;
using System.Linq;
using System.Data;
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;
using Jallavan.Domain;
using System;
using System.Linq.Expressions;
using System.Threading;
using System.Threading.Tasks;

namespace Jallavan.Infrastructure;
public sealed class EfCartLinePricingService {
 private FoundationDbContext db;
 private IClock clock;
 /// <summary>
 /// Optional; when null, Hit returns a completed task and no failure point fires.
 /// </summary>
 private ICartPricingFailureInjector failures;
 /// <summary>
 /// Falls back to ManualCartPricingPolicy.Pilot when the constructor receives null.
 /// </summary>
 private readonly ManualCartPricingPolicy _policy;
 public EfCartLinePricingService(FoundationDbContext db,IClock clock,ManualCartPricingPolicy? policy=null,ICartPricingFailureInjector? failures=null){
  (this.db,this.clock,this.failures)=(db,clock,failures);
  _policy=policy??ManualCartPricingPolicy.Pilot;
 }
 public async Task<Cart>ApplyManualPercentageAsync(ApplyManualPercentageCommand c,CancellationToken ct=default){
  // Scope and authorization run before any transaction is opened, so rejected commands touch no
  // rows.
  Scope(c.TenantId);ManualCartPricingAuthorization.RequirePercentage(_policy,c.Actor,c.Percent,c.IsCustom);
  // The fingerprint covers actor, expected version and the pricing inputs but not OperationId or
  // Reason. A retry with the same OperationId but a different percent fails in Replay with
  // OPERATION_CONTEXT_MISMATCH.
  string fingerprint=CartPricingOperationFingerprint.Create(c.TenantId,c.StoreId,c.CartId,c.CartLineId,c.PricingPortionId,"MANUAL_PERCENT",c.Percent,c.IsCustom,c.ExpectedCartVersion,c.Actor.Reference,c.Actor.Role);
  using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  // Replay runs inside the transaction before any lock; a hit returns the current cart without
  // applying the discount again.
  var replay=await Replay(c.CartId,c.OperationId,fingerprint,ct);if(replay!=null)return replay;
  var cart=await LockCart(c.CartId,ct);Validate(cart,c.StoreId,c.ExpectedCartVersion);
  var line=await Line(c.CartLineId,cart,ct);
  var portion=await Portion(c.PricingPortionId,line,ct);
  // A manual AKCIÓ must be removed explicitly first; the percentage does not replace it.
  if(portion.ExclusiveDiscountSource==CartDiscountSource.MANUAL_AKCIO)throw new InvalidOperationException("REMOVE_MANUAL_AKCIO_FIRST");
  if(portion.ExclusiveDiscountSource==CartDiscountSource.PROMOTION){
   // The automatic promotion's whole portion quantity goes back to its quota before the percentage
   // applies. The intermediate save precedes the failure point, and a later throw still rolls it
   // back with the transaction.
   await ReleaseReservation(portion,portion.Quantity,c.OperationId,c.Actor,"automatic Promotion replaced by manual percentage",ct);
   portion.ClearAutomaticPromotion();
   await db.SaveChangesAsync(ct);await Hit(CartPricingFailurePoint.AFTER_RESERVATION_RELEASE,ct);
  }
  portion.ApplyLineDiscount(c.Percent);
  // Evidence embeds the fingerprint so Replay can read it back. The percent keeps up to four
  // decimals, so 12.5 is written as MANUAL_PERCENT:<portion id>:12.5.
  db.Add(new CartMutation(cart,c.OperationId,CartMutationKind.LINE_DISCOUNT_APPLIED,line.Id,CartPricingOperationFingerprint.Evidence(fingerprint,$"MANUAL_PERCENT:{portion.Id}:{c.Percent:0.####}",c.Actor,c.Reason,clock.UtcNow)));
  await Recalculate(cart,ct);await db.SaveChangesAsync(ct);await Hit(CartPricingFailurePoint.AFTER_CURRENT_PRICING_WRITE,ct);
  await tx.CommitAsync(ct);return cart;
 }
 public async Task<Cart>ApplyManualAkcioAsync(ApplyManualAkcioCommand c,CancellationToken ct=default){
  Scope(c.TenantId);ManualCartPricingAuthorization.RequireManualAkcio(_policy,c.Actor);
  string fingerprint=CartPricingOperationFingerprint.Create(c.TenantId,c.StoreId,c.CartId,c.CartLineId,c.PricingPortionId,"MANUAL_AKCIO",c.PromotionId,c.ExpectedPromotionVersion,c.ReplaceManualPercent,c.ExpectedCartVersion,c.Actor.Reference,c.Actor.Role);
  using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var replay=await Replay(c.CartId,c.OperationId,fingerprint,ct);if(replay!=null)return replay;
  var cart=await LockCart(c.CartId,ct);Validate(cart,c.StoreId,c.ExpectedCartVersion);
  var line=await Line(c.CartLineId,cart,ct);
  var portion=await Portion(c.PricingPortionId,line,ct);
  var promotion=await LockPromotion(c.PromotionId,ct);
  // The caller must have seen the same promotion DefinitionVersion, otherwise a concurrency
  // exception signals that the configured AKCIÓ changed.
  if(promotion.DefinitionVersion!=c.ExpectedPromotionVersion)throw new DbUpdateConcurrencyException("CONFIGURED_AKCIO_CHANGED");
  // The validity window is half-open, from ValidFrom inclusive to ValidUntil exclusive, matching
  // the filters in GetAsync and AllocateAutomatic.
  if(promotion.TenantId!=cart.TenantId||promotion.StoreId!=cart.StoreId||promotion.ProductId!=line.ProductId||promotion.Currency!=cart.Currency||promotion.Status!=PromotionStatus.ACTIVE||clock.UtcNow<promotion.ValidFrom||clock.UtcNow>=promotion.ValidUntil)throw new InvalidOperationException("CONFIGURED_AKCIO_UNAVAILABLE");
  if(portion.ExclusiveDiscountSource==CartDiscountSource.MANUAL_AKCIO)throw new InvalidOperationException("MANUAL_AKCIO_ALREADY_ACTIVE");
  // A manual percentage is replaced only when the command sets ReplaceManualPercent. Its pricing
  // is cleared before the branches below.
  if(portion.ExclusiveDiscountSource==CartDiscountSource.LINE){if(!c.ReplaceManualPercent)throw new InvalidOperationException("EXPLICIT_REPLACEMENT_REQUIRED");portion.ClearManualPricing();}
  // A portion already holding an automatic reservation for this same promotion is relabelled as
  // manually selected and keeps that reservation, so no extra quota is reserved.
  if(portion.ExclusiveDiscountSource==CartDiscountSource.PROMOTION){
   if(portion.PromotionId!=promotion.Id||portion.PromotionReservationId==null)throw new InvalidOperationException("PROMOTION_EVIDENCE_MISMATCH");
   portion.MarkPromotionAsManuallySelected();
  }else await ApplyManualAkcio(portion,line,cart,promotion,c.OperationId,c.Actor,ct);
  db.Add(new CartMutation(cart,c.OperationId,CartMutationKind.MANUAL_AKCIO_APPLIED,line.Id,CartPricingOperationFingerprint.Evidence(fingerprint,$"MANUAL_AKCIO:{portion.Id}:{promotion.Id}:{promotion.PromoPriceBrutto}",c.Actor,c.Reason,clock.UtcNow)));
  await Recalculate(cart,ct);await db.SaveChangesAsync(ct);await Hit(CartPricingFailurePoint.AFTER_CURRENT_PRICING_WRITE,ct);
  await tx.CommitAsync(ct);return cart;
 }
 public async Task<Cart>RemoveManualPricingAsync(RemoveManualPricingCommand c,CancellationToken ct=default){
  Scope(c.TenantId);Guard.Text(c.Actor.Reference,256);
  string fingerprint=CartPricingOperationFingerprint.Create(c.TenantId,c.StoreId,c.CartId,c.CartLineId,c.PricingPortionId,"REMOVE_MANUAL",c.ExpectedCartVersion,c.Actor.Reference,c.Actor.Role);
  using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
  var replay=await Replay(c.CartId,c.OperationId,fingerprint,ct);if(replay!=null)return replay;
  var cart=await LockCart(c.CartId,ct);Validate(cart,c.StoreId,c.ExpectedCartVersion);
  var line=await Line(c.CartLineId,cart,ct);
  var portion=await Portion(c.PricingPortionId,line,ct);
  // Only LINE and MANUAL_AKCIO count as manual overrides; a PROMOTION source or no discount is
  // rejected.
  if(portion.ExclusiveDiscountSource is not CartDiscountSource.LINE and not CartDiscountSource.MANUAL_AKCIO)throw new InvalidOperationException("NO_MANUAL_PRICING_OVERRIDE");
  // Q30: return to base price (or automatic Promotion)
  if(portion.PromotionReservationId!=null){await ReleaseReservation(portion,portion.Quantity,c.OperationId,c.Actor,"manual AKCIÓ removed",ct);await db.SaveChangesAsync(ct);await Hit(CartPricingFailurePoint.AFTER_RESERVATION_RELEASE,ct);}
  portion.ClearManualPricing();
  // After clearing, the portion may pick up an automatic promotion again, possibly split into a
  // promoted portion and a base-priced portion.
  await AllocateAutomatic(portion,line,cart,c.OperationId,c.Actor,ct);
  db.Add(new CartMutation(cart,c.OperationId,CartMutationKind.PRODUCT_REMOVED,line.Id,CartPricingOperationFingerprint.Evidence(fingerprint,$"REMOVE_MANUAL:{portion.Id}",c.Actor,c.Reason,clock.UtcNow)));
  await Recalculate(cart,ct);await db.SaveChangesAsync(ct);await Hit(CartPricingFailurePoint.AFTER_CURRENT_PRICING_WRITE,ct);
  await tx.CommitAsync(ct);return cart;
 }
 public async Task<CartLinePricingState>GetAsync(Guid tenantId,Guid storeId,Guid cartId,Guid lineId,CartPricingActor actor,CancellationToken ct=default){
  // Read-only. A store mismatch is reported as an authorization failure.
  Scope(tenantId);var cart=await db.Carts.AsNoTracking().SingleAsync(x=>x.Id==cartId,ct);if(cart.StoreId!=storeId)throw new UnauthorizedAccessException();
  var line=await db.CartLines.AsNoTracking().SingleAsync(x=>x.Id==lineId&&x.CartId==cartId,ct);
  var portions=await db.CartPricingPortions.AsNoTracking().Where(x=>x.CartLineId==lineId).OrderBy(x=>x.CreatedAt).ThenBy(x=>x.Id).ToListAsync(ct);
  // When several active promotions match, the lowest Id is shown. Unlike AllocateAutomatic, this
  // query does not require remaining quota.
  var promotion=await db.Promotions.AsNoTracking().Where(x=>x.StoreId==storeId&&x.ProductId==line.ProductId&&x.Status==PromotionStatus.ACTIVE&&x.ValidFrom<=clock.UtcNow&&x.ValidUntil>clock.UtcNow).OrderBy(x=>x.Id).FirstOrDefaultAsync(ct);
  // The comparison relies on PlatformRole ordering: any role ordered after STAFF passes, while
  // STAFF needs a positive StaffMaximumPercent.
  bool canManualPct=_policy.Enabled&&(actor.Role>PlatformRole.STAFF||_policy.StaffMaximumPercent>0);
  bool canManualAkcio=_policy.Enabled&&promotion!=null&&(actor.Role>PlatformRole.STAFF||_policy.StaffMayUseManualAkcio);
  return new(line.Id,line.ProductId,line.DisplaySnapshot,line.Quantity,portions.Select(x=>new CartPricingPortionState(x.Id,x.Quantity,x.BaseUnitPriceBrutto,x.AppliedUnitPriceBrutto,x.ExclusiveDiscountSource,x.DiscountPercent,x.PromotionId,x.PromotionReservationId.HasValue)).ToArray(),promotion?.PromoPriceBrutto,canManualPct,canManualAkcio);
 }
 /// <summary>
 /// Reserves as much of the portion's quantity as Reserve grants. With nothing reserved, the
 /// portion takes the AKCIÓ price without a reservation. With quantity 5 and 3 reserved, a new
 /// portion of 2 gets the AKCIÓ price without a reservation, and the original shrinks to 3 and
 /// holds the reservation.
 /// </summary>
 private async Task ApplyManualAkcio(CartPricingPortion portion,CartLine line,Cart cart,LimitedProductPromotion promotion,Guid root,CartPricingActor actor,CancellationToken ct){
  // before is captured ahead of Reserve so the PromotionMutation records available quantity both
  // before and after.
  decimal before=promotion.AvailableQuantity;decimal reserved=promotion.Reserve(portion.Quantity,clock.UtcNow);
  if(reserved<=0){portion.ApplyManualAkcio(promotion,null);return;}
  var exhausted=portion;
  if(reserved<portion.Quantity){var nonPromo=new CartPricingPortion(line,portion.Quantity-reserved);nonPromo.ApplyManualAkcio(promotion,null);db.Add(nonPromo);portion.Resize(reserved);}
  var reserveOp=Child(root,exhausted.Id,"MANUAL_RESERVE");
  var reservation=new PromotionReservation(promotion,cart,line,exhausted,reserved,reserveOp,clock.UtcNow);
  exhausted.ApplyManualAkcio(promotion,reservation.Id);
  db.AddRange(reservation,new PromotionMutation(promotion,reserveOp,PromotionMutationKind.RESERVE,reservation.Id,cart.Id,actor.Reference,reserved,before,promotion.AvailableQuantity,$"manual AKCIÓ quota-backed:{reserved}"));
 }
 /// <summary>
 /// Locks the first active promotion, by Id, that has remaining quota for the line's product. Here
 /// the reserved amount moves to a new portion and the rest stays at base price: quantity 5 with 3
 /// reserved leaves the original at 2 and adds a promoted portion of 3.
 /// </summary>
 private async Task AllocateAutomatic(CartPricingPortion portion,CartLine line,Cart cart,Guid root,CartPricingActor actor,CancellationToken ct){
  var promotion=await db.Promotions.FromSqlInterpolated($"SELECT * FROM jallavan.promotions WHERE tenant_id={cart.TenantId} AND store_id={cart.StoreId} AND product_id={line.ProductId} AND status='ACTIVE' AND valid_from<={clock.UtcNow} AND valid_until>{clock.UtcNow} AND total_quota-reserved_quantity-consumed_quantity>0 ORDER BY id LIMIT 1 FOR UPDATE").SingleOrDefaultAsync(ct);
  // No qualifying promotion leaves the portion at base price.
  if(promotion==null)return;
  decimal before=promotion.AvailableQuantity;decimal reserved=promotion.Reserve(portion.Quantity,clock.UtcNow);if(reserved<=0)return;
  var applied=portion;if(reserved<portion.Quantity){portion.Resize(portion.Quantity-reserved);applied=new CartPricingPortion(line,reserved);db.Add(applied);}
  var op=Child(root,applied.Id,"AUTO_REALLOCATE");var r=new PromotionReservation(promotion,cart,line,applied,reserved,op,clock.UtcNow);applied.ApplyPromotion(promotion,r.Id);
  db.AddRange(r,new PromotionMutation(promotion,op,PromotionMutationKind.RESERVE,r.Id,cart.Id,actor.Reference,reserved,before,promotion.AvailableQuantity,"automatic Promotion recalculated after manual override removal"));
 }
 /// <summary>
 /// Locks the reservation, then its promotion. It requires an ACTIVE reservation covering quantity
 /// and releases that quantity from both so their counters move together.
 /// </summary>
 private async Task ReleaseReservation(CartPricingPortion portion,decimal quantity,Guid root,CartPricingActor actor,string evidence,CancellationToken ct){
  // Pattern matching both unwraps the nullable ids and rejects a portion missing either one.
  if(portion.PromotionReservationId is not Guid reservationId||portion.PromotionId is not Guid pid)throw new InvalidOperationException("Promotion reservation evidence is incomplete.");
  var r=await db.PromotionReservations.FromSqlInterpolated($"SELECT * FROM jallavan.promotion_reservations WHERE id={reservationId} FOR UPDATE").SingleAsync(ct);
  var p=await LockPromotion(pid,ct);
  if(r.Status!=PromotionReservationStatus.ACTIVE||quantity>r.ActiveQuantity)throw new InvalidOperationException("Promotion reservation is not releasable.");
  // The RELEASE id derives from the operation and reservation ids, so a retried operation derives
  // the same id.
  var before=p.AvailableQuantity;r.Release(quantity);p.Release(quantity);var op=Child(root,r.Id,"RELEASE");
  db.Add(new PromotionMutation(p,op,PromotionMutationKind.RELEASE,r.Id,portion.CartId,actor.Reference,quantity,before,p.AvailableQuantity,evidence));
 }
 /// <summary>
 /// Keyed by cart and operation id: with no prior mutation the command proceeds. With a matching
 /// fingerprint it returns the cart as it stands now, not as it was after the first run.
 /// </summary>
 private async Task<Cart?>Replay(Guid cartId,Guid operationId,string fingerprint,CancellationToken ct){var existing=await db.CartMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.CartId==cartId&&x.OperationId==operationId,ct);if(existing==null)return null;if(CartPricingOperationFingerprint.Read(existing.Evidence)!=fingerprint)throw new InvalidOperationException("OPERATION_CONTEXT_MISMATCH");return await db.Carts.SingleAsync(x=>x.Id==cartId,ct);}
 /// <summary>
 /// FOR UPDATE locks hold until the surrounding transaction commits or rolls back.
 /// </summary>
 private Task<Cart>LockCart(Guid id,CancellationToken ct)=>db.Carts.FromSqlInterpolated($"SELECT * FROM jallavan.carts WHERE id={id} FOR UPDATE").SingleAsync(ct);
 private Task<LimitedProductPromotion>LockPromotion(Guid id,CancellationToken ct)=>db.Promotions.FromSqlInterpolated($"SELECT * FROM jallavan.promotions WHERE id={id} FOR UPDATE").SingleAsync(ct);
 /// <summary>
 /// Lines are read without a row lock; only ACTIVE lines of the given cart qualify.
 /// </summary>
 private Task<CartLine>Line(Guid id,Cart cart,CancellationToken ct)=>db.CartLines.SingleAsync(x=>x.Id==id&&x.CartId==cart.Id&&x.Status==RecordStatus.ACTIVE,ct);
 /// <summary>
 /// The portion is loaded by id alone and then checked against the line, so a portion from another
 /// line is rejected as unauthorized.
 /// </summary>
 private async Task<CartPricingPortion>Portion(Guid id,CartLine line,CancellationToken ct){var p=await db.CartPricingPortions.FromSqlInterpolated($"SELECT * FROM jallavan.cart_pricing_portions WHERE id={id} FOR UPDATE").SingleAsync(ct);if(p.CartLineId!=line.Id)throw new UnauthorizedAccessException("Pricing portion scope mismatch.");return p;}
 private async Task Recalculate(Cart cart,CancellationToken ct){
  var lines=await db.CartLines.Where(x=>x.CartId==cart.Id&&x.Status==RecordStatus.ACTIVE).ToDictionaryAsync(x=>x.Id,ct);
  var portions=await db.CartPricingPortions.Where(x=>x.CartId==cart.Id).ToListAsync(ct);
  // U2-12 / v26: include pending portions added since SaveChanges not flushed
  var existing=db.ChangeTracker.Entries<CartPricingPortion>().Where(x=>x.Entity.CartId==cart.Id);
  // Merging by Id keeps a portion that is both queried and tracked from being counted twice.
  foreach(var e in existing){ if(e.State!=EntityState.Deleted && !portions.Any(x=>x.Id==e.Entity.Id)) portions.Add(e.Entity); }
  // Portions whose line is not ACTIVE, or that are marked Deleted, are left out of pricing.
  var inputs=portions.Where(x=>lines.ContainsKey(x.CartLineId)&&db.Entry(x).State!=EntityState.Deleted).Select(x=>{var line=lines[x.CartLineId];return new CartPricingLineInput(x.Quantity,x.BaseUnitPriceBrutto,x.AppliedUnitPriceBrutto,x.ExclusiveDiscountSource,line.DrsFeeSnapshot,line.DrsQuantityPerMerchandiseUnit);}).ToList();
  inputs.AddRange(await EfGenericSaleService.PricingInputsAsync(db,cart.Id,ct));
  // Totals always use NON_CASH settlement and pass the cart-wide discount percent together with
  // all line and generic sale inputs.
  cart.SetTotals(CartPricingCalculator.Calculate(new(cart.Currency,cart.CartDiscountPercent,inputs,SettlementKind.NON_CASH)));
 }
 /// <summary>
 /// Checks run in order: store scope, then expected version, then cart state through EnsureActive.
 /// </summary>
 private void Validate(Cart cart,Guid store,long version){if(cart.StoreId!=store)throw new UnauthorizedAccessException("Store scope mismatch.");if(cart.Version!=version)throw new DbUpdateConcurrencyException("Stale Cart command; reload required.");cart.EnsureActive();}
 /// <summary>
 /// Guid.Empty is rejected even if the context tenant is also empty.
 /// </summary>
 private void Scope(Guid tenant){if(tenant==Guid.Empty||db.TenantId!=tenant)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
 private Task Hit(CartPricingFailurePoint point,CancellationToken ct)=>failures?.HitAsync(point,ct)??Task.CompletedTask;
 /// <summary>
 /// Builds a deterministic Guid from the first 16 bytes of SHA-256 over root bytes, entity bytes
 /// and the UTF-8 purpose. For RELEASE the buffer is 16+16+7=39 bytes. Identical inputs always
 /// yield the same Guid, and a different purpose changes the hashed input.
 /// </summary>
 private static Guid Child(Guid root,Guid entity,string purpose){byte[] p=Encoding.UTF8.GetBytes(purpose);Span<byte> buf=stackalloc byte[32+p.Length];root.TryWriteBytes(buf[..16]);entity.TryWriteBytes(buf[16..32]);p.CopyTo(buf[32..]);return new Guid(SHA256.HashData(buf)[..16]);}
}
