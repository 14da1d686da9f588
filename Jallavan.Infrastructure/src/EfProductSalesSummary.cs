/*
 * Computes each product's net quantity sold for one store over a named period, restricted to the
 * scope's tenant and store. Sale lines add to the total, returned lines subtract, and exchange
 * replacement lines add. The period bounds come from ProductSalesPeriod.Bounds, and a null start
 * means there is no lower bound. Three queries run one after another on the same context, and
 * their rows are merged in memory.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

public static class EfProductSalesSummary
{
    public static async Task<PosProductSalesResult> Read(
        FoundationDbContext db,
        DeviceScope scope,
        string period,
        DateTimeOffset now,
        CancellationToken ct)
    {
        // Rejects a context bound to another tenant before any query runs.
        if (db.TenantId != scope.TenantId) throw new UnauthorizedAccessException();
        (DateTimeOffset? from, DateTimeOffset until) = ProductSalesPeriod.Bounds(period, now);

        IQueryable<Jallavan.Domain.Sale> sales = db.Sales.AsNoTracking()
            .Where(x => x.TenantId == scope.TenantId && x.StoreId == scope.StoreId
                        && (!from.HasValue || x.OccurredAt >= from.Value) && x.OccurredAt <= until);
        IQueryable<Jallavan.Domain.ReturnTransaction> returns = db.ReturnTransactions.AsNoTracking()
            .Where(x => x.TenantId == scope.TenantId && x.StoreId == scope.StoreId
                        && (!from.HasValue || x.OccurredAt >= from.Value) && x.OccurredAt <= until);

        var soldRows = await db.SaleLines.AsNoTracking()
            .Join(sales, line => line.SaleId, sale => sale.Id, (line, sale) => new { line, sale })
            .Where(x => x.line.TenantId == scope.TenantId)
            .GroupBy(x => x.line.ProductId, x => x.line)
            .Select(g => new ProductSoldQuantity(g.Key, g.Sum(x => x.Quantity)))
            .ToArrayAsync(ct);
        // Returns are keyed by the originally sold product and negated so the final merge
        // subtracts them.
        var returnedRows = await db.ReturnLines.AsNoTracking()
            .Join(returns, line => line.ReturnTransactionId, r => r.Id, (line, r) => new { line, r })
            .Where(x => x.line.TenantId == scope.TenantId)
            .GroupBy(x => x.line.OriginalSoldProductId, x => x.line)
            .Select(g => new ProductSoldQuantity(g.Key, -g.Sum(x => x.Quantity)))
            .ToArrayAsync(ct);
        // Exchange lines reuse the returns filter, so the return transaction's OccurredAt decides
        // the period.
        var exchangeNewRows = await db.ExchangeNewLines.AsNoTracking()
            .Join(returns, line => line.ReturnTransactionId, r => r.Id, (line, r) => new { line, r })
            .Where(x => x.line.TenantId == scope.TenantId)
            .GroupBy(x => x.line.ProductId, x => x.line)
            .Select(g => new ProductSoldQuantity(g.Key, g.Sum(x => x.Quantity)))
            .ToArrayAsync(ct);

        // For example, 5 sold, 2 returned and 1 exchanged in gives 4 for that product, and a
        // product that was only returned gets a negative total.
        return new PosProductSalesResult(period, now, soldRows
            .Concat(returnedRows)
            .Concat(exchangeNewRows)
            .GroupBy(x => x.ProductId)
            .Select(g => new ProductSoldQuantity(g.Key, g.Sum(x => x.Quantity)))
            .ToArray());
    }
}
