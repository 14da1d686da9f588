/*
 * Turns two JSON exports into tenant products, unit barcodes, category assignments, legacy EAN
 * mappings and opening inventory for one store. The catalogue export holds groups, a
 * semicolon-delimited product table, DRS links and purchase prices, and the stock export is keyed
 * by EAN. Both files are hashed and parsed fully in memory into an immutable Source before any
 * database write, so bad input fails early. The store's tracking policy is then checked or set.
 * After that, every catalogue write happens in one transaction held under a PostgreSQL advisory
 * lock for the tenant. Child operation ids are derived from the command's operation id, so the
 * same command always yields the same child ids.
 */
using System.Globalization;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// Operational importer for a JalnoVex Tester catalogue and stock export.
/// </summary>
public sealed partial class JalnoVexTesterCatalogImportService : IJalnoVexTesterCatalogImportService
{
    /// <summary>
    /// Every step reads, tracks and saves its entities through this one context, so the transaction
    /// begun in ImportAsync covers the catalogue writes.
    /// </summary>
    private FoundationDbContext _db;
    /// <summary>
    /// The replay check and mapping lookup match on both this and SourceInstance, so changing
    /// either makes mappings from earlier imports invisible.
    /// </summary>
    private const string SourceSystem = "JALNOVEX";
    private const string SourceInstance = "CL5TGROUP_CURRENT";
    /// <summary>
    /// Catalogue rows with exactly this EAN are dropped, and links whose side is this EAN supply
    /// each product's DRS quantity.
    /// </summary>
    private const string DrsFeeEan = "00000005000000";

    /// <summary>
    /// The context must be scoped to the command's tenant; Validate rejects a mismatch.
    /// </summary>
    public JalnoVexTesterCatalogImportService(FoundationDbContext db)
    {
        _db = db;
    }

    /// <summary>
    /// Imports the catalogue and stock files named by the command after checking their SHA-256
    /// against the command: categories, tax classes and the DRS fee configuration are ensured,
    /// every merchandise row becomes (or reuses) a product with its unit barcode, primary category
    /// and a JALNOVEX EAN mapping, and a store without a balance for the product gets an opening
    /// balance from the stock file (negative source stock opens at zero, missing stock opens
    /// nothing). The whole import is one transaction under a per-tenant lock; an import that finds
    /// every row already mapped changes nothing and reports Replayed.
    /// </summary>
    public async Task<JalnoVexTesterCatalogImportResult> ImportAsync(ImportJalnoVexTesterCatalogCommand c, CancellationToken ct = default)
    {
        // Validation runs before any file is read, so a wrong tenant, a non-UTC effective time or
        // a missing file fails without touching the database.
        Validate(c);
        var catalogBytes = await File.ReadAllBytesAsync(c.CatalogPath, ct);
        var stockBytes = await File.ReadAllBytesAsync(c.StockPath, ct);
        // Hashes are lowercase hex, and the comparison below trims the expected values and ignores
        // case, so an uppercase digest with trailing spaces still matches.
        var catalogHash = Convert.ToHexStringLower(SHA256.HashData(catalogBytes));
        var stockHash = Convert.ToHexStringLower(SHA256.HashData(stockBytes));
        if (!string.Equals(catalogHash, c.CatalogSha256?.Trim(), StringComparison.OrdinalIgnoreCase) || !string.Equals(stockHash, c.StockSha256?.Trim(), StringComparison.OrdinalIgnoreCase))
            throw new InvalidDataException("JALNOVEX_SOURCE_HASH_MISMATCH");
        // Parsing finishes before the policy step and the transaction, so bad CSV, duplicate EANs
        // or missing JSON properties throw before anything is written.
        var source = Parse(catalogBytes, stockBytes);
        // Runs outside the transaction opened on the next line, so it is not part of the commit or
        // rollback below.
        await EnsureAdvisoryStoreTrackingAsync(c, ct);
        await using var tx = await _db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
        var lockKey = "jallavan-jalnovex-tester-import:" + c.TenantId.ToString("N");
        // pg_advisory_xact_lock is held until this transaction ends, so two imports for the same
        // tenant run one after the other. hashtextextended with seed 0 turns the text key into the
        // bigint the lock needs.
        await _db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({lockKey}, 0))", ct);
        var tenant = await _db.Tenants.SingleAsync(x => x.Id == c.TenantId, ct);
        var store = await _db.Stores.SingleAsync(x => x.Id == c.StoreId && x.TenantId == c.TenantId, ct);
        // This dictionary of known EAN-to-product mappings is also updated inside the loop as new
        // mappings are added.
        var mappings = await _db.LegacyIdentifiers.Where(x => x.SourceSystem == SourceSystem && x.SourceInstance == SourceInstance && x.Kind == LegacyKind.EAN && x.ProductId != null)
            .ToDictionaryAsync(x => x.Value, x => x.ProductId!.Value, StringComparer.Ordinal, ct);
        // An empty product list is never a replay, so an import with no usable rows takes the full
        // path, where categories can still be created.
        var replayed = source.Products.Count > 0 && source.Products.All(x => mappings.ContainsKey(x.Ean));
        if (replayed)
        {
            await tx.CommitAsync(ct);
            // A replay reports zero imported and every product as both reused and mapped, without
            // comparing stored prices or stock.
            return Result(source, 0, source.Products.Count, source.Products.Count, true, catalogHash, stockHash);
        }
        var categories = await EnsureCategories(tenant, source.Groups, ct);
        // Builds one tax class per distinct tax percent among the groups of kept products, in
        // ascending order; a group with no kept product gets none.
        var taxClasses = await EnsureTaxClasses(source.Products.Select(x => source.GroupByNumber[x.GroupNumber].TaxPercent).Distinct().OrderBy(x => x), c.EffectiveAt, ct);
        // drs is null only when no product has a DRS quantity. The loop dereferences it only for
        // quantities above zero, and those exist only in that nonempty dictionary.
        var drs = source.DrsQuantities.Count > 0 ? await EnsureDrs(c.EffectiveAt, ct) : null;
        var eans = source.Products.Select(x => x.Ean).ToArray();
        // Existing active unit barcodes let an unmapped row reuse their product; if several share
        // a value, the first returned wins.
        var byBarcode = (await _db.Barcodes.Where(x => eans.Contains(x.Value) && x.Type == BarcodeType.UNIT && x.Status == RecordStatus.ACTIVE).ToListAsync(ct))
            .GroupBy(x => x.Value).ToDictionary(x => x.Key, x => x.First().ProductId, StringComparer.Ordinal);
        // Products that already have a balance in this store never get a second opening balance
        // from this import.
        var balances = (await _db.InventoryBalances.Where(x => x.StoreId == c.StoreId).Select(x => x.ProductId).ToListAsync(ct)).ToHashSet();
        int imported = 0, reused = 0, mapped = 0;
        foreach (var row in source.Products)
        {
            TenantProduct product;
            // The JALNOVEX mapping takes precedence over a matching barcode, and either path
            // reuses the product without changing its name, price, tax or category.
            if (mappings.TryGetValue(row.Ean, out var mappedId) || byBarcode.TryGetValue(row.Ean, out mappedId))
            {
                product = await _db.Products.SingleAsync(x => x.Id == mappedId, ct);
                reused++;
            }
            else
            {
                var group = source.GroupByNumber[row.GroupNumber];
                var drsQuantity = source.DrsQuantities.GetValueOrDefault(row.Ean);
                // A missing purchase price becomes 0 and negatives are floored, e.g. -12.5 becomes
                // 0. A DRS quantity above zero gives DRS ON, the configuration id and that
                // quantity; otherwise DRS is OFF, with no configuration and quantity 1.
                product = new TenantProduct(tenant, row.Name, row.Amount, row.Unit, row.Price, Math.Max(0m, source.PurchasePrices.GetValueOrDefault(row.Ean)), 0m,
                    taxClasses[group.TaxPercent].Id, null, null, drsQuantity > 0m ? DrsState.ON : DrsState.OFF, drsQuantity > 0m ? drs!.Id : null,
                    row.GroupNumber == 3, null, null, drsQuantity > 0m ? drsQuantity : 1m);
                _db.Add(product);
                _db.Add(new ProductBarcode(tenant, product, row.Ean, BarcodeType.UNIT, 1m, SourceSystem, Child(c.OperationId, "BARCODE:" + row.Ean)));
                // Only groups numbered above zero (and not 10) have categories, so a product from
                // group 0 or a negative group gets no category assignment.
                if (categories.TryGetValue(row.GroupNumber, out var category)) _db.Add(new ProductCategoryAssignment(tenant, product, category, true));
                imported++;
            }
            // Every new product, and any product reused only through its barcode, gets a mapping
            // here, so the next run finds it through the mapping dictionary.
            if (!mappings.ContainsKey(row.Ean))
            {
                _db.Add(LegacyIdentifier.ForProduct(tenant, product, SourceSystem, SourceInstance, LegacyKind.EAN, row.Ean));
                mappings[row.Ean] = product.Id;
                mapped++;
            }
            // Because the balances set is updated below, two rows that resolve to the same product
            // cannot both open a balance. A row absent from the stock file opens nothing.
            if (!balances.Contains(product.Id) && source.Stock.TryGetValue(row.Ean, out var stock))
            {
                // Negative source stock opens at zero, e.g. -4 becomes 0; the original value only
                // affects the negative-stock count in the result.
                var quantity = Math.Max(0m, stock);
                // Deriving the id from the command id and the EAN gives each product's opening
                // entries a distinct id that is the same on every run of the same command.
                var operationId = Child(c.OperationId, "STOCK:" + row.Ean);
                var balance = new InventoryBalance(tenant, store, product, quantity);
                var epoch = new InventoryTrackingEpoch(balance, InventoryTrackingEpochKind.OPENING, quantity, operationId, c.Actor, "JalnoVex Tester stock import", c.EffectiveAt, null);
                // The balance, epoch and movement reference each other by id before saving: the
                // balance takes the epoch id, the movement carries both, and the epoch then
                // records the movement as its baseline. All three are added together so they save
                // in one call.
                balance.AttachOpeningEpoch(epoch.Id);
                var movement = new InventoryMovement(balance, InventoryMovementType.OPENING_BALANCE, InventoryDirection.IN, quantity, true,
                    InventoryOrigin.MIGRATION, InventorySourceType.OPENING, balance.Id, balance.Id, operationId, "JALNOVEX:" + row.Ean,
                    c.Actor, c.EffectiveAt, 0m, quantity, product.Id, trackingEpochId: epoch.Id, ledgerSequence: 1);
                epoch.LinkBaseline(movement.Id);
                _db.AddRange(balance, epoch, movement);
                balances.Add(product.Id);
            }
        }
        await InventoryCoordinator.AuthorizeWrite(_db, ct);
        // New products, barcodes, mappings, categories, tax classes, the DRS configuration and
        // inventory rows are all saved in this single call and committed together.
        await _db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return Result(source, imported, reused, mapped, false, catalogHash, stockHash);
    }

    private async Task EnsureAdvisoryStoreTrackingAsync(ImportJalnoVexTesterCatalogCommand c, CancellationToken ct)
    {
        // SingleOrDefaultAsync throws if the store has more than one store-scoped policy;
        // AsNoTracking keeps the policy out of the change tracker.
        var policy = await _db.InventoryTrackingPolicies.AsNoTracking().SingleOrDefaultAsync(x => x.Scope == InventoryPolicyScope.STORE && x.StoreId == c.StoreId, ct);
        if (policy is not null)
        {
            // An existing store policy that is NOT_TRACKED stops the import. TRACKED_ADVISORY or other
            // existing modes are kept as they are and never overwritten.
            if (policy.Mode == InventoryTrackingMode.NOT_TRACKED) throw new InvalidOperationException("JALNOVEX_TESTER_STORE_INVENTORY_REBASELINE_REQUIRED");
            return;
        }
        // With no policy in place, the store is set to TRACKED_ADVISORY under a child operation id
        // derived from the command's id.
        await new EfInventoryPolicyService(_db).SetAsync(new SetInventoryPolicyCommand(c.TenantId, InventoryPolicyScope.STORE, c.StoreId, InventoryTrackingMode.TRACKED_ADVISORY, c.Actor, Child(c.OperationId, "STORE-INVENTORY-TRACKING"), "JalnoVex Tester catalogue requires advisory physical POS inventory tracking."), ct);
        // Drops whatever the policy service left tracked, so the import starts from an empty
        // change tracker.
        _db.ChangeTracker.Clear();
    }

    private async Task<Dictionary<int, TenantCategory>> EnsureCategories(Tenant tenant, IReadOnlyList<Group> groups, CancellationToken ct)
    {
        // Active categories are loaded once and matched by exact name. New ones are appended to
        // the list, so two groups with the same name share one category instead of creating two.
        var existing = await _db.Categories.Where(x => x.Status == RecordStatus.ACTIVE).ToListAsync(ct);
        var result = new Dictionary<int, TenantCategory>();
        foreach (var group in groups.Where(x => x.Number > 0 && x.Number != 10))
        {
            var category = existing.SingleOrDefault(x => x.Name == group.Name);
            if (category is null)
            {
                // Sort order is the group number times ten, e.g. group 4 gets 40.
                category = new TenantCategory(tenant, group.Name, group.Number * 10, null, false);
                _db.Add(category);
                existing.Add(category);
            }
            result[group.Number] = category;
        }
        return result;
    }

    private async Task<Dictionary<int, TaxClass>> EnsureTaxClasses(IEnumerable<int> rates, DateTimeOffset effectiveAt, CancellationToken ct)
    {
        var result = new Dictionary<int, TaxClass>();
        foreach (var percent in rates)
        {
            // Classes are keyed by the code HU-{percent}. A missing class is created with rate
            // percent/100 from the effective time with no end, e.g. 18 gives 0.18. Existing
            // classes are reused without checking their rates.
            var code = $"HU-{percent}";
            var taxClass = await _db.TaxClasses.SingleOrDefaultAsync(x => x.Country == "HU" && x.Code == code && x.Status == RecordStatus.ACTIVE, ct);
            if (taxClass is null)
            {
                taxClass = new TaxClass("HU", code, $"Hungary {percent}%");
                _db.Add(taxClass);
                _db.Add(new TaxRate(taxClass, percent / 100m, effectiveAt, null));
            }
            result[percent] = taxClass;
        }
        return result;
    }

    private async Task<DrsConfiguration> EnsureDrs(DateTimeOffset effectiveAt, CancellationToken ct)
    {
        // Picks the active HU/HUF configuration with a fee of 50 that is valid at the effective
        // time (ValidFrom ≤ effectiveAt < ValidUntil, or open-ended), preferring the latest
        // ValidFrom. Otherwise a new open-ended one starting at the effective time is added.
        var drs = await _db.DrsConfigurations
            .Where(x => x.Market == "HU" && x.Currency == "HUF" && x.FeeAmount == 50m && x.Status == RecordStatus.ACTIVE && x.ValidFrom <= effectiveAt && (x.ValidUntil == null || x.ValidUntil > effectiveAt))
            .OrderByDescending(x => x.ValidFrom)
            .FirstOrDefaultAsync(ct);
        if (drs is not null) return drs;
        drs = new DrsConfiguration("HU", "HUF", "JALNOVEX-DRS-50", 50m, effectiveAt, null);
        _db.Add(drs);
        return drs;
    }

    private JalnoVexTesterCatalogImportResult Result(Source source, int imported, int reused, int mapped, bool replayed, string catalogHash, string stockHash)
    {
        // Categories are counted with the same filter as EnsureCategories. The four stock counts
        // split the kept products without overlap, because missing stock is left out of the
        // positive and negative counts and a zero needs a present value.
        return new JalnoVexTesterCatalogImportResult(source.SourceRows, imported, reused, source.ExcludedRows, source.Groups.Count(x => x.Number > 0 && x.Number != 10), source.DrsQuantities.Count, source.Products.Count(x => x.GroupNumber == 3), source.PositiveStockRows, source.ZeroStockRows, source.NegativeStockRows, source.MissingStockRows, mapped, replayed, catalogHash, stockHash);
    }

    private void Validate(ImportJalnoVexTesterCatalogCommand c)
    {
        // Any failed check reports the same code without naming which check failed.
        if (c.TenantId == Guid.Empty || c.StoreId == Guid.Empty || c.OperationId == Guid.Empty || _db.TenantId != c.TenantId || c.EffectiveAt.Offset != TimeSpan.Zero || string.IsNullOrWhiteSpace(c.Actor))
            throw new InvalidOperationException("JALNOVEX_TESTER_IMPORT_PLAN_INVALID");
        if (!File.Exists(c.CatalogPath) || !File.Exists(c.StockPath))
            throw new FileNotFoundException("JALNOVEX_SOURCE_FILE_MISSING");
    }

    private static Guid Child(Guid operationId, string discriminator)
    {
        // Takes the first 16 bytes of SHA-256 over the compact operation id, a bar and the
        // discriminator, so the same pair always gives the same Guid.
        return new Guid(SHA256.HashData(Encoding.UTF8.GetBytes(operationId.ToString("N") + "|" + discriminator))[..16]);
    }

    private static Source Parse(byte[] catalogBytes, byte[] stockBytes)
    {
        using var catalog = JsonDocument.Parse(JsonBytes(catalogBytes));
        using var stockDocument = JsonDocument.Parse(JsonBytes(stockBytes));
        // Group names are trimmed, and a missing property or a non-integer number or tax throws.
        // Group numbers must be unique, because ToDictionary throws on a repeat.
        var groups = catalog.RootElement.GetProperty("groups").EnumerateArray()
            .Select(x => new Group(x.GetProperty("number").GetInt32(), x.GetProperty("name").GetString()!.Trim(), x.GetProperty("tax").GetInt32()))
            .ToArray();
        var groupByNumber = groups.ToDictionary(x => x.Number);
        var table = ParseDelimited(catalog.RootElement.GetProperty("csv").GetString()!);
        // Header names are trimmed and lowercased, so "EAN " or "Ean" both match. The first parsed
        // row is always taken as the header.
        var header = table[0].Select(x => x.Trim().ToLowerInvariant()).ToArray();

        int Column(string column)
        {
            var index = Array.IndexOf(header, column);
            if (index < 0) throw new InvalidDataException("JALNOVEX_CSV_COLUMN_MISSING:" + column);
            return index;
        }

        var eanColumn = Column("ean");
        var nameColumn = Column("name");
        var priceColumn = Column("price");
        var groupColumn = Column("group");
        var amountColumn = Column("amount");
        var unitColumn = Column("unit");

        var products = new List<Row>();
        var excluded = 0;
        foreach (var cells in table.Skip(1))
        {
            // A row is skipped when its cell count differs from the header's, its price is not a
            // plain invariant decimal, its price is negative, or it carries the DRS fee EAN.
            // Thousands separators are rejected, so "1,200" fails while "1200.50" passes. The EAN
            // is compared here before trimming.
            if (cells.Count != header.Length || !decimal.TryParse(cells[priceColumn], NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture, out var price) || price < 0m || cells[eanColumn] == DrsFeeEan)
            {
                excluded++;
                continue;
            }
            // A group cell that is not an integer throws rather than excluding the row, while an
            // unknown group or group 10 is excluded.
            var groupNumber = int.Parse(cells[groupColumn], CultureInfo.InvariantCulture);
            if (!groupByNumber.ContainsKey(groupNumber) || groupNumber == 10)
            {
                excluded++;
                continue;
            }
            products.Add(new Row(cells[eanColumn].Trim(), cells[nameColumn].Trim(), price, groupNumber, decimal.Parse(cells[amountColumn], NumberStyles.Number & ~NumberStyles.AllowThousands, CultureInfo.InvariantCulture), cells[unitColumn].Trim().ToLowerInvariant()));
        }

        // Duplicates are checked on the trimmed EANs of kept rows only, so a repeated EAN on an
        // excluded row does not fail the import.
        if (products.Select(x => x.Ean).Distinct(StringComparer.Ordinal).Count() != products.Count)
            throw new InvalidDataException("JALNOVEX_DUPLICATE_EAN");

        // Links whose side is the DRS fee EAN are summed per main EAN, e.g. two links for one
        // product with amounts 1 and 2 give 3. Only EANs of kept products are passed on.
        var drsLinks = catalog.RootElement.GetProperty("links").EnumerateArray()
            .Where(x => x.GetProperty("side").GetString() == DrsFeeEan)
            .GroupBy(x => x.GetProperty("main").GetString()!, StringComparer.Ordinal)
            .ToDictionary(x => x.Key, x => x.Sum(y => y.GetProperty("amount").GetDecimal()), StringComparer.Ordinal);
        var purchasePrices = ReadDecimalObject(catalog.RootElement.GetProperty("inPrices"));
        var stockValues = ReadDecimalObject(stockDocument.RootElement.GetProperty("articles"));
        var importedEans = products.Select(x => x.Ean).ToHashSet(StringComparer.Ordinal);

        // SourceRows counts every nonblank data row after the header, whether kept or excluded.
        return new Source(
            table.Count - 1,
            products,
            groups,
            groupByNumber,
            drsLinks.Where(x => importedEans.Contains(x.Key)).ToDictionary(x => x.Key, x => x.Value, StringComparer.Ordinal),
            purchasePrices,
            stockValues,
            excluded,
            products.Count(x => stockValues.GetValueOrDefault(x.Ean) > 0m),
            products.Count(x => stockValues.TryGetValue(x.Ean, out var value) && value == 0m),
            products.Count(x => stockValues.GetValueOrDefault(x.Ean) < 0m),
            products.Count(x => !stockValues.ContainsKey(x.Ean)));
    }

    private static ReadOnlyMemory<byte> JsonBytes(byte[] bytes)
    {
        // Drops a leading UTF-8 byte order mark so parsing starts at the first JSON character.
        return bytes.AsSpan().StartsWith(new byte[] { 0xEF, 0xBB, 0xBF }) ? bytes.AsMemory(3) : bytes;
    }

    private static Dictionary<string, decimal> ReadDecimalObject(JsonElement element)
    {
        var result = new Dictionary<string, decimal>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            decimal value;
            // Numbers are read directly. Strings are parsed with the invariant culture, where
            // thousands separators are allowed; a null or unparsable string is skipped, leaving
            // that EAN absent.
            if (property.Value.ValueKind == JsonValueKind.Number)
                value = property.Value.GetDecimal();
            else if (!decimal.TryParse(property.Value.GetString(), NumberStyles.Number, CultureInfo.InvariantCulture, out value))
                continue;
            // A repeated property name keeps its last value.
            result[property.Name] = value;
        }
        return result;
    }

    private static List<List<string>> ParseDelimited(string source)
    {
        var rows = new List<List<string>>();
        var row = new List<string>();
        var cell = new StringBuilder();
        var quoted = false;
        // Semicolons separate cells and CR, LF or CRLF end a row outside quotes. Inside quotes, a
        // doubled quote becomes one literal quote, e.g. a;"b;""c""" gives the cells a and b;"c".
        for (var i = 0; i < source.Length; i++)
        {
            var ch = source[i];
            if (quoted && ch == '"' && i + 1 < source.Length && source[i + 1] == '"')
            {
                cell.Append('"');
                i++;
            }
            else if (ch == '"')
            {
                quoted = !quoted;
            }
            else if (!quoted && ch == ';')
            {
                row.Add(cell.ToString());
                cell.Clear();
            }
            else if (!quoted && (ch == '\r' || ch == '\n'))
            {
                if (ch == '\r' && i + 1 < source.Length && source[i + 1] == '\n') i++;
                row.Add(cell.ToString());
                cell.Clear();
                // Rows whose cells are all empty, such as blank lines, are dropped.
                if (row.Any(x => x.Length > 0)) rows.Add(row);
                row = new List<string>();
            }
            else
            {
                cell.Append(ch);
            }
        }
        // A final row without a trailing newline is kept even if all its cells are empty.
        if (cell.Length > 0 || row.Count > 0)
        {
            row.Add(cell.ToString());
            rows.Add(row);
        }
        // An unterminated quote throws only after the whole text has been scanned.
        if (quoted) throw new InvalidDataException("JALNOVEX_CSV_UNTERMINATED_QUOTE");
        return rows;
    }

    /// <summary>
    /// One kept catalogue row; EAN, name and unit are trimmed, and the unit is lowercased.
    /// </summary>
    private sealed record Row(string Ean, string Name, decimal Price, int GroupNumber, decimal Amount, string Unit);

    private sealed record Group(int Number, string Name, int TaxPercent);

    /// <summary>
    /// Carries the parsed view of both files from Parse to ImportAsync and Result. Every dictionary
    /// except GroupByNumber is keyed by EAN with ordinal comparison.
    /// </summary>
    private sealed record Source(
        int SourceRows,
        IReadOnlyList<Row> Products,
        IReadOnlyList<Group> Groups,
        IReadOnlyDictionary<int, Group> GroupByNumber,
        IReadOnlyDictionary<string, decimal> DrsQuantities,
        IReadOnlyDictionary<string, decimal> PurchasePrices,
        IReadOnlyDictionary<string, decimal> Stock,
        int ExcludedRows,
        int PositiveStockRows,
        int ZeroStockRows,
        int NegativeStockRows,
        int MissingStockRows);
}
