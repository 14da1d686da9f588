/*
 * Resolves central product-image references to local files, downloading and checking them when
 * needed. A valid reference is an HTTPS URL on one of two central hosts whose path ends in 64 hex
 * digits under a prefix built from the tenant and product. GetAsync first asks CachedPath for an
 * existing file. Otherwise it streams the image into a temporary file while hashing it, and moves
 * the file to "<digest>.img" only when the hash matches the digest in the URL.
 */
using System.Buffers;
using System.Net.Http;
using System.Security.Cryptography;
namespace Jallavan.M2;
static class CentralQaImages
{
    /// <summary>
    /// Redirects are not followed, so a response can only come from the host that TryReference
    /// accepted.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(15) };
    /// <summary>
    /// Accepts only an absolute HTTPS URL on the default port, with no user info, query or
    /// fragment, on either central host, whose path is the prefix followed by exactly 64 hex
    /// digits. The digest receives that tail and stays empty if an earlier check fails.
    /// </summary>
    static bool TryReference(string reference, Guid tenant, Guid product, out string prefix, out string digest)
    {
        prefix = $"/api/v1/tester-product-images/{tenant:D}/{product:D}/";
        digest = "";
        return Uri.TryCreate(reference, UriKind.Absolute, out var uri) && uri.Scheme == Uri.UriSchemeHttps &&
               uri.IsDefaultPort && string.IsNullOrEmpty(uri.UserInfo) &&
               (string.Equals(uri.IdnHost, Jallavan.Application.JallavanEndpointAuthority.LiveCentralHost, StringComparison.OrdinalIgnoreCase) || string.Equals(uri.IdnHost, Jallavan.Application.JallavanEndpointAuthority.TesterCentralHost, StringComparison.OrdinalIgnoreCase)) &&
               string.IsNullOrEmpty(uri.Query) && string.IsNullOrEmpty(uri.Fragment) &&
               uri.AbsolutePath.StartsWith(prefix, StringComparison.OrdinalIgnoreCase) &&
               (digest = uri.AbsolutePath[prefix.Length..]) is { Length: 64 } && digest.All(char.IsAsciiHexDigit);
    }
    /// <summary>
    /// Null or empty gives null. Otherwise the last path segment, without its extension, must be 64
    /// hex digits; it is returned lower-cased, or InvalidDataException is thrown.
    /// </summary>
    internal static string? Digest(string? reference)
    {
        if (string.IsNullOrEmpty(reference)) return null;
        var name = Path.GetFileNameWithoutExtension(reference[(reference.LastIndexOf('/') + 1)..]);
        if (name.Length != 64 || !name.All(char.IsAsciiHexDigit)) throw new InvalidDataException("IMAGE_REFERENCE_INVALID");
        return name.ToLowerInvariant();
    }
    internal static Uri DownloadSource(string reference, Guid tenant, Guid product)
    {
        if (!TryReference(reference, tenant, product, out _, out _)) throw new InvalidDataException("INVALID_CENTRAL_IMAGE_REFERENCE");
        return new Uri(reference, UriKind.Absolute);
    }
    internal static string CachedPath(string? reference, Guid tenant, Guid product, string directory)
    {
        // A reference that already names a cached file inside the directory is returned as it is.
        if (File.Exists(reference) && IsCachedFile(reference!, directory)) return reference!;
        if (!TryReference(reference!, tenant, product, out _, out var digest)) return "";
        var path = Path.Combine(directory, digest.ToLowerInvariant()+".img");
        return File.Exists(path) ? path : "";
    }
    static bool IsCachedFile(string path, string directory)
    {
        var name = Path.GetFileName(path);
        // 68 characters are the 64 hex digits plus ".img".
        if (name.Length != 68 || !name.EndsWith(".img", StringComparison.OrdinalIgnoreCase) || !name[..64].All(char.IsAsciiHexDigit)) return false;
        // An empty directory means the current one. The file's parent must equal this root
        // exactly, so paths nested deeper or lying outside it are rejected.
        var root = Path.TrimEndingDirectorySeparator(Path.GetFullPath(string.IsNullOrEmpty(directory) ? "." : directory));
        var parent = Path.GetDirectoryName(Path.GetFullPath(path));
        return parent is not null && string.Equals(Path.TrimEndingDirectorySeparator(parent), root,
            OperatingSystem.IsWindows() ? StringComparison.OrdinalIgnoreCase : StringComparison.Ordinal);
    }
    internal static async Task<string> GetAsync(string? reference, Guid tenant, Guid product, string directory)
    {
        var cached = CachedPath(reference, tenant, product, directory);
        if (cached.Length > 0) return cached;
        if (!TryReference(reference!, tenant, product, out _, out var digest)) return "";
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, digest.ToLowerInvariant()+".img");
        if (File.Exists(target)) return target;
        // The random suffix keeps concurrent downloads of the same image from sharing a temporary
        // file.
        var partial = target + "."+Guid.NewGuid().ToString("N")+".tmp";
        try
        {
            var source = DownloadSource(reference!, tenant, product);
            // This token bounds the request and every body read to 20 seconds in total.
            using var deadline = new CancellationTokenSource(TimeSpan.FromSeconds(20));
            var ct = deadline.Token;
            using var response = await Client.GetAsync(source, HttpCompletionOption.ResponseHeadersRead, ct);
            response.EnsureSuccessStatusCode();
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (var input = await response.Content.ReadAsStreamAsync(ct))
            await using (var output = File.Create(partial))
            {
                var buffer = new byte[32768]; var length = 0; int read;
                while ((read = await input.ReadAsync(buffer, ct)) is not 0)
                {
                    // Stops once more than 8388608 bytes (8 MiB) have arrived, before the excess
                    // chunk is hashed or written.
                    length += read; if (length > 8388608) throw new InvalidDataException("Ảnh Central quá lớn.");
                    hash.AppendData(buffer, 0, read); await output.WriteAsync(buffer.AsMemory(0, read), ct);
                }
            }
            // The hex SHA-256 of the streamed bytes must equal the digest from the URL, ignoring
            // case.
            if (!Convert.ToHexString(hash.GetHashAndReset()).Equals(digest, StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("Mã kiểm tra ảnh Central không khớp.");
            // Overwriting tolerates a file that appeared meanwhile. After the move, the delete in
            // the finally block has nothing left to remove.
            File.Move(partial, target, true);
            return target;
        }
        finally { File.Delete(partial); }
    }
}
