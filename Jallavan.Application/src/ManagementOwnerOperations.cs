/*
 * Records for reading and saving a product's purchase cost, target margin and package barcode; the
 * save command repeats a snapshot's version and package barcode id so the caller states what it
 * last saw.
 */
namespace Jallavan.Application;

public sealed record AdvancedProductSnapshot(
    Guid ProductId,
    long ProductVersion,
    decimal PurchaseCostBrutto,
    decimal TargetGrossMargin,
    Guid? PackageBarcodeId,
    string? PackageEan,
    decimal? PackageQuantity);

public sealed record SaveAdvancedProductCommand(
    Guid TenantId,
    Guid ProductId,
    long ExpectedProductVersion,
    Guid? ExpectedPackageBarcodeId,
    decimal PurchaseCostBrutto,
    decimal TargetGrossMargin,
    string? PackageEan,
    decimal? PackageQuantity,
    Guid OperationId,
    ManagementActor Actor);
