/*
 * Classifies startup exceptions into short category codes, recognises a sale-total rejection that
 * is expected, picks a product whose non-positive stock matches between the local and
 * authoritative catalogues, and drives a certification of the cart UI against the installed
 * catalogue. Certification throws InvalidOperationException messages with the CERTIFICATION_
 * prefix, and SafeDiagnostic checks that prefix before anything else. Each certification step
 * writes a PASS record through TesterStartupAudit and clears the cart, so the next step starts
 * with an empty cart.
 */
namespace DorleNix;

using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading.Tasks;
using System.Windows;
using Microsoft.Data.Sqlite;
using Microsoft.Win32;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;
using Drawing = System.Drawing;

public partial class App
{
    /// <summary>
    /// The checks run in a fixed order and the first match wins, so an explicit prefix token beats
    /// a SqliteException, which beats every catalogue rule.
    /// </summary>
    internal static string SafeDiagnostic(Exception error)
    {
        var chain = Chain(error).ToArray();
        var messages = chain.Select(x => x.Message).ToArray();
        // Messages are split on spaces, colons and parentheses, so "failed (OFFLINE_QUEUE_FULL)."
        // yields the token "OFFLINE_QUEUE_FULL." and the trailing period is trimmed on return.
        var explicitCategory = messages.SelectMany(x => x.Split(' ', ':', '(', ')')).FirstOrDefault(x => x.StartsWith("CERTIFICATION_", StringComparison.Ordinal) || x.StartsWith("PHYSICAL_", StringComparison.Ordinal) || x.StartsWith("TESTER_RECEIPT_", StringComparison.Ordinal) || x.StartsWith("TESTER_LOCAL_", StringComparison.Ordinal) || x.StartsWith("OFFLINE_", StringComparison.Ordinal));
        if (explicitCategory is not null) return "STARTUP_CATEGORY_" + explicitCategory.TrimEnd('.', ',', ';');
        if (chain.OfType<SqliteException>().FirstOrDefault() is { } sql) return $"STARTUP_CATEGORY_SQLITE_{sql.SqliteErrorCode}_{sql.SqliteExtendedErrorCode}";
        // Only failures whose messages mention bootstrap, catalog, or a barcode or product payload
        // reach the catalogue codes below. "CATALOG" also matches "CATALOGUE". Any other failure
        // falls back to SafeCode.
        if (!messages.Any(x => x.Contains("BOOTSTRAP", StringComparison.OrdinalIgnoreCase) || x.Contains("CATALOG", StringComparison.OrdinalIgnoreCase) || x.Contains("BARCODE_PAYLOAD", StringComparison.OrdinalIgnoreCase) || x.Contains("PRODUCT_PAYLOAD", StringComparison.OrdinalIgnoreCase))) return "STARTUP_CATEGORY_" + SafeCode(error);
        // Timeouts are tested before HTTP status, so a cancelled request whose chain also holds an
        // HttpRequestException still reports a timeout.
        if (chain.Any(x => x is TaskCanceledException or TimeoutException) || messages.Any(x => x.Contains("TIMEOUT", StringComparison.OrdinalIgnoreCase))) return "CATALOGUE_TIMEOUT_auth_SUCCEEDED_endpoint_api_v1_sync_bootstrap";
        var httpStatus = chain.OfType<HttpRequestException>().FirstOrDefault(x => x.StatusCode.HasValue)?.StatusCode;
        if (httpStatus is HttpStatusCode.Unauthorized or HttpStatusCode.Forbidden) return $"CATALOGUE_AUTH_FAILED_HTTP_{(int)httpStatus.Value}_endpoint_api_v1_sync_bootstrap";
        // Statuses other than 401 and 403 land here, so a 500 gives
        // CATALOGUE_HTTP_FAILED_HTTP_500_auth_SUCCEEDED_endpoint_api_v1_sync_bootstrap.
        if (httpStatus is not null) return $"CATALOGUE_HTTP_FAILED_HTTP_{(int)httpStatus.Value}_auth_SUCCEEDED_endpoint_api_v1_sync_bootstrap";
        if (chain.Any(x => x is JsonException) || messages.Any(x => x.Contains("DESERIALIZATION", StringComparison.OrdinalIgnoreCase))) return "CATALOGUE_DESERIALIZATION_FAILED_auth_SUCCEEDED_endpoint_api_v1_sync_bootstrap";
        if (messages.Any(x => x.Contains("PROTOCOL", StringComparison.OrdinalIgnoreCase))) return "CATALOGUE_PROTOCOL_FAILED_endpoint_api_v1_sync_bootstrap";
        if (messages.Any(x => x.Contains("SQLITE", StringComparison.OrdinalIgnoreCase) || x.Contains("CACHE", StringComparison.OrdinalIgnoreCase))) return "CATALOGUE_CACHE_FAILED";
        // Reached when a catalogue-related failure matched none of the specific rules above.
        return "CATALOGUE_VALIDATION_FAILED_auth_SUCCEEDED_endpoint_api_v1_sync_bootstrap";
    }

    /// <summary>
    /// The OFFLINE variant matches only when the message equals the code exactly, not when it
    /// merely contains it.
    /// </summary>
    internal static bool IsExpectedSaleTotalRejection(Exception error)
        => Chain(error).Any(x => x is TesterCentralApiException { Code: "POS_SALE_TOTAL_CHANGED" } or InvalidOperationException { Message: "OFFLINE_SALE_TOTAL_CHANGED" });

    internal static (Product Local, Product Authoritative)? SelectConvergedNonPositiveStockCertificationProduct(IReadOnlyList<Product> local, IReadOnlyList<Product> authoritative)
    {
        // Only local products with stock of zero or below are indexed. Two such products sharing a
        // CentralId make ToDictionary throw.
        var localByIdentity = local.Where(x => x.Stock <= 0).ToDictionary(x => x.CentralId);
        // Stock descending puts 0 ahead of -3, so a zero-stock match is preferred. CentralId
        // breaks ties so the choice is repeatable. Both sides must agree on stock and ordinal EAN,
        // otherwise the next candidate is tried, and null means none agreed.
        foreach (var remote in authoritative
            .Where(x => x.Stock <= 0 && !string.IsNullOrWhiteSpace(x.Ean) && Gtin.IsValid(x.Ean) && !x.AgeRestricted && x.Price > decimal.Zero)
            .OrderByDescending(x => x.Stock)
            .ThenBy(x => x.CentralId))
            if (localByIdentity.TryGetValue(remote.CentralId, out var localProduct) && localProduct.Stock == remote.Stock && string.Equals(localProduct.Ean, remote.Ean, StringComparison.Ordinal))
                return (localProduct, remote);
        return null;
    }

    /// <summary>
    /// Runs the cart UI certification against the installed catalogue. Each check throws a
    /// CERTIFICATION_ code that SafeDiagnostic surfaces.
    /// </summary>
    internal static void CertifyInstalledCartUi(MainWindow window, IReadOnlyList<Product> products)
    {
        // Fewer than 1000 products is treated as not being a real catalogue.
        if (products.Count < 1000) throw new InvalidOperationException("CERTIFICATION_REAL_CATALOGUE_COUNT_IMPLAUSIBLE");
        var scan = products.FirstOrDefault(x => !string.IsNullOrWhiteSpace(x.Ean)) ?? throw new InvalidOperationException("CERTIFICATION_REAL_BARCODE_MISSING");
        // A repeated scan must increment, never add a duplicate line.
        window.AcceptanceScan(scan.Ean!); window.AcceptanceScan(scan.Ean!);
        // Two separate lines for the scanned EAN make SingleOrDefault throw rather than return
        // null.
        var cartLine = window.AcceptanceCart.SingleOrDefault(x => !x.IsDrs && x.Ean == scan.Ean);
        if (cartLine is null || cartLine.Quantity < 2) throw new InvalidOperationException("CERTIFICATION_REPEAT_SCAN_FAILED");
        TesterStartupAudit.Write("installed-slice1-step", "PASS", "repeat-scan");
        window.AcceptanceClear();
        // Readable reduced query: first characters of a real product, selected by stable CentralId.
        var query = (scan.Name ?? "").Trim(); if (query.Length > 12) query = query[..12];
        // The hit is matched by CentralId, so other products matching the shortened name do not
        // cause a failure.
        var searched = window.AcceptanceSearch(query).FirstOrDefault(x => x.CentralId == scan.CentralId) ?? throw new InvalidOperationException("CERTIFICATION_KEYBOARD_SEARCH_FAILED");
        window.AcceptanceSelect(searched);
        if (!window.AcceptanceCart.Any(x => !x.IsDrs && x.Ean == scan.Ean)) throw new InvalidOperationException("CERTIFICATION_SEARCH_TO_CART_FAILED");
        TesterStartupAudit.Write("installed-slice1-step", "PASS", "search-to-cart");
        window.AcceptanceClear();
        // Zero and negative stock are real catalogue truth and must remain selectable into the cart.
        var zero = products.FirstOrDefault(x => x.Stock == 0 && x.CentralId != Guid.Empty) ?? throw new InvalidOperationException("CERTIFICATION_ZERO_STOCK_PRODUCT_MISSING");
        window.AcceptanceSelect(zero);
        if (!window.AcceptanceCart.Any(x => !x.IsDrs)) throw new InvalidOperationException("CERTIFICATION_ZERO_STOCK_TO_CART_FAILED");
        TesterStartupAudit.Write("installed-slice1-step", "PASS", "zero-stock-to-cart");
        window.AcceptanceClear();
        var negative = products.FirstOrDefault(x => x.Stock < 0 && x.CentralId != Guid.Empty) ?? throw new InvalidOperationException("CERTIFICATION_NEGATIVE_STOCK_PRODUCT_MISSING");
        window.AcceptanceSelect(negative);
        if (!window.AcceptanceCart.Any(x => !x.IsDrs)) throw new InvalidOperationException("CERTIFICATION_NEGATIVE_STOCK_TO_CART_FAILED");
        TesterStartupAudit.Write("installed-slice1-step", "PASS", "negative-stock-to-cart");
        window.AcceptanceClear();
        // HasDrs descending puts DRS products first, then the lowest stock, and at most 20
        // products are kept.
        Product[] stressTargets = products
            .Where(x => x.CentralId != Guid.Empty && !string.IsNullOrWhiteSpace(x.Ean))
            .OrderByDescending(x => x.HasDrs)
            .ThenBy(x => x.Stock)
            .Take(20)
            .ToArray();
        // Barcodes is copied into a new list, so the replacement product does not share its
        // barcode list with the catalogue entry.
        static Product CopyProduct(Product x) => new()
        {
            CentralId=x.CentralId,Ean=x.Ean,Name=x.Name,AuthorityName=x.AuthorityName,Price=x.Price,Category=x.Category,
            Amount=x.Amount,Unit=x.Unit,Stock=x.Stock,HasDrs=x.HasDrs,AgeRestricted=x.AgeRestricted,WebshopEnabled=x.WebshopEnabled,
            PackageEan=x.PackageEan,PackageQuantity=x.PackageQuantity,DrsQuantity=x.DrsQuantity,Barcodes=x.Barcodes.ToList(),Version=x.Version,
            PrimaryCategoryId=x.PrimaryCategoryId,TaxClassId=x.TaxClassId,DrsConfigurationId=x.DrsConfigurationId,
            PurchaseCostBrutto=x.PurchaseCostBrutto,TargetGrossMargin=x.TargetGrossMargin,ImagePath=x.ImagePath
        };
        if (stressTargets.Length < 5) throw new InvalidOperationException("CERTIFICATION_SEARCH_STRESS_PRODUCTS_MISSING");
        // Targets are reused in turn by index modulo count. With 20 targets each is used five
        // times. With 7, the first two are used 15 times.
        for (int i=0;i<100;i++)
        {
            var target=stressTargets[i % stressTargets.Length];
            string stressQuery=target.Ean!;
            Product candidate=window.AcceptanceSearch(stressQuery).FirstOrDefault(x=>x.CentralId==target.CentralId) ?? throw new InvalidOperationException("CERTIFICATION_SEARCH_STRESS_LOOKUP_FAILED");
            // The catalogue entry is replaced between the search and the selection, so the
            // selection runs right after a product update.
            window.ReplaceTesterProducts([CopyProduct(target)]);
            // The selected product carries only identity and matched-barcode fields from the
            // search hit, with no price or stock.
            var product=new Product { CentralId=candidate.CentralId, Ean=candidate.Ean, MatchedBarcode=candidate.MatchedBarcode, MatchedBarcodeRole=candidate.MatchedBarcodeRole, MatchedBarcodeMultiplier=candidate.MatchedBarcodeMultiplier };
            window.AcceptanceSelect(product);
            if (!window.AcceptanceCart.Any(x=>!x.IsDrs)) throw new InvalidOperationException("CERTIFICATION_SEARCH_STRESS_CART_FAILED");
            window.AcceptanceClear();
        }
        // Written only after all 100 iterations finish without throwing.
        TesterStartupAudit.Write("installed-slice1-step","PASS","search_select_cart_100_with_delta_projection_upsert_zero_crashes");
    }
}
