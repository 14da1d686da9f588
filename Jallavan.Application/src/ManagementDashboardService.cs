/*
 * Immutable data for a management dashboard: a snapshot bundles KPI values with hourly,
 * top-product and per-category series, plus a flag saying whether financial figures are visible.
 */
using System.Security.Cryptography;
using System.Text.Json;
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record ManagementCategoryPoint(
    Guid? CategoryId,
    string CategoryName,
    decimal Quantity,
    decimal MerchandiseRevenue);

public sealed record ManagementDashboardSnapshot(
    ManagementKpi Kpi,
    IReadOnlyList<ManagementHourlyPoint> Hourly,
    IReadOnlyList<ManagementProductPoint> TopProducts,
    IReadOnlyList<ManagementCategoryPoint> Categories,
    bool FinancialsVisible,
    decimal? UnclassifiedRefundSettlement);
