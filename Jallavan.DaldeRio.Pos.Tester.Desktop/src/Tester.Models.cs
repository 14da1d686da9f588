/*
 * Data models and helpers for a tester point-of-sale desktop client: parked carts, finished sale
 * records with their tender breakdown, cash-rounded totals, a confirm dialog for an unrecognised
 * barcode, and sales statistics. HeldCart and SaleRecord both hold CartLine lists and are
 * JSON-serialisable; their computed display properties are excluded from serialisation.
 * PosTenderTotals supplies the merchandise, DRS, rounding and final amounts that a SaleRecord
 * stores. OverviewAggregation reads finished SaleRecords together with the product catalogue to
 * produce sold quantities and a per-category breakdown.
 */
using System.Net.Http;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media.Animation;
using System.Windows.Threading;
using Microsoft.Data.Sqlite;

namespace DorleNix;

public sealed class HeldCart
{
    public string Id { get; set; } = "";
    public DateTime SavedAt { get; set; }
    public List<CartLine> Lines { get; set; } = [];
    public decimal CartDiscountPercent { get; set; }
    /// <summary>
    /// The cart discount applies only to non-DRS lines, which are rounded to whole units before the
    /// DRS lines are added back at full value; e.g. 1000 merchandise at 10% gives 900, plus 50 DRS,
    /// for 950.
    /// </summary>
    [JsonIgnore] public decimal Total => Math.Round(Lines.Where(x => !x.IsDrs).Sum(x => x.Total) * (1 - CartDiscountPercent / 100m), 0) + Lines.Where(x => x.IsDrs).Sum(x => x.Total);
    [JsonIgnore] public int ItemCount => Lines.Sum(x => x.Quantity);
    [JsonIgnore] public string Display => $"{Id}   {Total:N0} Ft   {SavedAt:HH:mm}   {ItemCount} tétel";
}

public sealed class SaleRecord
{
    public Guid CentralSaleId { get; set; }
    public Guid CentralReceiptId { get; set; }
    public Guid OperationId { get; set; }
    public string StoreName { get; set; } = "JALLAVAN TESTER";
    public string Id { get; set; } = "";
    public string ReceiptNumber { get; set; } = "";
    public string TerminalId { get; set; } = "";
    public string OriginTerminalName { get; set; } = "";
    public bool IsRemoteOrigin { get; set; }
    public bool LegacyReceipt { get; set; }
    public long EmployeeId { get; set; }
    public string EmployeeName { get; set; } = "";
    public DateTime CreatedAt { get; set; }
    public decimal Subtotal { get; set; }
    public decimal MerchandisePayableTotal { get; set; }
    public decimal DrsTotal { get; set; }
    public decimal CalculatedTotal { get; set; }
    public decimal RoundingAdjustment { get; set; }
    public decimal CartDiscountPercent { get; set; }
    public decimal Total { get; set; }
    public string PaymentMethod { get; set; } = "";
    public decimal CashReceived { get; set; }
    public decimal Change { get; set; }
    [JsonIgnore]
    public string DisplayId
    {
        get
        {
            // Ids of the form "5T" plus digits, a dash and 32 hex characters are shortened to the
            // first 8 hex characters in upper case; any other id is shown unchanged.
            var match = System.Text.RegularExpressions.Regex.Match(Id, "^(5T\\d+)-([a-fA-F0-9]{32})$");
            return match.Success
                ? match.Groups[1].Value + "-" + match.Groups[2].Value[..8].ToUpperInvariant()
                : Id;
        }
    }
    [JsonIgnore] public string HistoryDisplay => $"{CreatedAt:yyyy.MM.dd. HH:mm:ss}  •  {PaymentMethod}";
    [JsonIgnore]
    public string SharedHistoryDisplay =>
        $"{HistoryDisplay}\n{Total:N0} Ft · {EmployeeName}\n{(string.IsNullOrWhiteSpace(OriginTerminalName) ? TerminalId : OriginTerminalName)}{(IsRemoteOrigin ? "  ·  MÁS POS-RÓL" : "")}";
    public List<CartLine> Lines { get; set; } = [];
}

internal readonly record struct PosTenderTotals(
    decimal Merchandise,
    decimal Drs,
    decimal Calculated,
    decimal Rounding,
    decimal Final)
{
    /// <summary>
    /// Non-cash tenders pay the exact sum with zero rounding; only cash totals go through the
    /// rounding calculator, whose adjustment and payable amount become Rounding and Final.
    /// </summary>
    public static PosTenderTotals Create(decimal merchandise, decimal drs, bool cash)
    {
        var calculated = merchandise + drs;
        if (!cash)
            return new PosTenderTotals(merchandise, drs, calculated, 0, calculated);
        var rounded = Jallavan.Application.PaymentRoundingCalculator.Apply(calculated, 5, 0);
        return new PosTenderTotals(merchandise, drs, calculated, rounded.RoundingAdjustment, rounded.PayableTotal);
    }
}

public partial class NewBarcodeDialog : Window
{
    public bool AddRequested { get; private set; }
    public NewBarcodeDialog(string barcode)
    {
        InitializeComponent();
        BarcodeText.Text = barcode;
        // Escape closes without setting AddRequested, so the caller treats it as a cancel; Enter
        // behaves like the Add button, and both keys are marked handled so no other control acts
        // on them.
        PreviewKeyDown += (_, e) =>
        {
            if (e.Key == Key.Escape) { Close(); e.Handled = true; return; }
            if (e.Key != Key.Enter) return;
            AddRequested = true;
            Close();
            e.Handled = true;
        };
    }
    private void Add_Click(object sender, RoutedEventArgs e) { AddRequested = true; Close(); }
    private void Cancel_Click(object sender, RoutedEventArgs e) => Close();
}

public static class OverviewAggregation
{
    /// <summary>
    /// DRS and open-item lines are excluded, so quantities and categories count only catalogue
    /// goods.
    /// </summary>
    public static IEnumerable<CartLine> ProductLines(IEnumerable<SaleRecord> sales)
        => sales.SelectMany(x => x.Lines).Where(x => !x.IsDrs && !x.IsOpenItem);

    public static int SoldQuantity(IEnumerable<SaleRecord> sales)
        => ProductLines(sales).Sum(x => x.Quantity);

    public static IReadOnlyList<(string Name, double Amount)> Categories(
        IEnumerable<SaleRecord> sales,
        IEnumerable<Product> products)
    {
        // Products are grouped by EAN, ignoring case, before building the lookup, so a duplicated
        // EAN takes the first product's category instead of making ToDictionary throw.
        var categories = products
            .GroupBy(x => x.Ean, StringComparer.OrdinalIgnoreCase)
            .ToDictionary(x => x.Key, x => x.First().Category, StringComparer.OrdinalIgnoreCase);
        // Lines whose EAN is not in the catalogue are grouped under a localised "unknown" label,
        // and categories are ordered by quantity, largest first.
        return ProductLines(sales)
            .GroupBy(x => categories.GetValueOrDefault(x.Ean, UiLanguage.Choose("Ismeretlen", "Chưa phân loại")))
            .Select(g => (g.Key, (double)g.Sum(x => x.Quantity)))
            .OrderByDescending(x => x.Item2)
            .ToArray();
    }
}
