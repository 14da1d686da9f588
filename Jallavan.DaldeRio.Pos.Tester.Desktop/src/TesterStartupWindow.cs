/*
 * Shows a fixed-size, always-on-top startup window with a phase line, a detail line and a progress
 * bar while local data loads. Callers update it with SetPhase for unmeasured steps and
 * SetBootstrapProgress for counted progress, and each call queues an empty dispatcher operation.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix
{
    internal sealed class TesterStartupWindow : Window
    {
        private readonly TextBlock phase;
        private readonly TextBlock detail;
        private readonly ProgressBar progress;
        public TesterStartupWindow()
        {
            Title = "JALLAVAN POS Tester"; Width = 540; Height = 290; WindowStartupLocation = WindowStartupLocation.CenterScreen; ResizeMode = ResizeMode.NoResize; Topmost = true;
            var panel = new StackPanel { Margin = new Thickness(28) };
            panel.Children.Add(new TextBlock { Text = "JALLAVAN POS TESTER", FontSize = 24, FontWeight = FontWeights.Bold, Foreground = new SolidColorBrush(Color.FromRgb(79,35,132)) });
            phase = new TextBlock { Text = "Helyi katalógus ellenőrzése…", Margin = new Thickness(0,20,0,8), FontSize = 14, FontWeight = FontWeights.SemiBold, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(phase);
            detail = new TextBlock { Text = "Különálló termékek · Vonalkódok · Kategóriák · Készlet · Egyéb rekordok", Margin = new Thickness(0,0,0,12), FontSize = 12, Foreground = Brushes.DimGray, TextWrapping = TextWrapping.Wrap };
            panel.Children.Add(detail);
            progress = new ProgressBar { Height = 14, IsIndeterminate = true, Minimum = 0, Maximum = 100 }; panel.Children.Add(progress); Content = panel;
        }
        /// <summary>
        /// The bar is reset to indeterminate so a percentage from an earlier counted step is not
        /// shown during an unmeasured phase.
        /// </summary>
        public void SetPhase(string value) { phase.Text = value; progress.IsIndeterminate = true; Dispatcher.InvokeAsync(() => { }); }
        public void SetBootstrapProgress(TesterBootstrapProgress value)
        {
            // A Total of zero or less gives 0 and avoids dividing by zero. For example, 250 of
            // 1000 gives 25, and Processed above Total is clamped to 100.
            var percent = value.Total > 0 ? Math.Clamp(value.Processed * 100.0 / value.Total, 0, 100) : 0;
            phase.Text = "Első helyi adatbetöltés folyamatban…";
            detail.Text = $"Különálló termékek: {value.Products:N0}   Vonalkódrekordok: {value.Barcodes:N0}\nKategóriák: {value.Categories:N0}   Készletrekordok: {value.Inventory:N0}   Promóciók: {value.Promotions:N0}\nEgyéb rekordok: {value.Other:N0}   Feldolgozott work unit: {percent:0}% · {value.Processed:N0}/{value.Total:N0}";
            // When no total is known, the bar spins indeterminately and its last Value is left
            // unchanged.
            progress.IsIndeterminate = value.Total <= 0;
            if (value.Total > 0) progress.Value = percent;
            Dispatcher.InvokeAsync(() => { });
        }
    }
}
