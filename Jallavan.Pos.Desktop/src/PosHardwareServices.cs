/*
 * Provides Windows-bound hardware services: a per-device 32-byte offline data key kept in the
 * Windows Credential Manager, discovery of installed print queues, text and bitmap printing
 * through System.Drawing print documents, a saved per-scope choice of tester receipt printer, and
 * a raw spooler write that opens a printer-linked cash drawer. WindowsOfflineDataKeyStore builds a
 * credential target from the release and device id and hands storage to an IOfflineDataKeyVault,
 * by default the P/Invoke WindowsCredentialVault. TesterLocalReceiptPrinter resolves a printer
 * name through TesterReceiptPrinterSettings, wraps it in a synthetic binding and passes the
 * receipt to WindowsPrintQueueTransport. Every transport method checks the binding's adapter type
 * before touching a printer.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace Jallavan.Pos.Desktop;

/// <summary>
/// Hands out a device's 32-byte offline data key, stored in the vault as Base64 text under a target
/// name built from the release identity and the device id.
/// </summary>
public sealed class WindowsOfflineDataKeyStore
{
    private readonly IOfflineDataKeyVault vault;
    private readonly PosReleaseIdentity release;

    /// <summary>
    /// Production path: the Windows Credential Manager vault and the running release.
    /// </summary>
    public WindowsOfflineDataKeyStore() : this(new WindowsCredentialVault(), PosReleaseIdentity.Current)
    { }

    public WindowsOfflineDataKeyStore(
        IOfflineDataKeyVault vault,
        PosReleaseIdentity? release = null)
    {
        this.vault = vault;
        // A null release falls back to the running release, so the two constructors agree unless a
        // release is passed in.
        this.release = release ?? PosReleaseIdentity.Current;
    }

    /// <summary>
    /// Always builds the target for the release parsed from "Live", whatever release an instance
    /// holds, so it matches the instance's target only when that release equals the parsed one.
    /// </summary>
    public static string TargetName(Guid deviceId)
        => PosChannelGuards.OfflineKeyTarget(
            PosReleaseIdentity.Parse("Live"), deviceId);

    public static string TargetName(PosReleaseIdentity release, Guid deviceId)
        => PosChannelGuards.OfflineKeyTarget(release, deviceId);

    /// <summary>
    /// Returns the stored key when one exists, otherwise creates and stores one. A stored value
    /// that decodes to any length other than 32 throws rather than being replaced, and text that is
    /// not valid Base64 lets the FormatException from Convert propagate.
    /// </summary>
    public byte[] GetOrCreate(Guid deviceId)
    {
        string target = TargetName(release, deviceId);
        string? encoded = vault.Read(target);
        if (encoded is not null)
        {
            byte[] existing = Convert.FromBase64String(encoded);
            if (existing.Length != 32)
                throw new CryptographicException("OFFLINE_KEY_INVALID");
            return existing;
        }

        // Tester releases never create a key on demand; Provision must have run first, so a
        // missing key surfaces as an error.
        if (release.IsTester)
            throw new InvalidOperationException("TESTER_OFFLINE_KEY_NOT_PROVISIONED");

        // The key is returned only after Write succeeds; if Write throws, the caller gets no key
        // and nothing was stored.
        byte[] key = RandomNumberGenerator.GetBytes(32);
        vault.Write(target, Convert.ToBase64String(key));
        return key;
    }

    /// <summary>
    /// Works for any release, tester included, but refuses to overwrite an existing key.
    /// </summary>
    public byte[] Provision(Guid deviceId)
    {
        string target = TargetName(release, deviceId);
        if (vault.Read(target) is not null)
            throw new InvalidOperationException("OFFLINE_KEY_ALREADY_PROVISIONED");
        byte[] key = RandomNumberGenerator.GetBytes(32);
        vault.Write(target, Convert.ToBase64String(key));
        return key;
    }

    public void Delete(Guid deviceId) => vault.Delete(TargetName(release, deviceId));
}

/// <summary>
/// Stores each value as a generic credential whose blob is the string's UTF-16 bytes, persisted for
/// the local machine; Read and Write throw PlatformNotSupportedException off Windows.
/// </summary>
internal sealed class WindowsCredentialVault : IOfflineDataKeyVault
{
    private const int Generic = 1;
    private const int LocalMachine = 2;

    /// <summary>
    /// Sequential layout must match the native credential structure field for field, since CredRead
    /// and CredWrite read it positionally; reordering or removing a field corrupts every call.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string TargetAlias;
        public string UserName;
    }

    [DllImport("advapi32", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);

    [DllImport("advapi32", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, uint type, uint flags, out IntPtr credential);

    [DllImport("advapi32", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, uint type, uint flags);

    [DllImport("advapi32", EntryPoint = "CredFree", SetLastError = true)]
    private static extern void CredFree(IntPtr value);

    public string? Read(string target)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("WINDOWS_OFFLINE_KEY_STORE_REQUIRED");
        // CredRead hands back a pointer to memory the API allocated; it is released with CredFree
        // in the finally. Error 1168 is treated as "no credential" and returns null, and any other
        // error throws.
        if (!CredRead(target, Generic, 0, out IntPtr raw))
        {
            int error = Marshal.GetLastWin32Error();
            if (error == 1168) return null;
            throw new Win32Exception(error);
        }
        try
        {
            var credential = Marshal.PtrToStructure<NativeCredential>(raw);
            // The blob size is in bytes; for a value written by Write it is two per character,
            // e.g. a 32-byte key is 44 Base64 characters and so 88 bytes.
            var bytes = new byte[(int)credential.CredentialBlobSize];
            Marshal.Copy(credential.CredentialBlob, bytes, 0, bytes.Length);
            // The managed copy is zeroed once decoded, whether or not decoding succeeds.
            try { return Encoding.Unicode.GetString(bytes); }
            finally { CryptographicOperations.ZeroMemory(bytes); }
        }
        finally { CredFree(raw); }
    }

    public void Write(string target, string encoded)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException("WINDOWS_OFFLINE_KEY_STORE_REQUIRED");
        // The credential struct carries a raw pointer, so the bytes are copied into CoTaskMem. The
        // finally zeroes the managed bytes and frees the native block whether or not CredWrite
        // succeeds.
        var bytes = Encoding.Unicode.GetBytes(encoded);
        var blob = Marshal.AllocCoTaskMem(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            // Writing to an existing target replaces that credential's blob, so repeated writes
            // leave one entry.
            var cred = new NativeCredential
            {
                Type = Generic,
                TargetName = target,
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = LocalMachine,
                UserName = "JALLAVAN Offline Data"
            };
            if (!CredWrite(ref cred, 0))
                throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
            Marshal.FreeCoTaskMem(blob);
        }
    }

    /// <summary>
    /// A missing credential (error 1168) is not an error here, so deleting twice or deleting a key
    /// that was never created succeeds.
    /// </summary>
    public void Delete(string target)
    {
        if (!OperatingSystem.IsWindows())
            throw new PlatformNotSupportedException();
        bool ok = CredDelete(target, Generic, 0);
        int error = Marshal.GetLastWin32Error();
        if (!ok && error != 1168) throw new Win32Exception(error);
    }
}

/// <summary>
/// Reports each installed Windows queue without probing the device: all are marked available and
/// able to take both receipt and label roles, and the queue name fills both name arguments.
/// </summary>
public sealed class WindowsPrinterDiscovery : IDeviceDiscovery
{
    public Task<IReadOnlyList<DiscoveredDevice>> DiscoverAsync(
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        var queues = new List<DiscoveredDevice>();
        foreach (string name in System.Drawing.Printing.PrinterSettings.InstalledPrinters
                                    .Cast<string>().OrderBy(x => x,
                                    StringComparer.CurrentCultureIgnoreCase))
        {
            cancellationToken.ThrowIfCancellationRequested();
            queues.Add(new DiscoveredDevice(
                name, name,
                Jallavan.Domain.PeripheralAdapterType.WINDOWS_PRINT_QUEUE,
                ObservedDeviceStatus.AVAILABLE,
                new HashSet<Jallavan.Domain.PeripheralRole>
                {
                    Jallavan.Domain.PeripheralRole.RECEIPT_PRINTER,
                    Jallavan.Domain.PeripheralRole.LABEL_PRINTER
                },
                "Windows print queue"));
        }
        // All the work is synchronous; cancellation is checked before listing and before each
        // queue, and the result comes back as an already completed task.
        return Task.FromResult<IReadOnlyList<DiscoveredDevice>>(queues);
    }
}

public sealed class WindowsPrintQueueTransport :
    IReceiptPrinterTransport, ILabelPrinterTransport
{
    /// <summary>
    /// Turns the receipt into plain text lines and prints them through Print. A null legal name
    /// prints as an empty first line and a null operator as a dash.
    /// </summary>
    public Task PrintReceiptAsync(DeviceBindingSnapshot binding,
        ReceiptDocument document, CancellationToken ct = default)
    {
        var lines = new List<string>
        {
            document.LegalBusinessName ?? "",
            document.StoreDisplayName, document.Address,
            "Bizonylat: " + document.ReceiptNumber,
            $"Értékesítés: {document.SaleId}",
            "Terminál: " + document.TerminalCode + " · " + document.TerminalName,
            "Kezelő: " + (document.OperatorReference ?? "—"),
            $"Idő: {document.LocalOccurrence:g}",
            ""
        };
        // Quantity format 0.## drops trailing zeros, so 2.50 prints as "2.5" and 3 as "3"; N0
        // prints amounts as whole numbers grouped by the current culture.
        lines.AddRange(document.Lines.Select(x =>
            $"{x.Display}  {x.Quantity:0.##}  {x.FinalContribution:N0} {document.Currency}"));
        lines.Add($"DRS  {document.DrsTotal:N0} {document.Currency}");
        // The single discount line is the sum of line, promotion and cart discounts, e.g. 100 + 50
        // + 0 prints as 150.
        lines.Add($"Kedvezmény  {document.LineDiscountTotal + document.PromotionDiscountTotal + document.CartDiscountTotal:N0} {document.Currency}");
        lines.Add($"Kerekítés  {document.RoundingAdjustment:N0} {document.Currency}");
        lines.Add($"ÖSSZESEN  {document.FinalPayableTotal:N0} {document.Currency}");
        lines.Add($"Fizetés  {document.PaymentMethod}");
        // Opening hours, when not blank, follow after one empty line.
        if (!string.IsNullOrWhiteSpace(document.OpeningHoursSnapshot))
            lines.AddRange(new[] { "", document.OpeningHoursSnapshot });
        return Print(binding, "JALLAVAN " + document.ReceiptNumber, lines, ct);
    }

    public Task PrintDiagnosticAsync(DeviceBindingSnapshot binding,
        DiagnosticPrintDocument document, CancellationToken ct = default)
        => Print(binding, document.Title, document.Lines, ct);

    /// <summary>
    /// Prints a rendered bitmap label instead of text. The profile check compares strings
    /// ordinally, so both the binding and the document must carry exactly "80×40 mm" with the
    /// multiplication sign; a letter x fails.
    /// </summary>
    public Task PrintLabelsAsync(DeviceBindingSnapshot binding,
        ProductLabelDocument document, int copies, CancellationToken ct = default)
    {
        ct.ThrowIfCancellationRequested();
        if (binding.AdapterType != Jallavan.Domain.PeripheralAdapterType.WINDOWS_PRINT_QUEUE)
            throw new InvalidOperationException("WINDOWS_PRINT_QUEUE binding required.");
        if (binding.Profile != "80×40 mm"
            || document.Profile != "80×40 mm")
            throw new InvalidOperationException(
                "Configured Label Printer does not use the verified 80x40 mm profile.");
        // The rendered image stays alive until the method returns; print.Print runs the PrintPage
        // handler synchronously, so it is still valid when drawn.
        using var rendered = new ThermalPriceLabelRenderer().Render(document, 1);
        using var print = new System.Drawing.Printing.PrintDocument();
        print.PrinterSettings.PrinterName = binding.LocalIdentifier;
        if (!print.PrinterSettings.IsValid)
            throw new InvalidOperationException("Configured Windows printer is unavailable.");
        // The copy count goes to the printer settings as a short, so the spooler repeats the
        // single page.
        print.PrinterSettings.Copies = (short)copies;
        print.DocumentName = $"JALLAVAN LABEL {document.ProductId}";
        // PaperSize is in hundredths of an inch: 80 mm / 25.4 ≈ 3.15 in gives 315, and 40 mm ≈
        // 1.57 in gives 157.
        print.DefaultPageSettings.PaperSize = new System.Drawing.Printing.PaperSize(
            "JALLAVAN 80x40 mm", 315, 157);
        print.DefaultPageSettings.Margins = new System.Drawing.Printing.Margins(0, 0, 0, 0);
        print.OriginAtMargins = false;
        // Draws one page, stretching the bitmap over the whole page bounds. Nearest-neighbour
        // scaling keeps pixel edges hard instead of blurring them.
        print.PrintPage += (_, e) =>
        {
            e.Graphics!.InterpolationMode =
                System.Drawing.Drawing2D.InterpolationMode.NearestNeighbor;
            e.Graphics.DrawImage(rendered,
                new System.Drawing.Rectangle(0, 0, e.PageBounds.Width, e.PageBounds.Height));
            e.HasMorePages = false;
        };
        print.Print();
        return Task.CompletedTask;
    }

    /// <summary>
    /// Draws each line from the top left at x = 8 and y = 8, moving down by the font height plus 3.
    /// With label set, index 2 would use 24-point bold, but both callers here leave the defaults,
    /// so every line is 8-point regular and one copy prints.
    /// </summary>
    private static Task Print(DeviceBindingSnapshot binding, string title,
        IReadOnlyList<string> lines, CancellationToken ct,
        int copies = 1, bool label = false)
    {
        ct.ThrowIfCancellationRequested();
        if (binding.AdapterType != Jallavan.Domain.PeripheralAdapterType.WINDOWS_PRINT_QUEUE)
            throw new InvalidOperationException("WINDOWS_PRINT_QUEUE binding required.");
        using var pd = new System.Drawing.Printing.PrintDocument();
        pd.PrinterSettings.PrinterName = binding.LocalIdentifier;
        if (!pd.PrinterSettings.IsValid)
            throw new InvalidOperationException("Configured Windows printer is unavailable.");
        pd.PrinterSettings.Copies = (short)copies;
        pd.DocumentName = title;
        pd.PrintPage += (_, e) =>
        {
            // Fonts are created and disposed inside each page event, so nothing outlives the print
            // job.
            using var normal = new System.Drawing.Font("Segoe UI", label ? 11 : 8);
            using var bold = new System.Drawing.Font("Segoe UI", label ? 24 : 10,
                System.Drawing.FontStyle.Bold);
            float y = 8;
            for (int i = 0; i < lines.Count; i++)
            {
                var font = (label && i == 2) ? bold : normal;
                e.Graphics!.DrawString(lines[i], font,
                    System.Drawing.Brushes.Black, 8, y);
                y += font.GetHeight(e.Graphics) + 3;
            }
        };
        // Printing runs synchronously on the calling thread; the returned task is already
        // complete.
        pd.Print();
        return Task.CompletedTask;
    }
}

public static class TesterLocalReceiptPrinter
{
    /// <summary>
    /// The receipt-result overload uses the "legacy" scope, the same one used by the parameterless
    /// Load and single-argument Save.
    /// </summary>
    public static Task<string> PrintAsync(IPosSaleGateway sales,
        Jallavan.Pos.Desktop.Runtime.PosSaleCommitResult sale,
        CancellationToken ct = default)
        => PrintAsync(sales, sale.SaleId, "legacy", ct);

    /// <summary>
    /// Resolves the printer before fetching the receipt, so a missing printer fails without a
    /// gateway call. Returns the printer name actually used.
    /// </summary>
    public static async Task<string> PrintAsync(IPosSaleGateway sales,
        Guid saleId, string scopeKey, CancellationToken ct = default)
    {
        string printer = TesterReceiptPrinterSettings.Resolve(scopeKey);
        var document = await sales.ReceiptAsync(saleId, ct);
        var binding = Binding(printer);
        await new WindowsPrintQueueTransport().PrintReceiptAsync(binding, document, ct);
        return printer;
    }

    public static async Task TestAsync(string scopeKey, CancellationToken ct = default)
    {
        string printer = TesterReceiptPrinterSettings.Resolve(scopeKey);
        await new WindowsPrintQueueTransport().PrintDiagnosticAsync(Binding(printer),
            new DiagnosticPrintDocument("JALLAVAN POS Tester — 80 mm printer test", new[]
            {
                "JALLAVAN POS TESTER",
                "80 mm WINDOWS PRINTER TEST",
                "NEM ADÓÜGYI BIZONYLAT",
                DateTimeOffset.Now.ToString("u")
            }), ct);
    }

    /// <summary>
    /// Synthetic binding built around a bare printer name: a fresh id, empty related ids, the name
    /// twice and an "80 mm" profile. Print reads only the adapter type and local identifier, and
    /// both are set.
    /// </summary>
    private static DeviceBindingSnapshot Binding(string name) => new(
        Guid.NewGuid(), Guid.Empty, Guid.Empty, Guid.Empty,
        Jallavan.Domain.PeripheralRole.RECEIPT_PRINTER,
        Jallavan.Domain.PeripheralAdapterType.WINDOWS_PRINT_QUEUE,
        name, name, "80 mm", null, true, 1);
}

/// <summary>
/// Keeps a JSON object mapping scope key to printer name in a per-user file under local application
/// data.
/// </summary>
public static class TesterReceiptPrinterSettings
{
    private static string FilePath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "JALLAVAN", "POS Tester", "receipt-printers.json");

    public static IReadOnlyList<string> Installed()
        => RankInstalled(System.Drawing.Printing.PrinterSettings.InstalledPrinters.Cast<string>());

    /// <summary>
    /// Drops blank names, removes case-insensitive duplicates keeping the first, puts receipt
    /// candidates first (true sorts ahead of false when descending), then orders alphabetically.
    /// Example: Zebra, Office, xprinter 58 becomes xprinter 58, Office, Zebra.
    /// </summary>
    internal static IReadOnlyList<string> RankInstalled(IEnumerable<string> names)
        => names.Where(x => !string.IsNullOrWhiteSpace(x))
            .Distinct(StringComparer.CurrentCultureIgnoreCase)
            .OrderByDescending(IsReceiptCandidate)
            .ThenBy(x => x, StringComparer.CurrentCultureIgnoreCase).ToArray();

    /// <summary>
    /// A case-insensitive substring match, so any name containing one of the markers counts, e.g.
    /// "Star TSP143" or "Counter 80mm".
    /// </summary>
    internal static bool IsReceiptCandidate(string name)
        => new[] { "XP-C260", "Xprinter", "TSP100", "Star", "receipt", "80mm", "80 mm" }
            .Any(marker => name.Contains(marker, StringComparison.OrdinalIgnoreCase));

    public static string? Load() => Load("legacy");

    /// <summary>
    /// Returns null for a missing file, a missing or blank entry for the scope, or any read or
    /// parse failure, because all exceptions are swallowed.
    /// </summary>
    public static string? Load(string scopeKey)
    {
        try
        {
            if (!File.Exists(FilePath)) return null;
            var values = JsonSerializer.Deserialize<Dictionary<string, string>>(
                File.ReadAllText(FilePath));
            return values is not null && values.TryGetValue(scopeKey, out string? value)
                && !string.IsNullOrWhiteSpace(value) ? value : null;
        }
        catch { return null; }
    }

    /// <summary>
    /// Order: a saved printer that is still installed wins. A saved printer that is gone throws
    /// rather than falling back. Otherwise the sole installed printer, the sole receipt candidate,
    /// or the installed system default is chosen and saved. Example: Office and XP-C260 installed
    /// with nothing saved gives two printers and one candidate, so XP-C260 is saved and returned.
    /// </summary>
    public static string Resolve(string scopeKey)
    {
        IReadOnlyList<string> installed = Installed();
        string? persisted = Load(scopeKey);
        if (persisted is not null
            && installed.Contains(persisted, StringComparer.CurrentCultureIgnoreCase))
            return persisted;
        if (persisted is not null)
            throw new InvalidOperationException("TESTER_RECEIPT_PRINTER_UNAVAILABLE");
        if (installed.Count == 1)
        {
            Save(scopeKey, installed[0]);
            return installed[0];
        }
        string[] candidates = installed.Where(IsReceiptCandidate).ToArray();
        if (candidates.Length == 1)
        {
            Save(scopeKey, candidates[0]);
            return candidates[0];
        }
        // A new PrinterSettings starts on the system default printer, so its name is the current
        // default.
        string defaultPrinter = new System.Drawing.Printing.PrinterSettings().PrinterName;
        if (!string.IsNullOrWhiteSpace(defaultPrinter) && installed.Contains(
                defaultPrinter, StringComparer.CurrentCultureIgnoreCase))
        {
            Save(scopeKey, defaultPrinter);
            return defaultPrinter;
        }
        throw new InvalidOperationException(installed.Count == 0
            ? "TESTER_RECEIPT_PRINTER_UNAVAILABLE"
            : "TESTER_RECEIPT_PRINTER_SELECTION_REQUIRED");
    }

    /// <summary>
    /// Checks that the trimmed name is a valid printer, then merges it into the existing map. An
    /// unreadable file starts an empty map, and the write then drops any other scopes it held.
    /// </summary>
    public static void Save(string scopeKey, string printerName)
    {
        if (string.IsNullOrWhiteSpace(scopeKey) || string.IsNullOrWhiteSpace(printerName))
            throw new ArgumentException("Receipt printer scope and name are required.");
        var printer = new System.Drawing.Printing.PrinterSettings
        {
            PrinterName = printerName.Trim()
        };
        if (!printer.IsValid)
            throw new InvalidOperationException("TESTER_RECEIPT_PRINTER_UNAVAILABLE");
        var values = new Dictionary<string, string>(StringComparer.Ordinal);
        try
        {
            if (File.Exists(FilePath))
                values = JsonSerializer.Deserialize<Dictionary<string, string>>(
                    File.ReadAllText(FilePath)) ?? values;
        }
        catch { }
        values[scopeKey] = printerName.Trim();
        Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
        // Writing to a uniquely named temp file and moving it over the target means readers see
        // either the old file or the new one, never a partial write.
        string temp = FilePath + "." + Guid.NewGuid().ToString("N") + ".tmp";
        File.WriteAllText(temp, JsonSerializer.Serialize(values));
        File.Move(temp, FilePath, true);
    }

    public static void Save(string printerName) => Save("legacy", printerName);
}

/// <summary>
/// Opens a cash drawer wired to a receipt printer by sending fixed command bytes as a raw job to
/// that printer.
/// </summary>
public sealed class PrinterLinkedCashDrawerTransport : ICashDrawerTransport
{
    public Task OpenAsync(DeviceBindingSnapshot binding,
        CancellationToken cancellationToken = default)
    {
        cancellationToken.ThrowIfCancellationRequested();
        if (binding.AdapterType != Jallavan.Domain.PeripheralAdapterType.RECEIPT_PRINTER_DRAWER)
            throw new InvalidOperationException("Printer-linked drawer binding required.");
        // The five bytes go to the spooler unchanged as one raw job named for the drawer.
        RawSpooler.Send(binding.LocalIdentifier, [0x1B, 0x70, 0x00, 0x19, 0xFA], "JALLAVAN Cash Drawer");
        return Task.CompletedTask;
    }

    private static class RawSpooler
    {
        /// <summary>
        /// Level-1 document info; passing it as a class marshals it by reference, as
        /// StartDocPrinter expects. DataType "RAW" has the spooler forward the bytes without driver
        /// rendering.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private sealed class DocInfo
        {
            [MarshalAs(UnmanagedType.LPWStr)] public string Name = "";
            [MarshalAs(UnmanagedType.LPWStr)] public string? Output;
            [MarshalAs(UnmanagedType.LPWStr)] public string DataType = "RAW";
        }

        [DllImport("winspool.drv", EntryPoint = "OpenPrinter",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern bool OpenPrinter(string name, out IntPtr handle, IntPtr defaults);

        [DllImport("winspool.drv", EntryPoint = "ClosePrinter", SetLastError = true)]
        private static extern bool ClosePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "StartDocPrinter",
            CharSet = CharSet.Unicode, SetLastError = true)]
        private static extern int StartDocPrinter(IntPtr handle, int level,
            [In] DocInfo info);

        [DllImport("winspool.drv", EntryPoint = "EndDocPrinter", SetLastError = true)]
        private static extern bool EndDocPrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "StartPagePrinter", SetLastError = true)]
        private static extern bool StartPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "EndPagePrinter", SetLastError = true)]
        private static extern bool EndPagePrinter(IntPtr handle);

        [DllImport("winspool.drv", EntryPoint = "WritePrinter", SetLastError = true)]
        private static extern bool WritePrinter(IntPtr handle, byte[] bytes,
            int count, out int written);

        /// <summary>
        /// Call order is open, start document, start page, write, end page, end document. A short
        /// write counts as failure just like a false return, and the printer handle is closed in
        /// every case.
        /// </summary>
        public static void Send(string printer, byte[] bytes, string name)
        {
            if (!OpenPrinter(printer, out IntPtr handle, IntPtr.Zero))
                throw new InvalidOperationException("Configured drawer printer is unavailable.");
            try
            {
                if (StartDocPrinter(handle, 1, new DocInfo { Name = name }) == 0 ||
                    !StartPagePrinter(handle) ||
                    !WritePrinter(handle, bytes, bytes.Length, out int written) ||
                    written != bytes.Length)
                {
                    throw new InvalidOperationException("Cash Drawer command failed.");
                }
                EndPagePrinter(handle);
                EndDocPrinter(handle);
            }
            finally { ClosePrinter(handle); }
        }
    }
}
