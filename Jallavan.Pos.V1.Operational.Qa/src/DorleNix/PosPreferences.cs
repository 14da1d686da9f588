/*
 * Keeps per-terminal settings as JSON files under a root directory: theme choice, device names and
 * a cached receipt header profile. It also appends timing diagnostics as JSON lines. Configure
 * sets the root and loads all three settings. The Save and Cache methods persist through Write and
 * only then update the static properties and raise their change events. StampReceipt copies the
 * cached profile onto a sale.
 */
using System;
using System.IO;
using System.Text.Json;
using System.Linq;
using Jallavan.M2;

namespace DorleNix;

internal sealed record AppearancePreferences(bool Light = false);
internal sealed record TerminalPreferences(string Printer = "", string CustomerDisplay = "", string Scanner = "");
internal sealed record ReceiptProfile(long Version, string StoreName, string LegalName, string Address, string TaxNumber, string Contact, string Footer);

internal static class PosPreferences
{
    /// <summary>
    /// This is used until Configure replaces it. Both timing writers and every Read and Write
    /// resolve their paths against this directory.
    /// </summary>
    private static string root = CandidatePaths.Root;

    internal static TerminalPreferences Devices { get; private set; } = new();
    internal static ReceiptProfile? Receipt { get; private set; }
    internal static event Action? DevicesChanged;
    internal static event Action? ReceiptChanged;

    /// <summary>
    /// Serializes invoice-timing appends from concurrent callers so rotation and append don't
    /// interleave.
    /// </summary>
    private static readonly object invoiceTimingGate = new();

    internal static void RecordInvoiceTiming(string stage, double milliseconds)
    {
        try
        {
            lock (invoiceTimingGate)
            {
                string path = Path.Combine(root, "invoice-timing.jsonl");
                // Past 512000 bytes the log is renamed to .previous, overwriting the older copy,
                // so at most two generations exist.
                if (File.Exists(path) && new FileInfo(path).Length > 512000L)
                    File.Move(path, path + ".previous", true);
                // Each entry is one JSON object per line, with the milliseconds rounded to one
                // decimal, e.g. 12.345 becomes 12.3.
                File.AppendAllText(path, JsonSerializer.Serialize(new
                {
                    at = DateTimeOffset.UtcNow,
                    stage,
                    ms = Math.Round(milliseconds, 1)
                }) + Environment.NewLine);
            }
        }
        catch (IOException)
        {
            // Timing diagnostics must never affect the cashier workflow.
        }
        catch (UnauthorizedAccessException)
        {
            // Diagnostics are advisory only.
        }
    }

    internal static void RecordCheckoutTiming(double commitMs, double printMs, bool submitted)
    {
        try
        {
            string path = Path.Combine(root, "checkout-timing.jsonl");
            if (File.Exists(path) && new FileInfo(path).Length > 512000L)
                File.Move(path, path + ".previous", true);
            File.AppendAllText(path, JsonSerializer.Serialize(new
            {
                at = DateTimeOffset.UtcNow,
                commitMs,
                printMs,
                totalMs = commitMs + printMs,
                submitted
            }) + Environment.NewLine);
        }
        catch (IOException)
        {
            // Timing diagnostics must never affect the cashier workflow.
        }
        catch (UnauthorizedAccessException)
        {
            // Diagnostics are advisory only.
        }
    }

    internal static void Configure(string directory)
    {
        root = directory;
        // A missing appearance file means the dark theme, because Light defaults to false.
        PosTheme.SetLight((Read<AppearancePreferences>("ui-appearance.json") ?? new AppearancePreferences()).Light);
        Devices = Read<TerminalPreferences>("terminal-devices.json") ?? new TerminalPreferences();
        // Receipt stays null when the file is absent, and StampReceipt then does nothing.
        Receipt = Read<ReceiptProfile>("receipt-settings.json");
    }

    private static T? Read<T>(string name)
    {
        string path = Path.Combine(root, name);
        // A missing file yields null. Malformed JSON throws out of Configure.
        return File.Exists(path) ? JsonSerializer.Deserialize<T>(File.ReadAllText(path)) : default;
    }

    private static void Write<T>(string name, T value)
    {
        Directory.CreateDirectory(root);
        string path = Path.Combine(root, name);
        // The unique temporary name keeps simultaneous writers apart. The overwrite move then
        // replaces the target with a fully written file.
        string temporary = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            File.WriteAllText(temporary, JsonSerializer.Serialize(value));
            File.Move(temporary, path, true);
        }
        finally
        {
            // On failure the temporary file is removed and the exception still propagates. The
            // callers' property updates and events are then skipped.
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    internal static void SaveAppearance(bool light)
    {
        Write("ui-appearance.json", new AppearancePreferences(light));
        PosTheme.SetLight(light);
    }

    internal static void SaveDevices(TerminalPreferences value)
    {
        Write("terminal-devices.json", value);
        Devices = value;
        DevicesChanged?.Invoke();
    }

    internal static void CacheReceipt(ReceiptProfile value)
    {
        // Older profiles are ignored while equal versions are rewritten. With 5 cached, version 4
        // returns early and version 5 is stored.
        if (Receipt?.Version is long cached && cached > value.Version) return;
        Write("receipt-settings.json", value);
        Receipt = value;
        ReceiptChanged?.Invoke();
    }

    internal static void StampReceipt(SaleRecord sale)
    {
        var profile = Receipt;
        // A sale that already carries a header keeps it.
        if (profile == null || sale.ReceiptStoreHeader != null) return;
        // Blank parts are dropped. The tax line always keeps its prefix, so it is never dropped
        // even when TaxNumber is empty.
        sale.ReceiptStoreHeader = new[]
        {
            profile.StoreName, profile.LegalName, profile.Address,
            "Adószám: " + profile.TaxNumber, profile.Contact ?? ""
        }.Where(line => !string.IsNullOrWhiteSpace(line)).ToArray();
        sale.ReceiptFooter = profile.Footer;
    }
}
