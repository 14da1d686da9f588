using System.Printing;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace DorleNix;

/// <summary>One attached display, in raw device pixels; Id is the Windows device name (\\.\DISPLAYn).</summary>
internal sealed record PosMonitor(string Id, int X, int Y, int Width, int Height, bool Primary)
{
    public string Display => $"{Id} · {Width}×{Height}{(Primary ? " · fő kijelző" : "")}";
}

/// <summary>The terminal's displays and printers as Windows reports them.</summary>
internal static class PosDeviceInventory
{
    [StructLayout(LayoutKind.Sequential)] struct Rect { public int Left, Top, Right, Bottom; }
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    struct MonitorInfoEx
    {
        public int Size; public Rect Monitor; public Rect Work; public uint Flags;
        /// <summary>
        /// The device name is a fixed 32-character buffer, as GetMonitorInfo expects for the
        /// extended structure.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string Device;
    }
    delegate bool MonitorEnum(IntPtr monitor, IntPtr dc, ref Rect rect, IntPtr data);
    [DllImport("user32.dll")] static extern bool EnumDisplayMonitors(IntPtr dc, IntPtr clip, MonitorEnum callback, IntPtr data);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] static extern bool GetMonitorInfo(IntPtr monitor, ref MonitorInfoEx info);
    [DllImport("user32.dll")] static extern IntPtr MonitorFromWindow(IntPtr window, uint flags);

    internal static IReadOnlyList<PosMonitor> Monitors()
    {
        var monitors = new List<PosMonitor>();
        // Returning true keeps the enumeration going over every display. A display that Describe
        // cannot read is left out of the list.
        EnumDisplayMonitors(IntPtr.Zero, IntPtr.Zero, (IntPtr monitor, IntPtr _, ref Rect _, IntPtr _) =>
        {
            if (Describe(monitor) is { } found) monitors.Add(found);
            return true;
        }, IntPtr.Zero);
        return monitors;
    }

    /// <summary>The id of the display showing most of the window (the nearest one when it is off screen).</summary>
    internal static string MainMonitorId(Window window) =>
        Describe(MonitorFromWindow(new WindowInteropHelper(window).Handle, 2))?.Id ?? "";

    internal static IReadOnlyList<string> Printers()
    {
        try
        {
            using var server = new LocalPrintServer();
            // Queue names are sorted so the list has the same order each time it opens. If the
            // print system fails, the result is an empty list.
            return server.GetPrintQueues().Select(queue => queue.Name).OrderBy(name => name).ToList();
        }
        catch (PrintSystemException) { return []; }
    }

    static PosMonitor? Describe(IntPtr monitor)
    {
        // GetMonitorInfo reads Size to decide which structure to fill. It must equal the
        // marshalled size, 32-character device name included.
        var info = new MonitorInfoEx { Size = Marshal.SizeOf<MonitorInfoEx>() };
        if (monitor == IntPtr.Zero || !GetMonitorInfo(monitor, ref info)) return null;
        // Sizes are right minus left, in device pixels. For example, Left -1920 and Right 0 give a
        // width of 1920. Flag bit 1 marks the primary display.
        return new PosMonitor(info.Device, info.Monitor.Left, info.Monitor.Top,
            info.Monitor.Right - info.Monitor.Left, info.Monitor.Bottom - info.Monitor.Top, (info.Flags & 1) != 0);
    }
}

/// <summary>
/// The Devices page of the menu: the receipt printer, the customer display and the scanner of
/// this terminal, saved through PosPreferences.SaveDevices (which the main window listens to).
/// </summary>
internal sealed class PosDevicesPanel : UserControl
{
    readonly ComboBox printer = new() { MinWidth = 320, Margin = new Thickness(0, 4, 0, 14) };
    readonly ComboBox display = new() { MinWidth = 320, Margin = new Thickness(0, 4, 0, 14), DisplayMemberPath = "Text", SelectedValuePath = "Id" };
    readonly TextBox scanner = new() { MinWidth = 320, Margin = new Thickness(0, 4, 0, 14) };

    public PosDevicesPanel()
    {
        Foreground = PosDesign.Brush("#EEF3FA");
        var root = new StackPanel { Margin = new Thickness(24), MaxWidth = 520, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(new TextBlock { Text = UiLanguage.T("ESZKÖZÖK"), FontSize = 20, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 0, 0, 16) });
        root.Children.Add(new TextBlock { Text = UiLanguage.T("Blokknyomtató") });
        root.Children.Add(printer);
        root.Children.Add(new TextBlock { Text = UiLanguage.T("Vevőkijelző") });
        root.Children.Add(display);
        root.Children.Add(new TextBlock { Text = UiLanguage.T("Vonalkódolvasó") });
        root.Children.Add(scanner);
        var save = new Button { Content = UiLanguage.T("MENTÉS"), Padding = new Thickness(18, 8, 18, 8), HorizontalAlignment = HorizontalAlignment.Left };
        // An unselected printer or display is saved as "", the same as the empty first choice. The
        // scanner text is trimmed.
        save.Click += (_, _) => PosPreferences.SaveDevices(new TerminalPreferences(
            printer.SelectedItem as string ?? "", display.SelectedValue as string ?? "", scanner.Text.Trim()));
        root.Children.Add(save);
        Content = new ScrollViewer { Content = root, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        // The lists are filled on every Loaded, so reopening the page re-reads the attached
        // devices and the saved preferences.
        Loaded += (_, _) => Fill();
    }

    void Fill()
    {
        var current = PosPreferences.Devices;
        // The empty first choice means "automatic" for the printer and "none" for the display.
        printer.ItemsSource = new[] { "" }.Concat(PosDeviceInventory.Printers()).ToList();
        // A saved printer that is no longer among the queues matches no item, so nothing is
        // selected. Saving from that state stores "".
        printer.SelectedItem = current.Printer;
        display.ItemsSource = new[] { new { Id = "", Text = UiLanguage.T("Nincs") } }
            .Concat(PosDeviceInventory.Monitors().Select(m => new { m.Id, Text = m.Display })).ToList();
        // The selection matches on Id through SelectedValuePath, so "" picks the "Nincs" entry.
        display.SelectedValue = current.CustomerDisplay;
        scanner.Text = current.Scanner;
    }
}
