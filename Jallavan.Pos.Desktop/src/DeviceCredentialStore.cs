/*
 * Declares two device storage contracts: string secrets kept by credential id, and named keys that
 * can be created, read, used for signing and deleted.
 */
namespace Jallavan.Pos.Desktop;

public interface IDeviceCredentialStore
{
    void Save(string credentialId, string secret);
    string? Read(string credentialId);
    void Delete(string credentialId);
}

public interface IWindowsDeviceKeyStore
{
    DevicePublicKeyMaterial Create(string keyName);
    DevicePublicKeyMaterial Read(string keyName);
    byte[] Sign(string keyName, byte[] payload);
    void Delete(string keyName);
}
