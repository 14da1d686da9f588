/*
 * Watches application-wide keyboard input while one window is active and turns fast runs of
 * scanner keys into barcodes for a callback. Digits are collected in a BarcodeBurst. A run ends
 * after 130 ms of silence, when a gap is seen before the next key, or on Tab or Enter. Focus in a
 * text field, Ctrl/Alt/Win chords and any other key discard the run. Codes are delivered later on
 * the dispatcher, after checking again that the window is still active. The watcher detaches
 * itself when the window closes.
 */
using System.Windows;
using System.Windows.Input;

namespace DorleNix;

internal sealed class PopupBarcodeInput : IDisposable
{
    private readonly Window window;
    private readonly Action<string> scanned;
    private readonly Func<string, bool> known;
    private readonly bool allowUnknown;
    private readonly BarcodeBurst burst = new();
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(130) };
    private bool disposed;

    public PopupBarcodeInput(Window window, Func<string, bool> known, Action<string> scanned, bool allowUnknown = false)
    {
        (this.window, this.known, this.scanned, this.allowUnknown) = (window, known, scanned, allowUnknown);
        InputManager.Current.PreProcessInput += Input;
        // When the idle time expires, the run is flushed only if the window is still active and no
        // text field has focus; otherwise it is thrown away.
        timer.Tick += (_, _) => { timer.Stop(); if (window.IsActive && !EditingText()) Dispatch(Take()); else burst.Reset(); };
        window.Closed += (_, _) => Dispose();
    }

    private void Input(object sender, PreProcessInputEventArgs e)
    {
        // Only key-down previews are handled, and only while the window is active.
        if (disposed || !window.IsActive || e.StagingItem.Input is not KeyEventArgs key || key.RoutedEvent != Keyboard.PreviewKeyDownEvent)
            return;
        // Keys that ScannerKeyboard treats as modifiers leave the current run intact.
        if (ScannerKeyboard.IsModifier(key.Key))
            return;
        if (EditingText() || (Keyboard.Modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0)
        {
            burst.Reset();
            timer.Stop();
            return;
        }
        // A held key repeats with IsRepeat set, so it falls through to the final branch and resets
        // the run.
        if (ScannerKeyboard.TryRead(key.Key, Keyboard.Modifiers, out var ch) && !key.IsRepeat)
        {
            var now = Environment.TickCount64;
            // A long pause before this key means the earlier digits belong to a separate scan, so
            // they are flushed first.
            if (burst.HasGap(now))
                Dispatch(Take());
            burst.Digit(ch, now);
            timer.Stop();
            timer.Start();
        }
        else if (key.Key is Key.Tab or Key.Return)
        {
            timer.Stop();
            var codes = Take();
            if (codes == null)
                return;
            // The key is swallowed only when it ends a valid scan; otherwise Tab and Enter keep
            // their normal effect.
            key.Handled = true;
            e.Cancel();
            Dispatch(codes);
        }
        else
        {
            burst.Reset();
            timer.Stop();
        }
    }

    internal static bool EditingText() =>
        System.Windows.Input.Keyboard.FocusedElement is System.Windows.Controls.Primitives.TextBoxBase or
            System.Windows.Controls.PasswordBox;

    /// <summary>
    /// Always empties the burst. It returns null when the run did not look like a scan or was too
    /// long, and otherwise what Resolve makes of the digits.
    /// </summary>
    private IReadOnlyList<string>? Take()
    {
        var candidate = burst.IsScanCandidate;
        var (digits, tooLong) = burst.Take();
        return !candidate || tooLong ? null : BarcodeBurst.Resolve(digits, known, allowUnknown);
    }

    /// <summary>
    /// Codes are delivered at Input priority, and the window and focus checks are repeated when the
    /// callback actually runs.
    /// </summary>
    private void Dispatch(IReadOnlyList<string>? codes)
    {
        if (codes != null)
            window.Dispatcher.BeginInvoke(() =>
            {
                if (disposed || !window.IsActive || EditingText())
                    return;
                foreach (var code in codes)
                    scanned(code);
            }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Safe to call more than once; removing the PreProcessInput handler is what stops the
    /// watching.
    /// </summary>
    public void Dispose()
    {
        if (disposed)
            return;
        disposed = true;
        timer.Stop();
        InputManager.Current.PreProcessInput -= Input;
    }
}
