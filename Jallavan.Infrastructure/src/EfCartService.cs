/*
 * Runs every cart command for one tenant on top of Entity Framework, keeping each cart's lines,
 * pricing portions and totals consistent. Each command except creation follows one pattern: check
 * the tenant scope, open a serializable transaction, and return the current cart unchanged if a
 * mutation with the same operation id already exists for it. After that it checks the expected
 * version, changes lines and portions, and logs a CartMutation. Recalculate then rebuilds the
 * totals from tracked and stored state, and a single SaveChanges runs before commit. Quantity
 * reductions also release promotion reservations under row locks.
 */
using System.Security.Cryptography;
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Storage;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfCartService(FoundationDbContext db)
{
    /// <summary>
    /// The tenant, store and terminal are each loaded with SingleAsync, so a missing id throws
    /// before anything is added. The cart and its CREATED mutation are persisted by one
    /// SaveChanges.
    /// </summary>
    public async Task<Cart> CreateAsync(CreateCartCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        var cart = new Cart(await db.Tenants.SingleAsync(x => x.Id == c.TenantId, ct), await db.Stores.SingleAsync(x => x.Id == c.StoreId, ct), await db.Terminals.SingleAsync(x => x.Id == c.TerminalId, ct), c.OperatorReference);
        db.AddRange(cart, new CartMutation(cart, c.OperationId, CartMutationKind.CREATED, null, "Cart created"));
        await db.SaveChangesAsync(ct); return cart;
    }

    public async Task<Cart> ScanAsync(ScanCartCommand c, CancellationToken ct = default) 
    {
        Scope(c.TenantId);
        
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        
        // Replay guard: if this operation id was already recorded for the cart, the scan is not
        // applied again and the cart is returned as it stands.
        if (await db.CartMutations.AsNoTracking().SingleOrDefaultAsync(x => x.CartId == c.CartId && x.OperationId == c.OperationId, ct) is not null)
            return await db.Carts.SingleAsync(x => x.Id == c.CartId && x.TenantId == c.TenantId, ct);
        
        var cart = await db.Carts.SingleAsync(x => x.Id == c.CartId && x.TenantId == c.TenantId, ct);
        Version(cart.Version, c.ExpectedCartVersion); 
        cart.EnsureActive();

        // SingleAsync requires exactly one active barcode with this value and throws when there
        // are none or several.
        var barcode = await db.Barcodes.SingleAsync(x => x.Value == c.Barcode && x.Status == RecordStatus.ACTIVE, ct);
        var product = await db.Products.SingleAsync(x => x.Id == barcode.ProductId, ct);
        // A merged-out product is redirected to its survivor. The survivor itself must have status
        // ACTIVE, or SingleAsync throws.
        if (product.Status == ProductStatus.MERGED && product.MergedIntoProductId is { } survivorId)
        {
            product = await db.Products.SingleAsync(x => x.Id == survivorId && x.Status == ProductStatus.ACTIVE, ct);
        }
        if (product.Status != ProductStatus.ACTIVE)
            throw new InvalidOperationException("Product is not sale eligible.");
        // Product and barcode must both belong to the cart's tenant; this is checked only after
        // redirection, so it also covers the survivor product.
        if (product.TenantId != cart.TenantId || barcode.TenantId != cart.TenantId) throw new UnauthorizedAccessException("Tenant scope mismatch.");

        var multiplier = barcode.Multiplier;
        var drsPerUnit = 0m;
        DrsConfiguration? drs = null;
        if (product.DrsState == DrsState.ON)
        {
            drs = await db.DrsConfigurations.SingleAsync(x => x.Id == product.DrsConfigurationId, ct);
            var country = (await db.Tenants.SingleAsync(x => x.Id == cart.TenantId, ct)).Country;
            // The DRS configuration must match the cart currency and the tenant country, be
            // active, and be valid now, with ValidFrom inclusive and ValidUntil exclusive.
            if (drs.Currency != cart.Currency || drs.Market != country || drs.Status != RecordStatus.ACTIVE || drs.ValidFrom > DateTimeOffset.UtcNow || (drs.ValidUntil.HasValue && drs.ValidUntil.Value <= DateTimeOffset.UtcNow))
                throw new InvalidOperationException("DRS configuration is not applicable.");
            // Validate that the multiplier produces a representable per-unit value
            var totalDrsPerBarcode = barcode.Multiplier * product.DrsQuantityPerMerchandiseUnit;
            // Example: multiplier 6 and 1 DRS unit per merchandise unit give 6 / 6 = 1, which
            // passes. A ratio such as 1/3 carries more than six decimals and is rejected by the
            // next check. A zero multiplier makes this division throw DivideByZeroException.
            drsPerUnit = totalDrsPerBarcode / multiplier;
            if (decimal.Round(drsPerUnit, 6) != drsPerUnit)
                throw new InvalidOperationException("DRS-to-merchandise ratio exceeds supported precision.");
        }

        var displayName = ProductDisplayNameFormatter.Format(product.Name, product.Amount, product.Unit, product.DrsState == DrsState.ON);
        var drsFee = drs is null ? 0.0m : drs.FeeAmount;
        // A scan is merged into an existing line only when every snapshot matches: product,
        // barcode, active status, base price, DRS fee and DRS ratio. A price change since the
        // earlier scan therefore opens a separate line.
        var line = await db.CartLines.SingleOrDefaultAsync(x => x.CartId == cart.Id && x.ProductId == product.Id && x.BarcodeId == barcode.Id && x.Status == RecordStatus.ACTIVE && x.BaseUnitPriceBrutto == product.BaseSellingPriceBrutto && x.DrsFeeSnapshot == drsFee && x.DrsQuantityPerMerchandiseUnit == drsPerUnit, ct);
        if (line is null)
        {
            // The new line snapshots the current base price, tax class and DRS fee, so later
            // product changes do not alter it (see IsPricingStaleAsync).
            line = new CartLine(cart, product, barcode, multiplier, displayName, product.BaseSellingPriceBrutto, product.TaxClassId, drs?.Id, drs?.FeeAmount ?? 0m, drsPerUnit, cart.Currency);
            var newPortion = new CartPricingPortion(line, multiplier);
            db.AddRange(line, newPortion);
        }
        else
        {
            line.ChangeQuantity(line.Quantity + multiplier);
            // The added quantity goes to the line's undiscounted portion. If none exists, a new
            // portion sized to the multiplier is created; the Detached state tells it apart from a
            // loaded portion that only needs resizing.
            var portion = await db.CartPricingPortions.SingleOrDefaultAsync(x => x.CartLineId == line.Id && x.ExclusiveDiscountSource == CartDiscountSource.NONE, ct) ?? new(line, multiplier);
            if (db.Entry(portion).State == EntityState.Detached)
                db.Add(portion);
            else
                portion.Resize(portion.Quantity + multiplier);
        }
        db.Add(new CartMutation(cart, c.OperationId, CartMutationKind.PRODUCT_ADDED, line.Id, "barcode:" + c.Barcode));
        // Scan, quantity and Mutate commands all recalculate with NON_CASH settlement, no rounding
        // increment and zero places.
        await Recalculate(cart, SettlementKind.NON_CASH, null, 0, ct);
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return cart;
    }

    public async Task<Cart> ChangeQuantityAsync(Guid tenantId, Guid cartId, Guid lineId, decimal quantity, Guid operationId, long expectedVersion, CancellationToken ct = default)
    {
        Scope(tenantId);
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // The evidence string records the target line and quantity. A replay with the same
        // operation id but a different line or quantity throws OPERATION_CONTEXT_MISMATCH instead
        // of returning the cart.
        var evidence = $"quantity:{lineId}:{quantity}";
        var mutation = await db.CartMutations.AsNoTracking().SingleOrDefaultAsync(x => x.CartId == cartId && x.OperationId == operationId, ct);
        if (mutation is not null)
        {
            if (mutation.Evidence != evidence) throw new InvalidOperationException("OPERATION_CONTEXT_MISMATCH");
            return await db.Carts.SingleAsync(x => x.Id == cartId && x.TenantId == tenantId, ct);
        }
        // FOR UPDATE locks the cart row for the rest of the transaction. The raw query filters by
        // id only, so the tenant is checked on the next line.
        var cart = await db.Carts.FromSqlInterpolated($"SELECT * FROM jallavan.carts WHERE id={cartId} FOR UPDATE").SingleAsync(ct);
        if (cart.TenantId != tenantId) throw new UnauthorizedAccessException("Tenant scope mismatch.");
        Version(cart.Version, expectedVersion);
        cart.EnsureActive();
        var line = await db.CartLines.SingleAsync(x => x.Id == lineId && x.CartId == cart.Id && x.Status == RecordStatus.ACTIVE, ct);
        var delta = quantity - line.Quantity; if (delta == 0) throw new InvalidOperationException("Quantity is unchanged.");
        var portions = await db.CartPricingPortions.Where(x => x.CartLineId == line.Id).ToListAsync(ct);
        if (delta > 0)
        {
            line.ChangeQuantity(quantity);
            // An increase grows the single LINE-discounted portion when it is the only one;
            // otherwise it grows the one undiscounted portion, or adds a new portion for the
            // delta. SingleOrDefault throws if several undiscounted portions exist.
            var exclusive = portions.Count == 1 && portions[0].ExclusiveDiscountSource == CartDiscountSource.LINE ? portions[0] : portions.SingleOrDefault(x => x.ExclusiveDiscountSource == CartDiscountSource.NONE);
            if (exclusive is null) { var portion = new CartPricingPortion(line, delta); db.Add(portion); portions.Add(portion); }
            else exclusive.Resize(exclusive.Quantity + delta);
        }
        else
        {
            var remaining = -delta;
            var ordered = portions.OrderBy(x => x.ExclusiveDiscountSource != CartDiscountSource.NONE ? 1 : 0).ThenByDescending(x => x.AppliedUnitPriceBrutto).ThenBy(x => x.ExclusiveDiscountSource == CartDiscountSource.NONE ? 1 : 0).ThenBy(x => x.CreatedAt).ThenBy(x => x.Id).ToArray();
            foreach (var portion in ordered)
            {
                if (remaining <= 0) break;
                var removed = Math.Min(remaining, portion.Quantity);
                // A portion backed by a promotion reservation must give its reserved quantity
                // back. The reservation row and then the promotion row are locked before the
                // active status and the quantity are checked.
                if (portion.PromotionReservationId is { } reservationId)
                {
                    var reservation = await db.PromotionReservations.FromSqlInterpolated($"SELECT * FROM jallavan.promotion_reservations WHERE id={reservationId} FOR UPDATE").SingleAsync(ct);
                    var promotion = await db.Promotions.FromSqlInterpolated($"SELECT * FROM jallavan.promotions WHERE id={reservation.PromotionId} FOR UPDATE").SingleAsync(ct);
                    if (reservation.Status != PromotionReservationStatus.ACTIVE || removed > reservation.ActiveQuantity) throw new InvalidOperationException("Promotion reservation is not quantity-change valid.");
                    var before = promotion.AvailableQuantity;
                    reservation.Release(removed);
                    promotion.Release(removed);
                    // The PromotionMutation id comes from Child(operationId, reservation.Id), so
                    // it stays the same for the same operation and reservation and differs per
                    // reservation. The promotion's available quantity is logged before and after.
                    db.Add(new PromotionMutation(promotion, Child(operationId, reservation.Id), PromotionMutationKind.RELEASE, reservation.Id, cart.Id, "operator", removed, before, promotion.AvailableQuantity, $"customer-favorable quantity reduction:{portion.ExclusiveDiscountSource}"));
                }
                if (removed == portion.Quantity) db.Remove(portion); else portion.Resize(portion.Quantity - removed);
                remaining -= removed;
            }
            // When the portions hold less than the reduction, this throw leaves SaveChanges
            // uncalled and the transaction uncommitted.
            if (remaining != 0) throw new InvalidOperationException("Cart pricing portions do not cover quantity reduction.");
        }
        if (delta < 0) line.ChangeQuantity(quantity);
        // Portions removed above stay in the list with state Deleted, while portions added at an
        // increase are already in it, so this filter yields the portions that remain.
        var current = portions.Where(x => db.Entry(x).State != EntityState.Deleted).ToArray();
        // With exactly one remaining portion, the line shows that portion's price; with several,
        // it falls back to the base price.
        line.SetAppliedUnitPrice(current.Length == 1 ? current[0].AppliedUnitPriceBrutto : line.BaseUnitPriceBrutto);
        db.Add(new CartMutation(cart, operationId, CartMutationKind.QUANTITY_CHANGED, line.Id, evidence));
        await Recalculate(cart, SettlementKind.NON_CASH, null, 0, ct);
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return cart;
    }

    /// <summary>
    /// Removal is refused while the line still holds an active promotion reservation. The line is
    /// never null here because a lineId is always passed.
    /// </summary>
    public Task<Cart> RemoveLineAsync(Guid tenantId, Guid cartId, Guid lineId, Guid operationId, long expectedVersion, CancellationToken ct = default) => Mutate(tenantId, cartId, operationId, expectedVersion, CartMutationKind.PRODUCT_REMOVED, lineId, async (cart, line) => { if (await db.PromotionReservations.AnyAsync(x => x.CartLineId == lineId && x.Status == PromotionReservationStatus.ACTIVE, ct)) throw new InvalidOperationException("Release active promotion reservation before removing Product."); line!.Remove(); }, ct);
    /// <summary>
    /// SingleAsync on portions means a line discount applies only to a line that has exactly one
    /// pricing portion; a split line throws.
    /// </summary>
    public Task<Cart> ApplyLineDiscountAsync(Guid tenantId, Guid cartId, Guid lineId, decimal percent, Guid operationId, long expectedVersion, CancellationToken ct = default) => Mutate(tenantId, cartId, operationId, expectedVersion, CartMutationKind.LINE_DISCOUNT_APPLIED, lineId, async (_, line) => { var target = line ?? throw new InvalidOperationException(); var portion = await db.CartPricingPortions.SingleAsync(x => x.CartLineId == target.Id, ct); portion.ApplyLineDiscount(percent); target.SetAppliedUnitPrice(portion.AppliedUnitPriceBrutto); }, ct);
    public Task<Cart> RemoveLineDiscountAsync(Guid tenantId, Guid cartId, Guid lineId, Guid operationId, long expectedVersion, CancellationToken ct = default) => Mutate(tenantId, cartId, operationId, expectedVersion, CartMutationKind.LINE_DISCOUNT_REMOVED, lineId, async (_, line) => { var target = line ?? throw new InvalidOperationException(); var portion = await db.CartPricingPortions.SingleAsync(x => x.CartLineId == target.Id, ct); portion.RemoveLineDiscount(); target.SetAppliedUnitPrice(portion.AppliedUnitPriceBrutto); }, ct);
    public Task<Cart> ApplyCartDiscountAsync(Guid tenantId, Guid cartId, decimal percent, Guid operationId, long expectedVersion, CancellationToken ct = default) => Mutate(tenantId, cartId, operationId, expectedVersion, CartMutationKind.CART_DISCOUNT_APPLIED, null, (cart, _) => { cart.ApplyCartDiscount(percent); return Task.CompletedTask; }, ct);
    public Task<Cart> RemoveCartDiscountAsync(Guid tenantId, Guid cartId, Guid operationId, long expectedVersion, CancellationToken ct = default) => Mutate(tenantId, cartId, operationId, expectedVersion, CartMutationKind.CART_DISCOUNT_REMOVED, null, (cart, _) => { cart.RemoveCartDiscount(); return Task.CompletedTask; }, ct);
    /// <summary>
    /// Hold and Resume pass requireActive false because a held cart is not active and still has to
    /// be resumable.
    /// </summary>
    public Task<Cart> HoldAsync(Guid tenantId, Guid cartId, Guid operationId, long expectedVersion, CancellationToken ct = default) => Mutate(tenantId, cartId, operationId, expectedVersion, CartMutationKind.HELD, null, (cart, _) => { cart.Hold(); return Task.CompletedTask; }, ct, false);
    public Task<Cart> ResumeAsync(Guid tenantId, Guid cartId, Guid operationId, long expectedVersion, CancellationToken ct = default) => Mutate(tenantId, cartId, operationId, expectedVersion, CartMutationKind.RESUMED, null, (cart, _) => { cart.Resume(); return Task.CompletedTask; }, ct, false);

    public async Task<bool> IsPricingStaleAsync(Guid tenantId, Guid cartId, CancellationToken ct = default)
    {
        Scope(tenantId);
        // A cart is stale when any active line's base price snapshot differs from its product's
        // current base selling price.
        return await db.CartLines.Where(x => x.CartId == cartId && x.Status == RecordStatus.ACTIVE).AnyAsync(x => db.Products.Any(p => p.Id == x.ProductId && p.BaseSellingPriceBrutto != x.BaseUnitPriceBrutto), ct);
    }

    private async Task<Cart> Mutate(Guid tenantId, Guid cartId, Guid operationId, long expectedVersion, CartMutationKind kind, Guid? lineId, Func<Cart, CartLine?, Task> action, CancellationToken ct, bool requireActive = true)
    {
        Scope(tenantId);
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // Replays are detected by operation id alone, since the evidence here is just the kind
        // name; a repeated command returns the cart without running the action.
        if (await db.CartMutations.AnyAsync(x => x.CartId == cartId && x.OperationId == operationId, ct)) return await db.Carts.SingleAsync(x => x.Id == cartId && x.TenantId == tenantId, ct);
        var cart = await db.Carts.SingleAsync(x => x.Id == cartId && x.TenantId == tenantId, ct);
        Version(cart.Version, expectedVersion);
        if (requireActive) cart.EnsureActive();
        // The line is looked up without a status filter, so each action decides how to treat an
        // inactive line.
        var line = lineId is null ? null : await db.CartLines.SingleAsync(x => x.Id == lineId && x.CartId == cart.Id, ct);
        await action(cart, line);
        db.Add(new CartMutation(cart, operationId, kind, lineId, kind.ToString()));
        await Recalculate(cart, SettlementKind.NON_CASH, null, 0, ct);
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return cart;
    }

    private async Task Recalculate(Cart cart, SettlementKind settlement, decimal? increment, int places, CancellationToken ct)
    {
        // The query sees only saved rows. The tracker pass then adds lines created in this unit of
        // work, and drops lines whose in-memory status is no longer ACTIVE, such as a line just
        // removed.
        var lines = await db.CartLines.Where(x => x.CartId == cart.Id && x.Status == RecordStatus.ACTIVE).ToDictionaryAsync(x => x.Id, ct);
        foreach (var e in db.ChangeTracker.Entries<CartLine>().Where(x => x.Entity.CartId == cart.Id))
            if (e.Entity.Status == RecordStatus.ACTIVE) lines[e.Entity.Id] = e.Entity; else lines.Remove(e.Entity.Id);
        
        var portions = await db.CartPricingPortions.Where(x => x.CartId == cart.Id).ToListAsync(ct);
        // Portions added in this unit of work are not in the database yet, so they are appended
        // from the change tracker.
        foreach (var e in db.ChangeTracker.Entries<CartPricingPortion>().Where(x => x.Entity.CartId == cart.Id)) if (!portions.Any(x => x.Id == e.Entity.Id)) portions.Add(e.Entity);
        // Portions removed in this call are still returned by the query until SaveChanges.
        portions.RemoveAll(x => db.Entry(x).State == EntityState.Deleted);
        
        // Portions whose line is not active are skipped, and each remaining portion is priced with
        // its own line's DRS snapshot.
        var inputs = portions.Where(p => lines.ContainsKey(p.CartLineId)).Select(p => { var l = lines[p.CartLineId]; return new CartPricingLineInput(p.Quantity, p.BaseUnitPriceBrutto, p.AppliedUnitPriceBrutto, p.ExclusiveDiscountSource, l.DrsFeeSnapshot, l.DrsQuantityPerMerchandiseUnit); }).ToList();
        
        // Pending reservation inputs for the cart are priced together with the cart portions so
        // that the totals include them.
        var pendingReservations = await EfGenericSaleService.PricingInputsAsync(db, cart.Id, ct);
        inputs.AddRange(pendingReservations);
        cart.SetTotals(CartPricingCalculator.Calculate(new(cart.Currency, cart.CartDiscountPercent, inputs, settlement, increment, places)));
    }
    /// <summary>
    /// Rejects both an empty tenant id and a tenant that differs from the one the context is scoped
    /// to.
    /// </summary>
    private void Scope(Guid tenantId) { if (tenantId == Guid.Empty || db.TenantId != tenantId) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
    /// <summary>
    /// Optimistic check against the cart version the caller last saw; a mismatch throws
    /// DbUpdateConcurrencyException so the caller reloads.
    /// </summary>
    private static void Version(long actual, long expected) { if (actual != expected) throw new DbUpdateConcurrencyException("Stale Cart command; reload required."); }
    /// <summary>
    /// Writes both GUIDs into 32 bytes, hashes them with SHA-256 and keeps the first 16 bytes as
    /// the new Guid. The same pair always gives the same id.
    /// </summary>
    private static Guid Child(Guid root, Guid entity) { Span<byte> seed = stackalloc byte[32]; root.TryWriteBytes(seed[..16]); entity.TryWriteBytes(seed[16..]); return new(SHA256.HashData(seed)[..16]); }
}
