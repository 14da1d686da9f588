/*
 * Checks WooWebhookAuthenticator.Verify against deliveries signed inside the test. Each signature
 * is HMAC-SHA256 with the shared secret over the timestamp, the delivery id and the raw body,
 * encoded as Base64. One valid input is built, and each failure changes a single part of it,
 * including a signing time outside a five-minute window on either side of the fixed now.
 */
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;

namespace Jallavan.Tests.Application;

public class WooWebhookAuthenticatorTests
{
    static readonly DateTimeOffset Now = new(2026, 3, 1, 9, 0, 0, TimeSpan.Zero);
    const string Secret = "webhook-secret";
    static readonly byte[] Body = Encoding.UTF8.GetBytes("{\"id\":1001}");

    static string Sign(string timestamp, string delivery, byte[] body, string secret = Secret)
    {
        using var hmac = new HMACSHA256(Encoding.UTF8.GetBytes(secret));
        // The signed bytes are the UTF-8 text of the timestamp and delivery id, each followed by a
        // dot, then the raw body bytes. A change to any of the three alters the signature.
        return Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes($"{timestamp}.{delivery}.").Concat(body).ToArray()));
    }

    static WebhookAuthenticationInput Signed(DateTimeOffset? signedAt = null)
    {
        // Signing 30 seconds before Now keeps the default input inside the window. The timestamp
        // is Unix seconds written as text.
        var timestamp = (signedAt ?? Now.AddSeconds(-30)).ToUnixTimeSeconds().ToString();
        return new(Secret, Sign(timestamp, "d-1", Body), timestamp, "d-1", Body, Now, TimeSpan.FromMinutes(5));
    }

    [Fact]
    public void A_fresh_correctly_signed_delivery_verifies() => Assert.True(WooWebhookAuthenticator.Verify(Signed()));

    /// <summary>
    /// The two time cases replace the input with one freshly signed six minutes off in each
    /// direction, so only the clock check can fail them.
    /// </summary>
    public static TheoryData<string, Func<WebhookAuthenticationInput, WebhookAuthenticationInput>> Tampered => new()
    {
        { "body changed", x => x with { Body = Encoding.UTF8.GetBytes("{\"id\":1002}") } },
        { "other delivery id", x => x with { DeliveryId = "d-2" } },
        { "other secret", x => x with { Secret = "other" } },
        { "no delivery id", x => x with { DeliveryId = " " } },
        { "no signature", x => x with { SuppliedSignature = "" } },
        { "signature not base64", x => x with { SuppliedSignature = "%%%" } },
        { "timestamp not a number", x => x with { Timestamp = "soon" } },
        { "stale", _ => Signed(Now.AddMinutes(-6)) },
        { "from the future", _ => Signed(Now.AddMinutes(6)) },
    };

    [Theory]
    [MemberData(nameof(Tampered))]
    public void A_tampered_stale_or_incomplete_delivery_fails(string why, Func<WebhookAuthenticationInput, WebhookAuthenticationInput> change)
    {
        Assert.False(WooWebhookAuthenticator.Verify(change(Signed())), why);
    }

    /// <summary>
    /// The expected digest is 64 lowercase hex characters, so output in uppercase or Base64 would
    /// fail.
    /// </summary>
    [Fact]
    public void Sha256_is_lowercase_hex() =>
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", WooWebhookAuthenticator.Sha256(Encoding.UTF8.GetBytes("abc")));
}
