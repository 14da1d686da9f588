/*
 * Immutable record of supplier observations for one product, with optional reference and lowest
 * entries.
 */
namespace Jallavan.Application;
public sealed record SupplierComparisonResult(Guid ProductId,Guid? StoreId,string ReferenceStrategy,SupplierComparisonItem? Reference,SupplierComparisonItem? Lowest,IReadOnlyList<SupplierComparisonItem> Observations,bool QualifiesForSuggestion);
