/*
 * Defines the web order data read from the POS account API, formats it as on-screen text in the
 * chosen interface language and as Hungarian print text, and provides a toolbar button that shows
 * how many orders are unprocessed. The button polls the first order page every ten seconds, shows
 * the unprocessed count, flashes a red border while that count is above zero, and opens the orders
 * window as a modal dialog when clicked. The order models are plain property bags, and their text
 * members read only the order's own fields.
 */
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Printing;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Animation;

namespace DorleNix;

public sealed class WebOrderLine
{
    public long Id { get; set; }
    public int Quantity { get; set; }
    public decimal Total { get; set; }
    public string Name { get; set; } = "";
    public string Ean { get; set; } = "";
}

public sealed class WebOrderFee
{
    public string Name { get; set; } = "";
    public decimal Total { get; set; }
}

public sealed class WebOrder
{
    public long Id { get; set; }
    public int Revision { get; set; }
    public decimal Total { get; set; }
    public decimal Due { get; set; }
    public decimal RefundDue { get; set; }
    public string Number { get; set; } = "";
    public string Stamp { get; set; } = "";
    public string EmailState { get; set; } = "none";
    public string Stage { get; set; } = "";
    public string Payment { get; set; } = "";
    public string Customer { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Address { get; set; } = "";
    public string Currency { get; set; } = "HUF";
    public List<WebOrderLine> Lines { get; set; } = new();
    public List<WebOrderFee> Fees { get; set; } = new();
    public bool InvoiceRequested { get; set; }
    public bool InvoiceCompany { get; set; }
    public bool Restricted18 { get; set; }
    public Dictionary<string, string> InvoiceDetails { get; set; } = new();
    public string Fulfillment { get; set; } = "";
    public string DeliveryDate { get; set; } = "";
    public string DeliverySlot { get; set; } = "";
    public decimal Shipping { get; set; }
    /// <summary>
    /// Passing hu as true forces the Hungarian text, which printing uses; otherwise
    /// UiLanguage.Choose picks Hungarian or Vietnamese. When no invoice is requested, only the
    /// yes/no line is returned. Otherwise each of the five detail keys is looked up, and a missing
    /// or blank value prints as "not provided".
    /// </summary>
    public string InvoiceInfo(bool hu = false)
    {
        string L(string h, string v) => hu ? h : UiLanguage.Choose(h, v);
        var text = L("SZÁMLÁT KÉR: ", "YÊU CẦU HÓA ĐƠN: ") + (InvoiceRequested ? L("IGEN", "CÓ") : L("NEM", "KHÔNG"));
        if (!InvoiceRequested) return text;
        text += "\n" + (InvoiceCompany ? L("Céges számla", "Hóa đơn công ty") : L("Magánszemély", "Hóa đơn cá nhân"));
        foreach (var f in new[] { ("name", "Név / Cégnév", "Tên / Công ty"), ("postcode", "Irányítószám", "Mã bưu điện"), ("city", "Város", "Thành phố"), ("address", "Cím", "Địa chỉ"), ("tax", "Adószám", "Mã số thuế") })
        {
            var value = InvoiceDetails.TryGetValue(f.Item1, out var v) ? v : "";
            text += "\n" + L(f.Item2, f.Item3) + ": " + (string.IsNullOrWhiteSpace(value) ? L("Nincs megadva", "Chưa có thông tin") : value);
        }
        return text;
    }
    public string AgeInfo(bool hu = false) => !Restricted18 ? "" : (hu ? "18+ KORHATÁROS TERMÉK!\nÁtvételkor életkor-ellenőrzés!" : UiLanguage.Choose("18+ KORHATÁROS TERMÉK!\nÁtvételkor életkor-ellenőrzés!", "CÓ MẶT HÀNG 18+\nKiểm tra tuổi khi giao / nhận hàng!"));
    /// <summary>
    /// Boxes the Hungarian invoice text, plus the age warning when Restricted18 is set, in a frame
    /// 40 characters wide. Each source line is cut into 38-character rows. For example, a
    /// 45-character line becomes one full row and one row of 7 characters padded to 38. Carriage
    /// returns become spaces so that every row keeps the same width.
    /// </summary>
    public string NoticePrint()
    {
        var lines = (InvoiceInfo(true) + (Restricted18 ? "\n" + AgeInfo(true) : "")).Split('\n');
        const string frame = "+--------------------------------------+\n";
        var text = frame;
        foreach (var source in lines)
        {
            var rest = source.Replace("\r", " ");
            while (rest.Length > 38)
            {
                text += "|" + rest[..38] + "|\n";
                rest = rest[38..];
            }
            text += "|" + rest.PadRight(38) + "|\n";
        }
        return text + frame;
    }
    /// <summary>
    /// Only the values "pickup" and "delivery" are recognised, and any other Fulfillment value
    /// prints as not provided. The date and time-slot lines are added only for delivery, and an
    /// empty date or slot shows as not provided.
    /// </summary>
    public string DeliveryInfo(bool hungarian = false)
    {
        string L(string hu, string vi) => hungarian ? hu : UiLanguage.Choose(hu, vi);
        return L("Átvétel módja: ", "Hình thức nhận: ") + (Fulfillment == "pickup" ? L("Személyes átvétel", "Khách đến lấy") : Fulfillment == "delivery" ? L("Házhoz szállítás", "Giao tận nơi") : L("Nincs megadva", "Chưa có thông tin")) + (Fulfillment == "delivery" ? "\n" + L("Kiszállítási nap: ", "Ngày giao: ") + (string.IsNullOrEmpty(DeliveryDate) ? L("Nincs megadva", "Chưa có thông tin") : DeliveryDate) + "\n" + L("Kiszállítási időablak: ", "Khung giờ giao: ") + (string.IsNullOrEmpty(DeliverySlot) ? L("Nincs megadva", "Chưa có thông tin") : DeliverySlot) : "");
    }
    /// <summary>
    /// N0 rounds to whole units and groups digits using the current culture.
    /// </summary>
    public string MoneyLabel => $"{Total:N0} {Currency}";
    public string Display => $"#{Number} · {Customer}\n{StageLabel(Stage)} · {Payment}";
    /// <summary>
    /// Any stage not listed here is shown as its raw value.
    /// </summary>
    public static string StageLabel(string stage) => stage switch { "new" => UiLanguage.Choose("ÚJ", "CHƯA XỬ LÝ"), "processing" => UiLanguage.Choose("FELDOLGOZÁS", "ĐANG XỬ LÝ"), "shipped" => UiLanguage.Choose("ELKÜLDVE", "ĐÃ GỬI"), "completed" => UiLanguage.Choose("TELJESÍTVE", "HOÀN THÀNH"), "cancelled" => UiLanguage.Choose("TÖRÖLVE", "ĐÃ HỦY"), _ => stage };
    /// <summary>
    /// Always prints in Hungarian, whatever the interface language. The refund line appears only
    /// when RefundDue is positive. When there are no fees, the output contains one blank line
    /// before the shipping row.
    /// </summary>
    public string PrintText(string kind)
        => $"DALDERA MARKET\nWEBRENDELÉS #{Number}\n{kind}\n{Payment}\n{Customer}\n{Phone}\n{Address}\n{DeliveryInfo(true)}\n" + NoticePrint() + "------------------------------\n" + string.Join("\n", Lines.Select(l => $"{l.Name}\n{l.Quantity} db   {l.Total:N0} {Currency}")) + "\n" + string.Join("\n", Fees.Select(f => $"{f.Name}: {f.Total:N0}")) + $"\nSzállítás: {Shipping:N0}\nÖSSZESEN: {Total:N0} {Currency}\nBESZEDENDŐ: {Due:N0} {Currency}\n" + (RefundDue > 0 ? $"VISSZATÉRÍTENDŐ (NEM TELJESÍTETT): {RefundDue:N0}\n" : "");
}
/// <summary>
/// Only Unprocessed is read by the button below.
/// </summary>
public sealed class WebOrderPage
{
    public List<WebOrder> Items { get; set; } = new();
    public int Pages { get; set; }
    public int Unprocessed { get; set; }
}

public sealed class WebshopOrdersButton : System.Windows.Controls.UserControl
{
    private readonly System.Windows.Controls.TextBlock caption = new() { Foreground = System.Windows.Media.Brushes.White };
    private readonly System.Windows.Controls.TextBlock count = new() { Foreground = System.Windows.Media.Brushes.Red, Background = System.Windows.Media.Brushes.Transparent, FontSize = 14, FontWeight = System.Windows.FontWeights.Bold, Padding = new System.Windows.Thickness(4, 0, 0, 0) };
    private readonly System.Windows.Controls.Border border = new() { CornerRadius = new System.Windows.CornerRadius(8), BorderThickness = new System.Windows.Thickness(2) };
    /// <summary>
    /// Sets the polling period for the unprocessed-order count.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(10) };
    /// <summary>
    /// Refresh awaits a network call, so a tick can fire while the previous refresh is still
    /// running. This flag makes any overlapping call return early.
    /// </summary>
    private bool busy;
    public WebshopOrdersButton()
    {
        var row = new System.Windows.Controls.StackPanel { Orientation = System.Windows.Controls.Orientation.Horizontal };
        row.Children.Add(caption);
        row.Children.Add(count);
        var button = new System.Windows.Controls.Button
        {
            Content = row,
            Background = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(53, 67, 83)),
            Padding = new System.Windows.Thickness(10, 8, 10, 8)
        };
        border.Child = button;
        Content = border;
        Margin = new System.Windows.Thickness(0, 0, 8, 0);
        // The dialog is owned by the window that hosts this control, so it stays in front of that
        // window and blocks it.
        button.Click += (_, _) => new WebshopOrdersWindow { Owner = System.Windows.Window.GetWindow(this) }.ShowDialog();
        // Refreshes immediately so the count appears without waiting for the first tick. Unloaded
        // stops the timer, and a later Loaded starts it again.
        Loaded += async (_, _) => { timer.Start(); await Refresh(); };
        Unloaded += (_, _) => timer.Stop();
        timer.Tick += async (_, _) => await Refresh();
    }
    private async Task Refresh()
    {
        // The caption is set before the busy check, so a change of interface language shows on the
        // next tick even while a request is pending.
        caption.Text = UiLanguage.Choose("WEBRENDELÉSEK ", "ĐƠN WEBSHOP ");
        if (busy) return;
        busy = true;
        // On failure, the badge shows "!" and the error message becomes the tooltip, and the
        // border keeps its last state. The finally block clears busy so the next tick can try
        // again.
        try
        {
            // Only page 1 is requested, because the Unprocessed total is the only value used.
            var result = await PosAccount.Request<WebOrderPage>(HttpMethod.Get, "v1/webshop/orders?page=1");
            count.Text = result.Unprocessed.ToString();
            // A new brush is created on every refresh, so an animation attached to the previous
            // brush is dropped along with it. With zero unprocessed orders, the border becomes a
            // still, transparent brush.
            var brush = new System.Windows.Media.SolidColorBrush(result.Unprocessed > 0 ? System.Windows.Media.Colors.Crimson : System.Windows.Media.Colors.Transparent);
            border.BorderBrush = brush;
            if (result.Unprocessed > 0)
                brush.BeginAnimation(System.Windows.Media.SolidColorBrush.ColorProperty, new System.Windows.Media.Animation.ColorAnimation(System.Windows.Media.Colors.Crimson, System.Windows.Media.Colors.Transparent, TimeSpan.FromSeconds(0.7)) { AutoReverse = true, RepeatBehavior = System.Windows.Media.Animation.RepeatBehavior.Forever });
            // Removes any error tooltip left from an earlier failed refresh.
            ToolTip = null;
        }
        catch (Exception error) { count.Text = "!"; ToolTip = error.Message; }
        finally { busy = false; }
    }
}
