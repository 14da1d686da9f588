
/*
 * Turns a device GUID into a short, fixed-length text prefix.
 */
namespace Jallavan.Application;

public static class OfflineDocumentNumbers
{
    /// <summary>
    /// The GUID's 16 bytes give 22 URL-safe base64 characters once padding is trimmed, so every
    /// prefix is 23 characters.
    /// </summary>
    public static string DevicePrefix(Guid deviceId)=>"D"+Convert.ToBase64String(deviceId.ToByteArray()).TrimEnd('=').Replace('+','-').Replace('/','_');
}
