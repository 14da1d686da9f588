using System.Globalization;
using System.Windows.Data;

namespace DorleNix;

/// <summary>A webshop order's state as its border colour: new red, picking orange, ready yellow, done green.</summary>
internal sealed class WebshopStateBrushConverter : IValueConverter
{
    internal static string Colour(string? state) => state switch
    {
        "ACCEPTED" => "#F04761",
        "PICKING" => "#ED9B35",
        "READY" => "#D8BB32",
        "COMPLETED" => "#2FA66A",
        _ => "#354355"
    };

    public object Convert(object value, Type targetType, object parameter, CultureInfo culture) =>
        PosDesign.Brush(Colour(value?.ToString()));

    public object ConvertBack(object value, Type targetType, object parameter, CultureInfo culture) =>
        throw new NotSupportedException();
}
