/*
 * Supports the sales page with tile templates, package tiles, a paged receipt result and
 * barcode-scanner input detection. The selector picks a package template for `SalesPackageTile`
 * items and the unit template for anything else. A package tile re-raises its product's change
 * notifications so its derived texts refresh. `ScannerKeyBuffer.Capture` is fed each key with a
 * timestamp and collects fast bursts. `Take` then returns the burst if it looks scanned, and
 * clears the buffer either way. `ScannerKeyboard` turns each key into the character the US English
 * layout would give for the same physical key, whatever layout is active.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace DorleNix;

public sealed class SalesProductTemplateSelector : DataTemplateSelector
{
    public DataTemplate UnitTemplate { get; set; }
    public DataTemplate PackageTemplate { get; set; }

    /// <summary>
    /// Any item that is not a `SalesPackageTile`, null included, gets `UnitTemplate`.
    /// </summary>
    public override DataTemplate SelectTemplate(object item, DependencyObject container)
        => item is SalesPackageTile ? PackageTemplate : UnitTemplate;
}

public sealed class SalesPackageTile : INotifyPropertyChanged
{
    public Product Product { get; }
    public string ScanCode { get; }
    public int Quantity { get; }
    public string Name => Product.Name;
    public string ImagePath => Product.ImagePath;
    /// <summary>
    /// Unit price times pack quantity, formatted with no decimals and culture thousand grouping.
    /// For example, 450 × 6 gives 2700.
    /// </summary>
    public string PriceText => $"{Product.Price * Quantity:N0} Ft";
    public string Caption => $"{UiLanguage.Choose("Gyűjtő/csomag", "Két/lốc")} · {Quantity} db";
    public event PropertyChangedEventHandler PropertyChanged;

    public SalesPackageTile(Product product, string code, int quantity)
    {
        Product = product;
        ScanCode = code;
        Quantity = quantity;
        // Subscribes through the weak event manager, so the product's handler list does not keep
        // the tile alive. The empty name listens to every property.
        PropertyChangedEventManager.AddHandler(product, ProductChanged, string.Empty);
    }

    private void ProductChanged(object sender, PropertyChangedEventArgs e)
        => PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(string.Empty));
}

public sealed class SharedReceiptsPage
{
    public List<SaleRecord> Items { get; set; } = [];
    public string NextCursor { get; set; } = "0";
    public bool HasMore { get; set; }
}

internal sealed class ScannerKeyBuffer
{
    private string text = "";
    private long start;
    private long last;
    private bool overflow;

    internal void Capture(Key key, ModifierKeys modifiers, long now, nint? source = null)
    {
        // Shift, CapsLock, Tab and Enter are skipped without resetting, so shifted characters and
        // a terminating key do not break a burst.
        if (ScannerKeyboard.IsModifier(key) || key is Key.Tab or Key.Enter) return;
        // A key that cannot be translated, or that is held with Control, Alt or Windows, discards
        // the whole burst.
        if (!ScannerKeyboard.TryRead(key, modifiers, out var value, source)) { Reset(); return; }
        // Manual keyboard spacing is ignored. The complete burst must be fast.
        if (now - last > 55) Reset();
        if (text.Length == 0) start = now;
        last = now;
        // Input stops growing at 128 characters; the overflow flag then makes `Take` reject the
        // burst.
        if (text.Length < 128) text += value;
        else overflow = true;
    }

    internal string Take()
    {
        // Accepts a burst of at least 4 characters whose total span is at most 30 per gap. For
        // example, 5 keys at 0, 20, 40, 60 and 80 span 80, which is within 120, so they are
        // accepted.
        var candidate = !overflow && text.Length >= 4 && last - start <= 30L * (text.Length - 1)
            ? text
            : null;
        Reset();
        return candidate;
    }

    internal void Reset() { text = ""; overflow = false; start = last = 0; }
}

internal static class ScannerKeyboard
{
    /// <summary>
    /// Loaded once. A result of 0 makes `Translate` refuse every key.
    /// </summary>
    private static readonly nint English = LoadKeyboardLayout("00000409", 0x80);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern nint LoadKeyboardLayout(string name, uint flags);
    [DllImport("user32.dll")] internal static extern nint GetKeyboardLayout(uint thread);
    [DllImport("user32.dll")] private static extern short GetKeyState(int key);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] internal static extern uint MapVirtualKeyEx(uint code, uint type, nint layout);
    [DllImport("user32.dll", CharSet = CharSet.Unicode)] private static extern int ToUnicodeEx(uint key, uint scan, byte[] state, StringBuilder text, int capacity, uint flags, nint layout);

    internal static bool IsModifier(Key key) => key is Key.CapsLock or Key.LeftShift or Key.RightShift;
    internal static bool Allowed(char c) => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or ':' or '_';

    internal static bool TryRead(Key key, ModifierKeys modifiers, out char value, nint? source = null)
    {
        value = default;
        if ((modifiers & (ModifierKeys.Control | ModifierKeys.Alt | ModifierKeys.Windows)) != 0) return false;
        var virtualKey = (uint)KeyInterop.VirtualKeyFromKey(key);
        // Uses the calling thread's layout when no source is given. The low bit of `GetKeyState`
        // for Caps Lock gives its toggle state.
        return Translate(virtualKey, source ?? GetKeyboardLayout(0), (modifiers & ModifierKeys.Shift) != 0, (GetKeyState(0x14) & 1) != 0, out value);
    }

    internal static bool Translate(uint virtualKey, nint source, bool shift, bool caps, out char value)
    {
        value = default;
        if (English == 0 || source == 0 || virtualKey == 0) return false;
        // Numpad digits stay digits regardless of the source layout.
        if (virtualKey is >= 0x60 and <= 0x69) { value = (char)('0' + virtualKey - 0x60); return true; }
        // Finds the physical scan code under the source layout, then maps that scan code back to a
        // virtual key under English.
        var scan = MapVirtualKeyEx(virtualKey, 0, source);
        if (scan == 0) return false;
        var charVirtual = MapVirtualKeyEx(scan, 3, English);
        // The keyboard state is built by hand with only Shift and Caps Lock set, so other held
        // keys cannot change the result.
        var state = new byte[256];
        if (shift) state[0x10] = 0x80;
        if (caps) state[0x14] = 1;
        var output = new StringBuilder(8);
        // Flag 0x4 keeps the keyboard state from being modified.
        if (ToUnicodeEx(charVirtual, scan, state, output, output.Capacity, 0x4, English) != 1) return false;
        // A return of exactly 1 means one character was produced, so dead keys and multi-character
        // results were rejected above.
        value = output[0];
        return Allowed(value);
    }
}
