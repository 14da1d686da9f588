/*
 * Keeps a snapshot of what the tester was doing and, when an unhandled exception reaches one of
 * three global hooks, writes that snapshot and the exception chain as JSON under the device data
 * root. Initialize attaches the hooks once, SetTerminal and SetContext replace the shared record
 * under a lock, and Record reads it under the same lock before writing. Stored text is stripped of
 * control characters, length-capped and, for queries and exceptions, passed through a
 * secret-redacting pattern.
 */
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Threading;
using Jallavan.Pos.Desktop;

namespace DorleNix;

internal sealed record TesterCrashContext(
    string Handler,
    string Screen,
    string Terminal,
    Guid ProductId,
    string? MatchedBarcode,
    string BarcodeRole,
    decimal Multiplier,
    long LocalProductVersion,
    string Query,
    string QueryHash,
    int CartCount,
    bool RealtimeDeltaApplying,
    int ThreadId,
    bool DispatcherAccess);

internal static partial class TesterCrashDiagnostics
{
    private static readonly object Gate = new();
    /// <summary>
    /// Placeholder values until SetContext runs, so a crash during startup still yields a report.
    /// </summary>
    private static TesterCrashContext Context = new("Startup", "Startup", "UNKNOWN", Guid.Empty, null, "NONE", 0, 0, "", "NONE", 0, false, 0, false);
    private static int initialized;

    public static void Initialize(Application application)
    {
        // Exchange returns the previous value, so only the first call subscribes; repeated calls
        // would otherwise attach duplicate handlers and write each crash twice.
        if (Interlocked.Exchange(ref initialized, 1) != 0) return;
        application.DispatcherUnhandledException += OnDispatcherUnhandledException;
        AppDomain.CurrentDomain.UnhandledException += OnUnhandledException;
        TaskScheduler.UnobservedTaskException += OnUnobservedTaskException;
    }

    public static void SetTerminal(string terminal)
    {
        // The `with` copy replaces only Terminal, and the lock stops it racing a concurrent
        // SetContext.
        lock (Gate) Context = Context with { Terminal = Safe(terminal, 100) };
    }

    public static void SetContext(TesterCrashContext context)
    {
        // Every string is re-capped here rather than at read time; Query is also redacted, so
        // "token=abc" is stored as "token[REDACTED]".
        lock (Gate)
            Context = context with
            {
                Handler = Safe(context.Handler, 100),
                Screen = Safe(context.Screen, 100),
                Terminal = Safe(context.Terminal, 100),
                MatchedBarcode = SafeNullable(context.MatchedBarcode, 100),
                BarcodeRole = Safe(context.BarcodeRole, 40),
                Query = Redact(context.Query, 200),
                QueryHash = Safe(context.QueryHash, 64)
            };
    }

    public static void Record(string boundary, Exception error, bool terminating)
    {
        try
        {
            TesterCrashContext context;
            // Only the reference is copied under the lock; serialization and file writes happen
            // outside it, so SetContext callers are not blocked.
            lock (Gate)
                context = Context;
            // ManagedId is the thread running the handler, while ThreadId and DispatcherAccess
            // come from the last SetContext, so they can differ.
            var report = new
            {
                OccurredAt = DateTimeOffset.UtcNow,
                context.Terminal,
                context.Screen,
                context.Handler,
                Boundary = Safe(boundary, 100),
                Terminating = terminating,
                Exception = ExceptionProjection(error),
                Thread = new
                {
                    ManagedId = Environment.CurrentManagedThreadId,
                    context.ThreadId,
                    context.DispatcherAccess
                },
                Handle = new
                {
                    context.ProductId,
                    context.MatchedBarcode,
                    context.BarcodeRole,
                    context.Multiplier,
                    context.LocalProductVersion,
                    context.Query,
                    context.QueryHash
                },
                Cart = new { context.CartCount },
                context.RealtimeDeltaApplying,
                NativeDump = false
            };
            Directory.CreateDirectory(DeviceFirstRunState.DataRoot);
            var reportPath = Path.Combine(DeviceFirstRunState.DataRoot, "last-crash-report.json");
            var temporaryPath = reportPath + ".tmp";
            File.WriteAllText(temporaryPath, JsonSerializer.Serialize(report, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
            // Writing to a .tmp file and moving it over with overwrite means a reader never sees a
            // half-written report; only the latest crash is kept.
            File.Move(temporaryPath, reportPath, true);
        }
        catch
        {
            // Crash handling must not create a second crash while attempting to report the first one.
        }
    }

    /// <summary>
    /// Recurses down InnerException, capping each message at 2000 and each stack trace at 12000
    /// characters.
    /// </summary>
    private static object ExceptionProjection(Exception error) =>
        new
        {
            error.GetType().FullName,
            Message = Redact(error.Message, 2000),
            StackTrace = Redact(error.StackTrace ?? "", 12000),
            Inner = error.InnerException is null ? null : ExceptionProjection(error.InnerException)
        };

    /// <summary>
    /// Null becomes empty, and control characters are dropped before taking `limit` characters, so
    /// "a\nb" with limit 2 gives "ab".
    /// </summary>
    private static string Safe(string value, int limit) =>
        new((value ?? "").Where(c => !char.IsControl(c)).Take(limit).ToArray());

    private static string? SafeNullable(string? value, int limit) => value is null ? null : Safe(value, limit);

    private static string Redact(string value, int limit)
    {
        // Replacement keeps only group 1, so the separator and any scheme go with the value:
        // "password: x" becomes "password[REDACTED]".
        value = SecretPattern().Replace(value, "$1[REDACTED]");
        return Safe(value, limit);
    }

    /// <summary>
    /// Case-insensitive; takes the value up to the next whitespace or semicolon.
    /// </summary>
    [GeneratedRegex("(?i)(authorization|bearer|token|secret|password|credential)\\s*[:=]\\s*(?:(?:bearer|basic|digest)\\s+)?([^\\s;]+)")]
    private static partial Regex SecretPattern();

    private static void OnDispatcherUnhandledException(object sender, DispatcherUnhandledExceptionEventArgs e) =>
        Record("Application.DispatcherUnhandledException", e.Exception, true);

    /// <summary>
    /// ExceptionObject need not be an Exception, so a placeholder exception is recorded in that
    /// case.
    /// </summary>
    private static void OnUnhandledException(object sender, UnhandledExceptionEventArgs e) =>
        Record("AppDomain.CurrentDomain.UnhandledException", e.ExceptionObject as Exception ?? new InvalidOperationException("NON_EXCEPTION_UNHANDLED_OBJECT"), e.IsTerminating);

    private static void OnUnobservedTaskException(object? sender, UnobservedTaskExceptionEventArgs e) =>
        Record("TaskScheduler.UnobservedTaskException", e.Exception, false);
}
