/*
 * Turns a sale into a fixed-width 42-column text receipt and sends that text to a printer during
 * QA runs. BuildText builds the text from the sale record or, when a contract argument is passed,
 * from that contract, whose values take precedence for the header, lines, totals, seller and time.
 * PrintText and SubmitJalnoVexQa both pick a print queue through SelectQaPrinter, which tries the
 * configured printer, then a name remembered from an earlier dialog choice, then a single
 * name-matched receipt printer, then a print dialog. CreateReceiptDocument parses the text again
 * line by line and recognises headings, cart lines, dividers and totals by their prefixes, so any
 * change to BuildText's labels or spacing also changes the printed layout.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Controls.Primitives;
using System.Printing;
using System.Text.RegularExpressions;

namespace DorleNix;

internal static class ReceiptPrinter
{
    /// <summary>
    /// Target width of a label-plus-amount row, narrower than the 42-column dividers.
    /// </summary>
    const int AmountColumns = 34;

    /// <summary>
    /// Sections are appended in a fixed order: header, receipt number, cart lines, summary,
    /// discounts, rounding, grand total, payment, seller and time, footer, closing lines. When the
    /// contract is non-null, its lines and totals are used and the sale's lines are ignored.
    /// </summary>
    public static string BuildText(SaleRecord sale, Jallavan.Application.OfflineCashSaleContract? tester = null)
    {
        // Pads only on the left, rounding down. An 11-character value gets (42-11)/2 = 15 spaces.
        // A value of 42 characters or more is returned unchanged.
        static string Center(string value) => value.Length >= 42 ? value : new string(' ', (42 - value.Length) / 2) + value;
        static string AmountRow(string label, string amount)
        {
            // Keeps at least two spaces between label and amount, which the total-row detection in
            // CreateReceiptDocument relies on. "ÖSSZESEN:" (9) with "1 234 Ft" (8) gets 17 spaces,
            // for a 34-character row. Longer pairs overflow 34 instead of being cut.
            int pad = Math.Max(2, AmountColumns - label.Length - amount.Length);
            return label + new string(' ', pad) + amount + "\n";
        }
        const decimal percentFactor = 100;
        // The logo placeholder is swapped for "SAMPLE STORE" at the end, and CreateReceiptDocument
        // prints that line large. Only this default header contains it.
        string text = Center("[[STORE_LOGO]]") + "\n" +
                      Center("Mintabolt Kft.") + "\n" +
                      Center("0000 Mintaváros, Minta utca 1.") + "\n" +
                      Center("Adószám: 00000000-0-00") + "\n" +
                      Center("Tel.: +36 00 000 0000") + "\n" +
                      new string('=', 42) + "\n";
        // A custom header replaces the default completely. The contract header at 33 in turn
        // replaces both.
        if (sale.ReceiptStoreHeader is { } header)
            text = string.Join("\n", header.Select(Center)) + "\n" + new string('=', 42) + "\n";
        if (tester?.ReceiptSnapshot is { } frozenReceipt)
            text = "TESZT — NEM ADÓÜGYI BIZONYLAT\n" + Center(frozenReceipt.LegalBusinessName) + "\n" + Center(frozenReceipt.StoreDisplayName) + "\n" + Center(frozenReceipt.Address) + "\n" + Center("Adószám: " + frozenReceipt.TaxNumber) + "\n" + new string('=', 42) + "\n";
        // The contract's receipt number wins, even when the sale has its own display id.
        text +=
            "BLOKK SZÁMA: " + (tester?.ReceiptNumber ?? sale.DisplayId) + "\n";
        if (tester is not null)
            text += $"Bizonylatazonosító: {tester.ReceiptId:D}\nMűveletazonosító: {tester.OperationId:D}\n";
        text += new string('-', 42) + "\n";
        text += "     KOSÁR TARTALMA\n";
        text += new string('-', 42) + "\n";
        if (tester is not null)
        {
            foreach (var line in tester.Lines)
            {
                text += line.DisplayName + "\n";
                text += "  EAN: " + line.Barcode + "\n";
                // The VAT rate is stored as a fraction and multiplied by 100. A rate of 0.27
                // prints "27%". A null rate prints an empty number before "%".
                text += AmountRow($"  {line.Quantity:0.######} x {line.AppliedUnitPriceBrutto:0.####} Ft", $"{line.MerchandiseTotal:0.####} Ft") +
                        "  ÁFA: " + (line.TaxRate * percentFactor)?.ToString("0.####") + "%\n";
                // The deposit fee is shown only for lines that carry a positive deposit quantity,
                // with its own subtotal computed as fee times quantity.
                if (line.DrsQuantity > 0)
                    text += $"  DRS: {line.DrsQuantity:0.######} x {line.DrsFee:0.####} Ft = {line.DrsFee * line.DrsQuantity:0.####} Ft\n";
            }
        }
        else foreach (var line in sale.Lines)
        {
            text += line.Name + "\n";
            // Deposit lines, blank codes and codes starting "OPEN:" print no EAN row.
            if (!line.IsDrs && !string.IsNullOrWhiteSpace(line.Ean) &&
                !line.Ean.StartsWith("OPEN:", StringComparison.Ordinal))
            {
                text += "  EAN: " + line.Ean + "\n";
            }
            // Derives the unit price from the total, so discounts are already included. A total of
            // 1500 at quantity 3 gives 500. A zero quantity falls back to DiscountedPrice to avoid
            // dividing by zero.
            var unitGross = line.EffectiveQuantity == 0 ? line.DiscountedPrice : line.Total / line.EffectiveQuantity;
            text += AmountRow($"  {line.EffectiveQuantity:0.######} x {unitGross:N0} Ft", $"{line.Total:N0} Ft");
            // Shows a fixed-price change that is not a percent discount. With an original price of
            // 400, quantity 3 and total 1050, it prints "Kedvezmény: -150 Ft". A raised price
            // prints a positive difference.
            if (line.ReceiptLineTotal.HasValue && !line.IsDrs && line.DiscountPercent == 0 &&
                line.Total != line.OriginalPrice * line.EffectiveQuantity)
            {
                text += $"  Eredeti ár: {line.OriginalPrice:N0} Ft/db\n" +
                        AmountRow("  Kedvezmény:", $"{line.Total - line.OriginalPrice * line.EffectiveQuantity:N0} Ft");
            }
            if (!line.IsDrs && line.DiscountPercent > 0)
            {
                text += $"  Eredeti ár: {line.OriginalPrice:N0} Ft/db\n" +
                        AmountRow($"  Kedvezmény (-{line.DiscountPercent:0.##}%):", $"{line.Total - line.OriginalPrice * line.Quantity:N0} Ft");
            }
            if (!string.IsNullOrWhiteSpace(line.Note))
                text += "  Megjegyzés: " + line.Note + "\n";
        }
        // Each contract total overrides the corresponding sum over the sale's lines. The fallback
        // sums split lines by IsDrs.
        var merchandiseTotal = tester?.MerchandisePayableTotal ?? sale.Lines.Where(x => !x.IsDrs).Sum(x => x.Total);
        var drsTotal = tester?.DrsTotal ?? sale.Lines.Where(x => x.IsDrs).Sum(x => x.Total);
        // In the contract branch, every line's Quantity counts as merchandise, and the deposit
        // count comes from DrsQuantity.
        var merchandiseQuantity = tester?.Lines.Sum(x => x.Quantity) ?? sale.Lines.Where(x => !x.IsDrs).Sum(x => x.EffectiveQuantity);
        var drsQuantity = tester?.Lines.Sum(x => x.DrsQuantity) ?? sale.Lines.Where(x => x.IsDrs).Sum(x => x.EffectiveQuantity);
        text += new string('-', 42) + "\n";
        text += AmountRow($"TERMÉKEK: {merchandiseQuantity:0.######} db", $"{merchandiseTotal:N0} Ft");
        text += AmountRow($"DRS: {drsQuantity:0.######} db", $"{drsTotal:N0} Ft");
        // A missing adjustment counts as 0.
        var adjustment = tester?.RoundingAdjustment ?? sale.RoundingAdjustment ?? 0;
        if (tester is null)
        {
            // Compares the line totals with the total before rounding. Merchandise 10000, deposit
            // 100, Total 9090 and adjustment -10 give 10100 - 9100 = 1000. This is printed only
            // when a cart percent is also set.
            var cartDiscount = merchandiseTotal + drsTotal - (sale.Total - adjustment);
            var originalMerchandise = sale.Lines.Where(line => !line.IsDrs).Sum(line => line.OriginalPrice * line.EffectiveQuantity);
            // Works like cartDiscount but starts from original prices. With originals of 11000 in
            // the example above it gives 2000, and it prints only when positive.
            var saleDiscount = originalMerchandise + drsTotal - (sale.Total - adjustment);
            if (cartDiscount != 0 && sale.CartDiscountPercent > 0)
                text += $"Kosárkedvezmény (-{sale.CartDiscountPercent:0.##}%): -{cartDiscount:N0} Ft\n";
            if (saleDiscount > 0)
                text += $"Eredeti összeg: {originalMerchandise + drsTotal:N0} Ft\nÖsszes kedvezmény: -{saleDiscount:N0} Ft\n";
        }
        // The custom format forces a sign: +2 prints "+2" and -3 prints "-3".
        if (adjustment != 0) text += $"Kerekítés: {adjustment:+0.##;-0.##;0} Ft\n";
        text += new string('=', 42) + "\n" + AmountRow("ÖSSZESEN:", $"{sale.Total:N0} Ft") + new string('=', 42) + "\n";
        text += "Fizetés: " + sale.PaymentMethod + "\n";
        // Both payment labels get the awaiting-payment line. The quoted parts of the format are
        // literal, so the label and the trailing newline appear only when a due date exists.
        if (sale.PaymentMethod is "Átutalás" or "TRANSFER")
            text += "FIZETÉSRE VÁR — ÁTUTALÁS\n" +
                    (sale.InvoiceDueOn?.ToString("'Fizetési határidő: 'yyyy.MM.dd.'\n'") ?? "");
        // Cash received and change are always printed with the default header. With a custom
        // header they are printed only when some cash was recorded.
        if (sale.PaymentMethod == "Készpénz" && (sale.ReceiptStoreHeader is null || sale.CashReceived > 0))
            text += $"Átvett készpénz: {sale.CashReceived:N0} Ft\nVisszajáró: {sale.Change:N0} Ft\n";
        // The contract's actor and frozen local time take precedence over the sale's.
        text += $"\nEladó: {tester?.Actor ?? sale.EmployeeName}\nIdőpont: {(tester?.ReceiptSnapshot?.LocalOccurrence ?? sale.CreatedAt):yyyy.MM.dd HH:mm:ss}\n";
        if (tester is null)
        {
            // A null footer falls back to the opening-hours text, while an empty string prints no
            // footer. The contract branch prints no footer at all.
            var receiptFooter = sale.ReceiptFooter ??
                                "Nyitvatartás\nH-P 07:00-19:00\nSzo 07:00-16:00  Vas 09:00-15:00";
            // Carriage returns are removed so that CRLF footers split into lines with no stray
            // "\r" in the centred output.
            if (receiptFooter.Length > 0)
                text += string.Join("\n", receiptFooter.Replace("\r", "").Split('\n').Select(Center)) + "\n\n";
        }
        text += Center("NEM ADÓÜGYI BIZONYLAT") + "\n" +
                Center("Powered by Jallavan");
        // Non-breaking and narrow no-break spaces, which culture-dependent number formats can
        // emit, are turned into plain spaces.
        return text.Replace("[[STORE_LOGO]]", "SAMPLE STORE")
                   .Replace('\u00A0', ' ')
                   .Replace('\u202F', ' ');
    }

    /// <summary>
    /// Refuses to run unless smoke mode is enabled. Otherwise it hands the sale to the QA session's
    /// own print path.
    /// </summary>
    public static bool Print(SaleRecord sale)
    {
        if (!Jallavan.M2.Smoke.Enabled)
            throw new InvalidOperationException("QA_ONLY");
        return Jallavan.QaCheckout.QaSession.Print(sale);
    }

    /// <summary>
    /// Returns false only when the user cancels the confirmation dialog. No queue, or any
    /// exception, sends the text to RawPrinter.PrintDefault instead.
    /// </summary>
    public static bool PrintText(string text, bool confirmPrinter = false)
    {
        Jallavan.M2.Smoke.DenySideEffect();
        // The placeholder is replaced here as well, because the text may not have come through
        // BuildText.
        text = text.Replace("[[STORE_LOGO]]", "SAMPLE STORE");
        try
        {
            using var server = new LocalPrintServer();
            var queue = SelectQaPrinter(server.GetPrintQueues().ToList());
            if (queue is null) return RawPrinter.PrintDefault(text);
            var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue };
            if (confirmPrinter && dialog.ShowDialog() != true) return false;
            // Uses the default 302 width and a fixed 4000 page height, unlike SubmitJalnoVexQa,
            // which estimates the height from the text.
            var document = CreateReceiptDocument(text, 4000);
            dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "Sample Store blokk"); return true;
        }
        catch { return RawPrinter.PrintDefault(text); }
    }

    /// <summary>
    /// Returns a name only when exactly one ready queue matches the receipt-printer name list. No
    /// match or several matches give null.
    /// </summary>
    internal static string? DetectQaPrinter()
    {
        using var server = new LocalPrintServer();
        using var queues = server.GetPrintQueues();
        var candidates = queues.Where(queue => IsReady(queue) && IsReceiptPrinter(queue)).ToArray();
        return candidates.Length == 1 ? candidates[0].Name : null;
    }

    /// <summary>
    /// Unlike PrintText, this method has no fallback and no catch, so printing exceptions reach the
    /// caller. Submitted means the document was handed to PrintDocument.
    /// </summary>
    internal static Jallavan.M2.ReceiptSubmission SubmitJalnoVexQa(string text)
    {
        Jallavan.M2.Smoke.RequireMode();
        using var server = new LocalPrintServer();
        using var queues = server.GetPrintQueues();
        var queue = SelectQaPrinter(queues);
        if (queue is null) return Jallavan.M2.ReceiptSubmission.Unavailable;
        // Copies is forced to 1, while the rest of the queue's user ticket is kept as configured.
        var ticket = queue.UserPrintTicket ?? new PrintTicket();
        ticket.CopyCount = 1;
        // QA uses no hard-coded XP-C260 assumptions: the user's visible configured ticket is authoritative.
        var dialog = new System.Windows.Controls.PrintDialog { PrintQueue = queue, PrintTicket = ticket };
        // Falls back to 302 when the ticket's width is missing or outside the accepted range.
        var mediaWidth = ReceiptMediaWidth(ticket) ?? 302;
        // Gives 24 units per 36 characters of each line, rounded up, plus 50, and scales up for
        // media narrower than 302. A 42-character line gives (42+35)/36 = 2 rows, or 48 at width
        // 302. At width 204 it gives about 71.
        var pageHeight = 50 + text.Split('\n').Sum(line => 24 * Math.Max(1, (line.Length + 35) / 36) * Math.Max(1d, 302 / mediaWidth));
        var document = CreateReceiptDocument(text, pageHeight, mediaWidth);
        Jallavan.M2.Smoke.Event("QA_PRINTER_SELECTED", new { name = queue.Name, mediaWidth });
        dialog.PrintDocument(((IDocumentPaginatorSource)document).DocumentPaginator, "JALLAVAN POS - NEM ADÓÜGYI BIZONYLAT");
        return Jallavan.M2.ReceiptSubmission.Submitted;
    }

    /// <summary>
    /// A configured printer name is strict: if that queue is missing or not ready, the result is
    /// null with no fallback. The dialog choice is remembered for later calls, but an automatic
    /// single-match choice is not.
    /// </summary>
    internal static PrintQueue? SelectQaPrinter(IEnumerable<PrintQueue> queues)
    {
        var ready = queues.ToArray();
        var configured = PosPreferences.Devices.Printer;
        if (!string.IsNullOrEmpty(configured))
            return ready.FirstOrDefault(q => q.Name == configured && IsReady(q));
        var readyQueues = ready.Where(IsReady).ToArray();
        // The name kept from an earlier dialog choice is used again only while that queue is
        // ready.
        var selected = readyQueues.FirstOrDefault(item => item.Name == selectedQaPrinter);
        if (selected is null)
        {
            var receipt = readyQueues.Where(IsReceiptPrinter).ToArray();
            if (receipt.Length == 1) selected = receipt[0];
            else if (readyQueues.Length == 0) return null;
            else
            {
                var dialog = new System.Windows.Controls.PrintDialog();
                // Cancel, no queue, or a chosen queue that is not ready all yield null.
                if (dialog.ShowDialog() != true || dialog.PrintQueue is not { } chosen || !IsReady(chosen)) return null;
                selected = chosen;
                selectedQaPrinter = chosen.Name;
            }
        }
        return selected;
    }

    internal static bool IsReady(PrintQueue queue)
    {
        try
        {
            // Refresh reloads the queue's status before the flags are read. A print-system failure
            // counts as not ready.
            queue.Refresh();
            return !queue.IsOffline && !queue.IsPaused && !queue.IsInError &&
                   !queue.IsOutOfPaper && !queue.IsPaperJammed && !queue.IsNotAvailable;
        }
        catch (PrintSystemException) { return false; }
    }

    /// <summary>
    /// Shared by every call for the process lifetime and set only by the dialog path in
    /// SelectQaPrinter.
    /// </summary>
    static string? selectedQaPrinter;

    /// <summary>
    /// Matched as case-insensitive substrings of queue names, so generic words in a name also
    /// qualify.
    /// </summary>
    static readonly string[] ReceiptPrinterNames =
    [
        "Xprinter", "XP-C260", "Birch", "TSP100", "TSP143", "Star Micronics",
        "Epson TM-", "Bixolon SRP", "Citizen CT-", "SNBC", "Rongta", "Receipt", "POS Printer"
    ];

    static double? ReceiptMediaWidth(PrintTicket? ticket)
    {
        var width = ticket?.PageMediaSize?.Width;
        // Ticket sizes are in 1/96-inch units, so 170–325 is roughly 45–86 mm and 302 is about 80
        // mm.
        return width is >= 170 and <= 325 ? width : null;
    }

    /// <summary>
    /// Each text line becomes one block. A few line kinds get special styling, and every other line
    /// is copied as plain small text.
    /// </summary>
    static FlowDocument CreateReceiptDocument(string text, double pageHeight, double pageWidth = 302)
    {
        const double pixelsPerCharacter = 20.74;
        // Subtracts the 8-unit padding on each side.
        var contentWidth = pageWidth - 16;
        // Caps the scale at 11. Width 302 gives min(11, 282/20.74 ≈ 13.6) = 11, and width 204
        // gives about 8.9.
        var lineScale = Math.Min(11, (pageWidth - 20) / pixelsPerCharacter);
        var document = new FlowDocument
        {
            FontFamily = new System.Windows.Media.FontFamily("Consolas"),
            FontSize = 11,
            PageWidth = pageWidth,
            PageHeight = pageHeight,
            PagePadding = new Thickness(8),
            ColumnWidth = contentWidth
        };
        // Marks the lines between the cart heading and the "TERMÉKEK:" summary line, so they get
        // bold, larger cart styling.
        var inCart = false;
        foreach (var rawLine in text.Split('\n'))
        {
            var trimmed = rawLine.Trim();
            if (trimmed == "SAMPLE STORE")
            {
                document.Blocks.Add(new Paragraph(new Run("SAMPLE STORE"))
                {
                    TextAlignment = TextAlignment.Center, FontSize = 20, FontWeight = FontWeights.Bold,
                    Margin = new Thickness(0, 2, 0, 7)
                });
                continue;
            }
            var isHeading = trimmed == "KOSÁR TARTALMA";
            if (isHeading) inCart = true;
            if (rawLine.StartsWith("TERMÉKEK:")) inCart = false;
            var isTotal = rawLine.StartsWith("TERMÉKEK:") || rawLine.StartsWith("DRS:");
            var isGrandTotal = rawLine.StartsWith("ÖSSZESEN:");
            // The length check keeps short runs of dashes, for example inside item names, from
            // counting as dividers.
            var isDivider = trimmed.Length > 10 && trimmed.All(c => c is '-' or '=');
            var isCartLine = inCart && !isHeading && !isDivider &&
                             !trimmed.TrimStart().StartsWith("EAN:") && !trimmed.TrimStart().StartsWith("Megjegyzés:");
            // Cart price rows begin with two spaces, so the indented "  DRS:" rows inside the cart
            // are not caught by the "DRS:" total check.
            var isFinancialLine = isGrandTotal || isTotal ||
                                  rawLine.StartsWith("  ") && rawLine.EndsWith(" Ft") &&
                                  (rawLine.Contains(" x ") || trimmed.StartsWith("Kedvezmény ("));
            var fontSize = isFinancialLine ? lineScale : isHeading ? 17 : isCartLine ? 12.5 : 11;
            // Only total rows that split into exactly two parts on runs of two or more spaces
            // become grids. AmountRow's minimum padding of 2 provides that split.
            if ((isTotal || isGrandTotal) && Regex.Split(rawLine, @" {2,}") is { Length: 2 } splitLine)
            {
                // The star label column and the auto amount column push the amount to the grid's
                // right edge, which is about 228 wide at scale 11.
                var amountGrid = new Grid { Width = pixelsPerCharacter * lineScale, HorizontalAlignment = HorizontalAlignment.Left };
                amountGrid.ColumnDefinitions.Add(new ColumnDefinition());
                amountGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
                // At scale 11, the grand total gets min(16, 15.95) = 15.95 and the other totals
                // get 14.
                var amountSize = Math.Min(isGrandTotal ? 16.0 : 14.0, lineScale * 1.45);
                var label = new TextBlock { Text = splitLine[0], FontSize = amountSize, FontWeight = FontWeights.Bold };
                var amount = new TextBlock
                {
                    Text = splitLine[1], FontSize = amountSize, FontWeight = FontWeights.Bold,
                    Margin = new Thickness(3, 0, 0, 0)
                };
                Grid.SetColumn(amount, 1);
                amountGrid.Children.Add(label);
                amountGrid.Children.Add(amount);
                document.Blocks.Add(new BlockUIContainer(amountGrid) { Margin = new Thickness(0, 2, 0, 2) });
                continue;
            }
            document.Blocks.Add(new Paragraph(new Run(rawLine))
            {
                Margin = new Thickness(0),
                LineHeight = isHeading || isGrandTotal ? 23 : isCartLine ? 18 : 15,
                FontWeight = isHeading || isTotal || isGrandTotal || isCartLine ? FontWeights.Bold : FontWeights.Normal,
                FontSize = fontSize
            });
        }
        return document;
    }

    /// <summary>
    /// Matches the queue name against every entry in ReceiptPrinterNames and ignores case.
    /// </summary>
    internal static bool IsReceiptPrinter(PrintQueue queue)
    {
        var name = queue.Name;
        return ReceiptPrinterNames.Any(model => name.Contains(model, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// In QA the receipt is shown to the operator instead of being printed, so delivery can be
    /// checked without a printer.
    /// </summary>
    internal static void MessageBoxBridge(string? receipt) =>
        MessageBox.Show(receipt ?? "", "QA PRÓBABIZONYLAT — NEM ADÓÜGYI BIZONYLAT", MessageBoxButton.OK, MessageBoxImage.None);
}
