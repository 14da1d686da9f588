/*
 * Models for the point-of-sale cart: an immutable product card record describing a sellable item,
 * and a mutable cart line that holds quantity and a per-unit discount. Cart line totals are
 * computed on each read from UnitPrice, Discount, Quantity and the DRS fields, and are never
 * stored. Pricing state changes through InitializePricing, the two manual-pricing methods or
 * RemoveManual. The manual methods and RemoveManual ask CartLineManualPriceCalculator for a
 * resulting unit price and store its difference from UnitPrice as Discount. Property-change events
 * let bound views refresh every dependent value.
 */
using System.ComponentModel;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record ProductCardModel(
    Guid Id,
    string Name,
    decimal Price,
    string Category,
    string? Barcode = null,
    bool Drs = false,
    bool AgeRestricted = false,
    string? Image = null,
    decimal DrsFee = 0,
    decimal Discount = 0,
    decimal? ConfiguredAkcioPrice = null,
    decimal AutomaticPromotionRemaining = 0,
    decimal AvailableQuantity = 0,
    decimal Amount = 1,
    string Unit = "pcs",
    long Version = 1,
    Guid? PrimaryCategoryId = null,
    Guid? DrsConfigurationId = null,
    string? AuthorityName = null,
    string? PackageEan = null,
    decimal? PackageQuantity = null,
    Guid? TaxClassId = null,
    decimal PurchaseCostBrutto = 0,
    decimal TargetGrossMargin = 0,
    decimal DrsQuantityPerMerchandiseUnit = 0,
    IReadOnlyList<ProductBarcodeBinding>? Barcodes = null)
{
    public bool WebshopEnabled { get; init; }
    /// <summary>
    /// Only a positive Discount counts as a discount, so zero or a negative value reads as none.
    /// </summary>
    public bool HasDiscount => Discount > 0;
}

public sealed class CartLineModel : INotifyPropertyChanged
{
    /// <summary>
    /// A new version-7 GUID is generated for each instance, so two lines for the same product still
    /// have distinct ids.
    /// </summary>
    public Guid Id { get; } = Guid.CreateVersion7();
    public Guid? ProductId { get; init; }
    public required string Name { get; init; }
    public required decimal UnitPrice { get; init; }
    public string? Barcode { get; init; }
    public string? Image { get; init; }
    public decimal DrsFee { get; init; }
    public decimal DrsQuantityPerMerchandiseUnit { get; init; }
    public decimal? ConfiguredAkcioPrice { get; init; }
    public decimal AutomaticPromotionRemaining { get; init; }
    public decimal? AutomaticPromotionPrice { get; init; }
    public bool IsGeneric => ProductId is null;
    /// <summary>
    /// Both the fee and the per-unit DRS quantity must be positive, otherwise the line shows no DRS
    /// label.
    /// </summary>
    public bool HasDrs => DrsFee > 0 && DrsQuantityPerMerchandiseUnit > 0;
    public bool HasDiscount => Discount > 0;
    public bool IsManual => PricingSource is "MANUAL_PERCENT" or "MANUAL_AKCIO";
    public bool HasConfiguredAkcio => ConfiguredAkcioPrice.HasValue;
    public bool IsLastAdded { get; private set; }
    private decimal _quantity = 1;
    private decimal _discount;
    private decimal? _manualPercent;
    /// <summary>
    /// Holds one of NORMAL, AUTOMATIC_PROMOTION, MANUAL_PERCENT or MANUAL_AKCIO, and the derived
    /// switches map these strings.
    /// </summary>
    private string _pricingSource = "NORMAL";

    public decimal Discount
    {
        get => _discount;
        private set
        {
            _discount = value;
            NotifyPricing();
        }
    }

    public decimal? ManualPercent
    {
        get => _manualPercent;
        private set
        {
            _manualPercent = value;
            NotifyPricing();
        }
    }

    public string PricingSource
    {
        get => _pricingSource;
        private set
        {
            _pricingSource = value;
            NotifyPricing();
        }
    }

    public string PricingEvidence => PricingSource switch
    {
        "MANUAL_PERCENT" => $"MANUÁLIS {ManualPercent:0}%",
        "MANUAL_AKCIO" => "MANUÁLIS AKCIÓ",
        "AUTOMATIC_PROMOTION" => "AUTOMATIKUS AKCIÓ",
        _ => "NORMÁL ÁR"
    };

    /// <summary>
    /// For example, a UnitPrice of 1000 with a Discount of 200 is charged at 800 per unit.
    /// </summary>
    public decimal ChargedUnitPrice => UnitPrice - Discount;

    public CartDiscountSource DiscountSource => PricingSource switch
    {
        "MANUAL_PERCENT" => CartDiscountSource.LINE,
        "MANUAL_AKCIO" => CartDiscountSource.MANUAL_AKCIO,
        "AUTOMATIC_PROMOTION" => CartDiscountSource.PROMOTION,
        _ => CartDiscountSource.NONE
    };

    public decimal Quantity
    {
        get => _quantity;
        set
        {
            // Zero and negative quantities are rejected, so removing a line has to happen
            // elsewhere.
            if (value <= 0) throw new ArgumentOutOfRangeException();
            _quantity = value;
            // Raises an event for every property that scales with quantity. ChargedUnitPrice is
            // per unit and is left out.
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Quantity)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DrsLabel)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MerchandiseTotal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DrsTotal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(DiscountTotal)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(MerchandisePayable)));
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(Total)));
        }
    }
    public string DrsLabel => HasDrs
        ? $"DRS × {DrsQuantityPerMerchandiseUnit * Quantity:N0}"
        : "";
    public decimal MerchandiseTotal => UnitPrice * Quantity;
    /// <summary>
    /// For example, a fee of 50 with 2 DRS units per item and quantity 3 gives 300.
    /// </summary>
    public decimal DrsTotal => DrsFee * DrsQuantityPerMerchandiseUnit * Quantity;
    public decimal DiscountTotal => Discount * Quantity;
    public decimal MerchandisePayable => MerchandiseTotal - DiscountTotal;
    /// <summary>
    /// The discount reduces only the merchandise part, and DRS is added on top undiscounted.
    /// </summary>
    public decimal Total => MerchandisePayable + DrsTotal;

    public void InitializePricing(decimal discount)
    {
        // Backing fields are written directly so that notifications are raised once, after both
        // are set.
        _discount = discount;
        _pricingSource = discount > 0
            ? "AUTOMATIC_PROMOTION"
            : "NORMAL";
        NotifyPricing();
    }

    public void ApplyManualPercent(decimal percent)
    {
        // The resulting price is obtained before any state changes. The fields are then set
        // directly, and the Discount setter raises one batch of notifications that also covers
        // ManualPercent and PricingSource.
        var resultingUnitPrice = CartLineManualPriceCalculator.Percentage(UnitPrice, percent);
        _manualPercent = percent;
        _pricingSource = "MANUAL_PERCENT";
        // For example, a UnitPrice of 1000 with a resulting price of 900 stores a Discount of 100.
        Discount = UnitPrice - resultingUnitPrice;
    }

    public void ApplyManualAkcio()
    {
        var resultingUnitPrice = CartLineManualPriceCalculator.ConfiguredAkcio(
            UnitPrice,
            ConfiguredAkcioPrice);
        _manualPercent = null;
        _pricingSource = "MANUAL_AKCIO";
        Discount = UnitPrice - resultingUnitPrice;
    }

    public void RemoveManual()
    {
        _manualPercent = null;
        var resultingUnitPrice = CartLineManualPriceCalculator.AfterManualRemoval(
            UnitPrice,
            AutomaticPromotionPrice,
            AutomaticPromotionRemaining);
        // The automatic promotion is restored only when the recalculated price is below UnitPrice;
        // otherwise the line returns to normal pricing.
        _pricingSource = resultingUnitPrice < UnitPrice
            ? "AUTOMATIC_PROMOTION"
            : "NORMAL";
        Discount = UnitPrice - resultingUnitPrice;
    }
    public void SetLastAdded(bool value)
    {
        // Skipping an unchanged value avoids redundant change events.
        if (IsLastAdded == value) return;
        IsLastAdded = value;
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(IsLastAdded)));
    }
    private void NotifyPricing()
    {
        // Lists the properties that depend on the discount or pricing source. MerchandiseTotal and
        // DrsTotal do not depend on the discount and are not raised here.
        foreach (var property in new[]
        {
            nameof(Discount),
            nameof(HasDiscount),
            nameof(ManualPercent),
            nameof(PricingSource),
            nameof(PricingEvidence),
            nameof(ChargedUnitPrice),
            nameof(DiscountTotal),
            nameof(MerchandisePayable),
            nameof(Total),
            nameof(IsManual)
        })
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(property));
    }

    public event PropertyChangedEventHandler? PropertyChanged;
}
