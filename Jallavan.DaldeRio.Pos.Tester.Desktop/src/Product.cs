/*
 * Carries a product's catalogue fields for JSON, plus search-match and UI state that is kept out
 * of JSON by JsonIgnore. Only RecentlyEdited raises PropertyChanged, so changes to any other
 * property are not pushed to bound views. The search display properties read MatchedBarcode: when
 * it is set they show the matched role, multiplier and code, and otherwise they fall back to Ean.
 */
using System.ComponentModel;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace DorleNix;

public sealed class Product : INotifyPropertyChanged
{
    private bool _recentlyEdited;

    [JsonIgnore]
    public Guid CentralId { get; set; }

    [JsonIgnore]
    public Dictionary<string, JsonElement> EditExpected { get; set; }

    [JsonIgnore]
    public bool RecentlyEdited
    {
        get => _recentlyEdited;
        set
        {
            // Skips the notification when the value is unchanged.
            if (_recentlyEdited == value) return;
            _recentlyEdited = value;
            PropertyChanged?.Invoke(this, new PropertyChangedEventArgs(nameof(RecentlyEdited)));
        }
    }

    public event PropertyChangedEventHandler PropertyChanged;

    public long Version { get; set; }

    [JsonIgnore]
    public Guid? PrimaryCategoryId { get; set; }

    [JsonIgnore]
    public Guid? TaxClassId { get; set; }

    [JsonIgnore]
    public Guid? DrsConfigurationId { get; set; }

    [JsonIgnore]
    public decimal PurchaseCostBrutto { get; set; }

    [JsonIgnore]
    public decimal TargetGrossMargin { get; set; }

    [JsonIgnore]
    public ProductSearchActionContext SearchActionContext { get; set; }

    [JsonIgnore]
    public string BarcodeContextText =>
        !string.IsNullOrWhiteSpace(MatchedBarcode)
            ? $"{MatchedBarcodeRole} — {MatchedBarcodeMultiplier:0.###} db · EAN {MatchedBarcode}"
            : "";

    [JsonIgnore]
    public string SearchBarcodeText =>
        !string.IsNullOrWhiteSpace(MatchedBarcode) ? MatchedBarcode : Ean;

    [JsonIgnore]
    public string SearchBarcodePrefix =>
        !string.IsNullOrWhiteSpace(MatchedBarcode)
            ? $"{MatchedBarcodeRole} — {MatchedBarcodeMultiplier:0.###} db · EAN "
            : "EAN ";

    public int? SyncedStock { get; set; }
    public decimal Price { get; set; }
    public decimal Amount { get; set; }
    public int Stock { get; set; }
    public bool HasDrs { get; set; }
    public bool AgeRestricted { get; set; }
    public bool WebshopEnabled { get; set; }
    public int PackageQuantity { get; set; }
    public bool IsDeleted { get; set; }
    public bool IsLocal { get; set; }

    [JsonIgnore]
    public string PriceText => $"{Price:N0} Ft";

    [JsonIgnore]
    public bool CanDeleteTile => string.IsNullOrWhiteSpace(Ean) || Ean.StartsWith("NOEAN:");

    public List<Jallavan.Application.ProductBarcodeBinding> Barcodes { get; set; } = new();

    [JsonIgnore]
    public string MatchedBarcode { get; set; } = "";

    /// <summary>
    /// Together with a multiplier of 1, these defaults make an unmatched product read as a single
    /// unit.
    /// </summary>
    [JsonIgnore]
    public string MatchedBarcodeRole { get; set; } = "UNIT";

    [JsonIgnore]
    public decimal MatchedBarcodeMultiplier { get; set; } = 1m;

    [JsonIgnore]
    public string MatchedQuery { get; set; } = "";

    public string Ean { get; set; } = "";
    public string Name { get; set; } = "";

    [JsonIgnore]
    public string AuthorityName { get; set; } = "";

    public string Category { get; set; } = "";
    public string Unit { get; set; } = "";
    public List<string> WebshopCategories { get; set; } = new();
    public int DrsQuantity { get; set; } = 1;
    public string PackageEan { get; set; } = "";
    public string ImagePath { get; set; } = "";
    public string ImageHash { get; set; } = "";
}
