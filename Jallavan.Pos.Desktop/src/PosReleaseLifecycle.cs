/*
 * Installs, updates, rolls back and removes POS release packages, keeping the Tester and Live
 * channels in separate folders under one install root. Each package carries a JSON manifest, and
 * VerifyPackage checks it against the expected release and checks every listed file by size and
 * SHA-256. The public operations first take an exclusive lock file and then verify the package.
 * Only after that do they write a per-channel state file that records the current and
 * last-known-good versions, a generation counter and a history capped at 100 entries. Install,
 * Update and Deploy share InstallOrUpdate, which copies the package into a staging folder and
 * renames it into place. It then runs a health check and restores or clears the state if that
 * check fails.
 */
using System.Security.Cryptography;
using System.Text.Json;

namespace Jallavan.Pos.Desktop;

/// <summary>Two-channel POS release lifecycle. The manifest is the only accepted contract.</summary>
public sealed class PosReleaseLifecycle(Func<string, bool>? liveSignatureVerifier = null)
{
    public const string ManifestFileName = "release-manifest.json";
    public const string RootMarkerFileName = "JALLAVAN_POS_RELEASE_ROOT";
    /// <summary>
    /// When no verifier is supplied, the fallback returns false, so every Live package fails the
    /// signature check in VerifyPackage. Tester packages never call it.
    /// </summary>
    private readonly Func<string, bool> liveSignatureVerifier = liveSignatureVerifier ?? (_ => false);
    /// <summary>
    /// Web defaults give camelCase property names; reading ignores case and writing is indented.
    /// The same options serve both the manifest and the state file.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web)
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true
    };

    public PosReleaseManifest VerifyPackage(string packageRoot, PosReleaseIdentity expectedRelease)
    {
        // Checks run in a fixed order and the first failure throws an InvalidOperationException
        // with a code string. The manifest comes from the package root itself and is never listed
        // among its own files.
        var root = FullDirectory(packageRoot, "RELEASE_PACKAGE_NOT_FOUND");
        var manifestPath = Path.Combine(root, ManifestFileName);
        if (!File.Exists(manifestPath)) throw new InvalidOperationException("RELEASE_MANIFEST_MISSING");
        var manifest = JsonSerializer.Deserialize<PosReleaseManifest>(File.ReadAllText(manifestPath), Json)
            ?? throw new InvalidOperationException("RELEASE_MANIFEST_INVALID");
        var expectedChannel = expectedRelease.IsTester ? "Tester" : "Live";
        var expectedAuthority = PosChannelGuards.CentralHost(expectedRelease);
        // Compared with the expected release, the manifest's channel, product and central
        // authority must match exactly, with case counting.
        if (manifest.FormatVersion != 1) throw new InvalidOperationException("RELEASE_MANIFEST_FORMAT_UNSUPPORTED");
        if (!string.Equals(manifest.Channel, expectedChannel, StringComparison.Ordinal)) throw new InvalidOperationException("RELEASE_CHANNEL_MISMATCH");
        if (!string.Equals(manifest.Product, expectedRelease.ProductName, StringComparison.Ordinal)) throw new InvalidOperationException("RELEASE_PRODUCT_MISMATCH");
        if (!string.Equals(manifest.CentralAuthority, expectedAuthority, StringComparison.Ordinal)) throw new InvalidOperationException("RELEASE_AUTHORITY_MISMATCH");
        if (manifest.Architecture != "win-x64" || !manifest.SelfContained) throw new InvalidOperationException("RELEASE_RUNTIME_UNSUPPORTED");
        // The version later becomes a folder name, so only ASCII letters, digits, '-' and '.' are
        // accepted. For example "2.1.0-rc1" passes and "2.1/0" fails.
        if (string.IsNullOrWhiteSpace(manifest.Version) || manifest.Version.Any(static c => !char.IsAsciiLetterOrDigit(c) && c != '-' && c != '.'))
            throw new InvalidOperationException("RELEASE_VERSION_INVALID");
        // The range must be non-negative and not inverted, with min 3 and max 5 being valid.
        // Whether the local schema fits is checked separately in RequireCompatibility.
        if (manifest.Compatibility.MinimumLocalSchema < 0 || manifest.Compatibility.MaximumLocalSchema < manifest.Compatibility.MinimumLocalSchema)
            throw new InvalidOperationException("RELEASE_COMPATIBILITY_INVALID");
        // Tester packages may be unsigned or signed; Live packages must declare
        // AUTHENTICODE_VERIFIED here and also pass the injected verifier further down.
        if (expectedRelease.IsTester)
        {
            if (manifest.SigningStatus is not "UNSIGNED_TESTER" and not "AUTHENTICODE_VERIFIED") throw new InvalidOperationException("RELEASE_SIGNING_STATUS_INVALID");
        }
        else if (manifest.SigningStatus != "AUTHENTICODE_VERIFIED")
            throw new InvalidOperationException("LIVE_RELEASE_SIGNATURE_REQUIRED");
        if (manifest.Files.Count == 0) throw new InvalidOperationException("RELEASE_FILES_EMPTY");
        // Paths are compared ignoring case, so "App.dll" and "app.dll" count as duplicates.
        var declared = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var file in manifest.Files)
        {
            var relative = NormalizeRelative(file.Path);
            if (!declared.Add(relative)) throw new InvalidOperationException("RELEASE_FILE_DUPLICATE");
            // A SHA-256 digest is 32 bytes, which is exactly 64 hex characters.
            if (file.Sha256.Length != 64 || file.Sha256.Any(static c => !char.IsAsciiHexDigit(c))) throw new InvalidOperationException("RELEASE_FILE_HASH_INVALID");
            // Each path is resolved inside the package root before it is touched, so an entry such
            // as "../x.dll" throws instead of reading outside the package.
            var path = ContainedPath(root, relative);
            if (!File.Exists(path)) throw new InvalidOperationException("RELEASE_FILE_MISSING");
            var info = new FileInfo(path);
            // The size is checked first, so a wrong-sized file fails before the whole file is
            // hashed.
            if (info.Length != file.Bytes) throw new InvalidOperationException("RELEASE_FILE_SIZE_MISMATCH");
            var actual = Convert.FromHexString(Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(path))));
            var expected = Convert.FromHexString(file.Sha256);
            // The comparison is done byte for byte over the full 32 bytes.
            if (!CryptographicOperations.FixedTimeEquals(actual, expected)) throw new InvalidOperationException("RELEASE_FILE_HASH_MISMATCH");
        }
        // Each file on disk except the root manifest must be declared, and each declared file must
        // exist. An extra stray file rejects the package just as a missing one does.
        var actualFiles = Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories)
            .Select(x => Path.GetRelativePath(root, x).Replace('\\', '/'))
            .Where(x => !x.Equals(ManifestFileName, StringComparison.OrdinalIgnoreCase))
            .ToHashSet(StringComparer.OrdinalIgnoreCase);
        if (!actualFiles.SetEquals(declared)) throw new InvalidOperationException("RELEASE_FILE_SET_MISMATCH");
        // Each channel must ship its own executable name under the package root.
        var expectedExecutable = expectedRelease.IsTester ? "Jallavan.DaldeRio.Pos.Tester.Desktop.exe" : "Jallavan.Pos.Desktop.exe";
        if (!declared.Contains(expectedExecutable)) throw new InvalidOperationException("RELEASE_EXECUTABLE_MISSING");
        if (!expectedRelease.IsTester && !liveSignatureVerifier(Path.Combine(root, expectedExecutable)))
            throw new InvalidOperationException("LIVE_RELEASE_SIGNATURE_INVALID");
        return manifest;
    }

    /// <summary>
    /// The health check used for a plain install always reports success.
    /// </summary>
    public PosReleaseOperationResult Install(string packageRoot, string installRoot, PosReleaseIdentity release, int localSchema) =>
        InstallOrUpdate(packageRoot, installRoot, release, localSchema, update: false, _ => true);

    public PosReleaseOperationResult Update(string packageRoot, string installRoot, PosReleaseIdentity release, int localSchema, Func<string, bool> healthCheck) =>
        InstallOrUpdate(packageRoot, installRoot, release, localSchema, update: true, healthCheck);

    /// <summary>
    /// Passing null lets InstallOrUpdate decide for itself: an update if a current version is
    /// recorded, otherwise an install.
    /// </summary>
    public PosReleaseOperationResult Deploy(string packageRoot, string installRoot, PosReleaseIdentity release, int localSchema, Func<string, bool> healthCheck) =>
        InstallOrUpdate(packageRoot, installRoot, release, localSchema, null, healthCheck);

    /// <summary>
    /// Makes the last-known-good version current again, after re-verifying its folder and passing
    /// the health check. The old current version becomes the new last-known-good, so a second
    /// rollback switches back.
    /// </summary>
    public PosReleaseOperationResult Rollback(string installRoot, PosReleaseIdentity release, int localSchema, Func<string, bool> healthCheck)
    {
        using var _ = AcquireOperationLock(installRoot, release);
        var state = ReadRequiredState(installRoot, release);
        var version = state.LastKnownGoodVersion ?? throw new InvalidOperationException("RELEASE_LAST_KNOWN_GOOD_MISSING");
        // ReleaseDirectory validates the stored version string before it is used as a folder name.
        var root = ReleaseDirectory(installRoot, release, version);
        RequireCompatibility(VerifyPackage(root, release), localSchema);
        if (!healthCheck(root)) throw new InvalidOperationException("RELEASE_ROLLBACK_HEALTH_FAILED");
        // The generation advances by one for each state change.
        var reference = Reference("ROLLBACK", version, state.Generation + 1);
        var history = Append(state.History, new PosReleaseHistoryEntry(DateTimeOffset.UtcNow, "ROLLBACK", version, "SUCCEEDED", reference));
        WriteState(installRoot, release, state with
        {
            CurrentVersion = version,
            LastKnownGoodVersion = state.CurrentVersion,
            CurrentManifestSha256 = ManifestHash(root),
            Generation = state.Generation + 1,
            History = history
        });
        return Result("ROLLBACK", release, version, state.CurrentVersion, false, reference);
    }

    /// <summary>
    /// Deletes every release folder under the channel but keeps the state file, with its history.
    /// Versions and the manifest hash are cleared, so CurrentReleaseDirectory then throws
    /// RELEASE_NOT_INSTALLED.
    /// </summary>
    public PosReleaseOperationResult UninstallBinaries(string installRoot, PosReleaseIdentity release)
    {
        using var _ = AcquireOperationLock(installRoot, release);
        var channelRoot = ChannelRoot(installRoot, release);
        RequireRootMarker(channelRoot, release);
        var state = ReadRequiredState(installRoot, release);
        var reference = Reference("UNINSTALL", state.CurrentVersion ?? "none", state.Generation + 1);
        var history = Append(state.History, new PosReleaseHistoryEntry(DateTimeOffset.UtcNow, "UNINSTALL_BINARIES", state.CurrentVersion ?? "none", "SUCCEEDED", reference));
        var releases = Path.Combine(channelRoot, "releases");
        if (Directory.Exists(releases)) Directory.Delete(releases, true);
        // The releases folder is recreated empty, so later installs find it in place.
        Directory.CreateDirectory(releases);
        WriteState(installRoot, release, state with { CurrentVersion = null, LastKnownGoodVersion = null, CurrentManifestSha256 = null, Generation = state.Generation + 1, History = history });
        return Result("UNINSTALL_BINARIES", release, null, null, false, reference);
    }

    /// <summary>
    /// Returns null when nothing has ever been written for the channel. A state file recorded for
    /// the other channel throws instead of being used.
    /// </summary>
    public PosInstalledReleaseState? ReadState(string installRoot, PosReleaseIdentity release)
    {
        var path = StatePath(installRoot, release);
        if (!File.Exists(path)) return null;
        var state = JsonSerializer.Deserialize<PosInstalledReleaseState>(File.ReadAllText(path), Json) ?? throw new InvalidOperationException("RELEASE_STATE_INVALID");
        if (state.Channel != (release.IsTester ? "Tester" : "Live")) throw new InvalidOperationException("RELEASE_STATE_CHANNEL_MISMATCH");
        return state;
    }

    public string CurrentReleaseDirectory(string installRoot, PosReleaseIdentity release)
    {
        var state = ReadRequiredState(installRoot, release);
        return state.CurrentVersion is null ? throw new InvalidOperationException("RELEASE_NOT_INSTALLED") : ReleaseDirectory(installRoot, release, state.CurrentVersion);
    }

    /// <summary>
    /// The update flag is null for Deploy, true for Update and false for Install. Package
    /// verification and the schema check run before any state is read.
    /// </summary>
    private PosReleaseOperationResult InstallOrUpdate(string packageRoot, string installRoot, PosReleaseIdentity release, int localSchema, bool? update, Func<string, bool> healthCheck)
    {
        using var _ = AcquireOperationLock(installRoot, release);
        var manifest = VerifyPackage(packageRoot, release);
        RequireCompatibility(manifest, localSchema);
        // Space is reserved for the staging copy plus headroom, as computed in EnsureDiskSpace.
        EnsureDiskSpace(installRoot, manifest.Files.Sum(x => x.Bytes));
        var state = ReadState(installRoot, release);
        // An explicit Update with nothing installed throws. An Install over a different installed
        // version also throws, but installing the same version again is allowed.
        var isUpdate = update ?? state?.CurrentVersion is not null;
        if (isUpdate && state?.CurrentVersion is null) throw new InvalidOperationException("RELEASE_UPDATE_REQUIRES_INSTALL");
        if (!isUpdate && state?.CurrentVersion is not null && state.CurrentVersion != manifest.Version)
            throw new InvalidOperationException("RELEASE_ALREADY_INSTALLED");
        // When the same version is already current, this is treated as a replay. The installed
        // folder is re-verified and the result is returned with replayed set to true and the last
        // history reference, and no state is written.
        if (state?.CurrentVersion == manifest.Version)
        {
            var same = ReleaseDirectory(installRoot, release, manifest.Version);
            VerifyPackage(same, release);
            return Result(isUpdate ? "UPDATE" : "INSTALL", release, manifest.Version, state!.LastKnownGoodVersion, true, state.History.Last().Reference);
        }
        var channelRoot = EnsureChannelRoot(installRoot, release);
        var releasesRoot = Path.Combine(channelRoot, "releases");
        Directory.CreateDirectory(releasesRoot);
        // Staging folders left by an interrupted earlier run are removed before a new one is made.
        foreach (var stale in Directory.EnumerateDirectories(releasesRoot, ".*.staging", SearchOption.TopDirectoryOnly)) Directory.Delete(stale, true);
        var destination = ReleaseDirectory(installRoot, release, manifest.Version);
        if (!Directory.Exists(destination))
        {
            // The staging name starts with '.' and ends in ".staging" so that the cleanup pattern
            // above matches it. The GUID keeps each attempt distinct.
            var staging = Path.Combine(releasesRoot, "." + manifest.Version + "." + Guid.NewGuid().ToString("N") + ".staging");
            try
            {
                CopyDirectory(FullDirectory(packageRoot, "RELEASE_PACKAGE_NOT_FOUND"), staging);
                VerifyPackage(staging, release);
                // The rename happens only after the copy has passed verification, so the version
                // folder only appears once its content is complete and checked.
                Directory.Move(staging, destination);
            }
            finally
            {
                // After a successful move the staging path no longer exists. Cleanup only acts
                // when the copy, verification or move threw.
                if (Directory.Exists(staging)) Directory.Delete(staging, true);
            }
        }
        else VerifyPackage(destination, release);
        var generation = (state?.Generation ?? 0) + 1;
        var action = isUpdate ? "UPDATE" : "INSTALL";
        var reference = Reference(action, manifest.Version, generation);
        var history = Append(state?.History ?? [], new PosReleaseHistoryEntry(DateTimeOffset.UtcNow, action, manifest.Version, "SUCCEEDED", reference));
        var next = new PosInstalledReleaseState(
            release.IsTester ? "Tester" : "Live",
            manifest.Version,
            isUpdate ? state!.CurrentVersion : null,
            ManifestHash(destination),
            generation,
            history);
        // The new state is written before the health check runs, so the check sees the release
        // already recorded as current.
        WriteState(installRoot, release, next);
        var health = false;
        // A health check that throws counts as a failure rather than escaping.
        try { health = healthCheck(destination); } catch { health = false; }
        if (!health)
        {
            // A failed update restores the previous state's versions and hash but keeps the new
            // history entries. The generation becomes one past the attempted one, e.g. 5 after a
            // failed generation 4.
            if (isUpdate && state is not null)
            {
                var rollback = new PosReleaseHistoryEntry(DateTimeOffset.UtcNow, "UPDATE_HEALTH", manifest.Version, "ROLLED_BACK", Reference("HEALTH", manifest.Version, generation));
                WriteState(installRoot, release, state with { Generation = generation + 1, History = Append(history, rollback) });
            }
            else
            {
                // A failed install leaves no current version; the release folder itself stays on
                // disk.
                WriteState(installRoot, release, next with { CurrentVersion = null, CurrentManifestSha256 = null, Generation = generation + 1, History = Append(history, new(DateTimeOffset.UtcNow, "INSTALL_HEALTH", manifest.Version, "FAILED", Reference("HEALTH", manifest.Version, generation))) });
            }
            throw new InvalidOperationException("RELEASE_HEALTH_FAILED_ROLLED_BACK");
        }
        return Result(action, release, manifest.Version, next.LastKnownGoodVersion, false, reference);
    }

    private static void RequireCompatibility(PosReleaseManifest manifest, int localSchema)
    {
        // With min 3 and max 5, a local schema of 4 passes and 6 throws.
        if (localSchema < manifest.Compatibility.MinimumLocalSchema || localSchema > manifest.Compatibility.MaximumLocalSchema)
            throw new InvalidOperationException("RELEASE_LOCAL_SCHEMA_INCOMPATIBLE");
    }
    private static FileStream AcquireOperationLock(string installRoot, PosReleaseIdentity release)
    {
        var root = EnsureChannelRoot(installRoot, release);
        try
        {
            // FileShare.None makes a second open fail with an IOException while the first stream
            // is held. The lock is released when the caller's using disposes the stream.
            return new FileStream(Path.Combine(root, ".release-operation.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        }
        catch (IOException)
        {
            throw new InvalidOperationException("RELEASE_OPERATION_ALREADY_RUNNING");
        }
    }

    private static string EnsureChannelRoot(string installRoot, PosReleaseIdentity release)
    {
        var root = ChannelRoot(installRoot, release);
        Directory.CreateDirectory(root);
        var marker = Path.Combine(root, RootMarkerFileName);
        var expected = release.IsTester ? "Tester" : "Live";
        // The marker text must name the channel; an existing marker with other content throws.
        if (File.Exists(marker)) RequireRootMarker(root, release);
        else File.WriteAllText(marker, expected);
        return root;
    }

    private static void RequireRootMarker(string root, PosReleaseIdentity release)
    {
        var expected = release.IsTester ? "Tester" : "Live";
        if (!File.Exists(Path.Combine(root, RootMarkerFileName)) || File.ReadAllText(Path.Combine(root, RootMarkerFileName)) != expected)
            throw new InvalidOperationException("RELEASE_ROOT_MARKER_INVALID");
    }
    /// <summary>
    /// Tester and Live each get their own subfolder under the full install path.
    /// </summary>
    private static string ChannelRoot(string installRoot, PosReleaseIdentity release) => Path.Combine(Path.GetFullPath(installRoot), release.IsTester ? "tester" : "live");
    private static string ReleaseDirectory(string installRoot, PosReleaseIdentity release, string version) =>
        ContainedPath(Path.Combine(ChannelRoot(installRoot, release), "releases"), NormalizeVersion(version));
    private static string StatePath(string installRoot, PosReleaseIdentity release) => Path.Combine(ChannelRoot(installRoot, release), "release-state.json");
    private PosInstalledReleaseState ReadRequiredState(string installRoot, PosReleaseIdentity release) => ReadState(installRoot, release) ?? throw new InvalidOperationException("RELEASE_STATE_MISSING");
    private static void WriteState(string installRoot, PosReleaseIdentity release, PosInstalledReleaseState state)
    {
        var path = StatePath(installRoot, release);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // Writing to a unique temp file and then replacing the target means readers see either the
        // old or the new complete state file.
        var temp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(state, Json));
        File.Move(temp, path, true);
    }
    /// <summary>
    /// This is the hash of the manifest bytes as installed, stored in the state as
    /// CurrentManifestSha256.
    /// </summary>
    private static string ManifestHash(string root) => Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, ManifestFileName))));
    private static string FullDirectory(string path, string error)
    {
        var full = Path.GetFullPath(path);
        return Directory.Exists(full) ? full : throw new InvalidOperationException(error);
    }
    private static string NormalizeRelative(string path)
    {
        if (string.IsNullOrWhiteSpace(path) || Path.IsPathRooted(path))
            throw new InvalidOperationException("RELEASE_FILE_PATH_INVALID");
        // Backslashes become '/' so that declared paths compare equal to the enumerated ones.
        return path.Replace('\\', '/');
    }
    private static string NormalizeVersion(string version)
    {
        // These are the same character rules as the manifest version check, applied again because
        // state files and versions are read back from disk.
        if (string.IsNullOrWhiteSpace(version) || version.Any(static c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '.'))
            throw new InvalidOperationException("RELEASE_VERSION_INVALID");
        return version;
    }
    private static string ContainedPath(string root, string relative)
    {
        var rootFull = Path.GetFullPath(root);
        // A trailing separator is added before the prefix test, so "C:\pkg2\a" does not pass for
        // root "C:\pkg". The root itself also fails, since only paths below it qualify.
        var fileFull = Path.GetFullPath(Path.Combine(rootFull, relative.Replace('/', Path.DirectorySeparatorChar)));
        return fileFull.StartsWith(rootFull + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)
            ? fileFull
            : throw new InvalidOperationException("RELEASE_FILE_PATH_ESCAPE");
    }
    private static void CopyDirectory(string source, string destination)
    {
        Directory.CreateDirectory(destination);
        // All subfolders are created first so that every file copy has its target folder.
        foreach (var directory in Directory.EnumerateDirectories(source, "*", SearchOption.AllDirectories))
            Directory.CreateDirectory(Path.Combine(destination, Path.GetRelativePath(source, directory)));
        foreach (var file in Directory.EnumerateFiles(source, "*", SearchOption.AllDirectories))
            File.Copy(file, Path.Combine(destination, Path.GetRelativePath(source, file)), false);
    }
    private static void EnsureDiskSpace(string installRoot, long packageBytes)
    {
        var drive = new DriveInfo(Path.GetPathRoot(Path.GetFullPath(installRoot))!);
        // A 100 MiB package needs 200 MiB plus 64 MiB, which is 264 MiB free. The checked
        // arithmetic throws an OverflowException instead of wrapping.
        var required = checked(packageBytes * 2L + 64L * 1024 * 1024);
        if (drive.AvailableFreeSpace < required) throw new InvalidOperationException("RELEASE_DISK_SPACE_INSUFFICIENT");
    }
    /// <summary>
    /// Only the newest 100 entries are kept: with 100 stored, appending one drops the oldest.
    /// </summary>
    private static IReadOnlyList<PosReleaseHistoryEntry> Append(IReadOnlyList<PosReleaseHistoryEntry> history, PosReleaseHistoryEntry item) => history.Concat([item]).TakeLast(100).ToArray();
    /// <summary>
    /// The reference is deterministic: the same action, version and generation always yield the
    /// same 12 uppercase hex characters, the first 12 of the SHA-256 of
    /// "ACTION|version|generation".
    /// </summary>
    private static string Reference(string action, string version, long generation) => Convert.ToHexStringLower(SHA256.HashData(System.Text.Encoding.UTF8.GetBytes($"{action}|{version}|{generation}"))).Substring(0, 12).ToUpperInvariant();
    private static PosReleaseOperationResult Result(string action, PosReleaseIdentity release, string? current, string? lastGood, bool replayed, string reference) =>
        new(action, release.IsTester ? "Tester" : "Live", current, lastGood, replayed, false, false, false, false, reference);
}
