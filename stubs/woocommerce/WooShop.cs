// Stand-in for the WooCommerce REST API of the tester webshop, not the real shop: the HTTP side and the shop's
// memory. Under wp-json/wc/v3/, with the consumer key and secret as Basic credential (else 401 in Woo's error shape):
// products (list filtered by sku and status, paged by per_page/page with X-WP-Total and X-WP-TotalPages; get,
// create, update; a SKU is unique), product categories (list by slug, create) and orders (get; update of status
// and meta_data). POST stand-in/orders is the shop's customer side: it places an order from the kept products
// (prices entered including tax, one tax rate) and delivers it to the central's webhook, signed as 001's
// WooWebhookAuthenticator.Verify checks: Base64 HMAC-SHA256 over "{timestamp}.{deliveryId}." and the body.
using System.Globalization;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;

namespace Jallavan.Stubs.WooCommerce;

/// <summary>ApiCredentialJson: {"consumerKey":"ck_…","consumerSecret":"cs_…"}; WebhookHandler: the handler deliveries go through (null: a plain HttpClient).</summary>
public sealed record WooShopOptions(string ApiCredentialJson, string WebhookSecret, Uri? WebhookUrl, decimal TaxRatePercent = 27m, HttpMessageHandler? WebhookHandler = null);

public static class WooShop
{
    public static WebApplication Build(string urls, WooShopOptions options)
    {
        var credential = JsonSerializer.Deserialize<Credential>(options.ApiCredentialJson is { Length: > 0 } text ? text : "null", new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
        if (credential is not { ConsumerKey.Length: > 0, ConsumerSecret.Length: > 0 })
            throw new InvalidOperationException("JALLAVAN_TESTER_WOO_API_CREDENTIAL must hold {\"consumerKey\":\"ck_…\",\"consumerSecret\":\"cs_…\"}");
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(urls);
        // The slim builder leaves out Kestrel's https configuration; this reads Kestrel:Certificates:Default.
        builder.WebHost.UseKestrelHttpsConfiguration();
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var shop = new Shop(options, () => Address(app));
        var api = app.MapGroup("/wp-json/wc/v3").AddEndpointFilter(async (context, next) => Refused(context.HttpContext.Request, credential) is { } refused ? refused : await next(context));
        api.MapGet("/products", shop.Products);
        api.MapGet("/products/{id:long}", (long id) => shop.Product(id));
        api.MapPost("/products", async (HttpContext http) => await Body(http.Request) is { } body ? shop.SaveProduct(null, body) : InvalidJson());
        api.MapPut("/products/{id:long}", async (HttpContext http, long id) => await Body(http.Request) is { } body ? shop.SaveProduct(id, body) : InvalidJson());
        api.MapGet("/products/categories", shop.Categories);
        api.MapPost("/products/categories", async (HttpContext http) => await Body(http.Request) is { } body ? shop.AddCategory(body) : InvalidJson());
        api.MapGet("/orders/{id:long}", (long id) => shop.Order(id));
        api.MapPut("/orders/{id:long}", async (HttpContext http, long id) => await Body(http.Request) is { } body ? shop.UpdateOrder(id, body) : InvalidJson());
        app.MapPost("/stand-in/orders", async (HttpContext http) => await Body(http.Request) is { } body ? await shop.PlaceAsync(body) : InvalidJson());
        return app;
    }

    /// <summary>The base address of a started stand-in, e.g. http://127.0.0.1:5107/ or https://localhost/.</summary>
    public static string Address(WebApplication app) =>
        new Uri(app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First()).ToString();

    sealed record Credential(string ConsumerKey, string ConsumerSecret);

    /// <summary>Woo's answers to a request without a Basic credential, or with another key or secret.</summary>
    static IResult? Refused(HttpRequest request, Credential credential)
    {
        var header = request.Headers.Authorization.ToString();
        if (!header.StartsWith("Basic ", StringComparison.OrdinalIgnoreCase)) return Error("woocommerce_rest_cannot_view", "Sorry, you cannot list resources.", 401);
        string pair;
        try { pair = Encoding.UTF8.GetString(Convert.FromBase64String(header[6..].Trim())); }
        catch (FormatException) { pair = ""; }
        var colon = pair.IndexOf(':');
        if (colon < 0 || pair[..colon] != credential.ConsumerKey) return Error("woocommerce_rest_authentication_error", "Consumer key is invalid.", 401);
        return pair[(colon + 1)..] == credential.ConsumerSecret ? null : Error("woocommerce_rest_authentication_error", "Consumer secret is invalid.", 401);
    }

    static async Task<JsonObject?> Body(HttpRequest request)
    {
        try { return await JsonNode.ParseAsync(request.Body) as JsonObject; }
        catch (JsonException) { return null; }
    }

    static IResult InvalidJson() => Error("rest_invalid_json", "Invalid JSON body passed.", 400);

    static IResult Error(string code, string message, int status) =>
        Json(new JsonObject { ["code"] = code, ["message"] = message, ["data"] = new JsonObject { ["status"] = status } }, status);

    static IResult Json(JsonNode node, int status = 200) => Results.Text(node.ToJsonString(), "application/json; charset=UTF-8", null, status);

    static string Money(decimal value) => value.ToString("0.00", CultureInfo.InvariantCulture);

    /// <summary>A price or fee as Woo keeps it (a string such as "1290.00", or a number); blank is 0.</summary>
    static decimal Amount(JsonNode? node) => node switch
    {
        JsonValue value when value.TryGetValue<decimal>(out var number) => number,
        JsonValue value when value.TryGetValue<string>(out var text) && decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var parsed) => parsed,
        _ => 0m
    };

    sealed class Shop(WooShopOptions options, Func<string> source)
    {
        static readonly string[] OrderStatuses = ["pending", "processing", "on-hold", "completed", "cancelled", "refunded", "failed", "trash"];
        readonly object gate = new();
        readonly List<JsonObject> products = [], categories = [];
        readonly Dictionary<long, JsonObject> orders = [];
        readonly HttpClient webhook = options.WebhookHandler is { } handler ? new HttpClient(handler, false) : new HttpClient();
        // Products and orders share one id sequence, as WordPress posts do; terms, order items and meta have their own.
        long post, term, item, meta;

        public IResult Products(HttpContext http)
        {
            var query = http.Request.Query;
            string sku = query["sku"].ToString(), status = query["status"].ToString();
            lock (gate) return Page(http, products.Where(x => (sku.Length == 0 || (string?)x["sku"] == sku) && (status is "" or "any" || (string?)x["status"] == status)));
        }

        public IResult Product(long id)
        {
            lock (gate) return products.FirstOrDefault(x => (long)x["id"]! == id) is { } product ? Json(product.DeepClone()) : Error("woocommerce_rest_product_invalid_id", "Invalid ID.", 404);
        }

        /// <summary>POST (id null) creates a product, PUT updates the one with this id: the fields given replace the kept ones, meta_data merged by key.</summary>
        public IResult SaveProduct(long? id, JsonObject body)
        {
            lock (gate)
            {
                var product = id is null ? null : products.FirstOrDefault(x => (long)x["id"]! == id);
                if (id is not null && product is null) return Error("woocommerce_rest_product_invalid_id", "Invalid ID.", 404);
                if ((string?)body["sku"] is { Length: > 0 } sku && products.Any(x => x != product && (string?)x["sku"] == sku)) return Error("product_invalid_sku", "Invalid or duplicated SKU.", 400);
                if (product is null)
                {
                    product = new JsonObject { ["id"] = ++post, ["name"] = "", ["slug"] = "", ["type"] = "simple", ["status"] = "publish", ["sku"] = "", ["price"] = "", ["regular_price"] = "",
                        ["manage_stock"] = false, ["stock_quantity"] = null, ["categories"] = new JsonArray(), ["images"] = new JsonArray(), ["meta_data"] = new JsonArray() };
                    products.Add(product);
                }
                foreach (var (name, value) in body)
                {
                    if (name == "id") continue;
                    else if (name == "meta_data" && value is JsonArray entries) MergeMeta(product["meta_data"]!.AsArray(), entries);
                    else if (name == "categories" && value is JsonArray links)
                        product[name] = new JsonArray(links.Select(x => categories.FirstOrDefault(c => (long)c["id"]! == (long?)x?["id"]) is { } c
                            ? new JsonObject { ["id"] = c["id"]!.DeepClone(), ["name"] = c["name"]!.DeepClone(), ["slug"] = c["slug"]!.DeepClone() } : x?.DeepClone()).ToArray());
                    else product[name] = value?.DeepClone();
                }
                // In Woo a product on sale gets its sale_price as price; here price always copies
                // regular_price, so a sale_price sent in is stored but never used.
                product["price"] = product["regular_price"]?.DeepClone();
                // Woo keeps stock as a whole number (wc_stock_amount), whatever form it was sent in.
                if (product["stock_quantity"] is JsonValue stock && stock.TryGetValue<decimal>(out var units)) product["stock_quantity"] = (int)units;
                // WordPress's sanitize_title also strips accents and punctuation, and WordPress
                // keeps slugs unique; here the name is only lowercased and its words joined with
                // hyphens, and two products may end up with the same slug.
                if ((string?)product["slug"] == "") product["slug"] = Slug((string?)product["name"] ?? "");
                return Json(product.DeepClone(), id is null ? 201 : 200);
            }
        }

        public IResult Categories(HttpContext http)
        {
            var slug = http.Request.Query["slug"].ToString();
            lock (gate) return Page(http, categories.Where(x => slug.Length == 0 || (string?)x["slug"] == slug));
        }

        public IResult AddCategory(JsonObject body)
        {
            if ((string?)body["name"] is not { Length: > 0 } name) return Error("rest_missing_callback_param", "Missing parameter(s): name", 400);
            lock (gate)
            {
                var category = new JsonObject { ["id"] = ++term, ["name"] = name, ["slug"] = (string?)body["slug"] is { Length: > 0 } slug ? slug : Slug(name),
                    ["parent"] = (long?)body["parent"] ?? 0L, ["description"] = "", ["count"] = 0 };
                categories.Add(category);
                return Json(category.DeepClone(), 201);
            }
        }

        public IResult Order(long id)
        {
            lock (gate) return orders.TryGetValue(id, out var order) ? Json(order.DeepClone()) : Error("woocommerce_rest_shop_order_invalid_id", "Invalid ID.", 404);
        }

        public IResult UpdateOrder(long id, JsonObject body)
        {
            if (body["status"] is { } status && !OrderStatuses.Contains(status.GetValueKind() == JsonValueKind.String ? (string?)status : null))
                return Error("rest_invalid_param", "Invalid parameter(s): status", 400);
            lock (gate)
            {
                if (!orders.TryGetValue(id, out var order)) return Error("woocommerce_rest_shop_order_invalid_id", "Invalid ID.", 404);
                // Woo's order update also takes billing, shipping, line items and other fields;
                // only status and meta_data change here, and every other field in the body is
                // ignored.
                if (body["status"] is { } next) order["status"] = next.DeepClone();
                if (body["meta_data"] is JsonArray entries) MergeMeta(order["meta_data"]!.AsArray(), entries);
                return Json(order.DeepClone());
            }
        }

        /// <summary>
        /// Places an order of {lines:[{sku,quantity}], payment_method?, email?} from the kept products, takes the
        /// quantities off managed stock, keeps the order and delivers it to the webhook.
        /// </summary>
        public async Task<IResult> PlaceAsync(JsonObject body)
        {
            if (body["lines"] is not JsonArray { Count: > 0 } lines) return Error("stand_in_lines_required", "lines [{sku, quantity}] are required.", 400);
            var method = (string?)body["payment_method"] ?? "cod";
            var email = (string?)body["email"] ?? "buyer@example.com";
            string json;
            lock (gate)
            {
                var picked = new List<(JsonObject Product, int Quantity)>();
                foreach (var line in lines)
                {
                    var sku = (string?)line?["sku"] ?? "";
                    if (products.FirstOrDefault(x => sku.Length > 0 && (string?)x["sku"] == sku) is not { } product) return Error("stand_in_unknown_sku", $"No product has SKU '{sku}'.", 400);
                    if (line!["quantity"] is not JsonValue value || !value.TryGetValue<int>(out var quantity) || quantity < 1) return Error("stand_in_invalid_quantity", $"The quantity of '{sku}' must be a whole number of at least 1.", 400);
                    picked.Add((product, quantity));
                }
                decimal total = 0, totalTax = 0;
                var items = new JsonArray();
                foreach (var (product, quantity) in picked)
                {
                    // Prices are entered including tax: the net line is the gross line divided by (1 + rate).
                    var unit = Amount(product["regular_price"]);
                    var gross = unit * quantity;
                    var net = Math.Round(gross / (1 + options.TaxRatePercent / 100), 2, MidpointRounding.AwayFromZero);
                    var drs = product["meta_data"]!.AsArray().OfType<JsonObject>().FirstOrDefault(x => (string?)x["key"] == "_jallavan_drs_fee");
                    items.Add(new JsonObject
                    {
                        ["id"] = ++item, ["name"] = product["name"]?.DeepClone(), ["product_id"] = product["id"]!.DeepClone(), ["variation_id"] = 0, ["quantity"] = quantity, ["tax_class"] = "",
                        ["subtotal"] = Money(net), ["subtotal_tax"] = Money(gross - net), ["total"] = Money(net), ["total_tax"] = Money(gross - net),
                        ["taxes"] = new JsonArray(new JsonObject { ["id"] = 1, ["total"] = Money(gross - net), ["subtotal"] = Money(gross - net) }),
                        ["meta_data"] = drs is null ? new JsonArray() : new JsonArray(new JsonObject { ["key"] = "_jallavan_drs_fee", ["value"] = drs["value"]?.DeepClone() }),
                        ["sku"] = (string?)product["sku"], ["price"] = unit
                    });
                    total += gross + Amount(drs?["value"]) * quantity;
                    totalTax += gross - net;
                    if (product["manage_stock"] is JsonValue managed && managed.TryGetValue<bool>(out var manage) && manage && product["stock_quantity"] is JsonValue stock && stock.TryGetValue<int>(out var left))
                        product["stock_quantity"] = left - quantity;
                }
                var id = ++post;
                var order = new JsonObject
                {
                    ["id"] = id, ["number"] = id.ToString(CultureInfo.InvariantCulture), ["status"] = "processing", ["currency"] = "HUF", ["prices_include_tax"] = true,
                    ["date_created_gmt"] = DateTime.UtcNow.ToString("yyyy-MM-ddTHH:mm:ss", CultureInfo.InvariantCulture), ["customer_id"] = 0,
                    ["billing"] = new JsonObject { ["first_name"] = "Teszt", ["last_name"] = "Vevő", ["email"] = email, ["phone"] = "+36301234567", ["address_1"] = "Fő utca 1.", ["city"] = "Budapest", ["postcode"] = "1011", ["country"] = "HU" },
                    ["shipping"] = new JsonObject { ["first_name"] = "Teszt", ["last_name"] = "Vevő", ["address_1"] = "Fő utca 1.", ["city"] = "Budapest", ["postcode"] = "1011", ["country"] = "HU" },
                    ["payment_method"] = method, ["payment_method_title"] = method switch { "cod" => "Utánvét", "bacs" => "Közvetlen banki átutalás", _ => method }, ["transaction_id"] = "",
                    ["line_items"] = items,
                    ["tax_lines"] = new JsonArray(new JsonObject { ["id"] = 1, ["rate_code"] = "HU-ÁFA-1", ["rate_id"] = 1, ["label"] = "ÁFA", ["compound"] = false, ["tax_total"] = Money(totalTax), ["rate_percent"] = options.TaxRatePercent }),
                    ["fee_lines"] = new JsonArray(), ["total"] = Money(total), ["total_tax"] = Money(totalTax), ["meta_data"] = new JsonArray()
                };
                orders[id] = order;
                json = order.ToJsonString();
            }
            return Json(new JsonObject { ["order"] = JsonNode.Parse(json), ["webhookStatus"] = await DeliverAsync(json) });
        }

        /// <summary>POSTs the order to the webhook as Woo's order.created delivery; answers the HTTP status, 0 with no webhook or no connection.</summary>
        async Task<int> DeliverAsync(string json)
        {
            if (options.WebhookUrl is null) return 0;
            var body = Encoding.UTF8.GetBytes(json);
            var timestamp = DateTimeOffset.UtcNow.ToUnixTimeSeconds().ToString(CultureInfo.InvariantCulture);
            var delivery = Guid.NewGuid().ToString("D");
            // Woo signs a delivery with a Base64 HMAC-SHA256 over the body alone; here
            // "{timestamp}.{deliveryId}." goes ahead of the body, so a check written for Woo's own
            // signature fails on these deliveries.
            var signature = Convert.ToBase64String(HMACSHA256.HashData(Encoding.UTF8.GetBytes(options.WebhookSecret), (byte[])[.. Encoding.UTF8.GetBytes($"{timestamp}.{delivery}."), .. body]));
            using var request = new HttpRequestMessage(HttpMethod.Post, options.WebhookUrl) { Content = new ByteArrayContent(body) };
            request.Content.Headers.ContentType = new("application/json") { CharSet = "utf-8" };
            foreach (var (name, value) in new[] { ("X-WC-Webhook-Source", source()), ("X-WC-Webhook-Topic", "order.created"), ("X-WC-Webhook-Resource", "order"), ("X-WC-Webhook-Event", "created"),
                ("X-WC-Webhook-ID", "1"), ("X-WC-Webhook-Delivery-ID", delivery), ("X-WC-Webhook-Timestamp", timestamp), ("X-WC-Webhook-Signature", signature) })
                request.Headers.Add(name, value);
            try
            {
                using var response = await webhook.SendAsync(request);
                return (int)response.StatusCode;
            }
            catch (Exception error) when (error is HttpRequestException or TaskCanceledException) { return 0; }
        }

        /// <summary>meta_data entries given by key replace the value kept under that key, or are added with a new id.</summary>
        void MergeMeta(JsonArray kept, JsonArray entries)
        {
            foreach (var entry in entries.OfType<JsonObject>())
            {
                var key = (string?)entry["key"];
                var existing = kept.OfType<JsonObject>().FirstOrDefault(x => (string?)x["key"] == key);
                if (existing is null) kept.Add(existing = new JsonObject { ["id"] = ++meta, ["key"] = key });
                existing["value"] = entry["value"]?.DeepClone();
            }
        }

        static IResult Page(HttpContext http, IEnumerable<JsonObject> rows)
        {
            var all = rows.ToList();
            var perPage = int.TryParse(http.Request.Query["per_page"], out var size) ? Math.Clamp(size, 1, 100) : 10;
            var page = int.TryParse(http.Request.Query["page"], out var number) ? Math.Max(1, number) : 1;
            // Woo also sends a Link header with the next and previous page addresses; only the two
            // X-WP totals are set here.
            http.Response.Headers["X-WP-Total"] = all.Count.ToString(CultureInfo.InvariantCulture);
            http.Response.Headers["X-WP-TotalPages"] = ((all.Count + perPage - 1) / perPage).ToString(CultureInfo.InvariantCulture);
            return Json(new JsonArray(all.Skip((page - 1) * perPage).Take(perPage).Select(x => x.DeepClone()).ToArray()));
        }

        static string Slug(string name) => string.Join('-', name.ToLowerInvariant().Split(' ', StringSplitOptions.RemoveEmptyEntries));
    }
}
