using System.Windows;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Jallavan.Pos.Desktop.Runtime;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Pos.Desktop;

/// <summary>
/// Jallavan.Pos.Desktop.exe: first-run activation when the device has none, the catalogue and the
/// operational gateways from Central, then the cashier window with its management workspaces.
/// </summary>
public partial class App
{
    /// <summary>Exit code of a start that ends with the device still not activated.</summary>
    private const int ActivationIncomplete = 75;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _ = StartAsync();
    }

    private async Task StartAsync()
    {
        try
        {
            if (!DeviceFirstRunState.HasUsableBinding() && new DeviceFirstRunWindow().ShowDialog() != true)
            {
                Shutdown(ActivationIncomplete);
                return;
            }
            var runtime = TesterCentralRuntimeSession.FromActivatedDevice();
            // LoadCatalogueAsync (verified identity and catalogue), then LoadOperationalAsync with offline sales.
            var composition = await runtime.LoadAsync();
            var identity = composition.Identity;

            // Purchasing, stocktake, transfer and reorder have no Central route: their operations are
            // 007's, on the database of TenantDbContextFactory (JALLAVAN_TEST_DB), for the device's tenant.
            var database = new TenantDbContextFactory();
            var clock = new SystemClock();
            // The POS holds no operator role (its operator session carries capabilities only): the device
            // acts as its till's cashier does (STAFF, as SalesShellViewModel's pricing actor), so the
            // manager-only steps stay refused by their own rules.
            var actor = $"device:{identity.DeviceId:D}";
            const PlatformRole role = PlatformRole.STAFF;
            Guid? supplierId, destinationStoreId;
            EffectiveFeatureSnapshot features;
            await using (var db = database.Create(identity.TenantId))
            {
                // Receiving takes one supplier and a transfer one destination store: the first active ones.
                supplierId = await db.Suppliers.Where(x => x.Status == SupplierStatus.ACTIVE)
                    .OrderBy(x => x.DisplayName ?? x.LegalName).Select(x => (Guid?)x.Id).FirstOrDefaultAsync();
                destinationStoreId = await db.Stores.Where(x => x.Id != identity.StoreId && x.Status == RecordStatus.ACTIVE)
                    .OrderBy(x => x.Name).Select(x => (Guid?)x.Id).FirstOrDefaultAsync();
                // The tenant's features decide the quick webshop, reorder and history buttons.
                features = await new EfCapabilityService(db, clock).SnapshotAsync(identity.TenantId, identity.StoreId, clock.UtcNow);
            }
            var viewModel = SalesShellViewModel.CreateOperational(identity.StoreName, composition.Products, composition.WebOrders, composition.Sales, composition.Transactions);
            viewModel.ApplyFeatureSnapshot(features);

            var window = new MainWindow(identity.StoreName,
                reorderActions: new QuickReorderActions(new TenantReorderOperations(database, identity.TenantId, clock), identity.TenantId, identity.StoreId,
                    new ReorderActor(actor, role), TimeSpan.FromDays(ReorderPolicyValues.ImplicitDisabled.TargetCoverageDays!.Value)),
                purchasingOperations: new TenantPurchasingOperations(database, identity.TenantId, clock),
                purchasingContext: new PurchasingSessionContext(identity.TenantId, identity.StoreId, actor, role),
                purchasingSupplierId: supplierId,
                stocktakeOperations: new TenantStocktakeOperations(database, identity.TenantId, clock),
                stocktakeContext: new StocktakeWorkspaceContext(identity.TenantId, identity.StoreId, new StocktakeActor(actor, role)),
                viewModel: viewModel,
                productManagement: composition.ProductManagement,
                transactionManagement: composition.Sales,
                inventoryManagement: composition.InventoryManagement,
                syncDiagnostics: composition.Diagnostics,
                operationalInventory: true,
                cashManagement: composition.CashManagement,
                activeCashSession: composition.ActiveCashSession,
                operationalShell: true,
                syncDiagnosticsRefresh: runtime.QuerySyncDiagnosticsAsync,
                transferOperations: new TenantStockTransferOperations(database, identity.TenantId, clock),
                transferContext: destinationStoreId is { } destination
                    ? new StockTransferWorkspaceContext(identity.TenantId, identity.StoreId, destination, new StockTransferActor(actor, role))
                    : null);
            MainWindow = window;
            ShutdownMode = ShutdownMode.OnMainWindowClose;
            window.Show();
        }
        catch (Exception error)
        {
            MessageBox.Show("A JALLAVAN POS nem indult el: " + DeviceFirstRunWindow.SafeCode(error), "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }
}
