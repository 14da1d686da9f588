/*
 * Holds the desktop list of webshop orders and the cashier's current selection, backed by an
 * optional gateway that supplies pages of order observations and applies state transitions.
 * Gateway results are turned into display rows, with status and yes/no labels in either Vietnamese
 * or the default language. Selecting a row records its id, so later reloads stop flagging that
 * order as new. A transition sends the selected row's version, then reloads the first page and
 * re-binds the selection to the fresh row. Filter only stores criteria, so a refresh must follow
 * for them to apply.
 */
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record WebshopOrderRow(string Number,string Customer,decimal Total,string Currency,string State,int MerchandiseLines,Guid OrderId=default,long Version=1,bool IsNew=true,string Fulfilment="delivery",string Payment="COD_COLLECTION_REQUIRED",bool AgeDeclared=false,bool InvoiceRequested=false,decimal DrsTotal=0m)
{
    /// <summary>
    /// Starts as the raw state code and is replaced with the translated label whenever a row passes
    /// through Localize.
    /// </summary>
    public string StateLabel {get;init;} = State;
    /// <summary>
    /// Only one action is enabled per state (ACCEPTED, PICKING, READY), so these flags walk an
    /// order forward one step at a time.
    /// </summary>
    public bool CanStartPicking => State is "ACCEPTED";
    public bool CanMarkReady => State is "PICKING";
    public bool CanComplete => State is "READY";
    /// <summary>
    /// Disabled actions stay visible but are dimmed to 0.35 opacity.
    /// </summary>
    public double StartPickingOpacity => CanStartPicking ? 1.0 : .35;
    public double MarkReadyOpacity => CanMarkReady ? 1.0 : .35;
    public double CompleteOpacity => CanComplete ? 1.0 : .35;
    public string AgeDeclaredLabel {get;init;} = AgeDeclared.ToString();
    public string InvoiceRequestedLabel {get;init;} = InvoiceRequested.ToString();
}
public sealed class WebOrderWorkspace:System.ComponentModel.INotifyPropertyChanged
{
    public System.Collections.ObjectModel.ObservableCollection<WebshopOrderRow> Orders{get;}=[];
    public string Search {get;private set;} = "";
    private readonly IPosWebOrderGateway? gateway;
    public WebOrderWorkspace(IPosWebOrderGateway? gateway=null)=>this.gateway=gateway;
    public WebshopOrderRow? Selected {get;private set;}
    public string? NextCursor {get;private set;}
    public bool HasMore {get;private set;}
    public string? StateFilter {get;private set;}
    public DateTimeOffset? LastRefreshUtc {get;private set;}
    public bool IsOffline {get;private set;}
    public string? ErrorCode {get;private set;}
    private bool vietnamese;
    /// <summary>
    /// Always reloads from the first page (null cursor, 25 rows) using the current filter. The list
    /// is cleared only after the query returns, so on any exception the previous rows stay and the
    /// workspace is only marked offline.
    /// </summary>
    public async Task RefreshAsync(CancellationToken ct=default)
    {
        if(gateway is null)return;
        try{
            var page=await gateway.QueryAsync(new(null,25,StateFilter,Search),ct);
            Orders.Clear(); foreach(var o in page.Orders)Orders.Add(ToRow(o,!seen.Contains(o.OrderId)));
            NextCursor=page.NextCursor;HasMore=page.HasMore;LastRefreshUtc=page.ObservedAtUtc;IsOffline=false;ErrorCode=null;
        }catch{IsOffline=true;ErrorCode="CENTRAL_UNAVAILABLE";}
    }
    /// <summary>
    /// Appends the next page after NextCursor; unlike RefreshAsync it has no catch, so gateway
    /// failures reach the caller.
    /// </summary>
    public async Task LoadMoreAsync(CancellationToken ct=default)
    {
        if(gateway is null||!HasMore)return;
        var page=await gateway.QueryAsync(new(NextCursor,25,StateFilter,Search),ct);
        foreach(var o in page.Orders)Orders.Add(ToRow(o,!seen.Contains(o.OrderId))); NextCursor=page.NextCursor;HasMore=page.HasMore;
    }
    /// <summary>
    /// Ids of orders the cashier has selected; rows whose id is not in this set load with IsNew
    /// set.
    /// </summary>
    readonly HashSet<Guid> seen=[];
    /// <summary>
    /// The listed copy is swapped for one with IsNew cleared, while Selected keeps the row instance
    /// that was passed in.
    /// </summary>
    public void Select(WebshopOrderRow row){Selected=row;seen.Add(row.OrderId);var i=Orders.IndexOf(row);if(i>=0)Orders[i]=row with{IsNew=false};PropertyChanged?.Invoke(this,new(nameof(Selected)));}
    public void SetLanguage(bool useVietnamese)
    {
        vietnamese=useVietnamese;
        // Rows are immutable records, so each one is replaced with a re-labelled copy, which also
        // refreshes list bindings.
        for(var i=0;i<Orders.Count;i++) Orders[i]=Localize(Orders[i]);
        if(Selected is not null)
            Selected=Orders.FirstOrDefault(x=>x.OrderId==Selected.OrderId)??Localize(Selected);
        PropertyChanged?.Invoke(this,new(nameof(Selected)));
    }
    /// <summary>
    /// A blank state means no state filter; null search becomes empty. Nothing is reloaded here.
    /// </summary>
    public void Filter(string? state,string search){StateFilter=string.IsNullOrWhiteSpace(state)?null:state;Search=search?.Trim()??"";}
    public async Task<WebOrderResult> TransitionAsync(WebOrderState target,CancellationToken ct=default)
    {
        if(gateway is null||Selected is null)throw new InvalidOperationException("WEB_ORDER_NOT_SELECTED");
        // The row's Version is sent with the request together with a fresh time-ordered request id
        // and the current UTC time.
        var result=await gateway.TransitionAsync(new(Selected.OrderId,target,Selected.Version,Guid.CreateVersion7(),DateTimeOffset.UtcNow),ct);
        // The refresh reloads rows, and Selected is re-bound to the reloaded row while it is still
        // listed, so it carries the new Version.
        await RefreshAsync(ct);
        // If the order no longer appears (for example, it now falls outside the state filter), the
        // old row stays selected.
        var id=Selected.OrderId;Selected=Orders.FirstOrDefault(x=>x.OrderId==id)??Selected;PropertyChanged?.Invoke(this,new(nameof(Selected)));
        return result;
    }
    /// <summary>
    /// Replaces the list with one fixed, selected PICKING order, so only the Mark Ready action is
    /// enabled.
    /// </summary>
    public void LoadEvidenceFixture(){Orders.Clear();var first=Localize(new("872","Tester order",1290M,"HUF","PICKING",1,Guid.Parse("01a0a036-742e-7e5c-8c94-d6b72525d1ca"),2,true,"","COD_COLLECTION_REQUIRED",false,false,0m));Orders.Add(first);Selected=first;LastRefreshUtc=DateTimeOffset.Parse("2026-09-14T12:30:00Z");PropertyChanged?.Invoke(this,new(nameof(Selected)));}
    private WebshopOrderRow ToRow(WebOrderObservation x,bool isNew)=>Localize(new(x.Number,x.CustomerReference,x.GrandTotal,x.Currency,x.State.ToString(),x.Lines.Count,x.OrderId,x.Version,isNew,x.Fulfilment.Method,x.PaymentState.ToString(),x.Fulfilment.AgeDeclared,x.Fulfilment.InvoiceRequested,x.DrsTotal));
    private WebshopOrderRow Localize(WebshopOrderRow row)=>row with{StateLabel=WebshopPresentation.Status(row,vietnamese),AgeDeclaredLabel=row.AgeDeclared?vietnamese?"Có":"Igen":vietnamese?"Không":"Nem",InvoiceRequestedLabel=row.InvoiceRequested?vietnamese?"Có":"Igen":vietnamese?"Không":"Nem"};
    public event System.ComponentModel.PropertyChangedEventHandler? PropertyChanged;
}
public static class WebshopPresentation
{
    /// <summary>
    /// Unknown states fall through and show their raw code.
    /// </summary>
    public static string Status(WebshopOrderRow row,bool vietnamese=false)=>row.State switch{
        "RECEIVED"=>vietnamese?"MỚI":"ÚJ",
        "ACCEPTED"=>vietnamese?"ĐÃ CHẤP NHẬN":"ELFOGADVA",
        "PICKING"=>vietnamese?"ĐANG SOẠN":"ÖSSZEKÉSZÍTÉS",
        "READY"=>vietnamese?"SẴN SÀNG":"ÁTVEHETŐ",
        "CONFLICT"=>vietnamese?"CẦN KIỂM TRA":"ELLENŐRZÉS KELL",
        "COMPLETED"=>vietnamese?"HOÀN TẤT":"TELJESÍTVE",
        "CANCELLED"=>vietnamese?"ĐÃ HỦY":"TÖRÖLVE",
        _=>row.State};
    /// <summary>
    /// N0 drops decimals and uses the current culture's grouping, e.g. 1290 shows as "1,290 HUF"
    /// under en-US.
    /// </summary>
    public static string Money(WebshopOrderRow row)=>$"{row.Total:N0} {row.Currency}";
    /// <summary>
    /// Any method other than "delivery" (case-insensitive), including an empty one, is shown as
    /// in-store pickup.
    /// </summary>
    public static string Fulfilment(WebshopOrderRow row,bool vietnamese=false)=>!row.Fulfilment.Equals("delivery",StringComparison.OrdinalIgnoreCase)?vietnamese?"Nhận tại cửa hàng":"Személyes átvétel":vietnamese?"Giao hàng":"Kiszállítás";
}
