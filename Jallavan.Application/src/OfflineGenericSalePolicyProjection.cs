/*
 * Immutable record pairing a policy with category, tax class and rate, version and flags.
 */
namespace Jallavan.Application;

public sealed record OfflineGenericSalePolicyProjection(
    Guid PolicyId,
    Guid CategoryId,
    string CategoryName,
    string ReceiptName,
    Guid TaxClassId,
    decimal TaxRate,
    bool AgeRestricted,
    long Version,
    bool Active);
