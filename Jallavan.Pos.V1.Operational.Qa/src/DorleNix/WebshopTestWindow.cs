/*
 * A WPF window lists webshop test orders from a test Central catalogue, moves the selected order
 * through its allowed states with a simulated payment, and prints a non-fiscal test receipt.
 * Receive accepts a reply only if the page reports TEST mode, no live stock or revenue change, and
 * only test orders. It then rebinds the list and keeps the previous selection by Id. Each
 * selection change runs Render, which fills the detail panel and calls RenderActions to rebuild
 * the buttons. Transition saves each command to a local JSON file before sending it, so an
 * unconfirmed send is retried with the same command. The online and busy flags control which
 * buttons are enabled.
 */
using System.IO;
using System.Text;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using Jallavan.M2;
namespace DorleNix;

internal sealed class WebshopTestWindow : Window
{
    /// <summary>
    /// Source of test pages and the target of transition commands; scope supplies the tenant and
    /// device ids used for the local command folder and sent with each command.
    /// </summary>
    private readonly CentralQaCatalogue central;
    private readonly CentralQaCatalogue.Scope scope;
    private readonly ListBox orders = new() { Margin = new Thickness(0, 0, 14, 0) };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 12) };
    private readonly TextBlock heading = new() { FontSize = 23, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 0, 0, 12) };
    private readonly TextBlock details = new() { TextWrapping = TextWrapping.Wrap, FontSize = 16 };
    private readonly WrapPanel actions = new() { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 15, 0, 0) };
    private readonly ComboBox payment = new() { Width = 220, Margin = new Thickness(0, 12, 0, 0) };
    private readonly TextBlock total = new() { FontSize = 28, FontWeight = FontWeights.Bold, Margin = new Thickness(0, 16, 0, 0) };
    /// <summary>
    /// Set true only after Receive accepts an isolated test page; while false, every transition
    /// button is disabled.
    /// </summary>
    private bool online;
    /// <summary>
    /// Set for the whole of a Transition so that only one command is in flight; RenderActions reads
    /// it to disable the buttons.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Last page that passed the isolation check in Receive.
    /// </summary>
    private TestWebPage? page;

    /// <summary>
    /// Returns the Hungarian or the Vietnamese text, as UiLanguage.Choose decides.
    /// </summary>
    private static string L(string hu, string vi) => UiLanguage.Choose(hu, vi);
    internal WebshopTestWindow(CentralQaCatalogue central, CentralQaCatalogue.Scope scope)
    {
        this.central = central;
        this.scope = scope;
        Title = L("Webrendelések · TESZT", "Đơn webshop · THỬ NGHIỆM");
        Width = 1200; Height = 800; MinWidth = 850; MinHeight = 580;
        WindowStartupLocation = WindowStartupLocation.CenterOwner;
        PosControlTheme.Apply(this);
        Background = PosDesign.Brush("#151D27");
        Foreground = PosDesign.Brush("#EEF3FA"); FontFamily = new FontFamily("Segoe UI");
        orders.Background = PosDesign.Brush("#202C39"); orders.Foreground = PosDesign.Brush("#EEF3FA");
        orders.BorderThickness = new Thickness(0); orders.Padding = new Thickness(8); orders.FontSize = 14;
        // Each order is drawn as a rounded border whose colour comes from State through the
        // converter, around the wrapped Display text.
        var item = new FrameworkElementFactory(typeof(Border));
        item.SetValue(Border.BorderThicknessProperty, new Thickness(2));
        item.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
        item.SetValue(Border.PaddingProperty, new Thickness(9));
        item.SetValue(MarginProperty, new Thickness(0, 0, 0, 7));
        item.SetBinding(Border.BorderBrushProperty, new Binding(nameof(TestWebOrder.State)) { Converter = new WebshopStateBrushConverter() });
        var text = new FrameworkElementFactory(typeof(TextBlock));
        text.SetBinding(TextBlock.TextProperty, new Binding(nameof(TestWebOrder.Display)));
        text.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
        item.AppendChild(text);
        orders.ItemTemplate = new DataTemplate { VisualTree = item };
        // Stretching the item content makes each bordered card span the full list width.
        orders.ItemContainerStyle = new Style(typeof(ListBoxItem))
        { Setters = { new Setter(HorizontalContentAlignmentProperty, HorizontalAlignment.Stretch) } };
        var root = new DockPanel { Margin = new Thickness(22) };
        var banner = new Border { Background = PosDesign.Brush("#354353"), CornerRadius = new CornerRadius(8), Padding = new Thickness(14), Margin = new Thickness(0, 0, 0, 12),
            Child = new TextBlock { Text = L("TESZTRENDELÉSEK · Külön tesztkészlet, szimulált fizetés. Az élő kassza és árbevétel változatlan.", "ĐƠN THỬ NGHIỆM · Kho riêng, thu tiền mô phỏng. Bàn bán hàng và doanh thu Live vẫn hoạt động bình thường."),
                FontSize = 15, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap } };
        DockPanel.SetDock(banner, Dock.Top); root.Children.Add(banner);
        DockPanel.SetDock(status, Dock.Top); root.Children.Add(status);
        // The order list has a fixed 330-wide column, and the detail area takes the rest.
        var split = new Grid(); split.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(330) });
        split.ColumnDefinitions.Add(new ColumnDefinition());
        split.Children.Add(orders);
        var center = new DockPanel(); Grid.SetColumn(center, 1); split.Children.Add(center);
        // The Tag strings are what Transition sends as the payment tag when completing an order.
        payment.Items.Add(new ComboBoxItem { Content = L("Készpénz · teszt", "Tiền mặt · mô phỏng"), Tag = "cash" });
        payment.Items.Add(new ComboBoxItem { Content = L("Kártya · teszt", "Thẻ · mô phỏng"), Tag = "card" });
        payment.Items.Add(new ComboBoxItem { Content = L("Utánvét · teszt", "Thu khi giao · mô phỏng"), Tag = "cod" });
        payment.SelectedIndex = 0;
        // The bottom panel is docked before the scroll viewer is added, so the viewer, as the last
        // child, fills the space that remains.
        var bottom = new StackPanel { Children = { total, payment, actions } };
        DockPanel.SetDock(bottom, Dock.Bottom); center.Children.Add(bottom);
        DockPanel.SetDock(heading, Dock.Top); center.Children.Add(heading);
        center.Children.Add(new ScrollViewer { Content = details, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        root.Children.Add(split);
        Content = root;
        // This also fires when Receive swaps ItemsSource or sets a new selection, so the details
        // follow each refresh.
        orders.SelectionChanged += (_, _) => Render();
    }

    internal void Receive(CentralQaCatalogue.WebTestReply reply)
    {
        // On a transport error or an empty reply, the window goes offline and keeps showing the
        // last list, and the buttons are re-rendered disabled.
        if (reply.Error != null || reply.Data == null)
        { online = false; status.Text = reply.Error ?? L("Nincs kapcsolat", "Chưa kết nối"); RenderActions(); return; }
        var parsed = JsonSerializer.Deserialize<TestWebPage>(reply.Data.Value, new JsonSerializerOptions(JsonSerializerDefaults.Web));
        // If any isolation condition fails, the page is discarded, the window goes offline and the
        // fixed status code is shown instead of a localized message.
        if (parsed == null || parsed.Mode != "TEST" || parsed.LiveStockChanged || parsed.LiveRevenueChanged || parsed.Orders.Any(o => !o.IsTest))
        { online = false; status.Text = "WEB_TEST_ISOLATION_REQUIRED"; RenderActions(); return; }
        // The selected Id is captured before ItemsSource is replaced. If that order is still
        // present it is reselected; otherwise the first order is chosen, and an empty list leaves
        // nothing selected.
        var selected = (orders.SelectedItem as TestWebOrder)?.Id;
        page = parsed;
        online = true; status.Text = L("Teszt Central online · ", "Central thử online · ") + parsed.SourcePos;
        orders.ItemsSource = parsed.Orders;
        orders.SelectedItem = parsed.Orders.FirstOrDefault(o => o.Id == selected) ?? parsed.Orders.FirstOrDefault();
        Render();
    }

    private void Render()
    {
        // With no selection, the panel is cleared, and RenderActions removes every button.
        if (orders.SelectedItem is not TestWebOrder order) { heading.Text = L("Nincs tesztrendelés", "Chưa có đơn thử"); details.Text = ""; total.Text = ""; RenderActions(); return; }
        heading.Text = $"#{order.ExternalNumber} · {TestWebOrder.Label(order.State)}";
        var text = new StringBuilder();
        text.AppendLine(order.Customer);
        text.AppendLine(order.Delivery ? L("Házhoz szállítás", "Giao hàng") : L("Személyes átvétel", "Nhận tại cửa hàng"));
        // Delivery orders also show date, slot and address; each is looked up by key through
        // Detail.
        if (order.Delivery) { text.AppendLine($"{order.Detail("date")} · {order.Detail("slot")}"); text.AppendLine(order.Detail("address")); }
        text.AppendLine(order.Detail("phone"));
        // Only "True" or "true" counts here, while BuildTestReceipt compares case-insensitively.
        if (order.Detail("ageDeclared") == "True" || order.Detail("ageDeclared") == "true")
            text.AppendLine(L("18+ · átvételkor életkor ellenőrzése", "18+ · kiểm tra tuổi khi giao/nhận"));
        text.AppendLine();
        // Quantity keeps up to six decimals and prices keep two. For example, quantity 1.5 at 400
        // shows "1.5 × 400 Ft · 600 Ft".
        foreach (var line in order.Lines)
            text.AppendLine($"{line.Name}\n{line.Quantity:0.######} × {line.UnitPriceBrutto:0.##} Ft   ·   {line.Quantity * line.UnitPriceBrutto:0.##} Ft");
        text.AppendLine($"\nDRS: {order.Drs:0.##} Ft");
        if (order.Delivery) text.AppendLine(L("Szállítás: ", "Phí giao: ") + order.Detail("shippingCost") + " Ft");
        details.Text = text.ToString();
        total.Text = L("Teszt végösszeg: ", "Tổng đơn thử: ") + $"{order.Total:0.##} Ft";
        RenderActions();
    }

    private void RenderActions()
    {
        // Buttons are rebuilt from scratch on every call, so enabled states always reflect the
        // current online and busy values.
        actions.Children.Clear();
        var order = orders.SelectedItem as TestWebOrder;
        if (order == null) return;
        void Add(string caption, Action action, bool enabled = true)
        {
            var b = new Button { Content = caption, Margin = new Thickness(0, 0, 8, 0), Padding = new Thickness(10), IsEnabled = enabled };
            b.Click += (_, _) => action(); actions.Children.Add(b);
        }
        // Printing stays enabled even when the window is offline or busy, because it sends nothing
        // to Central.
        Add(L("Nyomtatás · TESZT", "In phiếu · THỬ"), () => PrintTestOrder(order));
        // Only targets listed in Allowed get a button; an unknown target maps to an empty caption
        // and is skipped.
        foreach (var target in order.Allowed)
        {
            var caption = target switch
            {
                "PICKING" => L("Összekészítés", "Chuẩn bị"),
                "READY" => L("Átadásra kész", "Sẵn sàng"),
                "COMPLETED" => L("Fizetés · TESZT", "Hoàn thành · thu tiền thử"),
                "CANCELLED" => L("Törlés", "Hủy đơn"),
                _ => ""
            };
            // Because Transition calls RenderActions right after setting busy, these buttons are
            // disabled while a command runs.
            if (caption != "") Add(caption, async () => await Transition(order, target), online && !busy);
        }
    }

    /// <summary>
    /// Builds a fixed Hungarian plain-text receipt, independent of the UI language, marked as
    /// unpaid and not a tax document.
    /// </summary>
    internal static string BuildTestReceipt(TestWebOrder order)
    {
        var text = new StringBuilder("JALLAVAN WEBSHOP - TESZTRENDELÉS\nNEM TÖRTÉNT FIZETÉS\n#" + order.ExternalNumber + "\n");
        text.AppendLine(order.Customer); text.AppendLine(order.Delivery ? "HÁZHOZ SZÁLLÍTÁS" : "SZEMÉLYES ÁTVÉTEL");
        if (order.Delivery) { text.AppendLine(order.Detail("date") + " " + order.Detail("slot")); text.AppendLine(order.Detail("address")); }
        text.AppendLine("Telefon: " + order.Detail("phone"));
        if (order.Detail("ageDeclared").Equals("true", StringComparison.OrdinalIgnoreCase)) text.AppendLine("18+ ELLENŐRZÉS ÁTADÁSKOR");
        foreach (var line in order.Lines) text.AppendLine($"{line.Name}\n{line.Quantity:0.######} x {line.UnitPriceBrutto:0.##} Ft = {line.Quantity * line.UnitPriceBrutto:0.##} Ft");
        text.AppendLine($"DRS: {order.Drs:0.##} Ft");
        if (order.Delivery) text.AppendLine("Szállítás: " + order.Detail("shippingCost") + " Ft");
        text.AppendLine($"ÖSSZESEN: {order.Total:0.##} Ft\nTESZT - NEM TÖRTÉNT FIZETÉS\nNEM ADÓÜGYI BIZONYLAT\nPowered by Jallavan");
        return text.ToString();
    }

    private void PrintTestOrder(TestWebOrder order)
    {
        // Any printer exception only changes the status text; the order itself is never touched
        // here.
        try
        {
            var result = ReceiptPrinter.SubmitJalnoVexQa(BuildTestReceipt(order));
            status.Text = result == ReceiptSubmission.Submitted ? L("Teszt nyomtatási feladat elküldve.", "Đã gửi phiếu thử tới máy in.") : L("Nincs elérhető nyomtató.", "Chưa có máy in sẵn sàng.");
        }
        catch { status.Text = L("A teszt nyomtatás nem sikerült. A rendelés állapota változatlan.", "Chưa in được phiếu thử. Trạng thái đơn không thay đổi."); }
    }

    private async Task Transition(TestWebOrder order, string target)
    {
        // Guards against a second click arriving before the buttons are re-rendered disabled.
        if (!online || busy) return;
        busy = true; RenderActions();
        // Only COMPLETED carries the selected payment tag, and other targets send an empty string.
        // The ??= applies only when the combo box has no selection or tag, and then defaults to
        // "cash".
        var paymentTag = target == "COMPLETED" ? (payment.SelectedItem as ComboBoxItem)?.Tag?.ToString() : "";
        paymentTag ??= "cash";
        // Pending commands are kept per tenant and device, with the ids written as 32 hex digits
        // without hyphens.
        var folder = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS-Live", "webshop-test-operations", scope.TenantId.ToString("N"), scope.DeviceId.ToString("N"));
        Directory.CreateDirectory(folder);
        // The file name joins order id, target and payment tag, so repeating the same action, for
        // example COMPLETED with card, finds the same pending file.
        string file = Path.Combine(folder, $"{order.Id:N}-{target}-{paymentTag}.json");
        try
        {
            // An existing file is reused with its original Guid and version, so a retry resends
            // the same command rather than creating a new one. Otherwise a fresh Guid is paired
            // with the order's current Version.
            TestWebCommand command = File.Exists(file)
                ? JsonSerializer.Deserialize<TestWebCommand>(await File.ReadAllTextAsync(file))!
                : new TestWebCommand(Guid.NewGuid(), order.Version, target, paymentTag);
            // Written before the network call, so a failed or interrupted send leaves the command
            // on disk for the next attempt.
            await File.WriteAllTextAsync(file, JsonSerializer.Serialize(command));
            var reply = await central.WebshopTestAsync(scope, order.Id, command);
            // Returning here keeps the file for a retry, and the finally block still clears busy.
            if (reply.Error != null || reply.Data == null) { status.Text = reply.Error ?? L("Nincs megerősítés", "Chưa xác nhận thao tác"); return; }
            // A reply that is not in TEST mode is treated as unconfirmed: the exception lands in
            // the catch, and the file stays.
            if (reply.Data.Value.GetProperty("mode").GetString() != "TEST") throw new InvalidDataException();
            // The command file is deleted only once Central has confirmed a TEST-mode result.
            File.Delete(file);
            status.Text = L("Tesztművelet mentve. Az élő értékesítés változatlan.", "Đã lưu thao tác thử. Bán hàng Live không thay đổi.");
        }
        catch { status.Text = L("Nem igazolt. A tesztművelet megmaradt az újrapróbáláshoz.", "Chưa xác nhận. Đã giữ mã thao tác thử để thử lại, không tạo thao tác trùng."); }
        finally { busy = false; RenderActions(); }
    }
}
