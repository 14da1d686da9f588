namespace DorleNix;

using System.IO;
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Jallavan.Pos.Desktop;
using Jallavan.Pos.Desktop.Runtime;

public partial class App
{
    private static async Task ReadQaHistoryAsync(string input, string output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(55));
        var ct = timeout.Token;

        var request = JsonSerializer.Deserialize<QaHistoryRequest>(await File.ReadAllTextAsync(input, ct), QaJson);
        using var session = TesterCentralRuntimeSession.FromActivatedDevice();
        var identity = await session.GetVerifiedIdentityAsync(ct);
        var scope = new QaScope(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId);
        if (request.Scope != scope) throw new InvalidDataException("QA_HISTORY_SCOPE_CHANGED");

        var known = request.KnownIds.ToHashSet();
        var central = await session.QueryTransactionsAsync(ct);
        var missing = central
            .Where(row => row.Status == "COMMITTED" &&
                row.ReceiptNumber is not null && !known.Contains(row.SaleId))
            .Take(9)
            .ToArray();
        var gateway = session.CreateSaleGateway();
        var receipts = new List<ReceiptDocument>();
        foreach (var row in missing.Take(8))
            receipts.Add(await gateway.ReceiptAsync(row.SaleId, ct));

        var page = await session.CreateSaleGateway().ExchangeHistoryAsync(request.KnownIds, ct);
        var overlay = receipts.Select(receipt => new PosExchangeReceipt(
            receipt.SaleId,
            receipt.ReceiptNumber,
            receipt.TerminalCode,
            receipt.LocalOccurrence,
            receipt.OperatorReference ?? "",
            receipt.PaymentMethod.ToString(),
            receipt.FinalPayableTotal,
            receipt.MerchandisePayableTotal,
            receipt.DrsTotal,
            receipt.RoundingAdjustment,
            receipt.LegalBusinessName,
            receipt.StoreDisplayName,
            receipt.Address,
            receipt.TaxNumber,
            receipt.Lines.SelectMany(line => line.PricingPortions.Select(portion =>
                new PosExchangeReceiptLine(
                    line.Display,
                    line.Barcode,
                    portion.Quantity,
                    portion.BaseUnitPriceBrutto,
                    portion.MerchandisePayableTotal,
                    false)))
                .Concat(receipt.Lines.Where(line => line.DrsQuantity > 0)
                    .GroupBy(line => line.DrsFee)
                    .Select(group => new PosExchangeReceiptLine(
                        "DRS visszaváltási díj",
                        null,
                        group.Sum(line => line.DrsQuantity),
                        group.Key,
                        group.Sum(line => line.DrsTotal),
                        true)))
                .ToArray(),
            receipt.OpeningHoursSnapshot,
            receipt.Contact))
            .Concat(page.Receipts)
            .ToArray();
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new PosExchangeHistoryPage(
            missing.Length > 8 || page.More, overlay)), ct);
    }

    private static async Task<IReadOnlyList<ProductCardModel>> QaProductCardsForBootstrapAsync(
        TesterCatalogueComposition catalogue,
        IReadOnlyList<PosCategoryProjection> categories,
        IReadOnlyList<PosTaxClassProjection> taxes,
        CancellationToken ct)
    {
        var identity = catalogue.Identity;
        var scope = new QaScope(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId);
        var local = await OpenQaProductStoreAsync(scope, ct);
        await local.BootstrapAsync(catalogue, ct);
        await local.SeedReferenceDataAsync(categories, taxes, ct);
        await SaveQaProductCacheAsync(local, scope, ct);
        return TesterCatalogueCache.TryLoad()!.Products;
    }

    private static async Task<TesterLocalOperationalStore> OpenQaProductStoreAsync(QaScope scope, CancellationToken ct)
    {
        var cache = TesterCatalogueCache.TryLoad() ??
            throw new InvalidOperationException("QA_OFFLINE_CATALOGUE_REQUIRED");
        if (scope != new QaScope(cache.TenantId, cache.StoreId, cache.TerminalId, cache.DeviceId))
            throw new InvalidOperationException("QA_OFFLINE_SCOPE_INVALID");
        var path = Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
            "JALLAVAN", "POS", PosReleaseIdentity.Current.Namespace, $"qa-products-{scope.DeviceId:N}.db");
        var local = new TesterLocalOperationalStore(path);
        await local.InitializeAsync(ct);
        if (!await local.BootstrapMaterializedAsync(ct))
        {
            await local.BootstrapAsync(
                new TesterCatalogueComposition(cache.Identity, cache.Products, cache.ResumeCursor), ct);
            var categories = cache.Products
                .Where(x => x.PrimaryCategoryId is not null)
                .GroupBy(x => x.PrimaryCategoryId!.Value)
                .Select(group => new PosCategoryProjection(
                    group.Key, group.First().Category, null, 0, false, "ACTIVE", 1));
            await local.SeedReferenceDataAsync(categories,
                Array.Empty<PosTaxClassProjection>(), ct);
        }
        return local;
    }

    private static async Task ReadQaLocalCatalogueAsync(string input, string output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(60));
        var ct = timeout.Token;
        var request = JsonSerializer.Deserialize<QaOfflinePreparationRequest>(await File.ReadAllTextAsync(input, ct), QaJson);
        var local = await OpenQaProductStoreAsync(request.Scope, ct);
        var snapshot = await local.LoadAsync(
            request.Scope.TenantId, request.Scope.StoreId, request.Scope.TerminalId, request.Scope.DeviceId, ct) ??
            throw new InvalidOperationException("QA_OFFLINE_CATALOGUE_REQUIRED");
        var categories = await local.CategoriesAsync(ct);
        var taxes = await local.TaxClassesAsync(ct);
        var qaProducts = await QaProductCardsAsync(local, snapshot.Products, ct);
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new
        {
            SchemaVersion = 1,
            Scope = new
            {
                request.Scope.TenantId,
                request.Scope.StoreId,
                request.Scope.TerminalId,
                request.Scope.DeviceId,
                TerminalCode = snapshot.Identity.TerminalCode,
                DeviceName = snapshot.Identity.TerminalName,
            },
            Products = qaProducts,
            snapshot.ResumeCursor,
            Categories = categories.Where(x => x.Status == "ACTIVE"),
            Taxes = taxes.Where(x => x.CurrentRate is not null),
        }), ct);
    }

    private static async Task<IReadOnlyList<ProductCardModel>> QaProductCardsAsync(
        TesterLocalOperationalStore local,
        IReadOnlyList<ProductCardModel> cards,
        CancellationToken ct)
    {
        var categories = await local.CategoriesAsync(ct);
        var groups = categories.ToDictionary(x => x.Id, x => x.Name);
        var authority = TesterCatalogueCache.TryLoad()?.OfflineAuthority;
        var fees = (authority?.Products ?? Array.Empty<OfflineProductProjection>())
            .Where(product => product.DrsConfigurationId is not null && product.DrsFee > 0)
            .GroupBy(product => product.ProductId)
            .ToDictionary(group => group.Key, group => group.Max(product => product.DrsFee));
        return cards.Select(card => card with {
            Category = card.PrimaryCategoryId is { } id &&
                groups.TryGetValue(id, out var group) ? group : card.Category,
            DrsFee = fees.GetValueOrDefault(card.Id, card.DrsFee),
        }).ToArray();
    }

    private static async Task SaveQaProductCacheAsync(
        TesterLocalOperationalStore local, QaScope scope, CancellationToken ct)
    {
        var snapshot = await local.LoadAsync(
            scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId, ct) ??
            throw new InvalidOperationException("QA_OFFLINE_CATALOGUE_REQUIRED");
        var previous = TesterCatalogueCache.TryLoad();
        TesterCatalogueCache.Save(new TesterCatalogueComposition(
            snapshot.Identity,
            await QaProductCardsAsync(local, snapshot.Products, ct),
            snapshot.ResumeCursor), previous?.OfflineAuthority);
    }

    private static async Task ReadQaLocalInventoryAsync(string input, string output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(25));
        var ct = timeout.Token;
        var request = JsonSerializer.Deserialize<QaOfflinePreparationRequest>(await File.ReadAllTextAsync(input, ct), QaJson);
        using var session = TesterCentralRuntimeSession.FromActivatedDevice();
        var gateway = await OpenQaOfflineGatewayAsync(session, request.Scope, ct);
        var rows = gateway is null
            ? Array.Empty<OfflineLocalInventory>()
            : await gateway.LocalInventoryAsync(ct);
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(rows), ct);
    }

    private static async Task<OfflineCapableSaleGateway?> OpenQaOfflineGatewayAsync(
        TesterCentralRuntimeSession session, QaScope scope, CancellationToken ct)
    {
        var catalogue = TesterCatalogueCache.TryLoad();
        var authority = catalogue?.OfflineAuthority;
        if (authority is null || scope != new QaScope(
            catalogue!.TenantId, catalogue.StoreId, catalogue.TerminalId, catalogue.DeviceId))
        {
            return null;
        }
        var receipt = TesterCentralRuntimeSession.ReadCachedReceiptSettings(scope.TenantId, scope.StoreId);
        if (receipt is not null)
        {
            authority = authority with {
                Receipt = authority.Receipt with {
                    LegalBusinessName = receipt.LegalName,
                    StoreDisplayName = receipt.StoreName,
                    Address = receipt.Address,
                    TaxNumber = receipt.TaxNumber,
                    Contact = receipt.Contact,
                    OpeningHours = receipt.Footer,
                },
            };
        }
        var composition = session.CreateCachedComposition(
            catalogue!.Identity, catalogue.Products, catalogue.ResumeCursor);
        var store = await OpenQaProductStoreAsync(scope, ct);
        var prepared = await session.EnableOfflineAsync(composition, authority, ct, store, false, true);
        return prepared.Composition.Sales as OfflineCapableSaleGateway;
    }

    private static async Task PrepareQaOfflineAuthorityAsync(string input, string output)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(50));
        var ct = timeout.Token;
        var request = JsonSerializer.Deserialize<QaOfflinePreparationRequest>(await File.ReadAllTextAsync(input, ct), QaJson);
        var catalogue = TesterCatalogueCache.TryLoad() ??
            throw new InvalidOperationException("QA_OFFLINE_CATALOGUE_REQUIRED");
        var identity = catalogue.Identity;
        if (request.Scope != new QaScope(identity.TenantId, identity.StoreId, identity.TerminalId, identity.DeviceId))
            throw new InvalidDataException("QA_OFFLINE_SCOPE_INVALID");

        using var session = TesterCentralRuntimeSession.FromActivatedDevice();
        var existing = await OpenQaOfflineGatewayAsync(session, request.Scope, ct);
        if (existing?.InventoryConvergence is { } convergence)
            await session.CatchUpSalesAsync(convergence, ct);
        var cash = session.CreateCashGateway();
        var cashSession = await cash.ActiveAsync(ct);
        if (cashSession is null)
        {
            var identifier = Guid.CreateVersion7();
            try { await cash.OpenAsync(0m, identifier, ct); }
            catch (TesterCentralApiException exception)
                when (exception.Code == "CASH_SESSION_ALREADY_ACTIVE") { }
            cashSession = await cash.ActiveAsync(ct);
        }
        var composition = session.CreateCachedComposition(
            identity, catalogue.Products, catalogue.ResumeCursor) with
        {
            ActiveCashSession = cashSession,
        };
        var prepared = await session.EnableOfflineAsync(composition, null, ct, null, false, true);
        if (prepared.Composition.OfflineSalesAvailable && prepared.Authority is not null)
            TesterCatalogueCache.Save(prepared.Composition, prepared.Authority);
        await File.WriteAllTextAsync(output, JsonSerializer.Serialize(new
        {
            Ready = prepared.Composition.OfflineSalesAvailable,
            Status = prepared.Composition.OfflineStatusReference,
        }), ct);
    }
}
