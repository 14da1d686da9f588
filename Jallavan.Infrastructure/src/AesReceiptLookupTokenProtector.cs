/*
 * Encrypts receipt lookup tokens with AES-GCM under a 32-byte key and a fixed associated-data
 * label. Protect and Unprotect share one layout: "v1." plus Base64 of a 12-byte nonce, a 16-byte
 * tag and the ciphertext. Each Protect draws a fresh random nonce, so protecting the same token
 * twice gives different strings.
 */
using System.Security.Cryptography;
using System.Text;
using SysEnv = System.Environment;

namespace Jallavan.Infrastructure;

/// <summary>
/// AES-GCM protection of receipt lookup tokens at rest, keyed from JALLAVAN_RECEIPT_LOOKUP_KEY
/// (Base64, 32 bytes); the same layout as AesActivationResultProtector.
/// </summary>
public sealed class AesReceiptLookupTokenProtector : IReceiptLookupTokenProtector
{
    /// <summary>
    /// Ciphertexts are bound to this label, so a value sealed under another label fails to decrypt
    /// even with the same key.
    /// </summary>
    private static readonly byte[] Aad = "JALLAVAN-RECEIPT-LOOKUP-V1"u8.ToArray();
    private readonly byte[] key;

    public AesReceiptLookupTokenProtector(byte[] key)
    {
        if (key.Length != 32) throw new InvalidOperationException("RECEIPT_LOOKUP_KEY_INVALID");
        this.key = key.ToArray();
    }

    public static AesReceiptLookupTokenProtector FromEnvironment()
    {
        var raw = SysEnv.GetEnvironmentVariable("JALLAVAN_RECEIPT_LOOKUP_KEY") ?? "";
        // A non-Base64 value surfaces as RECEIPT_LOOKUP_KEY_UNAVAILABLE; a decodable value of the
        // wrong length surfaces as RECEIPT_LOOKUP_KEY_INVALID.
        try { return new(Convert.FromBase64String(raw)); }
        catch (FormatException) { throw new InvalidOperationException("RECEIPT_LOOKUP_KEY_UNAVAILABLE"); }
    }

    public string Protect(string rawToken)
    {
        var nonce = RandomNumberGenerator.GetBytes(12);
        var plain = Encoding.UTF8.GetBytes(rawToken);
        var cipher = new byte[plain.Length];
        var tag = new byte[16];
        using var gcm = new AesGcm(key, 16);
        gcm.Encrypt(nonce, plain, cipher, tag, Aad);
        return "v1." + Convert.ToBase64String(nonce.Concat(tag).Concat(cipher).ToArray());
    }

    public string Unprotect(string protectedToken)
    {
        if (!protectedToken.StartsWith("v1.", StringComparison.Ordinal)) throw new CryptographicException("RECEIPT_LOOKUP_TOKEN_INVALID");
        var b = Convert.FromBase64String(protectedToken[3..]);
        // 28 is the 12-byte nonce plus the 16-byte tag, so an empty token protects to exactly 28
        // bytes.
        if (b.Length < 28) throw new CryptographicException("RECEIPT_LOOKUP_TOKEN_INVALID");
        var plain = new byte[b.Length - 28];
        using var gcm = new AesGcm(key, 16);
        // Decrypt throws when the tag does not match, for example under a different key or an
        // altered payload.
        gcm.Decrypt(b[..12], b[28..], b[12..28], plain, Aad);
        return Encoding.UTF8.GetString(plain);
    }
}
