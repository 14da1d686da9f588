using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.M1Qa;
using Jallavan.M2Correction;

namespace Jallavan.M4;

public static class ProjectionBridge
{
    public const string Schema = "legacy-product-projection-v1";
    /// <summary>
    /// BLOCKED marks data that is present but conflicting or not representable.
    /// </summary>
    static void Need(bool ok, string code)
    {
        if (!ok) throw new MappingRefusal("BLOCKED", code);
    }

    /// <summary>
    /// UNKNOWN marks required data or authority that is absent, as distinct from a conflict.
    /// </summary>
    static void Known(bool ok, string code)
    {
        if (!ok) throw new MappingRefusal("UNKNOWN", code);
    }

    public static IReadOnlyList<Row> Project(ReaderScope scope, IReadOnlyList<Row> raw,
        IProjectionAuthority authority, DateTimeOffset now)
    {
        CatalogueDigest.Scope(scope);
        // Rows are capped at 200000, and the digest key must be unique per row so that later
        // lookups by kind and id cannot silently collapse duplicates.
        Need(raw.Count <= 200000 && raw.Select(CatalogueDigest.Key).Distinct().Count() == raw.Count,
            "RAW_DUPLICATE_OR_BOUND");
        var parsed = new List<(Row Row, JsonElement Payload)>();
        foreach (var row in raw)
        {
            Need(((ReadOnlySpan<string>)["PRODUCT", "PRODUCT_BARCODE", "CATEGORY", "CATEGORY_ASSIGNMENT", "STOCK",
                "TAX_CLASS", "TAX_RATE", "DRS", "IMAGE", "WOO_MAPPING", "LEGACY_ID", "VISIBILITY"]).Contains(row.Kind),
                "RAW_KIND_UNSUPPORTED");
            using var document = JsonDocument.Parse(row.Payload);
            StrictJson.NoDuplicates(document.RootElement);
            // The clone is needed because the document is disposed at the end of each iteration,
            // while the payload is kept in the parsed list and used after the loop.
            var payload = document.RootElement.Clone();
            Need(payload.ValueKind == JsonValueKind.Object, "RAW_OBJECT_REQUIRED");
            // Tax class, tax rate and DRS rows are exempt from the tenant check, and only stock
            // rows are checked against the store.
            if (row.Kind is not ("TAX_CLASS" or "TAX_RATE" or "DRS"))
                Need(payload.GetProperty("TenantId").GetGuid() == scope.TenantId, "RAW_CROSS_TENANT");
            if (row.Kind == "STOCK")
                Need(payload.GetProperty("StoreId").GetGuid() == scope.StoreId, "RAW_CROSS_STORE");
            // An inner Id is optional, but when present it must match the envelope id.
            if (payload.TryGetProperty("Id", out var inner))
                Need(inner.GetGuid() == row.Id, "RAW_ID_ENVELOPE_CONFLICT");
            parsed.Add((row, payload));
        }

        // The proof is resolved against a hash of the whole raw set, so any added, removed or
        // changed row gives a different input to the authority.
        var proof = authority.Resolve(scope, CatalogueDigest.Hash(raw), now);
        var projected = new List<Row>();
        var inputs = new List<Input>();
        // ToDictionary throws if the proof lists the same product twice.
        var authorityById = proof.Inputs.ToDictionary(x => x.Identity.ProductId);
        var byId = parsed.ToDictionary(x => (x.Row.Kind, x.Row.Id), x => x.Payload);
        // Only rows whose ProductId is a JSON string are indexed per product. Rows with a missing
        // or null ProductId never appear through Linked.
        var byProduct = parsed.Where(x => x.Payload.TryGetProperty("ProductId", out var v)
                && v.ValueKind == JsonValueKind.String)
            .GroupBy(x => (x.Row.Kind, x.Payload.GetProperty("ProductId").GetGuid()))
            .ToDictionary(g => g.Key, g => g.Select(x => x.Payload).ToArray());
        var vat = parsed.Where(x => x.Row.Kind == "TAX_RATE")
            .GroupBy(x => x.Payload.GetProperty("TaxClassId").GetGuid())
            .ToDictionary(g => g.Key, g => g.Select(x => x.Payload).ToArray());

        JsonElement Lookup(string kind, Guid id, string code)
        {
            Known(byId.TryGetValue((kind, id), out var value), code + "_MISSING");
            return value;
        }

        JsonElement[] Linked(string kind, Guid id) =>
            byProduct.TryGetValue((kind, id), out var values) ? values : [];

        // A legacy id counts only if it is an incoming legacy identity from the exact source
        // system and instance named by the proof.
        bool CurrentLegacy(JsonElement j) => j.GetProperty("Kind").GetInt32() == (int)LegacyIdentityKind.IncomingLegacy &&
            j.GetProperty("SourceSystem").GetString() == proof.LegacySource &&
            j.GetProperty("SourceInstance").GetString() == proof.LegacyInstance;
        // ValidFrom is inclusive and ValidUntil is exclusive, and a null ValidUntil is open-ended.
        // For example, with ValidUntil equal to now, the row is already not effective.
        bool Effective(JsonElement j)
        {
            if (j.GetProperty("ValidFrom").GetDateTimeOffset() > now) return false;
            return j.GetProperty("ValidUntil").ValueKind == JsonValueKind.Null ||
                j.GetProperty("ValidUntil").GetDateTimeOffset() > now;
        }

        // Products are processed in id order so the inputs passed to the crosswalk come out in a
        // stable sequence.
        foreach (var row in raw.Where(x => x.Kind == "PRODUCT").OrderBy(x => x.Id))
        {
        var product = Lookup("PRODUCT", row.Id, "PRODUCT");
        var productId = row.Id;
        Need(product.GetProperty("Version").GetInt64() == row.Version, "PRODUCT_VERSION_ENVELOPE_MISMATCH");
        Known(authorityById.TryGetValue(productId, out var approved), "PRODUCT_AUTHORITY");
        var status = product.GetProperty("Status").GetInt32();
        Need(status is (int)CatalogueStatus.Active or (int)CatalogueStatus.Retired, "PRODUCT_STATUS_NOT_REPRESENTABLE");
        var barcodes = Linked("PRODUCT_BARCODE", productId);
        Need(barcodes.All(j => j.GetProperty("Status").GetInt32() is (int)CatalogueStatus.Active or (int)CatalogueStatus.Retired),
            "BARCODE_STATUS_UNKNOWN");
        var active = barcodes.Where(j => j.GetProperty("Status").GetInt32() == (int)CatalogueStatus.Active).ToArray();
        Need(active.All(j => j.GetProperty("Type").GetInt32() is (int)BarcodeType.UNIT or (int)BarcodeType.PACKAGE),
            "BARCODE_ALIAS_NOT_LEGACY_REPRESENTABLE");
        var unitCandidates = active.Where(j => j.GetProperty("Type").GetInt32() == (int)BarcodeType.UNIT).ToArray();
        // No unit barcode is reported as unknown, while more than one is reported as a conflict.
        Known(unitCandidates.Length > 0, "UNIT_BARCODE");
        Need(unitCandidates.Length == 1, "UNIT_BARCODE_AMBIGUOUS");
        Need(unitCandidates[0].GetProperty("Multiplier").GetDecimal() == decimal.One, "UNIT_MULTIPLIER_CONFLICT");
        var packages = active.Where(j => j.GetProperty("Type").GetInt32() == (int)BarcodeType.PACKAGE).ToArray();
        Need(packages.Length <= 1, "PACKAGE_AMBIGUOUS");
        var ean = unitCandidates[0].GetProperty("Value").GetString()!;
        var package = packages.Length == 0 ? null : packages[0].GetProperty("Value").GetString();
        // A package quantity of 1 stands in for "no package" in the identity comparison, but the
        // projected PackageQuantity stays null in that case.
        var packageQty = packages.Length == 0 ? decimal.One : packages[0].GetProperty("Multiplier").GetDecimal();

        var legacy = Linked("LEGACY_ID", productId).Where(x => CurrentLegacy(x)).ToArray();
        Known(legacy.Length > 0, "LEGACY_ID");
        Need(legacy.Length == 1, "LEGACY_ID_AMBIGUOUS");
        var identity = new IdentityLink(scope.TenantId, legacy[0].GetProperty("Value").GetString()!, productId,
            ean, package, packageQty);
        Need(identity == approved.Identity, "APPROVED_IDENTITY_CONFLICT");

        var stockRows = Linked("STOCK", productId);
        Known(stockRows.Length > 0, "STOCK_AUTHORITY");
        Need(stockRows.Length == 1, "STOCK_AMBIGUOUS");
        Known(stockRows[0].GetProperty("Quantity").ValueKind == JsonValueKind.Number &&
            approved.Stock.HasValue, "STOCK_AUTHORITY");
        var stock = stockRows[0].GetProperty("Quantity").GetDecimal();
        Need(approved.Stock!.Value == stock, "APPROVED_STOCK_CONFLICT");

        var taxId = product.GetProperty("TaxClassId").GetGuid();
        var tax = Lookup("TAX_CLASS", taxId, "TAX_CLASS");
        Need(tax.GetProperty("Status").GetInt32() == (int)CatalogueStatus.Active &&
            tax.GetProperty("Country").GetString() == "HU", "TAX_CLASS_NOT_ACTIVE_HU");
        // Only rates effective at now count. Exactly one must remain, so overlapping validity
        // windows are refused.
        var rates = vat.TryGetValue(taxId, out var vp) ? vp.Where(Effective).ToArray() : [];
        Known(rates.Length > 0, "VAT_RATE_MISSING");
        Need(rates.Length == 1, "VAT_RATE_AMBIGUOUS");
        var rate = rates[0].GetProperty("Rate").GetDecimal();
        // The rate is a fraction, so 27% is expected as 0.27. A value such as 27 is refused.
        Need(rate >= 0m && rate <= decimal.One, "VAT_FRACTION_REQUIRED");

        var drsState = product.GetProperty("DrsState").GetInt32();
        Need(drsState is (int)DrsApplicability.Applicable or (int)DrsApplicability.NotApplicable, "DRS_STATE_UNKNOWN");
        var drsApplicable = drsState == (int)DrsApplicability.Applicable;
        Guid? drsId = product.GetProperty("DrsConfigurationId").ValueKind == JsonValueKind.Null ? null :
            product.GetProperty("DrsConfigurationId").GetGuid();
        // A fee of 0 applies whenever DRS is not applicable, and that 0 must still equal the
        // approved fee.
        decimal fee = 0m;
        if (drsApplicable)
        {
            Known(drsId.HasValue, "DRS_CONFIGURATION");
            var drs = Lookup("DRS", drsId!.Value, "DRS");
            Need(Effective(drs), "DRS_NOT_EFFECTIVE");
            Need(drs.GetProperty("Currency").GetString() == "HUF", "DRS_CURRENCY_CONFLICT");
            fee = drs.GetProperty("FeeAmount").GetDecimal();
        }
        var categoryLinks = Linked("CATEGORY_ASSIGNMENT", productId)
            .Where(j => j.GetProperty("Status").GetInt32() == (int)CatalogueStatus.Active &&
                j.GetProperty("IsPrimary").GetBoolean()).ToArray();
        Known(categoryLinks.Length > 0, "PRIMARY_CATEGORY");
        Need(categoryLinks.Length == 1, "PRIMARY_CATEGORY_AMBIGUOUS");
        var categoryId = categoryLinks[0].GetProperty("CategoryId").GetGuid();
        var category = Lookup("CATEGORY", categoryId, "CATEGORY");
        Need(category.GetProperty("Status").GetInt32() == (int)CatalogueStatus.Active, "CATEGORY_INACTIVE");
        var visibilityRow = Lookup("VISIBILITY", productId, "VISIBILITY");
        var candidates = visibilityRow.GetProperty("Candidates").EnumerateArray().ToArray();
        Known(candidates.Length > 0 && candidates.All(j => j.GetProperty("Enabled").ValueKind is
            JsonValueKind.True or JsonValueKind.False), "VISIBILITY_AUTHORITY");
        // Every candidate must agree on a single Enabled value. For example, one true and one
        // false gives VISIBILITY_AMBIGUOUS.
        var visible = candidates[0].GetProperty("Enabled").GetBoolean();
        Need(candidates.All(j => j.GetProperty("Enabled").GetBoolean() == visible), "VISIBILITY_AMBIGUOUS");

        var images = Linked("IMAGE", productId).Where(j => j.GetProperty("Status").GetInt32() ==
            (int)CatalogueStatus.Active).ToArray();
        // At most one active image is allowed, and if there is one it must be marked primary.
        Need(images.Length <= 1 && (images.Length == 0 || images[0].GetProperty("IsPrimary").GetBoolean()),
            "IMAGE_REFERENCES_NOT_REPRESENTABLE");
        var imageReference = images.Length == 0 ? null : images[0].GetProperty("AssetReference").GetString();
        var imageHash = images.Length == 0 ? null : images[0].GetProperty("Sha256").GetString();

        var woo = Linked("WOO_MAPPING", productId);
        Need(woo.Length <= 1 && woo.All(j => j.GetProperty("State").GetInt32() == (int)CatalogueStatus.Active),
            "WOO_REFERENCE_AMBIGUOUS_OR_RETIRED");
        var wooProduct = woo.Length == 0 ? null : woo[0].GetProperty("ExternalProductId").GetString();
        if (woo.Length == 1)
            Need(woo[0].GetProperty("ExternalVariationId").ValueKind == JsonValueKind.Null,
                "WOO_VARIATION_NOT_LEGACY_REPRESENTABLE");

        var exact = approved.Product with
        {
            ProductId = productId,
            Name = product.GetProperty("Name").GetString()!,
            Amount = product.GetProperty("Amount").GetDecimal(),
            Unit = product.GetProperty("Unit").GetString()!,
            SellingPriceBrutto = product.GetProperty("BaseSellingPriceBrutto").GetDecimal(),
            AgeRestricted = product.GetProperty("AgeRestricted").GetBoolean(),
            Version = row.Version,
            Ean = ean,
            PackageEan = package,
            PackageQuantity = packages.Length == 0 ? null : packageQty,
            TaxClassId = taxId,
            VatRate = rate,
            DrsApplicable = drsApplicable,
            DrsConfigurationId = drsId,
            DrsQuantityPerMerchandiseUnit = product.GetProperty("DrsQuantityPerMerchandiseUnit").GetDecimal(),
            PrimaryCategoryId = categoryId,
            ImageReference = imageReference,
            Barcodes = [.. active.Select(j => new ProductBarcodeBinding(j.GetProperty("Value").GetString()!,
                j.GetProperty("Type").GetInt32() == (int)BarcodeType.UNIT ? "UNIT" : "PACKAGE",
                j.GetProperty("Multiplier").GetDecimal(), true)).OrderBy(x => x.Role, StringComparer.Ordinal)],
        };
        // Every field taken from the raw rows is compared back to the approved product, so the raw
        // data can only confirm the approval and never change it.
        Need(exact.Name == approved.Product.Name && exact.Amount == approved.Product.Amount &&
            exact.Unit == approved.Product.Unit && exact.AgeRestricted == approved.Product.AgeRestricted &&
            exact.Version == approved.Product.Version && exact.Ean == approved.Product.Ean &&
            exact.PackageEan == approved.Product.PackageEan && exact.PackageQuantity == approved.Product.PackageQuantity &&
            exact.DrsConfigurationId == approved.Product.DrsConfigurationId &&
            exact.DrsQuantityPerMerchandiseUnit == approved.Product.DrsQuantityPerMerchandiseUnit,
            "APPROVED_PRODUCT_CONTEXT_CONFLICT");
        Need(exact.SellingPriceBrutto == approved.Product.SellingPriceBrutto &&
            exact.TaxClassId == approved.Product.TaxClassId &&
            exact.VatRate == approved.Product.VatRate && exact.DrsApplicable == approved.Product.DrsApplicable &&
            fee == approved.DrsFee,
            "APPROVED_COMMERCIAL_CONFLICT");
        Need(category.GetProperty("Name").GetString() == approved.Category &&
            exact.PrimaryCategoryId == approved.Product.PrimaryCategoryId &&
            visible == approved.WebshopEnabled, "APPROVED_CATEGORY_VISIBILITY_CONFLICT");
        Need(imageReference == approved.Product.ImageReference && imageHash == approved.LegacyImageHash &&
            wooProduct == approved.WooProductId && approved.ReferenceCoverageConfirmed, "REFERENCE_COVERAGE_CONFLICT");
        // Availability must be known. An available product must also be Active, while a retired
        // product is accepted only as unavailable.
        Need(approved.Available.HasValue && (!approved.Available.Value || status == (int)CatalogueStatus.Active),
            "AVAILABILITY_STATUS_CONFLICT");
        // With no image, the approved legacy cache path must be null or empty.
        if (imageReference is null) Need(string.IsNullOrEmpty(approved.LegacyImagePath), "ABSENT_IMAGE_HAS_CACHE_PATH");
        // The hash must be 64 hex characters, and the cache path is "images/" followed by the
        // lowercased hash. An uppercase hash still passes as long as the path uses its lowercase
        // form.
        if (imageReference is not null)
            Need(imageHash?.Length == 64 && imageHash.All(Uri.IsHexDigit) &&
                approved.LegacyImagePath == "images/" + imageHash.ToLowerInvariant(), "IMAGE_CACHE_MAPPING_CONFLICT");

        // The raw-derived values replace the approved ones only after every comparison above has
        // passed, so the values are equal apart from the lowercased image path.
        var final = approved with { Identity = identity, Product = exact, Stock = stock, DrsFee = fee,
            Category = category.GetProperty("Name").GetString()!, WebshopEnabled = visible,
            WooProductId = wooProduct, LegacyImageHash = imageHash };
        LegacyProductProjectionMapper.Map(new Scope(scope.TenantId, scope.StoreId, now, TimeSpan.FromMinutes(10), "HUF"), final);
        inputs.Add(final);
        var doc = JsonSerializer.Serialize(new
        {
            TenantId = scope.TenantId,
            Schema,
            Revision = proof.Revision,
            RawVersion = row.Version,
            Projection = final,
            References = new
            {
                ImageReferences = images,
                Woo = woo,
                LegacyIds = Linked("LEGACY_ID", productId),
            },
        });
        // The limit is 64 KiB measured in UTF-8 bytes of the serialized row, not in characters.
        Need(System.Text.Encoding.UTF8.GetByteCount(doc) <= 64 * 1024, "PROJECTION_ROW_BOUND");
        projected.Add(new Row("PRODUCT", productId, proof.Revision, doc));
        }

        // Each projected product needed an approved entry, and this count check makes sure the
        // authority approved no product beyond those in the raw rows.
        Need(proof.Inputs.Length == inputs.Count, "AUTHORITY_PRODUCT_SET_MISMATCH");
        var crosswalk = LegacyIdentityCrosswalk.Validate(new Scope(scope.TenantId, scope.StoreId, now,
            TimeSpan.FromMinutes(10), "HUF"), inputs.Select(x => x.Identity).ToArray(), []);
        // Any entry returned by the crosswalk means two identities collide, and the whole batch is
        // refused.
        Need(crosswalk.Count == 0, "CROSSWALK_AMBIGUOUS");
        // The output is ordered by the digest, so the result does not depend on the input order.
        return CatalogueDigest.Ordered(projected);
    }
}
