using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;
using System.Windows.Media;

namespace DorleNix;

/// <summary>
/// The chrome every POS window gets when it loads (App registers OnWindowLoaded for all windows):
/// the title bar follows the POS theme and popups get outside-click dismissal. Also draws the
/// JALLAVAN logo mark.
/// </summary>
internal static class PosDialogChrome
{
    const uint DwmUseImmersiveDarkMode = 20;
    [DllImport("dwmapi.dll")] private static extern int DwmSetWindowAttribute(IntPtr window, uint attribute, ref int value, int size);

    static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, object> Dressed = new();

    internal static void OnWindowLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not Window window) return;
        ApplyTitleBar(window);
        // Loaded can fire again (a window shown twice); the theme hook is added once per window
        // and removed when it closes.
        if (!Dressed.TryAdd(window, window)) return;
        Action follow = () => window.Dispatcher.BeginInvoke(() => ApplyTitleBar(window));
        PosTheme.Changed += follow;
        window.Closed += (_, _) => PosTheme.Changed -= follow;
        PopupDismissal.Attach(window);
    }

    static void ApplyTitleBar(Window window)
    {
        var handle = new WindowInteropHelper(window).Handle;
        if (handle == IntPtr.Zero) return;
        int dark = PosTheme.IsLight ? 0 : 1;
        try { DwmSetWindowAttribute(handle, DwmUseImmersiveDarkMode, ref dark, sizeof(int)); }
        catch (DllNotFoundException) { }
        catch (EntryPointNotFoundException) { }
    }

    /// <summary>A square logo mark of the given size: rounded tile with the J monogram.</summary>
    internal static FrameworkElement Logo(double size) => new Border
    {
        Width = size,
        Height = size,
        CornerRadius = new CornerRadius(size / 5),
        Background = PosDesign.Brush("#206844"),
        VerticalAlignment = VerticalAlignment.Center,
        Child = new TextBlock
        {
            Text = "J",
            FontSize = size * 0.62,
            FontWeight = FontWeights.Bold,
            Foreground = Brushes.White,
            HorizontalAlignment = HorizontalAlignment.Center,
            VerticalAlignment = VerticalAlignment.Center
        }
    };
}
