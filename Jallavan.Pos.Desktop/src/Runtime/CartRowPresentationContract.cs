/*
 * Fixed sizes and column widths that a cart row layout reads.
 */
using System.Windows;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// The geometry of one sale line.
/// </summary>
public static class CartRowPresentationContract
{
    public const double RowHeight = 96;
    public const double ProductNameLineHeight = 15;
    /// <summary>
    /// Two name lines of 15 take 30, leaving 2 to spare under this cap.
    /// </summary>
    public const double ProductNameMaxHeight = 32;
    public const int ProductNameMaxLines = 2;
    public const double PercentTouchTarget = 46;
    public const double DeleteTouchTarget = 44;

    public static GridLength ImageColumn { get; } = new(52);
    /// <summary>
    /// The product column takes whatever width remains after the fixed columns, which add up to
    /// 320.
    /// </summary>
    public static GridLength ProductColumn { get; } = new(1, GridUnitType.Star);
    public static GridLength UnitPriceColumn { get; } = new(90);
    public static GridLength LineTotalColumn { get; } = new(82);
    public static GridLength PercentColumn { get; } = new(48);
    public static GridLength DeleteColumn { get; } = new(48);
}
