/*
 * Computes a SHA-256 fingerprint from a list of values, puts it at the front of an evidence string
 * after an "FP:" prefix, and reads the fingerprint back from that position.
 */
using System.Security.Cryptography;
using System.Text;

namespace Jallavan.Application;

public static class CartPricingOperationFingerprint
{
    public static string Create(params object?[] values)
    {
        var raw = string.Join('|', values.Select(x => x?.ToString() ?? "NULL"));
        return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(raw)));
    }

    public static string Evidence(
        string fingerprint,
        string action,
        CartPricingActor actor,
        string reason,
        DateTimeOffset at)
        => $"FP:{fingerprint}|ACTION:{action}|ACTOR:{actor.Reference}|ROLE:{actor.Role}|AT:{at:O}|REASON:{reason ?? ""}";

    /// <summary>
    /// The hex form of a 32-byte SHA-256 hash is 64 characters, so the 3-character prefix plus 64
    /// characters needs a length of at least 67. Anything else yields an empty string.
    /// </summary>
    public static string Read(string evidence)
        => evidence.StartsWith("FP:", StringComparison.Ordinal) && evidence.Length >= 67
            ? evidence.Substring(3, 64)
            : "";
}
