/*
 * Issues and checks device tokens of the form base64url(payload).base64url(HMAC). The payload is
 * six '|'-joined fields: tenant, store, terminal, device and credential ids, then the expiry in
 * Unix milliseconds. Validate checks the MAC in fixed time before it parses anything. It returns
 * the expiry without comparing it to the clock.
 */
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// Device access tokens: the device scope and expiry, signed with HMAC-SHA256 under the central
/// key. Validate returns null for any token not signed with this key.
/// </summary>
public sealed class CentralTokenProtector
{
    private readonly byte[] key;

    public CentralTokenProtector(byte[] key)
    {
        // Keys of at least 32 bytes are accepted, and longer keys are allowed.
        if (key.Length < 32) throw new InvalidOperationException("CENTRAL_TOKEN_KEY_INVALID");
        this.key = key.ToArray();
    }

    public string Issue(DeviceScope scope, DateTimeOffset expiry)
    {
        var payload = Encoding.UTF8.GetBytes(string.Join('|', scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId, scope.CredentialId, expiry.ToUnixTimeMilliseconds()));
        return Base64Url(payload) + "." + Base64Url(HMACSHA256.HashData(key, payload));
    }

    public (DeviceScope Scope, DateTimeOffset Expiry)? Validate(string token)
    {
        var parts = (token ?? "").Split('.');
        if (parts.Length != 2) return null;
        try
        {
            var payload = FromBase64Url(parts[0]);
            // FixedTimeEquals is false on a length mismatch too, so a truncated signature is
            // rejected.
            if (!CryptographicOperations.FixedTimeEquals(HMACSHA256.HashData(key, payload), FromBase64Url(parts[1]))) return null;
            var f = Encoding.UTF8.GetString(payload).Split('|');
            if (f.Length != 6) return null;
            // A field that is not a Guid or a number throws FormatException, which the catch below
            // turns into null.
            return (new DeviceScope(Guid.Parse(f[0]), Guid.Parse(f[1]), Guid.Parse(f[2]), Guid.Parse(f[3]), Guid.Parse(f[4])), DateTimeOffset.FromUnixTimeMilliseconds(long.Parse(f[5])));
        }
        catch (FormatException) { return null; }
    }

    private static string Base64Url(byte[] b) => Convert.ToBase64String(b).TrimEnd('=').Replace('+', '-').Replace('/', '_');

    private static byte[] FromBase64Url(string s)
    {
        s = s.Replace('-', '+').Replace('_', '/');
        // This restores the stripped padding, for example a 22-character part gets (4 - 2) % 4 = 2
        // '=' signs and a 24-character part gets none.
        return Convert.FromBase64String(s.PadRight(s.Length + (4 - s.Length % 4) % 4, '='));
    }
}
