/*
 * Runs the payment dialog for a cart: choosing cash or card, entering cash received, showing the
 * total, change and a live receipt preview, then completing the sale. Totals come from
 * PosTenderTotals, rebuilt from the stored merchandise amount, the DRS amount and the current cash
 * flag whenever they are read. Completion either hands the sale to a supplied central-commit
 * delegate, which returns the stored record, or prints the receipt locally. IsCompleting blocks
 * closing, key handling and auto-close on deactivation while a commit is in flight. The Acceptance
 * members expose the same state and actions for automated checks.
 */
using System.Windows;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

using System.IO;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;

public partial class PaymentWindow : Window
{
    private readonly string _receiptId;
    private readonly DateTime _createdAt;
    private readonly List<CartLine> _lines;
    private readonly decimal _discount;
    private readonly decimal _merchandise;
    private readonly decimal _drs;
    private bool _cash = true;
    private bool _cashModified;
    private decimal _received;
    private readonly PosUser _seller;
    private readonly Func<SaleRecord, CancellationToken, Task<SaleRecord>>? _centralCommit;
    /// <summary>
    /// Created once per dialog and stamped on every completion attempt, so a retry after a failure
    /// carries the same id.
    /// </summary>
    private readonly Guid _operationId = Guid.NewGuid();

    public SaleRecord? CompletedSale { get; private set; }
    public bool IsCompleting { get; private set; }

    public PaymentWindow(List<CartLine> lines,decimal discount,decimal total,string receiptId,PosUser? seller = null,
        Func<SaleRecord, CancellationToken, Task<SaleRecord>>? centralCommit = null,
        Func<SaleRecord, CancellationToken, Task>? authoritativePrint = null)
    {
        // Without an explicit seller, the logged-in account is used for local sales and a
        // placeholder named TESTER is used when a central commit is supplied.
        _seller = seller ?? (centralCommit is null ? PosAccount.Current : new PosUser { FullName = "TESTER" });
        _centralCommit = centralCommit;
        // Closing is refused while a commit is running and no sale is recorded yet; once
        // CompletedSale is set, Close() goes through.
        Closing += (_, e) => { if (IsCompleting && CompletedSale is null) e.Cancel = true; };
        InitializeComponent();
        // Merchandise is the passed total minus the DRS lines' sum, so the DRS amount is tracked
        // apart from it in the tender totals.
        _lines=lines;_discount=discount;_drs=lines.Where(x=>x.IsDrs).Sum(x=>x.Total);_merchandise=total-_drs;_receiptId=receiptId;_createdAt=DateTime.Now;
        var t = Totals;
        _received=t.Final;
        CashInput.Text = t.Final.ToString("0", System.Globalization.CultureInfo.InvariantCulture);
        SetMode(true);Update();
    }

    private PosTenderTotals Totals => PosTenderTotals.Create(_merchandise,_drs,_cash);
    private void SetMode(bool cash)
    {
        _cash=cash;
        // Until the cashier edits the amount, switching mode resets the received amount to the new
        // final total.
        if (!_cashModified) { _received = Totals.Final; CashInput.Text = _received.ToString("0", System.Globalization.CultureInfo.InvariantCulture); }
        CashPanel.Visibility=cash?Visibility.Visible:Visibility.Collapsed;
        CardPanel.Visibility=cash?Visibility.Collapsed:Visibility.Visible;
        CashButton.Background=cash?Brushes.SeaGreen:Brushes.LightGray;
        CashButton.Foreground=cash?Brushes.White:Brushes.Black;
        CardButton.Background=cash?Brushes.LightGray:Brushes.Teal;
        CardButton.Foreground=cash?Brushes.Black:Brushes.White;
        Update();
    }
    private void Cash_Click(object s,RoutedEventArgs e)=>SetMode(true);
    private void Card_Click(object s,RoutedEventArgs e)=>SetMode(false);
    private void Denom_Click(object s,RoutedEventArgs e)
    {
        if(decimal.TryParse((s as Button)?.Content?.ToString(),out var v))
        {
            // The first denomination press replaces the prefilled amount, and later presses add to
            // it. With 4,990 prefilled, pressing 5000 then 1000 gives 5,000 and then 6,000.
            _received=_cashModified ? _received+v : v;
            _cashModified=true;
            CashInput.Text=_received.ToString("0");
            CashInput.CaretIndex=CashInput.Text.Length;
        }
    }

    private void CashInput_TextChanged(object s, TextChangedEventArgs e)
    {
        // Spaces are removed before parsing. Text that still fails to parse, such as an empty box,
        // leaves _received at its previous value.
        if (decimal.TryParse(CashInput.Text.Replace(" ", ""), out var v)) _received = v;
        Update();
    }

    private void CashInput_PreviewTextInput(object s, System.Windows.Input.TextCompositionEventArgs e)
    {
        // Non-digit input is blocked, but the amount is still marked as edited.
        e.Handled = e.Text.Any(c => !char.IsDigit(c));
        _cashModified = true;
    }

    private void Backspace_Click(object s, RoutedEventArgs e)
    {
        if (CashInput.Text.Length > 0)
            CashInput.Text = CashInput.Text[..^1];
        _cashModified = true;
    }

    private void Update()
    {
        if (!IsLoaded && ReceiptPreview is null)
            return;
        var t=Totals;TotalText.Text=$"{t.Final:N0} Ft";
        // Change is received minus final; for 5,000 against 4,990 it shows 10 in green. Card
        // payments always allow confirming, and cash payments only when nothing is missing.
        var change=_received-t.Final;ChangeLabel.Text=change>=0?"VISSZAJÁRÓ":UiLanguage.T("MÉG HIÁNYZIK");ChangeText.Text=$"{Math.Abs(change):N0} Ft";ChangeText.Foreground=change>=0?Brushes.SeaGreen:Brushes.IndianRed;ConfirmButton.IsEnabled=!_cash || change>=0;
        ReceiptPreview.Text=ReceiptText();
    }
    /// <summary>
    /// Builds a fresh record from current state each call; lines are cloned so later cart edits do
    /// not alter it. Card sales record zero cash received and zero change, and change is never
    /// negative.
    /// </summary>
    private SaleRecord CurrentSale()
    {
        var totals = Totals;
        return new SaleRecord
        {
            EmployeeId=_seller.Id,
            EmployeeName=_seller.FullName,
            Id=_receiptId,
            CreatedAt=_createdAt,
            PaymentMethod=_cash?"Készpénz":"Bankkártya",
            Subtotal=_lines.Sum(x=>x.Total),
            MerchandisePayableTotal=totals.Merchandise,
            DrsTotal=totals.Drs,
            CalculatedTotal=totals.Calculated,
            RoundingAdjustment=totals.Rounding,
            CartDiscountPercent=_discount,
            Total=totals.Final,
            CashReceived=_cash?_received:0,
            Change=_cash?Math.Max(0,_received-totals.Final):0,
            Lines=_lines.Select(x=>x.Clone()).ToList()
        };
    }
    private string ReceiptText()
    {
        return ReceiptPrinter.BuildText(CurrentSale());
    }
    private async void Confirm_Click(object s,RoutedEventArgs e)
    {
        // Ignores repeat clicks during or after completion and cash amounts below the total, since
        // Space can reach this handler even when the button is disabled.
        if (IsCompleting || CompletedSale is not null || _cash && _received<Totals.Final) return;
        IsCompleting=true;ConfirmButton.IsEnabled=false;
        try
        {
            var sale = CurrentSale();
            sale.OperationId = _operationId;
            TesterStartupAudit.Write("sale-t0-confirm", "PASS", null);
            // The central path keeps the record the delegate returns; the local path fails the
            // sale if printing fails.
            if (_centralCommit is not null) sale = await _centralCommit(sale, CancellationToken.None);
            else if (!ReceiptPrinter.Print(sale)) throw new InvalidOperationException("RECEIPT_PRINT_FAILED");
            CompletedSale=sale;Close();
        }
        catch (Exception ex)
        {
            // On failure the dialog stays open with the cart intact so the cashier can retry.
            CompletedSale = null;
            MessageBox.Show(this, UiLanguage.T("Az értékesítés nem fejeződött be. A kosár megmaradt. Ellenőrizze a műszakot és a Tester Central kapcsolatot.\n\n") + Safe(ex), "JALLAVAN POS TESTER", MessageBoxButton.OK, MessageBoxImage.Error);
        }
        finally
        {
            IsCompleting = false;
            // The button is re-enabled only if the dialog is still shown after the attempt.
            if (IsVisible) ConfirmButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Completes without printing or closing the dialog; it throws instead of ignoring a call while
    /// another completion is running.
    /// </summary>
    internal async Task AcceptanceCompleteAsync()
    {
        if (IsCompleting) throw new InvalidOperationException("PAYMENT_ALREADY_COMPLETING");
        IsCompleting = true;
        try
        {
            var sale = CurrentSale();
            sale.OperationId = _operationId;
            CompletedSale = _centralCommit is null ? sale : await _centralCommit(sale, CancellationToken.None);
        }
        finally { IsCompleting = false; }
    }
    internal SaleRecord AcceptanceDraft => CurrentSale();
    internal string AcceptanceReceiptPreviewText => ReceiptPreview.Text;
    internal bool AcceptanceCashSelected => _cash;
    internal PosTenderTotals AcceptanceTotals => Totals;
    /// <summary>
    /// Checks that the window is borderless, Confirm is at least 60 units tall and ends 8 or more
    /// above the window bottom, the cash panel ends above Confirm, and the total text ends above
    /// the cash button.
    /// </summary>
    internal bool AcceptanceLayoutFits()
    {
        UpdateLayout();
        var confirmBottom = ConfirmButton.TranslatePoint(new Point(0, ConfirmButton.ActualHeight), this).Y;
        var cashBottom = CashPanel.TranslatePoint(new Point(0, CashPanel.ActualHeight), this).Y;
        return WindowStyle == WindowStyle.None && ConfirmButton.ActualHeight >= 60 &&
               confirmBottom <= ActualHeight - 8 && cashBottom < ConfirmButton.TranslatePoint(new Point(0, 0), this).Y &&
               TotalText.TranslatePoint(new Point(0, TotalText.ActualHeight), this).Y < CashButton.TranslatePoint(new Point(0, 0), this).Y;
    }

    internal bool AcceptanceRouteKey(Key key)
    {
        // While completing, every key is reported as handled so nothing changes mode mid-commit.
        if (IsCompleting) return true;
        if (key == Key.C) { SetMode(true); return true; }
        if (key == Key.K) { SetMode(false); return true; }
        return false;
    }

    private static string Safe(Exception ex)
    {
        var s = Jallavan.Pos.Desktop.Runtime.TesterCentralApiError.SafeReference(ex.GetBaseException());
        // References longer than 160 characters are replaced by a fixed code to keep the message
        // box short.
        return s.Length <= 160 ? s : "TESTER_SALE_FAILED";
    }
    private void Window_Deactivated(object sender, EventArgs e)
    {
        // Losing focus cancels the dialog unless a sale is completing or done; the close is posted
        // so it runs outside the deactivation event.
        if (IsLoaded && IsVisible && !IsCompleting && CompletedSale is null)
            Dispatcher.BeginInvoke(Close);
    }
    private void Window_PreviewKeyDown(object s,System.Windows.Input.KeyEventArgs e)
    {
        if (IsCompleting) { e.Handled = true; return; }
        // Space confirms only when focus is not in a text box, so typing in the cash field does
        // not submit the sale.
        if (e.Key == Key.Escape) { Close(); e.Handled = true; }
        else if (AcceptanceRouteKey(e.Key)) e.Handled = true;
        else if (e.Key == Key.Space && Keyboard.FocusedElement is not TextBox) { Confirm_Click(s, e); e.Handled = true; }
    }
}
