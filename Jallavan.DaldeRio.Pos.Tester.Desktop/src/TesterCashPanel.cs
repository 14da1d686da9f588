using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using DorleNix;

namespace Jallavan.DaldeRio.Pos.Tester.Desktop;

/// <summary>The menu's cash tab in tester mode: shows whether a cash session is open and opens one with a float.</summary>
public sealed class TesterCashPanel : UserControl
{
    private readonly ITesterRuntime runtime;
    private readonly TextBox openingFloat = new() { Width = 160, Text = "0" };
    private readonly TextBlock status = new() { Margin = new Thickness(0, 8, 0, 0), TextWrapping = TextWrapping.Wrap };
    private readonly Button open = new() { Content = "PÉNZTÁR NYITÁSA", Padding = new Thickness(12, 6, 12, 6), Margin = new Thickness(8, 0, 0, 0) };

    public TesterCashPanel(ITesterRuntime runtime)
    {
        this.runtime = runtime;
        var row = new StackPanel { Orientation = Orientation.Horizontal };
        row.Children.Add(new TextBlock { Text = "Nyitó készpénz (Ft):", VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) });
        row.Children.Add(openingFloat);
        row.Children.Add(open);
        var root = new StackPanel { Margin = new Thickness(12) };
        root.Children.Add(row);
        root.Children.Add(status);
        Content = root;
        open.Click += async (_, _) => await OpenAsync();
        ShowState();
    }

    /// <summary>
    /// Called only at construction and after a successful open, so the status is not refreshed if
    /// the session changes elsewhere.
    /// </summary>
    private void ShowState()
    {
        status.Text = runtime.HasActiveCashSession ? "A pénztár nyitva van." : "Nincs nyitott pénztár: eladás előtt nyissa meg.";
        open.IsEnabled = !runtime.HasActiveCashSession;
    }

    private async Task OpenAsync()
    {
        // Parsed with the current culture, so group separators are accepted. Zero is allowed as a
        // float and negatives are rejected.
        if (!decimal.TryParse(openingFloat.Text.Trim(), NumberStyles.Number, CultureInfo.CurrentCulture, out var amount) || amount < 0)
        {
            status.Text = "Érvénytelen nyitó összeg.";
            return;
        }
        // Disabled during the call to prevent a second open. It is re-enabled only on failure;
        // after success ShowState sets it from the session state.
        open.IsEnabled = false;
        try
        {
            await runtime.OpenCashSessionAsync(amount);
        }
        catch (Exception error)
        {
            status.Text = error.Message;
            open.IsEnabled = true;
            return;
        }
        ShowState();
    }
}
