/*
 * Tracks which POS screen is active and which overlay is open, and raises property-change
 * notifications after each change. Sales can show search, payment, a cart-line discount or a quick
 * drawer; Menu has product routes and a product editor session. The open methods refuse or close
 * conflicting overlays, so at most one overlay is active at a time. InputContext is derived from
 * this state and is re-announced with every notification, so input handling can follow the visible
 * screen.
 */
using System.ComponentModel;
using System.Runtime.CompilerServices;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed class WorkspaceController:INotifyPropertyChanged
{
    PosWorkspace _workspace=PosWorkspace.Sales;
    MenuRoute _menuRoute;
    public PosWorkspace Workspace{get=>_workspace;private set=>Set(ref _workspace,value);}
    public MenuRoute MenuRoute{get=>_menuRoute;private set=>Set(ref _menuRoute,value);}
    public SearchSession Search{get;}=new();
    public PaymentSession Payment{get;}=new();
    public ProductEditorSession Editor{get;}=new();
    public CartDiscountSession Discount{get;}=new();
    public QuickDrawerKind OpenDrawer{get;private set;}
    public string PendingAmount{get;private set;}=string.Empty;
    /// <summary>
    /// Priority order: in Menu, an open editor decides; in Sales, payment wins over search, then
    /// discount, then normal sales input.
    /// </summary>
    public InputContext InputContext=>Workspace==PosWorkspace.Menu?Editor.IsOpen?InputContext.ProductEdit:InputContext.MenuNonScanner:Payment.IsOpen?InputContext.Payment:Search.IsOpen?InputContext.SalesSearch:Discount.IsOpen?InputContext.CartDiscount:InputContext.SalesNormal;
    /// <summary>
    /// Works like a back key: each call closes one Sales overlay (search, payment, discount, then
    /// drawer). Only when none is open does it toggle between Sales and Menu.
    /// </summary>
    public void Navigate(NavigationSource source)
    {
        if(Workspace==PosWorkspace.Sales&&Search.IsOpen){Search.Close();Changed();return;}
        if(Workspace==PosWorkspace.Sales&&Payment.IsOpen){Payment.Cancel();Changed();return;}
        if(Workspace==PosWorkspace.Sales&&Discount.IsOpen){Discount.Close();Changed();return;}
        if(Workspace==PosWorkspace.Sales&&OpenDrawer!=QuickDrawerKind.None){OpenDrawer=QuickDrawerKind.None;Changed(nameof(OpenDrawer));return;}
        Workspace=Workspace==PosWorkspace.Sales?PosWorkspace.Menu:PosWorkspace.Sales;Changed();
    }
    /// <summary>
    /// Not allowed while payment is open; opening search dismisses the discount and any drawer.
    /// </summary>
    public void OpenSearch(){if(Workspace!=PosWorkspace.Sales||Payment.IsOpen)return;Discount.Close();OpenDrawer=QuickDrawerKind.None;Search.Open();Changed();}
    public void DismissSearch(bool clearText=true){Search.Close(clearText);Changed();}
    /// <summary>
    /// A zero or negative total is ignored, so payment never opens for an empty cart.
    /// </summary>
    public void OpenPayment(decimal total){if(Workspace!=PosWorkspace.Sales||Search.IsOpen||total<=0)return;Discount.Close();OpenDrawer=QuickDrawerKind.None;Payment.Open(total);Changed();}
    public void ToggleDrawer(QuickDrawerKind drawer)
    {
        if(Workspace!=PosWorkspace.Sales||Search.IsOpen||Payment.IsOpen||drawer==QuickDrawerKind.None)return;
        // Choosing the open drawer again closes it; choosing a different one switches to it.
        OpenDrawer=OpenDrawer==drawer?QuickDrawerKind.None:drawer;Changed(nameof(OpenDrawer));
    }
    public void CloseDrawer(){if(OpenDrawer==QuickDrawerKind.None)return;OpenDrawer=QuickDrawerKind.None;Changed(nameof(OpenDrawer));}
    public void OpenDiscount(Guid lineId)
    {
        if(Workspace!=PosWorkspace.Sales||Search.IsOpen||Payment.IsOpen) return;
        // Discount.Open throws for Guid.Empty before Changed runs.
        OpenDrawer=QuickDrawerKind.None;Discount.Open(lineId);Changed();
    }
    public void CloseDiscount(){if(!Discount.IsOpen)return;Discount.Close();Changed();}
    public void CancelPayment(){Payment.Cancel();Changed();}
    public void OpenProduct(Guid id,string name,long version){Workspace=PosWorkspace.Menu;MenuRoute=MenuRoute.ProductDetail;Editor.Open(id,name,version);Changed();}
    /// <summary>
    /// Re-selecting the product already in the editor does nothing, so its edits are kept.
    /// </summary>
    public void ReplaceProduct(Guid id,string name,long version){if(Editor.ProductId==id)return;Editor.Replace(id,name,version);MenuRoute=MenuRoute.ProductDetail;Changed();}
    public void SaveProductSucceeded(string committedName,long version){Editor.Commit(committedName,version);MenuRoute=MenuRoute.Products;Changed();}
    public void CancelProduct(){Editor.Cancel();MenuRoute=MenuRoute.Products;Changed();}
    public void SetMenuRoute(MenuRoute route){MenuRoute=route;Changed();}
    /// <summary>
    /// Only digits are accepted, and a lone leading zero is replaced: "0"+'5' gives "5", "0"+'0'
    /// stays "0", "12"+'3' gives "123".
    /// </summary>
    public void AppendAmount(char digit){if(!char.IsDigit(digit)||Search.IsOpen||Payment.IsOpen||Workspace!=PosWorkspace.Sales)return;PendingAmount=PendingAmount=="0"?$"{digit}":$"{PendingAmount}{digit}";Changed(nameof(PendingAmount));}
    /// <summary>
    /// An empty amount stays empty; "123" becomes "12".
    /// </summary>
    public void BackspaceAmount(){PendingAmount=PendingAmount.Length==0?"":PendingAmount[..^1];Changed(nameof(PendingAmount));}
    public void ClearAmount(){PendingAmount="";Changed(nameof(PendingAmount));}
    /// <summary>
    /// Resets the sale overlays and amount but leaves any drawer and the current workspace as they
    /// are.
    /// </summary>
    public void CompleteSale(){Search.Close();Discount.Close();Payment.Cancel();PendingAmount="";Changed();}
    /// <summary>
    /// Without an argument, the caller's member name is reported (for example "Navigate"), followed
    /// by a separate InputContext notification.
    /// </summary>
    void Changed([CallerMemberName]string name=null!) {PropertyChanged?.Invoke(this,new(name));PropertyChanged?.Invoke(this,new(nameof(InputContext)));}
    /// <summary>
    /// Equal values skip both the assignment and the notifications.
    /// </summary>
    void Set<T>(ref T field,T value,[CallerMemberName]string name=null!) {if(EqualityComparer<T>.Default.Equals(field,value))return;field=value;Changed(name);}
    public event PropertyChangedEventHandler? PropertyChanged;
}
public sealed class CartDiscountSession
{
    public bool IsOpen{get;private set;}
    public Guid? LineId{get;private set;}
    /// <summary>
    /// LineId is set only while open and cleared to null on Close.
    /// </summary>
    public void Open(Guid lineId){if(lineId==Guid.Empty)throw new ArgumentException("Cart line is required.",nameof(lineId));IsOpen=true;LineId=lineId;}
    public void Close(){IsOpen=false;LineId=null;}
}
public sealed class SearchSession
{
    public bool IsOpen{get;private set;}
    public bool KeyboardOpen{get;private set;}
    public string Text{get;private set;}=string.Empty;
    public void Open()=>IsOpen=true;
    public void SetText(string text)=>Text=text;
    /// <summary>
    /// The on-screen keyboard can be shown only while search is open.
    /// </summary>
    public void ShowKeyboard(){if(IsOpen)KeyboardOpen=true;}
    public void HideKeyboard()=>KeyboardOpen=false;
    /// <summary>
    /// Passing false keeps the typed text, so the next search starts with it.
    /// </summary>
    public void Close(bool clear=true){IsOpen=false;KeyboardOpen=false;if(clear)Text="";}    
}
