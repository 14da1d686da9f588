/*
 * Maps finalization availability to the receiving commit control. A grant gives an enabled control
 * with no message and a success tone. A denial gives a disabled, neutral control with a
 * manager-authorization message in Vietnamese or, by default, Hungarian.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record ReceivingFinalizationPresentation(bool CommitEnabled, string Message, ReceivingFinalizeVisualTone Tone)
{
    public static ReceivingFinalizationPresentation From(PurchasingFinalizationAvailability access, bool vietnamese = false)
        => access.Granted
            ? new(true, string.Empty, ReceivingFinalizeVisualTone.SuccessPrimary)
            : new(false, vietnamese ? "Cần quyền quản lý để ghi nhận nhận hàng." : "Átvétel rögzítéséhez vezetői jogosultság szükséges.", ReceivingFinalizeVisualTone.NeutralDisabled);
}
