/*
 * Appends JSON diagnostic records to a rotating JSON-lines log in a given directory. For
 * confirm-attempt stages it also keeps a separate file that holds only the latest attempt's
 * records. Append first shrinks any record over 16 KiB down to a few key fields. Then, under one
 * lock, it updates the latest-attempt file and appends to the main segment. The main log rotates
 * into a single previous file once it would pass SegmentBytes, so at most two segments exist.
 */
using System.IO;
using System.Linq;
using System.Text;

namespace DorleNix;

// Local-only timeline recorder.
internal sealed class ConfirmDiagnosticChannel
{
    /// <summary>
    /// Size cap of the current segment, 131,072 bytes. Before each write the existing length plus
    /// the new line is checked against it: a 131,000-byte file and a 100-byte line give 131,100, so
    /// the file rotates first.
    /// </summary>
    internal const int SegmentBytes = 128 * 1024;
    /// <summary>
    /// Static, so every instance shares one lock, whichever directory it writes to.
    /// </summary>
    private static readonly object Gate = new();
    private string store;

    public ConfirmDiagnosticChannel(string directory)
        => store = directory;

    internal void Append(string safeJson)
    {
        var bytes = System.Text.Encoding.UTF8.GetByteCount(safeJson);
        // A record over 16,384 UTF-8 bytes is replaced by a small object holding a truncation
        // flag, the original size and only those listed fields that are present. String fields are
        // cut to 128 characters; other values are copied as they are.
        if (bytes > 16 * 1024)
        {
            using var document = System.Text.Json.JsonDocument.Parse(safeJson);
            var root = document.RootElement;
            var compact = new System.Collections.Generic.Dictionary<string, object>
            {
                ["diagnosticDetailTruncated"] = true,
                ["originalBytes"] = bytes,
            };
            foreach (var name in new[] { "stage", "atUtc", "timelineId", "attemptId",
                "sequence", "confirmAttempt", "clickObserved", "handlerEntered" })
            {
                if (!root.TryGetProperty(name, out var value)) continue;
                compact[name] = value.ValueKind == System.Text.Json.JsonValueKind.String
                    ? value.GetString()?[..System.Math.Min(value.GetString()!.Length, 128)]
                    : value.Clone();
            }
            safeJson = System.Text.Json.JsonSerializer.Serialize(compact);
        }
        lock (Gate)
        {
            System.IO.Directory.CreateDirectory(store);
            var current = System.IO.Path.Combine(store, "recovery-confirm-v2.jsonl");
            var previous = System.IO.Path.Combine(store, "recovery-confirm-v2.previous.jsonl");
            var line = System.Text.Encoding.UTF8.GetBytes(safeJson + "\n");
            // The record is parsed again, compacted or not. It must have a stage property holding
            // a string or null, or parsing throws before anything is written; a matching confirm
            // attempt also needs a GUID attemptId.
            using (var document = System.Text.Json.JsonDocument.Parse(safeJson))
            {
                var root = document.RootElement;
                var stage = root.GetProperty("stage").GetString() ?? "";
                if (root.TryGetProperty("confirmAttempt", out var attempt) && attempt.GetBoolean()
                    && (stage.Contains("Mouse") || stage.Contains("Touch") || stage.Contains("Click")
                        || stage.Contains("Handler") || stage.Contains("Confirmation")
                        || stage.Contains("CanonicalExecution")
                        || (stage == "WorkException" && root.TryGetProperty("handlerEntered", out var entered)
                            && entered.GetBoolean())))
                {
                    var latest = System.IO.Path.Combine(store, "recovery-confirm-v2.latest-attempt.jsonl");
                    var retained = System.IO.File.Exists(latest)
                        ? System.IO.File.ReadAllLines(latest)
                        : System.Array.Empty<string>();
                    var attemptId = root.GetProperty("attemptId").GetGuid();
                    // The latest-attempt file holds one attempt only. If its first line has a
                    // different attemptId, the old lines are dropped.
                    if (retained.Length > 0)
                    {
                        using var previousAttempt = System.Text.Json.JsonDocument.Parse(retained[0]);
                        if (previousAttempt.RootElement.GetProperty("attemptId").GetGuid()
                            != attemptId) retained = System.Array.Empty<string>();
                    }
                    var records = retained.Append(safeJson).ToList();
                    // Oldest lines are dropped until the joined file is at most 65,536 bytes. Four
                    // 16,384-byte records plus their newlines make 65,540 bytes, so one of them is
                    // removed.
                    while (System.Text.Encoding.UTF8.GetByteCount(
                        string.Join("\n", records) + "\n") > 64 * 1024)
                        records.RemoveAt(0);
                    // Writing a temp file and moving it over the old one replaces the file whole
                    // rather than rewriting it in place.
                    var tempLatest = latest + ".tmp";
                    using (var stream = new FileStream(tempLatest, FileMode.Create,
                        FileAccess.Write, FileShare.None))
                    {
                        stream.Write(System.Text.Encoding.UTF8.GetBytes(
                            string.Join("\n", records) + "\n"));
                        stream.Flush(flushToDisk: true);
                    }
                    System.IO.File.Move(tempLatest, latest, overwrite: true);
                }
            }
            if (System.IO.File.Exists(current)
                && new FileInfo(current).Length + line.Length > SegmentBytes)
                System.IO.File.Move(current, previous, overwrite: true);
            using var file = new FileStream(current, FileMode.Append, FileAccess.Write, FileShare.Read);
            file.Write(line);
            file.Flush(flushToDisk: true);
        }
    }
}
