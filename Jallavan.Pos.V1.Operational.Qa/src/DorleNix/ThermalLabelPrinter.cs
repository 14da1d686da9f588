using System.Globalization;
using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;

namespace DorleNix;

/// <summary>
/// Shelf price labels for the thermal printer: product name, price, unit price (per kg or litre
/// for weighed and liquid goods), EAN and the DRS deposit note. The label is laid out at 96 DPI
/// and printed as a visual on the default printer.
/// </summary>
public static class ThermalLabelPrinter
{
    const double LabelWidth = 272;
    const double LabelHeight = 160;
    const decimal DrsDeposit = 50;
    static readonly CultureInfo Hungarian = CultureInfo.GetCultureInfo("hu-HU");

    /// <summary>Prints one label; false when no printer takes it (or the printer dialog is cancelled).</summary>
    public static bool Print(string name, string? ean, decimal price, decimal amount, string unit, bool drs, bool confirmPrinter = false)
    {
        try
        {
            var dialog = new PrintDialog();
            using var server = new LocalPrintServer();
            dialog.PrintQueue = server.DefaultPrintQueue;
            if (dialog.PrintQueue is null) return false;
            if (confirmPrinter && dialog.ShowDialog() != true) return false;
            var card = CreateLabel(name, ean, price, amount, unit, drs);
            dialog.PrintVisual(CreatePrintVisual(card, LabelWidth, card.Height), "Árcímke " + name);
            return true;
        }
        catch (PrintSystemException) { return false; }
        catch (InvalidOperationException) { return false; }
    }

    /// <summary>The label card: a fixed-size grid whose first child is the label body.</summary>
    public static Grid CreateLabel(string name, string? ean, decimal price, decimal amount, string unit, bool drs)
    {
        var body = new Grid { Width = LabelWidth - 16, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
        for (var row = 0; row < 5; row++) body.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        void Add(UIElement element, int row) { Grid.SetRow(element, row); body.Children.Add(element); }
        Add(new TextBlock { Text = name.Trim(), FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap, TextAlignment = TextAlignment.Center, MaxHeight = 40, TextTrimming = TextTrimming.CharacterEllipsis }, 0);
        Add(new TextBlock { Text = Money(price), FontSize = 30, FontWeight = FontWeights.Bold, TextAlignment = TextAlignment.Center }, 1);
        var unitPrice = UnitPrice(price, amount, unit);
        if (unitPrice is not null) Add(new TextBlock { Text = unitPrice, FontSize = 11, TextAlignment = TextAlignment.Center }, 2);
        if (drs) Add(new TextBlock { Text = "+ " + Money(DrsDeposit) + " DRS visszaváltási díj", FontSize = 11, FontWeight = FontWeights.SemiBold, TextAlignment = TextAlignment.Center }, 3);
        if (!string.IsNullOrWhiteSpace(ean)) Add(new TextBlock { Text = ean.Trim(), FontSize = 11, FontFamily = new FontFamily("Consolas"), TextAlignment = TextAlignment.Center }, 4);
        var card = new Grid { Width = LabelWidth, Height = LabelHeight, Background = Brushes.White };
        TextElement.SetForeground(card, Brushes.Black);
        card.Children.Add(body);
        return card;
    }

    /// <summary>The page the printer gets: width × height with the card centred and laid out.</summary>
    public static FrameworkElement CreatePrintVisual(FrameworkElement card, double width, double height)
    {
        if (card.Parent is Panel previous) previous.Children.Remove(card);
        card.HorizontalAlignment = HorizontalAlignment.Center;
        card.VerticalAlignment = VerticalAlignment.Center;
        var page = new Grid { Width = width, Height = height, Background = Brushes.White, ClipToBounds = true };
        page.Children.Add(card);
        page.Measure(new Size(width, height));
        page.Arrange(new Rect(0, 0, width, height));
        page.UpdateLayout();
        return page;
    }

    static string Money(decimal value) => value.ToString("#,0", Hungarian).Replace('\u00A0', ' ') + " Ft";

    static string? UnitPrice(decimal price, decimal amount, string unit)
    {
        if (amount <= 0) return null;
        return unit.Trim().ToLowerInvariant() switch
        {
            "g" => Money(Math.Round(price / amount * 1000)) + "/kg",
            "kg" => Money(Math.Round(price / amount)) + "/kg",
            "ml" => Money(Math.Round(price / amount * 1000)) + "/l",
            "l" => Money(Math.Round(price / amount)) + "/l",
            _ => null
        };
    }
}
