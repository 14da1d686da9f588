/*
 * Builds the product card model shown after a product is created, combining the created product
 * snapshot with a category string supplied by the caller. The display name comes from the
 * formatter applied to name, amount, unit and DRS flag, while the raw name is kept separately as
 * AuthorityName.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

internal static class CreatedProductCardProjection
{
    /// <summary>
    /// Available quantity is taken from the creation result's Stock rather than from the snapshot,
    /// and the EAN, package EAN and package quantity also come from the result; the two unnamed 0m
    /// arguments are always zero whatever the input.
    /// </summary>
    public static ProductCardModel Project(
        PosProductCreateResult created,
        string category) =>
        new(
            created.Product.ProductId,
            ProductDisplayNameFormatter.Format(
                created.Product.Name,
                created.Product.Amount,
                created.Product.Unit,
                created.Product.DrsApplicable),
            created.Product.SellingPriceBrutto,
            category,
            created.Ean,
            created.Product.DrsApplicable,
            created.Product.AgeRestricted,
            created.Product.ImageReference,
            0m,
            0m,
            AvailableQuantity: created.Stock,
            Amount: created.Product.Amount,
            Unit: created.Product.Unit,
            Version: created.Product.Version,
            PrimaryCategoryId: created.Product.PrimaryCategoryId,
            DrsConfigurationId: created.Product.DrsConfigurationId,
            AuthorityName: created.Product.Name,
            PackageEan: created.PackageEan,
            PackageQuantity: created.PackageQuantity,
            TaxClassId: created.Product.TaxClassId,
            PurchaseCostBrutto: created.Product.PurchaseCostBrutto,
            TargetGrossMargin: created.Product.TargetGrossMargin,
            DrsQuantityPerMerchandiseUnit:
                created.Product.DrsQuantityPerMerchandiseUnit);
}
