/*
 * A WPF control for device setup. On construction it shows whether this release targets the tester
 * or the live central host. On load it counts the installed Windows print queues. Buttons open a
 * per-role configuration overlay, run a receipt test print, or redeem an activation code through
 * DeviceActivationCoordinator. Two fields carry state between handlers: OpenConfig records
 * _configRole for SaveConfig_Click to read, and _capture, set by PrepareCapture, turns off the
 * printer queries and the test print so a captured view is driven only by its view string.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Jallavan.Application;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Jallavan.Pos.Desktop;

public partial class DeviceWorkspace : UserControl
{
    /// <summary>
    /// Only PrepareCapture sets this, and nothing clears it, so capture mode lasts for the life of
    /// the control.
    /// </summary>
    private bool _capture;
    /// <summary>
    /// Holds the role from the last OpenConfig call. Only the "receipt" role causes
    /// SaveConfig_Click to persist anything.
    /// </summary>
    private string _configRole = "receipt";
    public DeviceWorkspace()
    {
        InitializeComponent();
        var identity = PosReleaseIdentity.Current;
        // These exact strings are also keys in TranslateVietnamese. If the wording here changes,
        // the label silently stays untranslated unless the key there changes too.
        ActivationChannel.Text = identity.IsTester ? "TESZTELŐI KÖRNYEZET · " + PosChannelGuards.TesterCentralHost : "ÉLES KÖRNYEZET · " + PosChannelGuards.LiveCentralHost;
        Loaded += OnLoaded;
    }

    /// <summary>
    /// Flags are found by ordinal, case-sensitive substring tests, so several can combine in one
    /// view. For example, "config-unavailable-vi" opens the receipt config, turns the receipt
    /// status amber, then translates.
    /// </summary>
    public void PrepareCapture(string view)
    {
        _capture = true;
        if (view.Contains("config", StringComparison.Ordinal)) OpenConfig("receipt");
        // The safe-error and binding-success views also make the activation overlay visible, not
        // just their own panel.
        if (view.Contains("activation", StringComparison.Ordinal) || view.Contains("transfer", StringComparison.Ordinal) || view.Contains("safe-error", StringComparison.Ordinal) || view.Contains("binding-success", StringComparison.Ordinal)) ActivationOverlay.Visibility = Visibility.Visible;
        if (view.Contains("safe-error", StringComparison.Ordinal)) ActivationError.Visibility = Visibility.Visible;
        if (view.Contains("binding-success", StringComparison.Ordinal)) ActivationSuccess.Visibility = Visibility.Visible;
        if (view.Contains("receipt-test", StringComparison.Ordinal)) TestPrintOverlay.Visibility = Visibility.Visible;
        if (view.Contains("unavailable", StringComparison.Ordinal))
        {
            ReceiptStatus.Text = "● NEM ÉRHETŐ EL"; ReceiptStatus.Foreground = new SolidColorBrush(System.Windows.Media.Color.FromRgb(167, 106, 18));
        }
        // Translation runs last, so it also sees text already changed above. For example, "● NEM
        // ÉRHETŐ EL" is itself a dictionary key.
        if (view.EndsWith("-vi", StringComparison.Ordinal)) TranslateVietnamese();
    }

    /// <summary>
    /// Capture mode is checked when Loaded fires, so PrepareCapture must be called before the
    /// control loads, or a real discovery still runs.
    /// </summary>
    private async void OnLoaded(object sender, RoutedEventArgs e) { if (_capture) return; await Refresh(); }

    /// <summary>
    /// Shows a searching message, then either the queue count or a generic failure text. The
    /// exception itself is discarded.
    /// </summary>
    private async Task Refresh()
    {
        RefreshState.Text = "Keresés…";
        try
        {
            var devices = await new WindowsPrinterDiscovery().DiscoverAsync();
            RefreshState.Text = $"{devices.Count} Windows nyomtatási sor található";
        }
        catch { RefreshState.Text = "A Windows nyomtatók lekérdezése sikertelen"; }
    }
    private async void Refresh_Click(object sender, RoutedEventArgs e) { await Refresh(); e.Handled = true; }

    private void Configure_Click(object sender, RoutedEventArgs e)
    {
        // The clicked button's Tag selects the role. A missing Tag or a non-button sender falls
        // back to "receipt".
        var role = (sender as Button)?.Tag?.ToString() ?? "receipt";
        OpenConfig(role);
        e.Handled = true;
    }
    private void OpenConfig(string role)
    {
        // Any role other than "label" or "drawer" gets the receipt title. _configRole still keeps
        // the raw role, so SaveConfig_Click will not persist for it.
        ConfigTitle.Text = role == "label" ? "ÁRCÍMKE-NYOMTATÓ BEÁLLÍTÁSA" : role == "drawer" ? "KASSZAFIÓK BEÁLLÍTÁSA" : "NYUGTANYOMTATÓ BEÁLLÍTÁSA";
        // Clears feedback left over from an earlier save or query failure.
        ConfigFeedback.Text = "";
        _configRole = role;
        // The receipt printer is chosen from the installed Windows queues, preselecting the saved
        // one; captures keep the list empty so they do not depend on the machine's printers.
        if (!_capture && role == "receipt")
        {
            // ItemsSource is filled before SelectedItem is set, so the saved printer name is
            // matched against the freshly listed queues. If the query fails, the overlay still
            // opens and shows the failure text.
            try { PrinterCandidates.ItemsSource = TesterReceiptPrinterSettings.Installed(); PrinterCandidates.SelectedItem = TesterReceiptPrinterSettings.Load(); }
            catch { ConfigFeedback.Text = "A Windows nyomtatók lekérdezése sikertelen"; }
        }
        ConfigOverlay.Visibility = Visibility.Visible;
    }
    private void CloseConfig_Click(object sender, RoutedEventArgs e) { ConfigOverlay.Visibility = Visibility.Collapsed; e.Handled = true; }
    private void SaveConfig_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        try
        {
            // A save happens only for the receipt role with a string selection. For any other
            // role, or with nothing selected, nothing is written, yet the same confirmation text
            // appears.
            if (_configRole == "receipt" && PrinterCandidates.SelectedItem is string printer) TesterReceiptPrinterSettings.Save(printer);
            ConfigFeedback.Text = "A kötés mentve";
        }
        catch (Exception ex) { ConfigFeedback.Text = DeviceFirstRunWindow.SafeCode(ex); }
    }
    private async void Test_Click(object sender, RoutedEventArgs e)
    {
        e.Handled = true;
        // The receipt test prints the 80 mm diagnostic on the saved (or only) receipt printer; a
        // failure keeps the saved binding and shows the reason.
        if (!_capture && (sender as Button)?.Tag?.ToString() == "receipt")
        {
            // The argument "legacy" is passed through unchanged. A failure is reported on the
            // RefreshState line, not inside the test overlay.
            try { await TesterLocalReceiptPrinter.TestAsync("legacy"); }
            catch (Exception ex) { RefreshState.Text = DeviceFirstRunWindow.SafeCode(ex); }
        }
        // The test overlay opens in every case: after success, after failure, for non-receipt
        // roles and in capture mode.
        TestPrintOverlay.Visibility = Visibility.Visible;
    }
    private void CloseTest_Click(object sender, RoutedEventArgs e) { TestPrintOverlay.Visibility = Visibility.Collapsed; e.Handled = true; }
    private void OpenActivation_Click(object sender, RoutedEventArgs e) { ActivationOverlay.Visibility = Visibility.Visible; e.Handled = true; }
    private void CloseActivation_Click(object sender, RoutedEventArgs e) { ActivationOverlay.Visibility = Visibility.Collapsed; e.Handled = true; }
    /// <summary>
    /// false requests a new-device activation. The transfer handler below passes true for a
    /// replacement.
    /// </summary>
    private async void ActivateNew_Click(object sender, RoutedEventArgs e) { e.Handled = true; await Activate(false); }
    private async void ActivateTransfer_Click(object sender, RoutedEventArgs e) { e.Handled = true; await Activate(true); }

    /// <summary>
    /// The same activation path as the first-run window: the coordinator redeems the code against
    /// the release's central host and writes the device binding.
    /// </summary>
    private async Task Activate(bool replacement)
    {
        // Both result panels are hidden first, so a retry shows only the outcome of the new
        // attempt.
        ActivationError.Visibility = ActivationSuccess.Visibility = Visibility.Collapsed;
        // Both the code and the label must be non-blank. Failing this check shows the error panel
        // without writing an audit entry.
        if (string.IsNullOrWhiteSpace(ActivationCode.Text) || string.IsNullOrWhiteSpace(ActivationLabel.Text)) { ActivationError.Visibility = Visibility.Visible; return; }
        // Both buttons stay disabled while the request is in flight, which blocks a second
        // overlapping activation. The finally block re-enables them after success or failure.
        ActivateNewButton.IsEnabled = ActivateTransferButton.IsEnabled = false;
        try
        {
            var identity = PosReleaseIdentity.Current;
            // The same installation id becomes the device name suffix ("DEVICE-" + id) and is also
            // passed separately as the installation id.
            var installationId = DeviceFirstRunState.GetOrCreateInstallationId();
            var coordinator = new DeviceActivationCoordinator(new WindowsDeviceKeyStore(identity), new WindowsDeviceCredentialStore(identity), new WindowsOfflineDataKeyStore(), identity);
            // Code and label are trimmed before sending. The replacement flag picks
            // TRANSFER_REPLACEMENT or NEW_DEVICE.
            await coordinator.ActivateAsync(PosOperationalPaths.CentralUri(identity), PosOperationalPaths.AuthorityHost(identity), ActivationCode.Text.Trim(), "DEVICE-" + installationId, installationId, ActivationLabel.Text.Trim(),
                DeviceFirstRunState.BindingPath, replacement ? Jallavan.Domain.DeviceActivationPurpose.TRANSFER_REPLACEMENT : Jallavan.Domain.DeviceActivationPurpose.NEW_DEVICE);
            // The audit entry is written only after ActivateAsync returns. If this write throws,
            // control moves to the catch block below.
            ActivationLocalAudit.Write("activation", replacement ? "TRANSFER_COMPLETED" : "NEW_DEVICE_COMPLETED");
            ActivationSuccess.Visibility = Visibility.Visible;
        }
        catch (Exception error)
        {
            // The failure audit records the SafeCode form of the exception, the same form used for
            // on-screen feedback elsewhere.
            ActivationLocalAudit.Write("activation", DeviceFirstRunWindow.SafeCode(error));
            ActivationError.Visibility = Visibility.Visible;
        }
        finally { ActivateNewButton.IsEnabled = ActivateTransferButton.IsEnabled = true; }
    }

    private void TranslateVietnamese()
    {
        // The entries use indexer initializers, so a repeated key overwrites the earlier value
        // instead of throwing. A lookup must match a control's whole text exactly; any text not
        // listed stays in Hungarian.
        var pairs = new Dictionary<string, string>
        {
          ["NYUGTANYOMTATÓ"]="MÁY IN HÓA ĐƠN",
          ["ÁRCÍMKE-NYOMTATÓ"]="MÁY IN NHÃN GIÁ",
          ["KASSZAFIÓK"]="NGĂN KÉO TIỀN",
          ["VONALKÓDOLVASÓ"]="MÁY QUÉT MÃ VẠCH",
          ["FIZETÉSI TERMINÁL"]="MÁY THANH TOÁN",
          ["VÁSÁRLÓI KIJELZŐ"]="MÀN HÌNH KHÁCH HÀNG",
          ["● ELÉRHETŐ"]="● CÓ SẴN",["● NEM ÉRHETŐ EL"]="● KHÔNG KHẢ DỤNG",["● KÉSZ"]="● SẴN SÀNG",
          ["NINCS INTEGRÁLVA"]="CHƯA TÍCH HỢP",["NINCS BEÁLLÍTVA"]="CHƯA CẤU HÌNH",
          ["MÓDOSÍTÁS"]="CHỈNH SỬA",["TESZTNYOMTATÁS"]="IN THỬ",["TESZT"]="THỬ",["KASSZAFIÓK TESZT"]="THỬ NGĂN KÉO",
          ["ESZKÖZÖK FRISSÍTÉSE"]="LÀM MỚI THIẾT BỊ",["POS AKTIVÁLÁSA"]="KÍCH HOẠT POS",["JALLAVAN POS AKTIVÁLÁSA"]="KÍCH HOẠT JALLAVAN POS",
          ["TESZTELŐI KÖRNYEZET · " + PosChannelGuards.TesterCentralHost]="MÔI TRƯỜNG TESTER · " + PosChannelGuards.TesterCentralHost,["ÉLES KÖRNYEZET · " + PosChannelGuards.LiveCentralHost]="MÔI TRƯỜNG LIVE · " + PosChannelGuards.LiveCentralHost,
          ["Adja meg a kezelőtől kapott egyszer használatos aktiválási kódot. A gép saját, nem exportálható biztonsági kulcsot hoz létre."]="Nhập mã kích hoạt dùng một lần do quản lý cung cấp. Máy sẽ tạo khóa bảo mật riêng không thể xuất.",
          ["Aktiválási kód"]="Mã kích hoạt",["Eszköz megnevezése"]="Tên thiết bị",
          ["ÜZLET / TERMINÁL"]="CỬA HÀNG / MÁY POS",["A terminál üzleti azonossága megmarad."]="Danh tính nghiệp vụ của máy POS được giữ nguyên.",["CSERE / ÁTVITEL"]="THAY THẾ / CHUYỂN",["A régi eszköz visszavonásra kerül"]="Thiết bị cũ sẽ bị thu hồi",
          ["A függő offline műveleteket előbb egyeztesse."]="Hãy đối soát các thao tác ngoại tuyến đang chờ trước.",
          ["Az aktiválás nem sikerült. Hivatkozás: ACT-7F31. A kód vagy a környezet nem megfelelő; nem történt módosítás."]="Kích hoạt không thành công. Tham chiếu: ACT-7F31. Mã hoặc môi trường không đúng; không có thay đổi nào.",
          ["Az aktiválás sikeres. Az eszközkötés aktív. Hivatkozás: ACT-8B01. A hitelesítő adatok biztonságosan tárolva."]="Kích hoạt thành công. Liên kết thiết bị đang hoạt động. Tham chiếu: ACT-8B01. Thông tin xác thực đã được lưu an toàn.",
          ["MÉGSE"]="HỦY",["ÚJ ESZKÖZ"]="THIẾT BỊ MỚI",["CSERE MEGERŐSÍTÉSE"]="XÁC NHẬN THAY THẾ",
          ["Windows nyomtatási sor · 80 mm"]="Hàng đợi in Windows · 80 mm",["Windows nyomtatási sor · 80×40 mm"]="Hàng đợi in Windows · 80×40 mm",
          ["Automatikus nyugta: bekapcsolva"]="Tự động in hóa đơn: đã bật",
          ["A mentett kötés megmaradt; ellenőrizze a nyomtatót."]="Liên kết đã lưu được giữ nguyên; hãy kiểm tra máy in.",
          ["Nyugtanyomtatón keresztül"]="Điều khiển qua máy in hóa đơn",["Függőség: EPSON TM-T20III Receipt"]="Phụ thuộc: EPSON TM-T20III Receipt",
          ["Készpénzes fizetés után automatikusan nyílik."]="Tự động mở sau khi thanh toán tiền mặt.",
          ["Billentyűzet / HID mód"]="Chế độ bàn phím / HID",["Nem igényel külön USB-illesztőprogramot a JALLAVAN-ben."]="Không cần trình điều khiển USB riêng trong JALLAVAN.",
          ["A gyors vonalkód-beolvasási út aktív."]="Luồng quét mã vạch nhanh đang hoạt động.",["Automatikus felismerés"]="Tự động nhận diện",
          ["Szolgáltatói kapcsolat későbbi fázisban"]="Kết nối nhà cung cấp ở giai đoạn sau",
          ["A jelenlegi bankkártyás fizetés nem kommunikál fizikai terminállal."]="Thanh toán thẻ hiện tại chưa giao tiếp với thiết bị đầu cuối vật lý.",
          ["Integrációs alap előkészítve"]="Đã chuẩn bị nền tảng tích hợp",["Nem jelenít meg hamis csatlakoztatott állapotot."]="Không hiển thị sai trạng thái đã kết nối."
        };
        // Starts at the control itself, so every element in its logical tree is visited.
        Walk(this, pairs);
    }
    /// <summary>
    /// Recursive walk of the logical tree. A node is handled as a TextBlock or as a Button, never
    /// both, and its children are always visited whether or not it matched.
    /// </summary>
    private static void Walk(DependencyObject root, IReadOnlyDictionary<string,string> pairs)
    {
        // The "↻  " prefix (arrow plus two spaces) is removed before lookup and restored on the
        // result. For example, "↻  ESZKÖZÖK FRISSÍTÉSE" becomes "↻  LÀM MỚI THIẾT BỊ".
        if (root is TextBlock text && pairs.TryGetValue(text.Text.Replace("↻  ", ""), out var value)) text.Text = text.Text.StartsWith("↻") ? "↻  " + value : value;
        else if (root is Button button && button.Content is string caption && pairs.TryGetValue(caption.Replace("↻  ", ""), out var cap)) button.Content = caption.StartsWith("↻") ? "↻  " + cap : cap;
        // LogicalTreeHelper.GetChildren can return non-element children such as strings, so only
        // DependencyObject children are recursed into.
        foreach (var child in LogicalTreeHelper.GetChildren(root)) if (child is DependencyObject dependency) Walk(dependency, pairs);
    }
}
