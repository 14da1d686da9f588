/*
 * Supplies the default offline database path under the machine-wide application data folder;
 * Validate accepts only fully qualified paths and returns them normalized unless they fall inside
 * the temp directory.
 */
namespace Jallavan.Infrastructure;
public static class OfflineDataPath
{
    public static string Default => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "JALLAVAN", "POS", "offline", "jallavan-offline.db");
    public static string Validate(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || !Path.IsPathFullyQualified(path)) throw new ArgumentException("OFFLINE_STORAGE_PATH_INVALID");
        var p = Path.GetFullPath(path);
        var temp = Path.GetFullPath(Path.GetTempPath());
        if (p.StartsWith(temp, StringComparison.OrdinalIgnoreCase)) throw new InvalidOperationException("OFFLINE_STORAGE_TEMP_PATH_FORBIDDEN");
        return p;
    }
}
