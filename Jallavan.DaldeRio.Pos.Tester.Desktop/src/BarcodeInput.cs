/*
 * Turns keyboard digit bursts into scanned codes for one window by hooking WPF's global
 * pre-process input stage. Digits arriving within 90 ms of each other build one code in
 * BarcodeBurst. The code ends either on Enter or Tab, or when 130 ms pass with no new key. Runs
 * shorter than 8 digits are dropped. Gtin separately checks a digit string's length and final
 * check digit.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;

namespace DorleNix;

/// <summary>
/// A gap over 90 ms between digits starts a new buffer. For example, digits at ticks 1000 and 1050
/// give "59", and a third at 1200 replaces them.
/// </summary>
internal sealed class BarcodeBurst
{
    private string buffer = "";
    private long last;

    public void Digit(char digit, long now)
    {
        if (now - last > 90) buffer = "";
        buffer += digit;
        last = now;
    }

    public string Take()
    {
        var value = buffer;
        buffer = "";
        // The buffer is cleared even when the short result is discarded, so leftover digits never
        // join the next scan.
        return value.Length < 8 ? "" : value;
    }

    public void Reset() => buffer = "";
}

internal sealed class PopupBarcodeInput : IDisposable
{
    private readonly Window window;
    private readonly Action<string> scanned;
    private readonly BarcodeBurst burst = new();
    private readonly DispatcherTimer timer = new() { Interval = TimeSpan.FromMilliseconds(130) };
    private bool disposed;

    public PopupBarcodeInput(Window window, Action<string> scanned)
    {
        this.window = window;
        this.scanned = scanned;
        // PreProcessInput is a static event, so this handler stays attached until Dispose removes
        // it; closing the window triggers that.
        InputManager.Current.PreProcessInput += Input;
        timer.Tick += (_, _) =>
        {
            timer.Stop();
            // A burst that finishes after the window loses focus is thrown away, not delivered.
            if (!window.IsActive) { burst.Reset(); return; }
            Dispatch(burst.Take());
        };
        window.Closed += (_, _) => Dispose();
    }

    private void Input(object sender, PreProcessInputEventArgs e)
    {
        if (disposed || !window.IsActive || e.StagingItem.Input is not KeyEventArgs { RoutedEvent: var routed } key ||
            routed != Keyboard.PreviewKeyDownEvent)
            return;
        // Top-row and numeric-keypad digits are both mapped to characters; any other key yields
        // '\0'.
        var digit = key.Key is >= Key.D0 and <= Key.D9 ? (char)('0' + key.Key - Key.D0) :
            key.Key is >= Key.NumPad0 and <= Key.NumPad9 ? (char)('0' + key.Key - Key.NumPad0) : '\0';
        if (digit != '\0')
        {
            burst.Digit(digit, Environment.TickCount64);
            // Restarting the timer on each digit means it fires only 130 ms after the last one.
            timer.Stop();
            timer.Start();
            return;
        }
        if (key.Key is Key.Enter or Key.Tab)
        {
            timer.Stop();
            var code = burst.Take();
            if (code.Length <= 0) return;
            // Only the terminating key is swallowed when a code is ready; the digits themselves
            // still reach the focused control.
            key.Handled = true;
            e.Cancel();
            Dispatch(code);
        }
        else
        {
            burst.Reset();
            timer.Stop();
        }
    }

    private void Dispatch(string code)
    {
        if (code.Length == 0) return;
        // The callback is posted rather than run inline and is skipped if disposal happened before
        // it runs.
        window.Dispatcher.BeginInvoke(new Action(() => { if (!disposed) scanned(code); }), DispatcherPriority.Input);
    }

    public void Dispose()
    {
        if (disposed) return;
        disposed = true;
        timer.Stop();
        InputManager.Current.PreProcessInput -= Input;
    }
}

internal static class Gtin
{
    public static bool IsValid(string value)
    {
        int sum, i;
        if (value.Any(c => c is < '0' or > '9') || value.Length is not 8 and not (12 or 13 or 14)) return false;
        // Weights run 3,1,3… leftwards from the digit before the check digit. For "96385074" the
        // sum is 86, so (10-6)%10 = 4 matches the last digit.
        for (sum = 0, i = value.Length - 2; i >= 0; i--)
            sum += (value[i] - '0') * ((value.Length - 2 - i) % 2 == 0 ? 3 : 1);
        return (10 - sum % 10) % 10 == value[^1] - '0';
    }
}
