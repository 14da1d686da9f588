/*
 * Closes an attached popup when the user left-clicks outside it but inside the main POS window, as
 * long as none of the popup's editable fields changed since it first rendered. Each attached
 * window gets a low-level mouse hook (id 14, WH_MOUSE_LL) while it is visible. The hook compares
 * the click point with the rectangles of the popup and its root owner. It walks the native Z-order
 * to find which visible window lies under the point, and it compares a text snapshot of the fields
 * with the baseline. A matching click is swallowed and TryDismiss is queued on the dispatcher,
 * which checks everything again before closing.
 */
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Interop;

namespace DorleNix;

internal static class PopupDismissal
{
    /// <summary>
    /// Initial stays null until the first render. Callback keeps the delegate referenced so it is
    /// not collected while the native hook still calls it.
    /// </summary>
    private sealed class State { public string? Initial; public IntPtr Hook; public MouseCallback? Callback; }
    /// <summary>
    /// The weak table lets per-window state go away with the window without keeping the window
    /// alive.
    /// </summary>
    private static readonly System.Runtime.CompilerServices.ConditionalWeakTable<Window, State> States = new();

    [DllImport("user32.dll")] private static extern IntPtr GetTopWindow(IntPtr window);
    [DllImport("user32.dll")] private static extern IntPtr GetWindow(IntPtr window, uint command);
    [DllImport("user32.dll")] private static extern IntPtr GetAncestor(IntPtr window, uint flags);
    [DllImport("user32.dll")] private static extern bool IsWindowVisible(IntPtr window);
    [DllImport("dwmapi.dll")] private static extern int DwmGetWindowAttribute(IntPtr window, uint attribute, out int value, int size);

    internal static void Attach(Window window)
    {
        // Listed window types are never dismissed this way, and attaching the same window twice
        // does nothing.
        if (window is MainWindow or NewBarcodeDialog or CentralQaStartupWindow or CustomerDisplayWindow or LoginWindow or DeviceActivationWindow || States.TryGetValue(window, out _))
            return;
        var state = new State();
        States.Add(window, state);
        window.ContentRendered += (_, _) =>
        {
            // Only the first render sets the baseline; RefreshBaseline is the way to move it
            // later.
            if (state.Initial == null)
                state.Initial = Snapshot(window);
            InstallMouseHook();
        };
        // Re-activation retries the hook at ContextIdle; InstallMouseHook does nothing if a hook
        // already exists.
        window.Activated += (_, _) => window.Dispatcher.BeginInvoke(InstallMouseHook,
            System.Windows.Threading.DispatcherPriority.ContextIdle);
        window.Closed += (_, _) => RemoveMouseHook();

        void RemoveMouseHook()
        {
            if (state.Hook != IntPtr.Zero)
            {
                _ = UnhookWindowsHookEx(state.Hook);
                state.Hook = IntPtr.Zero;
            }
            state.Callback = null;
        }

        // Detect POS surfaces by their visible native windows, not by owner ancestry:
        // popups are often owned by the viewport/root while still belonging to this POS.
        bool IsPosSurfaceAt(int x, int y, IntPtr owner)
        {
            // Walks top-level windows from the top of the Z-order, at most 1024 of them. The first
            // visible window that contains the point and is not DWM-cloaked decides the result: it
            // must have the main window as its root owner. Right and bottom edges are exclusive.
            var current = GetTopWindow(IntPtr.Zero);
            for (var steps = 0; current != IntPtr.Zero && steps < 1024;
                 steps++, current = GetWindow(current, 2)) // GW_HWNDNEXT
            {
                if (!IsWindowVisible(current) || !GetWindowRect(current, out var r) ||
                    x < r.Left || x >= r.Right || y < r.Top || y >= r.Bottom)
                    continue;
                // Cloaked windows are skipped; if the attribute query fails, the window is treated
                // as uncloaked.
                if (DwmGetWindowAttribute(current, 14 /*DWMWA_CLOAKED*/, out var cloaked, 4) != 0 || cloaked == 0)
                    return GetAncestor(current, 3 /*GA_ROOTOWNER*/) == owner;
            }
            return false;
        }

        void InstallMouseHook()
        {
            // A hidden window gets no hook, and an existing hook is never installed twice.
            if (!window.IsVisible || state.Hook != IntPtr.Zero)
                return;
            state.Callback = (code, message, data) =>
            {
                try
                {
                    // Hook convention: a negative code must be passed on untouched. 0x201 is a
                    // left-button press, and without a baseline nothing is compared.
                    if (code >= 0 && message == 0x201 /*WM_LBUTTONDOWN*/ && window.IsVisible &&
                        window.IsEnabled && state.Initial != null)
                    {
                        var popup = new WindowInteropHelper(window).Handle;
                        // Climbs to the topmost owner, starting from the main application window
                        // if the popup has no owner.
                        Window? owner = window.Owner ?? Application.Current.MainWindow;
                        while (owner?.Owner != null)
                            owner = owner.Owner;
                        if (owner is MainWindow && owner.WindowState != WindowState.Minimized &&
                            IsWindowEnabled(popup) &&
                            GetWindowRect(popup, out var p) && GetWindowRect(new WindowInteropHelper(owner).Handle, out var o))
                        {
                            // The hook data begins with the screen point of the click, so only X
                            // and Y are read.
                            var point = Marshal.PtrToStructure<MousePoint>(data);
                            // Example: owner (0,0)-(1000,800) and popup (300,200)-(700,600). A
                            // click at (100,100) is a dismiss area, (400,300) lies inside the
                            // popup, and (1200,100) lies outside the owner.
                            if (IsDismissArea(point.X, point.Y,
                                    new Rect(p.Left, p.Top, p.Right - p.Left, p.Bottom - p.Top),
                                    new Rect(o.Left, o.Top, o.Right - o.Left, o.Bottom - o.Top)) &&
                                IsPosSurfaceAt(point.X, point.Y, new WindowInteropHelper(owner).Handle) &&
                                state.Initial == Snapshot(window))
                            {
                                // A payment that is completing is never dismissed. Otherwise
                                // returning 1 blocks the click from reaching the window beneath,
                                // and dismissal runs later on the UI thread.
                                if (window is not PaymentWindow { IsCompleting: true })
                                {
                                    window.Dispatcher.BeginInvoke(() => TryDismiss(window),
                                        System.Windows.Threading.DispatcherPriority.Input);
                                    return 1;
                                }
                            }
                        }
                    }
                }
                catch (Exception ex)
                {
                    // Exceptions are reported by type name only; a failure while reporting is
                    // ignored, and the click is then passed on normally.
                    try { Jallavan.M2.Smoke.Event("POPUP_DISMISS_SKIPPED", ex.GetType().Name); }
                    catch { }
                }
                return CallNextHookEx(state.Hook, code, message, data);
            };
            // Thread id 0 with this module's handle installs a global low-level mouse hook.
            state.Hook = SetWindowsHookEx(14, state.Callback,
                GetModuleHandle(null), 0);
        }
    }

    /// <summary>
    /// True when the point lies inside the owner but outside the popup; left and top edges are
    /// inclusive, right and bottom exclusive.
    /// </summary>
    internal static bool IsDismissArea(double x, double y, Rect popup, Rect owner) =>
        x >= owner.Left && x < owner.Right && y >= owner.Top && y < owner.Bottom &&
        (x < popup.Left || x >= popup.Right || y < popup.Top || y >= popup.Bottom);

    internal static void RefreshBaseline(Window window)
    {
        // Windows that were never attached are ignored.
        if (States.TryGetValue(window, out var state))
            state.Initial = Snapshot(window);
    }

    internal static bool TryDismiss(Window window)
    {
        // Checks everything again when the queued call runs, so a field edited in between prevents
        // the dismissal; the return value tells whether the window was dismissed.
        if (!window.IsEnabled || window is PaymentWindow { IsCompleting: true } ||
            !States.TryGetValue(window, out var state) || state.Initial == null || state.Initial != Snapshot(window))
            return false;
        // The product editor decides for itself how to close when it is unchanged.
        if (window is ProductEditorWindow editor)
            editor.DismissUnchanged();
        else
            window.Close();
        return true;
    }

    /// <summary>
    /// The product editor supplies its own snapshot. Other windows are walked depth-first,
    /// collecting editable text, combo selections (or their text) and checkbox states. The result
    /// is a JSON array such as ["T:12","B:True"], so any edited field changes the string.
    /// </summary>
    private static string Snapshot(Window window)
    {
        if (window is ProductEditorWindow editor)
            return editor.OutsideSnapshot();
        var values = new List<string>();
        void Read(DependencyObject node)
        {
            // Read-only text boxes are left out, so text that only displays values never counts as
            // an edit.
            if (node is TextBox { IsReadOnly: false } field) values.Add("T:" + field.Text);
            else if (node is ComboBox field2) values.Add("C:" + (field2.SelectedValue?.ToString() ?? field2.Text));
            else if (node is CheckBox field3) values.Add("B:" + field3.IsChecked);
            if (node is System.Windows.Media.Visual)
                for (var i = 0; i < System.Windows.Media.VisualTreeHelper.GetChildrenCount(node); i++)
                    Read(System.Windows.Media.VisualTreeHelper.GetChild(node, i));
        }
        Read(window);
        return System.Text.Json.JsonSerializer.Serialize(values);
    }

    /// <summary>
    /// Matches the low-level hook procedure: a code, the mouse message as wParam, and a pointer to
    /// the event data as lParam.
    /// </summary>
    private delegate IntPtr MouseCallback(int code, IntPtr message, IntPtr data);
    [StructLayout(LayoutKind.Sequential)]
    private struct MousePoint { public int X, Y; }
    [StructLayout(LayoutKind.Sequential)]
    private struct Bounds { public int Left, Top, Right, Bottom; }
    [DllImport("user32.dll")] private static extern IntPtr SetWindowsHookEx(int id, MouseCallback callback, IntPtr module, uint thread);
    [DllImport("user32.dll")] private static extern bool UnhookWindowsHookEx(IntPtr hook);
    [DllImport("user32.dll")] private static extern IntPtr CallNextHookEx(IntPtr hook, int code, IntPtr message, IntPtr data);
    [DllImport("user32.dll")] private static extern bool GetWindowRect(IntPtr window, out Bounds bounds);
    [DllImport("user32.dll")] private static extern bool IsWindowEnabled(IntPtr window);
    [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
    private static extern IntPtr GetModuleHandle(string? name);
}
