/*
 * Offers the webshop subcategories for a POS category: Choices reduces the name to a lookup key
 * with Key and reads it from a fixed table, and a blank or unknown category gives an empty array.
 */
using System.Globalization;
using System.Text;

namespace DorleNix;

/// <summary>
/// The webshop's subcategories offered under each POS category in the product editor. Category
/// names are compared without accents, case, spaces, a leading number or a trailing " [...]" tag.
/// </summary>
public static class WebshopTaxonomy
{
    /// <summary>
    /// Keys must already be in Key's form (lowercase, unaccented, letters and digits only, no
    /// leading digits) or they can never match; the arrays are handed out as they are, not copied.
    /// </summary>
    private static readonly Dictionary<string, string[]> Subcategories = new()
    {
        ["illatszer"] = ["Testápolás", "Hajápolás", "Szájápolás", "Parfümök"],
        ["vegyescikkek"] = ["Háztartás", "Tisztítószerek", "Papíráru"],
        ["alkohol"] = ["Sörök", "Borok", "Pezsgők", "Röviditalok"],
        ["edesseg"] = ["Csokoládék", "Cukorkák", "Kekszek", "Sós snackek"],
        ["kave"] = ["Szemes kávé", "Őrölt kávé", "Kapszulás kávé", "Tea"],
        ["udito"] = ["Szénsavas üdítők", "Szénsavmentes üdítők", "Gyümölcslevek", "Ásványvizek", "Energiaitalok"],
        ["energiaital"] = ["Energiaitalok"],
        ["elelmiszer"] = ["Tartós élelmiszer", "Konzervek", "Fűszerek", "Tészták"],
        ["hutostermekek"] = ["Tejtermékek", "Sajtok", "Felvágottak"],
        ["vitamin"] = ["Vitaminok", "Étrend-kiegészítők"]
    };

    public static string[] Choices(string? category)
    {
        if (string.IsNullOrWhiteSpace(category)) return [];
        return Subcategories.TryGetValue(Key(category), out var choices) ? choices : [];
    }

    /// <summary>
    /// Example: "01 Édesség [régi]" becomes "01 Édesség", FormD splits É into E plus an accent
    /// mark, the mark and the space are dropped, giving "01edesseg", and trimming the leading
    /// digits leaves "edesseg".
    /// </summary>
    private static string Key(string category) => new string(
        category.Split(" [", 2)[0].Normalize(NormalizationForm.FormD)
            .Where(c => CharUnicodeInfo.GetUnicodeCategory(c) != UnicodeCategory.NonSpacingMark && char.IsLetterOrDigit(c))
            .ToArray())
        .ToLowerInvariant().TrimStart("0123456789".ToCharArray());
}
