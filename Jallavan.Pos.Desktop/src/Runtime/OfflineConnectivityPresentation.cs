/*
 * Turns an offline connectivity state and a pending-operation count into a localized status record
 * for display. It also turns a policy refusal of an action into a localized message. Whether an
 * action is allowed is decided by OfflineOperationPolicy, not here.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Color is a hex RGB string. CashAllowed and CardAllowed tell the screen which payment methods to
/// offer. RequiresAttention is true exactly for the states drawn in the red #C33D32.
/// </summary>
public sealed record OfflineStatusView(string Title, string Detail, string Color, bool CashAllowed, bool CardAllowed, bool RequiresAttention);

public static class OfflineStatusPresenter
{
    /// <summary>
    /// Card payment is allowed only in the two ONLINE states. Cash stays allowed offline and under
    /// conflict, but not when authentication is required, when storage is unavailable, or in the
    /// fallback arm, which gives every unlisted state the protocol-version message. The pending
    /// count appears only in the synchronizing, offline-pending and conflict details.
    /// </summary>
    public static OfflineStatusView Present(OfflineConnectivityState state, int pending, UiLanguage language)
    {
        // A Vietnamese UI picks the first string of each pair, and every other language gets the
        // Hungarian text.
        bool hu = language == UiLanguage.Vietnamese;
        return state switch
        {
            OfflineConnectivityState.ONLINE_CAUGHT_UP => new(hu ? "TRỰC TUYẾN · ĐÃ ĐỒNG BỘ" : "ONLINE · NAPRAKÉSZ", hu ? "Không có giao dịch đang chờ" : "Nincs függőben lévő művelet", "#168A55", true, true, false),
            OfflineConnectivityState.ONLINE_SYNCHRONIZING => new(hu ? "ĐANG ĐỒNG BỘ" : "SZINKRONIZÁLÁS", hu ? $"{pending} mục đang chờ" : $"{pending} művelet függőben", "#1976C9", true, true, false),
            OfflineConnectivityState.OFFLINE_LOCAL_OPERATION => new(hu ? "OFFLINE · HOẠT ĐỘNG CỤC BỘ" : "OFFLINE · HELYI MŰKÖDÉS", hu ? "Chỉ thanh toán tiền mặt; lưu an toàn tại máy" : "Csak készpénz; biztonságos helyi mentés", "#E69217", true, false, false),
            OfflineConnectivityState.OFFLINE_PENDING => new(hu ? "ĐÃ LƯU CỤC BỘ · CHỜ ĐỒNG BỘ" : "HELYBEN RÖGZÍTVE · SZINKRONRA VÁR", hu ? $"{pending} giao dịch đang chờ" : $"{pending} művelet szinkronra vár", "#E69217", true, false, false),
            OfflineConnectivityState.AUTHENTICATION_REQUIRED => new(hu ? "CẦN XÁC THỰC" : "HITELESÍTÉS SZÜKSÉGES", hu ? "Liên hệ quản lý" : "Vezetői beavatkozás szükséges", "#C33D32", false, false, true),
            OfflineConnectivityState.CONFLICT_ATTENTION => new(hu ? "XUNG ĐỘT · CẦN KIỂM TRA" : "ÜTKÖZÉS · ELLENŐRZÉS SZÜKSÉGES", hu ? $"{pending} mục cần xử lý" : $"{pending} művelet ellenőrzést igényel", "#C33D32", true, false, true),
            OfflineConnectivityState.STORAGE_UNAVAILABLE => new(hu ? "LỖI LƯU TRỮ CỤC BỘ" : "HELYI TÁRHELYHIBA", hu ? "Không thể hoàn tất bán hàng offline" : "Offline értékesítés nem fejezhető be", "#C33D32", false, false, true),
            _ => new(hu ? "CẦN CẬP NHẬT" : "FRISSÍTÉS SZÜKSÉGES", hu ? "Phiên bản giao thức không tương thích" : "A protokollverzió nem kompatibilis", "#C33D32", false, false, true)
        };
    }
}

public static class OfflineActionGuard
{
    /// <summary>
    /// Returns null when the policy allows the action. Otherwise CARD_SALE gets a card-specific
    /// message, and any other blocked action gets a generic one saying an online connection is
    /// needed.
    /// </summary>
    public static string? BlockReason(string action, bool centralAvailable, bool durableOpenCashSession, UiLanguage language)
    {
        if (OfflineOperationPolicy.IsAuthoritativeOperationAllowed(centralAvailable, action, durableOpenCashSession))
            return null;
        bool hu = language == UiLanguage.Vietnamese;
        return action == "CARD_SALE"
            ? (hu ? "Thanh toán thẻ cần kết nối trực tuyến." : "A bankkártyás fizetéshez online kapcsolat szükséges.")
            : (hu ? "Thao tác này cần kết nối trực tuyến." : "Ehhez a művelethez online kapcsolat szükséges.");
    }
}
