using System;
using System.Globalization;
using System.Windows.Data;
using System.Windows.Media;

namespace DorleNix;

/// <summary>Maps category text to a stable soft pastel used by the tile accent and shortcut badge.</summary>
public sealed class CategoryColorConverter : IValueConverter
{
	/// <summary>
	/// Eight fixed pastels; a category always falls on one of them, and different categories may
	/// share a colour.
	/// </summary>
	private static readonly string[] Colors = { "#DDEEFF", "#FFE7D8", "#E4F6E9", "#F1E5FA", "#FFF1C9", "#DFF4F2", "#FFE3EC", "#E8E9FF" };
	/// <summary>
	/// Hash modulo the palette size picks the slot, e.g. hash 13 gives 13 % 8 = 5. Null becomes the
	/// empty string. Abs of int.MinValue throws, and string hashes are randomized per process, so
	/// colours only stay stable within one run.
	/// </summary>
	public object Convert(object value, Type t, object p, CultureInfo c) => new SolidColorBrush((Color)ColorConverter.ConvertFromString(Colors[Math.Abs((value?.ToString() ?? "").GetHashCode()) % Colors.Length]));
	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Maps a product category to a stable shortcut letter shown on the tile badge.</summary>
public sealed class CategoryShortcutConverter : IValueConverter
{
	/// <summary>
	/// Checks run in order and the first substring match wins, so a category containing two keys
	/// takes the earlier letter.
	/// </summary>
	public object Convert(object value, Type t, object p, CultureInfo c)
	{
		// Invariant upper-casing lets mixed-case category text match the upper-case keys with
		// accents preserved.
		var category = (value?.ToString() ?? "").ToUpperInvariant();
		if (category.Contains("ÜDÍT")) return "U";
		if (category.Contains("ÉDESS")) return "E";
		if (category.Contains("AKCI")) return "A";
		if (category.Contains("VITAMIN")) return "T";
		if (category.Contains("ALKOHOL")) return "R";
		if (category.Contains("HŰT")) return "H";
		if (category.Contains("ÉLELM")) return "F";
		if (category.Contains("ILLAT")) return "I";
		if (category.Contains("KÁV")) return "K";
		if (category.Contains("VEGYES")) return "V";
		if (category.Contains("DRS")) return "D";
		// Unknown categories get an empty badge, unlike the icon converter's neutral fallback.
		return "";
	}
	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Gives POS categories a stronger visual emoji layer than the single-letter shortcut badge.</summary>
/// <remarks>Unknown categories keep a neutral single icon instead of an empty label.</remarks>
public sealed class CategoryIconConverter : IValueConverter
{
	/// <summary>
	/// Keys and their order must stay in step with CategoryShortcutConverter so badge letter and
	/// icon agree.
	/// </summary>
	public object Convert(object value, Type t, object p, CultureInfo c)
	{
		var category = (value?.ToString() ?? "").ToUpperInvariant();
		if (category.Contains("ÜDÍT")) return "🥤";
		if (category.Contains("ÉDESS")) return "🍬";
		if (category.Contains("AKCI")) return "🏷";
		if (category.Contains("VITAMIN")) return "🍊";
		if (category.Contains("ALKOHOL")) return "🍷";
		if (category.Contains("HŰT")) return "❄";
		if (category.Contains("ÉLELM")) return "🥫";
		if (category.Contains("ILLAT")) return "🧴";
		if (category.Contains("KÁV")) return "☕";
		if (category.Contains("VEGYES")) return "🛍";
		if (category.Contains("DRS")) return "♻";
		return "▦";
	}
	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}

/// <summary>Loads a product image into a framed enlargement for the cashier.</summary>
/// <remarks>The white background makes transparent product photos stand apart from the panel behind them.</remarks>
public sealed class ImagePreviewConverter : IValueConverter
{
	public object Convert(object value, Type t, object p, CultureInfo c)
	{
		// A null value or a blank path shows no preview.
		var path = value?.ToString();
		if (string.IsNullOrWhiteSpace(path)) return null;
		// A relative or malformed path makes the Uri constructor throw; the catch turns that into
		// no preview instead of a binding error.
		try
		{
			return new System.Windows.Controls.Border
			{
				Background = System.Windows.Media.Brushes.White,
				BorderBrush = new SolidColorBrush(System.Windows.Media.Color.FromRgb(210, 216, 224)),
				BorderThickness = new System.Windows.Thickness(1),
				CornerRadius = new System.Windows.CornerRadius(8),
				Padding = new System.Windows.Thickness(6),
				Child = new System.Windows.Controls.Image
				{
					Source = new System.Windows.Media.Imaging.BitmapImage(new Uri(path)),
					Width = 138,
					Height = 138,
					Stretch = System.Windows.Media.Stretch.Uniform
				}
			};
		}
		catch { return null; }
	}
	public object ConvertBack(object value, Type t, object p, CultureInfo c) => throw new NotSupportedException();
}
