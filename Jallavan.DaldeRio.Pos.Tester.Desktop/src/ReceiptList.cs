/*
 * Shows POS receipts stored on the server one page at a time, with a list on the left and a detail
 * pane and reprint button on the right. The Loaded handler applies labels, starts a 10-second
 * timer and loads the newest page. LoadPage fetches a page by cursor, fills the list, keeps the
 * previous selection by Id and stores the cursor for older receipts. A selection change runs
 * ShowReceipt, which builds a copy with resolved names through ResolveNames; that copy is also
 * what reprint prints. The busy flag, the next cursor and the firstPage flag decide which loads
 * may run and when the timer refreshes.
 */
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Text.Json;

namespace DorleNix;

/// <summary>
/// Page shape read from the receipts request. NextCursor is sent back as the before parameter to
/// fetch older receipts. In the panel, "0" means both the newest page and that no further page
/// exists.
/// </summary>
public sealed class SharedReceiptsPage
{
    public List<SaleRecord> Items { get; set; } = [];
    public bool HasMore { get; set; }
    public string NextCursor { get; set; } = "0";
}
public sealed class SharedReceiptsPanel:UserControl
{
    readonly ListBox list=new();
    readonly IEnumerable<Product> products;
    /// <summary>
    /// Copy of the selected receipt with names resolved, shown in the detail box and used by
    /// reprint. It is null when nothing is selected.
    /// </summary>
    SaleRecord? displayedReceipt;
    readonly TextBox detail=new() { IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,FontFamily=new FontFamily("Consolas"),FontSize=14 };
    readonly TextBlock status=new() { TextWrapping=TextWrapping.Wrap,Margin=new Thickness(6) };
    readonly Button newest=new();readonly Button older=new();
    readonly Button reprint=new() { Content="🖨",FontSize=25,Padding=new Thickness(14,8,14,8),Margin=new Thickness(12),IsEnabled=false };
    readonly System.Windows.Threading.DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(10) };
    /// <summary>
    /// next is the cursor for the older page, or "0" when there is none. busy stops loads from the
    /// buttons, timer and Loaded from overlapping. firstPage lets the timer refresh only while the
    /// newest page is shown. cancellation is replaced on each load and cancelled on Unloaded.
    /// </summary>
    string next="0";bool busy;bool firstPage=true;CancellationTokenSource? cancellation;
    public SharedReceiptsPanel(IEnumerable<Product>? products=null)
    {
        this.products=products??[];
        Foreground=System.Windows.Media.Brushes.Black;
        var template=new DataTemplate { VisualTree=new FrameworkElementFactory(typeof(StackPanel)) };
        var item=template.VisualTree;item.SetValue(MarginProperty,new Thickness(8));
        // Local helper that appends a bound, wrapping TextBlock to the item StackPanel. The format
        // string is applied by the binding, so Total renders with group separators, no decimals
        // and a trailing " Ft".
        void text(string property,double size,bool bold=false,string? format=null) { var t=new FrameworkElementFactory(typeof(TextBlock));t.SetBinding(TextBlock.TextProperty,new System.Windows.Data.Binding(property) { StringFormat=format });t.SetValue(TextBlock.FontSizeProperty,size);t.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);if(bold)t.SetValue(TextBlock.FontWeightProperty,FontWeights.Bold);item.AppendChild(t); }
        text("HistoryDisplay",13);text("Total",25,true,"{0:N0} Ft");text("EmployeeName",14);text("TerminalId",12);list.ItemTemplate=template;
        var layout=new Grid { Margin=new Thickness(20),Background=System.Windows.Media.Brushes.White };
        layout.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
        layout.RowDefinitions.Add(new RowDefinition());
        var actions=new StackPanel { Orientation=Orientation.Horizontal };actions.Children.Add(newest);actions.Children.Add(older);layout.Children.Add(actions);
        Grid.SetRow(status,1);layout.Children.Add(status);
        var body=new Grid();body.ColumnDefinitions.Add(new ColumnDefinition { Width=new GridLength(360) });body.ColumnDefinitions.Add(new ColumnDefinition());
        body.Children.Add(list);
        var detailHost=new DockPanel { Margin=new Thickness(24,0,8,0) };
        DockPanel.SetDock(reprint,Dock.Top);reprint.HorizontalAlignment=System.Windows.HorizontalAlignment.Right;detailHost.Children.Add(reprint);
        detail.MaxWidth=620;detail.HorizontalAlignment=System.Windows.HorizontalAlignment.Center;detail.Padding=new Thickness(24,12,24,12);detailHost.Children.Add(detail);
        Grid.SetColumn(detailHost,1);body.Children.Add(detailHost);Grid.SetRow(body,2);layout.Children.Add(body);
        Content=layout;
        // Prints the copy with resolved names, not the raw list item. The button stays disabled
        // while Print runs and afterwards is re-enabled only if a receipt is still displayed. A
        // false result shows a message in the current UI language.
        reprint.Click+=(_,_)=>{ var receipt=displayedReceipt; if(receipt==null)return;
            reprint.IsEnabled=false;
            try { if(!ReceiptPrinter.Print(receipt)) MessageBox.Show(UiLanguage.Choose("A blokk nem nyomtatható.","Không in được biên lai.")); }
            finally { reprint.IsEnabled=displayedReceipt!=null; } };
        newest.Click+=async(_,_)=>await LoadPage("0");
        // Ignored when no older page exists.
        older.Click+=async(_,_)=>{if(next!="0")await LoadPage(next);};
        list.SelectionChanged+=(_,_)=>ShowReceipt();
        // Refreshes only on the newest page and while visible, so browsing older pages is not
        // reset. A load already in progress turns the tick into a no-op through busy.
        timer.Tick+=async(_,_)=>{ if(firstPage && IsVisible) await LoadPage("0"); };
        // Stopping the timer and cancelling the in-flight request on Unloaded lets a pending load
        // see the cancellation and discard its result.
        Loaded+=async(_,_)=>{Labels();timer.Start();await LoadPage("0");};Unloaded+=(_,_)=>{timer.Stop();cancellation?.Cancel();};
    }
    void Labels()
    {
        newest.Content=UiLanguage.Choose("Legújabb / Frissítés","Mới nhất / Làm mới");
        older.Content=UiLanguage.Choose("Régebbi blokkok","Đơn cũ hơn");
        reprint.ToolTip=UiLanguage.Choose("Blokk újranyomtatása ezen a gépen","In lại biên lai trên máy này");
    }
    /// <summary>
    /// Fetches the page before the given cursor and replaces the list with it. The finally always
    /// clears busy and re-enables Newest, while Older stays enabled only when a next cursor exists.
    /// A failure, including the 15-second timeout, keeps the current list and cursor and puts the
    /// error message in the status line.
    /// </summary>
    async Task LoadPage(string cursor)
    {
        if(busy)return;busy=true;newest.IsEnabled=older.IsEnabled=false;Labels();
        // Each load gets a fresh 15-second token, and the previous source is disposed first.
        cancellation?.Dispose();cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(15));
        try {
            SharedReceiptsPage page;
            try {
                page=await PosAccount.Request<SharedReceiptsPage>(HttpMethod.Get,"v1/pos/receipts?before="+cursor,cancellationToken:cancellation.Token);
                // Results are dropped after a timeout, after Unloaded, or when the panel is no
                // longer loaded.
                if(cancellation.IsCancellationRequested||!IsLoaded)return;
                // Reselects the same receipt by Id if it is still on the new page. Otherwise the
                // first item is selected, or nothing on an empty page.
                var focus=list.SelectedItem as SaleRecord;string? selected=focus?.Id;
                list.ItemsSource=page.Items;list.SelectedItem=page.Items.FirstOrDefault(x=>x.Id==selected)??page.Items.FirstOrDefault();
                // firstPage is true only after loading cursor "0", so after Older it becomes false
                // and the timer stops refreshing. The status line shows the load time and the item
                // count.
                next=page.HasMore?page.NextCursor:"0";firstPage=cursor=="0";status.Text=UiLanguage.Choose("Szerveren tárolt POS blokkok · ","Đơn POS đã lưu trên máy chủ · ")+DateTime.Now.ToString("HH:mm:ss")+" · "+page.Items.Count;
            } catch(Exception exception) { status.Text=UiLanguage.Choose("Nem frissült. API v0.14 szükséges. ","Chưa cập nhật được. Cần API v0.14. ")+exception.Message;return; }
        } finally { busy=false;newest.IsEnabled=true;older.IsEnabled=next!="0"; }
    }
    void ShowReceipt()
    {
        reprint.IsEnabled=list.SelectedItem is SaleRecord;
        // An empty selection clears both the detail text and the reprint target.
        if(list.SelectedItem is not SaleRecord record) { detail.Text="";displayedReceipt=null;return; }
        // The detail shows terminal and employee headers, and a legacy notice only for
        // LegacyReceipt records. Below them is the printer's own receipt text, built from the copy
        // with resolved names, so the screen matches a reprint.
        var resolved=displayedReceipt=ResolveNames(record,products);detail.Text="POS: "+resolved.TerminalId+"\n"+UiLanguage.Choose("Eladó: ","Nhân viên: ")+resolved.EmployeeName+" ("+resolved.EmployeeId+")\n"+
            (resolved.LegacyReceipt?UiLanguage.Choose("Régi adat: hiányos blokk. Hiányzó név a jelenlegi katalógusból.\n","Dữ liệu cũ: biên lai có thể thiếu chi tiết; tên bị thiếu được tra theo danh mục hiện tại.\n"):"")+"\n"+
            ReceiptPrinter.BuildText(resolved);
    }
    /// <summary>
    /// Returns a copy of the receipt with missing line names filled from the catalog. The source
    /// record is left unchanged.
    /// </summary>
    internal static SaleRecord ResolveNames(SaleRecord source,IEnumerable<Product> catalog)
    {
        // Deep copy by JSON round trip, so changing the lines never alters the object held by the
        // list.
        var copy=JsonSerializer.Deserialize<SaleRecord>(JsonSerializer.Serialize(source))!;
        // Maps EAN to name, skipping blank EANs. For duplicate EANs the first product wins,
        // compared ordinally.
        var names=catalog.Where(x=>!string.IsNullOrWhiteSpace(x.Ean)).GroupBy(x=>x.Ean!,StringComparer.Ordinal).ToDictionary(g=>g.Key,g=>g.First().Name,StringComparer.Ordinal);
        // A line needs a name when its Name is blank or just repeats its EAN. For example, Name
        // "123" with Ean "123" and a catalog entry "123" → "Milk" becomes "Milk". Without a usable
        // catalog name, such lines get a fixed fallback label, and real names are kept.
        foreach(var line in copy.Lines)
            if((string.IsNullOrWhiteSpace(line.Name)||line.Name==line.Ean)&&line.Ean!=null&&names.TryGetValue(line.Ean,out var replacement)&&!string.IsNullOrWhiteSpace(replacement)) line.Name=replacement;
            else if(string.IsNullOrWhiteSpace(line.Name)||line.Name==line.Ean) line.Name="Ismeretlen termék";
        return copy;
    }
}
