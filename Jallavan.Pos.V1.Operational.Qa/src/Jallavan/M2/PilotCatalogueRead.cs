/*
 * Checks a pilot manifest of expected products against the catalogue read through the candidate
 * connection, and writes the outcome to a JSON file under the candidate root. RunAsync validates
 * the manifest, reads the tester session and bootstraps the catalogue with a two-minute timeout.
 * It then loads the stored state, deserializes each row's projection input and validates the
 * projections. Each expected product is checked for price, VAT, DRS, stock and barcode resolution,
 * giving READ_ONLY_MATCH with exit code 0 or MISMATCH with 75. Any exception writes BLOCKED with
 * the last stage reached and returns 74.
 */
using System.Text.Json;
using System.Text.Json.Serialization;
using DorleNix;
using Jallavan.M1Qa;
using Jallavan.M2Correction;
namespace Jallavan.M2;

public static class PilotCatalogueRead
{
    public static async Task<int> RunAsync(string manifestPath)
    {
        // Advanced before each phase so the catch block can report where the run stopped.
        string stage = "MANIFEST";
        try
        {
            // Unknown manifest members make deserialization throw instead of being ignored.
            JsonSerializerOptions json=new(){UnmappedMemberHandling=System.Text.Json.Serialization.JsonUnmappedMemberHandling.Disallow};
            await using FileStream stream=File.OpenRead(manifestPath);
            // Manifests larger than 64 KiB (65536 bytes) are rejected before parsing.
            if(stream.Length>64*1024)throw new InvalidDataException();
            using var document=await JsonDocument.ParseAsync(stream);
            Jallavan.M4.StrictJson.NoDuplicates(document.RootElement);
            Manifest manifest=JsonSerializer.Deserialize<Manifest>(document.RootElement,json)??throw new InvalidDataException();
            if(manifest.Scope is null)throw new InvalidDataException();
            CatalogueDigest.Scope(manifest.Scope);
            int count=manifest.Products?.Length??0;
            // Requires 1 to 100 products, each with a nonblank EAN, positive stock and price, VAT
            // from 0 to 100, a nonnegative DRS fee that is zero when DRS does not apply, and EANs
            // distinct under ordinal comparison; for example, DrsApplies false with DrsFeeHuf 25
            // throws.
            if(count is<1 or>100||manifest.Products!.Any(p=>p is null||string.IsNullOrWhiteSpace(p.Ean)||p.Stock<=0||p.GrossPriceHuf<=0||p.VatPercent is<0 or>100||p.DrsFeeHuf<0||(!p.DrsApplies&&p.DrsFeeHuf!=0))||manifest.Products.Select(p=>p.Ean).Distinct(StringComparer.Ordinal).Count()!=manifest.Products.Length)throw new InvalidDataException();
            stage="SESSION";
            var token=CandidateCatalogueConnection.ReadTesterSession(manifest.Scope);
            stage="CENTRAL_READ";
            using var transport=new HttpCatalogueTransport(manifest.Scope,token);
            using var timeout=new CancellationTokenSource(TimeSpan.FromMinutes(2));
            await CandidateCatalogueConnection.Bootstrap(manifest.Scope,token,transport,timeout.Token);
            CatalogueState state=new CatalogueStore(CandidatePaths.Root).Read()??throw new InvalidDataException();
            // ToDictionary throws on duplicate stored EANs, which ends the run as BLOCKED.
            var rows=state.Rows.Select(row=>{using var payload=JsonDocument.Parse(row.Payload);return payload.RootElement.GetProperty("ProjectionInput").Deserialize<Input>()??throw new InvalidDataException();}).ToDictionary(row=>row.Identity.Ean,StringComparer.Ordinal);
            var projections=ProjectionAcceptance.Validate(state,manifest.Scope,DateTimeOffset.UtcNow).ToDictionary(row=>row.Identity.Ean,StringComparer.Ordinal);
            var products=projections.Values.Select(row=>row.CatalogueProduct).Where(product=>!product.IsDeleted).ToArray();
            // Only non-deleted products are indexed, so a deleted product's barcodes cannot
            // resolve.
            var units=products.ToDictionary(product=>product.Ean,StringComparer.OrdinalIgnoreCase);
            var packages=products.Where(product=>!string.IsNullOrWhiteSpace(product.PackageEan)).ToDictionary(product=>product.PackageEan!,StringComparer.OrdinalIgnoreCase);
            var checks=manifest.Products!.Select(expected=>{
                // A product absent from the stored rows gets only MISSING, with no further checks.
                if(!rows.TryGetValue(expected.Ean,out var row))return new{Ean=expected.Ean,Differences=new[]{"MISSING"}};
                var projection=projections[expected.Ean];var product=projection.CatalogueProduct;
                var diff=new List<string>();
                if(product.IsDeleted)diff.Add("INACTIVE");
                if(product.Price!=expected.GrossPriceHuf)diff.Add("PRICE");
                // VatRate is scaled by 100, so a rate of 0.27 matches a VatPercent of 27.
                if(projection.VatRate*100!=expected.VatPercent)diff.Add("VAT");
                // The expected fee is per merchandise unit, so a fee of 50 with a quantity of 6
                // must equal a DrsFeeHuf of 300.
                if(product.HasDrs!=expected.DrsApplies||
                    row.DrsFee*row.Product.DrsQuantityPerMerchandiseUnit!=expected.DrsFeeHuf)diff.Add("DRS");
                if(row.Stock!=expected.Stock)diff.Add("STOCK");
                // The unit EAN must resolve as a unit scan to this exact product instance.
                var scan=CheckoutBarcode.Resolve(expected.Ean,units,packages);if(scan is null||scan.Value.IsPackage||!ReferenceEquals(scan.Value.Product,product))diff.Add("UNIT_SCAN");
                if(!string.IsNullOrEmpty(row.Identity.PackageEan))
                {
                    var package=CheckoutBarcode.Resolve(row.Identity.PackageEan,units,packages);
                    // The package EAN must resolve as a package of the same instance, with a
                    // quantity equal to the package multiplier.
                    if(package is null||!package.Value.IsPackage||!ReferenceEquals(package.Value.Product,product)||package.Value.Quantity!=row.Identity.PackageMultiplier)diff.Add("PACKAGE_SCAN");
                }
                return new{Ean=expected.Ean,Differences=diff.ToArray()};
            }).ToArray();
            bool matched=checks.All(check=>check.Differences.Length==0);
            string output=Path.Combine(CandidatePaths.Root,"pilot-catalogue-check.json");
            string body=JsonSerializer.Serialize(new{Decision=matched?"READ_ONLY_MATCH":"MISMATCH",Snapshot=state.Header.SnapshotId,state.Header.Digest,state.Header.ExpiresAt,Products=checks},new JsonSerializerOptions{WriteIndented=true});
            await File.WriteAllTextAsync(output,body);return matched?0:75;
        }
        catch
        {
            // Creates the root so the BLOCKED file can be written before the root exists.
            Directory.CreateDirectory(CandidatePaths.Root);
            await File.WriteAllTextAsync(Path.Combine(CandidatePaths.Root,"pilot-catalogue-check.json"),JsonSerializer.Serialize(new{Decision="BLOCKED",Stage=stage}));
            return 74;
        }
    }
    private sealed record Manifest(ReaderScope Scope,ExpectedProduct[] Products);
    /// <summary>
    /// JsonRequired makes a missing field throw, so absent values cannot default to zero or false.
    /// </summary>
    private sealed record ExpectedProduct([property:JsonRequired]string Ean,[property:JsonRequired]decimal GrossPriceHuf,[property:JsonRequired]decimal VatPercent,[property:JsonRequired]bool DrsApplies,[property:JsonRequired]decimal DrsFeeHuf,[property:JsonRequired]int Stock);
}
