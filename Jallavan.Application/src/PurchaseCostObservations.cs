namespace Jallavan.Application;

/// <summary>Observação valorada e recalculável de um recebimento vigente.</summary>
/// <param name="Limitation">Descreve o que não pode ser inferido dos dados observados.</param>
public sealed record PurchaseCostObservation(
    Guid ReceivingId,
    string ReceivingReference,
    Guid ReceivingLineId,
    Guid ProductId,
    Guid SupplierId,
    Guid MappingId,
    Guid StoreId,
    DateTimeOffset ObservedAt,
    ObservationDateSource DateSource,
    int AgeDays,
    ObservationFreshness Freshness,
    string Currency,
    decimal? BruttoUnitCost,
    decimal? NetUnit,
    decimal? VatRate,
    decimal? SupplierQuantity,
    string SupplierUnit,
    decimal? PackageMultiplier,
    decimal? MerchandiseQuantity,
    PurchaseCostComparability Comparability,
    string Limitation);

/// <summary>Custo de um fornecedor numa comparação entre fornecedores.</summary>
/// <param name="Limitation">Descreve o que não pode ser inferido do intervalo observado.</param>
public sealed record SupplierComparisonItem(
    Guid SupplierId,
    Guid MappingId,
    Guid ReceivingLineId,
    decimal Cost,
    string Currency,
    DateTimeOffset ObservedAt,
    int AgeDays,
    ObservationFreshness Freshness,
    bool SupplierActive,
    bool MappingActive,
    decimal? SavingsPerUnit,
    decimal? SavingsPercent,
    string Limitation);
