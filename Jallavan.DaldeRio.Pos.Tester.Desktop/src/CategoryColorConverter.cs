/*
 * Supplies WPF binding converters that turn a category name into a tile colour, a shortcut letter
 * and an icon, and an image path into a framed preview. All four convert one way only; ConvertBack
 * throws NotSupportedException.
 */
using System;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorleNix;

public sealed class CategoryColorConverter : IValueConverter
{
    private static readonly string[] Colors = ["#DDEEFF", "#FFE7D8", "#E4F6E9", "#F1E5FA", "#FFF1C9", "#DFF4F2", "#FFE3EC", "#E8E9FF"];
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Picks one of the eight hex colours by the name's hash modulo the array length, so equal
        // names share a colour and a null value hashes the empty string. String hashes are
        // randomized per process in .NET Core, so a name may get a different colour on the next
        // run.
        var colour = Colors[Math.Abs((value?.ToString() ?? "").GetHashCode()) % Colors.Length];
        return new SolidColorBrush((Color)ColorConverter.ConvertFromString(colour));
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
public sealed class CategoryShortcutConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Upper-casing with the invariant culture lets lower-case names match; the checks run in
        // order and the first hit wins, so a name containing both AKCI and KÁV yields A.
        var name = (value?.ToString() ?? "").ToUpperInvariant();
        if (name.Contains("ÜDÍT")) return "U";
        if (name.Contains("ÉDESS")) return "E";
        if (name.Contains("AKCI")) return "A";
        if (name.Contains("VITAMIN")) return "T";
        if (name.Contains("ALKOHOL")) return "R";
        if (name.Contains("HŰT")) return "H";
        if (name.Contains("ÉLELM")) return "F";
        if (name.Contains("ILLAT")) return "I";
        if (name.Contains("KÁV")) return "K";
        if (name.Contains("VEGYES")) return "V";
        if (name.Contains("DRS")) return "D";
        return "";
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
public sealed class CategoryIconConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        // Mirrors the shortcut converter's checks and their order; unmatched names get ▦ rather
        // than an empty string.
        var name = (value?.ToString() ?? "").ToUpperInvariant();
        if (name.Contains("ÜDÍT")) return "🥤";
        if (name.Contains("ÉDESS")) return "🍬";
        if (name.Contains("AKCI")) return "🏷";
        if (name.Contains("VITAMIN")) return "🍊";
        if (name.Contains("ALKOHOL")) return "🍷";
        if (name.Contains("HŰT")) return "❄";
        if (name.Contains("ÉLELM")) return "🥫";
        if (name.Contains("ILLAT")) return "🧴";
        if (name.Contains("KÁV")) return "☕";
        if (name.Contains("VEGYES")) return "🛍";
        if (name.Contains("DRS")) return "♻";
        return "▦";
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
public sealed class ImagePreviewConverter : IValueConverter
{
    public object Convert(object value, Type t, object p, CultureInfo c)
    {
        var path = value?.ToString();
        if (string.IsNullOrWhiteSpace(path)) return null;
        // A path that is not an absolute URI makes the Uri constructor throw; the catch turns that
        // and any other failure into null, so the binding shows no preview.
        try
        {
            return new Border
            {
                Background = Brushes.White,
                BorderBrush = new SolidColorBrush(Color.FromRgb(210, 216, 224)),
                BorderThickness = new Thickness(1),
                CornerRadius = new CornerRadius(8),
                Padding = new Thickness(6),
                Child = new Image { Source = new BitmapImage(new Uri(path)),
                    Width = 138, Height = 138, Stretch = System.Windows.Media.Stretch.Uniform }
            };
        }
        catch { return null; }
    }
    public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
