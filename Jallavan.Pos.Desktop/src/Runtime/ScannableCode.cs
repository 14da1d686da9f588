namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Barcode values as the local store, the central gateway and the product editor key them:
/// surrounding and embedded whitespace that scanners and typing add is dropped.
/// </summary>
public static class ScannableCode
{
    public static string Normalize(string? value) =>
        string.Concat((value ?? string.Empty).Where(c => !char.IsWhiteSpace(c)));

    /// <summary>
    /// EAN-8, UPC-A, EAN-13 and GTIN-14 lengths of plain digits are supported.
    /// </summary>
    public static bool IsSupported(string? value) =>
        value is { Length: 8 or 12 or 13 or 14 } && value.All(char.IsAsciiDigit);
}
