using System.Windows;

namespace DorleNix;

/// <summary>
/// The POS design in code: theme brushes by their dark-palette hex (PosTheme keeps one brush per
/// hex and recolours it on a theme switch) and the shared PosDesignResources dictionary.
/// </summary>
internal static class PosDesign
{
    internal static System.Windows.Media.SolidColorBrush Brush(string hex) => PosTheme.Brush(hex);

    internal static void Attach(FrameworkElement element)
    {
        if (element.Resources.MergedDictionaries.Any(d => d.Source?.OriginalString == "PosDesignResources.xaml")) return;
        element.Resources.MergedDictionaries.Add(new ResourceDictionary { Source = new Uri("PosDesignResources.xaml", UriKind.Relative) });
    }
}
