using System.Windows;
using System.Windows.Media;

namespace DorleNix;

public partial class MenuWindow
{
    /// <summary>The first element of type T below node in the visual tree, depth first; null when there is none.</summary>
    static T? FindChild<T>(DependencyObject? node) where T : DependencyObject
    {
        if (node is null) return null;
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
        {
            var child = VisualTreeHelper.GetChild(node, i);
            if (child is T match) return match;
            if (FindChild<T>(child) is { } nested) return nested;
        }
        return null;
    }
}
