/*
 * Tests for CatalogSeedParser that wrap semicolon-separated text in a JSON seed whose "csv"
 * property holds the rows, optionally with more top-level properties, serialize it to UTF-8 bytes
 * and parse it under the batch id "seed-1". The assertions read the returned plan's candidates,
 * rejections and report to check row counting, rejection codes, merging of equal rows, barcode
 * conflicts, quoted fields, deposit (DRS) suggestions, warnings about a declared article count and
 * how the batch key is derived.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Tests.Application;

public class CatalogSeedParserTests
{
    static byte[] Seed(string csv, object? extra = null)
    {
        var root = new Dictionary<string, object?> { ["csv"] = csv };
        // Each public property of the anonymous extra object becomes a sibling of "csv" at the
        // root, so new { nArticles = 2 } gives {"csv":...,"nArticles":2}; a property named csv
        // would replace the text.
        if (extra is not null)
            foreach (var p in extra.GetType().GetProperties()) root[p.Name] = p.GetValue(extra);
        return JsonSerializer.SerializeToUtf8Bytes(root);
    }

    static CatalogSeedPlan Parse(string csv, object? extra = null) => CatalogSeedParser.Parse("seed-1", Seed(csv, extra));

    [Fact]
    public void A_seed_yields_candidates_and_a_report_over_the_raw_bytes()
    {
        // The header is not counted as a data row, the amount uses a dot as decimal separator and
        // the unit "L" comes back as "l".
        var bytes = Seed("EAN;Name;Amount;Unit\n5990001;Ásványvíz;1.5;L\n5990002;Kenyér;500;g\n");
        var plan = CatalogSeedParser.Parse("seed-1", bytes);
        Assert.Equal(["5990001", "5990002"], plan.Candidates.Select(x => x.Barcode));
        Assert.Equal(("Ásványvíz", 1.5m, "l"), (plan.Candidates[0].Name, plan.Candidates[0].Amount, plan.Candidates[0].Unit));
        Assert.Equal((2, 2, 0), (plan.Report.TotalSourceRows, plan.Report.SuccessfullyParsedRows, plan.Report.RejectedRows));
        // The hash covers the exact bytes handed to the parser, JSON wrapper included, and is
        // compared as uppercase hex.
        Assert.Equal(Convert.ToHexString(SHA256.HashData(bytes)), plan.Report.Sha256);
        Assert.Empty(plan.Rejections);
    }

    /// <summary>
    /// Zero, a too-small fraction and a comma as decimal separator all give INVALID_AMOUNT, and
    /// "n/a" counts as a placeholder name.
    /// </summary>
    [Theory]
    [InlineData("5990001;Víz", "MALFORMED_COLUMNS")]
    [InlineData(" ;Víz;1;l", "BLANK_BARCODE")]
    [InlineData("5990001; ;1;l", "MISSING_NAME")]
    [InlineData("5990001;Víz; ;l", "MISSING_AMOUNT")]
    [InlineData("5990001;Víz;0;l", "INVALID_AMOUNT")]
    [InlineData("5990001;Víz;0.0000001;l", "INVALID_AMOUNT")]
    [InlineData("5990001;Víz;1,5;l", "INVALID_AMOUNT")]
    [InlineData("5990001;Víz;1;", "MISSING_UNIT")]
    [InlineData("5990001;n/a;1;l", "PLACEHOLDER_NAME")]
    public void Bad_rows_are_rejected_with_their_code_and_file_row(string row, string code)
    {
        var plan = Parse($"EAN;Name;Amount;Unit\n5990009;Tej;1;l\n{row}\n");
        var rejected = Assert.Single(plan.Rejections);
        Assert.Equal((3, code), (rejected.SourceRow, rejected.Code));
        Assert.Single(plan.Candidates);
    }

    /// <summary>
    /// These fail the whole seed with an exception instead of a rejection: no csv property, a
    /// header without Unit, or a quote that never closes.
    /// </summary>
    [Theory]
    [InlineData("{\"rows\":[]}")]
    [InlineData("{\"csv\":\"EAN;Name;Amount\\n1;a;1\"}")]
    [InlineData("{\"csv\":\"EAN;Name;Amount;Unit\\n1;\\\"open;1;l\"}")]
    public void A_seed_without_csv_required_columns_or_closed_quotes_is_refused(string json) =>
        Assert.Throws<InvalidDataException>(() => CatalogSeedParser.Parse("seed-1", Encoding.UTF8.GetBytes(json)));

    [Fact]
    public void Identical_rows_merge_and_one_barcode_with_two_records_is_a_conflict()
    {
        // Rows 2 and 3 differ only by a trailing space and the unit's case, so they merge; barcode
        // 222 has two names, so both of its candidates are marked as a conflict.
        var plan = Parse("EAN;Name;Amount;Unit\n111;Tej;1;l\n111;Tej ;1;L\n222;Sajt;1;kg\n222;Sajt light;1;kg\n");
        var merged = plan.Candidates.Single(x => x.Barcode == "111");
        Assert.Equal([2, 3], merged.SourceRows);
        Assert.Equal(SeedConflictState.NONE, merged.ConflictState);
        Assert.All(plan.Candidates.Where(x => x.Barcode == "222"), x => Assert.Equal(SeedConflictState.BARCODE_CONFLICT, x.ConflictState));
        // One surplus row (row 3) in one duplicate group, and one barcode with conflicting
        // records.
        Assert.Equal((1, 1, 1), (plan.Report.ExactDuplicateRows, plan.Report.ExactDuplicateGroups, plan.Report.ConflictingBarcodeGroups));
    }

    [Fact]
    public void Quoted_fields_keep_separators_and_doubled_quotes()
    {
        // Inside quotes the semicolon is kept as text and each doubled quote becomes one.
        var plan = Parse("EAN;Name;Amount;Unit\n111;\"Bor; \"\"Tokaji\"\"\";0.75;l\n");
        Assert.Equal("Bor; \"Tokaji\"", Assert.Single(plan.Candidates).Name);
    }

    [Fact]
    public void Deposit_comes_from_fees_or_a_terminal_drs_word_and_a_drs_column_overrides_fees()
    {
        // Fees are keyed by barcode and given both as a number and as a string. Here 111 is
        // suggested as DRS through its fee and 333 through the trailing "DRS" word, and the size
        // text is stripped from both names.
        var fees = new { recycleFees = new Dictionary<string, object> { ["111"] = 50, ["222"] = "50" } };
        var named = Parse("EAN;Name;Amount;Unit\n111;Kóla 0,5 l;0.5;l\n333;Szörp 1 l DRS;1;l\n", fees).Candidates.ToDictionary(x => x.Barcode);
        Assert.Equal(("Kóla", (bool?)true), (named["111"].Name, named["111"].DrsSuggested));
        Assert.Equal(("Szörp", (bool?)true), (named["333"].Name, named["333"].DrsSuggested));
        // A DRS cell of "nem" gives false although 222 has a fee, while an empty cell falls back
        // to the fee and gives true.
        var column = Parse("EAN;Name;Amount;Unit;DRS\n222;Víz;1.5;l;nem\n", fees);
        Assert.False(Assert.Single(column.Candidates).DrsSuggested);
        var emptyCell = Parse("EAN;Name;Amount;Unit;DRS\n222;Víz;1.5;l;\n", fees);
        Assert.True(Assert.Single(emptyCell.Candidates).DrsSuggested);
    }

    [Fact]
    public void A_stripped_deposit_word_leaves_the_name_when_no_size_is_stripped()
    {
        var candidate = Assert.Single(Parse("EAN;Name;Amount;Unit\n444;Szörp DRS;1;l\n").Candidates);
        Assert.Equal(("Szörp", (bool?)true), (candidate.Name, candidate.DrsSuggested));
    }

    [Fact]
    public void A_declared_article_count_that_differs_is_reported()
    {
        var plan = Parse("EAN;Name;Amount;Unit\n111;Tej;1;l\n", new { nArticles = 2 });
        Assert.Contains("Declared nArticles=2, parsed data rows=1.", plan.Report.Warnings);
    }

    [Fact]
    public void The_batch_key_changes_with_source_hash_or_parser_version()
    {
        // The key is repeatable for equal inputs and changes when the source, the hash or the
        // parser version changes.
        var key = CatalogSeedParser.ComputeBatchKey("JALNOVEX_SEED", "ABC", CatalogSeedParser.Version);
        Assert.Equal(key, CatalogSeedParser.ComputeBatchKey("JALNOVEX_SEED", "ABC", CatalogSeedParser.Version));
        Assert.NotEqual(key, CatalogSeedParser.ComputeBatchKey("OTHER", "ABC", CatalogSeedParser.Version));
        Assert.NotEqual(key, CatalogSeedParser.ComputeBatchKey("JALNOVEX_SEED", "ABD", CatalogSeedParser.Version));
        Assert.NotEqual(key, CatalogSeedParser.ComputeBatchKey("JALNOVEX_SEED", "ABC", "v2"));
    }
}
