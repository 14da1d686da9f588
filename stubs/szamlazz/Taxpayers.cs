// Stand-in for the szamlazz.hu Számla Agent, not the real service: its taxpayer lookup. The real agent relays
// NAV's registry; this one answers from the data file it ships (taxpayers.json, or --taxpayers FILE), in the
// shape of NAV's QueryTaxpayerResponse. A base number (törzsszám) that the file lacks is not a valid taxpayer.
using System.Text.Json;
using System.Xml.Linq;

namespace Jallavan.Stubs.Szamlazz;

public sealed record TaxpayerAddress(string Type, string PostalCode, string City, string StreetName, string PublicPlaceCategory, string Number,
    string Building = "", string Staircase = "", string Floor = "", string Door = "");

public sealed record Taxpayer(string TaxpayerId, string VatCode, string CountyCode, string Name, bool Valid, TaxpayerAddress[] Addresses);

public sealed record TaxpayerFile(string About, Taxpayer[] Taxpayers);

public sealed class Taxpayers(IReadOnlyDictionary<string, Taxpayer> byId)
{
    static readonly XNamespace Api = "http://schemas.nav.gov.hu/OSA/3.0/api", Common = "http://schemas.nav.gov.hu/NTCA/1.0/common", Base = "http://schemas.nav.gov.hu/OSA/3.0/base";

    public static Taxpayers Load(string file) =>
        new((JsonSerializer.Deserialize<TaxpayerFile>(File.ReadAllText(file), new JsonSerializerOptions(JsonSerializerDefaults.Web))?.Taxpayers ?? []).ToDictionary(x => x.TaxpayerId, StringComparer.Ordinal));

    /// <summary>The registry entry of an 8-digit base number: name, tax number parts and addresses, or validity false.</summary>
    public XElement Answer(string baseNumber)
    {
        if (baseNumber.Length != 8 || !baseNumber.All(char.IsAsciiDigit)) throw new AgentException(57, "torzsszam must be 8 digits");
        var response = new XElement(Api + "QueryTaxpayerResponse", new XAttribute(XNamespace.Xmlns + "common", Common), new XAttribute(XNamespace.Xmlns + "base", Base),
            new XElement(Common + "result", new XElement(Common + "funcCode", "OK")));
        if (!byId.TryGetValue(baseNumber, out var taxpayer) || !taxpayer.Valid)
        {
            response.Add(new XElement(Api + "taxpayerValidity", "false"));
            return response;
        }
        response.Add(new XElement(Api + "taxpayerValidity", "true"), new XElement(Api + "taxpayerData",
            new XElement(Api + "taxpayerName", taxpayer.Name),
            new XElement(Api + "taxNumberDetail", new XElement(Base + "taxpayerId", taxpayer.TaxpayerId), new XElement(Base + "vatCode", taxpayer.VatCode), new XElement(Base + "countyCode", taxpayer.CountyCode)),
            new XElement(Api + "taxpayerAddressList", taxpayer.Addresses.Select(a => new XElement(Api + "taxpayerAddressItem",
                new XElement(Api + "taxpayerAddressType", a.Type),
                new XElement(Api + "taxpayerAddress", new XElement(Base + "countryCode", "HU"), new XElement(Base + "postalCode", a.PostalCode), new XElement(Base + "city", a.City),
                    new XElement(Base + "streetName", a.StreetName), new XElement(Base + "publicPlaceCategory", a.PublicPlaceCategory), new XElement(Base + "number", a.Number),
                    new[] { ("building", a.Building), ("staircase", a.Staircase), ("floor", a.Floor), ("door", a.Door) }.Where(x => x.Item2.Length > 0).Select(x => new XElement(Base + x.Item1, x.Item2))))))));
        return response;
    }
}
