/*
 * Removes a trailing "DRS" marker and a trailing size from a product name, but removes the size
 * only when it equals the given amount and unit, and scores what was removed. Normalize collapses
 * whitespace, strips DRS unless explicitDrs is false, then uses TryReadTerminalSize and Equivalent
 * to compare sizes after Canonical unit conversion.
 */
using System.Globalization;
using System.Text.RegularExpressions;

namespace Jallavan.Application;

public static class StructuredProductNameNormalizer
{
    public static StructuredProductName Normalize(string rawName, decimal? sourceAmount, string? sourceUnit, bool? explicitDrs)
    {
        // Collapses each run of whitespace into one space, so "Cola  0,5 l" becomes "Cola 0,5 l".
        var raw = string.Join(' ', rawName.Trim().Split((char[]?)null, StringSplitOptions.RemoveEmptyEntries));
        var name = raw;
        var usedDrs = explicitDrs;
        var extractedDrs = false;
        var drsMatch = TerminalDrs.Match(name);
        if (drsMatch.Success && explicitDrs != false)
        {
            usedDrs = true;
            name = name[..drsMatch.Index].TrimEnd();
            extractedDrs = true;
        }

        var extractedSize = false;
        // Sizes are compared after conversion, so a source of 500 ml matches a name ending in "0,5
        // l".
        if (sourceAmount.HasValue && !string.IsNullOrWhiteSpace(sourceUnit) && TryReadTerminalSize(name, out var nameAmount, out var nameUnit, out var sizeMatch) && Equivalent(sourceAmount.Value, sourceUnit, nameAmount, nameUnit))
        {
            name = name[..sizeMatch.Index].TrimEnd([' ', '-', ',', ';']);
            // A name that was nothing but a size counts as not extracted, so the
            // whitespace-collapsed name is kept.
            extractedSize = name.Length > 0;
        }

        // When removing DRS leaves nothing, the collapsed name is kept with the caller's
        // explicitDrs and zero confidence.
        if (!extractedSize && extractedDrs && name.Length == 0)
        {
            return new StructuredProductName(rawName, raw, sourceAmount, sourceUnit, explicitDrs, false, 0);
        }

        // Confidence is 1 when a size was removed, 0.9 for DRS alone, otherwise 0.
        return new StructuredProductName(rawName, (extractedSize || extractedDrs) ? name : raw, sourceAmount, sourceUnit, usedDrs, extractedSize || extractedDrs, extractedSize ? 1m : extractedDrs ? 0.9m : 0m);
    }

    internal static bool TryReadTerminalSize(string value, out decimal amount, out string unit, out Match match)
    {
        match = TerminalSize.Match(value);
        amount = 0m;
        unit = "";
        if (!match.Success)
        {
            return false;
        }
        unit = match.Groups["unit"].Value;
        // A comma decimal separator becomes a dot before invariant parsing.
        return decimal.TryParse(match.Groups["amount"].Value.Replace(',', '.'), NumberStyles.Number, CultureInfo.InvariantCulture, out amount);
    }

    internal static bool Equivalent(decimal leftAmount, string leftUnit, decimal rightAmount, string rightUnit)
    {
        var left = Canonical(leftAmount, leftUnit);
        var right = Canonical(rightAmount, rightUnit);
        return left.Unit == right.Unit && left.Amount == right.Amount;
    }

    private static (decimal Amount, string Unit) Canonical(decimal amount, string unit)
    {
        var normalized = unit.Trim().ToLowerInvariant();
        return normalized switch
        {
            "l" => (amount * 1000m, "ml"),
            "cl" => (amount * 10m, "ml"),
            "ml" => (amount, "ml"),
            "kg" => (amount * 1000m, "g"),
            "g" => (amount, "g"),
            "pcs" or "db" => (amount, "count"),
            _ => (amount, normalized)
        };
    }

    /// <summary>
    /// The lookbehind stops a size from starting inside a word or number, so "x5ml" does not match.
    /// </summary>
    private static readonly Regex TerminalSize = new(@"(?<![\p{L}\p{N}])(?<amount>\d+(?:[\.,]\d+)?)\s*(?<unit>ml|cl|l|kg|g|db|pcs)\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
    private static readonly Regex TerminalDrs = new(@"(?:^|\s)DRS\s*$", RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
}
