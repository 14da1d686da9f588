/*
 * Builds the tester catalogue's product cards from bootstrap records. It reads PRODUCT_BARCODE
 * records first, keeps only ACTIVE ones, and groups them by product. It then reads PRODUCT
 * records, keeps ACTIVE ones, and sorts them. Each product is joined with its barcode group to
 * choose a primary barcode and a case barcode and to build role-tagged bindings. A payload that
 * deserializes to null stops the whole projection with an InvalidOperationException.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
using Jallavan.Infrastructure;

namespace Jallavan.Pos.Desktop.Runtime;

public static class TesterCentralCatalogProjection
{
    /// <summary>
    /// Web defaults plus case-insensitive matching let camelCase or differently cased payload keys
    /// bind to the record parameters.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true
    };

    public static IReadOnlyList<ProductCardModel> Project(IEnumerable<BootstrapItem> source)
    {
        // Materialising once means the source is enumerated a single time, even though both the
        // barcode pass and the product pass read it.
        var items = source.ToArray();
        // Within each product, UNIT barcodes sort first and then by ordinal value. For example,
        // UNIT "599" and UNIT "400" order as "400", "599".
        var barcodes = items
            .Where(x => x.RecordKind == "PRODUCT_BARCODE")
            .Select(x => JsonSerializer.Deserialize<BarcodeProjection>(x.PayloadJson, Json)
                ?? throw new InvalidOperationException("TESTER_BARCODE_PAYLOAD_INVALID"))
            .Where(x => x.Status == "ACTIVE")
            .GroupBy(x => x.ProductId)
            .ToDictionary(
                x => x.Key,
                x => x
                    .OrderBy(y => y.Type == "UNIT" ? 0 : 1)
                    .ThenBy(y => y.Value, StringComparer.Ordinal)
                    .ToArray());

        // Products sort by name, ignoring case, in the current culture. Id breaks ties so that the
        // order is stable.
        return items
            .Where(x => x.RecordKind == "PRODUCT")
            .Select(x => JsonSerializer.Deserialize<ProductProjection>(x.PayloadJson, Json)
                ?? throw new InvalidOperationException("TESTER_PRODUCT_PAYLOAD_INVALID"))
            .Where(x => x.Status == "ACTIVE")
            .OrderBy(x => x.Name, StringComparer.CurrentCultureIgnoreCase)
            .ThenBy(x => x.Id)
            .Select(x =>
            {
                // A product with no active barcodes leaves all null. The primary and case barcodes
                // are then null and the bindings are empty.
                barcodes.TryGetValue(x.Id, out var all);
                // When no UNIT barcode exists, the first barcode with multiplier 1 in the sorted
                // order becomes the primary.
                var primary = all?.FirstOrDefault(y => y.Type == "UNIT") ?? all?.FirstOrDefault(y => y.Multiplier == 1m);
                // Only a PACKAGE barcode with a multiplier above 1 counts as the case barcode.
                var caseBarcode = all?.FirstOrDefault(y => y.Type == "PACKAGE" && y.Multiplier > 1m);
                var name = ProductDisplayNameFormatter.Format(x.Name, x.Amount, x.Unit, x.DrsState == "ON");
                var bindings = all?.Select(y => new ProductBarcodeBinding(y.Value, Role(y), y.Multiplier, true)).ToArray()
                    ?? [];
                return new ProductCardModel(
                    x.Id,
                    name,
                    x.BaseSellingPriceBrutto,
                    x.PrimaryCategoryName ?? "EGYÉB",
                    primary?.Value,
                    x.DrsState == "ON",
                    x.AgeRestricted,
                    x.ImageReference,
                    x.DrsFee,
                    0m,
                    null,
                    0m,
                    x.AvailableQuantity,
                    x.Amount,
                    x.Unit,
                    x.Version,
                    x.PrimaryCategoryId,
                    x.DrsConfigurationId,
                    x.Name,
                    caseBarcode?.Value,
                    caseBarcode?.Multiplier,
                    x.TaxClassId,
                    x.CurrentPurchaseCostBrutto,
                    x.TargetGrossMargin,
                    x.DrsQuantityPerMerchandiseUnit,
                    bindings)
                {
                    WebshopEnabled = x.WebshopEnabled
                };
            })
            .ToArray();
    }

    /// <summary>
    /// A provenance suffix wins over the barcode type, checked in the order CASE, PACK, ALIAS and
    /// ignoring case. For example, "import:case" gives "CASE" even for a UNIT barcode. A null
    /// provenance falls through to the type mapping.
    /// </summary>
    private static string Role(BarcodeProjection value)
    {
        var provenance = value.Provenance ?? "";
        foreach (var role in new[] { "CASE", "PACK", "ALIAS" })
        {
            if (provenance.EndsWith(":" + role, StringComparison.OrdinalIgnoreCase)) return role;
        }

        return value.Type switch
        {
            "UNIT" => "UNIT",
            "PACKAGE" => "PACK",
            _ => "ALIAS"
        };
    }

    /// <summary>
    /// Optional parameters take their defaults when the payload omits those fields.
    /// </summary>
    private sealed record ProductProjection(
        Guid Id,
        string Name,
        decimal Amount,
        string Unit,
        decimal BaseSellingPriceBrutto,
        string DrsState,
        decimal DrsFee,
        bool AgeRestricted,
        Guid? DrsConfigurationId,
        Guid? PrimaryCategoryId,
        string? PrimaryCategoryName,
        decimal AvailableQuantity,
        long Version,
        string Status,
        Guid? TaxClassId = null,
        decimal CurrentPurchaseCostBrutto = 0m,
        decimal TargetGrossMargin = 0m,
        string? ImageReference = null,
        decimal DrsQuantityPerMerchandiseUnit = 0m,
        bool WebshopEnabled = false);

    private sealed record BarcodeProjection(Guid Id, Guid ProductId, string Value, string Type, decimal Multiplier, string Status, string? Provenance = null);
}
