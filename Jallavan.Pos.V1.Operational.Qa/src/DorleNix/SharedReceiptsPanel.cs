/*
 * A WPF panel that lists sale receipts, lets the user filter them by terminal, and shows the
 * selected receipt as text beside a reprint button. Rows come from one of two places: a local
 * delegate when one is supplied, or cursor-paged server requests that a 10-second timer refreshes
 * while the newest page is shown. Every batch of rows goes through SetRows. SetRows merges in
 * invoice documents with WithInvoices, rebuilds the terminal buttons and reapplies the filter and
 * selection, and ShowReceipt then redraws the detail text. Invoice documents arrive through
 * ConfigureInvoices or ApplyInvoiceState, and the invoice button in each row can reconcile the
 * invoice or open its PDF. The internal proof methods push synthetic data through the same path
 * and check the results.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Data;
using System.Net.Http;
using System.Text.Json;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows.Threading;
using System.Collections.Generic;
using System.Windows.Input;
using System.Threading;
using System.Threading.Tasks;
using System;
using Jallavan.Application;
using Jallavan.M2;
using Jallavan.QaCheckout;
namespace DorleNix {
public sealed class SharedReceiptsPanel : UserControl {
 /// <summary>
 /// posFilters holds an "all" button followed by one button per terminal, and RebuildFilters
 /// recreates them all each time.
 /// </summary>
 readonly ListBox list=new();readonly WrapPanel posFilters=new() { Margin=new Thickness(0,8,0,10)};
 /// <summary>
 /// cachedRows are the merged rows (sales plus invoice-only entries) that the filter reads from.
 /// selectedPos is the TerminalDisplay of the chosen terminal, and null means all terminals.
 /// </summary>
 IReadOnlyList<SaleRecord> cachedRows=Array.Empty<SaleRecord>();string selectedPos;
 readonly IEnumerable<Product> products;
 /// <summary>
 /// centralHistory is true only when both localSales and a print delegate were given, and only then
 /// does RefreshCachedHistory reload.
 /// </summary>
 readonly Func<IReadOnlyList<SaleRecord>> localSales;readonly bool centralHistory;
 /// <summary>
 /// Holds the name-resolved copy shown in the detail pane, which is also what reprint prints. It is
 /// null when nothing is selected or when an invoice-only row is selected.
 /// </summary>
 SaleRecord displayedReceipt;
 readonly TextBox detail=new() { IsReadOnly=true,TextWrapping=TextWrapping.Wrap,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,
   FontFamily=new("Consolas"),FontSize=14};
 readonly TextBlock status=new() { TextWrapping=TextWrapping.Wrap,Margin=new(6)};
 readonly Button newest=new(),older=new(),reprint=new() { Content="🖨",FontSize=25,Padding=new(14,8,14,8),Margin=new(12),IsEnabled=false };
 /// <summary>
 /// next is the server cursor for older rows, and "0" means there are none. busy stops server loads
 /// from overlapping. firstPage lets the timer refresh only while the newest page is on screen.
 /// </summary>
 readonly DispatcherTimer timer=new() { Interval=TimeSpan.FromSeconds(10)};string next="0";bool busy,firstPage=true;
 /// <summary>
 /// A new 15-second timeout source is created for each server request, and Unloaded cancels it.
 /// </summary>
 CancellationTokenSource cancellation;
 string invoiceHistoryMode="TEST_ONLY";
 /// <summary>
 /// receiptRows keeps the rows without invoices merged in, so ApplyInvoiceState can merge again
 /// without piling up duplicate invoice-only entries.
 /// </summary>
 InvoiceTestDocument[] invoiceDocuments=Array.Empty<InvoiceTestDocument>();IReadOnlyList<SaleRecord> receiptRows=Array.Empty<SaleRecord>();
 Jallavan.M2.CentralQaCatalogue invoiceCentral;
 Jallavan.M2.CentralQaCatalogue.Scope invoiceScope;
 public SharedReceiptsPanel(IEnumerable<Product> products=null,Func<IReadOnlyList<SaleRecord>> localSales=null,
  Func<SaleRecord,bool> print=null) {
  this.products=products??Array.Empty<Product>();
  // With a local delegate all rows come back at once, so the older-page button has no use and is
  // collapsed.
  this.localSales=localSales;centralHistory=localSales!=null&&print!=null;
  if(localSales!=null)older.Visibility=Visibility.Collapsed;
  Foreground=PosDesign.Brush("#EEF3FA");list.Background=PosDesign.Brush("#151D27");list.BorderThickness=new(0);
  var listTemplates=new ResourceDictionary { Source=new Uri("PosDesignResources.xaml",UriKind.Relative)};
  // The row style is based on the ListBoxItem style from the resource dictionary and only
  // overrides alignment, colours, margin and padding.
  var listItemStyle=new Style(typeof(ListBoxItem),(Style)listTemplates[typeof(ListBoxItem)]);
  listItemStyle.Setters.Add(new Setter(Control.HorizontalContentAlignmentProperty,HorizontalAlignment.Stretch));
  listItemStyle.Setters.Add(new Setter(Control.BackgroundProperty,PosDesign.Brush("#202C39")));
  listItemStyle.Setters.Add(new Setter(Control.ForegroundProperty,PosDesign.Brush("#EEF3FA")));
  listItemStyle.Setters.Add(new Setter(FrameworkElement.MarginProperty,new Thickness(0,0,8,8)));
  listItemStyle.Setters.Add(new Setter(Control.PaddingProperty,new Thickness(0)));
  list.ItemContainerStyle=listItemStyle;
  detail.Background=PosDesign.Brush("#101925");detail.Foreground=PosDesign.Brush("#EEF3FA");
  detail.BorderBrush=PosDesign.Brush("#354355");
  // The row template is built in code. A left border coloured by TerminalColor wraps a stack of
  // the terminal name, the history text, an amount row with the invoice button docked right, and
  // the employee name.
  var item=new FrameworkElementFactory(typeof(System.Windows.Controls.StackPanel));item.SetValue(FrameworkElement.MarginProperty,new Thickness(8));
  var terminal=new FrameworkElementFactory(typeof(TextBlock));
  terminal.SetBinding(TextBlock.TextProperty,new Binding("TerminalDisplay"));terminal.SetBinding(TextBlock.ForegroundProperty,new Binding("TerminalColor"));
  terminal.SetValue(TextBlock.FontWeightProperty,System.Windows.FontWeights.Bold);item.AppendChild(terminal);
  text(item,"HistoryDisplay",13);
  var viewInvoice=new FrameworkElementFactory(typeof(Button));
  viewInvoice.SetValue(ContentControl.ContentProperty,UiLanguage.Choose("SZÁMLA / ADATOK","XEM HÓA ĐƠN"));
  viewInvoice.SetValue(FrameworkElement.MarginProperty,new Thickness(8,0,0,0));
  viewInvoice.SetBinding(UIElement.VisibilityProperty,new Binding("HasInvoiceHistory") {
   Converter=new BooleanToVisibilityConverter()});
  viewInvoice.AddHandler(Button.ClickEvent,new RoutedEventHandler(ViewInvoice_Click));
  var amountRow=new FrameworkElementFactory(typeof(DockPanel));
  viewInvoice.SetValue(DockPanel.DockProperty,Dock.Right);amountRow.AppendChild(viewInvoice);
  var amount=new FrameworkElementFactory(typeof(TextBlock));
  // N0 groups digits by the current culture and drops decimals, so a Total of 1270 shows as "1,270
  // Ft" under an en-US culture.
  amount.SetBinding(System.Windows.Controls.TextBlock.TextProperty,new System.Windows.Data.Binding("Total"){ StringFormat="{0:N0} Ft"});
  amount.SetValue(TextBlock.FontSizeProperty,25.0);amount.SetValue(TextBlock.FontWeightProperty,System.Windows.FontWeights.Bold);
  amountRow.AppendChild(amount);item.AppendChild(amountRow);
  text(item,"EmployeeName",14);
  var border=new FrameworkElementFactory(typeof(Border));
  border.SetValue(Border.BorderThicknessProperty,new Thickness(7,0,0,0));
  border.SetBinding(Border.BorderBrushProperty,new Binding("TerminalColor"));border.AppendChild(item);
  list.ItemTemplate=new DataTemplate { VisualTree=border};
  var page=new Grid { Margin=new Thickness(20),Background=PosDesign.Brush("#151D27")};
  page.RowDefinitions.Add(new(){Height=GridLength.Auto});page.RowDefinitions.Add(new(){Height=GridLength.Auto});
  page.RowDefinitions.Add(new(){Height=new GridLength(1,GridUnitType.Star)});
  page.Children.Add(new StackPanel { Orientation=System.Windows.Controls.Orientation.Horizontal,Children={newest,older}});
  var tools=new StackPanel { Children={ status,posFilters}};Grid.SetRow(tools,1);page.Children.Add(tools);
  var split=new Grid();split.ColumnDefinitions.Add(new(){Width=new GridLength(1,GridUnitType.Star),MinWidth=300});
  split.ColumnDefinitions.Add(new(){Width=new GridLength(1.4,GridUnitType.Star)});split.Children.Add(list);
  var right=new DockPanel { Margin=new Thickness(24,0,8,0)};DockPanel.SetDock(reprint,Dock.Top);reprint.HorizontalAlignment=HorizontalAlignment.Right;
  right.Children.Add(reprint);detail.MaxWidth=620;detail.HorizontalAlignment=HorizontalAlignment.Center;
  detail.Padding=new(24,12,24,12);right.Children.Add(detail);Grid.SetColumn(right,1);split.Children.Add(right);
  Grid.SetRow(split,2);page.Children.Add(split);Content=page;
  // The receipt is read once at click time. The button stays disabled while printing so a second
  // click cannot start another job, and afterwards it is re-enabled only if a receipt is still
  // displayed.
  reprint.Click+=(_,_)=>{var selected=displayedReceipt;if(selected==null)return;
   reprint.IsEnabled=false;
   try {
    // Printers are tried in a fixed order: the supplied print delegate first, then in local mode
    // with JalnoVex physical printing the reprint call, which counts as success only when it
    // returns "Submitted", and otherwise ReceiptPrinter.
    bool printed=print!=null?print(selected)
     :localSales!=null&&QaSession.JalnoVexPhysicalPrinting?QaSession.ReprintJalnoVexReceipt(selected)=="Submitted"
     :ReceiptPrinter.Print(selected);
    if(!printed) MessageBox.Show(UiLanguage.Choose("A blokk nem nyomtatható.","Không in được biên lai."),"JALLAVAN POS");
   } finally { reprint.IsEnabled=displayedReceipt!=null; }};
  newest.Click+=async (_,_)=> await LoadPage("0");
  // A cursor of "0" means no older page exists, so the click does nothing.
  older.Click+=async (_,_)=> { if(next!="0")await LoadPage(next);};
  list.SelectionChanged+=(_,_)=>ShowReceipt();
  // Refreshing only on the first page and only while visible keeps a user who is browsing older
  // receipts from being pulled back to the newest ones.
  timer.Tick+=async (_,_)=> { if(firstPage&&IsVisible) await LoadPage("0");};
  Loaded+=async (_,_)=> {
   Labels();timer.Start();await LoadPage("0");};
  // Cancelling here makes an in-flight LoadPage discard its result instead of writing to an
  // unloaded control.
  Unloaded+=(_,_)=> { timer.Stop();cancellation?.Cancel(); };
 }
 void Labels() { newest.Content=UiLanguage.Choose("Legújabb / Frissítés","Mới nhất / Làm mới");
  older.Content=UiLanguage.Choose("Régebbi blokkok","Đơn cũ hơn");reprint.ToolTip=UiLanguage.Choose("Blokk újranyomtatása ezen a gépen","In lại biên lai trên máy này");}
 /// <summary>
 /// LoadPage is started without being awaited, and in local mode it finishes synchronously.
 /// </summary>
 internal void RefreshCachedHistory() { if(centralHistory&&IsVisible)LoadPage("0"); }
 async Task LoadPage(string cursor) {
  // The local branch ignores the cursor and the busy flag and simply shows every local sale,
  // newest first.
  if(localSales!=null) {
   var rows=localSales().OrderByDescending(s=>s.CreatedAt).ToArray();var selected=list.SelectedItem;
   SetRows(rows);
   status.Text=!centralHistory?UiLanguage.Choose("Helyi QA tranzakciók","Giao dịch QA cục bộ"):"Lịch sử giao dịch Central";
   return;
  }
  // A call made while a request is in flight returns at once. The old token source is disposed
  // before a new one replaces it.
  if(busy)return;busy=true;newest.IsEnabled=older.IsEnabled=false;Labels();cancellation?.Dispose();
  cancellation=new CancellationTokenSource(TimeSpan.FromSeconds(15));
  // Any failure, including the 15-second timeout, lands in the catch and shows the exception
  // message in the status line. The finally block always clears busy and enables the older button
  // only when next is not "0".
  try {
   var page=await PosAccount.Request<SharedReceiptsPage>(HttpMethod.Get,$"v1/pos/receipts?before={cursor}",
    null,null,cancellation.Token);
   // Results are dropped if the token was cancelled or the control is no longer loaded.
   if(cancellation.IsCancellationRequested||!IsLoaded)return;
   // next takes NextCursor only when the server reports HasMore. A page loaded with any other
   // cursor turns off the timer refresh until the newest page is loaded again.
   SetRows(page.Items);next=page.HasMore?page.NextCursor:"0";firstPage=cursor=="0";
   status.Text=UiLanguage.Choose("Szerveren tárolt POS blokkok · ","Đơn POS đã lưu trên máy chủ · ")+DateTime.Now.ToString("HH:mm:ss")+" · "+page.Items.Count;
  } catch(Exception exception) { status.Text=UiLanguage.Choose("Nem frissült. API v0.14 szükséges. ","Chưa cập nhật được. Cần API v0.14. ")+exception.Message; }
  finally { busy=false;newest.IsEnabled=true;older.IsEnabled=next!="0";}
 }
 void SetRows(IReadOnlyList<SaleRecord> rows) {
  receiptRows=rows;
  cachedRows=WithInvoices(rows);
  // A terminal that no longer appears in the rows is cleared so the filter does not leave the list
  // empty.
  if(selectedPos!=null&&!cachedRows.Any(s=>s.TerminalDisplay==selectedPos))selectedPos=null;
  RebuildFilters();ApplyPosFilter();
 }
 /// <summary>
 /// With three rows from POS01 and one from POS02, this builds "all · 4", "POS01 · 3" and "POS02 ·
 /// 1" in key order. Each terminal button takes the colour of its first row.
 /// </summary>
 void RebuildFilters() {posFilters.Children.Clear();
  pos(UiLanguage.Choose("Összes POS","Tất cả POS")+" · "+cachedRows.Count,null,PosDesign.Brush("#EEF3FA"));
  foreach(var group in cachedRows.GroupBy(s=>s.TerminalDisplay).OrderBy(g=>g.Key))pos(group.Key+" · "+group.Count(),group.Key,group.First().TerminalColor);
 }
 void ApplyPosFilter() {
  var selected=list.SelectedItem as SaleRecord;
  var visible=cachedRows.Where(s=>selectedPos==null||s.TerminalDisplay==selectedPos).ToArray();
  list.ItemsSource=visible;
  // The previous selection is kept when a row with the same Id and TerminalId is still visible, so
  // it survives a reload that supplies different objects; otherwise the first visible row is
  // selected.
  list.SelectedItem=visible.FirstOrDefault(s=>selected!=null&&s.Id==selected.Id&&s.TerminalId==selected.TerminalId)??visible.FirstOrDefault();
  ShowReceipt();
 }
 /// <summary>
 /// This self-check clicks the first row's terminal button, requires that only that terminal's rows
 /// are listed, then clicks the "all" button and requires the full count. It needs a non-empty list
 /// of rows, and the full-count check assumes no invoice-only rows are added.
 /// </summary>
 internal void VerifyPosFiltering(IReadOnlyList<SaleRecord> rows) {
  SetRows(rows);
  var pos=rows.First().TerminalDisplay;
  posFilters.Children.Cast<Button>().First(b=>Equals(b.Tag,pos)).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
  QaStore.Require(list.Items.Cast<SaleRecord>().All(s=>s.TerminalDisplay==pos)
   &&list.Items.Count==rows.Count(s=>s.TerminalDisplay==pos),
   "HISTORY_POS_FILTER_KEEPS_ONLY_SELECTED_TERMINAL");
  ((Button)posFilters.Children[0]).RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
  QaStore.Require(list.Items.Count==rows.Count,"HISTORY_ALL_POS_RESTORES_ALL_TRANSACTIONS_WITHOUT_MUTATION");
 }
 void ShowReceipt() {
  reprint.IsEnabled=list.SelectedItem is SaleRecord;
  if(list.SelectedItem is not SaleRecord source) {detail.Text="";displayedReceipt=null;return;}
  // Invoice-only rows show the invoice summary and keep displayedReceipt null and reprint
  // disabled, so they can never be printed as a receipt. Single throws unless exactly one document
  // matches.
  if(source.InvoiceHistoryOnly) {
   displayedReceipt=null;
   reprint.IsEnabled=false;detail.Text=InvoiceDetails(invoiceDocuments.Single(x=>x.OperationId==source.InvoiceHistoryOperation));return;}
  // The copy keeps catalogue names out of the row object that the list shows.
  var receipt=displayedReceipt=ResolveNames(source,products);
  detail.Text="POS: "+receipt.TerminalDisplay+"\n"+UiLanguage.Choose("Eladó: ","Nhân viên: ")+receipt.EmployeeName+" ("+receipt.EmployeeId+")\n"
   +(receipt.LegacyReceipt?UiLanguage.Choose("Régi adat: hiányos blokk. Hiányzó név a jelenlegi katalógusból.\n","Dữ liệu cũ: biên lai có thể thiếu chi tiết; tên bị thiếu được tra theo danh mục hiện tại.\n"):"")+"\n"+ReceiptPrinter.BuildText(receipt);
 }
 internal static SaleRecord ResolveNames(SaleRecord source,
  IEnumerable<Product> catalog) {
  // The JSON round trip makes a deep copy, so filling in names never changes the source row.
  var copied=JsonSerializer.Deserialize<SaleRecord>(JsonSerializer.Serialize(source))!;
  // If every line already has a name that differs from its EAN, no catalogue lookup is built.
  if(copied.Lines.All(line=>!string.IsNullOrWhiteSpace(line.Name)&&line.Name!=line.Ean)) return copied;
  // Products with blank EANs are skipped, and grouping keeps the first name per EAN so duplicate
  // EANs do not break ToDictionary.
  var names=catalog.Where(x=>!string.IsNullOrWhiteSpace(x.Ean)).GroupBy(x=>x.Ean)
   .ToDictionary(g=>g.Key,g=>g.First().Name);
  // A line named blank or equal to its EAN, such as Name "123" with Ean "123", gets the catalogue
  // name for "123", or the fixed unknown-product text when there is no match or the match is
  // blank.
  foreach(var line in copied.Lines)
   if(string.IsNullOrWhiteSpace(line.Name)||line.Name==line.Ean)
    line.Name=line.Ean!=null&&names.TryGetValue(line.Ean,out var name)&&!string.IsNullOrWhiteSpace(name)
     ?name:"Ismeretlen termék";
  return copied;
 }
 /// <summary>
 /// Because the method is async void, errors from the LIST call are swallowed. The central
 /// catalogue and scope are still stored, so the invoice button can work later.
 /// </summary>
 internal async void ConfigureInvoices(CentralQaCatalogue central,CentralQaCatalogue.Scope scope) {
  invoiceCentral=central;invoiceScope=scope;
  try { var state=await central.InvoiceTestsAsync(scope,"LIST");ApplyInvoiceState(state); }
  catch { }
 }
 internal void ApplyInvoiceState(InvoiceTestLocalResult state) {
  invoiceHistoryMode=state.Config.Mode;invoiceDocuments=state.Documents;SetRows(receiptRows);
 }
 /// <summary>
 /// The sale objects passed in are changed in place: each gets its InvoiceHistoryOperation reset,
 /// then set from the first document whose SourceSaleId equals the sale's CentralSaleId or whose
 /// OperationId equals the sale's InvoiceTestOperationId.
 /// </summary>
 IReadOnlyList<SaleRecord> WithInvoices(IReadOnlyList<SaleRecord> rows) {
  var merged=rows.ToList();
  var attached=new HashSet<Guid>();
  foreach(var sale in merged) {
   sale.InvoiceHistoryOperation=null;
   var document=invoiceDocuments.FirstOrDefault(x=>(x.SourceSaleId!=null&&x.SourceSaleId==sale.CentralSaleId)||
    x.OperationId==sale.InvoiceTestOperationId);
   if(document!=null){sale.InvoiceHistoryOperation=document.OperationId;attached.Add(document.OperationId);}
  }
  // Each document not attached to a sale becomes a synthetic invoice-only row. Its Id is the
  // invoice number, or "TEST-" followed by the operation GUID as 32 hex digits, and its time is
  // converted to the Europe/Budapest zone.
  foreach(var invoice in invoiceDocuments.Where(x=>!attached.Contains(x.OperationId))) {
   merged.Add(new SaleRecord {Id=invoice.InvoiceNumber??"TEST-"+invoice.OperationId.ToString("N"),CreatedAt=
    TimeZoneInfo.ConvertTimeBySystemTimeZoneId(invoice.CreatedAtUtc,"Europe/Budapest").DateTime,Total=invoice.Total,
    PaymentMethod=invoice.Payment=="TRANSFER"?"Átutalás":invoice.Payment=="CARD"?"Bankkártya":"Készpénz",
    TerminalId=invoiceHistoryMode=="LIVE"?UiLanguage.Choose("Számla","Hóa đơn"):UiLanguage.Choose("Teszt számla","Hóa đơn thử"),
    EmployeeName=invoiceHistoryMode=="LIVE"?invoice.Customer.DisplayName:UiLanguage.Choose("TESZT · NEM VALÓS ÉRTÉKESÍTÉS","THỬ · KHÔNG GHI DOANH THU"),
    InvoiceHistoryOperation=invoice.OperationId,InvoiceHistoryOnly=true});
  }
  return merged.OrderByDescending(x=>x.CreatedAt).ToArray();
 }
 /// <summary>
 /// Any payment value other than TRANSFER or CARD, null included, is labelled as cash.
 /// </summary>
 static string PaymentLabel(string value)=>value switch {
  "TRANSFER"=>UiLanguage.Choose("Átutalás","Chuyển khoản"),
  "CARD"=>UiLanguage.Choose("Bankkártya","Thẻ"),_=>UiLanguage.Choose("Készpénz","Tiền mặt")};
 /// <summary>
 /// States not listed here, such as REJECTED, fall through to the generic check-the-data label.
 /// </summary>
 static string InvoiceStateLabel(string value)=>value switch {
  "READY"=>UiLanguage.Choose("Elkészült","Đã tạo"),
  "SENDING"=>UiLanguage.Choose("Feldolgozás alatt","Đang xử lý"),
  "UNKNOWN"=>UiLanguage.Choose("Ellenőrzés szükséges","Cần tra lại trạng thái"),
  "CANCELLED"=>UiLanguage.Choose("Érvénytelenítve","Đã hủy"),
  "CANCELLING" or "CANCEL_UNKNOWN"=>UiLanguage.Choose("Érvénytelenítés ellenőrzése","Đang xác nhận hủy"),
  _=>UiLanguage.Choose("Ellenőrizze az adatokat","Kiểm tra lại thông tin")};
 /// <summary>
 /// When DueOn is null, the due-date line shows only its label. Any delivery other than EMAIL is
 /// described as an 80 mm print.
 /// </summary>
 string InvoiceDetails(InvoiceTestDocument doc)=>
  (invoiceHistoryMode=="LIVE"?UiLanguage.Choose("SZÁMLA","HÓA ĐƠN"):UiLanguage.Choose("TESZT SZÁMLA · NEM VALÓS ÉRTÉKESÍTÉS","HÓA ĐƠN THỬ · KHÔNG PHẢI GIAO DỊCH BÁN"))
  +"\n\n"+(doc.InvoiceNumber??UiLanguage.Choose("Számlaszámra vár","Đang chờ số hóa đơn"))+"\n"
  +UiLanguage.Choose("Létrehozva: ","Tạo lúc: ")+TimeZoneInfo.ConvertTimeBySystemTimeZoneId(doc.CreatedAtUtc,
   "Europe/Budapest").ToString("dd/MM/yyyy HH:mm:ss")+"\n"+doc.Customer.DisplayName+"\n"
  +doc.Total.ToString("N0")+" Ft · "+PaymentLabel(doc.Payment)+"\n"
  +UiLanguage.Choose("Határidő: ","Hạn thanh toán: ")+doc.DueOn?.ToString("dd/MM/yyyy")+"\n"
   +(doc.Delivery=="EMAIL"?"Email · A4 · "+doc.Customer.Email:UiLanguage.Choose("Nyomtatás · 80 mm","In giấy · 80 mm"))+"\n"
  +UiLanguage.Choose("Állapot: ","Trạng thái: ")+InvoiceStateLabel(doc.State);
 /// <summary>
 /// Marking the click handled stops it from bubbling further. The handler exits unless the row
 /// carries an invoice operation and ConfigureInvoices has stored a central catalogue and scope.
 /// </summary>
 async void ViewInvoice_Click(object sender,RoutedEventArgs e) {
  e.Handled=true;if(sender is not Button button||button.DataContext is not SaleRecord
   {InvoiceHistoryOperation:Guid operation}||invoiceCentral==null||invoiceScope==null)return;
  button.IsEnabled=false;
  try {Jallavan.Application.InvoiceTestDocument doc=invoiceDocuments.Single(x=>x.OperationId==operation);
   // In LIVE mode a REJECTED invoice needs confirmation before it is retried; answering anything
   // but Yes just shows the details.
   if(invoiceHistoryMode=="LIVE"&&doc.State=="REJECTED"&&MessageBox.Show(Window.GetWindow(this),
    UiLanguage.Choose("A számlát a szolgáltató elutasította. Újrapróbálja ugyanazzal a kéréssel és a mentett vevőadatokkal?","Nhà cung cấp đã từ chối hóa đơn. Thử lại cùng yêu cầu và thông tin khách hàng đã lưu?"),doc.Customer.Name,MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes) {
    detail.Text=InvoiceDetails(doc);return;
   }
   // UNKNOWN, SENDING and confirmed LIVE rejections are reconciled first. ApplyInvoiceState
   // replaces the document array and re-merges the rows, so the document is read again from the
   // new array.
   if(doc.State=="UNKNOWN"||doc.State=="SENDING"||
    invoiceHistoryMode=="LIVE"&&doc.State=="REJECTED") {
    ApplyInvoiceState(await invoiceCentral.InvoiceTestsAsync(invoiceScope,"RECONCILE",null,null,operation));
    doc=invoiceDocuments.Single(x=>x.OperationId==operation);
   }
   // Without an invoice number there is no PDF to fetch, so only the details are shown.
   if(doc.InvoiceNumber==null){detail.Text=InvoiceDetails(doc);return;}
   // A missing PDF path throws, and the catch shows the failure in the status line. The print flag
   // is passed when the delivery is PRINT.
   var result=await invoiceCentral.InvoiceTestsAsync(invoiceScope,"PDF",null,null,operation);
   await InvoicePdfWindow.Open(Window.GetWindow(this),result.PdfPath??throw new
    InvalidOperationException("INVOICE_PDF_MISSING"),doc.InvoiceNumber,doc.Delivery=="PRINT");
  }
  catch(Exception exception) { status.Text=InvoicePdfWindow.FailureMessage(exception); }
  finally { button.IsEnabled=true; }
 }
 /// <summary>
 /// This replaces invoiceDocuments with two synthetic documents: one linked to the returned sale
 /// through CentralSaleId, and one unlinked with a due date that becomes an invoice-only row once
 /// SetRows merges them.
 /// </summary>
 internal IReadOnlyList<SaleRecord> InvoiceHistoryLayoutProof() {
  var sale=new SaleRecord {Id="SYNTHETIC-ORDER-1",CentralSaleId=Guid.NewGuid(),CreatedAt=DateTime.Now.AddMinutes(-5),TerminalId="POS01",EmployeeName="Synthetic staff",Total=1270,
   Lines=new() {new CartLine{Name="Synthetic product",OriginalPrice=1270,Quantity=1}}};
  var customer=new PosCustomer(Guid.NewGuid(),1,"ABC Kft.",true,"1031","Budapest","Test","1","","13421739-2-41","","synthetic@example.invalid") { FriendlyName="Anh Nam – quán phở"};
  invoiceDocuments=new[] {new InvoiceTestDocument(Guid.NewGuid(),customer,"PAYMENT","CARD","READY",1270,"TEST-EMAIL-1",null,
   DateTimeOffset.UtcNow.AddMinutes(-5),null,1,sale.CentralSaleId,0) { Delivery="EMAIL"},
   new InvoiceTestDocument(Guid.NewGuid(),customer,"TRIAL_CART","TRANSFER","READY",1270,"TEST-TRANSFER-2",
   null,DateTimeOffset.UtcNow,null,1,null,0) { DueOn=DateOnly.FromDateTime(DateTime.Today.AddDays(7))}};
  return new[] {sale};
 }
 /// <summary>
 /// Three checks run here: an invoice attaches to its sale without adding a row, an unlinked trial
 /// invoice appears as a separate row marked as a test, and selecting that row keeps reprint off.
 /// The end resets the panel to empty.
 /// </summary>
 internal void InvoiceHistoryProof(Action<string,bool> check) {
  var sale=new SaleRecord {Id="SYNTHETIC-ORDER",CentralSaleId=Guid.NewGuid(),CreatedAt=DateTime.Now,TerminalId="POS01",Total=1270};
  var customer=new PosCustomer(Guid.NewGuid(),1,"SYNTHETIC",false,"1031","Budapest","Test","1","","","","");
  var document=new InvoiceTestDocument(Guid.NewGuid(),customer,"PAYMENT","CARD","READY",1270,"TEST-LINK",null,
   DateTimeOffset.UtcNow,null,1,sale.CentralSaleId,0);
  invoiceDocuments=new[] {document};
  var attached=WithInvoices(new[] {sale});
  check("invoice attaches to matching transaction without duplicating order",attached.Count==1
   &&attached[0].InvoiceHistoryOperation==document.OperationId&&!attached[0].InvoiceHistoryOnly);
  // The with-copy drops the sale link, so the invoice can no longer attach by SourceSaleId.
  invoiceDocuments=new[] {document with {SourceSaleId=null,Scenario="TRIAL_CART"}};
  var isolated=WithInvoices(new[] {sale});
  check("isolated trial invoice appears as clearly marked non sale history entry",
   isolated.Count==2&&isolated.Count(x=>x.InvoiceHistoryOnly)==1
   &&isolated.Single(x=>x.InvoiceHistoryOnly).EmployeeName.Contains(UiLanguage.Choose("TESZT","THỬ")));
  SetRows(new[] {sale});list.SelectedItem=cachedRows.Single(x=>x.InvoiceHistoryOnly);ShowReceipt();
  check("trial history never enables normal receipt reprint",!reprint.IsEnabled&&displayedReceipt==null);
  // Clearing the documents and rows discards whatever was loaded before the check.
  invoiceDocuments=Array.Empty<InvoiceTestDocument>();SetRows(Array.Empty<SaleRecord>());
 }
 /// <summary>
 /// A button is highlighted when its tag equals selectedPos, and the "all" button matches while it
 /// is null. A click rebuilds the buttons to move the highlight, then reapplies the filter.
 /// </summary>
 void pos(string label,string pos,Brush color) {var button=new Button { Content=label,Tag=pos,Padding=new(13,9,13,9),Margin=new Thickness(0,0,8,6),
  Background=PosDesign.Brush(pos==selectedPos?"#263F56":"#202C39"),Foreground=color,
  BorderBrush=PosDesign.Brush(pos==selectedPos?"#8AC7FF":"#354355"),BorderThickness=new(1)};
 button.Click+=(_,_)=>{selectedPos=pos;RebuildFilters();ApplyPosFilter();};posFilters.Children.Add(button);}
 /// <summary>
 /// This adds a wrapped TextBlock bound to the named property, with an optional bold weight and
 /// string format.
 /// </summary>
 static void text(FrameworkElementFactory item,string property,double size,bool bold=false,
  string format=null)
  { var t=new FrameworkElementFactory(typeof(TextBlock));
   { var binding=new System.Windows.Data.Binding(property);if(format!=null)binding.StringFormat=format;
    t.SetBinding(TextBlock.TextProperty,binding);}t.SetValue(TextBlock.FontSizeProperty,size);
    t.SetValue(TextBlock.TextWrappingProperty,TextWrapping.Wrap);if(bold)
     t.SetValue(TextBlock.FontWeightProperty,System.Windows.FontWeights.Bold);item.AppendChild(t);}
}
}
