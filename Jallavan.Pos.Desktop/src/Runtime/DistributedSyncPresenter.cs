/*
 * Maps a sync state and a pending-operation count to a banner's title, detail text, hex colour and
 * two flags, in the chosen language.
 */
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record DistributedSyncView(
    string Title,
    string Detail,
    string Color,
    bool RequiresManager,
    bool PreservesPendingOperations);

public static class DistributedSyncPresenter
{
    public static DistributedSyncView Present(DistributedSyncState state, int pending, UiLanguage language)
    {
        // hu is true only for Vietnamese, which selects the Vietnamese strings. Every other
        // language gets the Hungarian ones.
        bool hu = language == UiLanguage.Vietnamese;
        // Only Synchronizing and OfflineLocal put the pending count in the detail.
        // ConflictAttention and ResyncRequired set RequiresManager. Every arm sets
        // PreservesPendingOperations to true. Any other value, including values without a name,
        // falls to the green up-to-date banner.
        return state switch
        {
            DistributedSyncState.Synchronizing => new(hu ? "ĐANG HỘI TỤ NHIỀU MÁY" : "TÖBB TERMINÁL SZINKRONIZÁLÁSA", hu ? $"{pending} thao tác đang chờ theo thứ tự Central" : $"{pending} művelet vár a központi sorrendre", "#1976C9", false, true),
            DistributedSyncState.OfflineLocal => new(hu ? "ĐÃ LƯU AN TOÀN TẠI MÁY" : "BIZTONSÁGOS HELYI MENTÉS", hu ? $"{pending} thao tác sẽ đồng bộ khi có mạng" : $"{pending} művelet kapcsolat után szinkronizálódik", "#E69217", false, true),
            DistributedSyncState.ConflictAttention => new(hu ? "XUNG ĐỘT TỒN KHO · CẦN QUẢN LÝ" : "KÉSZLETÜTKÖZÉS · VEZETŐI ELLENŐRZÉS", hu ? "Giao dịch thực tế được giữ nguyên; cần xử lý chênh lệch" : "A fizikai eladások megmaradtak; a különbözet rendezendő", "#C33D32", true, true),
            DistributedSyncState.ResyncRequired => new(hu ? "CẦN ĐỒNG BỘ LẠI" : "ÚJRASZINKRONIZÁLÁS SZÜKSÉGES", hu ? "Giữ nguyên thao tác chưa gửi trong khi tải lại dữ liệu nền" : "A nem szinkronizált helyi műveletek megmaradnak az újraalapozás alatt", "#C33D32", true, true),
            _ => new(hu ? "ĐÃ HỘI TỤ" : "NAPRAKÉSZ", hu ? "Mọi điểm bán đã áp dụng thứ tự Central" : "Minden csomópont alkalmazta a központi sorrendet", "#168A55", false, true)
        };
    }
}
