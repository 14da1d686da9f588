using System.Security.Cryptography;
using System.Text;

namespace Jallavan.Infrastructure;

/// <summary>
/// Salted PBKDF2-SHA256 digests for device, activation and operator secrets; hash and salt are
/// Base64 and Verify compares in fixed time.
/// </summary>
public static class DeviceSecretHasher
{
    private const int Iterations = 100_000;

    public static (string Hash, string Salt) Create(string secret)
    {
        var salt = RandomNumberGenerator.GetBytes(16);
        return (Convert.ToBase64String(Derive(secret, salt)), Convert.ToBase64String(salt));
    }

    public static bool Verify(string secret, string hash, string salt)
    {
        try { return CryptographicOperations.FixedTimeEquals(Derive(secret, Convert.FromBase64String(salt)), Convert.FromBase64String(hash)); }
        catch (FormatException) { return false; }
    }

    private static byte[] Derive(string secret, byte[] salt) =>
        Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(secret ?? ""), salt, Iterations, HashAlgorithmName.SHA256, 32);
}
