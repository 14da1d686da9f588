/*
 * Computes lowercase hex SHA-256 fingerprints of tester provisioning commands, checks HMAC
 * signatures on incoming webhooks, and holds the rules for web order state changes, payment
 * classification, status payloads sent to the shop, retry of remote deliveries and a dry-run plan
 * for linking products by SKU. Both fingerprint helpers reuse WooWebhookAuthenticator.Sha256, so
 * they share one hash format. Every member is static and reads only its arguments, with no shared
 * state.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace Jallavan.Application;

public static class TesterCatalogPlanFingerprint
{
    /// <summary>
    /// Property order in the anonymous object fixes the JSON and so the hash; EffectiveAt is
    /// converted to UTC so one instant given with different offsets hashes the same, while any
    /// changed field, OperationId and Actor included, yields a new fingerprint.
    /// </summary>
    public static string Compute(ProvisionTesterCatalogCommand command)
    {
        var json = JsonSerializer.Serialize(new
        {
            command.TenantId, command.StoreId, command.ProductName, command.DisplayCode, command.Sku, command.Amount, command.Unit,
            command.SellingPriceBrutto, command.PurchaseCostBrutto, command.TargetGrossMargin, command.CategoryName, command.SubcategoryName,
            command.OpeningQuantity, command.AgeRestricted, command.OperationId, command.Actor, EffectiveAt = command.EffectiveAt.ToUniversalTime()
        });
        return WooWebhookAuthenticator.Sha256(Encoding.UTF8.GetBytes(json));
    }
}
public static class TesterCommercePlanFingerprint
{
    /// <summary>
    /// Mappings are sorted by ProductId then ExternalProductId and the credential fingerprint is
    /// lowercased, so the same plan supplied in another order or letter case hashes identically.
    /// </summary>
    public static string Compute(ProvisionTesterCommerceCommand command)
    {
        var json = JsonSerializer.Serialize(new
        {
            command.TenantId, command.FulfilmentStoreId, command.Key, command.Name, command.BaseUrl, command.ApiSecretReference, command.WebhookSecretReference, CredentialFingerprint = command.CredentialFingerprint.ToLowerInvariant(), command.ChannelOperationId, command.CredentialOperationId,
            Mappings = command.Mappings.OrderBy(x => x.ProductId).ThenBy(x => x.ExternalProductId).Select(x => new { x.ProductId, x.ExternalProductId, x.ExternalVariationId, x.Sku, x.OperationId }), command.Actor
        });
        return WooWebhookAuthenticator.Sha256(Encoding.UTF8.GetBytes(json));
    }
}
public static class WooWebhookAuthenticator
{
    /// <summary>
    /// Returns false rather than throwing for a blank secret, signature or delivery id, a
    /// non-numeric timestamp, one outside MaxAge, or a signature that is not valid Base64.
    /// </summary>
    public static bool Verify(WebhookAuthenticationInput input)
    {
        if (string.IsNullOrWhiteSpace(input.Secret) || string.IsNullOrWhiteSpace(input.SuppliedSignature) || string.IsNullOrWhiteSpace(input.DeliveryId)) return false;
        if (!long.TryParse(input.Timestamp, out var seconds)) return false;
        var timestamp = DateTimeOffset.FromUnixTimeSeconds(seconds);
        // Duration makes the gap absolute, so timestamps too far ahead are rejected as well: with
        // MaxAge of 300 s, a timestamp 400 s after Now fails.
        if ((input.Now - timestamp).Duration() > input.MaxAge) return false;
        // The signed bytes are the timestamp text exactly as supplied, a dot, the delivery id, a
        // dot, then the raw body; changing any part, even reformatting the timestamp, changes the
        // HMAC.
        var prefix = Encoding.UTF8.GetBytes($"{input.Timestamp}.{input.DeliveryId}.");
        var bytes = new byte[prefix.Length + input.Body.Length];
        prefix.CopyTo(bytes, 0); input.Body.Span.CopyTo(bytes.AsSpan(prefix.Length));
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(input.Secret));
        var expected = hmac.ComputeHash(bytes);
        byte[] supplied;
        try { supplied = Convert.FromBase64String(input.SuppliedSignature); }
        catch { return false; }
        // The length check runs first, and the fixed-time comparison keeps the time taken
        // independent of where the bytes differ.
        return supplied.Length == expected.Length && CryptographicOperations.FixedTimeEquals(supplied, expected);
    }
    /// <summary>
    /// Lowercase hex of the digest, always 64 characters.
    /// </summary>
    public static string Sha256(ReadOnlySpan<byte> body) => Convert.ToHexStringLower(SHA256.HashData(body));
}
public static class WebOrderLifecycle
{
    /// <summary>
    /// CANCELLED and REFUNDED have their own rules; any other target must sort after current in
    /// WebOrderState's declared order, and nothing moves on from COMPLETED, CANCELLED or REFUNDED
    /// except that REFUNDED may still become CANCELLED.
    /// </summary>
    public static bool IsForward(Domain.WebOrderState current, Domain.WebOrderState target) => target switch
    {
        Domain.WebOrderState.CANCELLED => current is not Domain.WebOrderState.COMPLETED and not Domain.WebOrderState.CANCELLED,
        Domain.WebOrderState.REFUNDED => current is not Domain.WebOrderState.COMPLETED and not Domain.WebOrderState.CANCELLED and not Domain.WebOrderState.REFUNDED,
        _ => target > current && current is not Domain.WebOrderState.COMPLETED and not Domain.WebOrderState.CANCELLED && current is not Domain.WebOrderState.REFUNDED
    };
    /// <summary>
    /// A method of cod in any letter case wins regardless of trusted; otherwise trusted picks
    /// verified prepaid over review.
    /// </summary>
    public static Domain.WebPaymentState ClassifyPayment(string method, bool trusted) => method.Equals("cod", StringComparison.OrdinalIgnoreCase) ? Domain.WebPaymentState.COD_COLLECTION_REQUIRED : trusted ? Domain.WebPaymentState.PREPAID_VERIFIED : Domain.WebPaymentState.PAYMENT_REVIEW_REQUIRED;
    /// <summary>
    /// Narrower than IsForward: only the next step or cancellation, and any state not listed,
    /// terminal ones included, gets an empty list.
    /// </summary>
    public static IReadOnlyList<Domain.WebOrderState> AllowedTransitions(Domain.WebOrderState current) => current switch
    {
        Domain.WebOrderState.RECEIVED => [Domain.WebOrderState.ACCEPTED, Domain.WebOrderState.CANCELLED],
        Domain.WebOrderState.ACCEPTED => [Domain.WebOrderState.PICKING, Domain.WebOrderState.CANCELLED],
        Domain.WebOrderState.PICKING => [Domain.WebOrderState.COMPLETED, Domain.WebOrderState.CANCELLED],
        _ => []
    };
}
public static class WooOrderStatusProjection
{
    /// <summary>
    /// Only COMPLETED and CANCELLED have their own shop status; every other state, REFUNDED
    /// included, is sent as processing.
    /// </summary>
    public static string Status(Domain.WebOrderState state) => state switch { Domain.WebOrderState.COMPLETED => "completed", Domain.WebOrderState.CANCELLED => "cancelled", _ => "processing" };
    /// <summary>
    /// The exact state name and the hyphenated operation id go in meta_data, since the status alone
    /// cannot tell the non-terminal states apart.
    /// </summary>
    public static string Payload(Domain.WebOrderState state, Guid operationId) => JsonSerializer.Serialize(new { status = Status(state), meta_data = new object[] { new { key = "_jallavan_workflow_state", value = state.ToString() }, new { key = "_jallavan_workflow_operation_id", value = operationId.ToString("D") } } });
}
public static class WebRemoteDeliveryPolicy
{
    /// <summary>
    /// A timeout after sending yields UNKNOWN_RESULT whatever the status code. 2xx is success; 429
    /// and 5xx retry while attempt is below 10, so 503 retries on attempt 9 and dead-letters on
    /// attempt 10. Other codes, and a null code without a timeout, dead-letter at once.
    /// </summary>
    public static WebRemoteDisposition Classify(int? statusCode, bool timedOutAfterSend, int attempt) => timedOutAfterSend ? WebRemoteDisposition.UNKNOWN_RESULT : statusCode is >= 200 and < 300 ? WebRemoteDisposition.SUCCESS : statusCode is 429 or >= 500 ? attempt < 10 ? WebRemoteDisposition.RETRY : WebRemoteDisposition.DEAD_LETTER : WebRemoteDisposition.DEAD_LETTER;
    /// <summary>
    /// Delay is 5 s doubled per attempt with the exponent clamped to 0..8 and capped at 900 s:
    /// attempt 0 gives 5 s, 3 gives 40 s, 7 gives 640 s, and 8 or more would be 1280 s so gets 900
    /// s.
    /// </summary>
    public static TimeSpan Backoff(int attempt) => TimeSpan.FromSeconds(Math.Min(900, 5 * Math.Pow(2, Math.Clamp(attempt, 0, 8))));
}
public sealed record WebshopBootstrapDecision(string Sku, long? ExistingExternalProductId, string Action, string Reason);
public static class WebshopBootstrapPlanner
{
    /// <summary>
    /// One decision per row, in input order. Ambiguity is checked first, so an ambiguous row is
    /// CONFLICT even when it carries an external id; otherwise a missing id means CREATE_PROJECTION
    /// and a present one LINK.
    /// </summary>
    public static IReadOnlyList<WebshopBootstrapDecision> DryRun(IEnumerable<(string Sku, long? ExternalId, bool Ambiguous)> rows) =>
        rows.Select(x => !x.Ambiguous
            ? x.ExternalId is null ? new WebshopBootstrapDecision(x.Sku, null, "CREATE_PROJECTION", "No existing exact SKU/EAN") : new WebshopBootstrapDecision(x.Sku, x.ExternalId, "LINK", "Existing Woo product matched exactly")
            : new WebshopBootstrapDecision(x.Sku, x.ExternalId, "CONFLICT", "SKU/EAN is not one-to-one")).ToArray();
}
