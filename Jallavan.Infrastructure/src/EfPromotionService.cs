/*
 * Runs limited-quantity product promotions and the cart reservations that draw on their quota,
 * with Entity Framework Core over PostgreSQL. Every public operation first checks the tenant
 * scope, then opens its own transaction. It takes row locks with SELECT … FOR UPDATE, or an
 * advisory lock for the store/product window, before reading any state it changes. Each change to
 * a promotion or reservation writes a PromotionMutation audit row keyed by an operation id, and
 * repeated operation ids are answered from those rows. Cart pricing portions are split or merged
 * as quota is reserved or returned, and cart totals are recalculated inside the same transaction.
 */
namespace Jallavan.Infrastructure;
using System.Data;using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Jallavan.Application;
using Jallavan.Domain;
public sealed class EfPromotionService
{
    private readonly FoundationDbContext _db;
    private readonly IClock _clock;
    public EfPromotionService(FoundationDbContext db,IClock clock){_db=db;_clock=clock;}
    /// <summary>
    /// Takes the window advisory lock before the overlap check, so two concurrent creates for the
    /// same tenant, store and product cannot both pass the check. The audit row starts with zero
    /// before and quota after. A promo price at or above the product's base gross price is only
    /// noted in the audit text; creation is not blocked.
    /// </summary>
    public async Task<LimitedProductPromotion> CreateAsync(Guid tenantId,Guid storeId,Guid productId,decimal promoPrice,decimal quota,DateTimeOffset from,DateTimeOffset until,TimeSpan lifetime,Guid operationId,string actor="manager",PlatformRole actorRole=PlatformRole.MANAGER,CancellationToken ct=default)
    {
        Scope(tenantId);Manager(actorRole);using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        await LockPromotionWindow(tenantId,storeId,productId,ct);await EnsureNoOverlap(storeId,productId,from,until,null,ct);
        var t=await _db.Tenants.SingleAsync(x=>x.Id==tenantId,ct);var s=await _db.Stores.SingleAsync(x=>x.Id==storeId,ct);var b=await _db.Products.SingleAsync(x=>x.Id==productId,ct);
        var p=new LimitedProductPromotion(t,s,b,promoPrice,quota,from,until,lifetime);
        _db.AddRange(p,new PromotionMutation(p,operationId,PromotionMutationKind.CREATED,null,null,actor,0,quota,quota,promoPrice>=b.BaseSellingPriceBrutto?"commercial-warning: promo >= base":"created"));
        await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return p;
    }
    /// <summary>
    /// Locks the promotion row, then the window, and re-checks overlap while excluding this
    /// promotion. This uses the default isolation level, unlike the other methods. The audit row
    /// records available quantity before and after Activate.
    /// </summary>
    public async Task ActivateAsync(Guid tenantId,Guid promotionId,Guid operationId,long expectedVersion,string actor="manager",PlatformRole actorRole=PlatformRole.MANAGER,CancellationToken ct=default){Scope(tenantId);Manager(actorRole);using var tx=await _db.Database.BeginTransactionAsync(ct);var p=await LockPromotion(promotionId,ct);await LockPromotionWindow(tenantId,p.StoreId,p.ProductId,ct);await EnsureNoOverlap(p.StoreId,p.ProductId,p.ValidFrom,p.ValidUntil,p.Id,ct);Version(p.DefinitionVersion,expectedVersion);var a=p.AvailableQuantity;p.Activate(_clock.UtcNow);_db.Add(new PromotionMutation(p,operationId,PromotionMutationKind.ACTIVATED,null,null,actor,0,a,p.AvailableQuantity,"activated"));await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);}
    /// <summary>
    /// Reservations already made stay in place; only the promotion state and its audit row change.
    /// </summary>
    public async Task PauseAsync(Guid tenantId,Guid promotionId,Guid operationId,long expectedVersion,string actor="manager",PlatformRole actorRole=PlatformRole.MANAGER,CancellationToken ct=default){Scope(tenantId);Manager(actorRole);using var tx=await _db.Database.BeginTransactionAsync(ct);var p=await LockPromotion(promotionId,ct);Version(p.DefinitionVersion,expectedVersion);p.Pause();_db.Add(new PromotionMutation(p,operationId,PromotionMutationKind.PAUSED,null,null,actor,0,p.AvailableQuantity,p.AvailableQuantity,"paused; active reservations preserved"));await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);}
    public async Task EndAsync(Guid tenantId,Guid promotionId,Guid operationId,long expectedVersion,string actor="manager",PlatformRole actorRole=PlatformRole.MANAGER,CancellationToken ct=default){Scope(tenantId);Manager(actorRole);using var tx=await _db.Database.BeginTransactionAsync(ct);var p=await LockPromotion(promotionId,ct);Version(p.DefinitionVersion,expectedVersion);p.End();_db.Add(new PromotionMutation(p,operationId,PromotionMutationKind.ENDED,null,null,actor,0,p.AvailableQuantity,p.AvailableQuantity,"ended; active reservations preserved"));await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);}
    public async Task<PromotionReservationResult> ReserveAsync(PromotionReserveCommand c,CancellationToken ct=default)
    {
        // When the command lacks authoritative access, it returns a result with nothing granted
        // and the full request unmet, and no transaction is opened.
        Scope(c.TenantId);if(!c.AuthoritativeAccess)return new(null,0,c.RequestedQuantity,false);
        using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        // A replay with the same operation id returns the stored reservation. The unmet part is
        // derived, e.g. request 5 against a stored 3 gives 2, and the last flag is true only on
        // this path.
        var existing=await _db.PromotionReservations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(existing is not null)return new(existing.Id,existing.Quantity,c.RequestedQuantity-existing.Quantity,true);
        // An operation id already recorded on some other promotion mutation is refused rather than
        // reused.
        if(await _db.PromotionMutations.AnyAsync(x=>x.OperationId==c.OperationId,ct))throw new InvalidOperationException("Operation ID already used.");
        // Locks the cart before the promotion; Transition and ExpireDueAsync lock in the opposite
        // order, promotion then cart.
        var cart=await LockCart(c.CartId,ct);Version(cart.Version,c.ExpectedCartVersion);cart.EnsureActive();
        var p=await LockPromotion(c.PromotionId,ct);Version(p.DefinitionVersion,c.ExpectedPromotionVersion);
        var line=await _db.CartLines.SingleAsync(x=>x.Id==c.CartLineId&&x.CartId==cart.Id&&x.Status==RecordStatus.ACTIVE,ct);
        if(p.StoreId!=cart.StoreId||p.ProductId!=line.ProductId||p.TenantId!=cart.TenantId||p.Currency!=cart.Currency)throw new InvalidOperationException("Promotion scope mismatch.");
        // The normal portion is the line's only pricing portion that has no exclusive discount;
        // SingleAsync fails if there is none or more than one.
        var normal=await _db.CartPricingPortions.SingleAsync(x=>x.CartLineId==line.Id&&x.ExclusiveDiscountSource==CartDiscountSource.NONE,ct);
        // Valid requests run from above zero up to the quantity still priced normally, so a line
        // cannot reserve more than it holds unpromoted.
        if(c.RequestedQuantity<=0||c.RequestedQuantity>normal.Quantity)throw new ArgumentOutOfRangeException(nameof(c.RequestedQuantity));
        var before=p.AvailableQuantity;var granted=p.Reserve(c.RequestedQuantity,_clock.UtcNow);
        // Nothing granted: the commit runs without SaveChanges, so tracked changes are not
        // written, and the row locks are released.
        if(granted==0){await tx.CommitAsync(ct);return new(null,0,c.RequestedQuantity,false);}
        CartPricingPortion promo;
        // A full grant turns the normal portion into the promo portion. A partial grant splits it:
        // with normal 5 and granted 3, normal shrinks to 2 and a new portion of 3 is added.
        if(granted==normal.Quantity){promo=normal;}else{normal.Resize(normal.Quantity-granted);promo=new CartPricingPortion(line,granted);_db.Add(promo);}
        // The reservation and the portion are tied through r.Id. The audit kind is PARTIAL_RESERVE
        // when fewer units were granted than requested.
        var r=new PromotionReservation(p,cart,line,promo,granted,c.OperationId,_clock.UtcNow);promo.ApplyPromotion(p,r.Id);_db.Add(r);_db.Add(new PromotionMutation(p,c.OperationId,granted<c.RequestedQuantity?PromotionMutationKind.PARTIAL_RESERVE:PromotionMutationKind.RESERVE,r.Id,cart.Id,c.Actor,granted,before,p.AvailableQuantity,$"requested:{c.RequestedQuantity}"));
        await Recalculate(cart,ct);await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return new(r.Id,granted,c.RequestedQuantity-granted,false);
    }
    /// <summary>
    /// Partial release is allowed for any quantity above zero up to the active quantity. Released
    /// units go back to both the promotion and the line's normal portion, and totals are
    /// recalculated.
    /// </summary>
    public Task<PromotionReservation> ReleaseAsync(Guid tenantId,Guid reservationId,decimal quantity,Guid operationId,string actor="system",CancellationToken ct=default)=>Transition(tenantId,reservationId,operationId,PromotionMutationKind.RELEASE,actor,async(p,r,promo,cart)=>{if(quantity<=0||quantity>r.ActiveQuantity)throw new InvalidOperationException("Invalid release quantity.");r.Release(quantity);p.Release(quantity);await RestoreNormal(promo,quantity,ct);await Recalculate(cart,ct);return quantity;},ct);
    /// <summary>
    /// Consumes the whole active quantity. Unlike release, it neither restores a normal portion nor
    /// recalculates the cart.
    /// </summary>
    public Task<PromotionReservation> ConsumeAsync(Guid tenantId,Guid reservationId,Guid operationId,string actor="sales-boundary",CancellationToken ct=default)=>Transition(tenantId,reservationId,operationId,PromotionMutationKind.CONSUME,actor,(p,r,promo,cart)=>{var q=r.ActiveQuantity;r.Consume();p.Consume(q);return Task.FromResult(q);},ct);
    public async Task<Cart> RemovePromotedLineAsync(Guid tenantId,Guid cartId,Guid lineId,Guid operationId,long expectedCartVersion,string actor="operator",CancellationToken ct=default)
    {
        Scope(tenantId);using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        // A repeated operation id returns the cart as stored, without locking it or checking its
        // version.
        if(await _db.CartMutations.AsNoTracking().AnyAsync(x=>x.CartId==cartId&&x.OperationId==operationId,ct))return await _db.Carts.SingleAsync(x=>x.Id==cartId,ct);
        var cart=await LockCart(cartId,ct);Version(cart.Version,expectedCartVersion);cart.EnsureActive();
        var line=await _db.CartLines.SingleAsync(x=>x.Id==lineId&&x.CartId==cartId&&x.Status==RecordStatus.ACTIVE,ct);
        // Reservations on the line are released before the line is removed, each with a derived
        // child operation id so its audit row stays unique.
        await ReleaseActiveReservations(cart,lineId,operationId,actor,ct);line.Remove();_db.Add(new CartMutation(cart,operationId,CartMutationKind.PRODUCT_REMOVED,lineId,"Promotion reservations released; Product removed"));
        await Recalculate(cart,ct);await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return cart;
    }
    public async Task<Cart> AbandonCartAsync(Guid tenantId,Guid cartId,Guid operationId,long expectedCartVersion,string actor="operator",CancellationToken ct=default)
    {
        Scope(tenantId);using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        if(await _db.CartMutations.AsNoTracking().AnyAsync(x=>x.CartId==cartId&&x.OperationId==operationId,ct))return await _db.Carts.SingleAsync(x=>x.Id==cartId,ct);
        // Unlike line removal, there is no EnsureActive check before abandoning.
        var cart=await LockCart(cartId,ct);Version(cart.Version,expectedCartVersion);
        await ReleaseActiveReservations(cart,null,operationId,actor,ct);cart.Abandon();_db.Add(new CartMutation(cart,operationId,CartMutationKind.ABANDONED,null,"Promotion reservations released; Cart abandoned"));
        await Recalculate(cart,ct);await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return cart;
    }
    public async Task<int> ExpireDueAsync(Guid tenantId,string actor="expiry-service",CancellationToken ct=default)
    {
        // Ids are collected without locks at one clock reading. Each id is then handled in its own
        // transaction, so a failure stops the loop but leaves earlier expiries committed. The
        // return value counts only reservations actually expired.
        Scope(tenantId);var ids=await _db.PromotionReservations.AsNoTracking().Where(x=>x.Status==PromotionReservationStatus.ACTIVE&&x.ExpiresAt<=_clock.UtcNow).Select(x=>x.Id).ToListAsync(ct);int n=0;
        foreach(var id in ids){
            // Clearing the tracker keeps entities from the previous iteration out of this
            // transaction's SaveChanges and Recalculate.
            _db.ChangeTracker.Clear();
            using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
            var r=await _db.PromotionReservations.FromSqlInterpolated($"SELECT * FROM jallavan.promotion_reservations WHERE id={id} FOR UPDATE").SingleAsync(ct);
            // Between the id query and the lock, the reservation may have been released or
            // consumed; if so, it is skipped.
            if(r.Status!=PromotionReservationStatus.ACTIVE){await tx.CommitAsync(ct);continue;}
            var p=await LockPromotion(r.PromotionId,ct);
            var cart=await LockCart(r.CartId,ct);
            var promo=await _db.CartPricingPortions.SingleAsync(x=>x.Id==r.PricingPortionId,ct);
            var q=r.ActiveQuantity;var before=p.AvailableQuantity;
            r.Expire(_clock.UtcNow);p.Release(q);await RestoreNormal(promo,q,ct);
            cart.MarkPromotionReservationExpired();
            // No caller operation id exists here, so a new time-ordered Guid is generated for the
            // audit row.
            _db.Add(new PromotionMutation(p,Guid.CreateVersion7(),PromotionMutationKind.EXPIRE,r.Id,cart.Id,actor,q,before,p.AvailableQuantity,"reservation expired"));
            await Recalculate(cart,ct);await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);n++;
        }
        return n;
    }
    public async Task EditAsync(Guid tenantId,Guid promotionId,decimal price,decimal quota,DateTimeOffset from,DateTimeOffset until,Guid operationId,long expectedVersion,string actor="manager",PlatformRole actorRole=PlatformRole.MANAGER,CancellationToken ct=default)
    {
        Scope(tenantId);Manager(actorRole);using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        var p=await LockPromotion(promotionId,ct);
        await LockPromotionWindow(tenantId,p.StoreId,p.ProductId,ct);
        await EnsureNoOverlap(p.StoreId,p.ProductId,from,until,p.Id,ct);Version(p.DefinitionVersion,expectedVersion);var before=p.AvailableQuantity;
        // When the domain rejects the edit, a QUOTA_EDIT_REJECTED row is saved and committed
        // before the original exception is rethrown, so the rejection stays recorded.
        try{p.Edit(price,quota,from,until);}catch{_db.Add(new PromotionMutation(p,operationId,PromotionMutationKind.QUOTA_EDIT_REJECTED,null,null,actor,quota,before,before,"unsafe edit rejected"));await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);throw;}
        _db.Add(new PromotionMutation(p,operationId,PromotionMutationKind.CHANGED,null,null,actor,quota,before,p.AvailableQuantity,"future reservations use new snapshot"));await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);
    }
    /// <summary>
    /// Shared body for release and consume. It checks idempotency, locks reservation, promotion and
    /// cart in that order, runs the action, and writes one audit row whose quantity is the action's
    /// return value.
    /// </summary>
    private async Task<PromotionReservation> Transition(Guid tenantId,Guid reservationId,Guid operationId,PromotionMutationKind kind,string actor,Func<LimitedProductPromotion,PromotionReservation,CartPricingPortion,Cart,Task<decimal>> action,CancellationToken ct)
    {
        Scope(tenantId);using var tx=await _db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        var existing=await _db.PromotionMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==operationId,ct);
        // A replayed operation id returns the reservation's current state only if it matches the
        // same reservation; otherwise it is refused.
        if(existing is not null){if(existing.ReservationId!=reservationId)throw new InvalidOperationException("Operation ID already used.");return await _db.PromotionReservations.SingleAsync(x=>x.Id==reservationId,ct);}
        var r=await _db.PromotionReservations.FromSqlInterpolated($"SELECT * FROM jallavan.promotion_reservations WHERE id={reservationId} FOR UPDATE").SingleAsync(ct);
        if(r.Status!=PromotionReservationStatus.ACTIVE)throw new InvalidOperationException("Reservation is not active.");
        var p=await LockPromotion(r.PromotionId,ct);var cart=await LockCart(r.CartId,ct);var promo=await _db.CartPricingPortions.SingleAsync(x=>x.Id==r.PricingPortionId,ct);
        var before=p.AvailableQuantity;var qty=await action(p,r,promo,cart);
        _db.Add(new PromotionMutation(p,operationId,kind,r.Id,cart.Id,actor,qty,before,p.AvailableQuantity,kind.ToString()));await _db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return r;
    }
    private async Task ReleaseActiveReservations(Cart cart,Guid? lineId,Guid rootOperation,string actor,CancellationToken ct)
    {
        // Ordering ids makes concurrent bulk releases lock reservation rows in the same sequence.
        // A null lineId selects every active reservation in the cart.
        var ids=await _db.PromotionReservations.AsNoTracking().Where(x=>x.CartId==cart.Id&&x.Status==PromotionReservationStatus.ACTIVE&&(lineId==null||x.CartLineId==lineId)).OrderBy(x=>x.Id).Select(x=>x.Id).ToListAsync(ct);
        // Reservations no longer active after locking are skipped. ChildOperation(rootOperation,
        // id) yields the same id on a retry of the same root operation.
        foreach(var id in ids){var r=await _db.PromotionReservations.FromSqlInterpolated($"SELECT * FROM jallavan.promotion_reservations WHERE id={id} FOR UPDATE").SingleAsync(ct);if(r.Status!=PromotionReservationStatus.ACTIVE)continue;var p=await LockPromotion(r.PromotionId,ct);var promo=await _db.CartPricingPortions.SingleAsync(x=>x.Id==r.PricingPortionId,ct);var q=r.ActiveQuantity;var before=p.AvailableQuantity;r.Release(q);p.Release(q);await RestoreNormal(promo,q,ct);_db.Add(new PromotionMutation(p,ChildOperation(rootOperation,id),PromotionMutationKind.RELEASE,r.Id,cart.Id,actor,q,before,p.AvailableQuantity,lineId==null?"Cart abandoned":"Product removed"));}
    }
    /// <summary>
    /// Moves quantity from a promo portion back to the line's normal portion, creating that portion
    /// if absent. With promo 3 and release 1, normal grows by 1 and promo drops to 2; releasing all
    /// 3 deletes the promo portion.
    /// </summary>
    private async Task RestoreNormal(CartPricingPortion promo,decimal quantity,CancellationToken ct)
    {
        var normal=await _db.CartPricingPortions.SingleOrDefaultAsync(x=>x.CartLineId==promo.CartLineId&&x.ExclusiveDiscountSource==CartDiscountSource.NONE,ct);
        if(normal is null)_db.Add(new CartPricingPortion(await _db.CartLines.SingleAsync(x=>x.Id==promo.CartLineId,ct),quantity));
        else normal.Resize(normal.Quantity+quantity);
        if(quantity==promo.Quantity)_db.Remove(promo);else promo.Resize(promo.Quantity-quantity);
    }
    private async Task Recalculate(Cart cart,CancellationToken ct)
    {
        // The database query misses portions added or resized in this unit of work, so tracked,
        // non-deleted portions for the cart are merged in next.
        var lines=await _db.CartLines.Where(x=>x.CartId==cart.Id&&x.Status==RecordStatus.ACTIVE).ToDictionaryAsync(x=>x.Id,ct);var portions=await _db.CartPricingPortions.Where(x=>x.CartId==cart.Id).ToListAsync(ct);
        foreach(var e in _db.ChangeTracker.Entries<CartPricingPortion>().Where(x=>x.Entity.CartId==cart.Id&&x.State!=EntityState.Deleted))if(!portions.Any(y=>y.Id==e.Entity.Id))portions.Add(e.Entity);
        // Only portions of active lines that are not marked for deletion are priced, each with its
        // line's DRS fee snapshot and units per merchandise unit.
        var inputs=portions.Where(x=>lines.ContainsKey(x.CartLineId)&&_db.Entry(x).State!=EntityState.Deleted).Select(x=>{var line=lines[x.CartLineId];return new CartPricingLineInput(x.Quantity,x.BaseUnitPriceBrutto,x.AppliedUnitPriceBrutto,x.ExclusiveDiscountSource,line.DrsFeeSnapshot,line.DrsQuantityPerMerchandiseUnit);}).ToArray();
        // Totals are always computed with the NON_CASH settlement kind.
        cart.SetTotals(CartPricingCalculator.Calculate(new(cart.Currency,cart.CartDiscountPercent,inputs,SettlementKind.NON_CASH)));
    }
    private Task<LimitedProductPromotion> LockPromotion(Guid id,CancellationToken ct)=>_db.Promotions.FromSqlInterpolated($"SELECT * FROM jallavan.promotions WHERE id={id} FOR UPDATE").SingleAsync(ct);
    /// <summary>
    /// The transaction-scoped advisory lock is held until commit or rollback. Its key hashes the
    /// tenant, store and product text, so it serialises window checks for that exact combination.
    /// </summary>
    private Task LockPromotionWindow(Guid tenant,Guid storeId,Guid productId,CancellationToken ct)
    {
        var key=tenant+":"+storeId+":"+productId;
        return _db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({key}, 0))",ct);
    }
    private async Task EnsureNoOverlap(Guid storeId,Guid productId,DateTimeOffset from,DateTimeOffset until,Guid? excludedId,CancellationToken ct)
    {
        // Windows are treated as half-open. Existing [10,20) and new [20,30) give 20<30 true but
        // 20>20 false, so touching windows do not overlap.
        if(await _db.Promotions.AsNoTracking().AnyAsync(x=>x.StoreId==storeId&&x.ProductId==productId&&x.Status!=PromotionStatus.ENDED&&x.Status!=PromotionStatus.ENDED&&(excludedId==null||x.Id!=excludedId.Value)&&x.ValidFrom<until&&x.ValidUntil>from,ct))throw new InvalidOperationException("PROMOTION_WINDOW_OVERLAP");
    }
    private Task<Cart> LockCart(Guid id,CancellationToken ct)=>_db.Carts.FromSqlInterpolated($"SELECT * FROM jallavan.carts WHERE id={id} FOR UPDATE").SingleAsync(ct);
    /// <summary>
    /// Hashes the 32 bytes of root and entity ids with SHA-256 and keeps the first 16, giving a
    /// stable id for each pair.
    /// </summary>
    private static Guid ChildOperation(Guid root,Guid entity){Span<byte>s=stackalloc byte[32];root.TryWriteBytes(s[..16]);entity.TryWriteBytes(s[16..]);return new Guid(SHA256.HashData(s)[..16]);}
    /// <summary>
    /// Rejects an empty tenant id or one that differs from the tenant the context is bound to.
    /// </summary>
    private void Scope(Guid id){if(id==Guid.Empty||_db.TenantId!=id)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
    /// <summary>
    /// Relies on enum ordering: any role value below MANAGER is refused.
    /// </summary>
    private static void Manager(PlatformRole role){if(role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager role required.");}
    /// <summary>
    /// Optimistic concurrency check: a caller's stale version raises the same exception type EF
    /// uses for concurrency conflicts.
    /// </summary>
    private static void Version(long a,long e){if(a!=e)throw new DbUpdateConcurrencyException("Stale version.");}
}
