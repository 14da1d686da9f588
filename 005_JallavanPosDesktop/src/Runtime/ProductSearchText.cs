using System.Globalization;
using System.Text;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Search text is compared without case and accents, so "udito" finds "ÜDÍTŐ".
/// </summary>
public static class ProductSearchText
{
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
    /// Text that a scanner could have produced: a supported barcode length of digits only.
    /// </summary>
    public static bool IsBarcodeCandidate(string? text) => ScannableCode.IsSupported(ScannableCode.Normalize(text));
}
