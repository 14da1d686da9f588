/*
 * Turns a JSON seed payload into a catalog seed plan: the embedded semicolon-separated text in its
 * "csv" property is split into rows, validated row by row, normalized, hashed and grouped into
 * deduplicated candidates. Side sections of the same JSON (groups, recycleFees, nArticles and a
 * fixed list of optional sections) add classifications, VAT rates, DRS hints and counts for the
 * profile. Parse runs everything in one pass and returns the candidates, the rejected rows and a
 * dry-run report of counters. Record hashes depend on NormalizeForComparison, so changing that
 * normalization changes how rows merge.
 */
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

public static class CatalogSeedParser
{
    /// <summary>
    /// Returned in every plan and usable as the parser-version input of ComputeBatchKey, so the
    /// batch key for the same payload and source code changes when this value changes.
    /// </summary>
    public const string Version = "embedded-semicolon-json-v1";

    public static CatalogSeedPlan Parse(string datasetReference, byte[] sourceBytes, string sourceCode = "JALNOVEX_SEED")
    {
        // The hash covers the raw input bytes before any parsing, so byte-level differences such
        // as whitespace or key order give a different payload hash.
        var payloadHash = Convert.ToHexString(SHA256.HashData(sourceBytes));
        using var document = JsonDocument.Parse(sourceBytes);
        if (!document.RootElement.TryGetProperty("csv", out var csvElement) || csvElement.ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Source JSON must contain an embedded CSV string.");
        }

        var profile = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        // For each listed section that is present and non-empty, the profile records its size:
        // element count for arrays, property count for objects, and 1 for a scalar.
        foreach (var sidecar in new[]
        {
            "inPrices", "secondaryPrices", "secondaryNames", "lastPriceUpdates",
            "sales", "stock", "suppliers", "promotions", "webshop"
        })
        {
            if (document.RootElement.TryGetProperty(sidecar, out var value) && HasData(value))
            {
                profile[sidecar] = DataCount(value);
            }
        }

        var classifications = ReadClassifications(document.RootElement);
        var vatRates = ReadVatRates(document.RootElement);
        var explicitDrs = ReadExplicitDrs(document.RootElement);

        var rows = ParseDelimited(csvElement.GetString() ?? "");
        if (rows.Count == 0)
        {
            throw new InvalidDataException("Embedded CSV is empty.");
        }

        // Headers are trimmed, lowercased and have spaces replaced by underscores, so "Age
        // Restricted" matches the "age_restricted" lookup below.
        var headers = rows[0].Select(NormalizeHeader).ToArray();
        var required = new[] { "ean", "name", "amount", "unit" };
        if (required.Any(x => !headers.Contains(x, StringComparer.OrdinalIgnoreCase)))
        {
            throw new InvalidDataException("Required source columns are missing.");
        }

        if (headers.Contains("price", StringComparer.OrdinalIgnoreCase))
        {
            // Counts data rows whose price cell is non-blank, skipping rows too short to have a
            // price cell.
            profile["price"] = rows.Skip(1).Count(x => x.Count > Array.IndexOf(headers, "price") && x[Array.IndexOf(headers, "price")].Trim().Length > 0);
        }

        var accepted = new List<CatalogSeedRow>();
        var rejected = new List<CatalogRejectedRow>();
        var lengths = new Dictionary<int, int>();
        int blank = 0, missingName = 0, missingAmount = 0, missingUnit = 0, placeholder = 0;
        int whitespace = 0, leadingZeros = 0, nonNumeric = 0;
        int brand = 0, manufacturer = 0, drsAvailable = 0, ageAvailable = 0;

        for (var r = 1; r < rows.Count; r++)
        {
            // A 1-based row number with the header as row 1; blank lines dropped by ParseDelimited
            // are not counted, so it can differ from the physical line number.
            var sourceRow = r + 1;
            var values = rows[r];
            if (values.Count != headers.Length)
            {
                rejected.Add(new(sourceRow, "MALFORMED_COLUMNS", $"Expected {headers.Length}, got {values.Count}.", "", ""));
                continue;
            }

            // The header-to-value map is built with ToDictionary, which throws if two headers are
            // equal after normalization.
            var row = headers.Select((h, i) => (h, values[i])).ToDictionary(x => x.h, x => x.Item2, StringComparer.OrdinalIgnoreCase);
            var rawEan = Get(row, "ean");
            var rawName = Get(row, "name");
            var rawAmount = Get(row, "amount");
            var rawUnit = Get(row, "unit");
            var ean = rawEan.Trim();
            var name = NormalizeWhitespace(rawName);
            var unit = NormalizeWhitespace(rawUnit).ToLowerInvariant();
            // The unit is lowercased before this comparison, so "KG" counts here even when it has
            // no extra spaces; each row adds at most one from this line.
            if (ean != rawEan || name != rawName || unit != rawUnit) whitespace++;

            // Checks run in a fixed order and the first failure wins, so a row missing both amount
            // and unit counts only as MISSING_AMOUNT.
            if (ean.Length == 0) { blank++; rejected.Add(new(sourceRow, "BLANK_BARCODE", "Barcode is blank.", rawEan, rawName)); continue; }
            // Length, leading-zero and non-numeric statistics are gathered before the later
            // checks, so they include rows that are rejected afterwards.
            lengths[ean.Length] = lengths.GetValueOrDefault(ean.Length) + 1;
            // A single "0" is not counted, because only barcodes longer than one character
            // qualify.
            if (ean.Length > 1 && ean[0] == '0') leadingZeros++;
            if (ean.Any(c => !char.IsDigit(c))) nonNumeric++;
            if (name.Length == 0) { missingName++; rejected.Add(new(sourceRow, "MISSING_NAME", "Product name is missing.", rawEan, rawName)); continue; }
            if (rawAmount.Trim().Length == 0) { missingAmount++; rejected.Add(new(sourceRow, "MISSING_AMOUNT", "Amount is missing.", rawEan, rawName)); continue; }
            // The amount must be a positive invariant decimal with no more than 6 decimal places.
            // For example "1.5" and "0.000001" pass, but "1,5" fails because no group separator
            // is allowed, and "0.0000001" fails the rounding check.
            if (!decimal.TryParse(rawAmount.Trim(), NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture, out var amount) || amount <= 0 || decimal.Round(amount, 6) != amount)
            { rejected.Add(new(sourceRow, "INVALID_AMOUNT", "Amount is not a positive invariant decimal with at most 6 decimals.", rawEan, rawName)); continue; }
            if (unit.Length == 0) { missingUnit++; rejected.Add(new(sourceRow, "MISSING_UNIT", "Unit is missing.", rawEan, rawName)); continue; }
            // The placeholder check runs on the whitespace-normalized name, ignores case and also
            // rejects any one-character name, so " N/A " is rejected.
            if (PlaceholderNames.Contains(name) || name.Length <= 1) { placeholder++; rejected.Add(new(sourceRow, "PLACEHOLDER_NAME", "Obvious placeholder name is excluded from trusted seed suggestions.", rawEan, rawName)); continue; }

            var downstreamBrand = OptionalNormalized(Get(row, "brand"));
            var downstreamManufacturer = OptionalNormalized(Get(row, "manufacturer"));
            // The DRS value has three levels of precedence. A "drs" column with a yes or no value
            // overrides the recycleFees lookup, and the result of StructuredProductNameNormalizer
            // overrides both.
            var drs = explicitDrs.GetValueOrDefault(ean);
            // An unrecognized drs value makes ParseBoolean return null, so the recycleFees result
            // is kept instead of being cleared.
            if (row.TryGetValue("drs", out var drsText)) drs = ParseBoolean(drsText) ?? drs;
            bool? age = null;
            if (row.TryGetValue("age_restricted", out var ageText)) age = ParseBoolean(ageText);
            var structured = StructuredProductNameNormalizer.Normalize(name, amount, unit, drs);
            name = structured.BaseName;
            drs = structured.DrsSuggested;
            // This reuses the whitespace counter, so one row can add to it twice: once above and
            // once here.
            if (structured.StructuredSuffixRemoved) whitespace++;
            if (drs.HasValue) drsAvailable++;
            if (age.HasValue) ageAvailable++;
            if (downstreamBrand is not null) brand++;
            if (downstreamManufacturer is not null) manufacturer++;
            var groupNumber = Get(row, "group").Trim();
            // The lookup uses the trimmed group text against keys taken from the raw JSON text of
            // each group number, so "05" does not match a number written as 5.
            var sourceClassification = classifications.GetValueOrDefault(groupNumber);
            // The hash uses the name after structured normalization, not rawName, so rows that
            // differ only in raw spacing merge; their raw names stay listed on the candidate.
            var hash = HashRecord(ean, name, amount, unit, downstreamBrand, downstreamManufacturer, drs, age);
            accepted.Add(new(sourceRow, ean, rawName, name, amount, unit, downstreamBrand, downstreamManufacturer, drs, age, sourceClassification, hash));
        }

        var all = accepted.GroupBy(x => x.NormalizedRecordHash, StringComparer.Ordinal).ToArray();
        // This counts distinct record hashes per barcode. Two rows with the same barcode but a
        // different name or amount become two candidates, and both are marked BARCODE_CONFLICT.
        var barcodeCandidateCounts = all
            .GroupBy(x => x.First().Barcode, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.Count(), StringComparer.Ordinal);
        var candidates = all
            .Select(group =>
            {
                // Fields not in the hash, such as source classification and the exact letter case
                // of the name, are taken from the first row in source order.
                var first = group.First();
                var barcodeState = barcodeCandidateCounts[first.Barcode] > 1
                    ? SeedConflictState.BARCODE_CONFLICT
                    : SeedConflictState.NONE;
                return new CatalogSeedCandidate(
                    first.NormalizedRecordHash,
                    first.Barcode,
                    group.Select(x => x.RawSourceName).Distinct().ToArray(),
                    first.Name,
                    first.Amount,
                    first.Unit,
                    first.Brand,
                    first.Manufacturer,
                    first.DrsSuggested,
                    first.AgeRestrictionSuggested,
                    first.SourceClassification,
                group.Select(x => x.SourceRow).OrderBy(x => x).ToArray(),
                    barcodeState);
            })
            .OrderBy(x => x.Barcode, StringComparer.Ordinal)
            .ThenBy(x => x.NormalizedRecordHash, StringComparer.Ordinal)
            .ToArray();

        // A group of three identical rows adds 1 to duplicateGroups and 2 to duplicateRows.
        int duplicateGroups = all.Count(x => x.Count() > 1);
        int duplicateRows = all.Sum(x => Math.Max(0, x.Count() - 1));
        int ambiguousBarcodeCandidates = barcodeCandidateCounts.Count(x => x.Value > 1);
        var unitDistribution = accepted.GroupBy(x => x.Unit).OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Count());
        // Rows with no matching group are counted under the "<unmapped>" key.
        var classificationDistribution = accepted.GroupBy(x => x.SourceClassification ?? "<unmapped>").OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Count());
        var unknownSchema = new List<string>();
        // nArticles is compared with all data rows after the header, rejected rows included, not
        // with the accepted count.
        if (document.RootElement.TryGetProperty("nArticles", out var declared) && declared.TryGetInt32(out var declaredRows) && declaredRows != rows.Count - 1)
        {
            unknownSchema.Add($"Declared nArticles={declaredRows}, parsed data rows={rows.Count - 1}.");
        }
        if (nonNumeric > 0) unknownSchema.Add("Non-numeric barcodes are preserved as strings.");
        if (placeholder > 0) unknownSchema.Add("Obvious placeholder names were rejected.");
        if (drsAvailable > 0 && explicitDrs.Count == 0) unknownSchema.Add("DRS suggestions come only from exact terminal DRS name tokens and remain UNVERIFIED.");
        // The arguments are positional, so their order must match the CatalogDryRunReport
        // constructor; the single count passed after the ambiguous barcode count combines
        // MALFORMED_COLUMNS and INVALID_AMOUNT rejections.
        var report = new CatalogDryRunReport(
            datasetReference, payloadHash, "JSON with embedded semicolon-delimited UTF-8 CSV", "UTF-8",
            rows.Count - 1, accepted.Count, rejected.Count, blank, accepted.Select(x => x.Barcode).Distinct(StringComparer.Ordinal).Count(),
            leadingZeros, nonNumeric, lengths, duplicateRows, duplicateGroups,
            ambiguousBarcodeCandidates, rejected.Count(x => x.Code is "MALFORMED_COLUMNS" or "INVALID_AMOUNT"), missingName,
            missingAmount, missingUnit, drsAvailable, ageAvailable, brand, manufacturer, placeholder, whitespace, unitDistribution,
            classificationDistribution, vatRates, profile.OrderBy(x => x.Key).ToDictionary(x => x.Key, x => x.Value),
            candidates.Length, 0, candidates.Length * 3, ambiguousBarcodeCandidates, 0, 0, 0, 0, unknownSchema, []);
        return new CatalogSeedPlan(report, candidates, rejected, Version, sourceCode);
    }

    public static string ComputeBatchKey(string sourceCode, string sha256, string parserVersion)
        => Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes($"{sourceCode}\n{sha256}\n{parserVersion}")));

    private static string HashRecord(
        string barcode,
        string name,
        decimal amount,
        string unit,
        string? brand,
        string? manufacturer,
        bool? drs,
        bool? age)
    {
        // Fields are joined with the U+001F unit separator, so a value's text cannot shift into
        // the next field.
        var payload = Encoding.UTF8.GetBytes(string.Join('\u001F',
            barcode,
            NormalizeForComparison(name),
            amount.ToString(CultureInfo.InvariantCulture),
            NormalizeForComparison(unit),
            NormalizeForComparison(brand),
            NormalizeForComparison(manufacturer),
            drs?.ToString() ?? "",
            age?.ToString() ?? ""));
        return Convert.ToHexString(SHA256.HashData(payload));
    }

    public static string NormalizeForComparison(string? value)
        => NormalizeWhitespace(value ?? "").Normalize(NormalizationForm.FormKD).ToLowerInvariant();

    private static string NormalizeWhitespace(string value)
        => string.Join(' ', value.Trim().Split(default(char[]), StringSplitOptions.RemoveEmptyEntries));

    private static string? OptionalNormalized(string value)
    {
        var normalized = NormalizeWhitespace(value);
        return normalized.Length == 0 ? null : normalized;
    }

    private static string NormalizeHeader(string value) => value.Trim().ToLowerInvariant().Replace(' ', '_');
    /// <summary>
    /// A missing column yields an empty string, which is how the optional brand, manufacturer and
    /// group columns are read as absent.
    /// </summary>
    private static string Get(IReadOnlyDictionary<string, string> row, string key) => row.GetValueOrDefault(key) ?? "";
    private static readonly HashSet<string> PlaceholderNames = new(StringComparer.OrdinalIgnoreCase)
    { "unspecified", "unknown", "n/a", "na", "none", "-", ".", "?" };

    /// <summary>
    /// Numbers and booleans, including false, count as data.
    /// </summary>
    private static bool HasData(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Array => value.GetArrayLength() > 0,
            JsonValueKind.Object => value.EnumerateObject().Any(),
            JsonValueKind.String => !string.IsNullOrWhiteSpace(value.GetString()),
            JsonValueKind.Null or JsonValueKind.Undefined => false,
            _ => true
        };

    private static int DataCount(JsonElement value)
        => value.ValueKind switch
        {
            JsonValueKind.Array => value.GetArrayLength(),
            JsonValueKind.Object => value.EnumerateObject().Count(),
            JsonValueKind.String => string.IsNullOrWhiteSpace(value.GetString()) ? 0 : 1,
            _ => HasData(value) ? 1 : 0
        };

    /// <summary>
    /// Any text other than the listed tokens yields null, which callers treat as "no value".
    /// </summary>
    private static bool? ParseBoolean(string value) => value.Trim().ToLowerInvariant() switch
    {
        "true" or "igen" or "yes" or "1" => true,
        "false" or "nem" or "no" or "0" => false,
        _ => null
    };

    private static Dictionary<string, string> ReadClassifications(JsonElement root)
    {
        var result = new Dictionary<string, string>(StringComparer.Ordinal);
        if (!root.TryGetProperty("groups", out var groups) || groups.ValueKind != JsonValueKind.Array) return result;
        foreach (var group in groups.EnumerateArray())
        {
            // A later group with the same number overwrites an earlier one; a null name is stored
            // as an empty string.
            if (group.TryGetProperty("number", out var number) && group.TryGetProperty("name", out var name))
                result[number.ToString()] = name.GetString() ?? "";
        }

        return result;
    }

    private static Dictionary<string, bool?> ReadExplicitDrs(JsonElement root)
    {
        var result = new Dictionary<string, bool?>(StringComparer.Ordinal);
        if (!root.TryGetProperty("recycleFees", out var fees) || fees.ValueKind != JsonValueKind.Object) return result;
        foreach (var fee in fees.EnumerateObject())
        {
            // Numeric fees are read directly and string fees are parsed with invariant culture; a
            // positive fee maps the key to true, zero or a negative fee to false, and an
            // unparsable value is skipped.
            if (fee.Value.ValueKind == JsonValueKind.Number
                ? fee.Value.TryGetDecimal(out var amount)
                : decimal.TryParse(fee.Value.ToString(), NumberStyles.Number, CultureInfo.InvariantCulture, out amount))
                result[fee.Name] = amount > 0;
        }

        return result;
    }

    private static decimal[] ReadVatRates(JsonElement root)
    {
        if (!root.TryGetProperty("groups", out var groups) || groups.ValueKind != JsonValueKind.Array) return [];
        // Every group with a tax property must hold a JSON number, because GetDecimal throws
        // otherwise; the distinct rates are returned in ascending order.
        return groups.EnumerateArray()
            .Where(x => x.TryGetProperty("tax", out _))
            .Select(x => x.GetProperty("tax").GetDecimal())
            .Distinct()
            .Order()
            .ToArray();
    }

    private static List<List<string>> ParseDelimited(string input)
    {
        var result = new List<List<string>>();
        var row = new List<string>();
        var field = new StringBuilder();
        bool quoted = false;
        for (var i = 0; i < input.Length; i++)
        {
            var c = input[i];
            // A quote switches quoted mode even in the middle of a field, and inside quotes a
            // doubled quote becomes one literal quote.
            if (c == '"')
            {
                if (quoted && i + 1 < input.Length && input[i + 1] == '"') { field.Append('"'); i++; }
                else quoted = !quoted;
                continue;
            }

            // A semicolon ends a field only outside quotes, so quoted values may hold semicolons
            // and line breaks.
            if (!quoted && c == ';') { row.Add(field.ToString()); field.Clear(); continue; }
            if (!quoted && (c == '\r' || c == '\n'))
            {
                // CRLF is treated as a single line break, and a lone CR also ends the row.
                if (c == '\r' && i + 1 < input.Length && input[i + 1] == '\n') i++;
                row.Add(field.ToString());
                field.Clear();
                // A row whose fields are all empty, such as a blank line or ";;", is dropped.
                if (row.Any(x => x.Length > 0)) result.Add(row);
                row = [];
                continue;
            }

            field.Append(c);
        }

        // A quote left open at the end of the input makes the whole parse fail instead of
        // returning partial rows.
        if (quoted) throw new InvalidDataException("Unterminated quoted CSV field.");
        // The last row is added even if the text does not end with a line break.
        row.Add(field.ToString());
        if (row.Any(x => x.Length > 0)) result.Add(row);
        return result;
    }
}
