/*
 * A WPF control that drives one stock transfer through draft, submit, dispatch and receive. It
 * does this through a replaceable state object that holds the current transfer and the history.
 * Scans, button clicks and Configure all go through that shared state. After each step, Apply
 * copies the resulting transfer onto the screen. PrepareCapture is separate: it fills the labels
 * with fixed texts picked from a view string.
 */
using System.Windows.Controls;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Pos.Desktop.Runtime;
namespace Jallavan.Pos.Desktop;
public partial class StockTransferWorkspace:UserControl
{StockTransferWorkspaceState _state=new(null,null);public StockTransferWorkspace(){InitializeComponent();}
public InputContext InputContext=>InputContext.Transfer;
/// <summary>
/// Replaces the whole state object, so any current transfer or history loaded through the previous
/// state is no longer reachable from this control.
/// </summary>
public void Configure(IStockTransferOperations operations,StockTransferWorkspaceContext context)=>_state=new StockTransferWorkspaceState(operations,context);
public async Task<bool> HandleBarcodeAsync(string barcode,CancellationToken ct=default)
{
try{
// A draft is created only when no transfer is current, so later scans add to the same draft. Every
// operation gets a fresh Guid.
if(_state.IsOperational){if(_state.Current is null)await _state.CreateAsync(Guid.NewGuid(),ct);await _state.ScanAsync(barcode,Guid.NewGuid(),ct);Apply(_state.Current!);ScannerFeedback.Text="✓ Vonalkód elfogadva · a piszkozat készletet nem módosít";}
else ScannerFeedback.Text=barcode=="15449000000993"?"✓ Coca-Cola Zero csomag · +12 db":barcode=="05449000000996"?"✓ Coca-Cola Zero · +1 db":"Ismeretlen vonalkód · a készlet nem változott";}
catch(Exception ex){ScannerFeedback.Text=ex.Message;}
// Returns true even when an operation threw; the failure shows only as the message in
// ScannerFeedback.
return true;
}
/// <summary>
/// Runs without a cancellation token and replaces the current transfer with a new draft.
/// </summary>
async void New_Click(object sender,System.Windows.RoutedEventArgs e){try{await _state.CreateAsync(Guid.NewGuid());Apply(_state.Current!);}catch(Exception ex){ScannerFeedback.Text=ex.Message;}e.Handled=true;}
async void History_Click(object sender,System.Windows.RoutedEventArgs e){try{await _state.LoadHistoryAsync();ScannerFeedback.Text=$"{_state.History.Count} átadás betöltve";}catch(Exception ex){ScannerFeedback.Text=ex.Message;}e.Handled=true;}
async void Action_Click(object sender,System.Windows.RoutedEventArgs e)
{
try{
// Returning here skips the line that sets e.Handled, so the event is left unhandled when no
// transfer is current.
if(_state.Current is null)return;
switch(_state.Current.Status){
case StockTransferStatus.DRAFT:await _state.SubmitAsync(Guid.NewGuid());break;
case StockTransferStatus.SUBMITTED:await _state.DispatchAsync(Guid.NewGuid());break;
case StockTransferStatus.DISPATCHED:case StockTransferStatus.PARTIALLY_RECEIVED:
// Receives everything still in transit. For example, lines with InTransit 12 and 0 yield one input
// for 12 units. Each input passes null as its third value.
var inputs=_state.Current.Lines.Where(x=>x.InTransit>0).Select(x=>new TransferReceiptLineInput(x.LineId,x.InTransit,null)).ToArray();
await _state.ReceiveAsync(inputs,Guid.NewGuid());break;}
// Statuses not listed in the switch reach this line without an operation, so the view is simply
// redrawn.
Apply(_state.Current);ScannerFeedback.Text=_state.Feedback;}
catch(Exception ex){ScannerFeedback.Text=ex.Message;}
e.Handled=true;
}
void Apply(StockTransferView transfer)
{
// The enum name is shown with spaces, so PARTIALLY_RECEIVED appears as "PARTIALLY RECEIVED".
DetailTitle.Text=transfer.Reference;DetailStatus.Text=StatusCell.Text=transfer.Status.ToString().Replace('_',' ');
var dispatched=transfer.Lines.Sum(x=>x.Dispatched);var remaining=transfer.Lines.Sum(x=>x.InTransit);
// The format keeps up to six decimals and drops trailing zeros: 24 shows as "24 db" and 24.5 as
// "24.5 db".
DispatchedQuantity.Text=$"{dispatched:0.######} db";RemainingLabel.Text=$"ÚTON: {remaining:0.######} db";
ActionButton.Content=transfer.Status switch{StockTransferStatus.DRAFT=>"ÁTADÁS BEKÜLDÉSE",StockTransferStatus.SUBMITTED=>"TELJES ÁTADÁS INDÍTÁSA",StockTransferStatus.DISPATCHED or StockTransferStatus.PARTIALLY_RECEIVED=>"FIZIKAI ÁTVÉTEL RÖGZÍTÉSE",_=>"VÁLTOZTATHATATLAN ELŐZMÉNY"};
// Enabling relies on the declared order of StockTransferStatus: every status up to
// PARTIALLY_RECEIVED still has a next step, and anything declared after it is treated as read-only
// history.
ActionButton.IsEnabled=transfer.Status<=StockTransferStatus.PARTIALLY_RECEIVED;
}
public void PrepareCapture(string view)
{
var lang=view.Contains("-vi",StringComparison.Ordinal);
// The first matching keyword wins, so a view containing both "dispatch" and "receive" counts as
// dispatch. The fallback "transit" has no branch below and changes no text.
var kind=view.Contains("new",StringComparison.Ordinal)?"new":view.Contains("scan",StringComparison.Ordinal)?"scan":view.Contains("submitted",StringComparison.Ordinal)?"submitted":view.Contains("dispatch",StringComparison.Ordinal)?"dispatch":view.Contains("partial",StringComparison.Ordinal)?"partial":view.Contains("complete",StringComparison.Ordinal)?"complete":view.Contains("receive",StringComparison.Ordinal)?"receive":view.Contains("staff",StringComparison.Ordinal)?"staff":"transit";
if(kind=="new"){DetailTitle.Text="ÚJ KÉSZLETÁTADÁS";DetailStatus.Text="PISZKOZAT";RemainingLabel.Text="0 db · nincs készlethatás";ActionButton.Content="ÁTADÁS BEKÜLDÉSE";ScannerFeedback.Text="Olvasson be egység- vagy csomagvonalkódot";}
if(kind=="scan"){DetailTitle.Text="ÚJ KÉSZLETÁTADÁS";DetailStatus.Text="PISZKOZAT";RemainingLabel.Text="TERVEZETT: 24 db";ActionButton.Content="ÁTADÁS BEKÜLDÉSE";ScannerFeedback.Text="✓ 15449000000993 · Coca-Cola Zero csomag · +12 db";}
if(kind=="submitted"){DetailStatus.Text=StatusCell.Text="BEKÜLDVE";RemainingLabel.Text="24 db · dispatch előtt nincs készlethatás";ActionButton.Content="TELJES ÁTADÁS INDÍTÁSA";}
if(kind=="dispatch"){DetailStatus.Text=StatusCell.Text="ÁTADÁSRA KÉSZ";RemainingLabel.Text="24 db · minden tétel együtt";ActionButton.Content="24 DB ÁTADÁSA";}
if(kind=="receive"){DetailStatus.Text=StatusCell.Text="BEÉRKEZÉSRE VÁR";RemainingLabel.Text="ÚTON: 24 db";ActionButton.Content="FIZIKAI ÁTVÉTEL RÖGZÍTÉSE";ScannerFeedback.Text="Érkező termékek számolása: 12 / 24 db";}
if(kind=="partial"){DetailStatus.Text=StatusCell.Text="RÉSZBEN ÁTVÉVE";RemainingLabel.Text="ÁTADOTT 24 · ÁTVETT 12 · ÚTON 12 db";ActionButton.Content="TOVÁBBI ÁTVÉTEL";ScannerFeedback.Text="✓ 12 db rögzítve · 12 db továbbra is úton";}
// The colour and the disabled button persist, because no other branch resets them.
if(kind=="complete"){DetailStatus.Text=StatusCell.Text="BEFEJEZVE";DetailStatus.Foreground=StatusCell.Foreground=new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(22,138,85));RemainingLabel.Text="ÁTADOTT 24 · ÁTVETT 24 · ÚTON 0 db";ActionButton.Content="VÁLTOZTATHATATLAN ELŐZMÉNY";ActionButton.IsEnabled=false;}
if(kind=="staff"){NewButton.IsEnabled=false;ActionButton.Content="ÁTVÉTEL MEGNYITÁSA";AuthorityText.Text="Munkatárs: beérkező áru számolása és átvétele. Létrehozás/átadás nem engedélyezett.";}
// The Vietnamese texts override the action label and feedback set above for every kind.
if(lang)
{Title.Text="CHUYỂN KHO GIỮA CÁC CỬA HÀNG";Subtitle.Text="Bàn giao, hàng đang chuyển và nhận thực tế tại cửa hàng đích";ListTitle.Text="PHIẾU CHUYỂN KHO";HistoryButton.Content="LỊCH SỬ CHUYỂN KHO";NewButton.Content="+ TẠO PHIẾU";TransferSearchBox.Text="Tìm số phiếu hoặc cửa hàng";ScannerTitle.Text="SẴN SÀNG QUÉT MÃ";ScannerFeedback.Text=kind=="partial"?"✓ Đã nhận 12; 12 đơn vị vẫn đang chuyển":"Quét EAN đơn vị hoặc EAN gói";ActionButton.Content="MỞ NHẬN HÀNG";AuthorityText.Text="Chỉ tăng tồn kho cửa hàng đích khi nhận thực tế.";}
}
}
