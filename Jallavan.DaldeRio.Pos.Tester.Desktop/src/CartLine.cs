/*
 * Holds one cart line's pricing, note and UI flags, and raises PropertyChanged so bound views
 * refresh. The computed properties have no setters, so each setter that feeds them also raises
 * change events for HasDiscount, DiscountedPrice, Total, PriceDisplay or NoteDisplay. The unit
 * price is AuthoritativeDiscountedPrice when it is set, and otherwise comes from the percent
 * calculator. Clone copies the stored values into a fresh line but not IsLastAdded,
 * IsOperatorSelected or event subscribers.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;
using System.Text.Json.Serialization;

namespace DorleNix;

public sealed class CartLine : INotifyPropertyChanged
{
    private bool _isLastAdded;
    private bool _isOperatorSelected;
    private decimal _discountPercent;
    private decimal? _authoritativeDiscountedPrice;
    /// <summary>
    /// Starts at 1 so a new line counts one item, matching the setter's lower bound.
    /// </summary>
    private int _quantity = 1;
    private string _note = "";

    [JsonIgnore]
    public bool IsLastAdded
    {
        get => _isLastAdded;
        set
        {
            // The early return stops PropertyChanged from firing when the value does not change.
            if (_isLastAdded == value) return;
            _isLastAdded = value;
            Changed(nameof(IsLastAdded));
        }
    }

    [JsonIgnore]
    public bool IsOperatorSelected
    {
        get => _isOperatorSelected;
        set
        {
            if (_isOperatorSelected == value) return;
            _isOperatorSelected = value;
            Changed(nameof(IsOperatorSelected));
        }
    }

    public bool IsAgeRestricted { get; set; }
    public bool IsOpenItem { get; set; }
    public decimal OriginalPrice { get; set; }
    public bool IsDrs { get; set; }
    public bool HasDrsFee { get; set; }

    public int Quantity
    {
        get => _quantity;
        set
        {
            // Values below 1 are raised to 1, so 0 or -3 both give 1. The events fire even when
            // the value is unchanged.
            _quantity = Math.Max(1, value);
            Changed(nameof(Quantity));
            Changed(nameof(Total));
            Changed(nameof(DiscountedPrice));
        }
    }

    public decimal DiscountPercent
    {
        get => _discountPercent;
        set
        {
            // Kept within 0 to 100, so 150 becomes 100 and -5 becomes 0.
            _discountPercent = Math.Clamp(value, 0m, 100m);
            Changed(nameof(DiscountPercent));
            Changed(nameof(HasDiscount));
            Changed(nameof(Total));
            Changed(nameof(DiscountedPrice));
            Changed(nameof(PriceDisplay));
        }
    }

    public decimal? AuthoritativeDiscountedPrice
    {
        get => _authoritativeDiscountedPrice;
        set
        {
            // Null makes DiscountedPrice fall back to the percent-based calculation.
            _authoritativeDiscountedPrice = value;
            Changed(nameof(AuthoritativeDiscountedPrice));
            Changed(nameof(Total));
            Changed(nameof(DiscountedPrice));
            Changed(nameof(PriceDisplay));
        }
    }

    public string Note
    {
        get => _note;
        set
        {
            // Null becomes an empty string, so Note and NoteDisplay never hold null.
            _note = value ?? "";
            Changed(nameof(Note));
            Changed(nameof(NoteDisplay));
        }
    }

    [JsonIgnore]
    public bool HasDiscount => DiscountPercent > 0m;

    [JsonIgnore]
    public decimal DiscountedPrice =>
        AuthoritativeDiscountedPrice ?? Jallavan.Application.HufPromotionPriceCalculator.Apply(OriginalPrice, DiscountPercent);

    [JsonIgnore]
    public decimal Total => DiscountedPrice * Quantity;

    [JsonIgnore]
    public string PriceDisplay =>
        DiscountPercent > 0m
            ? $"{OriginalPrice:N0} → {DiscountedPrice:N0} Ft (-{DiscountPercent:0.##}%)"
            : $"{OriginalPrice:N0} Ft";

    [JsonIgnore]
    public string NoteDisplay => !string.IsNullOrWhiteSpace(Note) ? "Megjegyzés: " + Note : "";

    public event PropertyChangedEventHandler PropertyChanged;

    private void Changed([CallerMemberName] string name = null)
    {
        PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(name));
    }

    /// <summary>
    /// Assigning Quantity and DiscountPercent through their setters clamps them again, which has no
    /// effect on values already in range.
    /// </summary>
    public CartLine Clone()
    {
        return new CartLine
        {
            IsAgeRestricted = IsAgeRestricted,
            Ean = Ean,
            IsOpenItem = IsOpenItem,
            OpenItemType = OpenItemType,
            OpenItemCategory = OpenItemCategory,
            Name = Name,
            OriginalPrice = OriginalPrice,
            Quantity = Quantity,
            DiscountPercent = DiscountPercent,
            AuthoritativeDiscountedPrice = AuthoritativeDiscountedPrice,
            Note = Note,
            IsDrs = IsDrs,
            ParentEan = ParentEan,
            HasDrsFee = HasDrsFee,
            DrsUnitsPerItem = DrsUnitsPerItem,
            ImagePath = ImagePath
        };
    }

    public string Ean { get; set; } = "";
    public string OpenItemType { get; set; } = "";
    public string OpenItemCategory { get; set; } = "";
    public string Name { get; set; } = "";
    public string ParentEan { get; set; } = "";
    public int DrsUnitsPerItem { get; set; } = 1;
    public string ImagePath { get; set; } = "";
}
