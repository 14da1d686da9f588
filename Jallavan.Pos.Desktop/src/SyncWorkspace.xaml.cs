/*
 * A WPF control that shows sync status as cards: reachability, authentication, catch-up, pending
 * detail, handshake time, API and protocol versions, and the acknowledged cursor. Configure fills
 * the cards from a SyncDiagnostics value and can store a refresh delegate. Refresh_Click calls
 * that delegate and passes the result back into Configure. PrepareCapture does not read
 * diagnostics: it writes fixed Hungarian or Vietnamese scenario texts, chosen by keywords in a
 * view string, and sends webshop views to PrepareWebshop. Every method writes straight into the
 * same named controls, so any text or colour a call does not set keeps the value left by an
 * earlier call or by the XAML.
 */
using System;
using Jallavan.Application;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace Jallavan.Pos.Desktop;

public partial class SyncWorkspace : UserControl
{
    /// <summary>
    /// Stays in place across Configure calls and is replaced only when a non-null delegate is
    /// passed. While it is null, Refresh_Click does nothing and Configure keeps the button
    /// disabled.
    /// </summary>
    private Func<CancellationToken, Task<SyncDiagnostics>>? _refresh;

    public SyncWorkspace()
    {
        // Builds the named controls from the XAML. No other member can run before it, since they
        // all write to those controls.
        InitializeComponent();
    }

    /// <summary>
    /// Reads the diagnostics again from the source handed to Configure; a failure keeps the last
    /// cards and shows the reason in the pending line.
    /// </summary>
    private async void Refresh_Click(object sender, RoutedEventArgs e)
    {
        // Marks the routed event as handled so ancestor elements do not also react to this click.
        e.Handled = true;
        if (_refresh is null) return;
        // Disabling the button while the await is pending stops a second click from starting an
        // overlapping read. The finally block turns it back on after both success and failure.
        RefreshButton.IsEnabled = false;
        // Configure is called without a delegate, so the stored one is kept for the next click.
        // Because the handler is async void, the catch below is the only place a failed read is
        // dealt with. The cards from the previous load stay as they were.
        try { Configure(await _refresh(CancellationToken.None)); }
        catch (Exception ex) { PendingDetail.Text = Jallavan.Pos.Desktop.Runtime.TesterCentralApiError.UserMessage(ex); }
        finally { RefreshButton.IsEnabled = true; }
    }

    /// <summary>
    /// Each status maps to one of two displays by exact, case-sensitive string match. Any other
    /// value, including null or lowercase, falls to the second branch. For example, Reachability
    /// "reachable" shows "● OFFLINE" in orange.
    /// </summary>
    public void Configure(SyncDiagnostics diagnostics, Func<CancellationToken, Task<SyncDiagnostics>>? refresh = null)
    {
        // A null argument, as passed by Refresh_Click, leaves the earlier delegate in place.
        if (refresh is not null) _refresh = refresh;
        RefreshButton.IsEnabled = _refresh is not null;
        ReachabilityValue.Text = diagnostics.Reachability == "REACHABLE" ? "● ELÉRHETŐ" : "● OFFLINE";
        ReachabilityValue.Foreground = Brush(diagnostics.Reachability == "REACHABLE" ? "#168A55" : "#E69217");
        AuthValue.Text = diagnostics.Authentication == "AUTHENTICATED" ? "✓ HITELESÍTVE" : "! NINCS HITELESÍTVE";
        CatchupValue.Text = diagnostics.CatchUp == "CAUGHT_UP" ? "✓ NAPRAKÉSZ" : "↻ SZINKRONIZÁLÁS";
        CatchupValue.Foreground = Brush(diagnostics.CatchUp == "CAUGHT_UP" ? "#168A55" : "#1976C9");
        // A null LastError shows the "no sync error" text. Any non-null error text replaces it
        // word for word.
        PendingDetail.Text = diagnostics.LastError is null ? "Nincs szinkronhiba" : diagnostics.LastError;
        // Converts the time to UTC and formats it as year.month.day. hour:minute:second with a
        // literal UTC suffix. A missing handshake shows "—".
        HandshakeValue.Text = diagnostics.LastHandshakeAtUtc?.ToUniversalTime().ToString("yyyy.MM.dd. HH:mm:ss 'UTC'") ?? "—";
        ApiValue.Text = diagnostics.ApiVersion;
        ProtocolValue.Text = diagnostics.ProtocolVersion;
        CursorValue.Text = diagnostics.LastAcknowledgedSequence.ToString();
        // This text is fixed whatever the diagnostics say. Its colour is not reset here, so a
        // colour set earlier by PrepareCapture stays.
        HealthyMessage.Text = "Tester Central · hitelesített, valós idejű diagnosztika";
    }

    /// <summary>
    /// Keywords are matched as ordinal, case-sensitive substrings, and the flags are not exclusive.
    /// "multinode" sets both sync and nodes, "attention" sets conflict and nodes, and "caught-up"
    /// sets recovery and nodes.
    /// </summary>
    public void PrepareCapture(string view, bool vietnamese)
    {
        // A view containing "webshop" takes the webshop layout, and every other keyword here is
        // ignored for it.
        if (view.Contains("webshop", StringComparison.Ordinal))
        {
            PrepareWebshop(view, vietnamese);
            return;
        }

        var offline = view.Contains("offline", StringComparison.Ordinal);
        var sync = view.Contains("pending", StringComparison.Ordinal) || view.Contains("multinode", StringComparison.Ordinal);
        var conflict = view.Contains("conflict", StringComparison.Ordinal) || view.Contains("attention", StringComparison.Ordinal);
        var recovery = view.Contains("recovery", StringComparison.Ordinal) || view.Contains("caught-up", StringComparison.Ordinal);
        var nodes = view.Contains("multinode", StringComparison.Ordinal) || view.Contains("attention", StringComparison.Ordinal) || view.Contains("caught-up", StringComparison.Ordinal);

        // The node list shows only for multinode, attention and caught-up views.
        NodePanel.Visibility = nodes ? Visibility.Visible : Visibility.Collapsed;
        // The Hungarian blocks run in order: offline, sync, conflict, recovery. Each later block
        // overwrites the earlier ones. For "offline-recovery", the recovery texts win, but the
        // reachability card still reads "● OFFLINE" in orange because recovery never sets it.
        if (offline)
        {
            ReachabilityValue.Text = "● OFFLINE";
            ReachabilityValue.Foreground = Brush("#E69217");
            CatchupValue.Text = "HELYBEN RÖGZÍTVE";
            CatchupValue.Foreground = Brush("#E69217");
            PendingDetail.Text = "3 művelet szinkronra vár";
            HealthyMessage.Text = "A készpénzes értékesítés helyben biztonságosan menthető. Bankkártya online kapcsolatot igényel.";
            HealthyMessage.Foreground = Brush("#A76600");
        }
        // This block sets the reachability text but not its colour, so that colour comes from
        // Configure or the XAML.
        if (sync)
        {
            ReachabilityValue.Text = "● ELÉRHETŐ";
            CatchupValue.Text = "↻ SZINKRONIZÁLÁS";
            CatchupValue.Foreground = Brush("#1976C9");
            PendingDetail.Text = "3-ból 1 elküldve · automatikus újrapróbálás";
            HealthyMessage.Text = "A helyi műveletek sorrendben kerülnek a JALLAVAN Cloudba.";
            HealthyMessage.Foreground = Brush("#1976C9");
        }
        // A conflict leaves reachability as it was and marks only node two for review.
        if (conflict)
        {
            CatchupValue.Text = "! ELLENŐRZÉS KELL";
            CatchupValue.Foreground = Brush("#C33D32");
            PendingDetail.Text = "1 elosztott készletütközés · eredeti eladás megőrizve";
            HealthyMessage.Text = "A központ megőrizte mindkét fizikai eladást. A készletkülönbözet vezetői rendezésre vár.";
            HealthyMessage.Foreground = Brush("#C33D32");
            NodeTwoState.Text = "! ELLENŐRZÉS KELL";
            NodeTwoState.Foreground = Brush("#C33D32");
        }
        if (recovery)
        {
            CatchupValue.Text = "✓ NAPRAKÉSZ";
            CatchupValue.Foreground = Brush("#168A55");
            PendingDetail.Text = "0 függőben · 3 művelet pontosan egyszer elfogadva";
            HealthyMessage.Text = "Minden terminál a központi sorrendet alkalmazta; a helyi készletvetület újrabázisolva.";
            HealthyMessage.Foreground = Brush("#168A55");
            NodeTwoState.Text = "✓ NAPRAKÉSZ";
            NodeTwoState.Foreground = Brush("#168A55");
            NodeThreeState.Text = "✓ NAPRAKÉSZ";
            NodeThreeState.Foreground = Brush("#168A55");
            NodeThreeMeta.Text = "Kurzor 1842";
        }
        // Hungarian output stops here. From this point on, the Vietnamese pass changes texts only,
        // so the colours chosen above stay as they are.
        if (!vietnamese) return;
        Intro.Text = "Trạng thái kết nối JALLAVAN Cloud và đồng bộ cục bộ.";
        ReachabilityTitle.Text = "KẾT NỐI";
        // Reachability is set from the offline flag alone, before the scenario branches below.
        ReachabilityValue.Text = offline ? "● OFFLINE" : "● CÓ THỂ TRUY CẬP";
        AuthTitle.Text = "XÁC THỰC THIẾT BỊ";
        AuthValue.Text = "✓ ĐÃ XÁC THỰC";
        AuthDetail.Text = "POS-01 · gắn với thiết bị";
        CatchupTitle.Text = "TRẠNG THÁI ĐỒNG BỘ";
        DetailsTitle.Text = "CHI TIẾT KẾT NỐI";
        HandshakeLabel.Text = "Lần bắt tay gần nhất";
        ApiLabel.Text = "Phiên bản API";
        ProtocolLabel.Text = "Phiên bản giao thức";
        ProtocolValue.Text = "2 · nhiều máy POS";
        CursorLabel.Text = "Con trỏ đã xác nhận cuối";
        SafetyTitle.Text = "BẢO MẬT VÀ XỬ LÝ SỰ CỐ";
        SafetyText.Text = "Màn hình không hiển thị mật khẩu, bí mật thiết bị hoặc access token. Trạng thái kết nối, xác thực và đồng bộ được hiển thị riêng.";
        RefreshButton.Content = "LÀM MỚI TRẠNG THÁI";
        BootstrapText.Text = "Khởi tạo lần đầu: phân trang và có thể tiếp tục an toàn";
        NodeTitle.Text = "CÁC ĐIỂM BÁN";
        NodeOneState.Text = "✓ ĐÃ ĐỒNG BỘ";
        // Node two shows conflict before recovery before pending. For example, "attention" gives
        // "! CẦN KIỂM TRA" and "caught-up" gives "✓ ĐÃ ĐỒNG BỘ".
        NodeTwoState.Text = conflict ? "! CẦN KIỂM TRA" : recovery ? "✓ ĐÃ ĐỒNG BỘ" : "↻ 2 ĐANG CHỜ";
        NodeThreeState.Text = recovery ? "✓ ĐÃ ĐỒNG BỘ" : "● OFFLINE";
        NodeOneMeta.Text = "Con trỏ 1842";
        NodeTwoMeta.Text = "Con trỏ 1840";
        NodeThreeMeta.Text = recovery ? "Con trỏ 1842" : "Đã lưu cục bộ";
        // These early returns give the first match priority, in the order offline, sync, conflict,
        // which is the reverse of the Hungarian pass. For "offline-recovery", Vietnamese shows the
        // offline texts, while the colours remain the green ones set by the recovery block.
        if (offline)
        {
            ReachabilityValue.Text = "● OFFLINE";
            CatchupValue.Text = "ĐÃ LƯU CỤC BỘ";
            PendingDetail.Text = "3 thao tác đang chờ đồng bộ";
            HealthyMessage.Text = "Có thể bán tiền mặt và lưu an toàn tại máy. Thanh toán thẻ cần kết nối trực tuyến.";
            return;
        }
        if (sync)
        {
            ReachabilityValue.Text = "● CÓ THỂ TRUY CẬP";
            CatchupValue.Text = "↻ ĐANG ĐỒNG BỘ";
            PendingDetail.Text = "Đã gửi 1/3 · tự động thử lại";
            HealthyMessage.Text = "Các thao tác từ nhiều máy POS đang được áp dụng theo thứ tự Central.";
            return;
        }
        if (conflict)
        {
            CatchupValue.Text = "! CẦN KIỂM TRA";
            PendingDetail.Text = "1 xung đột tồn kho phân tán · giao dịch gốc được giữ nguyên";
            HealthyMessage.Text = "Central giữ nguyên cả hai giao dịch thực tế. Chênh lệch tồn kho cần quản lý xử lý.";
            return;
        }
        // Reached only when there is no offline, sync or conflict keyword. Recovery views and
        // views with no keywords share this branch and differ only in the pending and message
        // texts.
        ReachabilityValue.Text = "● CÓ THỂ TRUY CẬP";
        CatchupValue.Text = "✓ ĐÃ CẬP NHẬT";
        PendingDetail.Text = recovery ? "0 đang chờ · 3 thao tác đã chấp nhận đúng một lần" : "0 thay đổi đang chờ";
        HealthyMessage.Text = recovery ? "Mọi máy POS đã áp dụng thứ tự Central và cập nhật lại tồn kho cục bộ." : "Máy POS đã kết nối, xác thực và cập nhật đầy đủ.";
    }

    /// <summary>
    /// Reuses the sync cards for the webshop order channel. Only the "conflict" keyword changes the
    /// content, and the language flag picks between each pair of strings. The handshake, API and
    /// cursor values are not written, so they keep whatever an earlier call set.
    /// </summary>
    private void PrepareWebshop(string view, bool vietnamese)
    {
        var conflict = view.Contains("conflict", StringComparison.Ordinal);
        // Always visible here, because the node list is reused for recent orders.
        NodePanel.Visibility = Visibility.Visible;
        Intro.Text = vietnamese
            ? "Trạng thái đơn WooCommerce, giữ tồn kho và xuất bản dữ liệu qua JALLAVAN Central."
            : "WooCommerce rendelések, készletfoglalások és közzétételek központi állapota.";
        ReachabilityTitle.Text = vietnamese ? "KÊNH WEBSHOP" : "WEBSHOP CSATORNA";
        ReachabilityValue.Text = vietnamese ? "● ĐANG HOẠT ĐỘNG" : "● AKTÍV";
        ReachabilityValue.Foreground = Brush("#168A55");
        AuthTitle.Text = vietnamese ? "ĐƠN HÀNG ĐẾN" : "BEJÖVŐ RENDELÉSEK";
        // The order count is a fixed number, not read from any source.
        AuthValue.Text = "12";
        AuthDetail.Text = vietnamese ? "10 đã nhận · 2 cần kiểm tra" : "10 elfogadva · 2 ellenőrzésre vár";
        CatchupTitle.Text = vietnamese ? "CẬP NHẬT ĐI" : "KIMENŐ FRISSÍTÉSEK";
        CatchupValue.Text = conflict ? (vietnamese ? "! CẦN KIỂM TRA" : "! ELLENŐRZÉS KELL") : (vietnamese ? "✓ ĐÃ CẬP NHẬT" : "✓ NAPRAKÉSZ");
        // Red for a conflict, green otherwise. Node two below follows the same choice.
        CatchupValue.Foreground = Brush(conflict ? "#C33D32" : "#168A55");
        PendingDetail.Text = conflict
            ? (vietnamese ? "1 sai lệch giá · giữ nguyên đơn gốc" : "1 árhatósági eltérés · eredeti rendelés megőrizve")
            : (vietnamese ? "0 đang chờ · đã xuất bản giá và tồn kho" : "0 függőben · készlet és ár közzétéve");
        DetailsTitle.Text = vietnamese ? "CHI TIẾT KÊNH" : "CSATORNA RÉSZLETEI";
        HandshakeLabel.Text = vietnamese ? "Webhook xác thực gần nhất" : "Utolsó hitelesített webhook";
        ApiLabel.Text = vietnamese ? "Kênh" : "Csatorna";
        ProtocolLabel.Text = vietnamese ? "Cách giữ hàng" : "Foglalási mód";
        ProtocolValue.Text = vietnamese ? "Central · trừ kho khi hoàn tất" : "Központi · teljesítéskor készletmozgás";
        CursorLabel.Text = vietnamese ? "Mã giao hàng gần nhất" : "Utolsó kézbesítési azonosító";
        SafetyTitle.Text = vietnamese ? "THẨM QUYỀN ĐƠN HÀNG VÀ TỒN KHO" : "RENDELÉS ÉS KÉSZLET HATÓSÁG";
        SafetyText.Text = vietnamese
            ? "Đơn webshop chưa phải là giao dịch bán. Giá, VAT, DRS và tồn kho từ JALLAVAN là chuẩn; hàng được giữ riêng tới khi hoàn tất."
            : "A webshop rendelés nem eladás. A JALLAVAN ár, ÁFA, DRS és készlet az irányadó; teljesítésig elkülönített készletfoglalás készül.";
        HealthyMessage.Text = conflict
            ? (vietnamese ? "Giá Coca-Cola Zero khác giá JALLAVAN. Đơn hàng được giữ lại và dừng hoàn tất tự động." : "A Coca-Cola Zero ára eltér a JALLAVAN ártól. A rendelés megmaradt, automatikus teljesítés leállt.")
            : (vietnamese ? "Mọi lần giao đã được xử lý idempotent; webhook lặp lại không tạo bản sao." : "Minden kézbesítés idempotensen feldolgozva. Ismételt webhook nem hozott létre másolatot.");
        HealthyMessage.Foreground = Brush(conflict ? "#C33D32" : "#168A55");
        RefreshButton.Content = vietnamese ? "LÀM MỚI WEBSHOP" : "WEBSHOP ÁLLAPOT FRISSÍTÉSE";
        BootstrapText.Text = vietnamese ? "Khởi tạo lần đầu: phân trang · có thể tiếp tục an toàn" : "Első indítás: lapozható bootstrap · biztonságosan folytatható";
        NodeTitle.Text = vietnamese ? "ĐƠN HÀNG GẦN ĐÂY" : "LEGUTÓBBI RENDELÉSEK";
        NodeOneName.Text = vietnamese ? "#1842 · Thanh toán khi nhận" : "#1842 · Készpénz utánvét";
        NodeOneMeta.Text = vietnamese ? "3 mặt hàng · 8 470 Ft · đã giữ" : "3 tétel · 8 470 Ft · foglalva";
        NodeOneState.Text = vietnamese ? "✓ ĐÃ NHẬN" : "✓ ELFOGADVA";
        NodeTwoName.Text = vietnamese ? "#1841 · Thẻ ngân hàng" : "#1841 · Bankkártya";
        NodeTwoMeta.Text = conflict ? (vietnamese ? "Coca-Cola Zero · cần kiểm tra giá" : "Coca-Cola Zero · ár ellenőrzése") : (vietnamese ? "2 mặt hàng · 5 990 Ft · đã giữ" : "2 tétel · 5 990 Ft · foglalva");
        NodeTwoState.Text = conflict ? (vietnamese ? "! CẦN KIỂM TRA" : "! ELLENŐRZÉS KELL") : (vietnamese ? "✓ ĐÃ NHẬN" : "✓ ELFOGADVA");
        NodeTwoState.Foreground = Brush(conflict ? "#C33D32" : "#168A55");
        NodeThreeName.Text = vietnamese ? "#1840 · Giao hàng" : "#1840 · Csomagküldés";
        // Node three's meta and state texts are fixed, and their colours are left as they were.
        NodeThreeMeta.Text = vietnamese ? "4 mặt hàng · đã hoàn tất" : "4 tétel · teljesítve";
        NodeThreeState.Text = vietnamese ? "✓ HOÀN TẤT" : "✓ TELJESÍTVE";
    }

    /// <summary>
    /// Each call parses a "#RRGGBB" string into a new brush. The null-forgiving cast assumes
    /// ConvertFromString returns a Brush for every colour string passed in this class.
    /// </summary>
    private static System.Windows.Media.Brush Brush(string value) => (System.Windows.Media.Brush)new System.Windows.Media.BrushConverter().ConvertFromString(value)!;
}
