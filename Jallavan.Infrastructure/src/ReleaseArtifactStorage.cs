using System.Security.Cryptography;
using Jallavan.Application;
namespace Jallavan.Infrastructure;
/// <summary>
/// Canonical storage for opaque ZIP bundle or EXE bytes.
/// The key is only releaseId/artifactId/validatedLeafName and never accepts path traversal.
/// </summary>
public static class ReleaseArtifactStorage
{
    public static string Key(Guid releaseId, SoftwareArtifactDescriptor a) => $"{releaseId:N}/{a.ArtifactId:N}/{a.FileName}";
    public static void Validate(SoftwareArtifactDescriptor a)
    {
        var extension = a.Role == SoftwareArtifactRole.INSTALLER ? ".exe" : ".zip";
        var contentType = a.Role == SoftwareArtifactRole.INSTALLER ? "application/vnd.microsoft.portable-executable" : "application/zip";
        // Hash must be exactly 64 lowercase hex characters, matching the lowercase hex produced
        // during verification; an uppercase digest is rejected.
        if (a.ArtifactId == Guid.Empty ||
            !Enum.IsDefined(a.Role) ||
            a.FileName.Length is < 1 or > 180 ||
            a.FileName.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not ('.' or '-' or '_')) ||
            !a.FileName.EndsWith(extension, StringComparison.OrdinalIgnoreCase) ||
            a.ContentType != contentType ||
            a.Bytes is <= 0 or > 2147483648L ||
            a.Sha256.Length != 64 ||
            a.Sha256.Any(c => !char.IsAsciiDigit(c) && c is < 'a' or > 'f') ||
            a.SigningStatus != "UNSIGNED_TESTER" ||
            a.SignatureThumbprint is not null)
            throw new ArgumentException("RELEASE_ARTIFACT_DESCRIPTOR_INVALID");
    }
    public static string PathFor(string root, string key)
    {
        // Server configuration owns the physical root; catalogue rows carry only a contained logical key.
        if (string.IsNullOrWhiteSpace(root) || !Path.IsPathFullyQualified(root) || Path.IsPathRooted(key) ||
            key.Contains('\\') || key.Split('/').Any(x => x.Length == 0 || x is "." or ".." || x.Contains(':')))
            throw new ArgumentException("RELEASE_STORAGE_PATH_INVALID");
        var rootFull = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var destinationFull = Path.GetFullPath(Path.Combine(root, key));
        // The root is normalised with exactly one trailing separator, so a sibling such as
        // "/data/rel2" never passes a prefix test against "/data/rel".
        if (!destinationFull.StartsWith(rootFull, StringComparison.Ordinal)) throw new ArgumentException("RELEASE_STORAGE_PATH_INVALID");
        // Refuse reparse points anywhere below a pre-existing release root; a key must not be able to
        // traverse a link created by an earlier configuration problem or manual operator intervention.
        var rootCurrent = Path.GetFullPath(root);
        foreach (var part in key.Split('/'))
        {
            rootCurrent = Path.Combine(rootCurrent, part);
            // Each segment is checked as it is appended, so a link at any depth is caught, not
            // only at the leaf.
            if ((File.Exists(rootCurrent) || Directory.Exists(rootCurrent)) && (File.GetAttributes(rootCurrent) & FileAttributes.ReparsePoint) != 0)
                throw new ArgumentException("RELEASE_STORAGE_LINK_FORBIDDEN");
        }
        return destinationFull;
    }
    public static void Verify(string path, SoftwareArtifactDescriptor a)
    {
        Validate(a);
        using var stream = File.OpenRead(path);
        if (stream.Length != a.Bytes || Convert.ToHexStringLower(SHA256.HashData(stream)) != a.Sha256) throw new InvalidOperationException("RELEASE_ARTIFACT_HASH_MISMATCH");
        // Hashing consumed the stream, so it is rewound before the magic bytes are read.
        stream.Position = 0;
        Span<byte> f = stackalloc byte[4];
        var r = stream.Read(f);
        // EXE content must start with "MZ"; ZIP content must start with "PK" followed by 3,4
        // (local file header) or 5,6 (end-of-central-directory record of an empty archive).
        if (a.Role == SoftwareArtifactRole.INSTALLER ? r < 2 || f[0] != (byte)'M' || f[1] != (byte)'Z' :
            r < 4 || f[0] != (byte)'P' || f[1] != (byte)'K' || (f[2] != 3 || f[3] != 4) && (f[2] != 5 || f[3] != 6))
            throw new InvalidOperationException("RELEASE_ARTIFACT_FORMAT_MISMATCH");
    }
    public static async Task StoreAsync(string root, string key, string source, SoftwareArtifactDescriptor a, CancellationToken ct = default)
    {
        // Verify the caller-supplied staging file before copy, and again before it reaches the durable path.
        Verify(source, a);
        var destination = PathFor(root, key);
        Directory.CreateDirectory(Path.GetDirectoryName(destination)!);
        // An object already at the key is verified rather than replaced; a mismatch throws instead
        // of overwriting.
        if (File.Exists(destination)) { Verify(destination, a); return; }
        // A random suffix keeps concurrent stores of the same key from sharing a temporary file.
        var temporary = destination + "." + Guid.NewGuid().ToString("N") + ".partial";
        try
        {
            await using (var output = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None, 81920, FileOptions.WriteThrough | FileOptions.Asynchronous))
            await using (var input = File.OpenRead(source))
            { await input.CopyToAsync(output, ct); await output.FlushAsync(ct); }
            // SHA and container magic, never extension alone.
            Verify(temporary, a);
            // A cancellation that arrives after the copy still prevents the move; the finally
            // block removes the partial file.
            ct.ThrowIfCancellationRequested();
            // An existing object is never overwritten.
            File.Move(temporary, destination, overwrite: false);
        }
        finally { if (File.Exists(temporary)) File.Delete(temporary); }
    }
}
public static class PosArtifactStorage {
 public static string Resolve(string root, PosSoftwareRelease release) {
  // Without an ArtifactId the release id stands in, so older rows still validate and resolve.
  var d = new SoftwareArtifactDescriptor(release.ArtifactId ?? release.ReleaseId, release.ArtifactRole, release.FileName, release.ArtifactRole == SoftwareArtifactRole.INSTALLER ? "application/vnd.microsoft.portable-executable" : "application/zip", release.Bytes, release.Sha256, release.SigningStatus, release.SignatureThumbprint);
  ReleaseArtifactStorage.Validate(d);
  // Prefer the retained storage key, then the published legacy name, then the canonical key; anything else is refused.
  var published = $"{release.ReleaseId:N}/{release.FileName}";
  var candidate = ReleaseArtifactStorage.Key(release.ReleaseId, d);
  // A stored key wins outright; otherwise the legacy releaseId/fileName path is used only if a
  // file already exists there, else the canonical three-part key.
  var key = release.StorageKey ?? (File.Exists(ReleaseArtifactStorage.PathFor(root, published)) ? published : candidate);
  // A retained StorageKey must still equal one of the two derived keys, so a catalogue row cannot
  // point elsewhere under the root.
  if (key != published && key != candidate) throw new InvalidOperationException("RELEASE_ARTIFACT_PATH_INVALID");
  var path = ReleaseArtifactStorage.PathFor(root, key); 
  ReleaseArtifactStorage.Verify(path, d); 
  return path; } }
