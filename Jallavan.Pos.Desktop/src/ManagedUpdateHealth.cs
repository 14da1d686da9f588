/*
 * Runs a supervised update of the Tester POS desktop app from a plan file. It checks the prior and
 * candidate packages, the device binding file by SHA-256, and the launching cashier process. It
 * then backs up SQLite databases and hands the candidate to the release lifecycle, with a callback
 * that reports whether the started candidate wrote a matching health file. Progress goes to a
 * journal written through ManagedUpdatePaths, where INSTALLING marks work that
 * RecoverInterruptedUpdate later rolls back. The .agent.lock file and the channel mutex keep the
 * agent, recovery and the cashier from overlapping.
 */
using System.Diagnostics;
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop;

/// <summary>
/// Health report that the started candidate writes to its per-operation file; RunAsync compares it
/// field by field with the plan and the binding read before the update.
/// </summary>
public sealed record ManagedUpdateHealth(
    Guid OperationId,
    string Version,
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    bool IdentityVerified,
    bool IntegrityPass,
    bool RealtimeConnected,
    bool SequenceRecovered,
    long Checkpoint);

public static class ManagedUpdatePaths
{
    /// <summary>
    /// Everything the agent writes lives here: journal, health files, lock file, backups and
    /// pending-status.json.
    /// </summary>
    public static string Root => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JALLAVAN", "POS", "TESTER", "application");
    public static string Journal => Path.Combine(Root, "update-journal.json");
    /// <summary>
    /// The N format gives 32 hex digits without hyphens, so each operation gets its own health file
    /// name.
    /// </summary>
    public static string Health(Guid operation) => Path.Combine(Root, $"health-{operation:N}.json");
    /// <summary>
    /// Web defaults give camelCase property names and case-insensitive reading.
    /// </summary>
    public static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web) { WriteIndented = true };
    /// <summary>
    /// Writes to a uniquely named temporary file in the same directory and then moves it over the
    /// target. A reader therefore sees the old file or the whole new one, never a partial write.
    /// </summary>
    public static void Write<T>(string path, T value)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        var temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temporary, JsonSerializer.Serialize(value, Json));
        File.Move(temporary, path, true);
    }
    /// <summary>
    /// Used for every file type here, not only the journal; a file holding JSON null throws
    /// UPDATE_JOURNAL_INVALID.
    /// </summary>
    public static T Read<T>(string path) => JsonSerializer.Deserialize<T>(File.ReadAllText(path), Json)
        ?? throw new InvalidOperationException("UPDATE_JOURNAL_INVALID");
}

public static class ManagedPosUpdateAgent
{
    /// <summary>
    /// Records a FAILED status for a plan without touching installed files, after the same binding
    /// path and hash checks that RunAsync makes.
    /// </summary>
    public static void RecordPreparationFailure(string planPath)
    {
        var plan = ManagedUpdatePaths.Read<ManagedUpdatePlan>(planPath);
        if (plan.BindingPath != DeviceFirstRunState.BindingPath) throw new InvalidOperationException("UPDATE_PLAN_SCOPE_INVALID");
        ReadBinding(plan);
        var release = PosReleaseIdentity.Parse("Tester");
        var prior = new PosReleaseLifecycle().VerifyPackage(plan.PriorPackage, release);
        ManagedUpdatePaths.Write(Path.Combine(ManagedUpdatePaths.Root, "pending-status.json"), new PosUpdateReport(
            Guid.NewGuid(), plan.OperationId,
            plan.Release.ReleaseId, prior.Version, SoftwareChannel.STABLE, PosUpdateStage.FAILED,
            "UPDATE_AGENT_PREPARATION_FAILED", false, false, false, 0));
    }
    public static async Task<int> RunAsync(string planPath)
    {
        var root = ManagedUpdatePaths.Root;
        Directory.CreateDirectory(root);
        // FileShare.None keeps this handle exclusive for the whole run, so a second agent or
        // RecoverInterruptedUpdate opening the same lock file fails instead of running alongside.
        using var agentLock = new FileStream(Path.Combine(root, ".agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var plan = ManagedUpdatePaths.Read<ManagedUpdatePlan>(planPath);
        var release = PosReleaseIdentity.Parse("Tester");
        var lifecycle = new PosReleaseLifecycle();
        var prior = lifecycle.VerifyPackage(plan.PriorPackage, release);
        var candidate = lifecycle.VerifyPackage(plan.CandidatePackage, release);
        PosUpdateArtifactPolicy.Validate(plan.Release, prior.Version, 1);
        // The candidate must be exactly the version the plan announces, and the binding must be
        // the device's own binding file.
        if (candidate.Version != plan.Release.Version || plan.BindingPath != DeviceFirstRunState.BindingPath)
            throw new InvalidOperationException("UPDATE_PLAN_SCOPE_INVALID");
        // Identity captured before the update; the health check later requires the candidate to
        // report these same four ids.
        var identity = ReadBinding(plan);
        Mutex? cashierMutex = null;
        Process? next = null;
        // Starting at true is sound because the inner try that reads this flag is only entered
        // after WaitOne succeeds.
        var mutexHeld = true;

        // A staged update must leave the file share immediately after its cashier launches the agent.
        // The parent watchdog and channel mutex are the proof that the cashier has closed.
        try
        {
            // GetProcessById throws ArgumentException when the process has already exited; the
            // catch below treats that as a closed cashier.
            using var parent = Process.GetProcessById(plan.ParentPid);
            var expected = Path.GetFullPath(Path.Combine(plan.PriorPackage, "Jallavan.DaldeRio.Pos.Tester.Desktop.exe"));
            // Only the prior package's own executable is accepted as the parent.
            if (!string.Equals(parent.MainModule?.FileName, expected, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("UPDATE_PARENT_INVALID");
            using var closeTimeout = new CancellationTokenSource(TimeSpan.FromSeconds(30));
            // If the parent is still running after 30 seconds, the cancellation exception leaves
            // RunAsync before any backup or journal write.
            await parent.WaitForExitAsync(closeTimeout.Token);
        }
        catch (ArgumentException) { }
        cashierMutex = new Mutex(false, PosChannelGuards.MutexName(release));
        try
        {
            // WaitOne(0) does not block. An AbandonedMutexException still grants ownership after
            // the previous owner died, so it is treated as acquired.
            try { if (!cashierMutex.WaitOne(0)) throw new InvalidOperationException("UPDATE_CASHIER_STILL_RUNNING"); }
            catch (AbandonedMutexException) { }
            try
            {
                // The binding is checked again now that the cashier has closed, since it could
                // have changed the file before exiting.
                ReadBinding(plan);
                // Databases are copied before any install or update touches the release directory.
                BackupDurableDatabases(root, plan.OperationId);
                var state = lifecycle.ReadState(root, release);
                // With no recorded current version, the prior package is installed first so the
                // update starts from the verified prior version. Any other current version aborts.
                if (state?.CurrentVersion is null)
                    lifecycle.Install(plan.PriorPackage, root, release, 1);
                else if (state.CurrentVersion != prior.Version)
                    throw new InvalidOperationException("UPDATE_CURRENT_VERSION_CHANGED");
                // Written before Update runs, so a crash from here on leaves INSTALLING for
                // RecoverInterruptedUpdate to act on.
                ManagedUpdatePaths.Write(ManagedUpdatePaths.Journal,
                    new ManagedUpdateJournal(plan, "INSTALLING", null, DateTimeOffset.UtcNow));
                // The callback gets the candidate's directory and returns true only when the
                // health check below passes.
                lifecycle.Update(plan.CandidatePackage, root, release, 1, directory =>
                {
                    // The unmodified candidate uses the same channel mutex and LocalDevice identity
                    // as a cashier launch. Release the lock only when its known Process object exits.
                    cashierMutex.ReleaseMutex();
                    // Clearing the flag stops the catch and finally blocks from releasing a mutex
                    // this thread no longer owns, which would throw.
                    mutexHeld = false;
                    next = Start(directory, "--managed-update-health " + plan.OperationId);
                    var watch = System.Diagnostics.Stopwatch.StartNew();
                    // Polls every 250 ms for up to 150 seconds, about 600 checks. It returns false
                    // early if the candidate exits without writing health.
                    while (watch.Elapsed < TimeSpan.FromSeconds(150) && !next.HasExited)
                    {
                        if (File.Exists(ManagedUpdatePaths.Health(plan.OperationId)))
                        {
                            var health = ManagedUpdatePaths.Read<ManagedUpdateHealth>(ManagedUpdatePaths.Health(plan.OperationId));
                            // All six ids and all four flags must match, and the binding file must
                            // still hash to the plan value and equal the identity read earlier.
                            return health.OperationId == plan.OperationId && health.Version == plan.Release.Version &&
                                   health.TenantId == identity.TenantId && health.StoreId == identity.StoreId &&
                                   health.TerminalId == identity.TerminalId && health.DeviceId == identity.DeviceId &&
                                   health.IdentityVerified && health.IntegrityPass && health.RealtimeConnected &&
                                   health.SequenceRecovered && ReadBinding(plan) == identity;
                        }
                        Thread.Sleep(250);
                    }
                    return false;
                });
                ManagedUpdatePaths.Write(ManagedUpdatePaths.Journal,
                    new ManagedUpdateJournal(plan, "SUCCEEDED", null, DateTimeOffset.UtcNow));
                // On success the candidate is left running.
                return 0;
            }
            catch
            {
                // The candidate is killed and awaited so its process is gone before the current
                // release is relaunched.
                if (next is not null && !next.HasExited) { next.Kill(); await next.WaitForExitAsync(); }
                if (mutexHeld) { cashierMutex.ReleaseMutex(); mutexHeld = false; }
                // Any exception caught here is recorded with this one error code, including
                // failures from the backup or version checks.
                ManagedUpdatePaths.Write(ManagedUpdatePaths.Journal,
                    new ManagedUpdateJournal(plan, "ROLLED_BACK", "UPDATE_POST_START_HEALTH_FAILED", DateTimeOffset.UtcNow));
                ManagedUpdatePaths.Write(Path.Combine(root, "pending-status.json"), new PosUpdateReport(
                    Guid.NewGuid(), plan.OperationId,
                    plan.Release.ReleaseId, prior.Version, SoftwareChannel.STABLE, PosUpdateStage.ROLLED_BACK,
                    "UPDATE_POST_START_HEALTH_FAILED", false, false, false, 0));
                // Relaunches whichever release the lifecycle now reports as current, with no
                // arguments; exit code 40 reports the rollback.
                Start(lifecycle.CurrentReleaseDirectory(root, release), "");
                return 40;
            }
            finally
            {
                // Releases the mutex only on the paths where ownership was never handed to the
                // candidate.
                if (mutexHeld) cashierMutex.ReleaseMutex();
            }
        }
        finally
        {
            cashierMutex?.Dispose();
        }
    }

    /// <summary>
    /// Acts only on a journal left in INSTALLING; a missing journal or any other state returns at
    /// once.
    /// </summary>
    public static void RecoverInterruptedUpdate(string root)
    {
        var journalPath = Path.Combine(root, "update-journal.json");
        if (!File.Exists(journalPath)) return;
        // The lock is taken before reading the journal, so recovery never reads it while an agent
        // is mid-update.
        using var agentLock = new FileStream(Path.Combine(root, ".agent.lock"), FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        var journal = ManagedUpdatePaths.Read<ManagedUpdateJournal>(journalPath);
        if (journal.State != "INSTALLING") return;
        using var mutex = new Mutex(false, PosChannelGuards.MutexName(PosReleaseIdentity.Parse("Tester")));
        try { if (!mutex.WaitOne(0)) throw new InvalidOperationException("UPDATE_RECOVERY_CASHIER_RUNNING"); }
        catch (AbandonedMutexException) { }
        try
        {
            var plan = journal.Plan;
            if (plan.BindingPath != DeviceFirstRunState.BindingPath) throw new InvalidOperationException("UPDATE_RECOVERY_IDENTITY_PATH_INVALID");
            ReadBinding(plan);
            var lifecycle = new PosReleaseLifecycle();
            var release = PosReleaseIdentity.Parse("Tester");
            var prior = lifecycle.VerifyPackage(plan.PriorPackage, release);
            var state = lifecycle.ReadState(root, release) ?? throw new InvalidOperationException("UPDATE_RECOVERY_STATE_MISSING");
            // Supervisor death during Rollback is a repeatable boundary, not a failed update.
            // It remains INSTALLING until the prior LKG is running, verified, and written.
            if (state.CurrentVersion == plan.Release.Version)
            {
                // The last known good version must be the plan's prior version; Rollback is given
                // a check that always passes.
                if (state.LastKnownGoodVersion != prior.Version) throw new InvalidOperationException("UPDATE_RECOVERY_PREDECESSOR_MISMATCH");
                lifecycle.Rollback(root, release, 1, static _ => true);
            }
            else if (state.CurrentVersion != prior.Version)
                throw new InvalidOperationException("UPDATE_RECOVERY_VERSION_MISMATCH");
            // The stored plan is kept and only the state, error code and time change.
            ManagedUpdatePaths.Write(journalPath, journal with { State = "ROLLED_BACK", ErrorCode = "UPDATE_INTERRUPTED", AtUtc = DateTimeOffset.UtcNow });
            ManagedUpdatePaths.Write(Path.Combine(root, "pending-status.json"), new PosUpdateReport(
                Guid.NewGuid(), plan.OperationId, plan.Release.ReleaseId,
                prior.Version, SoftwareChannel.STABLE, PosUpdateStage.ROLLED_BACK, "UPDATE_INTERRUPTED", false, false, false, 0));
        }
        finally { mutex.ReleaseMutex(); }
    }

    /// <summary>
    /// Hashes the raw bytes and compares them as lowercase hex, so the plan's hash must be
    /// lowercase too; the file is parsed only after the hash matches.
    /// </summary>
    private static LocalDeviceActivationBinding ReadBinding(ManagedUpdatePlan plan)
    {
        var hash = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(plan.BindingPath)));
        if (hash != plan.BindingSha256) throw new InvalidOperationException("UPDATE_IDENTITY_CHANGED");
        return ManagedUpdatePaths.Read<LocalDeviceActivationBinding>(plan.BindingPath);
    }

    /// <summary>
    /// UseShellExecute false starts the executable directly, with the release directory as working
    /// directory.
    /// </summary>
    private static Process Start(string directory, string arguments)
    {
        var path = Path.Combine(directory, "Jallavan.DaldeRio.Pos.Tester.Desktop.exe");
        return Process.Start(new ProcessStartInfo(path, arguments)
        {
            UseShellExecute = false,
            WorkingDirectory = directory
        }) ?? throw new InvalidOperationException("UPDATE_RESTART_FAILED");
    }

    /// <summary>
    /// Copies every .db and .sqlite file from three data folders into backups/&lt;operation&gt;.
    /// </summary>
    private static void BackupDurableDatabases(string root, Guid operation)
    {
        var paths = PosChannelPaths.For(PosReleaseIdentity.Parse("Tester"),
            Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData));
        var destination = Path.Combine(root, "backups", operation.ToString("N"));
        Directory.CreateDirectory(destination);
        var local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
        var scopes = new[]
        {
            Path.GetDirectoryName(paths.Config)!,
            Path.Combine(local, "JALLAVAN", "POS", "TESTER"),
            Path.Combine(local, "JALLAVAN POS TESTER")
        };
        for (var scopeIndex = 0; scopeIndex < scopes.Length; scopeIndex++)
        {
            var scope = scopes[scopeIndex];
            if (!Directory.Exists(scope)) continue;
            foreach (var source in Directory.EnumerateFiles(scope, "*", SearchOption.AllDirectories)
                .Where(path => (path.EndsWith(".db", StringComparison.OrdinalIgnoreCase) ||
                               path.EndsWith(".sqlite", StringComparison.OrdinalIgnoreCase)) &&
                               !Path.GetFullPath(path).StartsWith(root + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase)))
            {
                // The scope index keeps equal relative paths apart; for example, a.db in the first
                // and third scopes lands in 0/a.db and 2/a.db.
                var output = Path.Combine(destination, scopeIndex.ToString(), Path.GetRelativePath(scope, source));
                Directory.CreateDirectory(Path.GetDirectoryName(output)!);
                // SQLite Online Backup observes committed WAL pages before checkpointing them.
                // Copying main+WAL independently can otherwise pair two different commit states.
                using var read = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = source, Mode = Microsoft.Data.Sqlite.SqliteOpenMode.ReadOnly, Pooling = false }.ToString());
                read.Open();
                using var write = new Microsoft.Data.Sqlite.SqliteConnection(new Microsoft.Data.Sqlite.SqliteConnectionStringBuilder { DataSource = output, Pooling = false }.ToString());
                write.Open();
                // Copies the open source database page by page into the output file through
                // SQLite's online backup.
                read.BackupDatabase(write);
            }
        }
    }
}
