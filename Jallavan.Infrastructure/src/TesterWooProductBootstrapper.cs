/*
 * Creates or updates one product in the tester shop through its REST API, placing it in a
 * subcategory under a category. BootstrapAsync validates the command before reading credentials.
 * It resolves the category first and then the subcategory with the category as parent, then looks
 * the product up by SKU and either updates or creates it. Every request goes through Send, which
 * throws on a non-success status, so a failed step stops the steps after it.
 */
using System.Text;
using System.Net.Http.Headers;
using System.Text.Json;
using Jallavan.Application;
namespace Jallavan.Infrastructure;
/// <summary>Idempotently creates or updates a Tester Woo product and its categories with prices, stock, age and DRS values.</summary>
public sealed class TesterWooProductBootstrapper : ITesterWooProductBootstrapper
{
    HttpClient _client; ICommerceCredentialMaterialProvider _secrets;
    public TesterWooProductBootstrapper(HttpClient client, ICommerceCredentialMaterialProvider secrets) { _client = client; _secrets = secrets; }
    public async Task<BootstrapTesterWooProductResult> BootstrapAsync(BootstrapTesterWooProductCommand c, CancellationToken ct = default)
    {
        // The base URL must pass the tester-webshop authority check, and only the fixed tester
        // credential reference is accepted.
        var authority = JallavanEndpointAuthority.RequireTesterWebshop(new Uri(c.BaseUrl, UriKind.Absolute));
        if (c.ApiSecretReference != "env:JALLAVAN_TESTER_WOO_API_CREDENTIAL") throw new InvalidOperationException("TESTER_WOO_SECRET_REFERENCE_BLOCKED");
        // Each of the two slugs must carry one of the two allowed prefixes.
        if (!(c.CategorySlug.StartsWith("jallavan-tester-", StringComparison.Ordinal) || c.CategorySlug.StartsWith("jallavan-pos-", StringComparison.Ordinal))
            || !(c.SubcategorySlug.StartsWith("jallavan-tester-", StringComparison.Ordinal) || c.SubcategorySlug.StartsWith("jallavan-pos-", StringComparison.Ordinal)))
            throw new InvalidOperationException("TESTER_WOO_CATEGORY_AUTHORITY_REQUIRED");
        // A blank SKU, a negative price or negative stock is rejected before any credential is
        // read or any request is sent.
        if (string.IsNullOrWhiteSpace(c.Sku) || c.PriceBrutto < 0 || c.StockQuantity < 0) throw new InvalidOperationException("TESTER_WOO_BOOTSTRAP_PLAN_INVALID");
        var material = await _secrets.GetAsync(c.ApiSecretReference, ct) ?? throw new InvalidOperationException("TESTER_WOO_CREDENTIAL_UNAVAILABLE");
        var category = await Category(authority, material, c.CategoryName, c.CategorySlug, null, ct);
        // The subcategory is resolved after the category because its parent must be the category's
        // id.
        var subcategory = await Category(authority, material, c.SubcategoryName, c.SubcategorySlug, category, ct);
        var bySku = await GetArray(authority, material, "wp-json/wc/v3/products?sku=" + Uri.EscapeDataString(c.Sku), ct);
        // More than one product with the SKU is refused rather than picking one of them.
        if (bySku.GetArrayLength() > 1) throw new InvalidOperationException("TESTER_WOO_SKU_COLLISION");
        var images = string.IsNullOrWhiteSpace(c.ImageReference) ? Array.Empty<object>() : new object[] { new { src = c.ImageReference } };
        // Amounts use two decimals in the invariant culture, so 12.5 becomes "12.50". The product
        // is assigned only to the subcategory, and it is published and visible when WebshopEnabled
        // is set, otherwise it is a hidden draft.
        var payload = JsonSerializer.Serialize(new
        {
            name = c.ProductName, sku = c.Sku, type = "simple",
            status = c.WebshopEnabled ? "publish" : "draft",
            catalog_visibility = c.WebshopEnabled ? "visible" : "hidden",
            regular_price = c.PriceBrutto.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture),
            manage_stock = true, stock_quantity = c.StockQuantity,
            categories = new[] { new { id = subcategory } }, images,
            meta_data = new[] { new { key = "_jallavan_age_restricted", value = c.AgeRestricted ? "yes" : "no" }, new { key = "_jallavan_drs_fee", value = c.DrsFee.ToString("0.00", System.Globalization.CultureInfo.InvariantCulture) }, new { key = "_jallavan_tester_authority", value = "api.tester.example" } },
            description = "JALLAVAN Tester Central authoritative product projection."
        });
        // A single SKU match is updated in place with PUT and reported with the final flag true.
        // The response body is not used.
        if (bySku.GetArrayLength() == 1) { var id = bySku[0].GetProperty("id").GetInt64(); await Send(authority, material, HttpMethod.Put, $"wp-json/wc/v3/products/{id}", payload, ct); return new BootstrapTesterWooProductResult(id, category, subcategory, c.Sku, true); }
        // No match creates the product with POST, takes the new id from the response and reports
        // the flag as false.
        var created = await Send(authority, material, HttpMethod.Post, "wp-json/wc/v3/products", payload, ct); return new BootstrapTesterWooProductResult(created.GetProperty("id").GetInt64(), category, subcategory, c.Sku, false);
    }
    async Task<long> Category(Uri authority, CommerceCredentialMaterial material, string name, string slug, long? parent, CancellationToken ct)
    {
        var existing = await GetArray(authority, material, "wp-json/wc/v3/products/categories?slug=" + Uri.EscapeDataString(slug), ct);
        if (existing.GetArrayLength() > 1) throw new InvalidOperationException("TESTER_WOO_CATEGORY_COLLISION");
        // An existing category is reused only when its name and parent agree. A missing parent
        // field counts as 0, so a top-level request with parent null matches a category whose
        // parent is 0. Any difference throws.
        if (existing.GetArrayLength() == 1) { var item = existing[0]; var currentParent = item.TryGetProperty("parent", out var p) ? p.GetInt64() : 0; if (item.GetProperty("name").GetString() != name || currentParent != (parent ?? 0)) throw new InvalidOperationException("TESTER_WOO_CATEGORY_CONTEXT_MISMATCH"); return item.GetProperty("id").GetInt64(); }
        // A new category gets parent 0 when none is given, which makes it top-level.
        var payload = JsonSerializer.Serialize(new { name, slug, parent = parent ?? 0 });
        var result = await Send(authority, material, HttpMethod.Post, "wp-json/wc/v3/products/categories", payload, ct); return result.GetProperty("id").GetInt64();
    }
    async Task<JsonElement> GetArray(Uri authority, CommerceCredentialMaterial material, string path, CancellationToken ct) => await Send(authority, material, HttpMethod.Get, path, null, ct);
    async Task<JsonElement> Send(Uri authority, CommerceCredentialMaterial material, HttpMethod method, string path, string? payload, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, new Uri(authority, path));
        request.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes(material.ConsumerKey + ":" + material.ConsumerSecret)));
        if (payload is not null) request.Content = new StringContent(payload, Encoding.UTF8, "application/json");
        using var response = await _client.SendAsync(request, HttpCompletionOption.ResponseContentRead, ct);
        // The body is read before the status check, and a non-success status throws
        // TESTER_WOO_HTTP_ followed by the code.
        var text = await response.Content.ReadAsStringAsync(ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException($"TESTER_WOO_HTTP_{(int)response.StatusCode}");
        // The root element is cloned because the JsonDocument is disposed on return.
        using var document = JsonDocument.Parse(text); return document.RootElement.Clone();
    }
}
