/*
 * Builds product display names by adding an amount with its unit and a DRS marker to a name, but
 * only when the name does not already end with them. StructuredProductNameNormalizer reads any
 * size at the end of the name and decides whether it matches the given size.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Jallavan.Application;

public sealed record StructuredProductName(
    string RawSourceName,
    string BaseName,
    decimal? Amount,
    string? Unit,
    bool? DrsSuggested,
    bool StructuredSuffixRemoved,
    decimal Confidence);

public static class ProductDisplayNameFormatter
{
    public static string Format(string name, decimal? amount, string? unit, bool? drs)
    {
        // Whitespace runs collapse to single spaces first, so "  Cola   Zero " becomes "Cola Zero"
        // before the suffix checks run.
        var displayName = NormalizeWhitespace(name);
        if (amount is not null && !string.IsNullOrWhiteSpace(unit) && !ContainsEquivalentTerminalSize(displayName, amount.Value, unit))
        {
            displayName = $"{displayName} {AmountText(amount.Value)}{DisplayUnit(unit)}";
        }

        // The match ignores case and needs DRS as a separate final word, so "Cola drs" is left as
        // it is.
        if (drs == true && !Regex.IsMatch(displayName, @"(?:^|\s)DRS$", RegexOptions.IgnoreCase))
        {
            displayName = $"{displayName} DRS";
        }

        return displayName;
    }

    internal static string AmountText(decimal amount)
        => amount.ToString("0.######", CultureInfo.InvariantCulture);

    internal static string DisplayUnit(string unit)
        => unit.Trim().ToLowerInvariant();

    internal static bool ContainsEquivalentTerminalSize(string value, decimal amount, string unit)
    {
        // A trailing DRS is removed first so that "Cola 0.33l DRS" still counts as ending in a
        // size.
        var withoutDrs = Regex.Replace(value, @"\s+DRS$", "", RegexOptions.IgnoreCase).TrimEnd();

        return StructuredProductNameNormalizer.TryReadTerminalSize(
                withoutDrs,
                out var terminalAmount,
                out var terminalUnit,
                out _)
            && StructuredProductNameNormalizer.Equivalent(
                amount,
                unit,
                terminalAmount,
                terminalUnit);
    }

    private static string NormalizeWhitespace(string value)
        => string.Join(' ', value.Trim().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));
}
