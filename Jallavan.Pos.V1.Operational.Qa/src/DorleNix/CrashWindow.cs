using System.Windows;
using System.Windows.Controls;

namespace DorleNix;

/// <summary>
/// The acknowledgement view shown while a receipt whose sale is already confirmed still waits for
/// the printer: the cashier sees that the sale is safe and the receipt is pending.
/// </summary>
internal static class CrashWindow
{
    static bool closed;
    internal static Window View { get; private set; } = Create();

    /// <summary>
    /// Tries the pending receipt once: NO_PENDING when there is none, PRINTED when the printer took
    /// it, FAILED when it did not.
    /// </summary>
    internal static string AttemptPendingReceiptPrint(string? receipt)
    {
        if (string.IsNullOrWhiteSpace(receipt)) return "NO_PENDING";
        try { return ReceiptPrinter.PrintText(receipt) ? "PRINTED" : "FAILED"; }
        catch (InvalidOperationException) { return "FAILED"; }
    }

    internal static void ShowView()
    {
        // A closed window cannot be shown again, so each showing after a close gets a new one.
        if (closed) { View = Create(); closed = false; }
        View.Show();
        View.Activate();
    }

    static Window Create()
    {
        var text = new TextBlock
        {
            Text = UiLanguage.Choose(
                "Az eladás rögzítve. A blokk nyomtatása folyamatban — várjon, vagy zárja be ezt az ablakot.",
                "Đã ghi nhận giao dịch. Biên lai đang chờ in — vui lòng đợi hoặc đóng cửa sổ này."),
            TextWrapping = TextWrapping.Wrap,
            FontSize = 18,
            Margin = new Thickness(24)
        };
        var window = new Window
        {
            Title = "JALLAVAN POS",
            Width = 520,
            Height = 220,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            ResizeMode = ResizeMode.NoResize,
            Topmost = true,
            Background = PosDesign.Brush("#151D27"),
            Foreground = PosDesign.Brush("#EEF3FA"),
            Content = text
        };
        window.Closed += (_, _) => closed = true;
        return window;
    }
}
