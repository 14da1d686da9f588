/*
 * Searches a tenant's active products for a query. It tries, in turn, an exact active barcode,
 * then a product id GUID, then a normalized substring match on name or display code. For each
 * match it reports one active barcode, preferring the one equal to the query. It returns at most
 * 40 items, ordered by ProductSearchText.Rank, then display name, then id.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfProductSearchService(FoundationDbContext db) : IProductSearchService
{
    public async Task<IReadOnlyList<ProductSearchItem>> SearchAsync(ProductSearchRequest request, CancellationToken cancellationToken = default)
    {
        var raw = ProductSearchText.ExactKey(request.Query);
        var normalized = ProductSearchText.Normalize(request.Query);
        var productIdCandidate = Guid.TryParse(request.Query.Trim(), out var candidate) ? candidate : (Guid?)null;
        var products = db.Products.AsNoTracking().Where(x => x.TenantId == request.TenantId && x.Status == ProductStatus.ACTIVE);
        var barcodes = db.Barcodes.AsNoTracking().Where(x => x.TenantId == request.TenantId && x.Status == RecordStatus.ACTIVE);
        // Two distinct ids are enough to tell a unique barcode from a shared one. Only a single id
        // is used, so a barcode shared by several products falls through to the later steps.
        var exactIds = barcodes.Where(x => x.Value == raw).Select(x => x.ProductId).Distinct().Take(2).ToArray();
        // When the query is not a GUID, the candidate is null and the second branch matches no
        // product.
        var matches = exactIds.Length == 1
            ? await products.Where(x => x.Id == exactIds[0]).ToListAsync(cancellationToken)
            : await products.Where(x => x.Id == productIdCandidate).ToListAsync(cancellationToken);
        if (matches.Count == 0)
            matches = (await products.ToListAsync(cancellationToken))
                .Where(x => ProductSearchText.Normalize(x.Name).Contains(normalized, StringComparison.Ordinal) || (x.DisplayCode != null && ProductSearchText.Normalize(x.DisplayCode).Contains(normalized, StringComparison.Ordinal)))
                .ToList();
        var ids = matches.Select(x => x.Id).ToArray();
        var aliases = await barcodes.Where(x => ids.Contains(x.ProductId)).Select(x => new { x.ProductId, x.Value, x.Type, Multiplier = x.Multiplier }).OrderBy(x => x.ProductId).ToListAsync(cancellationToken);
        return matches.Select(p =>
        {
            // For example, a query equal to one of a product's two barcodes reports that barcode.
            // For a name match with no equal barcode, the product's first listed alias is used. A
            // product with no active barcode gets null barcode fields.
            var m = aliases.FirstOrDefault(x => x.ProductId == p.Id && x.Value == raw) ?? aliases.FirstOrDefault(x => x.ProductId == p.Id);
            return new ProductSearchItem(p.Id, ProductDisplayNameFormatter.Format(p.Name, p.Amount, p.Unit, p.DrsState == DrsState.ON), p.DisplayCode, p.BaseSellingPriceBrutto, "HUF", m?.Value, m?.Type, m?.Multiplier, null, null, p.AgeRestricted, p.DrsState == DrsState.ON, p.Version);
        }).OrderBy(x => ProductSearchText.Rank(raw, x.DisplayName, x.MatchedBarcode)).ThenBy(x => x.DisplayName).ThenBy(x => x.ProductId).Take(40).ToArray();
    }
}
