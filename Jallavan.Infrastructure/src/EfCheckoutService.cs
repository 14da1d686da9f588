/*
 * Runs the two steps of a cart checkout against the database. PrepareAsync recalculates the cart's
 * totals for a payment method and stores them. FinalizeAsync turns that cart into a sale, a
 * payment, consumed promotions, stock movements and shortages inside one transaction. On a new
 * operation, both check the tenant scope, lock the cart row with FOR UPDATE and compare the cart
 * version with the version the caller expects. An operation id that was already handled returns
 * the earlier result and writes nothing. Finalizing requires the totals stored on the cart to
 * still equal a fresh calculation, so any cart change after preparation forces a new preparation.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore; namespace Jallavan.Infrastructure;
/// <summary>
/// When no failure injector is given, each failure point is a completed task and checkout runs
/// straight through.
/// </summary>
public sealed class EfCheckoutService(FoundationDbContext db,IClock clock,ICheckoutFailureInjector? failures=null){
 /// <summary>
 /// Always opens its own ReadCommitted transaction. If anything throws before the commit, disposing
 /// the uncommitted transaction rolls back the totals and the mutation.
 /// </summary>
 public async Task<CheckoutPreparationResult> PrepareAsync(PrepareCheckoutCommand c,CancellationToken ct=default){Scope(c.TenantId);var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);try{
  // Replay is keyed on the cart and the operation id together. A hit skips the lock, scope and
  // version checks and returns the cart as it is now.
  var existingMutation=await db.CartMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.CartId==c.CartId&&x.OperationId==c.OperationId,ct);
  // The replayed state comes from the stored evidence text. Evidence beginning "Promotion expiry"
  // gives RECONFIRM_REQUIRED, and any other evidence gives READY.
  if(existingMutation is not null){var replayed=await db.Carts.SingleAsync(x=>x.Id==c.CartId,ct);return new(replayed,existingMutation.Evidence.StartsWith("Promotion expiry",StringComparison.Ordinal)?CheckoutPreparationState.RECONFIRM_REQUIRED:CheckoutPreparationState.READY);}
  // The expired flag is read before the totals are recalculated and the flag is cleared, so that
  // the result and the evidence can still report the expiry.
  var cart=await LockCart(c.CartId,ct);ValidateScope(cart,c.StoreId,c.TerminalId);Version(cart.Version,c.ExpectedCartVersion);cart.EnsureActive();var hadExpired=cart.PromotionReservationExpired;var totals=await Calculate(cart,c.Method,ct);cart.SetTotals(totals);
  if(hadExpired)cart.ClearPromotionReservationExpired();
  db.Add(new CartMutation(cart,c.OperationId,CartMutationKind.CHECKOUT_PREPARED,null,evidence:hadExpired?"Promotion expiry reconciled; customer reconfirmation required":$"Prepared for {c.Method}"));
  await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return new(cart,hadExpired?CheckoutPreparationState.RECONFIRM_REQUIRED:CheckoutPreparationState.READY);
 } finally{ await tx.DisposeAsync(); }}

 public async Task<SaleFinalizationResult> FinalizeAsync(FinalizeSaleCommand c,CancellationToken ct=default)
 {
  Scope(c.TenantId);
  // A quick replay check runs before any transaction or lock. A sale with this operation id is
  // returned with the replay flag set, as long as it belongs to the same cart, store and terminal.
  var existing=await db.Sales.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
  if(existing is not null)
  {
   ValidateReplayScope(existing,c);
   var shortagesForReplay=await db.InventoryShortages.AsNoTracking().Where(x=>x.SourceTransactionId==existing.Id).ToListAsync(ct);
   return new(existing,true,shortagesForReplay);
  }
  // If a transaction is already open, the method joins it and neither commits nor disposes it,
  // leaving that to the caller.
  var ownsTransaction=db.Database.CurrentTransaction is null;
  var tx=ownsTransaction?await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct):null;
  try
  {
   // Cash payments need an active cash session for the store's terminal, and that session is
   // checked before the cart is locked.
   var terminalSession=c.Method==PaymentMethod.CASH?await CashSessionSettlementCoordinator.RequireActiveAsync(db,c.StoreId,c.TerminalId,ct):null;
   var cart=await LockCart(c.CartId,ct);
   // Checked again under the cart lock. A concurrent call with the same operation id waits on the
   // lock and then finds the sale the first call committed.
   existing=await db.Sales.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
   if(existing is not null)
   {
    ValidateReplayScope(existing,c);
    if(ownsTransaction)await tx!.CommitAsync(ct);
    var replayShortages=await db.InventoryShortages.AsNoTracking().Where(x=>x.SourceTransactionId==existing.Id).ToListAsync(ct);
    return new(existing,true,replayShortages);
   }
   ValidateScope(cart,c.StoreId,c.TerminalId);Version(cart.Version,c.ExpectedCartVersion);cart.EnsureActive();
   if(cart.PromotionReservationExpired)throw new InvalidOperationException("PROMOTION_RESERVATION_EXPIRED: revalidation required.");
   // Lines are read in id order, so the sale lines and their portions are created in a fixed
   // order.
   var lines=await db.CartLines.Where(x=>x.CartId==cart.Id&&x.Status==RecordStatus.ACTIVE).OrderBy(x=>x.Id).ToListAsync(ct);
   var genericLines=await db.GenericCartLines.Where(x=>x.CartId==cart.Id&&x.Status==RecordStatus.ACTIVE).OrderBy(x=>x.Id).ToListAsync(ct);
   if(lines.Count==0&&genericLines.Count==0)throw new InvalidOperationException("Cart is empty.");
   var portions=await db.CartPricingPortions.Where(x=>x.CartId==cart.Id).OrderBy(x=>x.Id).ToListAsync(ct);
   // This check covers product lines only. Generic lines and their pricing inputs are not
   // reconciled here.
   ValidatePortions(lines,portions);
   var recalculated=await Calculate(cart,c.Method,ct);
   // Recalculating with the current rules and rates must give exactly the totals stored at
   // preparation, down to the rounding adjustment.
   if(!Same(recalculated,cart))throw new InvalidOperationException("Cart totals or settlement preparation are stale.");
   // The payment must equal the final payable total in the cart's currency, so no change or
   // partial payment is recorded.
   if(c.Currency!=cart.Currency||c.PaymentAmount!=cart.FinalPayableTotal)throw new InvalidOperationException("Payment must exactly settle Cart in its currency.");
   var consumed=new List<(PromotionReservation Reservation,LimitedProductPromotion Promotion)>();
   foreach(var let in portions.Where(x=>x.PromotionReservationId is not null))
   {
    var reservationId=let.PromotionReservationId ?? throw new InvalidOperationException("Promotion evidence is incomplete.");
    var promotionId=let.PromotionId ?? throw new InvalidOperationException("Promotion evidence is incomplete.");
    // Each reservation is row-locked and must still be active and unexpired. It must also match
    // this cart, line, portion, quantity, promotion and store exactly. Its promotion is then
    // locked too.
    var reservation=await db.PromotionReservations.FromSqlInterpolated($"SELECT * FROM jallavan.promotion_reservations WHERE id={reservationId} FOR UPDATE").SingleAsync(ct);
    if(reservation.Status!=PromotionReservationStatus.ACTIVE||reservation.ExpiresAt<=clock.UtcNow||reservation.CartId!=cart.Id||reservation.CartLineId!=let.CartLineId||reservation.PricingPortionId!=let.Id||reservation.ActiveQuantity!=let.Quantity||reservation.PromotionId!=promotionId||reservation.StoreId!=cart.StoreId)throw new InvalidOperationException("Promotion reservation is not checkout-valid.");
    var promotion=await db.Promotions.FromSqlInterpolated($"SELECT * FROM jallavan.promotions WHERE id={promotionId} FOR UPDATE").SingleAsync(ct);
    consumed.Add((reservation,promotion));
   }
   // Demand adds up the quantities of all active lines per product. For example, two lines of
   // product P with quantities 2 and 3 give P a demand of 5.
   var demand=lines.GroupBy(x=>x.ProductId).ToDictionary(x=>x.Key,x=>x.Sum(y=>y.Quantity));
   var modes=await new EfInventoryPolicyResolver(db).ResolveAsync(c.TenantId,c.StoreId,demand.Keys,ct);
   var lotPolicies=await new EfLotPolicyResolver(db).ResolveAsync(c.TenantId,c.StoreId,demand.Keys,ct);
   // Products whose tracking mode is NOT_TRACKED are not locked and get no stock movement or
   // shortage.
   var stockCheckedProducts=demand.Keys.Where(x=>modes[x].Mode!=InventoryTrackingMode.NOT_TRACKED).ToArray();
    var locks=await InventoryCoordinator.LockAsync(db,c.StoreId,stockCheckedProducts,ct);
   // The reference is drawn from the per-store sequence under a row lock, inside this transaction.
   var reference=await NextReference(c.TenantId,c.StoreId,ct);
   // A sale is made only from a converted cart, so the cart converts first, in the same transaction.
   cart.Convert();var sale=new Sale(cart,reference,c.OperationId,clock.UtcNow,SaleSource.POS,"JALLAVAN_CART_PRICING_V1");db.Add(sale);var saleLines=new List<SaleLine>();
   foreach(var line in lines)
   {
    var product=await db.Products.SingleAsync(x=>x.Id==line.ProductId,ct);
    if(product.Status!=ProductStatus.ACTIVE||line.Currency!=cart.Currency)throw new InvalidOperationException("Product or pricing snapshot is not checkout-eligible.");
    // With no tax class snapshot, VAT stays null. Otherwise exactly one rate must be valid now:
    // none throws here, and more than one makes SingleOrDefault throw.
    decimal? vat=null;if(line.TaxClassIdSnapshot is { } taxId)vat=await db.TaxRates.Where(x=>x.TaxClassId==taxId&&x.ValidFrom<=clock.UtcNow&&(x.ValidUntil==null||x.ValidUntil>clock.UtcNow)).Select(x=>(decimal?)x.Rate).SingleOrDefaultAsync(ct) ?? throw new InvalidOperationException("No applicable VAT rate.");
    // Every amount on the sale line is a sum over that line's pricing portions, computed by
    // PortionValues with the cart discount percent.
    var lineP=portions.Where(x=>x.CartLineId==line.Id).ToArray();var drs=lineP.Select(x=>PortionValues(x,cart.CartDiscountPercent)).ToArray();
    var saleLine=new SaleLine(sale,line,product,vat,drs.Sum(x=>x.Base),drs.Sum(x=>x.LineDiscount),drs.Sum(x=>x.Promotion),drs.Sum(x=>x.CartDiscount),drs.Sum(x=>x.Merchandise));
    saleLines.Add(saleLine);db.Add(saleLine);
foreach(var let in lineP)
     db.Add(new SalePricingPortion(saleLine,let,cart.CartDiscountPercent));
   }
   foreach(var line in genericLines)db.Add(new GenericSaleLine(sale,line,cart.CartDiscountPercent));
   db.Add(new SaleMutation(sale,c.OperationId,SaleMutationKind.SALE_CREATED,c.Actor,evidence:"Immutable Sale snapshot created"));
   // The sale is saved before the payment, so a failure injected afterwards can test a rollback
   // with only the sale written.
   await db.SaveChangesAsync(ct);
   await Hit(CheckoutFailurePoint.AFTER_SALE_PERSISTENCE,ct);
   var payment=new Payment(sale,c.Method,c.PaymentAmount,c.Currency,clock.UtcNow,c.PaymentReference);db.AddRange(payment,new SaleMutation(sale,c.OperationId,SaleMutationKind.PAYMENT_RECORDED,c.Actor,evidence:$"{c.Method}:{c.PaymentAmount}:{c.Currency}"));
   if(terminalSession!=null)db.Add(new CashSessionSettlementEffect(terminalSession,payment,c.Actor));
   await db.SaveChangesAsync(ct);
   await Hit(CheckoutFailurePoint.AFTER_PAYMENT_PERSISTENCE,ct);
   foreach(var item in consumed)
   {
    // The quantities before consumption are saved first so the promotion mutation can record the
    // change from before to after.
    var old=item.Reservation.ActiveQuantity;var before=item.Promotion.AvailableQuantity;
    item.Reservation.Consume();item.Promotion.Consume(old);
    // ChildOperation derives the same child id from the same operation and reservation, which
    // makes the mutation id repeatable on retry.
    db.Add(new PromotionMutation(item.Promotion,ChildOperation(c.OperationId,item.Reservation.Id),PromotionMutationKind.CONSUME,item.Reservation.Id,cart.Id,c.Actor,old,before,item.Promotion.AvailableQuantity,evidence:$"Consumed atomically by Sale {sale.Id}"));
   }
   if(consumed.Count>0)db.Add(new SaleMutation(sale,c.OperationId,SaleMutationKind.PROMOTION_CONSUMED,c.Actor,evidence:$"Reservations:{consumed.Count}"));
   await db.SaveChangesAsync(ct);
   await Hit(CheckoutFailurePoint.AFTER_PROMOTION_CONSUME,ct);
   // The store's timezone id, held in the variable named country, turns the current instant into
   // the store's local date for the lot effects. An unknown id makes FindSystemTimeZoneById throw.
   var country=await db.Stores.Where(x=>x.Id==c.StoreId).Select(x=>x.Timezone).SingleAsync(ct);var localSaleDate=TimeZoneInfo.ConvertTime(clock.UtcNow,TimeZoneInfo.FindSystemTimeZoneById(country)).Date;var board=DateOnly.FromDateTime(localSaleDate);
   // Lines go in product-then-id order. The covered quantity is min(quantity, max(opening, 0)),
   // and the uncovered rest is recorded as a shortage. Opening 3 with quantity 5 covers 3 and
   // leaves a shortage of 2. Opening -1 covers 0 and leaves a shortage of 5. The shortage keeps
   // both the opening balance and the balance after the movement.
   var shortages=new List<InventoryShortage>();var movementOrLotApplied=false;foreach(var l in saleLines.OrderBy(x=>x.ProductId).ThenBy(x=>x.Id))if(modes[l.ProductId].Mode!=InventoryTrackingMode.NOT_TRACKED){var balance=locks[l.ProductId];var opening=balance.Quantity;var alloc=Math.Min(l.Quantity,Math.Max(opening,0m));db.Add(InventoryCoordinator.ApplyPhysicalPosSale(balance,InventoryMovementType.SALE_OUT,l.Quantity,InventoryOrigin.ONLINE_POS,InventorySourceType.SALE_LINE,l.Id,sale.Id,c.OperationId,sale.Reference,c.Actor,sale.OccurredAt,l.ProductId,c.TerminalId,$"CartLine:{l.CartLineId}"));var allocations=await LotCoordinator.AllocateOutAsync(db,c.TenantId,c.StoreId,l.ProductId,l.Quantity,lotPolicies[l.ProductId],balance,LotEffectType.SALE_OUT,LotEffectSourceType.SALE_LINE,l.Id,l.Id,c.OperationId,c.Actor,sale.OccurredAt,board,ct,true);movementOrLotApplied|=allocations.Count>0;var shortage=l.Quantity-alloc;if(shortage>0){var src=new InventoryShortage(balance,InventorySourceType.SALE_LINE,l.Id,sale.Id,c.OperationId,l.Quantity,l.Quantity,shortage,sale.Reference,c.Actor,sale.OccurredAt,opening,balance.Quantity);shortages.Add(src);db.Add(src);}}
     // Inventory writes are authorized only when some product was stock-checked, and lot writes
     // only when an allocation happened. Both happen before the save that persists those writes.
     if(stockCheckedProducts.Length>0)await InventoryCoordinator.AuthorizeWrite(db,ct);
   if(movementOrLotApplied)await LotCoordinator.AuthorizeWrite(db,ct);
   await db.SaveChangesAsync(ct);
   await Hit(CheckoutFailurePoint.AFTER_INVENTORY_MOVEMENT,ct);
   await Hit(CheckoutFailurePoint.AFTER_LOT_EFFECT,ct);
   // The conversion mutations are written last, after stock, so conversion evidence exists only
   // when every earlier step has been saved.
   db.AddRange(new CartMutation(cart,c.OperationId,CartMutationKind.CONVERTED,null,evidence:$"Sale:{sale.Id}"),new SaleMutation(sale,c.OperationId,SaleMutationKind.CART_CONVERTED,c.Actor,evidence:"Cart converted atomically"));
   await db.SaveChangesAsync(ct);
   await Hit(CheckoutFailurePoint.AFTER_CART_CONVERSION,ct);
   // An ambient transaction is left open here, so its owner decides whether the sale commits.
   if(ownsTransaction)await tx!.CommitAsync(ct);
   return new(sale,false,shortages);
  }
  finally
  {
   if(tx!=null)await tx.DisposeAsync();
  }
 }
 /// <summary>
 /// Only portions of active lines take part, along with the pricing inputs of the generic lines.
 /// The rounding rule is looked up by the tenant's country and the cart's currency.
 /// </summary>
 async Task<CartTotals> Calculate(Cart cart,PaymentMethod method,CancellationToken ct){var lines=await db.CartLines.Where(x=>x.CartId==cart.Id&&x.Status==RecordStatus.ACTIVE).ToDictionaryAsync(x=>x.Id,ct);var portions=await db.CartPricingPortions.Where(x=>x.CartId==cart.Id).ToListAsync(ct);var input=portions.Where(x=>lines.ContainsKey(x.CartLineId)).Select(x=>{var line=lines[x.CartLineId];return new CartPricingLineInput(x.Quantity,x.BaseUnitPriceBrutto,x.AppliedUnitPriceBrutto,x.ExclusiveDiscountSource,line.DrsFeeSnapshot,line.DrsQuantityPerMerchandiseUnit);}).ToList();input.AddRange(await EfGenericSaleService.PricingInputsAsync(db,cart.Id,ct));decimal? increment=null;int places=0;var country=await db.Tenants.Where(x=>x.Id==cart.TenantId).Select(x=>x.Country).SingleAsync(ct);
  // Cash can use an ALL_PAYMENTS rule or a CASH_ONLY rule, with ALL_PAYMENTS ranked first.
  // Non-cash payments can use only an ALL_PAYMENTS rule.
  var rounding=await db.PaymentRoundingRules.Where(x=>x.Market==country&&x.Currency==cart.Currency&&x.Status==RecordStatus.ACTIVE&&(x.Applicability==RoundingApplicability.ALL_PAYMENTS||(method==PaymentMethod.CASH&&x.Applicability==RoundingApplicability.CASH_ONLY))).OrderByDescending(x=>x.Applicability==RoundingApplicability.ALL_PAYMENTS).FirstOrDefaultAsync(ct);
  // With no matching rule, the increment stays null and places stays 0.
  if(rounding!=null){increment=rounding.Increment;places=rounding.DecimalPlaces;}
  return CartPricingCalculator.Calculate(new(cart.Currency,cart.CartDiscountPercent,input,method==PaymentMethod.CASH?SettlementKind.CASH:SettlementKind.NON_CASH,increment,places));}
/// <summary>
/// Each portion contributes to exactly one discount bucket chosen by its exclusive source.
/// A portion with no discount of its own takes the cart percent of the applied amount: applied 20.00 at 10% gives a cart
/// discount of 2.00 and merchandise 18.00.
/// </summary>
internal static(decimal Base,decimal LineDiscount,decimal Promotion,decimal CartDiscount,decimal Merchandise)PortionValues(CartPricingPortion x,decimal? cartPercent){var b=x.BaseUnitPriceBrutto*x.Quantity;var a=x.AppliedUnitPriceBrutto*x.Quantity;var lineDiscount=x.ExclusiveDiscountSource==CartDiscountSource.LINE?b-a:0m;var promotion=x.ExclusiveDiscountSource==CartDiscountSource.PROMOTION||x.ExclusiveDiscountSource==CartDiscountSource.MANUAL_AKCIO?b-a:0m;var cart=x.ExclusiveDiscountSource==CartDiscountSource.NONE&&cartPercent is {} p?a*p/100:0m;return(b,lineDiscount,promotion,cart,a-cart);}
 /// <summary>
 /// Each line needs at least one portion, and the portion quantities must add up to the line
 /// quantity. A line of 3 passes with portions of 2 and 1 but fails with a single portion of 2.
 /// Each discount source must carry only its own evidence.
 /// </summary>
 static void ValidatePortions(IReadOnlyCollection<CartLine> lines,IReadOnlyCollection<CartPricingPortion> portions){foreach(var line in lines){var p=portions.Where(x=>x.CartLineId==line.Id).ToArray();if(p.Length==0||p.Sum(x=>x.Quantity)!=line.Quantity)throw new InvalidOperationException("Cart pricing portions do not reconcile.");foreach(var x in p){switch(x.ExclusiveDiscountSource)
  {
   case CartDiscountSource.LINE when x.DiscountPercent is null||x.PromotionId is not null:
   // A promotion portion needs both a promotion and a reservation, and no percent. A manual
   // portion needs a promotion but no reservation is checked.
   case CartDiscountSource.PROMOTION when x.DiscountPercent is not null||x.PromotionId is null||x.PromotionReservationId is null:
   case CartDiscountSource.MANUAL_AKCIO when x.DiscountPercent is not null||x.PromotionId is null:
   case CartDiscountSource.NONE when x.DiscountPercent is not null||x.PromotionId is not null||x.PromotionReservationId is not null:
    throw new InvalidOperationException("Discount stacking/evidence violation.");
  }}}}
 /// <summary>
 /// All ten totals and the currency must be exactly equal, with no tolerance.
 /// </summary>
 static bool Same(CartTotals x,Cart c)=>x.Currency==c.Currency&&x.BaseMerchandise==c.BaseMerchandiseTotal&&x.LineDiscount==c.LineDiscountTotal&&x.PromotionDiscount==c.PromotionDiscountTotal&&x.CartDiscount==c.CartDiscountTotal&&x.MerchandisePayable==c.MerchandisePayableTotal&&x.Drs==c.DrsTotal&&x.Calculated==c.CalculatedTotal&&x.RoundingAdjustment==c.RoundingAdjustment&&x.FinalPayable==c.FinalPayableTotal;
 /// <summary>
 /// The insert creates the store's sequence row only if none exists. The row is then locked, and
 /// the number from Next is formatted as "S-", the first eight hex digits of the store id, a dash
 /// and ten zero-padded digits.
 /// </summary>
 async Task<string> NextReference(Guid tenantId,Guid storeId,CancellationToken ct){var seed=Guid.CreateVersion7();await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO jallavan.sale_number_sequences(id,tenant_id,store_id,last_value,created_at,updated_at) VALUES({seed},{tenantId},{storeId},0,{clock.UtcNow},{clock.UtcNow}) ON CONFLICT (tenant_id,store_id) DO NOTHING",ct);var s=await db.SaleNumberSequences.FromSqlInterpolated($"SELECT * FROM jallavan.sale_number_sequences WHERE tenant_id={tenantId} AND store_id={storeId} FOR UPDATE").SingleAsync(ct);return $"S-{storeId:N}"[..10]+$"-{s.Next():D10}";}
 /// <summary>
 /// The SALE change that the devices act on, added where a sale is committed (the online checkout and an
 /// accepted offline push) once its stock movements are saved: the sale's receipt, payment and total, whether
 /// its stock fell short, the store's stock of its products after it (InventoryAnchors) and, for a pushed
 /// sale, the till's package (SalePackage) that the other tills of the store import.
 /// </summary>
 public static async Task<CentralSyncChange> SaleChangeAsync(FoundationDbContext db,Sale sale,Guid paymentId,Guid receiptId,bool inventoryConflict,string? package,DateTimeOffset at,Guid deviceId,string dependencies="[]",int contractVersion=1,CancellationToken ct=default){
  // Each product sold appears once, however many lines it has.
  var products=await db.SaleLines.Where(x=>x.SaleId==sale.Id).Select(x=>x.ProductId).Distinct().ToListAsync(ct);
  // The anchors are the store's balances after the sale's movements, ordered by product, each with
  // its balance version.
  var anchors=await db.InventoryBalances.AsNoTracking().Where(x=>x.StoreId==sale.StoreId&&products.Contains(x.ProductId)).OrderBy(x=>x.ProductId).Select(x=>new{x.ProductId,x.Quantity,InventoryProjectionVersion=x.Version}).ToListAsync(ct);
  // The package string is parsed, so it is embedded as JSON rather than as a quoted string, and
  // text that is not valid JSON throws.
  var payload=JsonSerializer.Serialize(new{SaleId=sale.Id,ReceiptId=receiptId,PaymentId=paymentId,sale.FinalPayableTotal,sale.Currency,InventoryConflict=inventoryConflict,InventoryAnchors=anchors,SalePackage=package is null?(JsonElement?)null:JsonSerializer.Deserialize<JsonElement>(package)});
  return new(sale.TenantId,"SALE",sale.Id,1,payload,at,sale.OperationId,sale.StoreId,sale.TerminalId,deviceId,sale.OccurredAt,dependencies,contractVersion);}
 /// <summary>
 /// The FOR UPDATE lock on the cart row is held until the surrounding transaction ends.
 /// </summary>
 Task Hit(CheckoutFailurePoint point,CancellationToken ct)=>failures?.HitAsync(point,ct)??Task.CompletedTask;Task<Cart> LockCart(Guid id,CancellationToken ct)=>db.Carts.FromSqlInterpolated($"SELECT * FROM jallavan.carts WHERE id={id} FOR UPDATE").SingleAsync(ct);
 /// <summary>
 /// A replayed operation must point to the same cart, store and terminal, or it is rejected as an
 /// access error.
 /// </summary>
 static void ValidateReplayScope(Sale sale,FinalizeSaleCommand c){if(sale.CartId!=c.CartId||sale.StoreId!=c.StoreId||sale.TerminalId!=c.TerminalId)throw new UnauthorizedAccessException("Checkout operation belongs to another Sale context.");}
 /// <summary>
 /// The child id is the first 16 bytes of SHA-256 over the root id followed by the entity id. An
 /// empty tenant id, or one that does not match the context's tenant, is rejected. A version
 /// mismatch raises a concurrency exception.
 /// </summary>
 static Guid ChildOperation(Guid root,Guid entity){Span<byte> b=stackalloc byte[32];root.TryWriteBytes(b[..16]);entity.TryWriteBytes(b[16..]);return new Guid(SHA256.HashData(b)[..16]);}void Scope(Guid id){if(id==Guid.Empty||db.TenantId!=id)throw new UnauthorizedAccessException("Tenant scope mismatch.");}static void Version(long actual,long expected){if(actual!=expected)throw new DbUpdateConcurrencyException("Stale Cart command; reload required.");}static void ValidateScope(Cart cart,Guid store,Guid terminal){if(cart.StoreId!=store||cart.TerminalId!=terminal)throw new UnauthorizedAccessException("Checkout scope mismatch.");}
}
