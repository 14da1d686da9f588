using System.Globalization;
using System.Text;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// The tester webshop (WooCommerce, set up by `provision webshop`): the order webhook, outside the device
/// group, and the sending of the channels' queued publications (the ORDER_STATUS that a POS transition
/// writes), which the host's loop runs (MapCustomersInvoices.cs). The shop is reached through the named
/// HttpClient <see cref="Shop"/>.
/// </summary>
public static class WebshopRoutes
{
    /// <summary>The HttpClient that reaches the shop (Program.cs registers it).</summary>
    public const string Shop = "webshop";

    /// <summary>The webhook's path for the tenant's channel of this key.</summary>
    public static string Webhook(Guid tenant, string key) => $"api/v1/webhooks/woocommerce/{tenant:D}/{Uri.EscapeDataString(key)}";

    public static void MapWebshop(this WebApplication app, Central central)
    {
        // A delivery is authenticated by its X-WC-Webhook-Signature over "{timestamp}.{deliveryId}." + body, keyed
        // with the channel's webhook secret (EnvironmentWebshopSecretProvider's variable, else the one its reference
        // names); a wrong or stale one is refused and nothing is stored.
        app.MapPost("api/v1/webhooks/woocommerce/{tenant:guid}/{key}", async (HttpContext http, Guid tenant, string key, CancellationToken ct) =>
        {
            using var body = new MemoryStream();
            await http.Request.Body.CopyToAsync(body, ct);
            await using var db = central.Factory.Create(tenant);
            var channel = await db.CommerceChannels.AsNoTracking().SingleOrDefaultAsync(x => x.Key == key && x.State == CommerceChannelState.ACTIVE, ct)
                ?? throw new KeyNotFoundException("COMMERCE_CHANNEL_NOT_FOUND");
            var reference = await db.CommerceCredentialReferences.AsNoTracking().Where(x => x.ChannelId == channel.Id && x.State == CommerceCredentialState.ACTIVE)
                .Select(x => x.WebhookSecretReference).SingleOrDefaultAsync(ct) ?? "";
            var secret = await new EnvironmentWebshopSecretProvider().GetWebhookSecretAsync(tenant, channel.Id, ct)
                ?? (reference.StartsWith("env:", StringComparison.Ordinal) ? Environment.GetEnvironmentVariable(reference[4..]) : null);
            string Header(string name) => http.Request.Headers[name].ToString();
            var delivery = Header("X-WC-Webhook-Delivery-ID");
            if (!WooWebhookAuthenticator.Verify(new(secret ?? "", Header("X-WC-Webhook-Signature"), Header("X-WC-Webhook-Timestamp"), delivery,
                    body.ToArray(), central.Clock.UtcNow, TimeSpan.FromMinutes(5))))
                throw new UnauthorizedAccessException("WEBHOOK_SIGNATURE_INVALID");
            return await new EfWebOrderService(db, central.Clock).ReceiveAsync(Order(tenant, channel.Id, delivery, body.ToArray()), ct);
        });
    }

    /// <summary>
    /// A WooCommerce (wc/v3) order as the delivery that EfWebOrderService receives: the shop's numeric id (the
    /// transport's route back), a line's gross unit price its total with tax over its quantity, its VAT the
    /// rate_percent of its tax line as a fraction (as TaxRate holds it), its DRS fee the product's _jallavan_drs_fee.
    /// The customer is the billing e-mail, else the shop's customer id; a payment is never taken as verified.
    /// </summary>
    static ReceiveWebOrderCommand Order(Guid tenant, Guid channel, string delivery, byte[] body)
    {
        using var json = JsonDocument.Parse(body);
        var o = json.RootElement;
        static string Text(JsonElement e, string name) => e.TryGetProperty(name, out var v) && v.ValueKind != JsonValueKind.Null ? v.ToString() : "";
        static decimal Number(string text) => decimal.Parse(text, NumberStyles.Number, CultureInfo.InvariantCulture);
        var rates = o.GetProperty("tax_lines").EnumerateArray().ToDictionary(x => Text(x, "rate_id"), x => Number(Text(x, "rate_percent")) / 100m);
        var lines = o.GetProperty("line_items").EnumerateArray().Select(line =>
        {
            var quantity = Number(Text(line, "quantity"));
            var unit = (Number(Text(line, "total")) + Number(Text(line, "total_tax"))) / quantity;
            var fee = line.GetProperty("meta_data").EnumerateArray().Where(x => Text(x, "key") == "_jallavan_drs_fee").Select(x => Number(Text(x, "value"))).FirstOrDefault();
            var vat = line.GetProperty("taxes").EnumerateArray().Select(x => rates.GetValueOrDefault(Text(x, "id"))).FirstOrDefault();
            var drs = fee > 0 ? quantity : 0m;
            return new WebOrderLineInput(Text(line, "id"), Text(line, "sku"), Text(line, "name"), quantity, unit, vat, fee, drs, unit * quantity + fee * drs, line.GetRawText());
        }).ToArray();
        var email = Text(o.GetProperty("billing"), "email");
        return new(tenant, channel, delivery, WebDeliverySource.WEBHOOK, Text(o, "id"), Text(o, "number"), Text(o, "currency"), email.Length > 0 ? email : Text(o, "customer_id"),
            o.GetProperty("shipping").GetRawText(), Text(o, "payment_method"), Text(o, "transaction_id") is { Length: > 0 } paid ? paid : null, false,
            DateTimeOffset.Parse(Text(o, "date_created_gmt"), CultureInfo.InvariantCulture, DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal), lines, Encoding.UTF8.GetString(body));
    }

    /// <summary>
    /// Sends the queued publications of every active channel (WebPublicationDispatcher: EfWebPublicationService's
    /// claim, TesterWooCommerceTransport with the credential its reference names, the outcome recorded) until none is due.
    /// </summary>
    public static async Task PublishAsync(Central central, HttpClient shop, ILogger logger, CancellationToken ct)
    {
        List<CommerceChannel> channels;
        await using (var all = central.Factory.Create(Guid.Empty))
            channels = await all.CommerceChannels.IgnoreQueryFilters().AsNoTracking().Where(x => x.State == CommerceChannelState.ACTIVE).ToListAsync(ct);
        var transport = new TesterWooCommerceTransport(shop, central.Factory, new EnvironmentCommerceCredentialMaterialProvider());
        foreach (var channel in channels)
            try
            {
                await using var db = central.Factory.Create(channel.TenantId);
                var dispatcher = new WebPublicationDispatcher(new EfWebPublicationService(db), transport, central.Clock);
                while ((await dispatcher.DispatchOneAsync(channel.TenantId, channel.Id, ct)).Found) { }
            }
            catch (Exception error) when (!ct.IsCancellationRequested) { logger.LogError(error, "Web publications of channel {Channel}", channel.Id); }
    }
}
