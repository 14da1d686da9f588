/*
 * Bundles what the tester runtime hands the POS shell: device identity, loaded products and
 * transactions, diagnostics, a gateway for each operation area, and the active cash session.
 * Offline sales are off by default.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record TesterOperationalComposition(
    DeviceBootstrapIdentity Identity,
    IReadOnlyList<ProductCardModel> Products,
    IReadOnlyList<PosTransactionRow> Transactions,
    SyncDiagnostics Diagnostics,
    IPosWebOrderGateway WebOrders,
    IPosSaleGateway Sales,
    IPosProductGateway ProductManagement,
    IPosInventoryGateway InventoryManagement,
    IPosCashGateway CashManagement,
    PosCashSessionProjection ActiveCashSession,
    bool OfflineSalesAvailable = false,
    string OfflineStatusReference = "TESTER_OFFLINE_NOT_INITIALIZED",
    string? ResumeCursor = null,
    IOfflineConvergenceStore? OfflineConvergence = null);
