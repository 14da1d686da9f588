/*
 * Removes one device's local activation from this machine: the credential, the offline data key,
 * the device key, the offline queue file and the activation binding file. Before anything is
 * removed, four checks must pass. No offline operations may be pending. The queue path must
 * resolve to the current release channel's offline queue. The binding's channel must equal the
 * release namespace. The caller must type the exact confirmation text. Any failed check throws a
 * coded InvalidOperationException, and nothing has been deleted at that point.
 */
using System.IO;
using System.Text.Json;

namespace Jallavan.Pos.Desktop;

public sealed record LocalDeviceResetResult(Guid DeviceId, string Channel, bool CentralBusinessTruthChanged, bool LiveStateChanged);

public sealed class SafeLocalDeviceReset
{
    private IWindowsDeviceKeyStore Keys;
    private IDeviceCredentialStore Credentials;
    private WindowsOfflineDataKeyStore OfflineKeys;
    private PosReleaseIdentity Release;

    public SafeLocalDeviceReset(IWindowsDeviceKeyStore keys, IDeviceCredentialStore credentials, WindowsOfflineDataKeyStore offlineKeys, PosReleaseIdentity release) { Keys = keys; Credentials = credentials; OfflineKeys = offlineKeys; Release = release; }

    public LocalDeviceResetResult Reset(string bindingPath, string offlineQueuePath, int pendingOrUnresolvedOperations, string confirmation)
    {
        // A non-zero count of pending or unresolved offline operations blocks the reset, so queued
        // work is never discarded.
        if (pendingOrUnresolvedOperations != 0) throw new InvalidOperationException("OFFLINE_RECONCILIATION_REQUIRED");
        var binding = Path.GetFullPath(bindingPath);
        var queue = Path.GetFullPath(offlineQueuePath);
        var channel = PosChannelPaths.For(Release, Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        // Both paths are made absolute and compared case-insensitively, so a relative or
        // differently cased path to the channel's own queue still matches. A queue file from any
        // other channel is refused.
        if (!string.Equals(queue, Path.GetFullPath(channel.OfflineQueue), StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("RESET_CHANNEL_PATH_MISMATCH");
        var activation = JsonSerializer.Deserialize<LocalDeviceActivationBinding>(File.ReadAllText(binding)) ?? throw new InvalidOperationException("ACTIVATION_BINDING_INVALID");
        // The confirmation must match exactly. The device id is written in "N" format, which is 32
        // hex digits with no hyphens, so the input looks like "RESET " followed by those digits.
        if (!string.Equals(activation.Channel, Release.Namespace, StringComparison.Ordinal) || confirmation != $"RESET {activation.DeviceId:N}") throw new InvalidOperationException("RESET_CONFIRMATION_REQUIRED");

        // The stores are emptied using ids read from the binding, and the binding file is deleted
        // last.
        Credentials.Delete(activation.CredentialId);
        OfflineKeys.Delete(activation.DeviceId);
        Keys.Delete(activation.KeyName);
        // A missing queue file is allowed.
        if (File.Exists(queue)) File.Delete(queue);
        File.Delete(binding);
        // Both change flags are literal false, because only local items were removed.
        return new(activation.DeviceId, activation.Channel, false, false);
    }
}
