/*
 * Swaps the text of a WPF user interface between Hungarian and Vietnamese. The chosen language is
 * read once from a one-line file under local application data, and Set rewrites that file. Text is
 * looked up in two tables: Words maps Hungarian text to Vietnamese and is used only in Vietnamese
 * mode, while Bilingual maps codes or combined labels to a pair and is used in both modes.
 * Initialize hooks the Loaded event of every element, and Set re-walks all open windows and then
 * raises Changed. A weak side table keeps the source text of each element property, so a later
 * switch translates from that text and not from text already translated.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
using System.Windows.Shapes;
using Path = System.IO.Path;
using Rectangle = System.Windows.Shapes.Rectangle;
using Point = System.Windows.Point;
using TextBlock = System.Windows.Controls.TextBlock;
using MenuItem = System.Windows.Controls.MenuItem;

namespace DorleNix;

/// <summary>Egész felületre alkalmazható magyar/vietnami szó- és WPF-szövegcsere.</summary>
public static class UiLanguage
{
    private static readonly string FilePath = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "5TMarketPOS", "ui-language.txt");
    /// <summary>
    /// Set from the file when the type initializes. It must stay below FilePath, because static
    /// initializers run in textual order and LoadPreference would otherwise see a null path. Only
    /// Set changes it afterwards.
    /// </summary>
    public static bool Vietnamese { get; private set; } = LoadPreference();
    /// <summary>
    /// Keys are the Hungarian text exactly as it is displayed, compared ordinally, so case,
    /// spacing, symbols and shortcut hints must all match. For example, "Termék" and "TERMÉK" need
    /// separate entries. Index initializers call the setter, so a repeated key keeps its later
    /// value silently.
    /// </summary>
    private static readonly Dictionary<string, string> Words = new(StringComparer.Ordinal)
    {
        ["Vezető"] = "Quản lý",["KÖZÖS BLOKKOK"] = "LỊCH SỬ GIAO DỊCH",["TRANZAKCIÓ ELŐZMÉNYEK"] = "LỊCH SỬ GIAO DỊCH",["Termék"] = "Mặt hàng",["Eladott_db"] = "Số lượng bán",["Bevétel_Ft"] = "Doanh thu Ft",["MÉG HIÁNYZIK"] = "CÒN THIẾU",["Megerősítés"] = "Xác nhận",
        ["Nyomtatási hiba"] = "Lỗi in",["NYOMTATÁSI HIBA"] = "LỖI IN",["A vonalkód, a név és az ár kötelező."] = "Bắt buộc nhập mã vạch, tên và giá.",["Biztosan végleg törli ezt a terméket?"] = "Bạn có chắc muốn xóa mặt hàng này?",["Az árcímke nem nyomtatható. Állítsa az Xprintert alapértelmezett nyomtatónak."] = "Không in được nhãn giá. Hãy đặt Xprinter làm máy in mặc định.",["A nyugta nem nyomtatható. Ellenőrizze a Windows nyomtatóbeállításait, majd próbálja újra."] = "Không in được biên lai. Hãy kiểm tra cài đặt máy in Windows rồi thử lại.",["A DRS díj automatikusan követi a DRS termékek mennyiségét."] = "Phí DRS tự cập nhật theo số lượng sản phẩm có DRS.",["A DRS díj nem kedvezményezhető."] = "Không áp dụng giảm giá cho phí DRS.",["Jelöljön ki egy terméket a kosárban."] = "Hãy chọn một mặt hàng trong giỏ.",["Előbb mentse vagy ürítse ki az aktuális kosarat."] = "Hãy lưu hoặc xóa giỏ hàng hiện tại trước.",
        ["Tételkedvezmény"] = "Giảm giá mặt hàng",["Kedvezmény százaléka"] = "Phần trăm giảm giá",["Megjegyzés"] = "Ghi chú",["MEGJELENIK A WEBSHOPBAN"] = "HIỂN THỊ TRÊN WEBSHOP",["KÜLÖN GYŰJTŐ / CSOMAG VONALKÓD"] = "THÊM MÃ VẠCH KÉT / LỐC",["GYŰJTŐ / CSOMAG EAN"] = "EAN KÉT / LỐC",["DARABSZÁM EGY CSOMAGBAN"] = "SỐ SẢN PHẨM TRONG KÉT / LỐC",["DRS DARABSZÁM EGY CSOMAGBAN"] = "SỐ DRS TRONG KÉT / LỐC",["WEBSHOP ALKATEGÓRIÁK"] = "DANH MỤC CON TRÊN WEBSHOP",["KÉP FELTÖLTÉSE"] = "TẢI ẢNH LÊN",
        // PosWindow.xaml
        ["POINT OF SALE"] = "BÁN HÀNG", ["ONLINE"] = "TRỰC TUYẾN", ["OFFLINE"] = "NGOẠI TUYẾN", ["↶  TÖRÖLT KOSARAK"] = "↶  GIỎ ĐÃ XÓA", ["🧾  BLOKKOK"] = "🧾  BIÊN LAI",
        ["☰  MENÜ  [Esc]"] = "☰  MENU  [Esc]", ["Keresés [F3]"] = "Tìm kiếm [F3]", ["Terméknév vagy vonalkód keresése"] = "Tìm theo tên hoặc mã vạch", ["Keresés bezárása [Esc]"] = "Đóng tìm kiếm [Esc]",
        ["KOSÁR TARTALMA"] = "GIỎ HÀNG", ["TERMÉK"] = "MẶT HÀNG", ["DB"] = "SL", ["EGYSÉGÁR"] = "ĐƠN GIÁ", ["ÖSSZEG"] = "THÀNH TIỀN",
        ["＋ 1 TÉTEL"] = "＋ 1 MẶT HÀNG", ["-% KEDVEZMÉNY"] = "-% GIẢM GIÁ", ["✎ MEGJEGYZÉS"] = "✎ GHI CHÚ", ["KOSÁR ÜRÍTÉSE"] = "XÓA GIỎ HÀNG",
        ["TERMÉKEK"] = "MẶT HÀNG", ["ÖSSZESEN"] = "TỔNG CỘNG", ["▣  FÉLRETETT KOSÁR (0)"] = "▣  GIỎ TẠM LƯU (0)", ["▤  KOSÁR MENTÉSE"] = "▤  LƯU GIỎ HÀNG",
        ["FIZETÉS   [Space]  ›"] = "THANH TOÁN   [Space]  ›", ["AZ UTOLSÓ 10 TÖRÖLT KOSÁR"] = "10 GIỎ HÀNG ĐÃ XÓA GẦN NHẤT", ["VISSZAÁLLÍTÁS"] = "KHÔI PHỤC", ["FÉLRETETT KOSARAK"] = "GIỎ HÀNG TẠM LƯU", ["BETÖLTÉS"] = "MỞ GIỎ", ["RENDSZER MENÜ"] = "MENU HỆ THỐNG", ["←  VISSZA A PÉNZTÁRHOZ  [Esc]"] = "←  VỀ BÁN HÀNG  [Esc]",
        // SummaryWindow.xaml
        ["ÁTTEKINTÉS"] = "TỔNG QUAN", ["KEZDŐ DÁTUM"] = "TỪ NGÀY", ["ZÁRÓ DÁTUM"] = "ĐẾN NGÀY", ["MA"] = "HÔM NAY", ["EZ A HÓNAP"] = "THÁNG NÀY", ["TELJES IDŐSZAK"] = "TOÀN BỘ", ["ÖSSZES BEVÉTEL"] = "TỔNG DOANH THU", ["KÉSZPÉNZ"] = "TIỀN MẶT", ["BANKKÁRTYA"] = "THẺ", ["TRANZAKCIÓK"] = "GIAO DỊCH", ["ELADOTT TERMÉKEK"] = "SỐ HÀNG ĐÃ BÁN", ["TOP TERMÉKEK A KIVÁLASZTOTT IDŐSZAKBAN"] = "HÀNG BÁN CHẠY TRONG KHOẢNG ĐÃ CHỌN",
        // InventoryWindow.xaml
        ["Név vagy vonalkód keresése"] = "Tìm tên hoặc mã vạch", ["＋ ÚJ TERMÉK"] = "＋ THÊM MẶT HÀNG", ["TERMÉKNÉV"] = "TÊN MẶT HÀNG", ["ÁR (Ft)"] = "GIÁ (Ft)", ["KISZERELÉS"] = "QUY CÁCH", ["EGYSÉG"] = "ĐƠN VỊ", ["TERMÉKCSOPORT"] = "NHÓM HÀNG", ["KÉSZLET"] = "TỒN KHO", ["KÉP"] = "ẢNH", ["Készletkezelés – következő verzió"] = "Quản lý kho — phiên bản tiếp theo",
        // SettingsWindow.xaml
        ["ALKALMAZOTTAK"] = "NHÂN VIÊN", ["ESZKÖZÖK"] = "THIẾT BỊ", ["ESZKÖZÖK ÉS NYOMTATÓ"] = "THIẾT BỊ VÀ MÁY IN", ["VONALKÓDOLVASÓ"] = "MÁY QUÉT MÃ VẠCH", ["Billentyűzet (HID) mód, a beolvasás végén Enter"] = "Chế độ bàn phím (HID), kết thúc quét bằng Enter", ["POS NYOMTATÓ"] = "MÁY IN POS", ["Xprinter XP-C260-K LAN / Star TSP100 – automatikus felismerés a Windows nyomtatók között"] = "Xprinter XP-C260-K LAN / Star TSP100 — tự nhận trong danh sách máy in Windows", ["BEÁLLÍTÁSOK"] = "CÀI ĐẶT", ["Offline adatfájlok: %LocalAppData%\\5TMarketPOS"] = "Dữ liệu ngoại tuyến: %LocalAppData%\\5TMarketPOS",
        // ProductEditor.xaml
        ["TERMÉK ADATAI"] = "THÔNG TIN MẶT HÀNG", ["TÖRLÉS"] = "XÓA", ["EAN / VONALKÓD"] = "EAN / MÃ VẠCH", ["ELADÁSI ÁR (Ft)"] = "GIÁ BÁN (Ft)", ["MENNYISÉG / KISZERELÉS"] = "DUNG TÍCH / QUY CÁCH", ["DRS TERMÉK (+50 Ft)"] = "MẶT HÀNG DRS (+50 Ft)", ["A DRS díj külön tételként jelenik meg a kosár alján és a nyugtán."] = "Phí DRS hiển thị riêng dưới giỏ hàng và trên biên lai.", ["ÁRCÍMKE 80 × 40 MM NYOMTATÁSA"] = "IN NHÃN GIÁ 80 × 40 MM", ["MÉGSE"] = "HỦY", ["MENTÉS"] = "LƯU",
        // AddProductDialog
        ["ÚJ TERMÉK ÉSZLELVE"] = "MÃ HÀNG MỚI", ["A vonalkód még nincs a rendszerben"] = "Mã vạch chưa có trong hệ thống", ["BEOLVASOTT EAN / VONALKÓD"] = "EAN / MÃ VẠCH ĐÃ QUÉT", ["Ehhez a vonalkódhoz még nincs termék és eladási ár rögzítve. Szeretné most felvenni a terméket a rendszerbe?"] = "Mã này chưa có mặt hàng và giá bán. Bạn muốn thêm vào hệ thống ngay không?",
        // ProductDetailDialog
        ["KIHAGYÁS"] = "BỎ QUA", ["＋ TERMÉK HOZZÁADÁSA"] = "＋ THÊM MẶT HÀNG", ["NEM MENTETT MÓDOSÍTÁSOK"] = "THAY ĐỔI CHƯA LƯU", ["A termék adatai megváltoztak. Szeretné menteni a módosításokat bezárás előtt?"] = "Thông tin đã thay đổi. Bạn muốn lưu trước khi đóng không?", ["MENTÉS NÉLKÜL"] = "KHÔNG LƯU",
        // TransactionReceiptsWindow
        ["BLOKKOK – AZ UTOLSÓ 7 NAP"] = "BIÊN LAI — 7 NGÀY GẦN NHẤT", ["A legújabb bizonylatok vannak legfelül"] = "Biên lai mới nhất ở trên", ["🖨  BLOKK ÚJRANYOMTATÁSA"] = "🖨  IN LẠI BIÊN LAI",
        // PaymentWindow
        ["FIZETÉS"] = "THANH TOÁN", ["Esc – vissza a kosárhoz"] = "Esc — về giỏ hàng", ["ÁTVÉTELI ELŐNÉZET"] = "XEM TRƯỚC BIÊN LAI", ["80 mm-es nyugta"] = "Biên lai 80 mm", ["FIZETENDŐ ÖSSZEG"] = "SỐ TIỀN PHẢI TRẢ", ["💵  KÉSZPÉNZ  [C]"] = "💵  TIỀN MẶT  [C]", ["▣  BANKKÁRTYA  [K]"] = "▣  THẺ  [K]", ["A VEVŐTŐL ÁTVETT ÖSSZEG"] = "SỐ TIỀN KHÁCH ĐƯA", ["VISSZAJÁRÓ"] = "TIỀN THỪA", ["BANKKÁRTYÁS FIZETÉS"] = "THANH TOÁN BẰNG THẺ", ["FIZETÉS MEGERŐSÍTÉSE  [Space]"] = "XÁC NHẬN THANH TOÁN  [Space]",
    };
    /// <summary>
    /// Keys are either codes or combined two-language labels, and each value holds both languages,
    /// so these entries apply in Hungarian mode as well. For example, "Mentés / Lưu" becomes
    /// "Mentés" or "Lưu". The default string comparer is ordinal, and a repeated key overwrites
    /// just as it does in Words.
    /// </summary>
    private static readonly Dictionary<string, (string Hungarian, string Vietnamese)> Bilingual = new()
    {
        ["invalid_account_fields"]=("Ellenőrizze a felhasználónevet, a teljes nevet, az emailt és a telefonszámot.","Hãy kiểm tra tên đăng nhập, họ tên, email và số điện thoại."),
        ["account_already_logged_in"]=("A fiók már be van jelentkezve másik gépen. A meglévő munkamenet folytatódik.","Tài khoản đang dùng trên máy khác. Phiên bán hàng ở máy đó vẫn được giữ."),
        ["invalid_credentials"]=("Hibás felhasználónév vagy jelszó.","Sai tên đăng nhập hoặc mật khẩu."),
        ["invalid_setup_key"]=("Hibás POS_SETUP_KEY. Ellenőrizze a szerver beállítását.","Khóa POS_SETUP_KEY chưa đúng. Hãy kiểm tra cấu hình máy chủ."),
        ["owner_already_created"]=("A kezelői fiók már létezik. Kérjen gépaktiválási kódot.","Đã có tài khoản quản lý. Hãy xin mã kích hoạt máy."),
        ["first_login_on_assigned_device"]=("Az első jelszót az engedélyezett gépen kell megadni.","Hãy đặt mật khẩu lần đầu trên máy được gán cho tài khoản."),
        ["Adatai ezen a gépen aktiválódnak. / Kích hoạt trên máy này.\nMật khẩu từ 8 ký tự; cần có mạng để đăng nhập."]=("Aktiválás ezen a gépen. Legalább 8 karakteres jelszó; a belépéshez internet szükséges.","Kích hoạt trên máy này. Mật khẩu từ 8 ký tự; cần có mạng để đăng nhập."),
        ["Első belépéskor hagyja üresen a jelszót.\nLần đầu đăng nhập nhân viên: để trống mật khẩu."]=("Első belépéskor hagyja üresen a jelszót.","Lần đầu đăng nhập nhân viên: để trống mật khẩu."),
        ["Cửa hàng đã có tài khoản? Kích hoạt máy này\nVan már kezelői fiók? Gép aktiválása"]=("Van már kezelői fiók? Gép aktiválása","Cửa hàng đã có tài khoản? Kích hoạt máy này"),
        ["Mật khẩu cần ít nhất 8 ký tự và hai ô phải giống nhau. / Legalább 8 karakter, azonos jelszavak."]=("Legalább 8 karakter szükséges; a két jelszó legyen azonos.","Mật khẩu cần ít nhất 8 ký tự và hai ô phải giống nhau."),
        ["Hãy đặt mật khẩu mới rồi bấm Đăng nhập. / Adjon meg új jelszót."]=("Adjon meg új jelszót, majd jelentkezzen be.","Hãy đặt mật khẩu mới rồi bấm Đăng nhập."),
        ["Đã lưu. / Mentve."]=("Mentve.","Đã lưu."),
        ["Đã mở khóa / Feloldva"]=("Feloldva","Đã mở khóa"),
        ["Lần đầu đặt mật khẩu trên máy này. / Első jelszó ezen a gépen."]=("Első jelszó ezen a gépen.","Lần đầu đặt mật khẩu trên máy này."),
        ["Bỏ tích Aktív để ngừng tài khoản; giữ lại lịch sử bán hàng.\nAz inaktív fiók nem léphet be, a korábbi eladások megmaradnak."]=("Az inaktív fiók nem léphet be, a korábbi eladások megmaradnak.","Bỏ tích để ngừng tài khoản; lịch sử bán hàng được giữ lại."),
        ["Chỉ tài khoản quản lý được sửa nhân viên. / Csak kezelői jogosultsággal."]=("Csak kezelői jogosultsággal módosíthatók az alkalmazottak.","Chỉ tài khoản quản lý được sửa nhân viên."),
        ["DALDERA MARKET — Bejelentkezés / Đăng nhập"]=("DALDERA MARKET — Bejelentkezés","DALDERA MARKET — Đăng nhập"),["Első kezelői fiók / Tạo tài khoản quản lý"]=("Első kezelői fiók","Tạo tài khoản quản lý"),["Bejelentkezés / Đăng nhập"]=("Bejelentkezés","Đăng nhập"),["Felhasználónév / Tên đăng nhập"]=("Felhasználónév","Tên đăng nhập"),["Teljes név / Họ tên"]=("Teljes név","Họ tên"),["Telefon / Số điện thoại"]=("Telefon","Số điện thoại"),["Telefon / Điện thoại"]=("Telefon","Điện thoại"),["Jelszó / Mật khẩu"]=("Jelszó","Mật khẩu"),["Jelszó ismét / Nhập lại mật khẩu"]=("Jelszó ismét","Nhập lại mật khẩu"),["Új jelszó ismét / Nhập lại mật khẩu mới"]=("Új jelszó ismét","Nhập lại mật khẩu mới"),["POS_SETUP_KEY / Khóa kích hoạt quản lý"]=("POS_SETUP_KEY – kezelői aktiválás","POS_SETUP_KEY – Khóa kích hoạt quản lý"),["ALKALMAZOTTAK / NHÂN VIÊN"]=("ALKALMAZOTTAK","NHÂN VIÊN"),["Aktív / Được đăng nhập"]=("Aktív","Được đăng nhập"),["Új / Tạo mới"]=("Új","Tạo mới"),["Mentés / Lưu"]=("Mentés","Lưu"),["Máy POS mới / Új POS gép"]=("Új POS gép","Máy POS mới"),["Feloldás / Mở khóa phiên"]=("Feloldás","Mở khóa phiên"),
    };
    /// <summary>
    /// Keyed weakly, so a remembered entry does not keep a closed window's elements alive. The
    /// inner map holds one record per translated property of that element.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Translation>> State = new();
    /// <summary>
    /// Original is the text first found, which is a dictionary key. Last is the text this class
    /// last wrote, and comparing against it separates this class's own writes from text that other
    /// code set later.
    /// </summary>
    private sealed class Translation { public string Original = "", Last = ""; }
    /// <summary>
    /// Raised after Set has re-walked the open windows, for subscribers whose text the walk cannot
    /// reach, such as data-bound or code-built strings.
    /// </summary>
    public static event Action? Changed;

    private static bool LoadPreference()
    {
        // Only a file whose whole content is exactly "vi" selects Vietnamese. A missing file,
        // "hu", or any other content, including "vi" with a trailing newline, gives Hungarian. IO
        // and access errors also fall back to Hungarian.
        try { return File.Exists(FilePath) && File.ReadAllText(FilePath) == "vi"; }
        catch (IOException) { return false; }
        catch (UnauthorizedAccessException) { return false; }
    }

    /// <summary>
    /// Bilingual is checked first in either mode, Words only when Vietnamese is set, and anything
    /// else comes back unchanged. For example, T("MENTÉS") gives "LƯU" in Vietnamese and "MENTÉS"
    /// in Hungarian, while T("invalid_credentials") gives the message in the current language.
    /// </summary>
    public static string T(string value) => Bilingual.TryGetValue(value, out var pair) ? (Vietnamese ? pair.Vietnamese : pair.Hungarian) : Vietnamese && Words.TryGetValue(value, out var vietnamese) ? vietnamese : value;
    /// <summary>
    /// For callers that carry both strings inline instead of adding a table entry.
    /// </summary>
    public static string Choose(string hungarian, string vietnamese) => Vietnamese ? vietnamese : hungarian;

    /// <summary>Minden FrameworkElement betöltődésekor lefuttatja a fordítást; ablakoknál és UserControloknál a teljes elemfán.</summary>
    public static void Initialize() => EventManager.RegisterClassHandler(typeof(FrameworkElement), FrameworkElement.LoadedEvent, new RoutedEventHandler((sender, _) =>
    {
        // The class handler is registered with handledEventsToo set to true, so it still runs when
        // Loaded is already marked handled. Each loaded element gets its own properties
        // translated.
        ApplyOne((DependencyObject)sender);
        // Windows and user controls also walk their logical and visual trees. Repeat visits are
        // harmless because text already written is found equal to Last and is rewritten to the
        // same value.
        if (sender is Window or UserControl) Walk((DependencyObject)sender);
    }), true);

    public static void Set(bool vietnamese)
    {
        // Assigned before saving, so the error message and the window walk below already use the
        // new language.
        Vietnamese = vietnamese;
        // Writes "vi" or "hu", and only "vi" is tested on load. The folder is created first
        // because it may not exist yet.
        try { Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!); File.WriteAllText(FilePath, vietnamese ? "vi" : "hu"); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // The language still changes for this session; only the saved choice is lost.
            // Exception types other than these two propagate.
            MessageBox.Show(Choose("A nyelv megváltozott, de a beállítás nem menthető.", "Đã đổi ngôn ngữ nhưng chưa lưu được lựa chọn trên máy."), "DALDERA POS");
        }
        // Requires Application.Current. Text that is already loaded in open windows switches here,
        // while windows opened later are translated by the Loaded handler.
        foreach (Window window in Application.Current.Windows) Walk(window);
        // Raised only after every open window has been walked.
        Changed?.Invoke();
    }
    private static void Change(DependencyObject obj, DependencyProperty property)
    {
        // Bound properties are skipped so their binding is not replaced. Values that are not
        // strings, such as a panel as content or null, are left alone.
        if (BindingOperations.IsDataBound(obj, property) || obj.GetValue(property) is not string st) return;
        // Creates an empty map on the first visit to an element.
        var map = State.GetOrCreateValue(obj);
        // A new record is needed when the property was never tracked or when its text differs from
        // what was last written, meaning other code set a new string. For example, a label reset
        // to "MENTÉS" while showing "LƯU" gets a fresh record.
        if (!map.TryGetValue(property, out var record) || st != record.Last)
        {
            // Ha nem található lefordított verzió semmilyen nyelvhez, az eredetit hagyjuk érintetlenül
            // (nem tesszük bele a nyomkövető térképbe).
            if (!Words.ContainsKey(st) && !Bilingual.ContainsKey(st)) return;
            // Replaces any older record, and the text now shown becomes the new source.
            record = new() { Original = st }; map[property] = record;
        }
        // SetCurrentValue changes the value without changing its value source. Trace: "MENTÉS" in
        // Vietnamese writes Last "LƯU"; switching to Hungarian finds "LƯU" equal to Last, keeps
        // the record and writes T("MENTÉS"), which is "MENTÉS".
        record.Last = T(record.Original); obj.SetCurrentValue(property, record.Last);
    }
    private static void ApplyOne(DependencyObject obj)
    {
        // A termék- és kosársorokhoz kötött elemek szövegét nem fordítjuk.
        if (obj is FrameworkElement { DataContext: Product or CartLine }) return;
        // Separate ifs rather than else-if, because the types overlap: a Window is also a
        // ContentControl, and a HeaderedContentControl is too, so each applicable property is
        // handled.
        if (obj is TextBlock) Change(obj, TextBlock.TextProperty);
        if (obj is Window) Change(obj, Window.TitleProperty);
        if (obj is ContentControl) Change(obj, ContentControl.ContentProperty);
        if (obj is HeaderedContentControl) Change(obj, HeaderedContentControl.HeaderProperty);
        // Only string tooltips are changed, since Change skips values that are not strings.
        if (obj is FrameworkElement) Change(obj, FrameworkElement.ToolTipProperty);
        // Columns are not FrameworkElements, so the Loaded handler never fires for them, and their
        // headers are reached through the grid instead.
        if (obj is DataGrid grid) foreach (var c in grid.Columns) Change(c, DataGridColumn.HeaderProperty);
    }
    /// <summary>
    /// Each walk starts with its own empty visited set.
    /// </summary>
    private static void Walk(DependencyObject node) => WalkAll(node, new());
    private static void WalkAll(DependencyObject node, HashSet<DependencyObject> visited)
    {
        // The logical and visual trees overlap, so a node reached through both is processed once,
        // and the recursion cannot revisit a node.
        if (!visited.Add(node)) return;
        ApplyOne(node);
        // OfType drops logical children that are not DependencyObjects, such as plain string
        // content.
        foreach (var c in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>()) WalkAll(c, visited);
        // VisualTreeHelper accepts only Visual or Visual3D nodes and throws for other
        // DependencyObjects, so other nodes are walked through their logical children only.
        if (node is System.Windows.Media.Visual or System.Windows.Media.Media3D.Visual3D)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++) WalkAll(VisualTreeHelper.GetChild(node, i), visited);
    }
    /// <summary>A megadott elemfát bejárja és lefordítja.</summary>
    public static void ApplyTree(DependencyObject node) => Walk(node);
}
