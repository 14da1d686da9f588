/*
 * Looks up a taxpayer through the agent. RequestXml checks the tax number and wraps its first
 * eight digits with the key, LookupAsync posts the request and caps the reply size, and Parse maps
 * the reply to a PosTaxpayerLookup. Parse prefers the HQ address, checks the returned id against
 * the requested number and rebuilds the full tax number from the VAT and county codes in the
 * reply.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Xml;
using System.Xml.Linq;
using Jallavan.Application;

namespace Jallavan.Infrastructure;

public static class SzamlaTaxpayerClient
{
    /// <summary>
    /// This client has its own 12-second timeout and also turns off redirects.
    /// </summary>
    static readonly HttpClient Client = new(new HttpClientHandler { AllowAutoRedirect = false }) { Timeout = TimeSpan.FromSeconds(12) };

    /// <summary>
    /// The Számla Agent address that every Szamla* client posts to: JALLAVAN_SZAMLA_AGENT_URL when set,
    /// otherwise szamlazz.hu's own.
    /// </summary>
    public static string AgentAddress => Environment.GetEnvironmentVariable("JALLAVAN_SZAMLA_AGENT_URL") is { Length: > 0 } address ? address : "https://www.szamlazz.hu/szamla/";
    public static string RequestXml(string tax, string key)
    {
        // Accepts eight digits alone or in 8-1-2 form, e.g. 12345678 or 12345678-2-42; only the
        // first eight digits are sent.
        if (!Regex.IsMatch(tax, "^[0-9]{8}(-[0-9]-[0-9]{2})?$"))
        {
            throw new ArgumentException("CUSTOMER_TAX_FORMAT");
        }

        XNamespace ns = "http://www.szamlazz.hu/xmltaxpayer";
        return new XDocument(new XDeclaration("1.0", "UTF-8", null), new XElement(ns + "xmltaxpayer",
            new XElement(ns + "beallitasok", new XElement(ns + "szamlaagentkulcs", key)),
            new XElement(ns + "torzsszam", tax[..8]))).ToString();
    }

    public static PosTaxpayerLookup Parse(string xml, string tax)
    {
        using var input = new StringReader(xml);
        using var reader = XmlReader.Create(input, new() { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null, MaxCharactersInDocument = 1_000_000 });
        var root = XDocument.Load(reader);
        if (ValueOf(root, "funcCode") != "OK" || ValueOf(root, "taxpayerValidity") != "true") throw new InvalidOperationException("TAXPAYER_NOT_VALID");
        // Falls back to the first address item of any type; if there is none, item is null and
        // every address field becomes "".
        var item = root.Descendants().FirstOrDefault(e => e.Name.LocalName == "taxpayerAddressItem" && ValueOf(e, "taxpayerAddressType") == "HQ")
            ?? root.Descendants().FirstOrDefault(e => e.Name.LocalName == "taxpayerAddressItem");
        var street = string.Join(" ", new[] { ValueOf(item, "streetName"), ValueOf(item, "publicPlaceCategory") }.Where(s => s.Length > 0));
        // Building, staircase, floor and door are joined with ", ", and blank parts are skipped.
        var extra = string.Join(", ", new[] { "building", "staircase", "floor", "door" }.Select(k => ValueOf(item, k)).Where(s => s.Length > 0));
        var id = ValueOf(root, "taxpayerId");
        // An absent id is accepted, and only a present but different id is rejected.
        if (id.Length > 0 && id != tax[..8]) throw new InvalidOperationException("TAXPAYER_ID_MISMATCH");
        var fullTax = tax; var vat = ValueOf(root, "vatCode"); var county = ValueOf(root, "countyCode");
        // A one-character VAT code and a two-character county code rebuild the number, e.g.
        // 12345678, 2 and 42 give 12345678-2-42; otherwise the requested number is kept unchanged.
        if (vat.Length == 1 && county.Length == 2) fullTax = tax[..8] + "-" + vat + "-" + county;
        return new PosTaxpayerLookup(ValueOf(root, "taxpayerName"), fullTax, ValueOf(item, "postalCode"), ValueOf(item, "city"), street, ValueOf(item, "number"), extra);
    }

    /// <summary>
    /// Returns the trimmed text of the first descendant with this local name, or "" when the node
    /// is null or the name is not found.
    /// </summary>
    internal static string ValueOf(XContainer? node, string name) => node?.Descendants().FirstOrDefault(e => e.Name.LocalName == name)?.Value.Trim() ?? "";

    public static async Task<PosTaxpayerLookup> LookupAsync(string tax, string key, CancellationToken ct)
    {
        // The trimmed number is used both for the request and for the id check in Parse.
        var xml = RequestXml(tax.Trim(), key);
        using var form = new MultipartFormDataContent();
        using var content = new StringContent(xml, Encoding.UTF8, "application/xml");
        form.Add(content, "action-szamla_agent_taxpayer", "taxpayer.xml");
        using var response = await Client.PostAsync(AgentAddress, form, ct);
        if (!response.IsSuccessStatusCode) throw new InvalidOperationException("TAXPAYER_SERVICE_UNAVAILABLE");
        var body = await response.Content.ReadAsStringAsync(ct);
        // This length cap matches the MaxCharactersInDocument limit that Parse applies.
        if (body.Length > 1_000_000) throw new InvalidOperationException("TAXPAYER_RESPONSE_INVALID");
        return Parse(body, tax.Trim());
    }
}
