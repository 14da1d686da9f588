// Stand-in for the szamlazz.hu Számla Agent, not the real service: the HTTP side. One POST address takes a
// multipart form whose single XML file part is named after the action (action-xmlagentxmlfile,
// action-szamla_agent_st, action-szamla_agent_pdf, action-szamla_agent_xml, action-szamla_agent_kifiz,
// action-szamla_agent_taxpayer) and answers as the agent does: szlahu_* headers, an XML reply or a raw PDF.
// Errors carry szlahu_error_code: 3 no agent key, 7 no such invoice, 57 a request it cannot read,
// 259 a line whose net and VAT do not add up to its gross, 335 an invoice already cancelled, 338 an external id already used.
using System.Globalization;
using System.Net;
using System.Text;
using System.Xml.Linq;
using Microsoft.AspNetCore.Http.Features;

namespace Jallavan.Stubs.Szamlazz;

public static class SzamlaAgent
{
    static readonly XNamespace Reply = "http://www.szamlazz.hu/xmlszamlavalasz";

    public static WebApplication Build(string url, string taxpayerFile, params string[] liveKeys)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(url);
        builder.Logging.ClearProviders();
        var app = builder.Build();
        var ledger = new Ledger(liveKeys);
        var taxpayers = Taxpayers.Load(taxpayerFile);
        app.MapPost("/szamla/", (Func<HttpContext, Task<IResult>>)(http => HandleAsync(http, ledger, taxpayers)));
        return app;
    }

    /// <summary>The agent address of a started stand-in, e.g. http://127.0.0.1:5105/szamla/.</summary>
    public static string Address(WebApplication app) =>
        app.Services.GetRequiredService<Microsoft.AspNetCore.Hosting.Server.IServer>().Features.Get<Microsoft.AspNetCore.Hosting.Server.Features.IServerAddressesFeature>()!.Addresses.First().TrimEnd('/') + "/szamla/";

    static async Task<IResult> HandleAsync(HttpContext http, Ledger ledger, Taxpayers taxpayers)
    {
        if (!http.Request.HasFormContentType) return Error(http, 57, "multipart/form-data with one XML file is required");
        var form = await http.Request.ReadFormAsync();
        if (form.Files.Count != 1) return Error(http, 57, "exactly one XML file is required");
        var part = form.Files[0];
        XElement root;
        try { await using var stream = part.OpenReadStream(); root = XDocument.Load(stream).Root!; }
        catch (System.Xml.XmlException e) { return Error(http, 57, "XML: " + e.Message); }
        string Text(XContainer? node, params string[] path)
        {
            foreach (var name in path) node = node?.Elements().FirstOrDefault(x => x.Name.LocalName == name);
            return (node as XElement)?.Value.Trim() ?? "";
        }
        // The agent key names the account: each key has a ledger of its own.
        var key = part.Name == "action-szamla_agent_taxpayer" || part.Name == "action-xmlagentxmlfile" || part.Name == "action-szamla_agent_st" || part.Name == "action-szamla_agent_kifiz"
            ? Text(root, "beallitasok", "szamlaagentkulcs") : Text(root, "szamlaagentkulcs");
        if (key.Length == 0) return Error(http, 3, "agent key (szamlaagentkulcs) missing");
        try
        {
            switch (part.Name)
            {
                case "action-szamla_agent_taxpayer":
                    return Xml(taxpayers.Answer(Text(root, "torzsszam")));
                case "action-xmlagentxmlfile":
                {
                    var invoice = Ledger.Read(root);
                    if (Text(root, "fejlec", "elonezetpdf") == "true") return Results.File(InvoicePdf.Render(invoice, preview: true), "application/pdf");
                    ledger.Issue(key, invoice);
                    return Issued(http, root, invoice);
                }
                case "action-szamla_agent_st":
                {
                    var storno = ledger.Cancel(key, Text(root, "fejlec", "szamlaszam"), Text(root, "beallitasok", "szamlaKulsoAzon"), Ledger.Date(Text(root, "fejlec", "keltDatum")));
                    return Issued(http, root, storno);
                }
                case "action-szamla_agent_pdf":
                    return Issued(http, root, ledger.Find(key, Text(root, "szamlaszam"), Text(root, "szamlaKulsoAzon")));
                case "action-szamla_agent_xml":
                {
                    var invoice = ledger.Find(key, Text(root, "szamlaszam"), Text(root, "szamlaKulsoAzon"));
                    return Xml(Ledger.Describe(invoice, Text(root, "pdf") == "true"));
                }
                case "action-szamla_agent_kifiz":
                {
                    var settings = root.Elements().First(x => x.Name.LocalName == "beallitasok");
                    var payments = root.Elements().Where(x => x.Name.LocalName == "kifizetes").Select(x => new Payment(Ledger.Date(Text(x, "datum")), Text(x, "jogcim"), Ledger.Amount(Text(x, "osszeg")), Text(x, "leiras"))).ToArray();
                    var invoice = ledger.Pay(key, Text(settings, "szamlaszam"), Text(settings, "additiv") != "false", payments);
                    return Xml(new XElement(Reply + "xmlszamlavalasz", new XElement(Reply + "sikeres", "true"), new XElement(Reply + "szamlaszam", invoice.Number)));
                }
                default:
                    return Error(http, 57, "unknown action " + part.Name);
            }
        }
        catch (AgentException e) { return Error(http, e.Code, e.Message); }
        catch (Exception e) when (e is FormatException or InvalidOperationException or ArgumentException) { return Error(http, 57, e.Message); }
    }

    /// <summary>
    /// An issued, cancelling or found invoice: the szlahu_* headers, then with valaszVerzio 2 the XML reply
    /// holding the PDF in Base64, otherwise the PDF itself.
    /// </summary>
    static IResult Issued(HttpContext http, XElement request, Invoice invoice)
    {
        var headers = http.Response.Headers;
        headers["szlahu_szamlaszam"] = Uri.EscapeDataString(invoice.Number);
        headers["szlahu_nettovegosszeg"] = Ledger.Format(invoice.Net);
        headers["szlahu_bruttovegosszeg"] = Ledger.Format(invoice.Gross);
        headers["szlahu_kintlevoseg"] = Ledger.Format(invoice.Outstanding);
        var version = request.Descendants().FirstOrDefault(x => x.Name.LocalName == "valaszVerzio")?.Value;
        if (version != "2") return Results.File(invoice.Pdf, "application/pdf");
        return Xml(new XElement(Reply + "xmlszamlavalasz",
            new XElement(Reply + "sikeres", "true"),
            new XElement(Reply + "szamlaszam", invoice.Number),
            new XElement(Reply + "szamlanetto", Ledger.Format(invoice.Net)),
            new XElement(Reply + "szamlabrutto", Ledger.Format(invoice.Gross)),
            new XElement(Reply + "kintlevoseg", Ledger.Format(invoice.Outstanding)),
            new XElement(Reply + "pdf", Convert.ToBase64String(invoice.Pdf))));
    }

    static IResult Xml(XElement body) => Results.Text(new XDocument(new XDeclaration("1.0", "UTF-8", null), body).ToString(), "application/xml", Encoding.UTF8);

    static IResult Error(HttpContext http, int code, string message)
    {
        http.Response.Headers["szlahu_error_code"] = code.ToString(CultureInfo.InvariantCulture);
        http.Response.Headers["szlahu_error"] = WebUtility.UrlEncode(message);
        return Xml(new XElement(Reply + "xmlszamlavalasz", new XElement(Reply + "sikeres", "false"), new XElement(Reply + "hibakod", code), new XElement(Reply + "hibauzenet", message)));
    }
}

public sealed class AgentException(int code, string message) : Exception(message)
{
    public int Code { get; } = code;
}
