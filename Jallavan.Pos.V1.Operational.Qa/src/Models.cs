/*
 * Data models for products, cart lines, held carts and sale records, plus the cart-total
 * arithmetic. Product and CartLine raise PropertyChanged from their setters, including for
 * computed members that depend on the changed field. JsonIgnore keeps computed and view-only
 * members out of the JSON. CartLine prices feed CheckoutAmounts.Total, which HeldCart.Total calls
 * with the held cart's percent.
 */
using System.ComponentModel; namespace DorleNix; using System.Runtime.CompilerServices; using System.Text.Json.Serialization; public sealed class Product : INotifyPropertyChanged
{
    public string Ean { get; set; } = ""; public string Name { get; set; } = ""; private string _category = ""; public string Unit { get; set; } = ""; public List<string> WebshopCategories { get; set; } = new();
    private bool _recentlyEdited; 
    [JsonIgnore]
    public System.Collections.Generic.Dictionary<string,System.Text.Json.JsonElement>? EditExpected{get;set;}
    [JsonIgnore] public bool RecentlyEdited { get => _recentlyEdited; set { if(_recentlyEdited==value)return; _recentlyEdited=value; PropertyChanged?.Invoke(this,new(nameof(RecentlyEdited)));}}
    public event PropertyChangedEventHandler? PropertyChanged;
    [JsonIgnore] public decimal? SoldQuantity { get => soldQuantity; set { if(soldQuantity==value) return; soldQuantity=value; PropertyChanged?.Invoke(this,new(nameof(SoldQuantity)));} } private decimal? soldQuantity;
    public long Version { get; set; }
    public int? SyncedStock { get; set; }
    /// <summary>
    /// Stock changes also raise StockDisplay, but only when CentralStock is null, because only then
    /// does StockDisplay show Stock.
    /// </summary>
    public decimal Price { get; set; } public string Category { get => _category; set { if (_category == value) return; _category = value; PropertyChanged?.Invoke(this, new(nameof(Category))); } } public decimal Amount { get; set; } private int _stock; public int Stock { get => _stock; set { if (_stock == value) return; _stock = value; PropertyChanged?.Invoke(this, new(nameof(Stock))); if (!CentralStock.HasValue) PropertyChanged?.Invoke(this, new(nameof(StockDisplay))); } }
    public bool HasDrs { get; set; } public int PackageQuantity { get; set; } = 1; public int DrsQuantity { get; set; } = 1;
    public bool? CentralAgeRestricted { get; set; }
    public string PackageEan { get; set; } = "";
    private decimal? _centralStock; public decimal? CentralStock { get=>_centralStock; set { if(_centralStock==value)return; _centralStock=value; PropertyChanged?.Invoke(this,new(nameof(StockDisplay)));} }
    /// <summary>
    /// A known central stock overrides the local count: CentralStock 12.5 shows 12.5 whatever Stock
    /// holds, while null falls back to Stock.
    /// </summary>
    [JsonIgnore] public decimal StockDisplay => CentralStock ?? Stock;
    [JsonIgnore] public string[] SearchBarcodes { get; set; } = Array.Empty<string>();
    public bool WebshopEnabled { get; set; }
    public bool IsDeleted { get; set; } public bool IsLocal { get; set; } private string _imagePath = ""; public string ImagePath { get=>_imagePath; set{ if(_imagePath==value)return; _imagePath=value; PropertyChanged?.Invoke(this,new(nameof(ImagePath))); PropertyChanged?.Invoke(this,new(nameof(HasTileBackground)));}}
    /// <summary>
    /// True only for NOEAN: codes, in any letter case, that have a non-blank image path.
    /// </summary>
    [JsonIgnore] public bool HasTileBackground => Ean.StartsWith("NOEAN:", StringComparison.OrdinalIgnoreCase) && !string.IsNullOrWhiteSpace(ImagePath);
    public string ImageHash { get; set; } = ""; [JsonIgnore] public string PriceText => $"{Price:N0} Ft"; [JsonIgnore] public bool CanDeleteTile => string.IsNullOrWhiteSpace(Ean) || Ean.StartsWith("NOEAN:");
}
public sealed class CartLine : INotifyPropertyChanged
{
    public string Ean { get; set; } = ""; public string Name { get; set; } = ""; private int _quantity = 1; private string _note = ""; private bool _isLastAdded;
    [JsonIgnore] public bool IsLastAdded { get => _isLastAdded; set { if (_isLastAdded == value) return; _isLastAdded = value; Changed(); } }
    public bool IsAgeRestricted { get; set; } public decimal OriginalPrice { get; set; } public bool IsDrs { get; set; } public string ParentEan { get; set; } = ""; public bool HasDrsFee { get; set; } public int DrsUnitsPerItem { get; set; } = 1;
    /// <summary>
    /// Setting ImagePath also raises CartImagePath, which shows it for non-deposit lines. Deposit
    /// (IsDrs) lines always show the bundled DRS image instead.
    /// </summary>
    private string _cartImagePath = ""; public string ImagePath { get => _cartImagePath; set { if (_cartImagePath == value) return; _cartImagePath = value; Changed(); Changed(nameof(CartImagePath)); } } [JsonIgnore] public string CartImagePath => IsDrs ? "pack://application:,,,/Assets/DRS.jpg" : ImagePath;
    [JsonIgnore] public System.Windows.Media.Brush CartImageBackground => IsDrs ? System.Windows.Media.Brushes.White : System.Windows.Media.Brushes.Transparent;
    /// <summary>
    /// Quantity feeds Total, PriceDisplay, IsReturn and IsNegativeAmount, so each of these is
    /// raised here too.
    /// </summary>
    public int Quantity { get => _quantity; set { if (_quantity == value) return; _quantity = value; Changed(); Changed(nameof(Total)); Changed(nameof(PriceDisplay)); Changed(nameof(IsReturn)); Changed(nameof(IsNegativeAmount)); } }
    /// <summary>
    /// The percent is clamped to 0–100, so 120 becomes 100, and it is forced to 0 on negative-price
    /// lines. Unlike Quantity, every set raises notifications even when the value is unchanged.
    /// </summary>
    private decimal _discountPercent; public decimal DiscountPercent { get => _discountPercent; set { _discountPercent = OriginalPrice<0m ? 0m : Math.Clamp(value,0m,100m); Changed();Changed(nameof(Total));Changed(nameof(DiscountedPrice));Changed(nameof(PriceDisplay)); } }
    public string Note { get => _note; set { _note = value ?? ""; Changed();Changed(nameof(NoteDisplay)); } }
    /// <summary>
    /// Negative prices pass through untouched. Others are rounded to whole units with midpoints
    /// away from zero: 999 at 15% is 849.15, giving 849.
    /// </summary>
    [JsonIgnore] public decimal DiscountedPrice => OriginalPrice<0m?OriginalPrice:Math.Round(OriginalPrice*(1m-DiscountPercent/100m),0,MidpointRounding.AwayFromZero);
    public decimal? ReceiptQuantity { get; set; }
    public decimal? ReceiptLineTotal { get; set; }
    /// <summary>
    /// When set, ReceiptQuantity and ReceiptLineTotal take precedence over Quantity and over
    /// DiscountedPrice × Quantity. This carries through to EffectiveQuantity, Total, IsReturn and
    /// IsNegativeAmount.
    /// </summary>
    [JsonIgnore] public decimal EffectiveQuantity => ReceiptQuantity ?? Quantity;
    [JsonIgnore] public decimal Total => ReceiptLineTotal ?? DiscountedPrice * Quantity;
    [JsonIgnore] public bool CanReturn => !IsDrs;
    /// <summary>
    /// Shown only for non-deposit lines whose Ean is all ASCII digits. Anything else, including an
    /// empty Ean, shows nothing.
    /// </summary>
    [JsonIgnore] public string BarcodeDisplay => !IsDrs && Ean.Length > 0 && Ean.All(char.IsAsciiDigit) ? Ean : "";
    [JsonIgnore] public bool IsNegativeAmount => Total < 0;
    [JsonIgnore] public bool IsReturn => EffectiveQuantity < 0;
    /// <summary>
    /// Returns show negated prices. With a discount, both prices and the percent appear: 500 at 10%
    /// reads "500 → 450 Ft (-10%)", and as a return "-500 → -450 Ft (-10%)".
    /// </summary>
    [JsonIgnore] public string PriceDisplay { get { int sign = IsReturn?-1:1; return DiscountPercent<=0?$"{sign*OriginalPrice:N0} Ft":$"{sign*OriginalPrice:N0} → {sign*DiscountedPrice:N0} Ft (-{DiscountPercent:0.##}%)";}}
    [JsonIgnore] public string NoteDisplay => string.IsNullOrWhiteSpace(Note) ? "" : "Megjegyzés: " + Note;
    /// <summary>
    /// CallerMemberName fills in the calling property's name, so a bare Changed() in a setter
    /// raises that property.
    /// </summary>
    public event PropertyChangedEventHandler? PropertyChanged; private void Changed([CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));
    /// <summary>
    /// OriginalPrice is assigned before DiscountPercent in the initializer, so the percent clamp
    /// sees the copied price. Receipt figures and IsLastAdded are not carried over.
    /// </summary>
    public CartLine Clone() => new() { IsAgeRestricted=IsAgeRestricted, Ean=Ean, Name=Name, OriginalPrice=OriginalPrice, Quantity=Quantity, DiscountPercent=DiscountPercent, Note=Note, IsDrs=IsDrs, ParentEan=ParentEan, HasDrsFee=HasDrsFee, DrsUnitsPerItem=DrsUnitsPerItem, ImagePath=ImagePath };
}
public sealed class HeldCart
{
    public string Id { get; set; } = ""; public DateTime SavedAt { get; set; } public decimal CartDiscountPercent { get; set; } public List<CartLine> Lines { get; set; } = new();
    /// <summary>
    /// ItemCount adds raw quantities, so return lines with negative quantities reduce it. Total
    /// applies the held cart's percent through CheckoutAmounts.Total with the default options.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore] public decimal Total => CheckoutAmounts.Total(Lines, CartDiscountPercent); [System.Text.Json.Serialization.JsonIgnore] public int ItemCount => Lines.Sum(x => x.Quantity);
    [System.Text.Json.Serialization.JsonIgnore] public string Display => $"{Id}   {Total:N0} Ft   {SavedAt:HH:mm}   {ItemCount} tétel";
}
public sealed class SaleRecord { public string Id {get;set;}="";
    [JsonIgnore] public Guid? InvoiceHistoryOperation { get; set; }

    [JsonIgnore] public bool InvoiceHistoryOnly { get; set; }
    public Guid? InvoiceTestOperationId { get; set; }
    public DateOnly? InvoiceDueOn { get; set; }
    public Guid? CentralSaleId { get; set; }
    public bool PendingOfflineSync { get; set; }
    public string[]? ReceiptStoreHeader { get; set; }
    public string? ReceiptFooter { get; set; }
    public bool LegacyReceipt { get; set; }
    public long EmployeeId { get; set; }
    public DateTime CreatedAt { get; set; } public decimal Subtotal { get; set; } public decimal CartDiscountPercent { get; set; } public decimal Total { get; set; }
    /// <summary>
    /// Omitted from the JSON when null.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore(Condition=System.Text.Json.Serialization.JsonIgnoreCondition.WhenWritingNull)]public decimal? RoundingAdjustment { get; set; }
    public decimal CashReceived { get; set; } public decimal Change { get; set; } public string PaymentMethod { get; set; } = ""; public List<CartLine> Lines { get; set; } = new(); public string TerminalId { get; set; } = ""; public string EmployeeName {get;set;}="";
    public DateTime? ReceiptOccurrence { get; set; }
    /// <summary>
    /// A blank TerminalId, the literal "QA-TERMINAL-NOT-POS01" or an unset CreatedAt falls back to
    /// Id. Otherwise it is the trimmed terminal, a dash and ReceiptOccurrence (else CreatedAt)
    /// formatted yy-MM-dd/HH-mm-ss in the invariant culture.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string DisplayId => string.IsNullOrWhiteSpace(TerminalId) || TerminalId=="QA-TERMINAL-NOT-POS01" || CreatedAt==default ? Id : TerminalId.Trim() + "-" + (ReceiptOccurrence ?? CreatedAt).ToString("yy-MM-dd/HH-mm-ss", System.Globalization.CultureInfo.InvariantCulture);
    [System.Text.Json.Serialization.JsonIgnore]
    public string HistoryDisplay => $"{CreatedAt:yyyy.MM.dd. HH:mm:ss}  •  {UiLanguage.T(PaymentMethod)}";
    /// <summary>
    /// Uses the same blank-or-literal test as DisplayId, showing one of the two fixed
    /// UiLanguage.Choose labels instead of the terminal.
    /// </summary>
    [System.Text.Json.Serialization.JsonIgnore]
    public string TerminalDisplay => string.IsNullOrWhiteSpace(TerminalId) || TerminalId=="QA-TERMINAL-NOT-POS01" ? UiLanguage.Choose("Helyi QA","QA cục bộ") : TerminalId.Trim();
    [System.Text.Json.Serialization.JsonIgnore]
    public System.Windows.Media.Brush TerminalColor => TerminalPresentation.BrushFor(TerminalId);
    [System.Text.Json.Serialization.JsonIgnore]
    public string SharedHistoryDisplay => $"{HistoryDisplay}\n{Total:N0} Ft · {EmployeeName}\n{TerminalId}";
}
internal static class CheckoutAmounts
{
    /// <summary>
    /// Cart discount applies only to positive-price, non-deposit, non-return lines; with
    /// excludeLineDiscounts, lines already carrying a line discount are also left out of it.
    /// Everything else is added at face value. With perUnit each unit's price takes the percent and
    /// is rounded by the shared HufPromotionPriceCalculator, as 005's offline gateway prices a line sent with the cart percent: 3 × 250 at 15%
    /// is 3 × 213 = 639, where the sum taken once gives 637.5, rounded to 638.
    /// </summary>
    internal static decimal Total(IEnumerable<CartLine> lines, decimal percent, bool excludeLineDiscounts = false, bool perUnit = false)
    {
        // Lines that take the cart percent are non-deposit, non-return and positive-price, and
        // with excludeLineDiscounts also carry no line discount. directLines is exactly the
        // complement, so each line is counted once.
        var normalProducts = lines.Where(line => !line.IsDrs && !line.IsReturn && line.OriginalPrice > 0 && (!excludeLineDiscounts || line.DiscountPercent == 0));
        var directLines = lines.Where(line => !(!line.IsDrs && !line.IsReturn && line.OriginalPrice > 0 && (!excludeLineDiscounts || line.DiscountPercent == 0)));
        // Without perUnit, lines of 1000 plus a 50 deposit at 10% give round(1000 × 0.9) + 50 =
        // 950. The percent is rounded once over the summed line totals.
        var normalTotal = perUnit
            ? normalProducts.Sum(line => Jallavan.Application.HufPromotionPriceCalculator.Apply(line.DiscountedPrice, percent) * line.Quantity)
            : Math.Round(normalProducts.Sum(line => line.Total) * (1m - percent / 100m), 0, MidpointRounding.AwayFromZero);
        return normalTotal + directLines.Sum(line => line.Total);
    }
    /// <summary>
    /// Rounds to the nearest multiple of 5, with halves away from zero: 1232 gives 1230, 1233 gives
    /// 1235, and 1232.5 gives 1235.
    /// </summary>
    internal static decimal RoundCash(decimal amount) => 5m * Math.Round(amount / 5m, 0, MidpointRounding.AwayFromZero);
}
