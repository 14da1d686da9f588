/*
 * Creates, reads, resolves and removes a tester-only storage fixture under a root directory. One
 * artifact per SoftwareArtifactRole is stored through ReleaseArtifactStorage, and a JSON manifest,
 * probe.json, records their descriptors. The manifest drives everything: CreateAsync returns it
 * when it exists, Read and Resolve load it, and Cleanup marks it CLEANED before deleting the
 * artifacts. All paths sit under _infrastructure-fixtures/{id}, and every public method requires
 * JALLAVAN_RELEASE_CHANNEL to be TESTER, directly or through Read.
 */
using System.Security.Cryptography;
using System.IO.Compression;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// <summary>
/// State is "ACTIVE" after creation and "CLEANED" after Cleanup.
/// </summary>
public sealed record InfrastructureStorageProbe(
    Guid OperationId,
    string State,
    SoftwareArtifactDescriptor[] Artifacts,
    DateTimeOffset AtUtc);

/// <summary>Fixture explícita para probar retención de evidencia; no publica release ni se invoca en arranque.</summary>
public static class TesterInfrastructureStorageProbe
{
    /// <summary>
    /// The "N" format writes 32 hex digits without hyphens, so each fixture id gets its own folder.
    /// </summary>
    private static string Key(Guid id, string name) => $"_infrastructure-fixtures/{id:N}/{name}";

    public static async Task<InfrastructureStorageProbe> CreateAsync(
        string root, Guid id, CancellationToken ct = default)
    {
        RequireTester();
        if (id == Guid.Empty) throw new ArgumentException("FIXTURE_ID_REQUIRED");
        var manifest = ReleaseArtifactStorage.PathFor(root, Key(id, "probe.json"));
        // An existing manifest makes creation idempotent: the stored probe is returned and nothing
        // is rewritten.
        if (File.Exists(manifest)) return Read(root, id);
        // Source files are built in a unique temporary directory, which the outer finally deletes
        // whether storing succeeds or fails.
        var temporaryDirectory = Path.Combine(Path.GetTempPath(), "jallavan-non-release-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(temporaryDirectory);
        try
        {
        var exe = Path.Combine(temporaryDirectory, "NON_RELEASE_FIXTURE.exe");
        await File.WriteAllBytesAsync(exe, [0x4D, 0x5A, 0x00, 0x00, 0x4E, 0x4F, 0x4E, 0x5F, 0x52, 0x45, 0x4C, 0x45, 0x41, 0x53, 0x45], ct);
        var zip = Path.Combine(temporaryDirectory, "NON_RELEASE_FIXTURE.zip");
        using(var archive = System.IO.Compression.ZipFile.Open(zip, System.IO.Compression.ZipArchiveMode.Create))
            archive.CreateEntry("NON_RELEASE_FIXTURE.txt");
        var artifacts = new List<SoftwareArtifactDescriptor>();
        // The INSTALLER role gets the exe and every other role gets the zip, so all non-installer
        // roles share the zip's file name and storage key.
        foreach (SoftwareArtifactRole role in Enum.GetValues<SoftwareArtifactRole>())
        {
            var source = role == SoftwareArtifactRole.INSTALLER ? exe : zip;
            var fileName = Path.GetFileName(source);
            // Each descriptor records the size and the lowercase-hex SHA-256 of its source file;
            // Resolve later passes the descriptor to Verify.
            var descriptor = new SoftwareArtifactDescriptor(
                Guid.NewGuid(), role, fileName,
                role == SoftwareArtifactRole.INSTALLER ? "application/vnd.microsoft.portable-executable" : "application/zip",
                new FileInfo(source).Length,
                Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(source))),
                "UNSIGNED_TESTER",
                null
            );
            await ReleaseArtifactStorage.StoreAsync(root, Key(id, fileName), source, descriptor, ct);
            artifacts.Add(descriptor);
        }
        var probe = new InfrastructureStorageProbe(id, "ACTIVE", artifacts.ToArray(), DateTimeOffset.UtcNow);
        // The manifest is written to a .partial file and then moved into place, so probe.json
        // appears only after all artifacts are stored. If anything fails, no manifest exists and a
        // later call starts again. Move without overwrite throws if a manifest appeared in the
        // meantime.
        var staging = manifest + ".partial";
        try
        {
            await File.WriteAllTextAsync(staging, JsonSerializer.Serialize(probe, Json), ct);
            File.Move(staging, manifest);
        }
        finally { if (File.Exists(staging)) File.Delete(staging); }
        return probe;
        }
        finally { Directory.Delete(temporaryDirectory, recursive: true); }
    }

    public static InfrastructureStorageProbe Read(string root, Guid id)
    {
        RequireTester();
        var manifest = ReleaseArtifactStorage.PathFor(root, Key(id, "probe.json"));
        if (!File.Exists(manifest)) throw new KeyNotFoundException();
        var probe = JsonSerializer.Deserialize<InfrastructureStorageProbe>(File.ReadAllText(manifest), Json)
            ?? throw new InvalidOperationException("FIXTURE_MANIFEST_INVALID");
        // Rejects a manifest whose OperationId differs from the id its folder was derived from.
        if (probe.OperationId != id) throw new InvalidOperationException("FIXTURE_SCOPE_MISMATCH");
        return probe;
    }

    public static (string Path, SoftwareArtifactDescriptor Artifact) Resolve(string root, Guid id, SoftwareArtifactRole role)
    {
        // Only ACTIVE fixtures resolve; a CLEANED one reports not found, just like a missing one.
        var probe = Read(root, id); if (probe.State != "ACTIVE") throw new KeyNotFoundException();
        var artifact = probe.Artifacts.SingleOrDefault(x => x.Role == role) ?? throw new KeyNotFoundException();
        var path = ReleaseArtifactStorage.PathFor(root, Key(id, artifact.FileName));
        ReleaseArtifactStorage.Verify(path, artifact);
        return (path, artifact);
    }

    public static void Cleanup(string root, Guid id)
    {
        var probe = Read(root, id);
        var manifest = ReleaseArtifactStorage.PathFor(root, Key(id, "probe.json"));
        var stagingManifest = manifest + ".cleanup.partial";
        // The manifest is replaced through a staging file and an overwriting move. When the
        // fixture is already CLEANED, the manifest is left as is but artifact deletion still runs,
        // so a repeated call can finish an interrupted cleanup.
        if (probe.State != "CLEANED")
        {
            try
            {
                File.WriteAllText(stagingManifest, JsonSerializer.Serialize(probe with { State = "CLEANED", AtUtc = DateTimeOffset.UtcNow }, Json));
                File.Move(stagingManifest, manifest, overwrite: true);
            }
            finally { if (File.Exists(stagingManifest)) File.Delete(stagingManifest); }
        }
        foreach (var artifact in probe.Artifacts) File.Delete(ReleaseArtifactStorage.PathFor(root, Key(id, artifact.FileName)));
    }

    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive reading.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static void RequireTester()
    { if (Environment.GetEnvironmentVariable("JALLAVAN_RELEASE_CHANNEL") != "TESTER") throw new UnauthorizedAccessException("TESTER_FIXTURE_AUTHORITY_REQUIRED"); }
}
