/*
 * Turns a point-of-sale sale into a provider invoice XML in preview mode, sends it to the agent
 * endpoint and returns the rendered PDF. Build checks payment, due date, currency, line count and
 * totals, writes the settings, header, seller, buyer and item sections, then runs Guard on the
 * serialized bytes before returning them. The transport runs Guard again on whatever bytes it
 * receives, so XML without the preview flag, the fixed template or a disabled e-mail send is
 * refused before any network call. ReadPdf accepts either a raw PDF body or an XML reply that
 * carries a Base64 PDF.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

/// Official Szamlazz XML invoice with provider preview mode. The request is
/// guarded locally before leaving the application, so no fiscal payload is sent.
public static class SzamlaInvoicePreview
{
    public static byte[] Build(InvoicePreviewSource source, PosCustomer customer, string key, DateOnly today)
    {
        // Transfer needs a due date no earlier than the sale date and zero rounding, while cash
        // and card must have no due date; any other payment code fails with the same error.
        if (source.Payment is not ("CASH" or "CARD" or "TRANSFER")
            || source.Payment == "TRANSFER" && (source.DueOn is not { } due || due < source.SoldOn || source.Rounding != 0)
            || source.Payment != "TRANSFER" && source.DueOn is not null) throw new InvalidOperationException("INVOICE_TRANSFER_DUE_DATE_INVALID");
        customer.Validate();
        if (source.Currency != "HUF" || source.Lines.Length is < 1 or > 400
            || source.Lines.Sum(static x => x.Gross) + source.Rounding != source.Total) throw new InvalidOperationException("INVOICE_TOTAL_MISMATCH");
        XNamespace ns = "http://www.szamlazz.hu/xmlszamla";
        var root = new XElement(ns + "xmlszamla");
        // Each section is appended directly under root, so sections appear in the order they are
        // created.
        XElement Section(string name) { var x = new XElement(ns + name); root.Add(x); return x; }
        void Field(XElement parent, string name, object value)
        {
            // Decimals are written in invariant culture with trailing zeros dropped and up to 14
            // fractional digits, e.g. 12.50m becomes "12.5"; other values go to XElement
            // unchanged.
            var normalized = value is decimal d ? d.ToString("0.##############", CultureInfo.InvariantCulture) : value;
            parent.Add(new XElement(ns + name, normalized));
        }
        var settings = Section("beallitasok");
        Field(settings, "szamlaagentkulcs", key);
        Field(settings, "eszamla", "false");
        Field(settings, "szamlaLetoltes", "true");
        Field(settings, "valaszVerzio", "2");
        var header = Section("fejlec");
        Field(header, "keltDatum", today.ToString("yyyy-MM-dd"));
        Field(header, "teljesitesDatum", source.SoldOn.ToString("yyyy-MM-dd"));
        // For cash and card, DueOn is null, so the sale date is written as the due date.
        Field(header, "fizetesiHataridoDatum", (source.DueOn ?? source.SoldOn).ToString("yyyy-MM-dd"));
        Field(header, "fizmod", source.Payment == "TRANSFER" ? "Átutalás" : source.Payment == "CARD" ? "Bankkártya" : "Készpénz");
        Field(header, "penznem", "HUF");
        Field(header, "szamlaNyelve", "hu");
        Field(header, "megjegyzes", "JALLAVAN ELŐNÉZET - NEM KIÁLLÍTOTT SZÁMLA. POS: " + source.Reference);
        Field(header, "dijbekero", "false");
        Field(header, "szallitolevel", "false");
        Field(header, "fizetendoKorrekcio", source.Rounding);
        // Only transfer sales are marked unpaid.
        Field(header, "fizetve", source.Payment == "TRANSFER" ? "false" : "true");
        Field(header, "szamlaSablon", "Szla8cm");
        // Guard requires exactly this preview flag and the template value above.
        Field(header, "elonezetpdf", "true");
        Section("elado");
        var buyer = Section("vevo");
        Field(buyer, "nev", customer.Name);
        Field(buyer, "orszag", "Magyarország");
        Field(buyer, "irsz", customer.PostalCode);
        Field(buyer, "telepules", customer.City);
        // Blank address parts are skipped, so the joined street never has doubled or trailing
        // spaces.
        Field(buyer, "cim", string.Join(' ', new[] { customer.Street, customer.HouseNumber, customer.AddressExtra }.Where(static x => !string.IsNullOrWhiteSpace(x))));
        // Guard rejects any non-blank email element anywhere in the document.
        Field(buyer, "email", "");
        Field(buyer, "sendEmail", "false");
        Field(buyer, "adoalany", customer.IsCompany ? "1" : "-1");
        if (customer.IsCompany) Field(buyer, "adoszam", customer.TaxNumber);
        var items = Section("tetelek");
        decimal itemTotal = 0;
        foreach (var line in source.Lines)
        {
            // Zero-quantity lines are skipped only when their gross is also zero; otherwise the
            // unit price below would divide by zero.
            if (line.Quantity == 0)
            {
                if (line.Gross != 0) throw new InvalidOperationException("INVOICE_LINE_INVALID");
                continue;
            }
            // A non-DRS line needs a VAT rate stored as a fraction from 0 to 1; DRS lines use rate
            // 0.
            if (!line.Drs && line.TaxRate is not (>= 0 and <= 1)) throw new InvalidOperationException("INVOICE_VAT_SNAPSHOT_REQUIRED");
            var rate = line.Drs ? 0 : line.TaxRate!.Value;
            var gross = decimal.Round(line.Gross, 2, MidpointRounding.AwayFromZero);
            // Net is derived from the rounded gross and VAT is the remainder, so net plus VAT
            // always equals gross, e.g. gross 1270 at 0.27 gives net 1000.00 and VAT 270.00.
            var net = decimal.Round(gross / (1 + rate), 2, MidpointRounding.AwayFromZero);
            var vat = gross - net;
            itemTotal += gross;
            var item = new XElement(ns + "tetel");
            items.Add(item);
            Field(item, "megnevezes", line.Name);
            Field(item, "mennyiseg", line.Quantity);
            Field(item, "mennyisegiEgyseg", line.Unit);
            // Net 1000 over quantity 3 gives a unit price of 333.33333333333333, rounded to 14
            // places.
            Field(item, "nettoEgysegar", decimal.Round(net / line.Quantity, 14));
            // The fraction becomes a percentage string, e.g. 0.27 becomes "27" and 0.05 becomes
            // "5".
            Field(item, "afakulcs", line.Drs ? "ATK" : (rate * 100).ToString("0.######", CultureInfo.InvariantCulture));
            Field(item, "nettoErtek", net);
            Field(item, "afaErtek", vat);
            Field(item, "bruttoErtek", gross);
        }
        // Totals are checked again with grosses rounded to two places, so sub-cent lines can fail
        // here after passing the first check, e.g. grosses 0.005 and 0.005 total 0.01 but round to
        // 0.02; the check also fails when every line was skipped.
        if (!items.HasElements || itemTotal + source.Rounding != source.Total) throw new InvalidOperationException("INVOICE_TOTAL_MISMATCH");
        var xml = Encoding.UTF8.GetBytes(new XDocument(new XDeclaration("1.0", "utf-8", null), root).ToString());
        // Guarding the exact bytes that are returned means callers only ever receive XML that
        // passes the preview check.
        Guard(xml);
        return xml;
    }

    public static void Guard(byte[] xml)
    {
        using var stream = new MemoryStream(xml);
        // A DTD makes the read throw, and no external resources are resolved.
        using var reader = XmlReader.Create(stream, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null });
        var document = XDocument.Load(reader);
        var root = document.Root!;
        XNamespace ns = "http://www.szamlazz.hu/xmlszamla";
        // Requires one header with exactly one preview flag set to "true", the fixed template, a
        // buyer sendEmail of "false" and no non-blank email element; a missing buyer section also
        // fails.
        if (root.Name != ns + "xmlszamla" || root.Elements(ns + "fejlec").Count() != 1
            || root.Element(ns + "fejlec")!.Elements(ns + "elonezetpdf").Count() != 1
            || root.Element(ns + "fejlec")?.Element(ns + "elonezetpdf")?.Value != "true"
            || root.Element(ns + "fejlec")?.Element(ns + "szamlaSablon")?.Value != "Szla8cm"
            || root.Element(ns + "vevo")?.Element(ns + "sendEmail")?.Value != "false"
            || root.Descendants(ns + "email").Any(static x => !string.IsNullOrWhiteSpace(x.Value))) throw new InvalidOperationException("INVOICE_PREVIEW_ONLY_GUARD");
    }

    public static byte[] ReadPdf(byte[] bytes)
    {
        // The size cap is applied before any parsing.
        if (bytes.Length > 20_000_000) throw new InvalidOperationException("INVOICE_PDF_TOO_LARGE");
        if (bytes.AsSpan().StartsWith("%PDF-"u8)) return bytes;
        using var xml = new MemoryStream(bytes);
        using var reader = XmlReader.Create(xml, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 20_000_000 });
        var root = XDocument.Load(reader);
        // Matches by local name in any namespace, takes the first match in document order and
        // returns "" when none is found.
        string Value(string name) => root.Descendants().FirstOrDefault(x => x.Name.LocalName == name)?.Value ?? "";
        // Any success value other than "true" throws, with the error code appended when it parses
        // as an integer and UNKNOWN otherwise.
        if (Value("sikeres") != "true") throw new InvalidOperationException("INVOICE_PROVIDER_ERROR_" + (int.TryParse(Value("hibakod"), out var code) ? code.ToString() : "UNKNOWN"));
        var pdf = Convert.FromBase64String(Value("pdf"));
        // A missing pdf element decodes to an empty array and fails here.
        if (!pdf.AsSpan().StartsWith("%PDF-"u8)) throw new InvalidOperationException("INVOICE_PDF_INVALID");
        return pdf;
    }
}

/// <summary>
/// Posts guarded preview XML as a multipart file upload and reduces the reply to PDF bytes through
/// ReadPdf.
/// </summary>
public sealed class SzamlaInvoicePreviewTransport : IInvoicePreviewTransport
{
    /// <summary>
    /// One client is shared by every call, with redirects turned off and a 35-second timeout.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(35) };
    public async Task<byte[]> RenderAsync(byte[] xml, CancellationToken ct)
    {
        // Guard runs again here because this method can be given bytes that did not come from
        // Build.
        SzamlaInvoicePreview.Guard(xml);
        using var form = new MultipartFormDataContent();
        using var part = new ByteArrayContent(xml);
        part.Headers.ContentType = new MediaTypeHeaderValue("application/xml");
        form.Add(part, "action-xmlagentxmlfile", "preview.xml");
        using var response = await Client.PostAsync(SzamlaTaxpayerClient.AgentAddress, form, ct);
        // The provider's error-code header is checked before the status code, so it raises a
        // provider error even on a success status.
        if (response.Headers.TryGetValues("szlahu_error_code", out var codes)) throw new InvalidOperationException("INVOICE_PROVIDER_ERROR_" + (int.TryParse(codes.FirstOrDefault(), out var code) ? code.ToString() : "UNKNOWN"));
        // Any other non-success status throws HttpRequestException.
        response.EnsureSuccessStatusCode();
        return SzamlaInvoicePreview.ReadPdf(await response.Content.ReadAsByteArrayAsync(ct));
    }
}
