/*
 * Holds the shelf label profile name and its 80 by 40 millimetre dimensions.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public static class PriceLabelProfiles
{
    public const string Shelf80x40 = "80×40 mm";
    public const int WidthMillimetres = 80;
    public const int HeightMillimetres = 40;
}
