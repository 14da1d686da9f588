/*
 * Appends one line per startup stage to startup-events.log under the device data root, and keeps
 * any logging failure from reaching the caller.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;

namespace DorleNix
{
    internal static class TesterStartupAudit
    {
        public static void Write(string stage, string result, string? detail = null)
        {
            try
            {
                Directory.CreateDirectory(Jallavan.Pos.Desktop.DeviceFirstRunState.DataRoot);
                var safeStage = Safe(stage);
                var safeResult = Safe(result);
                // Detail is added only when it has non-whitespace text; each line reads UTC
                // round-trip timestamp|stage=…|result=…|detail=… without a byte-order mark.
                var safeDetail = string.IsNullOrWhiteSpace(detail) ? "" : "|detail=" + Safe(detail);
                File.AppendAllText(Path.Combine(
                    Jallavan.Pos.Desktop.DeviceFirstRunState.DataRoot,
                    "startup-events.log"),
                    $"{DateTimeOffset.UtcNow:O}|stage={safeStage}|result={safeResult}{safeDetail}{Environment.NewLine}",
                    new UTF8Encoding(false));
            }
            catch
            {
                // The audit is evidence, not a startup dependency.
            }
        }

        /// <summary>
        /// Keeps only ASCII letters, digits, '-' and '_', at most 500 of them, so no field can
        /// carry '|' or a newline that would break the line format.
        /// </summary>
        private static string Safe(string value) =>
            new(value
                .Where(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '_')
                .Take(500)
                .ToArray());
    }
}
