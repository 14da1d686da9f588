/*
 * Holds the cash screen's mode, unsaved-edit flag, role and session flag, and derives from them
 * what the screen may show or allow. Navigate refuses to switch modes while an edit is pending.
 * BeginEntry, Discard and Confirm clear that flag, so the expected sequence is BeginEntry, Edit,
 * then Discard or Confirm before navigating again. The state starts with the MANAGER role, an
 * active session and the overview mode.
 */
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Pos.Desktop.Runtime;

public sealed class CashWorkspaceState
{
    public CashWorkspaceMode Mode { get; private set; } = CashWorkspaceMode.OVERVIEW;
    public bool Dirty { get; private set; }
    public PlatformRole Role { get; private set; } = PlatformRole.MANAGER;
    public bool HasActiveSession { get; private set; } = true;
    public bool FinancialVisible => Role is PlatformRole.MANAGER or PlatformRole.OWNER or PlatformRole.ADMIN;
    public bool CanCashIn => DefaultCashOperationalAuthorization.Granted("CASH_IN", Role);
    public bool CanCashOut => DefaultCashOperationalAuthorization.Granted("CASH_OUT", Role);
    public bool CanApproveVariance => DefaultCashOperationalAuthorization.Granted("VARIANCE_APPROVE", Role);
    /// <summary>
    /// Blind count hides expected cash even from roles that may otherwise see financial figures.
    /// </summary>
    public bool ExpectedCashVisible => Mode != CashWorkspaceMode.BLIND_COUNT && FinancialVisible;
    public bool CurrentSessionMovementsVisible => HasActiveSession;
    public bool CanOpenSession => !HasActiveSession;
    public bool HistoryAccessible => FinancialVisible;

    /// <summary>
    /// Only Vietnamese selects the Vietnamese text; any other language gets the Hungarian wording.
    /// </summary>
    public string SessionStatusText(UiLanguage language) =>
        language == UiLanguage.Vietnamese
            ? (HasActiveSession ? "● CA LÀM ĐANG MỞ" : "○ KHÔNG CÓ CA ĐANG MỞ")
            : (HasActiveSession ? "● AKTÍV MŰSZAK" : "○ NINCS AKTÍV MŰSZAK");

    public string SessionContextText(UiLanguage language) =>
        language == UiLanguage.Vietnamese
            ? (HasActiveSession ? "POS-01 · SAMPLE SHOP · Người mở: Lan · 11.09.2026 08:02" : "POS-01 · SAMPLE SHOP · Cần mở ca để thanh toán bằng tiền mặt.")
            : (HasActiveSession ? "POS-01 · SAMPLE SHOP · Nyitotta: Lan · 2026.09.11. 08:02" : "POS-01 · SAMPLE SHOP · A készpénzes fizetéshez műszaknyitás szükséges.");

    public void SetRole(PlatformRole role) => Role = role;
    public void SetSessionActive(bool active) => HasActiveSession = active;

    public void Navigate(CashWorkspaceMode mode)
    {
        // The exception message is a fixed code, so callers can tell this refusal apart from other
        // errors.
        if (Dirty) throw new InvalidOperationException("CASH_DRAFT_CONFIRMATION_REQUIRED");
        Mode = mode;
    }

    /// <summary>
    /// Unlike Navigate, this switches mode even with a pending edit, dropping the dirty flag.
    /// </summary>
    public void BeginEntry(CashWorkspaceMode mode) { Mode = mode; Dirty = false; }
    public void Edit() => Dirty = true;
    public void Discard() { Dirty = false; Mode = CashWorkspaceMode.OVERVIEW; }
    /// <summary>
    /// Leaves exactly the same state as Discard.
    /// </summary>
    public void Confirm() { Dirty = false; Mode = CashWorkspaceMode.OVERVIEW; }
}
