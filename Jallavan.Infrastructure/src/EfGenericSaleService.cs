/*
 * Adds a generic category line to a cart and reprices the cart, all inside one serializable
 * transaction. AddAsync checks tenant scope and replays a repeated operation without changes.
 * Otherwise it locks the cart row, then checks the cart version, the category sale policy, the
 * actor role and the current tax rate, and stores the line with a mutation record.
 * RecalculateAsync merges the pricing portions of active cart lines with the generic lines from
 * PricingInputsAsync, then sets the cart totals from the calculator.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.ChangeTracking;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfGenericSaleService
{
    private readonly FoundationDbContext _db;

    public EfGenericSaleService(FoundationDbContext db)
    {
        _db = db;
    }

    public async Task<Cart> AddAsync(AddGenericCartLineCommand c, CancellationToken ct = default)
    {
        // An empty tenant id is rejected even if the context's tenant is also empty.
        if (c.TenantId == Guid.Empty || _db.TenantId != c.TenantId)
        {
            throw new UnauthorizedAccessException("Tenant scope mismatch.");
        }

        await using var transaction = await _db.Database.BeginTransactionAsync(IsolationLevel.Serializable, ct);
        // A repeated operation id for the same cart returns the cart as it stands now, skipping
        // the version check, so a retried command never adds a second line.
        var duplicate = await _db.CartMutations
            .AnyAsync(x => x.CartId == c.CartId && x.OperationId == c.OperationId, ct);
        if (duplicate)
        {
            var replay = await _db.Carts.SingleAsync(x => x.Id == c.CartId, ct);
            return replay;
        }

        // FOR UPDATE holds a lock on the cart row until commit, so concurrent adds to one cart run
        // one after another.
        var cart = await _db.Carts
            .FromSqlInterpolated($"SELECT * FROM jallavan.carts WHERE id={c.CartId} FOR UPDATE")
            .SingleAsync(ct);
        // For example, a command built against version 4 fails once another change has moved the
        // cart to version 5.
        if (cart.Version != c.ExpectedCartVersion)
        {
            throw new DbUpdateConcurrencyException("Stale Cart command; reload required.");
        }
        cart.EnsureActive();

        var policy = await _db.GenericCategorySalePolicies
            .SingleAsync(x => x.CategoryId == c.CategoryId && x.Status == RecordStatus.ACTIVE, ct);
        if (!policy.Enabled)
        {
            throw new InvalidOperationException("Generic category sale is disabled.");
        }
        if (c.ActorRole < policy.MinimumRole)
        {
            throw new UnauthorizedAccessException("Role cannot create a generic category line.");
        }
        var category = await _db.Categories
            .SingleAsync(x => x.Id == c.CategoryId && x.Status == RecordStatus.ACTIVE, ct);
        // SingleOrDefaultAsync yields null when no rate is valid now and throws when several
        // overlap.
        var rate = await _db.TaxRates
            .Where(x => x.TaxClassId == policy.TaxClassId && x.ValidFrom <= DateTimeOffset.UtcNow
                && (x.ValidUntil == null || DateTimeOffset.UtcNow < x.ValidUntil))
            .Select(x => (decimal?)x.Rate)
            .SingleOrDefaultAsync(ct);
        if (!rate.HasValue)
        {
            throw new InvalidOperationException("No applicable VAT rate.");
        }

        var line = new GenericCartLine(cart, policy, category, c.PriceBrutto, rate.Value, c.Quantity);
        _db.Add(line);
        _db.Add(new CartMutation(
            cart,
            c.OperationId,
            CartMutationKind.GENERIC_ITEM_ADDED,
            line.Id,
            $"generic-category:{category.Id};policy-version:{policy.Version};actor:{Guard.Text(c.Actor, 200)}"));
        // Saving first lets the recalculation queries see the new line; the second save persists
        // the totals set on the cart.
        await _db.SaveChangesAsync(ct);
        await RecalculateAsync(_db, cart, ct);
        await _db.SaveChangesAsync(ct);
        await transaction.CommitAsync(ct);
        return cart;
    }

    internal static async Task<IReadOnlyList<CartPricingLineInput>> PricingInputsAsync(FoundationDbContext db, Guid cartId, CancellationToken ct)
    {
        var generic = await db.GenericCartLines
            .Where(x => x.CartId == cartId && x.Status == RecordStatus.ACTIVE)
            .ToListAsync(ct);
        // Lines still in the Added state are not returned by the query, so they are merged in
        // here, skipping ids already loaded, and each line counts once.
        foreach (var tracked in db.ChangeTracker.Entries<GenericCartLine>()
                     .Where(x => x.Entity.CartId == cartId))
        {
            if (tracked.State == EntityState.Added && !generic.Any(x => x.Id == tracked.Entity.Id))
            {
                generic.Add(tracked.Entity);
            }
        }
        // Generic lines use their unit price as both base and applied price, with no discount and
        // a zero fee.
        return generic.Select(x => new CartPricingLineInput(
                x.Quantity,
                x.UnitPriceBrutto,
                x.UnitPriceBrutto,
                CartDiscountSource.NONE,
                0,
                0))
            .ToArray();
    }

    internal static async Task RecalculateAsync(FoundationDbContext db, Cart cart, CancellationToken ct)
    {
        var lines = await db.CartLines
            .Where(x => x.CartId == cart.Id && x.Status == RecordStatus.ACTIVE)
            .ToDictionaryAsync(x => x.Id, ct);
        var portions = await db.CartPricingPortions.Where(x => x.CartId == cart.Id).ToListAsync(ct);
        // Portions whose cart line is not active are dropped.
        var registered = portions.Where(x => lines.ContainsKey(x.CartLineId)).Select(x =>
        {
            return new CartPricingLineInput(
                x.Quantity,
                x.BaseUnitPriceBrutto,
                x.AppliedUnitPriceBrutto,
                x.ExclusiveDiscountSource,
                lines[x.CartLineId].DrsFeeSnapshot,
                lines[x.CartLineId].DrsQuantityPerMerchandiseUnit);
        }).ToList();
        registered.AddRange(await PricingInputsAsync(db, cart.Id, ct));
        // Totals are always computed with cash settlement.
        cart.SetTotals(CartPricingCalculator.Calculate(new CartPricingInput(
            cart.Currency, cart.CartDiscountPercent, registered, SettlementKind.CASH, null, 0)));
    }
}
