/*
 * Plans an automatic recovery for products whose searchable barcodes collide. It proceeds only
 * when every product in a collision is listed in KnownProducts and each listed product matches an
 * exact expected shape; otherwise it throws. When no listed product is present and nothing
 * collides, it returns an empty plan.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public static class TesterCertificationProductRecovery
{
    /// <summary>
    /// Keys are the only product Ids the planner may act on; each value is returned unchanged as
    /// that product's GtinObjectId.
    /// </summary>
    private static readonly IReadOnlyDictionary<Guid,Guid>
        KnownProducts=new Dictionary<Guid,Guid>
        {
            [Guid.Parse("a29003b2-ba17-42f4-8e73-be2565663773")]=Guid.Parse("dff1d2d8-86c5-4b3f-91e4-b09738141001"),
            [Guid.Parse("3fd2a68b-02b8-433a-9a0c-7186c8d6ef38")]=Guid.Parse("dff1d2d8-86c5-4b3f-91e4-b09738141002")
        };

    public static IReadOnlyList<(ProductCardModel Product,Guid GtinObjectId)>
        Plan(
            IReadOnlyList<ProductCardModel> products)
    {
        // Keeps values, compared ordinally, that are searchable on two or more distinct product
        // Ids; a value repeated on one product does not count, and null Barcodes add nothing.
        var duplicateBarcodes=products
            .SelectMany(product=>
                (product.Barcodes
                 ?? Array.Empty<ProductBarcodeBinding>())
                .Where(x=>x.Searchable)
                .Select(binding=>new {
                    binding.Value,Product=product
                }))
            .GroupBy(x=>x.Value,StringComparer.Ordinal)
            .Where(group=>group.Select(x=>x.Product.Id).Distinct().Count()>1)
            .ToArray();

        var ambiguousCandidates=products
            .Where(x=>KnownProducts.ContainsKey(x.Id))
            .ToArray();
        // With no listed product present, any collision needs manual review.
        if(ambiguousCandidates.Length==0)
            return duplicateBarcodes.Length==0
                ? Array.Empty<(ProductCardModel,Guid)>()
                : throw new InvalidOperationException(
                    "TESTER_CATALOGUE_DUPLICATE_BARCODE_"+
                    "REQUIRES_MANUAL_REVIEW");
        // A collision is tolerated only if every product sharing the value is listed.
        if(duplicateBarcodes.Any(group=>
            group.Any(x=>!KnownProducts.ContainsKey(x.Product.Id))))
            throw new InvalidOperationException(
                "TESTER_CATALOGUE_DUPLICATE_BARCODE_"+
                "REQUIRES_MANUAL_REVIEW");

        foreach(var known in ambiguousCandidates)
        {
            // Ordinal sorting puts the value starting with 1 before the one starting with 5,
            // whatever their lengths.
            var barcodes=(known.Barcodes
                ?? Array.Empty<ProductBarcodeBinding>())
                .OrderBy(x=>x.Value,StringComparer.Ordinal)
                .ToArray();
            // This guard runs even when nothing collides; any mismatch rejects the whole plan.
            if(known.Name!="After"
               ||known.Category!="TEST"
               ||known.Price!=120
               ||known.AvailableQuantity!=0
               ||known.Amount!=1m
               ||known.Unit!="db"
               ||known.Version!=2
               ||barcodes.Length!=2
               ||barcodes[0].Value!="15990000000011"
               ||barcodes[0].Role!="PACK"
               ||barcodes[0].Multiplier!=6m
               ||barcodes[1].Value!="5990000000014"
               ||barcodes[1].Role!="UNIT"
               ||barcodes[1].Multiplier!=1m)
                throw new InvalidOperationException(
                    "TESTER_CERTIFICATION_PRODUCT_"+
                    "RECOVERY_GUARD_FAILED");
        }

        // Ordering by Id makes the result independent of input order.
        return ambiguousCandidates
            .OrderBy(x=>x.Id)
            .Select(x=>(x,KnownProducts[x.Id]))
            .ToArray();
    }
}
