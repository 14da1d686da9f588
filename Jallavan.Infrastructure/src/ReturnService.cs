/*
 * Records an exchange cart's new lines against a return transaction and locks the promotions those
 * lines reserve. ApplyAsync locks the cart and checks its version, then adds one exchange line per
 * active cart line, with its current tax rate and its pricing portions valued by checkout's
 * PortionValues. For each portion that holds a reservation, the reservation and its promotion are
 * locked with FOR UPDATE and returned as pairs.
 */
using Jallavan.Domain;
using Jallavan.Application;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Infrastructure;

internal static class ReturnPreparationExtensions
{
    /// <summary>
    /// Total credit is merchandise credit plus DRS credit, e.g. 20.00 + 0.50 gives 20.50.
    /// </summary>
    public static decimal TotalReturnCredit(this ReturnPreparation p) =>
        p.ReturnMerchandiseCredit + p.ReturnDrsCredit;
}

public sealed partial class EfReturnService
{
    public async Task<List<(PromotionReservation Reservation, LimitedProductPromotion Promotion)>> ApplyAsync(
        ReturnPreparation p, ReturnTransaction transaction, CancellationToken ct)
    {
        // Stays empty when the preparation has no exchange cart.
        var locked = new List<(PromotionReservation, LimitedProductPromotion)>();
        if (p.ExchangeCartId.HasValue)
        {
            // FOR UPDATE keeps the cart row locked for the rest of the database transaction, so
            // the version check below holds until commit.
            var cart = await db.Carts.FromSqlInterpolated($"SELECT * FROM jallavan.carts WHERE id={p.ExchangeCartId} FOR UPDATE")
                .SingleAsync(ct);
            // A different version means the cart changed after the return was prepared.
            if (cart.Version != p.ExpectedCartVersion) throw new DbUpdateConcurrencyException("RECONFIRM_REQUIRED");
            var lines = await db.CartLines.Where(x => x.CartId == cart.Id && x.Status == RecordStatus.ACTIVE).ToListAsync(ct);
            var pricingAll = await db.CartPricingPortions.Where(x => x.CartId == cart.Id).ToListAsync(ct);
            foreach (var line in lines)
            {
                var product = await db.Products.SingleAsync(x => x.Id == line.ProductId, ct);
                // Stays null without a tax class snapshot; SingleOrDefaultAsync also gives null
                // when no rate is valid now, and throws if several overlap.
                decimal? rate = null;
                if (line.TaxClassIdSnapshot is { } tcId)
                    rate = await db.TaxRates.Where(x => x.TaxClassId == tcId
                            && x.ValidFrom <= clock.UtcNow
                            && (x.ValidUntil == null || clock.UtcNow < x.ValidUntil))
                        .Select(x => (decimal?)x.Rate).SingleOrDefaultAsync(ct);
                // Every pricing portion of the line is recorded with its cart discount share and
                // payable value, valued as checkout values them.
                var portions = pricingAll.Where(x => x.CartLineId == line.Id)
                    .Select(x => (x, EfCheckoutService.PortionValues(x, cart.CartDiscountPercent))).ToArray();
                var exLine = new ExchangeNewLine(transaction, line, product, rate,
                    portions.Sum(x => x.Item2.Merchandise), line.DrsFeeSnapshot * line.DrsQuantityPerMerchandiseUnit * line.Quantity);
                db.Add(exLine);
                foreach (var (portion, values) in portions)
                {
                    db.Add(new ExchangeNewPortion(transaction, exLine, portion, values.CartDiscount, values.Merchandise));
                    if (portion.PromotionReservationId is not null)
                    {
                        var r = await db.PromotionReservations.FromSqlInterpolated($"SELECT * FROM jallavan.promotion_reservations WHERE id={portion.PromotionReservationId} FOR UPDATE").SingleAsync(ct);
                        // The reservation must still be active and unexpired, and must cover
                        // exactly the portion's quantity.
                        if (r.Status != PromotionReservationStatus.ACTIVE || r.ExpiresAt <= clock.UtcNow || r.ActiveQuantity != portion.Quantity)
                            throw new InvalidOperationException("RECONFIRM_REQUIRED");
                        var promotion = await db.Promotions.FromSqlInterpolated($"SELECT * FROM jallavan.promotions WHERE id={r.PromotionId} FOR UPDATE").SingleAsync(ct);
                        locked.Add((r, promotion));
                    }
                }
            }
        }
        return locked;
    }
}
