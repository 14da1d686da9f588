/*
 * Translates the point-of-sale interface between Hungarian and Vietnamese and stores the chosen
 * language in a small text file. Text goes through T, which first looks in a table of paired
 * translations and then, in Vietnamese mode only, in a Hungarian-to-Vietnamese word table; unknown
 * strings come back unchanged. Initialize hooks the Loaded event of every framework element so
 * text is translated as it appears. Set switches the language, saves it, walks every open window
 * again and raises Changed. For each element and property, the text first seen is kept in a weak
 * table, so a later switch starts from that original and not from translated text.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Runtime.CompilerServices;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Data;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Media3D;

namespace DorleNix;

public static class UiLanguage
{
    /// <summary>
    /// Must stay declared above Vietnamese: static field initializers run in textual order, and
    /// LoadPreference reads this path while Vietnamese is being initialized, so moving it below
    /// would hand LoadPreference a null path.
    /// </summary>
    private static readonly string FilePath = Path.Combine(
        Jallavan.M2.CandidatePaths.Root, "ui-language.txt");

    /// <summary>
    /// Vietnamese is the default: only an existing file whose trimmed content is exactly "hu"
    /// selects Hungarian. The setter is private, so Set is the only way to change it after load.
    /// </summary>
    public static bool Vietnamese { get; private set; } = LoadPreference();
    /// <summary>
    /// Raised by Set after the open windows have been walked again, so handlers can refresh text
    /// that the tree walk does not reach, such as strings built in code. Not raised for the value
    /// loaded at startup.
    /// </summary>
    public static event Action? Changed;

    /// <summary>
    /// Any content other than "hu" counts as Vietnamese, including the "vi" that Set writes, an
    /// empty file or stray text. Whitespace and a trailing newline are ignored because of Trim.
    /// </summary>
    private static bool LoadPreference()
    {
        try
        {
            // The comparison is case-sensitive, so a file containing "HU" still selects
            // Vietnamese.
            return !File.Exists(FilePath)
                || File.ReadAllText(FilePath).Trim() != "hu";
        }
        catch (IOException)
        {
            // A file that cannot be read because of an I/O error falls back to the Vietnamese
            // default instead of failing the static initialization.
            return true;
        }
        catch (UnauthorizedAccessException)
        {
            // The same fallback applies when access to the file is denied.
            return true;
        }
    }

    /// <summary>
    /// Each key is either a short message code or a source string that already holds both
    /// languages. The value pair gives the separate Hungarian and Vietnamese texts, for example
    /// "Mentés / Lưu" becomes "Mentés" or "Lưu". The entries use the indexer, so a repeated key
    /// silently replaces the earlier entry instead of throwing. The default string comparer is
    /// ordinal, so case and accents must match exactly.
    /// </summary>
    private static readonly Dictionary<string, (string Hu, string Vi)> Bilingual = new()
    {
        ["invalid_account_fields"] = ("Ellenőrizze a felhasználónevet, a teljes nevet, az emailt és a telefonszámot.", "Hãy kiểm tra tên đăng nhập, họ tên, email và số điện thoại."),
        ["account_already_logged_in"] = ("A fiók már be van jelentkezve másik gépen. A meglévő munkamenet folytatódik.", "Tài khoản đang dùng trên máy khác. Phiên bán hàng ở máy đó vẫn được giữ."),
        ["invalid_credentials"] = ("Hibás felhasználónév vagy jelszó.", "Sai tên đăng nhập hoặc mật khẩu."),
        ["invalid_setup_key"] = ("Hibás POS_SETUP_KEY. Ellenőrizze a szerver beállítását.", "Khóa POS_SETUP_KEY chưa đúng. Hãy kiểm tra cấu hình máy chủ."),
        ["owner_already_created"] = ("A kezelői fiók már létezik. Kérjen gépaktiválási kódot.", "Đã có tài khoản quản lý. Hãy xin mã kích hoạt máy."),
        ["first_login_on_assigned_device"] = ("Az első jelszót az engedélyezett gépen kell megadni.", "Hãy đặt mật khẩu lần đầu trên máy được gán cho tài khoản."),
        ["Adatai ezen a gépen aktiválódnak. / Kích hoạt trên máy này.\nMật khẩu từ 8 ký tự; cần có mạng để đăng nhập."] = ("Aktiválás ezen a gépen. Legalább 8 karakteres jelszó; a belépéshez internet szükséges.", "Kích hoạt trên máy này. Mật khẩu từ 8 ký tự; cần có mạng để đăng nhập."),
        ["Első belépéskor hagyja üresen a jelszót.\nLần đầu đăng nhập nhân viên: để trống mật khẩu."] = ("Első belépéskor hagyja üresen a jelszót.", "Lần đầu đăng nhập nhân viên: để trống mật khẩu."),
        ["Cửa hàng đã có tài khoản? Kích hoạt máy này\nVan már kezelői fiók? Gép aktiválása"] = ("Van már kezelői fiók? Gép aktiválása", "Cửa hàng đã có tài khoản? Kích hoạt máy này"),
        ["Mật khẩu cần ít nhất 8 ký tự và hai ô phải giống nhau. / Legalább 8 karakter, azonos jelszavak."] = ("Legalább 8 karakter szükséges; a két jelszó legyen azonos.", "Mật khẩu cần ít nhất 8 ký tự và hai ô phải giống nhau."),
        ["Hãy đặt mật khẩu mới rồi bấm Đăng nhập. / Adjon meg új jelszót."] = ("Adjon meg új jelszót, majd jelentkezzen be.", "Hãy đặt mật khẩu mới rồi bấm Đăng nhập."),
        ["Đã lưu. / Mentve."] = ("Mentve.", "Đã lưu."), ["Đã mở khóa / Feloldva"] = ("Feloldva", "Đã mở khóa"),
        ["Lần đầu đặt mật khẩu trên máy này. / Első jelszó ezen a gépen."] = ("Első jelszó ezen a gépen.", "Lần đầu đặt mật khẩu trên máy này."),
        ["Bỏ tích Aktív để ngừng tài khoản; giữ lại lịch sử bán hàng.\nAz inaktív fiók nem léphet be, a korábbi eladások megmaradnak."] = ("Az inaktív fiók nem léphet be, a korábbi eladások megmaradnak.", "Bỏ tích để ngừng tài khoản; lịch sử bán hàng được giữ lại."),
        ["Chỉ tài khoản quản lý được sửa nhân viên. / Csak kezelői jogosultsággal."] = ("Csak kezelői jogosultsággal módosíthatók az alkalmazottak.", "Chỉ tài khoản quản lý được sửa nhân viên."),
        ["DALDERA MARKET — Bejelentkezés / Đăng nhập"] = ("DALDERA MARKET — Bejelentkezés", "DALDERA MARKET — Đăng nhập"),
        ["Első kezelői fiók / Tạo tài khoản quản lý"] = ("Első kezelői fiók", "Tạo tài khoản quản lý"),
        ["Bejelentkezés / Đăng nhập"] = ("Bejelentkezés", "Đăng nhập"),
        ["Felhasználónév / Tên đăng nhập"] = ("Felhasználónév", "Tên đăng nhập"),
        ["Teljes név / Họ tên"] = ("Teljes név", "Họ tên"),
        ["Telefon / Số điện thoại"] = ("Telefon", "Số điện thoại"),
        ["Telefon / Điện thoại"] = ("Telefon", "Điện thoại"),
        ["Jelszó / Mật khẩu"] = ("Jelszó", "Mật khẩu"),
        ["Jelszó ismét / Nhập lại mật khẩu"] = ("Jelszó ismét", "Nhập lại mật khẩu"),
        ["Új jelszó ismét / Nhập lại mật khẩu mới"] = ("Új jelszó ismét", "Nhập lại mật khẩu mới"),
        ["POS_SETUP_KEY / Khóa kích hoạt quản lý"] = ("POS_SETUP_KEY – kezelői aktiválás", "POS_SETUP_KEY – Khóa kích hoạt quản lý"),
        ["ALKALMAZOTTAK / NHÂN VIÊN"] = ("ALKALMAZOTTAK", "NHÂN VIÊN"),
        ["Aktív / Được đăng nhập"] = ("Aktív", "Được đăng nhập"),
        ["Új / Tạo mới"] = ("Új", "Tạo mới"), ["Mentés / Lưu"] = ("Mentés", "Lưu"),
        ["Máy POS mới / Új POS gép"] = ("Új POS gép", "Máy POS mới"),
        ["Feloldás / Mở khóa phiên"] = ("Feloldás", "Mở khóa phiên"),
    };
    /// <summary>
    /// Maps Hungarian source text to Vietnamese only. In Hungarian mode T never reads this table,
    /// because the source text is already Hungarian. Matching is ordinal and exact, so spacing,
    /// symbols and key hints such as "[Esc]" are part of each key. As with the paired table, a
    /// repeated key overwrites the earlier one.
    /// </summary>
    private static readonly Dictionary<string, string> Words = new(StringComparer.Ordinal)
    {
        ["ÜGYFELEK"] = "KHÁCH HÀNG",["Átlagos kosár"] = "Đơn trung bình",["Kedvezmények"] = "Tổng giảm giá",
        ["Db ↓"] = "SL ↓",["Keresés vagy termékcsoport kiválasztása"] = "Tìm kiếm hoặc chọn một nhóm hàng không mã",
        ["Kosár szélességének módosítása"] = "Kéo để đổi chiều rộng giỏ hàng",["Név, ár és termékcsoport szükséges"] = "Cần tên, giá bán và nhóm hàng",
        ["Alapadatok"] = "Thông tin chính",["Termék képe"] = "Ảnh mặt hàng",["Értékesítési beállítások"] = "Thiết lập bán hàng",
        ["További adatok"] = "Thông tin bổ sung",["BEVÉTEL PÉNZTÁRANKÉNT"] = "DOANH THU THEO QUẦY",
        ["WEBSHOP DISABLED"] = "WEBSHOP CHƯA BẬT",["DALDERA MARKET POS – Offline"] = "DALDERA MARKET POS – Ngoại tuyến",
        ["Birch / Xprinter XP-C260-K LAN / Star TSP100 – automatikus felismerés a Windows nyomtatók között"] = "Birch / Xprinter XP-C260-K LAN / Star TSP100 – tự nhận trong danh sách máy in Windows",
        ["Új termék"] = "Mặt hàng mới",["Fizetés"] = "Thanh toán",["Blokkok"] = "Biên lai",["Termék adatai"] = "Thông tin mặt hàng",
        ["Termék adatai · QA"] = "Thông tin mặt hàng · QA",["Termék adatai · Central"] = "Thông tin mặt hàng · Central",
        ["Új termék · Central"] = "Thêm mặt hàng · Central",["ÁFA (nem kötelező)"] = "Thuế VAT (không bắt buộc)",
        ["BRUTTÓ ELADÁSI ÁR (Ft)"] = "GIÁ BÁN ĐÃ GỒM VAT (Ft)",["Törölt kosarak"] = "Giỏ đã xóa",["Vissza a pénztárhoz"] = "Về bàn bán hàng",
        ["Darabszám"] = "Số lượng",["Webshop kikapcsolva"] = "Webshop chưa bật",["Menü megnyitása (Esc)"] = "Mở menu (Esc)",
        ["KÜLÖN CSOMAG VONALKÓD"] = "THÊM MÃ VẠCH LỐC",
        ["CSOMAG EAN"] = "EAN CỦA LỐC",["Új termékcsoport"] = "Thêm nhóm hàng",["Termékcsoport átnevezése"] = "Đổi tên nhóm hàng",
        ["Termékcsoport neve"] = "Tên nhóm hàng",["Már létezik ilyen nevű termékcsoport."] = "Tên nhóm hàng này đã tồn tại.",
        ["Kosárkedvezmény"] = "Giảm giá giỏ hàng",["Kedvezmény százaléka (%)"] = "Phần trăm giảm giá (%)",
        ["Tétel megjegyzés"] = "Ghi chú mặt hàng",["Megjegyzés a tételhez"] = "Ghi chú cho mặt hàng",
        ["Képfájlok"] = "Tệp ảnh",["Árcímke"] = "Nhãn giá",
        ["Ellenőrizze a termék nevét, árát és kiszerelését."] = "Hãy kiểm tra tên, giá và quy cách mặt hàng.",
        ["Az árcímke nem nyomtatható. Ellenőrizze a POS nyomtatót."] = "Không in được nhãn giá. Hãy kiểm tra máy in POS.",
        ["A blokk nem nyomtatható. Ellenőrizze a Windows nyomtatóbeállításait."] = "Không in được biên lai. Hãy kiểm tra cài đặt máy in Windows.",
        ["QA SYNTHETIC CASH/CARD - NO BANK OR FISCAL DEVICE"] = "Thanh toán thử bằng tiền mặt hoặc thẻ · QA",
        ["QA: unknown, ambiguous or oversized barcode burst"] = "QA: Mã vạch chưa có, không rõ hoặc quá dài",
        ["QA: barcode not in offline fixture: "] = "QA: Mã vạch chưa có trong danh mục ngoại tuyến: ",
        ["QA receipt saved. Printer result: "] = "Đã lưu biên lai QA. Kết quả in: ",
        ["QA BLOCKED: "] = "QA: Không thể hoàn tất giao dịch. ",
        ["JALLAVAN POS-01 QA — JALNOVEX CATALOGUE — MOCK CHECKOUT ONLY"] = "JALLAVAN POS-01 QA — Danh mục JalnoVex — Bán hàng thử",
        ["Készpénz"] = "Tiền mặt",["Bankkártya"] = "Thẻ",["Info"] = "Thông tin",["Vezető"] = "Quản lý",
        ["KÖZÖS BLOKKOK"] = "LỊCH SỬ GIAO DỊCH",["TRANZAKCIÓ ELŐZMÉNYEK"] = "LỊCH SỬ GIAO DỊCH",
        ["Termék"] = "Mặt hàng",["Eladott_db"] = "Số lượng bán",["Bevétel_Ft"] = "Doanh thu Ft",
        ["MÉG HIÁNYZIK"] = "CÒN THIẾU",["Megerősítés"] = "Xác nhận",["Nyomtatási hiba"] = "Lỗi in",
        ["NYOMTATÁSI HIBA"] = "LỖI IN",
        ["A vonalkód, a név és az ár kötelező."] = "Bắt buộc nhập mã vạch, tên và giá.",
        ["Biztosan végleg törli ezt a terméket?"] = "Bạn có chắc muốn xóa mặt hàng này?",
        ["Az árcímke nem nyomtatható. Állítsa az Xprintert alapértelmezett nyomtatónak."] = "Không in được nhãn giá. Hãy đặt Xprinter làm máy in mặc định.",
        ["A nyugta nem nyomtatható. Ellenőrizze a Windows nyomtatóbeállításait, majd próbálja újra."] = "Không in được biên lai. Hãy kiểm tra cài đặt máy in Windows rồi thử lại.",
        ["A DRS díj automatikusan követi a DRS termékek mennyiségét."] = "Phí DRS tự cập nhật theo số lượng sản phẩm có DRS.",
        ["A DRS díj nem kedvezményezhető."] = "Không áp dụng giảm giá cho phí DRS.",
        ["Jelöljön ki egy terméket a kosárban."] = "Hãy chọn một mặt hàng trong giỏ.",
        ["Előbb mentse vagy ürítse ki az aktuális kosarat."] = "Hãy lưu hoặc xóa giỏ hàng hiện tại trước.",
        ["Tételkedvezmény"] = "Giảm giá mặt hàng",["Kedvezmény százaléka"] = "Phần trăm giảm giá",
        ["Megjegyzés"] = "Ghi chú",["MEGJELENIK A WEBSHOPBAN"] = "HIỂN THỊ TRÊN WEBSHOP",
        ["KÜLÖN GYŰJTŐ / CSOMAG VONALKÓD"] = "THÊM MÃ VẠCH KÉT / LỐC",
        ["GYŰJTŐ / CSOMAG EAN"] = "EAN KÉT / LỐC",["DARABSZÁM EGY CSOMAGBAN"] = "SỐ SẢN PHẨM TRONG KÉT / LỐC",
        ["DRS DARABSZÁM EGY CSOMAGBAN"] = "SỐ DRS TRONG KÉT / LỐC",["WEBSHOP ALKATEGÓRIÁK"] = "DANH MỤC CON TRÊN WEBSHOP",
        ["KÉP FELTÖLTÉSE"] = "TẢI ẢNH LÊN",
        ["POINT OF SALE"] = "BÁN HÀNG",["ONLINE"] = "TRỰC TUYẾN",["OFFLINE"] = "NGOẠI TUYẾN",
        ["↶  TÖRÖLT KOSARAK"] = "↶  GIỎ ĐÃ XÓA",["🧾  BLOKKOK"] = "🧾  BIÊN LAI",["☰  MENÜ  [Esc]"] = "☰  MENU  [Esc]",
        ["Keresés [F3]"] = "Tìm kiếm [F3]",["Terméknév vagy vonalkód keresése"] = "Tìm theo tên hoặc mã vạch",
        ["Keresés bezárása [Esc]"] = "Đóng tìm kiếm [Esc]",["KOSÁR TARTALMA"] = "GIỎ HÀNG",
        ["TERMÉK"] = "MẶT HÀNG",["DB"] = "SL",["EGYSÉGÁR"] = "ĐƠN GIÁ",["ÖSSZEG"] = "THÀNH TIỀN",
        ["＋ 1 TÉTEL"] = "＋ 1 MẶT HÀNG",["-% KEDVEZMÉNY"] = "-% GIẢM GIÁ",["✎ MEGJEGYZÉS"] = "✎ GHI CHÚ",
        ["KOSÁR ÜRÍTÉSE"] = "XÓA GIỎ HÀNG",["TERMÉKEK"] = "MẶT HÀNG",["ÖSSZESEN"] = "TỔNG CỘNG",
        ["▣  FÉLRETETT KOSÁR (0)"] = "▣  GIỎ TẠM LƯU (0)",["▤  KOSÁR MENTÉSE"] = "▤  LƯU GIỎ HÀNG",
        ["FIZETÉS   [Space]  ›"] = "THANH TOÁN   [Space]  ›",
        ["AZ UTOLSÓ 10 TÖRÖLT KOSÁR"] = "10 GIỎ HÀNG ĐÃ XÓA GẦN NHẤT",["VISSZAÁLLÍTÁS"] = "KHÔI PHỤC",
        ["FÉLRETETT KOSARAK"] = "GIỎ HÀNG TẠM LƯU",["BETÖLTÉS"] = "MỞ GIỎ",
        ["RENDSZER MENÜ"] = "MENU HỆ THỐNG",["←  VISSZA A PÉNZTÁRHOZ  [Esc]"] = "←  VỀ BÁN HÀNG  [Esc]",
        ["ÁTTEKINTÉS"] = "TỔNG QUAN",["KEZDŐ DÁTUM"] = "TỪ NGÀY",["ZÁRÓ DÁTUM"] = "ĐẾN NGÀY",
        ["MA"] = "HÔM NAY",["EZ A HÓNAP"] = "THÁNG NÀY",["TELJES IDŐSZAK"] = "TOÀN BỘ",
        ["Vissza a mai napra"] = "Trở về hôm nay",["ÖSSZES BEVÉTEL"] = "TỔNG DOANH THU",
        ["KÉSZPÉNZ"] = "TIỀN MẶT",["BANKKÁRTYA"] = "THẺ",["TRANZAKCIÓK"] = "GIAO DỊCH",
        ["ELADOTT TERMÉKEK"] = "SỐ HÀNG ĐÃ BÁN",["TERMÉKEK:"] = "MẶT HÀNG:",["DRS:"] = "DRS:",
        ["ÖSSZESEN:"] = "TỔNG CỘNG:",["LEGKELENDŐBB TERMÉKEK"] = "Top những hàng bán chạy",
        ["TOP TERMÉKEK A KIVÁLASZTOTT IDŐSZAKBAN"] = "HÀNG BÁN CHẠY TRONG KHOẢNG ĐÃ CHỌN",
        ["Név vagy vonalkód keresése"] = "Tìm tên hoặc mã vạch",["＋ ÚJ TERMÉK"] = "＋ THÊM MẶT HÀNG",
        ["TERMÉKNÉV"] = "TÊN MẶT HÀNG",["ÁR (Ft)"] = "GIÁ (Ft)",["KISZERELÉS"] = "QUY CÁCH",
        ["EGYSÉG"] = "ĐƠN VỊ",["TERMÉKCSOPORT"] = "NHÓM HÀNG",["KÉSZLET"] = "TỒN KHO",["KÉP"] = "ẢNH",
        ["Készletkezelés – következő verzió"] = "Quản lý kho — phiên bản tiếp theo",
        ["ALKALMAZOTTAK"] = "NHÂN VIÊN",["ESZKÖZÖK"] = "THIẾT BỊ",
        ["ESZKÖZÖK ÉS NYOMTATÓ"] = "THIẾT BỊ VÀ MÁY IN",
        ["VONALKÓDOLVASÓ"] = "MÁY QUÉT MÃ VẠCH",
        ["Billentyűzet (HID) mód, a beolvasás végén Enter"] = "Chế độ bàn phím (HID), kết thúc quét bằng Enter",
        ["POS NYOMTATÓ"] = "MÁY IN POS",
        ["Xprinter XP-C260-K LAN / Star TSP100 – automatikus felismerés a Windows nyomtatók között"] = "Xprinter XP-C260-K LAN / Star TSP100 — tự nhận trong danh sách máy in Windows",
        ["BEÁLLÍTÁSOK"] = "CÀI ĐẶT",["Offline adatfájlok: %LocalAppData%\\5TMarketPOS"] = "Dữ liệu ngoại tuyến: %LocalAppData%\\5TMarketPOS",
        ["TERMÉK ADATAI"] = "THÔNG TIN MẶT HÀNG",["TÖRLÉS"] = "XÓA",
        ["EAN / VONALKÓD"] = "EAN / MÃ VẠCH",
        ["ELADÁSI ÁR (Ft)"] = "GIÁ BÁN (Ft)",["MENNYISÉG / KISZERELÉS"] = "DUNG TÍCH / QUY CÁCH",
        ["DRS TERMÉK (+50 Ft)"] = "MẶT HÀNG DRS (+50 Ft)",
        ["A DRS díj külön tételként jelenik meg a kosár alján és a nyugtán."] = "Phí DRS hiển thị riêng dưới giỏ hàng và trên biên lai.",
        ["ÁRCÍMKE 80 × 40 MM NYOMTATÁSA"] = "IN NHÃN GIÁ 80 × 40 MM",
        ["MÉGSE"] = "HỦY",["MENTÉS"] = "LƯU",["ÚJ TERMÉK ÉSZLELVE"] = "MÃ HÀNG MỚI",
        ["A vonalkód még nincs a rendszerben"] = "Mã vạch chưa có trong hệ thống",
        ["BEOLVASOTT EAN / VONALKÓD"] = "EAN / MÃ VẠCH ĐÃ QUÉT",
        ["Ehhez a vonalkódhoz még nincs termék és eladási ár rögzítve. Szeretné most felvenni a terméket a rendszerbe?"] = "Mã này chưa có mặt hàng và giá bán. Bạn muốn thêm vào hệ thống ngay không?",
        ["KIHAGYÁS"] = "BỎ QUA",["＋ TERMÉK HOZZÁADÁSA"] = "＋ THÊM MẶT HÀNG",
        ["NEM MENTETT MÓDOSÍTÁSOK"] = "THAY ĐỔI CHƯA LƯU",
        ["A termék adatai megváltoztak. Szeretné menteni a módosításokat bezárás előtt?"] = "Thông tin đã thay đổi. Bạn muốn lưu trước khi đóng không?",["MENTÉS NÉLKÜL"] = "KHÔNG LƯU",
        ["BLOKKOK – AZ UTOLSÓ 7 NAP"] = "BIÊN LAI — 7 NGÀY GẦN NHẤT",["A legújabb bizonylatok vannak legfelül"] = "Biên lai mới nhất ở trên",
        ["🖨  BLOKK ÚJRANYOMTATÁSA"] = "🖨  IN LẠI BIÊN LAI",["FIZETÉS"] = "THANH TOÁN",
        ["Esc – vissza a kosárhoz"] = "Esc — về giỏ hàng",["ÁTVÉTELI ELŐNÉZET"] = "XEM TRƯỚC BIÊN LAI",
        ["80 mm-es nyugta"] = "Biên lai 80 mm",["FIZETENDŐ ÖSSZEG"] = "SỐ TIỀN PHẢI TRẢ",
        ["KÉSZPÉNZ  [C]"] = "TIỀN MẶT  [C]",["BANKKÁRTYA  [K]"] = "THẺ  [K]",
        ["💵  KÉSZPÉNZ  [C]"] = "💵  TIỀN MẶT  [C]",["▣  BANKKÁRTYA  [K]"] = "▣  THẺ  [K]",
        ["A VEVŐTŐL ÁTVETT ÖSSZEG"] = "SỐ TIỀN KHÁCH ĐƯA",["VISSZAJÁRÓ"] = "TIỀN THỪA",
        ["BANKKÁRTYÁS FIZETÉS"] = "THANH TOÁN BẰNG THẺ",
        ["FIZETÉS MEGERŐSÍTÉSE  [Space]"] = "XÁC NHẬN THANH TOÁN  [Space]",
    };

    /// <summary>
    /// The opposite direction from the word table: exact Vietnamese error texts mapped to
    /// Hungarian. ProductEditorError uses it for messages that arrive in Vietnamese.
    /// </summary>
    private static readonly Dictionary<string, string> ProductEditorHungarianErrors = new(StringComparer.Ordinal)
    {
        ["Nhập mã CSOMAG EAN hoặc bỏ tích mã lốc."] = "Adja meg a csomag vonalkódját, vagy kapcsolja ki a csomagjelölést.",
        ["Kiểm tra tên, giá, quy cách và số lượng tồn kho."] = "Ellenőrizze a nevet, az árat, a kiszerelést és a készletet.",
        ["Chờ thao tác lưu hiện tại hoàn tất."] = "Várja meg a folyamatban lévő mentést.",
        ["Kiểm tra EAN, giá, quy cách và đơn vị."] = "Ellenőrizze az EAN-t, az árat, a kiszerelést és a mértékegységet.",
        ["Mã EAN của mặt hàng đã có không thể đổi."] = "A meglévő termék EAN-ja nem módosítható.",
        ["Kiểm tra mã lốc và nhập số lượng nguyên từ 2 trở lên."] = "Ellenőrizze a csomag vonalkódját. A darabszám legalább 2 egész szám legyen.",
        ["Mặt hàng đã đổi trên Central. Mở lại cửa sổ để sửa trên bản mới."] = "A termék megváltozott a Centralban. Nyissa meg újra a szerkesztőt.",
        ["Không tìm thấy cấu hình DRS 50 Ft trên Central."] = "Nem található az 50 Ft-os DRS-beállítás a Centralban.",
        ["Tồn kho chỉ hỗ trợ tối đa 6 chữ số thập phân."] = "A készlet legfeljebb 6 tizedesjegyet tartalmazhat.",
        ["Tồn kho ban đầu phải từ 0 trở lên."] = "A nyitókészlet nem lehet negatív.",
        ["Bỏ mặt hàng khỏi giỏ hiện tại và giỏ tạm trước khi sửa thông tin."] = "Szerkesztés előtt vegye ki a terméket az aktuális és a félretett kosarakból.",
        ["Mặt hàng đang liên kết Webshop. Sửa từ QA có thể ảnh hưởng Webshop nên thao tác này bị khóa."] = "Ez a művelet zárolt a webshophoz kapcsolt terméken.",
        ["Mã EAN hoặc mã lốc đã được dùng cho mặt hàng khác."] = "Az EAN-t vagy csomagvonalkódot már másik termék használja.",
        ["Mặt hàng đã thay đổi trên Central. Đóng và mở lại thông tin mặt hàng."] = "A termék megváltozott a Centralban. Nyissa meg újra a termék adatait.",
        ["Cấu hình DRS trên Central không hợp lệ."] = "Érvénytelen DRS-beállítás a Centralban.",
        ["Chọn mức thuế đang hoạt động trên Central."] = "Válasszon aktív áfakulcsot a Centralból.",
        ["Central chưa trả về mặt hàng đã lưu."] = "A Central nem küldte vissza a mentett terméket.",
        ["Central chưa trả về số tồn đã xác nhận."] = "A Central nem küldte vissza a megerősített készletet.",
        ["Central chưa xác nhận ảnh mặt hàng."] = "A Central még nem igazolta vissza a termékképet.",
        ["Central chưa xác nhận thao tác. Giữ nguyên thông tin và thử Lưu lại."] =
            "A Central nem igazolta vissza a műveletet. Változatlan adatokkal próbálja újra a mentést.",
    };

    /// <summary>
    /// Returns the error unchanged in Vietnamese mode. In Hungarian mode it tries an exact match in
    /// the table first, then a trailing code, then a generic Hungarian message, so an untranslated
    /// Vietnamese text never reaches a Hungarian user.
    /// </summary>
    public static string ProductEditorError(string error)
    {
        if (Vietnamese)
            return error;
        if (ProductEditorHungarianErrors.TryGetValue(error, out var hungarian))
            return hungarian;
        // Matches only an uppercase code of letters, digits and underscores in parentheses that
        // ends the message and is followed by a period. For example, "... (X1_2)." yields X1_2,
        // which is placed inside a fixed Hungarian sentence. "(x1)." or a code that is not at the
        // end falls through to the generic message.
        var codeMatch = Regex.Match(error, @"\(([A-Z0-9_]+)\)\.$");
        return codeMatch.Success
            ? $"A Central nem igazolta vissza a műveletet ({codeMatch.Groups[1].Value})."
            : "A művelet nem fejeződött be. Ellenőrizze az adatokat és a kapcsolatot.";
    }

    /// <summary>
    /// The paired table is checked in both languages and wins over the word table. The word table
    /// is consulted only in Vietnamese mode. Anything else is returned as is. Example: "Fizetés"
    /// gives "Thanh toán" in Vietnamese and stays "Fizetés" in Hungarian; a string found in neither
    /// table, such as a product name, is returned unchanged.
    /// </summary>
    public static string T(string value)
        => Bilingual.TryGetValue(value, out var pair)
            ? (Vietnamese ? pair.Vi : pair.Hu)
            : (Vietnamese && Words.TryGetValue(value, out var translated) ? translated : value);

    /// <summary>
    /// Reads the current flag at each call, so callers must call it again after Set to get the
    /// other language.
    /// </summary>
    public static string Choose(string hungarian, string vietnamese) => Vietnamese ? vietnamese : hungarian;

    /// <summary>
    /// Registers a class-level Loaded handler for every FrameworkElement. handledEventsToo makes it
    /// run even when another handler has marked the event handled. Each call adds another handler,
    /// but running Change twice on the same element gives the same result.
    /// </summary>
    public static void Initialize()
    {
        EventManager.RegisterClassHandler(
            typeof(FrameworkElement),
            FrameworkElement.LoadedEvent,
            new RoutedEventHandler((sender, _) =>
            {
                // Every loaded element translates its own properties, and Loaded fires separately
                // for most elements.
                ApplyOne((DependencyObject)sender);
                // Windows and user controls also get a full walk, which reaches objects that raise
                // no Loaded event of their own, such as DataGrid columns via their grid, and
                // children that loaded before the container did.
                if (sender is Window or UserControl)
                    ApplyTree((DependencyObject)sender);
            }),
            handledEventsToo: true);
    }

    /// <summary>
    /// Original is the text as first found and used as the lookup key. Last is the text this class
    /// most recently wrote. When the property still equals Last, the class assumes nothing else has
    /// changed it.
    /// </summary>
    private sealed class Translation
    {
        public string Original = "";
        public string Last = "";
    }

    /// <summary>
    /// Keyed weakly by element, so an entry does not keep a closed window or removed control alive
    /// and disappears when the element is collected. Each element keeps its own record per
    /// translated property.
    /// </summary>
    private static readonly ConditionalWeakTable<DependencyObject, Dictionary<DependencyProperty, Translation>>
        State = new();

    /// <summary>
    /// The flag is updated before the file is written, so the failure message and everything after
    /// it already use the new language. The language change still takes effect for this session
    /// when saving fails. The open windows are walked before Changed fires.
    /// </summary>
    public static void Set(bool vietnamese)
    {
        Vietnamese = vietnamese;
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath)!);
            // LoadPreference only checks for "hu", so writing "vi" for Vietnamese is consistent
            // with the default.
            File.WriteAllText(FilePath, vietnamese ? "vi" : "hu");
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            // Choose reads the flag that has just been updated, so this message appears in the
            // language the user picked.
            MessageBox.Show(Choose(
                "A nyelv megváltozott, de a beállítás nem menthető.",
                "Đã đổi ngôn ngữ nhưng chưa lưu được lựa chọn trên máy."),
                "DALDERA POS", MessageBoxButton.OK, MessageBoxImage.None);
        }
        // Relies on Application.Current being present. Windows that are not open yet are handled
        // later by the Loaded hook.
        foreach (Window window in Application.Current.Windows)
            Walk(window);
        Changed?.Invoke();
    }

    /// <summary>
    /// Translates one property of one element in place. It keeps the original text so that
    /// switching languages can be repeated without losing the source string.
    /// </summary>
    private static void Change(DependencyObject obj, DependencyProperty property)
    {
        // A dynamic Binding or MultiBinding owns this property. Setting it to
        // translated text would silently destroy the binding.
        if (BindingOperations.IsDataBound(obj, property) || obj.GetValue(property) is not string value)
            return;
        // Creates the per-element dictionary the first time an element is touched.
        var states = State.GetOrCreateValue(obj);
        // A new original is taken when the property has never been seen or its current value
        // differs from Last, meaning other code has set fresh text since the last write.
        if (!states.TryGetValue(property, out var state) || value != state.Last)
        {
            // Text that is not a key in either table is left alone and gets no record. Any stale
            // record for the property also stays untouched in this case.
            if (!Words.ContainsKey(value) && !Bilingual.ContainsKey(value)) return;
            state = new() { Original = value };
            states[property] = state;
        }
        // Always translates from the stored original. Example: a TextBlock showing "MENTÉS" in
        // Vietnamese mode stores Original "MENTÉS" and shows "LƯU". After a switch to Hungarian,
        // the value "LƯU" equals Last, so the original is reused and "MENTÉS" comes back. "LƯU"
        // itself is not a key, so it could not be translated back.
        state.Last = T(state.Original);
        // SetCurrentValue changes the effective value without replacing the property's value
        // source, unlike a plain SetValue.
        obj.SetCurrentValue(property, state.Last);
    }

    /// <summary>
    /// Each check is a separate if because one element can match several of them. A Window, for
    /// example, is also a ContentControl and a FrameworkElement, so its title, content, tooltip and
    /// automation name are all considered.
    /// </summary>
    private static void ApplyOne(DependencyObject obj)
    {
        // DataContext is inherited, so this also skips descendants of product and cart-line
        // templates. A product name that happens to equal a table key is therefore not translated.
        if (obj is FrameworkElement { DataContext: Product or CartLine })
            return;
        if (obj is TextBlock) Change(obj, TextBlock.TextProperty);
        if (obj is Window) Change(obj, Window.TitleProperty);
        // Only string content is translated, because Change returns early for non-string values.
        // Content that is itself an element is reached through the tree walk instead.
        if (obj is ContentControl) Change(obj, ContentControl.ContentProperty);
        if (obj is HeaderedContentControl) Change(obj, HeaderedContentControl.HeaderProperty);
        if (obj is FrameworkElement)
        {
            // Tooltips and automation names are translated only when they hold plain strings.
            Change(obj, FrameworkElement.ToolTipProperty);
            Change(obj, AutomationProperties.NameProperty);
        }
        // Grid columns are not part of the visual or logical tree, so their headers are reached
        // through the grid's Columns collection.
        if (obj is DataGrid grid)
            foreach (DataGridColumn column in grid.Columns)
                Change(column, DataGridColumn.HeaderProperty);
    }

    /// <summary>
    /// Each walk starts with a fresh visited set, so an element is processed at most once per walk
    /// even when it is reachable through both the logical and the visual tree.
    /// </summary>
    private static void Walk(DependencyObject node) => WalkAll(node, []);

    private static void WalkAll(DependencyObject node, HashSet<DependencyObject> visited)
    {
        // Add returns false for a node already seen, which stops the second visit when the logical
        // and visual trees overlap.
        if (!visited.Add(node)) return;
        ApplyOne(node);
        // Logical children can include plain data such as a content string, so only dependency
        // objects are followed.
        foreach (var child in LogicalTreeHelper.GetChildren(node).OfType<DependencyObject>())
            WalkAll(child, visited);
        // The visual tree helper accepts only Visual and Visual3D nodes, so other dependency
        // objects stop at their logical children.
        if (node is Visual or Visual3D)
            for (int i = 0; i < VisualTreeHelper.GetChildrenCount(node); i++)
                WalkAll(VisualTreeHelper.GetChild(node, i), visited);
    }

    /// <summary>
    /// The public entry point to the same walk. Walking an already translated subtree again leaves
    /// its text unchanged, because each property still equals its Last value and is translated
    /// again from the stored original.
    /// </summary>
    public static void ApplyTree(DependencyObject node) => Walk(node);
}
