/*
 * Looks up product-recognition data through an EF Core context: the active tenant product that
 * owns a barcode, the global catalog candidates for a barcode, and snapshots of every active
 * tenant product. The two tenant methods call EnsureScope before querying, and their queries carry
 * no tenant condition of their own.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfRecognitionCatalog : IRecognitionCatalog
{
    private FoundationDbContext dbContext;

    public EfRecognitionCatalog(FoundationDbContext db)
    {
        dbContext = db;
    }

    public Task<Guid?> FindTenantProductByBarcodeAsync(
        Guid tenantId,
        string barcode,
        CancellationToken cancellationToken)
    {
        EnsureScope(tenantId);

        // SingleOrDefaultAsync returns null when no active barcode matches and throws when more
        // than one does.
        return dbContext.Barcodes
            .Where(x => x.Status == RecordStatus.ACTIVE && x.Value == barcode)
            .Select(x => (Guid?)x.ProductId)
            .SingleOrDefaultAsync(cancellationToken);
    }

    public async Task<IReadOnlyList<GlobalPrefill>> FindGlobalCandidatesAsync(
        string barcode,
        CancellationToken cancellationToken)
    {
        // Distinct collapses duplicate barcode rows that point at the same global product, so each
        // id appears once.
        List<Guid> ids = await dbContext.GlobalBarcodes
            .Where(x => x.Status == 0 && x.Value == barcode)
            .Select(x => x.GlobalProductId)
            .Distinct()
            .ToListAsync(cancellationToken);

        // Skips any product whose name, amount and unit are exactly UNSPECIFIED, 1 and unit.
        // Ordering by Id keeps the result order stable between calls.
        List<GlobalProduct> products = await dbContext.GlobalProducts
            .Where(x => ids.Contains(x.Id) && x.Status == 0 &&
                        !(x.CanonicalName == "UNSPECIFIED" && x.Amount == 1 && x.Unit == "unit"))
            .OrderBy(x => x.Id)
            .ToListAsync(cancellationToken);

        // For each global product this keeps the largest SupportCount among its attributes; counts
        // 3 and 7 give 7. Products with no attribute rows are absent here and get 0 from
        // GetValueOrDefault below.
        Dictionary<Guid, int> support = await dbContext.GlobalCanonicalAttributes
            .Where(x => ids.Contains(x.GlobalProductId))
            .GroupBy(x => x.GlobalProductId)
            .ToDictionaryAsync(
                x => x.Key,
                x => x.Max(y => y.SupportCount),
                cancellationToken);

        return products
            .Select(x => new GlobalPrefill(
                x.Id,
                x.CanonicalName,
                x.Amount,
                x.Unit,
                x.Brand,
                x.Manufacturer,
                x.DrsSuggested,
                x.AgeRestrictionSuggested,
                x.Confidence,
                support.GetValueOrDefault(x.Id)))
            .ToArray();
    }

    public async Task<IReadOnlyList<CandidateSnapshot>> FindTenantCandidatesAsync(
        Guid tenantId,
        CancellationToken cancellationToken)
    {
        EnsureScope(tenantId);

        List<TenantProduct> products = await dbContext.Products
            .Where(x => x.Status == ProductStatus.ACTIVE)
            .ToListAsync(cancellationToken);

        // Groups the multipliers of active package barcodes by product; a product without any
        // receives an empty list instead of null.
        Dictionary<Guid, List<decimal>> packages = await dbContext.Barcodes
            .Where(x => x.Status == RecordStatus.ACTIVE && x.Type == BarcodeType.PACKAGE)
            .GroupBy(x => x.ProductId)
            .ToDictionaryAsync(x => x.Key, x => x.Select(y => y.Multiplier).ToList(), cancellationToken);

        return products
            .Select(x => new CandidateSnapshot(
                x.Id,
                x.TenantId,
                x.Name,
                x.Amount,
                x.Unit,
                x.Brand,
                x.Manufacturer,
                x.DrsState == DrsState.ON,
                x.AgeRestricted,
                x.TaxClassId,
                packages.GetValueOrDefault(x.Id) ?? [],
                x.GlobalProductId,
                x.Version))
            .ToArray();
    }

    private void EnsureScope(Guid tenantId)
    {
        // An empty id is rejected even when the context's own tenant is also empty.
        if (dbContext.TenantId != tenantId || tenantId == Guid.Empty)
        {
            throw new UnauthorizedAccessException("Tenant scope mismatch.");
        }
    }
}
