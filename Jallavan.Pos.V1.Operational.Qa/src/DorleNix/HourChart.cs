/*
 * Draws a 24-hour bar chart of sales. Each hour has a turquoise bar for summed totals and a coral
 * bar for the sale count, each scaled to its own busiest hour. Gridlines are labeled with amounts
 * on the left and counts on the right. Every nonzero bar is registered as a hover region.
 */
using System.Windows;
using System.Windows.Media;

namespace DorleNix;

public sealed class HourChart : ChartSurface
{
    private IReadOnlyList<SaleRecord> sales;

    public HourChart(IReadOnlyList<SaleRecord> sales)
    {
        this.sales = sales;
    }

    public bool Compact { get; set; }

    protected override void OnRender(DrawingContext dc)
    {
        base.OnRender(dc);
        ResetHoverRegions();

        // The plot starts near x 48–50 after the amount labels and leaves room on the right for
        // count labels. Compact mode trims the vertical margins, and below 72 px of height it
        // drops to 2 gridlines.
        double w = Math.Max(100, ActualWidth - 90);
        double h = Math.Max(1, ActualHeight - (Compact ? 42 : 70));
        double top = Compact ? 20 : 25;
        int ticks = Compact && h < 72 ? 2 : 4;

        // The floors of 1 keep the bar divisions finite when there are no sales (DefaultIfEmpty
        // then gives 0) or when all totals are zero.
        double maxAmount = Math.Max(1, (double)sales.GroupBy(s => s.CreatedAt.Hour).Select(g => g.Sum(s => s.Total)).DefaultIfEmpty().Max());
        int maxCount = Math.Max(1, sales.GroupBy(s => s.CreatedAt.Hour).Select(g => g.Count()).DefaultIfEmpty().Max());

        Label(dc, UiLanguage.Choose("Türkiz: Ft (bal) · Rózsaszín: blokkok (jobb)", "Xanh: Ft (trái) · Hồng: số đơn (phải)"), 50, 0, null, 11);

        for (int i = 0; i <= ticks; i++)
        {
            // Gridlines run from the baseline top+h up to top. With maxCount 6 and 4 ticks, the
            // right side reads 0, 1.5, 3, 4.5, 6.
            double y = top + h - (i * h / ticks);
            dc.DrawLine(new Pen(PosDesign.Brush("#354355"), 1), new Point(48, y), new Point(48 + w, y));
            Label(dc, (maxAmount * i / ticks).ToString("N0"), 0, y - 7, null, 11);
            Label(dc, ((double)(maxCount * i) / ticks).ToString("0.#"), 52 + w, y - 7, null, 11);
        }

        for (int hour = 0; hour < 24; hour++)
        {
            var slotSales = sales.Where(s => s.CreatedAt.Hour == hour).ToList();
            // Each hour gets w/24 px, and the amount bar and then the count bar each take 34% of
            // it. For w 480, the hour-3 bars start at 110 and 116.8, each 6.8 px wide.
            double x = 50 + hour * w / 24;
            double barWidth = w / 24 * 0.34;

            decimal amount = slotSales.Sum(s => s.Total);

            var amountRect = new Rect(
                x,
                top + h - (h * (double)amount / maxAmount),
                barWidth,
                h * (double)amount / maxAmount
            );

            var countRect = new Rect(
                x + barWidth,
                top + h - (h * slotSales.Count / maxCount),
                barWidth,
                h * slotSales.Count / maxCount
            );

            dc.DrawRectangle(Brushes.MediumTurquoise, null, amountRect);
            dc.DrawRectangle(Brushes.LightCoral, null, countRect);

            string period = $"{hour:00}:00–{hour:00}:59";
            if (amountRect.Height > 0) AddHoverRegion(new System.Windows.Media.RectangleGeometry(amountRect), period + "\n" + UiLanguage.Choose("Bevétel: ", "Doanh thu: ") + ((double)amount).ToString("N0", System.Globalization.CultureInfo.GetCultureInfo("hu-HU")) + " Ft");
            if (countRect.Height > 0) AddHoverRegion(new System.Windows.Media.RectangleGeometry(countRect), period + "\n" + UiLanguage.Choose("Blokkok: ", "Số đơn: ") + slotSales.Count.ToString("0"));

            if (hour % 2 == 0)
                Label(dc, hour.ToString("00"), x, top + 5 + h, null, 11);
        }
    }
}
