using System.Security.Cryptography;

namespace Jallavan.Infrastructure;

/// <summary>
/// 32 random bytes as a 43-character base64url token, within the lookup payload's 32 to 128
/// characters of letters, digits, '-' and '_'.
/// </summary>
public sealed class SecureReceiptLookupTokenGenerator : IReceiptLookupTokenGenerator
{
    public string Generate() => Convert.ToBase64String(RandomNumberGenerator.GetBytes(32)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
}
