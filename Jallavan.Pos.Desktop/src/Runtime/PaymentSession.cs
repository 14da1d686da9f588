/*
 * Holds the state of one payment dialog: the total, the CASH or CARD method, the typed cash amount
 * as a digit string, and a fresh operation id for each opening. Open resets everything, and keypad
 * edits apply only while the dialog is open and cash is selected. BeginConfirm marks the session
 * busy, and ConfirmFailed or Complete ends that busy state. Cancel is ignored while busy.
 */
using System.Globalization;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed class PaymentSession
{
    /// <summary>
    /// AppendDigit ignores further digits once Received is this long.
    /// </summary>
    private const int MaximumReceivedDigits = 12;

    public bool IsOpen { get; private set; }
    public bool IsBusy { get; private set; }
    public decimal Total { get; private set; }
    public string Method { get; private set; } = "CASH";
    public string Received { get; private set; } = "";
    public Guid? OperationId { get; private set; }

    public bool IsCash => Method == "CASH";
    public bool IsCard => Method == "CARD";
    /// <summary>
    /// NumberStyles.None accepts plain digits only, so an empty Received yields null.
    /// </summary>
    public decimal? ReceivedAmount => decimal.TryParse(Received, NumberStyles.None, CultureInfo.InvariantCulture, out var v) ? v : null;
    public decimal Change => IsCash && ReceivedAmount is decimal received && received >= Total ? received - Total : 0m;
    /// <summary>
    /// With cash and nothing typed, the whole total counts as missing; for example, a total of 4500
    /// with 3000 received gives 1500.
    /// </summary>
    public decimal Missing => IsCash ? Math.Max(Total - ReceivedAmount.GetValueOrDefault(), 0m) : 0m;
    public bool HasSufficientCash => ReceivedAmount is decimal received && received >= Total;
    public bool CanConfirm => IsOpen && !IsBusy && (IsCard || HasSufficientCash);

    public void Open(decimal total)
    {
        if (total <= 0m) throw new ArgumentOutOfRangeException(nameof(total));
        IsOpen = true;
        IsBusy = false;
        Total = total;
        Method = "CASH";
        Received = "";
        OperationId = Guid.NewGuid();
    }

    public void SetMethod(string method)
    {
        if (method is not ("CASH" or "CARD")) throw new ArgumentOutOfRangeException(nameof(method));
        Method = method;
    }

    public void SetTotal(decimal total)
    {
        if (!IsOpen || IsBusy || total <= 0m) throw new InvalidOperationException();
        Total = total;
    }

    public void SetDenomination(decimal amount)
    {
        if (!IsOpen || !IsCash || amount < 0m || amount != decimal.Truncate(amount)) throw new InvalidOperationException();
        Received = amount.ToString("0", CultureInfo.InvariantCulture);
    }

    public void AppendDigit(char digit)
    {
        if (!IsOpen || !IsCash || !char.IsAsciiDigit(digit) || Received.Length >= MaximumReceivedDigits) return;
        // Leading zeros are stripped, so typing 0 and then 5 gives "5", while a lone 0 is kept as
        // "0".
        Received = (Received.TrimStart('0') + digit).TrimStart('0');
        if (Received.Length == 0) Received = "0";
    }

    public void Backspace()
    {
        if (!IsOpen || !IsCash) return;
        // Deleting the last character leaves an empty string, not zero.
        Received = Received.Length <= 1 ? "" : Received[..^1];
    }

    public void BeginConfirm()
    {
        if (!CanConfirm) throw new InvalidOperationException("Payment is not eligible for confirmation.");
        IsBusy = true;
    }

    public void ConfirmFailed() => IsBusy = false;

    public void Cancel()
    {
        // A confirmation in flight cannot be cancelled; Method is not reset here, but the next
        // Open resets it.
        if (IsBusy) return;
        IsOpen = false;
        Total = 0m;
        Received = "";
        OperationId = null;
    }

    public void Complete()
    {
        IsBusy = false;
        IsOpen = false;
        Total = 0m;
        Received = "";
        OperationId = null;
    }
}
