/*
 * Manages per-device ECDSA P-256 signing keys in the Windows software key storage provider. Every
 * public method checks the platform, validates and trims the name, and adds a tester prefix when
 * the release is a tester build, so tester and production keys never share a name. Keys are
 * created non-exportable and signing-only. Read and Sign re-check the algorithm and export policy
 * before use. Callers receive only public material: the base64 SubjectPublicKeyInfo and its
 * SHA-256 fingerprint.
 */
using System.Security.Cryptography;
using System.Runtime.Versioning;

namespace Jallavan.Pos.Desktop;

/// <summary>
/// The key name held here is the channel-prefixed name actually stored in the provider, not the
/// caller's original name.
/// </summary>
public sealed record DevicePublicKeyMaterial(
    string KeyName, string Algorithm, string SubjectPublicKeyInfo, string Fingerprint);

public sealed class WindowsDeviceKeyStore : IWindowsDeviceKeyStore
{
    public const string Algorithm = "ECDSA_P256_SHA256";
    private readonly PosReleaseIdentity release;
    public WindowsDeviceKeyStore() : this(PosReleaseIdentity.Current) { }
    public WindowsDeviceKeyStore(PosReleaseIdentity release) => this.release = release;

    public DevicePublicKeyMaterial Create(string keyName)
    {
        RequireWindows();
        keyName = ChannelKeyName(release, ValidateKeyName(keyName));
        // Creating never overwrites: an existing key with the same name throws instead.
        if (CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            throw new InvalidOperationException("DEVICE_KEY_ALREADY_EXISTS");
        var parameters = new CngKeyCreationParameters
        {
            Provider = CngProvider.MicrosoftSoftwareKeyStorageProvider,
            KeyUsage = CngKeyUsages.Signing,
            ExportPolicy = CngExportPolicies.None,
            KeyCreationOptions = CngKeyCreationOptions.None
        };
        using var key = CngKey.Create(CngAlgorithm.ECDsaP256, keyName, parameters);
        return PublicMaterial(keyName, key);
    }

    public DevicePublicKeyMaterial Read(string keyName)
    {
        RequireWindows();
        keyName = ChannelKeyName(release, ValidateKeyName(keyName));
        if (!CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider))
            throw new InvalidOperationException("DEVICE_KEY_NOT_FOUND");
        using var key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        return PublicMaterial(keyName, key);
    }

    public byte[] Sign(string keyName, byte[] payload)
    {
        RequireWindows();
        keyName = ChannelKeyName(release, ValidateKeyName(keyName));
        // Unlike Read, there is no existence check, so a missing key surfaces as the exception
        // from CngKey.Open.
        using var key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        if (key.Algorithm != CngAlgorithm.ECDsaP256 || key.ExportPolicy != CngExportPolicies.None)
            throw new InvalidOperationException("DEVICE_KEY_POLICY_INVALID");
        using var ecdsa = new ECDsaCng(key);
        // The data is hashed with SHA-256 inside SignData, so callers pass the raw payload, not a
        // digest.
        return ecdsa.SignData(payload, HashAlgorithmName.SHA256);
    }

    public void Delete(string keyName)
    {
        RequireWindows();
        keyName = ChannelKeyName(release, ValidateKeyName(keyName));
        // Deleting a key that does not exist returns quietly.
        if (!CngKey.Exists(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider)) return;
        using var key = CngKey.Open(keyName, CngProvider.MicrosoftSoftwareKeyStorageProvider);
        key.Delete();
    }

    private static DevicePublicKeyMaterial PublicMaterial(string keyName, CngKey key)
    {
        // Rejects keys placed under the same name by other means if their algorithm or export
        // policy differs from what Create sets.
        if (key.Algorithm != CngAlgorithm.ECDsaP256 || key.ExportPolicy != CngExportPolicies.None)
            throw new InvalidOperationException("DEVICE_KEY_POLICY_INVALID");
        using var ecdsa = new ECDsaCng(key);
        var spki = ecdsa.ExportSubjectPublicKeyInfo();
        return new DevicePublicKeyMaterial(
            keyName, Algorithm, Convert.ToBase64String(spki),
            Convert.ToHexStringLower(SHA256.HashData(spki)));
    }

    private static string ValidateKeyName(string value)
    {
        // Length is checked before trimming, so a padded name over 200 characters fails even if
        // its trimmed form would fit.
        if (string.IsNullOrWhiteSpace(value) || value.Length > 200)
            throw new ArgumentException("Invalid device key name.", nameof(value));
        return value.Trim();
    }

    public static string ChannelKeyName(PosReleaseIdentity release, string keyName)
        => release.IsTester ? "JALLAVAN.TESTER." + keyName : keyName;

    private static void RequireWindows()
    {
        if (!OperatingSystem.IsWindows()) throw new PlatformNotSupportedException("WINDOWS_DEVICE_KEY_STORE_REQUIRED");
    }
}
