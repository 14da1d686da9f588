/*
 * Hands out one shared SolidColorBrush per hex colour and switches all of them between the dark
 * design colours and a light palette at runtime. Each brush's Color is bound one-way to a private
 * Tone notifier, so a theme switch only rewrites Tone values and the bound brushes follow.
 * RegisterResources publishes brushes and raw colours for the palette keys as application
 * resources. Raw colours are plain values, so SetLight re-publishes them. Hex codes missing from
 * the palette keep their own colour in light mode.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Media;
using SystemColors = System.Windows.SystemColors;

namespace DorleNix;

internal static class PosTheme
{
    private static readonly Dictionary<string, string> LightPalette = new(StringComparer.OrdinalIgnoreCase)
    {
        ["#151D27"] = "#F1F4F8", ["#101925"] = "#E9EFF6", ["#202C39"] = "#FFFFFF", ["#293747"] = "#E7EDF4",
        ["#EEF3FA"] = "#000000", ["#ADBBCD"] = "#000000", ["#354355"] = "#C8D4E2", ["#354353"] = "#C8D4E2",
        ["#8AC7FF"] = "#1F639B", ["#8AC7FE"] = "#000000", ["#263F56"] = "#DAEAF8", ["#FF9AA9"] = "#B62742",
        ["#526C86"] = "#7890A8", ["#472B35"] = "#FCE8ED", ["#754450"] = "#D898A6", ["#8698AE"] = "#70859C",
        ["#206844"] = "#CEEBD9", ["#159A55"] = "#BCE5CD", ["#173348"] = "#1E2B3B", ["#75D7B3"] = "#177458",
        ["#CCA9EF"] = "#8054A0", ["#202A36"] = "#E9EFF6", ["#47759A"] = "#37688E", ["#F3C96B"] = "#805900",
        ["#89D9A8"] = "#166534"
    };
    private static readonly Dictionary<string, SolidColorBrush> Brushes = new(StringComparer.OrdinalIgnoreCase);
    private static readonly Dictionary<string, Tone> Tones = new(StringComparer.OrdinalIgnoreCase);

    internal static bool IsLight { get; private set; }
    internal static event Action? Changed;

    /// <summary>
    /// In dark mode #8AC7FE renders as #8AC7FF, while in light mode the two keys map to different
    /// colours.
    /// </summary>
    private static string DarkColor(string hex) => hex.Equals("#8AC7FE", StringComparison.OrdinalIgnoreCase)
        ? "#8AC7FF" : hex;

    internal static SolidColorBrush Brush(string hex)
    {
        if (Brushes.TryGetValue(hex, out SolidColorBrush? brush)) return brush;
        // Lookups ignore case, so "#abcdef" and "#ABCDEF" share one brush. An unparsable hex makes
        // ConvertFromString throw.
        Tone tone = new() { Value = (Color)System.Windows.Media.ColorConverter.ConvertFromString(
            IsLight ? LightPalette.GetValueOrDefault(hex, hex) : DarkColor(hex)) };
        Tones[hex] = tone;
        brush = new SolidColorBrush();
        // Binding rather than assigning Color lets later Tone changes reach every brush already
        // handed out.
        System.Windows.Data.BindingOperations.SetBinding(brush, SolidColorBrush.ColorProperty,
            new Binding(nameof(Tone.Value)) { Source = tone, Mode = BindingMode.OneWay });
        Brushes[hex] = brush;
        return brush;
    }

    internal static void RegisterResources()
    {
        foreach (string hex in LightPalette.Keys)
        {
            System.Windows.Application.Current.Resources["PosColor_" + hex[1..]] = Brush(hex);
            System.Windows.Application.Current.Resources["PosRawColor_" + hex[1..]] = Brush(hex).Color;
        }
    }

    internal static void SetLight(bool value)
    {
        IsLight = value;
        // This updates only brushes created so far. Later ones read IsLight when Brush creates
        // them.
        foreach (var tone in Tones)
            tone.Value.Value = (Color)System.Windows.Media.ColorConverter.ConvertFromString(
                value ? LightPalette.GetValueOrDefault(tone.Key, tone.Key) : DarkColor(tone.Key));
        foreach (string hex in LightPalette.Keys)
            System.Windows.Application.Current.Resources["PosRawColor_" + hex[1..]] = Brush(hex).Color;
        Changed?.Invoke();
    }

    private sealed class Tone : System.ComponentModel.INotifyPropertyChanged
    {
        private Color value;
        /// <summary>
        /// The setter raises PropertyChanged even when the colour is unchanged.
        /// </summary>
        public Color Value { get => value; set { this.value = value; PropertyChanged?.Invoke(this, new(nameof(Value))); } }
        public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
    }
}
