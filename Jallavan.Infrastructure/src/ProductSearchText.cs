using System.Globalization;
using System.Text;

namespace Jallavan.Infrastructure;

/// <summary>
/// Server-side search text rules: exact keys for barcodes, accent- and case-free text for names,
/// and the rank that orders hits.
/// </summary>
public static class ProductSearchText
{
    /// <summary>The query as a barcode or code is compared: trimmed, otherwise unchanged.</summary>
    public static string ExactKey(string? text) => (text ?? string.Empty).Trim();

    /// <summary>
    /// Lower case without accents and with single spaces, so "udito" finds "ÜDÍTŐ".
    /// </summary>
    public static string Normalize(string? text)
    {
        var decomposed = (text ?? string.Empty).Trim().ToLowerInvariant().Normalize(NormalizationForm.FormD);
        var result = new StringBuilder(decomposed.Length);
        var space = false;
        foreach (var c in decomposed)
        {
            if (CharUnicodeInfo.GetUnicodeCategory(c) == UnicodeCategory.NonSpacingMark) continue;
            if (char.IsWhiteSpace(c)) { space = true; continue; }
            if (space && result.Length > 0) result.Append(' ');
            space = false;
            result.Append(c);
        }
        return result.ToString().Normalize(NormalizationForm.FormC);
    }

    /// <summary>
    /// 0 for a hit on the scanned barcode itself, 1 for a name that starts with the query, 2 for
    /// any other hit; lower ranks first.
    /// </summary>
    public static int Rank(string exactKey, string displayName, string? matchedBarcode)
    {
        if (matchedBarcode is not null && matchedBarcode == exactKey) return 0;
        return Normalize(displayName).StartsWith(Normalize(exactKey), StringComparison.Ordinal) ? 1 : 2;
    }
}
