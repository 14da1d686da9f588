using System.Windows.Input;

namespace DorleNix;

public partial class MainWindow
{
    /// <summary>The date and time in the top bar, refreshed every second.</summary>
    private void UpdateClock() => ClockText.Text = DateTime.Now.ToString("yyyy.MM.dd\nHH:mm:ss");

    /// <summary>A click in the quantity field switches the keypad digits to typing the quantity.</summary>
    private void BeginManualQuantity(object sender, MouseButtonEventArgs e) => _manualQuantityMode = true;

    /// <summary>Nearest-rank percentile of ascending samples: 0.5 of ten samples is the fifth.</summary>
    private static double Percentile(double fraction, IReadOnlyList<double> sorted) =>
        sorted[Math.Clamp((int)Math.Ceiling(fraction * sorted.Count) - 1, 0, sorted.Count - 1)];
}
