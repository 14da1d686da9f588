/*
 * Translates fixed management-screen labels between Hungarian and Vietnamese. It uses one
 * hand-written Hungarian-to-Vietnamese table and a reverse table built from it when the type
 * initializes. Callers pass the label text and the target-language flag. Strings with no exact
 * entry come back unchanged, so untranslated labels still display. Adding a label only needs a new
 * entry in the forward table, because the reverse table is rebuilt from it.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace Jallavan.Pos.Desktop.Runtime;

public static class ManagementLocalization
{
    /// <summary>
    /// Lookup is ordinal and exact, so case, spacing and punctuation must match an entry. A true
    /// flag reads the forward table and false reads the reverse one. Hungarian text passed with
    /// false is not a key of the reverse table and is returned as is, and a null text throws from
    /// TryGetValue.
    /// </summary>
    public static string Translate(string text, bool vietnamese)
        => (vietnamese ? HungarianToVietnamese : VietnameseToHungarian).TryGetValue(text, out var localized)
            ? localized
            : text;

    /// <summary>
    /// This field must stay declared before VietnameseToHungarian, because static initializers run
    /// in textual order and the reverse table reads this field while it is built; moved below, it
    /// would still be null at that point. Keys with padded spaces, like the history column header,
    /// match only with those exact spaces.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> HungarianToVietnamese = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["ÁTTEKINTÉS"] = "TỔNG QUAN",
        ["TERMÉKEK"] = "SẢN PHẨM",
        ["KÉSZLET"] = "TỒN KHO",
        ["TRANZAKCIÓK"] = "GIAO DỊCH",
        ["ALKALMAZOTTAK"] = "NHÂN VIÊN",
        ["VÁSÁRLÓK"] = "KHÁCH HÀNG",
        ["KEDVEZMÉNYEK"] = "KHUYẾN MÃI",
        ["ESZKÖZÖK"] = "THIẾT BỊ",
        ["SZINKRONIZÁLÁS"] = "ĐỒNG BỘ",
        ["ÜZLET"] = "CỬA HÀNG",
        ["VISSZA A PÉNZTÁRHOZ [Esc]"] = "QUAY LẠI BÁN HÀNG [Esc]",
        ["← VISSZA A PÉNZTÁRHOZ   Esc"] = "← QUAY LẠI BÁN HÀNG   Esc",
        ["NAPI ÁTTEKINTÉS"] = "TỔNG QUAN HÔM NAY",
        ["MA"] = "HÔM NAY",
        ["ÖSSZES BEVÉTEL"] = "TỔNG DOANH THU",
        ["KÉSZPÉNZ"] = "TIỀN MẶT",
        ["BANKKÁRTYA"] = "THẺ NGÂN HÀNG",
        ["ELADOTT EGYSÉGEK"] = "SỐ LƯỢNG ĐÃ BÁN",
        ["ÓRÁNKÉNTI ÉRTÉKESÍTÉS"] = "DOANH SỐ THEO GIỜ",
        ["NAPI TOP TERMÉKEK"] = "SẢN PHẨM HÀNG ĐẦU",
        ["TERMÉKCSOPORTOK"] = "NHÓM SẢN PHẨM",
        ["Áruérték, DRS nélkül"] = "Hàng hóa, không gồm DRS",
        ["DRS ÖSSZEG"] = "TIỀN DRS",
        ["DRS MENNYISÉG"] = "SỐ LƯỢNG DRS",
        ["EXCEL EXPORT"] = "XUẤT EXCEL",
        ["JELENTÉS NYOMTATÁSA"] = "IN BÁO CÁO",
        ["TERMÉKINFORMÁCIÓ"] = "THÔNG TIN SẢN PHẨM",
        ["ALAPADATOK"] = "THÔNG TIN CƠ BẢN",
        ["KERESKEDELMI ADATOK"] = "THÔNG TIN THƯƠNG MẠI",
        ["Bruttó eladási ár"] = "Giá bán Brutto",
        ["AKCIÓS ÁR"] = "GIÁ KHUYẾN MÃI",
        ["MÓDOSÍTÁS"] = "CHỈNH SỬA",
        ["MENTÉS"] = "LƯU",
        ["MÉGSE"] = "HỦY",
        ["Terméknév"] = "Tên sản phẩm",
        ["Kategória"] = "Danh mục",
        ["Mennyiség"] = "Số lượng",
        ["Egység"] = "Đơn vị",
        ["DRS termék"] = "Sản phẩm DRS",
        ["18+ termék"] = "Sản phẩm 18+",
        ["KÉP CSERÉJE"] = "ĐỔI ẢNH",
        ["ÁRCÍMKE NYOMTATÁSA"] = "IN NHÃN GIÁ",
        ["TOVÁBBI MŰVELETEK ›"] = "THAO TÁC KHÁC ›",
        ["Az akció külön menthető."] = "Khuyến mãi được lưu riêng.",
        ["MÓDOSÍTÁSOK MENTÉSE"] = "LƯU THAY ĐỔI",
        ["Nyitva"] = "Mở cửa",
        ["DRS-es terméknél a DRS mennyisége automatikusan követi a csomag mennyiségét."] = "Với sản phẩm DRS, số lượng DRS tự động theo số lượng gói.",
        ["Aktív: 2026.09.10. → 2026.09.15."] = "Có hiệu lực: 10.09.2026 → 15.09.2026",
        ["Készlet: 23 db"] = "Tồn kho: 23 đơn vị",
        ["MŰSZAK / KASSZA"] = "CA LÀM / TIỀN MẶT",
        ["NYITÁS ÓTA"] = "THỜI GIAN ĐÃ MỞ",
        ["A kijelentkezés nem zárja le a műszakot"] = "Đăng xuất không đóng ca làm",
        ["NYITÓ VÁLTÓPÉNZ"] = "TIỀN ĐẦU CA",
        ["KÉSZPÉNZES FORGALOM"] = "GIAO DỊCH TIỀN MẶT",
        ["PÉNZMOZGÁSOK"] = "BIẾN ĐỘNG TIỀN",
        ["VÁRHATÓ KÉSZPÉNZ"] = "TIỀN MẶT DỰ KIẾN",
        ["KASSZAMOZGÁSOK"] = "GIAO DỊCH TIỀN MẶT",
        ["+ KÉSZPÉNZ BE"] = "+ TIỀN MẶT VÀO",
        ["− KÉSZPÉNZ KI"] = "− TIỀN MẶT RA",
        ["MŰSZAK MŰVELETEK"] = "THAO TÁC CA LÀM",
        ["KASSZA ELLENŐRZÉSE ÉS ZÁRÁSA"] = "KIỂM ĐẾM VÀ ĐÓNG CA",
        ["MŰSZAKELŐZMÉNYEK"] = "LỊCH SỬ CA LÀM",
        ["KÉSZPÉNZES FIZETÉS ENGEDÉLYEZVE"] = "ĐÃ CHO PHÉP THANH TOÁN TIỀN MẶT",
        ["Aktív műszak ezen a terminálon"] = "Ca làm đang mở tại máy này",
        ["IDŐPONT          TÍPUS                  ÖSSZEG               KEZELŐ / INDOK"] = "THỜI GIAN       LOẠI                    SỐ TIỀN              NGƯỜI THỰC HIỆN / LÝ DO",
        ["MŰSZAK NYITÁSA"] = "MỞ CA LÀM",
        ["MŰSZAK MEGNYITÁSA"] = "XÁC NHẬN MỞ CA",
        ["ÖSSZEG"] = "SỐ TIỀN",
        ["INDOKLÁS · KÖTELEZŐ"] = "LÝ DO · BẮT BUỘC",
        ["MEGERŐSÍTÉS"] = "XÁC NHẬN",
        ["VAK KASSZASZÁMLÁLÁS"] = "KIỂM ĐẾM TIỀN KÍN",
        ["A várható összeg a számlálás megerősítéséig rejtve marad."] = "Số tiền dự kiến được ẩn cho đến khi xác nhận kiểm đếm.",
        ["MEGSZÁMOLT KÉSZPÉNZ"] = "TIỀN MẶT ĐÃ ĐẾM",
        ["SZÁMLÁLÁS MEGERŐSÍTÉSE"] = "XÁC NHẬN KIỂM ĐẾM",
        ["ELTÉRÉS JÓVÁHAGYÁSA"] = "PHÊ DUYỆT CHÊNH LỆCH",
        ["Várható készpénz"] = "Tiền mặt dự kiến",
        ["Megszámolt készpénz"] = "Tiền mặt đã đếm",
        ["JÓVÁHAGYÁS ÉS ZÁRÁS"] = "PHÊ DUYỆT VÀ ĐÓNG CA",
        ["← VISSZA"] = "← QUAY LẠI"
    };

    /// <summary>
    /// Groups by Vietnamese value because two Hungarian keys share one translation, and
    /// ToDictionary would throw on the duplicate key. For example, both "KÉSZPÉNZES FORGALOM" and
    /// "KASSZAMOZGÁSOK" map to "GIAO DỊCH TIỀN MẶT", so translating that text back yields only the
    /// first one enumerated.
    /// </summary>
    private static readonly IReadOnlyDictionary<string, string> VietnameseToHungarian = HungarianToVietnamese
        .GroupBy(x => x.Value, StringComparer.Ordinal)
        .ToDictionary(x => x.Key, x => x.First().Key, StringComparer.Ordinal);
}
