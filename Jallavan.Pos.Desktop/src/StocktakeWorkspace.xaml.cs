/*
 * Code-behind for a stocktake counting screen. Configure wraps the injected operations and context
 * in a StocktakeWorkspaceState, and every session command goes through that object. Scans, counts,
 * review, finalize and cancel first check that the state is operational and has a session. When
 * they run, the state's Feedback is shown and RenderState redraws the counters. When they fail,
 * the exception message is shown instead. PrepareCapture is separate: it fills controls with fixed
 * sample values chosen by keywords in a view name. SetVietnamese rewrites the visible text by
 * walking the logical tree once.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Pos.Desktop.Runtime;
using System.Windows.Media;

namespace Jallavan.Pos.Desktop;
public partial class StocktakeWorkspace : System.Windows.Controls.UserControl {
    /// <summary>
    /// Set on the first call to SetVietnamese, so the translation pass runs only once.
    /// </summary>
    private bool _vietnamese;
    /// <summary>
    /// Starts with null operations and context until Configure replaces it.
    /// </summary>
    private StocktakeWorkspaceState _state = new(null,null);

    public StocktakeWorkspace() => InitializeComponent();

    /// <summary>
    /// Replaces the whole state object, so anything the previous state held is no longer used.
    /// </summary>
    public void Configure(IStocktakeWorkspaceOperations operations, StocktakeWorkspaceContext context) => _state = new(operations, context);

    /// <summary>
    /// Returns false without scanning when there is no operational session. Otherwise it returns
    /// true, even if the scan threw; in that case the exception message is shown. Each scan gets a
    /// fresh Guid.
    /// </summary>
    public async Task<bool> HandleBarcodeAsync(string barcode, CancellationToken ct = default) {
        if (!_state.IsOperational || _state.Session is null) return false;
        try { await _state.ScanAsync(barcode, Guid.NewGuid(), ct); FeedbackText.Text = _state.Feedback; RenderState(); }
        catch (Exception e) { FeedbackText.Text = e.Message; }
        return true;
    }

    /// <summary>
    /// Each keyword is checked on its own, in order, so one view name can combine several of them.
    /// For example, "review-staff-vi" fills the review sample, disables finalize and then
    /// translates. A name containing "finalized" shows the history overlay even without "history".
    /// </summary>
    public void PrepareCapture(string view) {
        SetupOverlay.Visibility = view.Contains("setup", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        HistoryOverlay.Visibility = view.Contains("history", StringComparison.OrdinalIgnoreCase)
            ? System.Windows.Visibility.Visible : System.Windows.Visibility.Collapsed;
        bool staff = view.Contains("staff", StringComparison.OrdinalIgnoreCase);
        FinalizeButton.IsEnabled = !staff;
        PermissionText.Text = staff
            ? "A véglegesítéshez vezetői jogosultság szükséges."
            : "Véglegesítés: Manager jogosultság · jóváhagyási bizonyíték szükséges";
        // Sample values for a completed count: 48 of 48 counted and progress at 100.
        if (view.Contains("review", StringComparison.OrdinalIgnoreCase)) {
            CountedText.Text = "48 / 48"; RemainingText.Text = "0 termék"; Progress.Value = 100;
            ReviewButton.IsEnabled = true; FinalizeButton.IsEnabled = !staff;
            RevealReviewRows(this);
        }
        if (view.Contains("package", StringComparison.OrdinalIgnoreCase))
            FeedbackText.Text = "✓ Csomag EAN elfogadva · 12 db hozzáadva · Coca-Cola Zero 1.5 L";
        if (view.Contains("finalized", StringComparison.OrdinalIgnoreCase)) {
            HistoryOverlay.Visibility = System.Windows.Visibility.Visible;
            HistoryTitle.Text = "VÉGLEGESÍTETT LELTÁR · ST-260910-0003";
        }
        if (view.Contains("cycle", StringComparison.OrdinalIgnoreCase)) ReferenceText.Text = "ST-260911-0002";
        // Translation runs last, so it also covers the sample text set above.
        if (view.Contains("-vi", StringComparison.OrdinalIgnoreCase)) SetVietnamese();
    }

    private async void Start_Click(object sender, System.Windows.RoutedEventArgs e) {
        // Without operations, Start only shows a message, and no session is created.
        if (!_state.IsOperational) { FeedbackText.Text = "Új leltár előkészítve · a kezdés nem módosítja a készletet"; return; }
        try {
            // Starts a cycle count with a null second argument and a fresh Guid. The setup overlay
            // is hidden only if the start succeeds.
            await _state.StartAsync(StocktakeType.CYCLE_COUNT, null, Guid.NewGuid());
            SetupOverlay.Visibility = System.Windows.Visibility.Collapsed; RenderState();
        } catch (Exception ex) { FeedbackText.Text = ex.Message; }
    }

    /// <summary>
    /// Runs one session command; without configured operations only the not-configured message is
    /// shown, as for Start.
    /// </summary>
    private async Task RunAsync(Func<Task> command) {
        if (!_state.IsOperational || _state.Session is null) { FeedbackText.Text = "Nincs megnyitott leltár · a készlet nem változik"; return; }
        try { await command(); FeedbackText.Text = _state.Feedback; RenderState(); }
        catch (Exception ex) { FeedbackText.Text = ex.Message; }
    }

    /// <summary>
    /// The row's Tag is its line index; the counted quantity is the number typed in the search box.
    /// </summary>
    private async void Count_Click(object sender, System.Windows.RoutedEventArgs e) {
        // Ignores clicks from rows whose Tag is not a string holding an integer.
        if (sender is not System.Windows.FrameworkElement { Tag: string tag } || !int.TryParse(tag, out var index)) return;
        // The typed quantity is parsed three ways, and the first success wins. First comes
        // invariant culture without group separators, so "2.5" gives 2.5. Next comes the current
        // culture, so under a comma-decimal culture "1,5" gives 1.5. Last comes invariant culture
        // with group separators, so "1,500" gives 1500. Negative values are rejected, but zero is
        // accepted.
        if (!(decimal.TryParse(SearchBox.Text, System.Globalization.NumberStyles.Number & ~System.Globalization.NumberStyles.AllowThousands, System.Globalization.CultureInfo.InvariantCulture, out var quantity) || decimal.TryParse(SearchBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.CurrentCulture, out quantity) || decimal.TryParse(SearchBox.Text, System.Globalization.NumberStyles.Number, System.Globalization.CultureInfo.InvariantCulture, out quantity)) || quantity < 0) { FeedbackText.Text = "Adja meg a megszámlált mennyiséget."; return; }
        await RunAsync(async () => {
            // An index past the end yields null and throws inside RunAsync, so the code is shown
            // as feedback rather than crashing the handler.
            var line = _state.Lines.ElementAtOrDefault(index) ?? throw new InvalidOperationException("STOCKTAKE_LINE_NOT_FOUND");
            await _state.CountAsync(line.ProductId, quantity, Guid.NewGuid());
        });
    }

    private async void Review_Click(object sender, System.Windows.RoutedEventArgs e) => await RunAsync(() => _state.ReviewAsync());
    private async void Finalize_Click(object sender, System.Windows.RoutedEventArgs e) => await RunAsync(() => _state.FinalizeAsync(Guid.NewGuid(), null));
    private async void Cancel_Click(object sender, System.Windows.RoutedEventArgs e) => await RunAsync(() => _state.CancelAsync(Guid.NewGuid()));

    private void History_Click(object sender, System.Windows.RoutedEventArgs e) => HistoryOverlay.Visibility = System.Windows.Visibility.Visible;
    private void CloseHistory_Click(object sender, System.Windows.RoutedEventArgs e) => HistoryOverlay.Visibility = System.Windows.Visibility.Collapsed;

    /// <summary>
    /// Draws nothing until a session exists.
    /// </summary>
    private void RenderState() {
        if (_state.Session is null) return;
        ReferenceText.Text = _state.Session.Reference;
        CountedText.Text = $"{_state.Counted} / {_state.Session.ProductCount}";
        RemainingText.Text = $"{_state.Remaining} termék";
        // A session with zero products shows 0 progress instead of dividing by zero. For example,
        // 12 counted of 48 gives 25.
        Progress.Value = _state.Session.ProductCount == 0 ? 0 : 100d * _state.Counted / _state.Session.ProductCount;
        FinalizeButton.IsEnabled = _state.CanFinalize;
        // Review stays enabled whenever a session is rendered, while finalize follows the state's
        // CanFinalize.
        ReviewButton.IsEnabled = true;
    }

    private static void RevealReviewRows(System.Windows.DependencyObject root) {
        // Sample counts are handed out in tree order. Each "—" text, in the order found, takes the
        // next value until all nine are used, and any later dashes stay as they are.
        var blanks = new Queue<string>(["7 db","9 db","+2 db","7 db","6 db","−1 db","12 db","12 db","0 db"]);
        static void Walk(System.Windows.DependencyObject node, ref Queue<string> blanks) {
            if (node is System.Windows.Controls.TextBlock text) {
                // Only an exact "NINCS MEGSZÁMLÁLVA" text is changed, and it turns green.
                if (text.Text == "NINCS MEGSZÁMLÁLVA") { text.Text = "MEGSZÁMLÁLVA"; text.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(0x16,0x8A,0x55)); }
                else if (text.Text == "—" && blanks.Count > 0) text.Text = blanks.Dequeue();
            } else if (node is System.Windows.Controls.Button button && button.Content as string == "SZÁMLÁLÁS")
                button.Content = "ÚJRASZÁMLÁL";
            // Logical children can include plain content such as strings, so only
            // DependencyObjects are walked.
            foreach (var child in System.Windows.LogicalTreeHelper.GetChildren(node))
                if (child is System.Windows.DependencyObject typed) Walk(typed, ref blanks);
        }
        Walk(root, ref blanks);
    }

    private void SetVietnamese() {
        // Guarded because a second pass would run replacements over text that is already
        // translated.
        if (_vietnamese) return; _vietnamese = true;
        static string Vi(string x) {
            // Replacements are applied in list order as ordinal substring swaps. Longer phrases
            // come before shorter ones they contain. So "NINCS MEGSZÁMLÁLVA" becomes "CHƯA ĐẾM"
            // before "MEGSZÁMLÁLVA" alone can match, and "termék" is last, so "0 termék" becomes
            // "0 sản phẩm".
            foreach (var p in new[] {("LELTÁR / CIKLIKUS ELLENŐRZÉS","KIỂM KHO / KIỂM ĐẾM ĐỊNH KỲ"),
            ("Vak fizikai számlálás · a várható készlet az első elfogadott számlálásig rejtett","Kiểm đếm vật lý mù · tồn kho dự kiến được ẩn đến lần đếm được chấp nhận đầu tiên"),
            ("A számlálás tételenként mentésre kerül. A készlet csak jóváhagyott véglegesítéskor változik.","Mỗi dòng đếm được lưu riêng. Tồn kho chỉ thay đổi khi hoàn tất đã được phê duyệt."),
            ("Véglegesítés: Manager jogosultság · jóváhagyási bizonyíték szükséges","Hoàn tất: cần quyền Quản lý và bằng chứng phê duyệt"),
            ("A hiányzó tétel nem nulla","Dòng chưa đếm không phải là số không"),("Termék vagy EAN keresése","Tìm sản phẩm hoặc EAN"),
            ("VONALKÓD BEOLVASÁSA","QUÉT MÃ VẠCH"),("MINDEN TÉTEL","TẤT CẢ DÒNG"),("TELJES LELTÁR","KIỂM KHO TOÀN BỘ"),
            ("MUNKAMENET","PHIÊN"),("HATÓKÖR","PHẠM VI"),("NINCS MEGSZÁMLÁLVA","CHƯA ĐẾM"),("MEGSZÁMLÁLVA","ĐÃ ĐẾM"),("HÁTRALÉVŐ","CÒN LẠI"),
            ("ELTÉRÉSEK ÁTTEKINTÉSE","XEM CHÊNH LỆCH"),("VÁRT","DỰ KIẾN"),
            ("SZÁMLÁLT","ĐÃ ĐẾM"),("ELTÉRÉS","CHÊNH LỆCH"),("MŰVELET","THAO TÁC"),("SZÁMLÁLÁS","ĐẾM"),
            ("ÚJRASZÁMLÁL","ĐẾM LẠI"),("ELŐZMÉNYEK","LỊCH SỬ"),("+ ÚJ LELTÁR","+ KIỂM KHO MỚI"),
            ("LELTÁR VÉGLEGESÍTÉSE","HOÀN TẤT KIỂM KHO"),("MÉGSE","HỦY"),("termék","sản phẩm")}) x = x.Replace(p.Item1,p.Item2,StringComparison.Ordinal);
            return x;
        }
        // Only TextBlock text, string Button content, TextBox text and string ComboBoxItem content
        // are rewritten. Each node is visited once, and its children are visited after it.
        static void Translate(System.Windows.DependencyObject root){
            if(root is System.Windows.Controls.TextBlock t){t.Text=Vi(t.Text);}
            else if(root is System.Windows.Controls.Button b&&b.Content is string s){b.Content=Vi(s);}
            else if(root is System.Windows.Controls.TextBox tb){tb.Text=Vi(tb.Text);}
            else if(root is System.Windows.Controls.ComboBoxItem i&&i.Content is string itemText){i.Content=Vi(itemText);}
            foreach(var c in System.Windows.LogicalTreeHelper.GetChildren(root)) if(c is System.Windows.DependencyObject d)Translate(d);
        }
        Translate(this);
    }
}
