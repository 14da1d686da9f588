/*
 * Flattens a cart and its precomputed totals into receipt rows. It emits one row per cart line,
 * then the subtotal, an optional discount, the rounding, the post-discount total, an optional DRS
 * deposit and the final amount.
 */
using System.Globalization;
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PaymentReceiptLine(string Label, string Detail, string AmountText, bool IsStrong = false, bool IsDiscount = false);

public static class PaymentReceiptProjector
{
    /// <summary>
    /// Formats with no decimals and spaces as thousand separators, so 12345.6 becomes "12 346 Ft".
    /// </summary>
    public static string Huf(decimal amount) => amount.ToString("N0", CultureInfo.InvariantCulture).Replace(",", " ", StringComparison.Ordinal) + " Ft";

    public static IReadOnlyList<PaymentReceiptLine> Project(IReadOnlyCollection<CartLineModel> cart, CartPresentationSnapshot totals)
    {
        var lines = new List<PaymentReceiptLine>();
        foreach (var item in cart)
        {
            // Only pricing that is not NORMAL appends its evidence to the detail text after a
            // bullet.
            string pricing = item.PricingSource == "NORMAL" ? "" : " • " + item.PricingEvidence;
            lines.Add(new PaymentReceiptLine(item.Name, $"{item.Quantity:N0} × {Huf(item.ChargedUnitPrice)}{pricing}", Huf(item.MerchandisePayable)));
        }

        lines.Add(new PaymentReceiptLine("Részösszeg", "", Huf(totals.BaseSubtotal)));
        if (totals.DiscountTotal > 0) lines.Add(new PaymentReceiptLine("Kedvezmény", "", "-" + Huf(totals.DiscountTotal), IsDiscount: true));
        // The section format shows a sign unless the value is zero: 2 gives "+2 Ft", -3 gives "-3
        // Ft" and 0 gives "0 Ft". It bypasses Huf, so no thousand separator is applied.
        lines.Add(new PaymentReceiptLine("Kerekítés", "", $"{totals.RoundingAdjustment:+0;-0;0} Ft"));
        lines.Add(new PaymentReceiptLine("Kedvezmény után", "", Huf(totals.RoundedMerchandisePayable)));
        if (totals.DrsTotal > 0) lines.Add(new PaymentReceiptLine("DRS", $"{totals.DrsContainerCount:N0} db", Huf(totals.DrsTotal)));
        lines.Add(new PaymentReceiptLine("ÖSSZESEN", "", Huf(totals.FinalPayable), IsStrong: true));
        return lines;
    }
}
