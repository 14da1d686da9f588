/*
 * A WPF panel for creating test invoices against a separate test account and reviewing their
 * status and PDFs. The left card picks a saved customer, a scenario and a payment method, and
 * previews the total. The right card lists queued operations and finished documents, with print
 * and status-check buttons. Every user, timer and load action goes through Run, which lets only
 * one run at a time, and only after Configure has supplied the catalogue and scope. Each result
 * replaces the shared state, and the history is then redrawn from it.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallavan.M2;

namespace DorleNix;

/// <summary>
/// Holds the latest local result in state and rebuilds the history list from it on every Apply, so
/// the list always shows the newest snapshot.
/// </summary>
internal sealed class InvoiceTestsPanel : UserControl {
    private readonly ComboBox customers;
    private readonly ComboBox scenarios;
    private readonly ComboBox payment;
    private readonly StackPanel history;
    private readonly TextBlock status;
    private readonly TextBlock total;

    private readonly Button create;
    private CentralQaCatalogue? central;
    private CentralQaCatalogue.Scope? scope;
    /// <summary>
    /// Set for the length of one Run; while set, further Run calls, timer ticks and background
    /// updates are dropped instead of queued.
    /// </summary>
    private bool busy;
    /// <summary>
    /// Starts out disabled with empty lists, so the first Run's finally leaves the create button
    /// off until a loaded result enables it.
    /// </summary>
    private Jallavan.Application.InvoiceTestLocalResult state = new(new(false, "TEST_ONLY", false), [], [], null, null, null, null, false);
    /// <summary>
    /// Polls with SYNC every 20 seconds while the panel is loaded; a tick that lands during another
    /// run is skipped.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer timer = new() { Interval = TimeSpan.FromSeconds(20) };
    internal event Action<bool>? AvailabilityChanged;
    private static string L(string hu, string vi) => UiLanguage.Choose(hu, vi);
    internal InvoiceTestsPanel() {
        // Editable with text search, so the operator can type part of a DisplayName to find a
        // customer.
        customers = new() { MinHeight = 44, DisplayMemberPath = "DisplayName", IsEditable = true, IsTextSearchEnabled = true };
        scenarios = new() { MinHeight = 44 };
        payment = new() { MinHeight = 44 };
        history = new();
        status = new() { TextWrapping = TextWrapping.Wrap };
        total = new() { FontSize = 28, FontWeight = FontWeights.Bold, Margin = new(0, 16, 0, 16) };
        create = new() { Height = 48, Content = L("TESZT SZÁMLA LÉTREHOZÁSA", "TẠO HÓA ĐƠN THỬ"), Background = PosDesign.Brush("#206844") };
        var root = new Grid { Margin = new(20) };
        root.RowDefinitions.Add(new() { Height = GridLength.Auto });
        root.RowDefinitions.Add(new());
        var header = new StackPanel { Margin = new(0, 0, 0, 18) };
        header.Children.Add(new TextBlock { Text = L("TESZT SZÁMLÁK", "HÓA ĐƠN THỬ"), FontSize = 24, FontWeight = FontWeights.Bold });
        header.Children.Add(new TextBlock { Text = L("Külön Számlázz.hu tesztfiók · nincs valódi értékesítés vagy készletmozgás", "Tài khoản thử Számlázz.hu riêng · không ghi doanh thu hoặc thay đổi kho Live"), TextWrapping = TextWrapping.Wrap, Foreground = PosDesign.Brush("#F3C96B"), Margin = new(0, 8, 0, 0) });
        root.Children.Add(header);
        var body = new Grid();
        // Three columns: the form takes 0.85 star, an 18-pixel gap sits between, and the history
        // takes 1.15 star.
        body.ColumnDefinitions.Add(new() { Width = new GridLength(0.85, GridUnitType.Star) });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(18) });
        body.ColumnDefinitions.Add(new() { Width = new GridLength(1.15, GridUnitType.Star) });
        Grid.SetRow(body, 1);
        root.Children.Add(body);
        var form = new StackPanel();
        Field(form, L("Mentett ügyfél", "Khách hàng đã lưu"), customers);
        Field(form, L("Teszt eset", "Tình huống thử"), scenarios);
        Field(form, L("Fizetési mód", "Hình thức thanh toán"), payment);
        // Each scenario's Tag is the code passed to the scenario builder and the request; Content
        // is only the localized label.
        foreach (var item in new[] { ("BASIC_1270", L("Egyszerű termék · 1 270 Ft", "Mặt hàng cơ bản · 1.270 Ft")), ("DISCOUNT_DRS", L("10% kedvezmény + DRS + kerekítés", "Giảm 10% + DRS + làm tròn")), ("MIXED_RETURN", L("Új termék + visszáru + DRS", "Bán + trả hàng + DRS")), ("PACK_12", L("12 darabos gyűjtő + DRS", "Lốc/két 12 sản phẩm + DRS")), ("ZERO_EXCHANGE", L("Nulla összegű csere", "Đổi hàng tổng 0 Ft")) }) scenarios.Items.Add(new ComboBoxItem { Tag = item.Item1, Content = item.Item2 });
        payment.Items.Add(new ComboBoxItem { Tag = "CASH", Content = L("Készpénz", "Tiền mặt") });
        payment.Items.Add(new ComboBoxItem { Tag = "CARD", Content = L("Bankkártya", "Thẻ") });
        // Either selection change recomputes the previewed total, because the total depends on
        // both scenario and payment.
        scenarios.SelectionChanged += (_, _) => UpdateTotal(); payment.SelectionChanged += (_, _) => UpdateTotal();
        // Setting the indices fires SelectionChanged, which fills the total before the panel is
        // shown.
        scenarios.SelectedIndex = payment.SelectedIndex = 0;
        form.Children.Add(total); form.Children.Add(create); status.Margin = new(0, 14, 0, 0); form.Children.Add(status);
        create.Click += async (_, _) => await Run(Create);
        body.Children.Add(Card(new ScrollViewer { Content = form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto }));
        var right = new DockPanel();
        var top = new DockPanel { Margin = new(0, 0, 0, 12) };
        var refresh = new Button { Content = "↻", Width = 46, Height = 42, FontSize = 22 };
        DockPanel.SetDock(refresh, Dock.Right); top.Children.Add(refresh);
        top.Children.Add(new TextBlock { Text = L("SZÁMLÁK ÉS NYOMTATÁS", "HÓA ĐƠN VÀ IN"), FontSize = 17, FontWeight = FontWeights.SemiBold, VerticalAlignment = VerticalAlignment.Center });
        refresh.Click += async (_, _) => await Run(Load);
        DockPanel.SetDock(top, Dock.Top); right.Children.Add(top);
        right.Children.Add(new ScrollViewer { Content = history, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
        var hist = Card(right); Grid.SetColumn(hist, 2); body.Children.Add(hist);
        Content = root;
        timer.Tick += async (_, _) => await Run(Sync);
        // Load on Loaded does nothing until Configure has set central and scope, because Run
        // returns early while either is null.
        Loaded += async (_, _) => { timer.Start(); await Run(Load); }; Unloaded += (_, _) => timer.Stop();
    }
    private static Border Card(UIElement content) => new() { Child = content, Padding = new(18), CornerRadius = new(10), Background = PosDesign.Brush("#202C39"), BorderBrush = PosDesign.Brush("#354355"), BorderThickness = new(1) };
    private static void Field(Panel form, string label, UIElement input) { form.Children.Add(new TextBlock { Text = label, Margin = new(0, 12, 0, 6) }); form.Children.Add(input); }
    /// <summary>
    /// Falls back to BASIC_1270 when nothing is selected or the item has no string Tag.
    /// </summary>
    private string Scenario => (scenarios.SelectedItem as ComboBoxItem)?.Tag as string ?? "BASIC_1270";
    /// <summary>
    /// Falls back to CASH in the same way when no payment item is selected.
    /// </summary>
    private string Payment => (payment.SelectedItem as ComboBoxItem)?.Tag as string ?? "CASH";
    /// <summary>
    /// Builds the whole scenario with a throwaway id and today's date only to read its Total, shown
    /// with thousands separators and no decimals.
    /// </summary>
    private void UpdateTotal() => total.Text = Jallavan.Application.InvoiceTestScenarios.Build(Guid.NewGuid(), Scenario, Payment, DateOnly.FromDateTime(DateTime.Today)).Total.ToString("N0") + " Ft";
    internal void Configure(CentralQaCatalogue value, CentralQaCatalogue.Scope identity)
    { central = value; scope = identity; _ = Run(Load); }
    /// <summary>
    /// Serialises every action. On failure it logs an event and shows the error code with advice to
    /// refresh rather than resubmit. The finally always clears busy and sets the create button from
    /// the current state's Enabled flag.
    /// </summary>
    private async Task Run(Func<Task> action) {
        if (busy || central == null || scope == null) return;
        busy = true; create.IsEnabled = false;
        try { await action(); }
        catch (Exception error) { Smoke.Event("INVOICE_PANEL_FAILED", InvoicePdfWindow.ErrorCode(error)); status.Text = $"[{InvoicePdfWindow.ErrorCode(error)}] {L("A művelet nem fejeződött be. Frissítsen; ne hozzon létre új számlát ugyanarra a próbára.", "Thao tác chưa hoàn tất. Bấm làm mới để tra lại; không tạo đơn thử mới cho cùng lần thử.")}"; }
        finally { busy = false; create.IsEnabled = state.Config.Enabled; }
    }
    /// <summary>
    /// Raises AvailabilityChanged with the config's Enabled flag on each apply, even when that flag
    /// has not changed.
    /// </summary>
    private void Apply(Jallavan.Application.InvoiceTestLocalResult value) { state = value; AvailabilityChanged?.Invoke(value.Config.Enabled); Render(); }
    /// <summary>
    /// For results pushed from outside; ignored while a run is in progress, so a running
    /// operation's result is not overwritten.
    /// </summary>
    internal void ApplyBackground(Jallavan.Application.InvoiceTestLocalResult value) { if (!busy) Apply(value); }
    /// <summary>
    /// A self-check that loads one synthetic customer and one READY document, then reports each
    /// assertion through check. The totals 446 (card) and 445 (cash) are for the scenario at index
    /// 1, DISCOUNT_DRS. The last check expects one history card with exactly one button, which a
    /// READY document with an invoice number gives.
    /// </summary>
    internal void PreviewProof(Action<string, bool> check) {
        var customer = new Jallavan.Application.PosCustomer(Guid.NewGuid(), 1, "JALLAVAN TESZT VEVŐ", false, "1031", "Budapest", "Teszt utca", "1", "", "", "", "");
        customers.ItemsSource = new[] { customer }; customers.SelectedIndex = 0;
        Apply(new(new(true, "TEST_ONLY", false), [new(Guid.NewGuid(), customer, "BASIC_1270", "CASH", "READY", 1270, "TEST-2026-1", null, DateTimeOffset.UtcNow, null, 1, null)], [], null, null, null, null, false));
        create.IsEnabled = true;
        // The total shown is checked with a substring match on "270", so digit-grouping separators
        // do not affect it.
        check("test invoice form selects saved customer and cash scenario", customers.SelectedItem as Jallavan.Application.PosCustomer == customer && Scenario == "BASIC_1270" && Payment == "CASH" && total.Text.Contains("270", StringComparison.Ordinal));
        scenarios.SelectedIndex = 1; payment.SelectedIndex = 1; check("test card scenario retains exact 446 HUF", Jallavan.Application.InvoiceTestScenarios.Build(Guid.NewGuid(), Scenario, Payment, DateOnly.FromDateTime(DateTime.Today)).Total == 446);
        payment.SelectedIndex = 0; check("test cash scenario rounds to 445 HUF", Jallavan.Application.InvoiceTestScenarios.Build(Guid.NewGuid(), Scenario, Payment, DateOnly.FromDateTime(DateTime.Today)).Total == 445);
        check("test invoice history exposes one PDF print action", history.Children.Count == 1 && ((((Border)history.Children[0]).Child as StackPanel)!).Children.OfType<Button>().Count() == 1);
    }
    private async Task Load() {
        // Remembers the selected customer's Id, because the reloaded list holds new instances and
        // selection must be restored by Id.
        var prior = (customers.SelectedItem as Jallavan.Application.PosCustomer)?.Id;
        var local = await central!.CustomersAsync(scope!, "LIST");
        // Offers only customers that are not deleted, not pending and have no sync error, sorted
        // by DisplayName.
        customers.ItemsSource = local.Items.Where(x => !x.Customer.IsDeleted && !x.Pending && x.SyncError == null).Select(x => x.Customer).OrderBy(x => x.DisplayName).ToArray();
        if (prior is { } id) customers.SelectedItem = ((Jallavan.Application.PosCustomer[])customers.ItemsSource).FirstOrDefault(x => x.Id == id);
        var result = await central.InvoiceTestsAsync(scope!, "LIST");
        Apply(result);
        // A failed SYNC is caught here so the locally listed invoices stay usable offline;
        // failures before this point still reach Run's handler.
        try { await Sync(); } catch { status.Text = L("Offline · mentett számlák elérhetők", "Offline · vẫn xem và in được PDF đã tải"); }
    }
    private async Task Sync() {
        var result = await central!.InvoiceTestsAsync(scope!, "SYNC");
        Apply(result);
    }
    /// <summary>
    /// Queues the request locally first, then tries to send it. The request gets a fresh operation
    /// id and carries the customer's Version along with its Id.
    /// </summary>
    private async Task Create() {
        var customer = customers.SelectedItem as Jallavan.Application.PosCustomer;
        if (customer == null) { status.Text = L("Válasszon egy elmentett, szinkronizált ügyfelet.", "Chọn một khách hàng đã lưu và đồng bộ."); return; }
        var request = new Jallavan.Application.InvoiceTestRequest(Guid.NewGuid(), customer.Id, customer.Version, Scenario, Payment, null);
        var result = await central!.InvoiceTestsAsync(scope!, "QUEUE", request, customer);
        Apply(result);
        status.Text = L("POS-on mentve · tesztfiókba küldés…", "Đã lưu trên POS · đang gửi tài khoản thử…");
        // If this send throws, the queued item is already saved, and Run's message warns against
        // creating a second invoice for the same attempt.
        await Sync();
    }
    /// <summary>
    /// Pending operations appear as plain text lines above the document cards.
    /// </summary>
    private void Render() {
        history.Children.Clear();
        foreach (var item in state.Pending) history.Children.Add(new TextBlock { Text = $"{item.Customer.Name} · {State(item.State)}", Margin = new(0, 8, 0, 8), TextWrapping = TextWrapping.Wrap, Foreground = PosDesign.Brush("#F3C96B") });
        foreach (var doc in state.Documents) {
            var stack = new StackPanel { Margin = new(0, 0, 0, 12) };
            stack.Children.Add(new TextBlock { Text = doc.InvoiceNumber ?? L("Számlaszámra vár", "Đang chờ số hóa đơn"), FontSize = 19, FontWeight = FontWeights.Bold });
            // Creation time is converted from UTC to Budapest local time before display.
            stack.Children.Add(new TextBlock { Text = L("Létrehozva: ", "Tạo lúc: ") + TimeZoneInfo.ConvertTimeBySystemTimeZoneId(doc.CreatedAtUtc, "Europe/Budapest").ToString("dd/MM/yyyy HH:mm:ss"), Margin = new(0, 5, 0, 0), Foreground = PosDesign.Brush("#ADBBCD") });
            stack.Children.Add(new TextBlock { Text = $"{doc.Customer.Name} · {doc.Total:N0} Ft", TextWrapping = TextWrapping.Wrap, Margin = new(0, 6, 0, 6) });
            stack.Children.Add(new TextBlock { Text = (doc.Delivery == "EMAIL" ? L("Email kérése: ", "Yêu cầu gửi email: ") + doc.Customer.Email + " · " : "") + State(doc.State), TextWrapping = TextWrapping.Wrap, Foreground = PosDesign.Brush(doc.State == "READY" ? "#89D9A8" : "#F3C96B") });
            // A PDF button appears only once an invoice number exists; its label depends on
            // whether delivery was by email.
            if (doc.InvoiceNumber != null) {
                var open = new Button { Content = doc.Delivery == "EMAIL" ? L("PDF MEGTEKINTÉSE", "XEM PDF") : L("PDF MEGTEKINTÉSE / NYOMTATÁS", "XEM PDF / IN HÓA ĐƠN"), Height = 42, Margin = new(0, 12, 0, 0) };
                // Fetches the PDF through the PDF operation. A missing path throws, and Run turns
                // that into a status error; the print flag is set only for PRINT delivery.
                open.Click += async (_, _) => await Run(async () => { var local = await central!.InvoiceTestsAsync(scope!, "PDF", operation: doc.OperationId); await InvoicePdfWindow.Open(Window.GetWindow(this)!, local.PdfPath ?? throw new InvalidOperationException(), local.Pdf?.Number ?? doc.InvoiceNumber, doc.Delivery == "PRINT"); });
                stack.Children.Add(open); }
            // SENDING and UNKNOWN documents get a button that runs RECONCILE for that operation
            // and applies the returned state.
            if (doc.State is "UNKNOWN" or "SENDING") { var reconcile = new Button { Content = L("ÁLLAPOT ELLENŐRZÉSE", "TRA LẠI TRẠNG THÁI"), Height = 40, Margin = new(0, 8, 0, 0) }; reconcile.Click += async (_, _) => await Run(async () => { var result = await central!.InvoiceTestsAsync(scope!, "RECONCILE", operation: doc.OperationId); Apply(result); }); stack.Children.Add(reconcile); }
            history.Children.Add(Card(stack));
        }
    }
    /// <summary>
    /// Maps state codes to localized labels; RETRY and QUEUED share one label, as do BLOCKED and
    /// REJECTED, and any other code is shown as is.
    /// </summary>
    private static string State(string value) => value switch { "READY" => L("Elkészült · teszt számla", "Đã tạo · hóa đơn thử"), "RETRY" or "QUEUED" => L("POS-on mentve · kapcsolatra vár", "Đã lưu trên POS · chờ kết nối"), "SENDING" => L("Feldolgozás alatt", "Đang xử lý"), "UNKNOWN" => L("Válasz bizonytalan · állapot ellenőrzése szükséges", "Chưa nhận đủ phản hồi · cần tra lại"), "BLOCKED" or "REJECTED" => L("Nem készült el · ellenőrizze az ügyfelet és a tesztfiókot", "Chưa tạo được · kiểm tra khách hàng và tài khoản thử"), _ => value };
}
