// Stand-in for the szamlazz.hu Számla Agent, not the real service: its invoice ledger. Each agent key is an
// account with its own invoices, numbered JLV-<year>-<n> in the order they are issued; an invoice is found by
// its number or by the external id (szamlaKulsoAzon) it was issued with. Totals come from the lines, a
// cancellation (sztornó) issues a negated copy under the next number, and payments are kept per invoice.
// An account is a test account unless its key is named live (--live-key): the XML of an invoice says <teszt>true</teszt>
// for a test account's invoice, false for a live one's.
using System.Globalization;
using System.Xml.Linq;

namespace Jallavan.Stubs.Szamlazz;

public sealed record Line(string Name, decimal Quantity, string Unit, decimal NetUnitPrice, string VatRate, decimal Net, decimal Vat, decimal Gross);

public sealed record Payment(DateOnly PaidOn, string Title, decimal Amount, string Description);

public sealed record Buyer(string Name, string PostalCode, string City, string Address, string TaxNumber, string Email);

public sealed class Invoice
{
    public string Number { get; set; } = "";
    public string ExternalId { get; init; } = "";
    public bool Cancellation { get; init; }
    public string? Cancels { get; init; }
    public string? CancelledBy { get; set; }
    public DateOnly IssuedOn { get; init; }
    public DateOnly FulfilledOn { get; init; }
    public DateOnly DueOn { get; init; }
    public string PaymentMethod { get; init; } = "";
    public string Currency { get; init; } = "HUF";
    public Buyer Buyer { get; init; } = new("", "", "", "", "", "");
    public Line[] Lines { get; init; } = [];
    public decimal Correction { get; init; }
    public string Note { get; init; } = "";
    public bool EmailSent { get; set; }
    public bool Test { get; set; } = true;
    public List<Payment> Payments { get; } = [];
    public byte[] Pdf { get; set; } = [];
    public decimal Net => Lines.Sum(x => x.Net);
    public decimal Vat => Lines.Sum(x => x.Vat);
    public decimal Gross => Lines.Sum(x => x.Gross);
    public decimal Payable => Gross + Correction;
    public decimal Outstanding => Math.Max(0, Payable - Payments.Sum(x => x.Amount));
}

public sealed class Ledger(IEnumerable<string> liveAccounts)
{
    readonly HashSet<string> live = new(liveAccounts, StringComparer.Ordinal);
    static readonly XNamespace Szamla = "http://www.szamlazz.hu/szamla";
    readonly Dictionary<string, List<Invoice>> accounts = new(StringComparer.Ordinal);

    /// <summary>An xmlszamla request as an invoice: header dates and payment, buyer, lines (checked) and note.</summary>
    public static Invoice Read(XElement root)
    {
        XElement? Section(string name) => root.Elements().FirstOrDefault(x => x.Name.LocalName == name);
        static string Text(XElement? node, string name) => node?.Elements().FirstOrDefault(x => x.Name.LocalName == name)?.Value.Trim() ?? "";
        var header = Section("fejlec");
        var buyer = Section("vevo");
        var lines = (Section("tetelek")?.Elements() ?? []).Select(x =>
        {
            var line = new Line(Text(x, "megnevezes"), Amount(Text(x, "mennyiseg")), Text(x, "mennyisegiEgyseg"), Amount(Text(x, "nettoEgysegar")), Text(x, "afakulcs"),
                Amount(Text(x, "nettoErtek")), Amount(Text(x, "afaErtek")), Amount(Text(x, "bruttoErtek")));
            if (line.Net + line.Vat != line.Gross) throw new AgentException(259, $"line '{line.Name}': net {line.Net} + VAT {line.Vat} is not gross {line.Gross}");
            return line;
        }).ToArray();
        if (lines.Length == 0) throw new AgentException(57, "the invoice has no lines (tetelek/tetel)");
        var issued = Date(Text(header, "keltDatum"));
        var invoice = new Invoice
        {
            ExternalId = Text(Section("beallitasok"), "szamlaKulsoAzon"),
            IssuedOn = issued,
            FulfilledOn = Text(header, "teljesitesDatum") is { Length: > 0 } f ? Date(f) : issued,
            DueOn = Text(header, "fizetesiHataridoDatum") is { Length: > 0 } d ? Date(d) : issued,
            PaymentMethod = Text(header, "fizmod"),
            Currency = Text(header, "penznem") is { Length: > 0 } c ? c : "HUF",
            Buyer = new(Text(buyer, "nev"), Text(buyer, "irsz"), Text(buyer, "telepules"), Text(buyer, "cim"), Text(buyer, "adoszam"), Text(buyer, "email")),
            Lines = lines,
            Correction = Text(header, "fizetendoKorrekcio") is { Length: > 0 } k ? Amount(k) : 0m,
            Note = Text(header, "megjegyzes"),
            EmailSent = Text(buyer, "sendEmail") == "true" && Text(buyer, "email").Length > 0,
        };
        // A paid invoice (fizetve) is settled on its issue day by its own payment method.
        if (Text(header, "fizetve") == "true") invoice.Payments.Add(new(issued, invoice.PaymentMethod, invoice.Payable, ""));
        return invoice;
    }

    /// <summary>Numbers the invoice, renders its PDF and keeps it in the account of the key.</summary>
    public void Issue(string key, Invoice invoice)
    {
        lock (accounts)
        {
            var account = Account(key);
            if (invoice.ExternalId.Length > 0 && account.Any(x => x.ExternalId == invoice.ExternalId))
                throw new AgentException(338, "szamlaKulsoAzon already used: " + invoice.ExternalId);
            invoice.Test = !live.Contains(key);
            invoice.Number = $"JLV-{invoice.IssuedOn.Year}-{account.Count(x => x.IssuedOn.Year == invoice.IssuedOn.Year) + 1}";
            invoice.Pdf = InvoicePdf.Render(invoice, preview: false);
            account.Add(invoice);
        }
    }

    /// <summary>A cancelling invoice (sztornó) of the numbered invoice: every line negated, issued on the given day.</summary>
    public Invoice Cancel(string key, string number, string externalId, DateOnly issuedOn)
    {
        lock (accounts)
        {
            var original = Find(key, number, "");
            if (original.Cancellation || original.CancelledBy is not null) throw new AgentException(335, $"invoice {number} is already cancelled or is a cancellation");
            var storno = new Invoice
            {
                ExternalId = externalId, Cancellation = true, Cancels = original.Number, IssuedOn = issuedOn, FulfilledOn = original.FulfilledOn, DueOn = issuedOn,
                PaymentMethod = original.PaymentMethod, Currency = original.Currency, Buyer = original.Buyer, Correction = -original.Correction,
                Lines = [.. original.Lines.Select(x => x with { Quantity = -x.Quantity, Net = -x.Net, Vat = -x.Vat, Gross = -x.Gross })],
                Note = "Sztornó: " + original.Number,
            };
            Issue(key, storno);
            original.CancelledBy = storno.Number;
            return storno;
        }
    }

    /// <summary>The invoice of the account by number, else by external id; none is error 7.</summary>
    public Invoice Find(string key, string number, string externalId)
    {
        lock (accounts)
            return Account(key).FirstOrDefault(x => number.Length > 0 ? x.Number == number : externalId.Length > 0 && x.ExternalId == externalId)
                ?? throw new AgentException(7, $"no invoice {(number.Length > 0 ? number : externalId)} in this account");
    }

    /// <summary>Adds the payments to the invoice, or replaces its payments when not additive.</summary>
    public Invoice Pay(string key, string number, bool additive, Payment[] payments)
    {
        lock (accounts)
        {
            var invoice = Find(key, number, "");
            if (payments.Length == 0 || payments.Any(x => x.Amount == 0)) throw new AgentException(57, "a payment (kifizetes) needs a non-zero amount");
            if (!additive) invoice.Payments.Clear();
            invoice.Payments.AddRange(payments);
            return invoice;
        }
    }

    /// <summary>The invoice as the agent's szamla XML (action-szamla_agent_xml): header, totals, lines and payments.</summary>
    public static XElement Describe(Invoice invoice, bool withPdf)
    {
        XElement E(string name, params object[] content) => new(Szamla + name, content);
        var xml = E("szamla",
            E("alap", E("szamlaszam", invoice.Number), E("tipus", invoice.Cancellation ? "SS" : "SZ"), E("kelt", invoice.IssuedOn.ToString("yyyy-MM-dd")),
                E("telj", invoice.FulfilledOn.ToString("yyyy-MM-dd")), E("hatarido", invoice.DueOn.ToString("yyyy-MM-dd")), E("fizmod", invoice.PaymentMethod),
                E("devizanem", invoice.Currency), E("teszt", invoice.Test ? "true" : "false"), E("szamlaKulsoAzon", invoice.ExternalId), E("sztornozott", invoice.CancelledBy ?? "")),
            E("vevo", E("nev", invoice.Buyer.Name), E("irsz", invoice.Buyer.PostalCode), E("telepules", invoice.Buyer.City), E("cim", invoice.Buyer.Address), E("adoszam", invoice.Buyer.TaxNumber)),
            E("osszegek", E("totalossz", E("netto", Format(invoice.Net)), E("afa", Format(invoice.Vat)), E("brutto", Format(invoice.Gross)))),
            E("tetelek", invoice.Lines.Select(x => E("tetel", E("nev", x.Name), E("mennyiseg", Format(x.Quantity)), E("mennyisegiegyseg", x.Unit),
                E("nettoegysegar", Format(x.NetUnitPrice)), E("afakulcs", x.VatRate), E("netto", Format(x.Net)), E("afa", Format(x.Vat)), E("brutto", Format(x.Gross))))),
            E("kifizetesek", invoice.Payments.Select(x => E("kifizetes", E("datum", x.PaidOn.ToString("yyyy-MM-dd")), E("jogcim", x.Title), E("osszeg", Format(x.Amount)), E("leiras", x.Description)))));
        if (withPdf) xml.Add(E("pdf", Convert.ToBase64String(invoice.Pdf)));
        return xml;
    }

    List<Invoice> Account(string key) => accounts.TryGetValue(key, out var list) ? list : accounts[key] = [];

    public static decimal Amount(string text) => decimal.TryParse(text, NumberStyles.Number, CultureInfo.InvariantCulture, out var value) ? value : throw new AgentException(57, $"'{text}' is not an amount");
    public static DateOnly Date(string text) => DateOnly.TryParseExact(text, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var value) ? value : throw new AgentException(57, $"'{text}' is not a yyyy-MM-dd date");
    public static string Format(decimal value) => value.ToString("0.##", CultureInfo.InvariantCulture);
}
