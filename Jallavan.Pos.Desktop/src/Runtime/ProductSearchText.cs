namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Search text is compared without case and accents, so "udito" finds "ÜDÍTŐ".
/// </summary>
public static class ProductSearchText
{
    public static string Normalize(string? text) => Jallavan.Infrastructure.ProductSearchText.Normalize(text);

    /// <summary>
    /// Text that a scanner could have produced: a supported barcode length of digits only.
    /// </summary>
    public static bool IsBarcodeCandidate(string? text) => ScannableCode.IsSupported(ScannableCode.Normalize(text));
}
