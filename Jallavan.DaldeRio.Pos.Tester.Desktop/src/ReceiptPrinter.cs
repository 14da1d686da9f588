/*
 * Renders a sale into a fixed-width 42-column plain-text receipt and prints it. BuildText
 * assembles the text, and the Print overloads pass it to PrintText. PrintText picks a print queue,
 * then rebuilds the text line by line as a WPF FlowDocument, styling each line from its prefix and
 * from whether it lies inside the basket section. If no queue is found, or printing throws, it
 * falls back to RawPrinter.PrintDefault, but only when no printer name was requested.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Printing;

namespace DorleNix;

static class ReceiptPrinter
{
    public static string BuildText(SaleRecord sale)
    {
        // Pads left by half the free width, rounded down: a 10-character value gets (42 - 10) / 2
        // = 16 spaces. Values of 42 or more characters are returned unchanged.
        static string Center(string value) => value.Length < 42 ? new string(' ', (42 - value.Length) / 2) + value : value;
        var text = Center("[[5T_LOGO]]") + "\n" + Center(string.IsNullOrWhiteSpace(sale.StoreName) ? "JALLAVAN TESTER" : sale.StoreName) + "\n" + Center("TESTER — NEM ÉLES ÉRTÉKESÍTÉS") + "\n" + new string('=', 42) + "\n";
        text += $"BLOKK SZÁMA: {(string.IsNullOrWhiteSpace(sale.ReceiptNumber) ? sale.DisplayId : sale.ReceiptNumber)}\nPOS: {sale.TerminalId}\n{new string('-', 42)}\n";
        text += "     KOSÁR TARTALMA\n" + new string('-', 42) + "\n";
        foreach (var line in sale.Lines)
        {
            text += line.Name + "\n";
            if (!line.IsDrs && !string.IsNullOrWhiteSpace(line.Ean)) text += "  EAN: " + line.Ean + "\n";
            if (!line.IsDrs && line.HasDiscount)
            {
                text += "  Eredeti ár: " + Money(line.OriginalPrice) + "\n";
                text += $"  AKCIÓS ÁR: {Money(line.DiscountedPrice)}  (-{line.DiscountPercent:0.##}%)\n";
            }
            var amount = Money(line.Total);
            // The detail is left-aligned in 22 columns and the amount right-aligned in 20, which
            // keeps the row at 42 columns unless a field overflows its width.
            var detail = $"  {line.Quantity,3} x {line.DiscountedPrice,8:N0} Ft";
            text += $"{detail,-22}{amount,20}\n";
            if (!string.IsNullOrWhiteSpace(line.Note)) text += "  Megjegyzés: " + line.Note + "\n";
        }
        // A stored total of zero is treated as missing, so the total is recomputed from the line
        // totals. The DRS total below works the same way.
        var merchandisePayable = sale.MerchandisePayableTotal != 0
            ? sale.MerchandisePayableTotal
            : sale.Lines.Where(x => !x.IsDrs).Sum(x => x.Total);
        var drsTotal = sale.DrsTotal != 0
            ? sale.DrsTotal
            : sale.Lines.Where(x => x.IsDrs).Sum(x => x.Total);
        var productQuantity = sale.Lines.Where(x => !x.IsDrs).Sum(x => x.Quantity);
        var drsQuantity = sale.Lines.Where(x => x.IsDrs).Sum(x => x.Quantity);
        text += new string('-', 42) + "\n";
        text += Row("TERMÉKEK:", $"{productQuantity} db", merchandisePayable) + "\n";
        text += Row("DRS:", $"{drsQuantity} db", drsTotal) + "\n";
        if (sale.CartDiscountPercent > 0)
        {
            // The discount shown is the gap between the raw line sum and the payable total. For
            // example, lines summing to 10000 with 9000 payable print 1000.
            var cartDiscount = sale.Lines.Where(x => !x.IsDrs).Sum(x => x.Total) - merchandisePayable;
            text += Row($"KEDVEZMÉNY -{sale.CartDiscountPercent:0.##}%:", "", cartDiscount) + "\n";
        }
        text += Row("KEREKÍTÉS:", "", sale.RoundingAdjustment, signed: true) + "\n";
        text += new string('=', 42) + "\n" + Row("ÖSSZESEN:", "", sale.Total) + "\n" + new string('=', 42) + "\n";
        text += "Fizetés: " + sale.PaymentMethod + "\n";
        // The cash lines appear only on an exact, case-sensitive match of the payment method.
        if (sale.PaymentMethod == "Készpénz")
            text += $"Átvett készpénz: {sale.CashReceived:N0} Ft\nVisszajáró: {sale.Change:N0} Ft\n";
        text += $"\nEladó: {sale.EmployeeName}\nIdőpont: {sale.CreatedAt:yyyy.MM.dd HH:mm:ss}\n{Center("Nyitvatartás")}\n{Center("H-P 07:00-19:00")}\n{Center("Szo 07:00-16:00  Vas 09:00-15:00")}\n\n{Center("NEM ADÓÜGYI BIZONYLAT")}";
        // The logo token is centered at its own 11-character length before being replaced, and
        // PrintText detects the replacement text to style it as a heading.
        return text.Replace("[[5T_LOGO]]", "MINTA BOLT");
    }
    public static bool Print(SaleRecord sale)
    {
        return PrintText(BuildText(sale));
    }

    public static bool Print(SaleRecord sale, string printerName)
    {
        // With an explicit printer name, a missing queue or a failed print returns false instead
        // of using the raw fallback.
        return PrintText(BuildText(sale), false, printerName);
    }
    public static bool PrintText(string text, bool confirmPrinter = false, string? printerName = null)
    {
        // Repeated here so text that did not come from BuildText still gets the logo replacement.
        text = text.Replace("[[5T_LOGO]]", "MINTA BOLT");
        try
        {
            using var server = new LocalPrintServer();
            var queues = server.GetPrintQueues().ToList();
            // A named printer must match exactly, ignoring case. Otherwise, the first queue whose
            // name contains one of several fixed fragments is used, then the default queue.
            var queue = !string.IsNullOrWhiteSpace(printerName)
                ? queues.FirstOrDefault(q => q.Name.Equals(printerName, StringComparison.CurrentCultureIgnoreCase))
                : queues.FirstOrDefault(q => q.Name.Contains("Birch", StringComparison.OrdinalIgnoreCase) || q.Name.Contains("XP-C260", StringComparison.OrdinalIgnoreCase) || q.Name.Contains("Xprinter", StringComparison.OrdinalIgnoreCase) || q.Name.Contains("TSP100", StringComparison.OrdinalIgnoreCase) || q.Name.Contains("Star", StringComparison.OrdinalIgnoreCase))
                  ?? server.DefaultPrintQueue;
            if (queue is null) return string.IsNullOrWhiteSpace(printerName) && RawPrinter.PrintDefault(text);
            var dialog = new PrintDialog { PrintQueue = queue };
            // A cancelled dialog returns false without printing.
            if (confirmPrinter && dialog.ShowDialog() != true) return false;
            // The column width equals 302 minus 8 of padding on each side, which stops the
            // FlowDocument from splitting text into columns.
            var document = new FlowDocument { FontFamily = new FontFamily("Consolas"), FontSize = 11, PageWidth = 302, PageHeight = 4000, PagePadding = new Thickness(8), ColumnWidth = 286 };
            bool inCart = false;
            foreach (var rawLine in text.Split('\n'))
            {
                // The trimmed line is used only for matching, because centered and indented lines
                // carry leading spaces. The Run keeps rawLine so the column alignment survives.
                var line = rawLine.Trim();
                if (line == "MINTA BOLT")
                {
                    document.Blocks.Add(new Paragraph(new Run("MINTA BOLT")) { TextAlignment = System.Windows.TextAlignment.Center, FontSize = 20, FontWeight = System.Windows.FontWeights.Bold, Margin = new Thickness(0,2,0,7) });
                    continue;
                }
                var isHeader = line == "KOSÁR TARTALMA";
                // inCart turns on at the basket header and off at the products summary row, so
                // only item lines between them are styled as basket content.
                if (isHeader) inCart = true;
                if (rawLine.StartsWith("TERMÉKEK:")) inCart = false;
                var isSummary = rawLine.StartsWith("TERMÉKEK:") || rawLine.StartsWith("DRS:") || rawLine.StartsWith("KEREKÍTÉS:") || rawLine.StartsWith("KEDVEZMÉNY ");
                var isTotal = rawLine.StartsWith("ÖSSZESEN:");
                var isDivider = line.Length > 10 && line.All(c => c == '-' || c == '=');
                var isCartMeta = inCart && !isHeader && !isDivider && !rawLine.TrimStart().StartsWith("EAN:") && !rawLine.TrimStart().StartsWith("Megjegyzés:");
                // Quantity rows are recognised by " x " and a trailing " Ft". They stay normal
                // weight, while item names and price lines inside the basket are bold.
                var isAmountDetail = isCartMeta && rawLine.Contains(" x ", StringComparison.Ordinal) && rawLine.EndsWith(" Ft", StringComparison.Ordinal);
                var paragraph = new Paragraph(new Run(rawLine))
                {
                    Margin = new Thickness(0),
                    LineHeight = isHeader || isTotal ? 23 : (isCartMeta ? 18 : 15),
                    FontWeight = isHeader || isTotal || (isCartMeta && !isAmountDetail) ? System.Windows.FontWeights.Bold : System.Windows.FontWeights.Normal,
                    FontSize = isHeader ? 17 : (isTotal || isSummary || isAmountDetail ? 11 : (isCartMeta ? 12.5 : 11))
                };
                document.Blocks.Add(paragraph);
            }
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Minta Bolt blokk");
            return true;
        }
        catch { return string.IsNullOrWhiteSpace(printerName) && RawPrinter.PrintDefault(text); }
    }
    // A blokk szélessége 42 karakter.
    internal static string Money(decimal amount, bool signed = false)
        => signed ? $"{amount:+0;-0;0} Ft" : $"{amount:N0} Ft";

    internal static string Row(string label, string detail, decimal amount, bool signed = false)
    {
        // The detail is right-aligned so that label plus detail fill 22 columns. For example,
        // "DRS:" with "3 db" becomes 4 + 18 characters, and the amount then fills the last 20.
        var left = label + (string.IsNullOrWhiteSpace(detail) ? "" : detail.PadLeft(22 - label.Length));
        return $"{left,-22}{Money(amount, signed),20}";
    }
}
