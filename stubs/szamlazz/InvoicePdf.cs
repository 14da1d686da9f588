// Stand-in for the szamlazz.hu Számla Agent, not the real service: the PDF of an invoice, drawn with PDFsharp
// from the ledger's invoice (number, dates, buyer, lines, totals, payments). The fonts are the Segoe WP faces
// that the PDFsharp package ships, so no system font is needed.
using System.Globalization;
using PdfSharp.Drawing;
using PdfSharp.Fonts;
using PdfSharp.Pdf;

namespace Jallavan.Stubs.Szamlazz;

public static class InvoicePdf
{
    sealed class PackageFonts : IFontResolver
    {
        public FontResolverInfo ResolveTypeface(string familyName, bool bold, bool italic) => new(bold ? "bold" : "regular");
        public byte[] GetFont(string faceName) => faceName == "bold" ? PdfSharp.WPFonts.FontDataHelper.SegoeWPBold : PdfSharp.WPFonts.FontDataHelper.SegoeWP;
    }

    static readonly Lazy<bool> Fonts = new(() => { GlobalFontSettings.FontResolver = new PackageFonts(); return true; });

    public static byte[] Render(Invoice invoice, bool preview)
    {
        _ = Fonts.Value;
        var options = new XPdfFontOptions(PdfFontEncoding.Unicode);
        XFont Font(double size, bool bold = false) => new("Segoe WP", size, bold ? XFontStyleEx.Bold : XFontStyleEx.Regular, options);
        using var document = new PdfDocument();
        var title = preview ? "SZÁMLA ELŐNÉZET" : invoice.Cancellation ? "SZTORNÓ SZÁMLA" : "SZÁMLA";
        document.Info.Title = $"{title} {invoice.Number}";
        XGraphics? page = null;
        double y = 0;
        void NewPage()
        {
            page?.Dispose();
            page = XGraphics.FromPdfPage(document.AddPage());
            y = 40;
        }
        void Text(string text, double x, double size = 9, bool bold = false, XStringFormat? format = null) =>
            page!.DrawString(text, Font(size, bold), XBrushes.Black, x, y, format ?? XStringFormats.BaseLineLeft);
        void Row(double height) { y += height; if (y > 800) NewPage(); }
        string Money(decimal value) => value.ToString("#,0.##", CultureInfo.InvariantCulture).Replace(",", " ") + " " + invoice.Currency;

        NewPage();
        Text(title, 40, 16, true);
        Text(preview ? "nem kiállított számla" : invoice.Number, 555, 12, true, XStringFormats.BaseLineRight);
        Row(18);
        Text("Számlázz.hu Számla Agent stand-in — teszt számla, nem valós bizonylat", 40, 8);
        if (invoice.Cancels is not null) Text("Az érvénytelenített számla: " + invoice.Cancels, 555, 9, format: XStringFormats.BaseLineRight);
        Row(24);
        Text("Vevő", 40, 10, true);
        Text($"Kelt: {invoice.IssuedOn:yyyy-MM-dd}", 330);
        Row(13);
        Text(invoice.Buyer.Name, 40);
        Text($"Teljesítés: {invoice.FulfilledOn:yyyy-MM-dd}", 330);
        Row(13);
        Text($"{invoice.Buyer.PostalCode} {invoice.Buyer.City}", 40);
        Text($"Fizetési határidő: {invoice.DueOn:yyyy-MM-dd}", 330);
        Row(13);
        Text(invoice.Buyer.Address, 40);
        Text("Fizetési mód: " + invoice.PaymentMethod, 330);
        Row(13);
        if (invoice.Buyer.TaxNumber.Length > 0) Text("Adószám: " + invoice.Buyer.TaxNumber, 40);
        if (invoice.EmailSent) Text("E-mailben elküldve: " + invoice.Buyer.Email, 330);
        Row(24);
        double[] columns = [40, 270, 340, 375, 435, 495, 555];
        string[] heads = ["Megnevezés", "Menny.", "Egységár", "ÁFA", "Nettó", "ÁFA érték", "Bruttó"];
        for (var i = 0; i < heads.Length; i++) Text(heads[i], columns[i], 8, true, i == 0 ? null : XStringFormats.BaseLineRight);
        page!.DrawLine(XPens.Black, 40, y + 4, 555, y + 4);
        foreach (var line in invoice.Lines)
        {
            Row(14);
            var name = line.Name.Length > 48 ? line.Name[..47] + "…" : line.Name;
            string[] cells = [name, $"{line.Quantity.ToString("0.###", CultureInfo.InvariantCulture)} {line.Unit}", Money(line.NetUnitPrice),
                line.VatRate.All(char.IsAsciiDigit) ? line.VatRate + "%" : line.VatRate, Money(line.Net), Money(line.Vat), Money(line.Gross)];
            for (var i = 0; i < cells.Length; i++) Text(cells[i], columns[i], 8, format: i == 0 ? null : XStringFormats.BaseLineRight);
        }
        Row(8);
        page!.DrawLine(XPens.Black, 40, y, 555, y);
        Row(14);
        Text("Nettó összesen: " + Money(invoice.Net), 555, 9, format: XStringFormats.BaseLineRight);
        Row(13);
        Text("ÁFA összesen: " + Money(invoice.Vat), 555, 9, format: XStringFormats.BaseLineRight);
        Row(13);
        Text("Bruttó összesen: " + Money(invoice.Gross), 555, 10, true, XStringFormats.BaseLineRight);
        if (invoice.Correction != 0)
        {
            Row(13);
            Text($"Kerekítés: {Money(invoice.Correction)}   Fizetendő: {Money(invoice.Payable)}", 555, 9, format: XStringFormats.BaseLineRight);
        }
        foreach (var payment in invoice.Payments)
        {
            Row(13);
            Text($"Kifizetve {payment.PaidOn:yyyy-MM-dd}: {Money(payment.Amount)} ({payment.Title})", 40, 8);
        }
        foreach (var note in invoice.Note.Split('\n', StringSplitOptions.RemoveEmptyEntries))
        {
            Row(13);
            Text(note, 40, 8);
        }
        page!.Dispose();
        using var output = new MemoryStream();
        document.Save(output, false);
        return output.ToArray();
    }
}
