namespace Jallavan.Application;

/// <summary>
/// A reviewed lot for a store/product baseline.
/// </summary>
public sealed record LotBaselineItem(
    Guid? LotId,
    decimal Quantity,
    DateOnly? ExpiryDate = null,
    string? SupplierLotNumber = null,
    string Evidence = "Reviewed physical lot");
