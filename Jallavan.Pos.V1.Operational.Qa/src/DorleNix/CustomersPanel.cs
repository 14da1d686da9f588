/*
 * Lets a POS user browse, search, edit, soft-delete and resolve sync conflicts for billing
 * customers, and shows and confirms each customer's open invoice receivables. All remote work goes
 * through the catalogue and scope handed to Configure, and until then Save, Lookup, Reload,
 * delete, conflict reset and payment confirmation return early. The form edits one record held in
 * original: Fill loads it into the fields, Read rebuilds a record from them, and Dirty compares
 * the two so CanLeave can ask before switching. The busy flag keeps one async action at a time and
 * also blocks leaving, blank-area resets and form refreshes from ApplyRemote. Receivable rows
 * drive both the list's debt warnings and the per-invoice cards in the form.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Jallavan.Application;
using Jallavan.M2;
namespace DorleNix; internal sealed class CustomersPanel:UserControl{private readonly TextBox search=new(),name=new(),friendlyName=new(),postal=new(),city=new(),street=new(),house=new(),extra=new(),tax=new(),phone=new(),email=new();private readonly CheckBox company=new(){Content=UiLanguage.Choose("Cég","Công ty"),VerticalAlignment=VerticalAlignment.Center};private readonly TextBlock status=new(){TextWrapping=TextWrapping.Wrap,Margin=new(0,12,0,0),Foreground=PosDesign.Brush("#ADBBCD")};private readonly ListBox list=new(){BorderThickness=new(0),Background=Brushes.Transparent,HorizontalContentAlignment=HorizontalAlignment.Stretch};private readonly Button save=new(){Content=UiLanguage.Choose("MENTÉS","LƯU"),MinWidth=120,Height=42,Background=PosDesign.Brush("#206844")},lookup=new(){Content=UiLanguage.Choose("ADÓSZÁM LEKÉRDEZÉSE","TRA MÃ SỐ THUẾ"),Height=40,Margin=new(10,0,0,0)};private PosCustomerLocal[]items=[];private PosCustomer? original;private bool busy;private static string L(string hu,string vi)=>UiLanguage.Choose(hu,vi);private CentralQaCatalogue? central;private CentralQaCatalogue.Scope? scope;
/// <summary>
/// Raised after a successful save or delete, carrying the full customer list returned by the
/// catalogue.
/// </summary>
internal event Action<PosCustomerLocal[]>? SavedLocally;
/// <summary>
/// A header row sits over a two-column split, with 0.9 and 1.1 star columns around a fixed 16-pixel
/// gutter, so the form gets slightly more width than the list.
/// </summary>
internal CustomersPanel(){var r=new Grid{Margin=new(18)};r.RowDefinitions.Add(new(){Height=GridLength.Auto});r.RowDefinitions.Add(new());var head=new StackPanel{Margin=new(0,0,0,16)};head.Children.Add(new TextBlock{Text=L("ÜGYFELEK","KHÁCH HÀNG"),FontSize=23,FontWeight=FontWeights.Bold});head.Children.Add(new TextBlock{Text=L("Számlázási adatok · a tenant POS-ai között szinkronizálva","Thông tin xuất hóa đơn · dùng chung giữa các POS trong tenant"),Foreground=PosDesign.Brush("#ADBBCD"),Margin=new(0,5,0,0)});r.Children.Add(head);var split=new Grid();split.ColumnDefinitions.Add(new(){Width=new(0.9,GridUnitType.Star)});split.ColumnDefinitions.Add(new(){Width=new(16)});split.ColumnDefinitions.Add(new(){Width=new(1.1,GridUnitType.Star)});Grid.SetRow(split,1);r.Children.Add(split);
// List
var left=new Grid();left.RowDefinitions.Add(new(){Height=GridLength.Auto});left.RowDefinitions.Add(new(){Height=GridLength.Auto});left.RowDefinitions.Add(new());search.MinHeight=42;search.ToolTip=L("Név / adószám / város","Tên / tên gợi nhớ / mã số thuế / thành phố");search.TextChanged+=(_,_)=>Render();var sp=new StackPanel();sp.Children.Add(new TextBlock{Text=L("Ügyfél keresése","Tìm khách hàng"),Margin=new(0,0,0,6)});sp.Children.Add(search);left.Children.Add(sp);var day=new StackPanel{Orientation=Orientation.Horizontal,Margin=new(0,10,0,10)};var add=new Button{Content=L("＋ ÚJ ÜGYFÉL","＋ KHÁCH HÀNG MỚI"),MinHeight=40};add.Click+=(_,_)=>{if(CanLeave())Fill(New());};var refresh=new Button{Content="↻",FontSize=22,Width=45,Margin=new(8,0,0,0)};refresh.Click+=async(_,_)=>await Reload();day.Children.Add(add);day.Children.Add(refresh);Grid.SetRow(day,1);left.Children.Add(day);Grid.SetRow(list,2);left.Children.Add(list);split.Children.Add(Card(left));
// Form
var form=new StackPanel();var head2=new Grid();head2.ColumnDefinitions.Add(new());head2.ColumnDefinitions.Add(new(){Width=GridLength.Auto});head2.Children.Add(new TextBlock{Text=L("SZÁMLÁZÁSI ADATOK","THÔNG TIN XUẤT HÓA ĐƠN"),FontSize=17,FontWeight=FontWeights.SemiBold});form.Children.Add(head2);form.Children.Add(new ScrollViewer{Content=receivableDetails,MaxHeight=320,VerticalScrollBarVisibility=ScrollBarVisibility.Auto});Field(form,L("Becenév / ismert név (nem kötelező)","Tên gợi nhớ (không bắt buộc)"),friendlyName);form.Children.Add(new TextBlock{Text=L("Név / cégnév *","Tên / tên công ty *"),Margin=new(0,14,0,6)});var nameRow=new Grid();nameRow.ColumnDefinitions.Add(new());nameRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});name.MinHeight=40;nameRow.Children.Add(name);company.Margin=new(16,0,0,0);Grid.SetColumn(company,1);nameRow.Children.Add(company);form.Children.Add(nameRow);Pair(form,L("Irányítószám *","Mã bưu điện *"),postal,L("Város *","Thành phố *"),city);Pair(form,L("Utca / közterület *","Tên đường *"),street,L("Házszám *","Số nhà *"),house);Field(form,L("Cím kiegészítése","Địa chỉ bổ sung"),extra);
// The tax box and the lookup button share a row, and CompanyChanged enables both only for
// companies.
var taxRow=new Grid{Margin=new(0,6,0,0)};taxRow.ColumnDefinitions.Add(new());taxRow.ColumnDefinitions.Add(new(){Width=GridLength.Auto});taxRow.Children.Add(tax);Grid.SetColumn(lookup,1);taxRow.Children.Add(lookup);form.Children.Add(new TextBlock{Text=L("Adószám * (cég esetén)","Mã số thuế * (nếu là công ty)"),Margin=new(0,14,0,0)});form.Children.Add(taxRow);Pair(form,L("Telefon","Số điện thoại"),phone,"Email",email);
// Cancel reloads the last filled record without asking, so any typed edits are dropped. The New()
// fallback only matters if original is null.
var actions=new StackPanel{Orientation=Orientation.Horizontal,Margin=new(0,20,0,0)};save.Click+=async(_,_)=>await Save();var cancel=new Button{Content=L("MÉGSE","HỦY"),MinWidth=100,Height=42,Margin=new(0,0,12,0)};cancel.Click+=(_,_)=>Fill(original??New());actions.Children.Add(cancel);actions.Children.Add(deleteCustomer);actions.Children.Add(save);form.Children.Add(actions);form.Children.Add(status);
// Enter saves from any text box except the search box, and it ignores key repeat and presses made
// while an action runs. The transparent background makes empty grid space hit-testable, so clicks
// there reach the blank-area check. Save stays disabled until Configure enables it.
deleteCustomer.Click+=async(_,_)=>await DeleteSelectedCustomer();var formScroll=new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto};var card=Card(formScroll);Grid.SetColumn(card,2);split.Children.Add(card);Content=r;company.Checked+=(_,_)=>CompanyChanged();company.Unchecked+=(_,_)=>CompanyChanged();lookup.Click+=async(_,_)=>await Lookup();KeyDown+=async(_,e)=>{if(e.Key==Key.Enter&&!e.IsRepeat&&!busy&&!search.IsKeyboardFocusWithin&&Keyboard.FocusedElement is TextBox){e.Handled=true;await Save();}};r.Background=Brushes.Transparent;PreviewMouseLeftButtonDown+=(_,e)=>{if(IsBlankArea(e.OriginalSource as DependencyObject))ResetSelectedCustomer();};Fill(New());save.IsEnabled=false;Loaded+=async(_,_)=>await Reload();}
/// <summary>
/// Card wraps content in the rounded panel used for the list, the form and each receivable. Field
/// puts a label above a text box and gives the box a 40-pixel minimum height.
/// </summary>
private static Border Card(UIElement child)=>new(){Background=PosDesign.Brush("#202C39"),BorderBrush=PosDesign.Brush("#354355"),BorderThickness=new(1),CornerRadius=new(10),Padding=new(18),Child=child};private static void Field(Panel panel,string label,TextBox box){panel.Children.Add(new TextBlock{Text=label,Margin=new(0,14,0,6)});box.MinHeight=40;panel.Children.Add(box);}
/// <summary>
/// Places two labelled boxes side by side in equal star columns with a 12-pixel gap between them.
/// </summary>
private static void Pair(Panel panel,string a,TextBox left,string b,TextBox right){var g=new Grid();g.ColumnDefinitions.Add(new());g.ColumnDefinitions.Add(new(){Width=new(12)});g.ColumnDefinitions.Add(new());var l=new StackPanel();var rr=new StackPanel();Field(l,a,left);Field(rr,b,right);Grid.SetColumn(rr,2);g.Children.Add(l);g.Children.Add(rr);panel.Children.Add(g);}
/// <summary>
/// New gives a fresh Id with Version 0, which the panel treats as an unsaved draft: it gets no
/// delete button and no blank-area reset. Read keeps the loaded record's Id, Version and IsDeleted,
/// so an edit saves as the same customer. A blank friendly name becomes null, and any other
/// friendly name is trimmed.
/// </summary>
private static PosCustomer New()=>new(Guid.NewGuid(),0,"",false,"","","","","","","","");private PosCustomer Read()=>new(original?.Id??Guid.NewGuid(),original?.Version??0,name.Text,company.IsChecked==true,postal.Text,city.Text,street.Text,house.Text,extra.Text,tax.Text,phone.Text,email.Text){IsDeleted=original?.IsDeleted??false,FriendlyName=string.IsNullOrWhiteSpace(friendlyName.Text)?null:friendlyName.Text.Trim()};
/// <summary>
/// Only a loaded, not-deleted record can be dirty. Both sides are normalized first, so differences
/// that Normalize removes do not count as edits.
/// </summary>
private bool Dirty()=>original is not null&&!original.IsDeleted&&Read().Normalize()!=original.Normalize();
private bool IsBlankArea(DependencyObject? source)
{
    // A mouse event with no source never counts as blank.
    if(source is null)return false;
    // Climbs from the clicked element up to this panel, using the visual parent when the node is a
    // Visual and the logical parent otherwise. Meeting any interactive control or text on the way
    // means the click landed on content.
    for(var node=source;node is not null&&!ReferenceEquals(node,this);node=node is System.Windows.Media.Visual?System.Windows.Media.VisualTreeHelper.GetParent(node):LogicalTreeHelper.GetParent(node))
        if(node is System.Windows.Controls.Primitives.ButtonBase or TextBox or ComboBox or System.Windows.Controls.Primitives.ScrollBar or ListBoxItem or TextBlock)return false;
    // Only a click whose source is itself a layout surface counts as blank.
    return source is Panel or Border or ScrollViewer or ListBox or ScrollContentPresenter;
}
private bool ResetSelectedCustomer()
{
    // Only a saved record (Version above 0) is cleared, so a half-typed new customer is never lost
    // to a stray click. A dirty saved record still goes through the discard prompt.
    if(original is not{Version:>0}||!CanLeave())return false;
    list.SelectedItem=null;
    Fill(New());
    // Moves focus to the name box so typing can start on the empty profile. Returning true lets
    // callers know the reset happened.
    name.Focus();
    return true;
}
/// <summary>
/// Refuses outright while an action runs. Otherwise it asks only when Dirty reports unsaved edits,
/// and it proceeds on Yes.
/// </summary>
internal bool CanLeave()=>!busy&&(!Dirty()||MessageBox.Show(Window.GetWindow(this),L("Elveti a nem mentett módosításokat?","Hủy các thay đổi chưa lưu?"),L("Ügyfél","Khách hàng"),MessageBoxButton.YesNo,MessageBoxImage.Question)==MessageBoxResult.Yes);
/// <summary>
/// Replaces original and rewrites every field from it, so Dirty is false right afterwards. Delete
/// is shown only for saved, live records, and Save needs a live record and a configured catalogue.
/// </summary>
private void Fill(PosCustomer c){original=c;name.Text=c.Name;friendlyName.Text=c.FriendlyName??"";company.IsChecked=c.IsCompany;postal.Text=c.PostalCode;city.Text=c.City;street.Text=c.Street;house.Text=c.HouseNumber;extra.Text=c.AddressExtra;tax.Text=c.TaxNumber;phone.Text=c.Phone;email.Text=c.Email;CompanyChanged();status.Text="";RefreshReceivables();deleteCustomer.IsEnabled=c.Version>0&&!c.IsDeleted;deleteCustomer.Visibility=deleteCustomer.IsEnabled?Visibility.Visible:Visibility.Collapsed;save.IsEnabled=!c.IsDeleted&&central is not null;}
/// <summary>
/// While busy, both controls stay disabled, so code that clears busy reruns this to restore them.
/// </summary>
private void CompanyChanged(){tax.IsEnabled=lookup.IsEnabled=company.IsChecked==true&&!busy;}
/// <summary>
/// Configure stores the catalogue and scope that every remote action needs. ApplyRemote always
/// re-renders the list but refreshes the open form only when nothing is running and the form has no
/// unsaved edits. For example, a clean form showing one city picks up a newer version's city, while
/// a dirty draft keeps its typed city. If the open record is missing from the new list, the form is
/// left unchanged.
/// </summary>
internal void Configure(CentralQaCatalogue value,CentralQaCatalogue.Scope identity){central=value;scope=identity;save.IsEnabled=true;}internal void ApplyRemote(PosCustomerLocal[] values){items=values;Render();if(busy||Dirty())return;if(original is not null)if(items.FirstOrDefault(x=>x.Customer.Id==original.Id)is{} updated)Fill(updated.Customer);}
/// <summary>
/// Rebuilds the list from items on every call. Deleted customers stay visible only while they still
/// owe money. The trimmed search text matches name, friendly name, tax number or city, ignoring
/// case, and an empty query matches every row. Rows are sorted by display name.
/// </summary>
private void Render(){list.Items.Clear();var query=search.Text.Trim();foreach(var row in items.Where(x=>!x.Customer.IsDeleted||ReceivableBalance(x.Customer.Id)>0).Where(x=>query.Length==0||new[]{x.Customer.Name,x.Customer.FriendlyName??"",x.Customer.TaxNumber,x.Customer.City}.Any(v=>v.Contains(query,StringComparison.CurrentCultureIgnoreCase))).OrderBy(x=>x.Customer.DisplayName)){var content=new StackPanel();content.Children.Add(new TextBlock{Text=row.Customer.DisplayName+(row.Customer.IsDeleted?L(" (törölve)"," (đã xóa)"):""),FontSize=16,FontWeight=FontWeights.SemiBold,TextTrimming=TextTrimming.CharacterEllipsis});
// The subtitle joins the tax number for companies, or a private-person label otherwise, with the
// city. The conflict code is checked first, so a conflicted row reads as a conflict even if it is
// also pending.
content.Children.Add(new TextBlock{Text=string.Join(" · ",row.Customer.IsCompany?row.Customer.TaxNumber:L("Magánszemély","Cá nhân"),row.Customer.City),Foreground=PosDesign.Brush("#ADBBCD"),Margin=new(0,5,0,0)});content.Children.Add(new TextBlock{Text=row.SyncError=="CUSTOMER_REMOTE_CONFLICT"?L("Ütközés — másik POS is módosította","Xung đột — một POS khác cũng đã sửa"):row.Pending?L("POS-on mentve · szinkronizálásra vár","Đã lưu trên POS · chờ đồng bộ"):L("Szinkronizálva","Đã đồng bộ"),FontSize=11,Foreground=PosDesign.Brush(row.Pending?"#F3C96B":"#89D9A8"),Margin=new(0,5,0,0)});
// The balance is the sum of Remaining over this customer's receivables. N0 shows it as a whole
// number with group separators, e.g. 1270 as 1,270 in an English culture.
var balance=ReceivableBalance(row.Customer.Id);if(balance>0)content.Children.Add(new TextBlock{Text="⚠ "+L("TESZT tartozás: ","Nợ thử: ")+balance.ToString("N0")+" Ft",Foreground=PosDesign.Brush("#F3C96B"),FontWeight=FontWeights.Bold,Margin=new(0,6,0,0)});
// Rows are buttons rather than selectable items, so opening one goes through CanLeave and Fill
// instead of list selection.
var button=new Button{Content=content,HorizontalContentAlignment=HorizontalAlignment.Stretch,Margin=new(0,3,0,3),Padding=new(12),Background=PosDesign.Brush("#293747")};button.Click+=(_,_)=>{if(CanLeave())Fill(row.Customer);};list.Items.Add(button);
// A conflicted row gets a second button. After both the unsaved-edit prompt and the discard
// prompt, it sends RESET to replace the pending POS changes with the central copy, then loads that
// copy into the form. The whole control is disabled while this runs, and a thrown error code
// becomes a status message.
if(row.SyncError=="CUSTOMER_REMOTE_CONFLICT"){var accept=new Button{Content=L("Central-verzió átvétele","Dùng bản trên Central"),Foreground=PosDesign.Brush("#F3C96B"),Margin=new(10,0,10,5)};accept.Click+=async(_,_)=>{if(busy||central is null||scope is null||!CanLeave()||MessageBox.Show(Window.GetWindow(this),L("Elveti a POS-on várakozó módosításokat, és átveszi a Central adatait?","Hủy các sửa đổi đang chờ của khách hàng này trên POS và dùng bản trên Central?"),L("Ütközés feloldása","Xử lý xung đột"),MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes)return;busy=true;IsEnabled=false;try{var result=await central.CustomersAsync(scope,"RESET",row.Customer);items=result.Items;Fill(items.Single(x=>x.Customer.Id==row.Customer.Id).Customer);Render();}catch(Exception ex){status.Text=Error(ex.Message);}finally{busy=false;IsEnabled=true;}};list.Items.Add(accept);}}}
/// <summary>
/// Loads customers first, then the invoice state. If the customer call fails, the invoice call is
/// skipped and the receivables keep their previous values.
/// </summary>
private async Task Reload(){if(central is null||scope is null)return;try{ApplyRemote((await central.CustomersAsync(scope,"LIST",null)).Items);var invoice=await central.InvoiceTestsAsync(scope,"LIST");ApplyInvoiceState(invoice);}catch(Exception error){status.Text=Error(error.Message);}}
/// <summary>
/// Normalizes and validates before touching the catalogue, and treats Validate's exception message
/// as an error code for Error. On success the form is refilled from the returned record with the
/// same Id, so it shows the stored version and is clean again. Single throws if that record is
/// missing, which lands in the error path.
/// </summary>
private async Task Save(){if(busy||central is null||scope is null||original?.IsDeleted==true)return;PosCustomer value;try{value=Read().Normalize();value.Validate();}catch(Exception error){status.Text=Error(error.Message);return;}busy=true;IsEnabled=false;save.IsEnabled=false;try{items=(await central.CustomersAsync(scope,"SAVE",value)).Items;Fill(items.Single(x=>x.Customer.Id==value.Id).Customer);Render();SavedLocally?.Invoke(items);
// The finally block re-enables the control and reruns CompanyChanged, because Fill ran while busy
// and left the tax field and lookup button disabled.
status.Text=L("POS-on mentve. Internet esetén automatikusan szinkronizálódik.","Đã lưu trên POS. Có mạng sẽ tự đồng bộ với Central.");}catch(Exception error){status.Text=Error(error.Message);}finally{busy=false;IsEnabled=true;save.IsEnabled=true;CompanyChanged();}}
/// <summary>
/// Sends the trimmed tax number and copies the returned name, address and tax number into the form.
/// The company flag, phone, email and friendly name are left as typed, and nothing is stored until
/// Save.
/// </summary>
private async Task Lookup(){if(busy||central is null||scope is null)return;busy=true;IsEnabled=lookup.IsEnabled=save.IsEnabled=false;try{var taxpayer=await central.CustomerTaxAsync(scope,tax.Text.Trim());name.Text=taxpayer.Name;postal.Text=taxpayer.PostalCode;city.Text=taxpayer.City;street.Text=taxpayer.Street;house.Text=taxpayer.HouseNumber;extra.Text=taxpayer.AddressExtra;tax.Text=taxpayer.TaxNumber;status.Text=L("Ellenőrizze az adatokat, majd mentse.","Kiểm tra thông tin tra được rồi bấm Lưu.");}catch(Exception error){status.Text=Error(error.Message);}finally{busy=false;IsEnabled=save.IsEnabled=true;CompanyChanged();}}
/// <summary>
/// Maps known error codes to localized messages. Any other text, including unexpected exception
/// messages, gets the generic failure message.
/// </summary>
internal static string Error(string code)=>code switch{"CUSTOMER_DELETED"=>L("Az ügyfél törölve lett; nem állítható vissza felülírással.","Khách hàng đã xóa; tải lại danh sách."),"CUSTOMER_REQUIRED_FIELDS"=>L("Töltse ki a név és cím kötelező mezőit.","Điền tên, mã bưu điện, thành phố, tên đường và số nhà."),"CUSTOMER_TAX_FORMAT"=>L("Magyar adószám: 12345678-1-12.","Mã số thuế Hungary: 12345678-1-12."),"CUSTOMER_EMAIL_INVALID"=>L("Hibás email cím.","Địa chỉ email chưa hợp lệ."),"TAX_LOOKUP_NOT_CONFIGURED"=>L("A Számla Agent kapcsolat még nincs beállítva. Az adatokat kézzel is mentheti.","Central chưa cấu hình Számla Agent. Bạn vẫn có thể nhập và lưu thông tin thủ công."),"TAXPAYER_NOT_VALID"=>L("Az adószám nem érvényes vagy nem található.","Mã số thuế không hợp lệ hoặc chưa tìm thấy."),"CUSTOMER_LOCAL_CONFLICT"=>L("Az ügyfél megváltozott. Töltse újra.","Thông tin đã thay đổi. Tải lại trước khi sửa."),_=>L("A művelet nem sikerült. Az adatok megmaradtak; ellenőrizze a Central / Számla Agent kapcsolatot.","Thao tác chưa thành công. Dữ liệu được giữ nguyên; kiểm tra kết nối Central / Számla Agent.")};
/// <summary>
/// Self-check that drives the panel with a synthetic company and a pending offline copy, and
/// reports each named condition to check. It covers form round-trips, the private-customer tax
/// rule, dirty detection, blank-area resets and the cases that block them, and ApplyRemote keeping
/// unsaved edits. It ends by reloading the synthetic record and list, so the panel is left showing
/// test data.
/// </summary>
internal void PreviewProof(Action<string,bool> check){var c=new PosCustomer(Guid.NewGuid(),1,"Synthetic Invoice Company Kft.",true,"1031","Budapest","Test utca","7.","2. emelet","13421739-2-41","+36 1 555 0100","test@example.invalid");ApplyRemote(new[]{new PosCustomerLocal(c,false),new PosCustomerLocal(c with{Id=Guid.NewGuid(),Name="Customer pending offline"},true)});Fill(c);check("customer form includes name, company, split address, optional contact",Read()==c&&tax.IsEnabled);company.IsChecked=false;check("private customer does not require tax number",!tax.IsEnabled&&Read().Normalize().TaxNumber=="");company.IsChecked=true;friendlyName.Text="Anh Nam";check("friendly customer name edits separately from legal company name",Read().FriendlyName=="Anh Nam"&&Read().Name==c.Name&&Dirty());friendlyName.Clear();name.Text=c.Name+"1";check("customer edit detected",Dirty());name.Text=c.Name;check("customer restored value is not a dirty draft",!Dirty());check("customer fields and saved customer buttons are not blank areas",!IsBlankArea(name)&&!IsBlankArea((Button)list.Items[0]!));check("customer page spacing is a blank area",IsBlankArea((Grid)Content));check("blank area clears selected customer into a new empty profile",ResetSelectedCustomer()&&Read().Version==0&&Read().Id!=c.Id&&Read().Name==""&&Read().PostalCode==""&&Read().City==""&&Read().Street==""&&Read().HouseNumber==""&&Read().AddressExtra==""&&Read().TaxNumber==""&&Read().Phone==""&&Read().Email==""&&!Read().IsCompany);name.Text="New customer draft";check("blank area does not discard a new customer draft",!ResetSelectedCustomer()&&name.Text=="New customer draft");Fill(c);busy=true;check("blank area cannot clear customer during save",!ResetSelectedCustomer()&&Read()==c);busy=false;ApplyRemote(new[]{new PosCustomerLocal(c with{Version=2,City="Szeged"},false)});check("clean customer receives fresh Central metadata",city.Text=="Szeged");city.Text="Local draft";ApplyRemote(new[]{new PosCustomerLocal(c with{Version=3,City="Other POS"},false)});check("background customer refresh preserves unsaved edits",city.Text=="Local draft");Fill(c);ApplyRemote(new[]{new PosCustomerLocal(c,false),new PosCustomerLocal(c with{Id=Guid.NewGuid(),Name="Customer pending offline"},true)});}
/// <summary>
/// receivableMode starts as TEST_ONLY, so test labels show until ApplyInvoiceState supplies the
/// real mode. InvoiceStateChanged passes on the state returned by a payment confirmation.
/// </summary>
string receivableMode="TEST_ONLY";InvoiceReceivable[]receivables=[];internal event Action<InvoiceTestLocalResult>? InvoiceStateChanged;
/// <summary>
/// The mode is set before the receivables are applied, so the rebuilt cards use the new labels.
/// </summary>
internal void ApplyInvoiceState(InvoiceTestLocalResult state){receivableMode=state.Config.Mode;ApplyReceivables(state.Receivables);}
/// <summary>
/// The list is re-rendered too, because balances decide whether deleted customers stay visible and
/// which rows show a debt warning. ReceivableBalance returns 0 for a customer with no receivables.
/// </summary>
internal void ApplyReceivables(InvoiceReceivable[]rows){receivables=rows;Render();RefreshReceivables();}decimal ReceivableBalance(Guid customer)=>receivables.Where(x=>x.CustomerId==customer).Sum(x=>x.Remaining);
/// <summary>
/// receivableDetails sits at the top of the form and is rebuilt for the record in original. Fill
/// sets the delete button's visibility.
/// </summary>
readonly StackPanel receivableDetails=new(){Margin=new(0,16,0,0)};readonly Button deleteCustomer=new(){Content=L("ÜGYFÉL TÖRLÉSE","XÓA KHÁCH HÀNG"),Height=42,Margin=new(8,0,8,0),Foreground=PosDesign.Brush("#FF9AA9")};void RefreshReceivables()
{
    // The panel is cleared first, so a customer without receivables shows nothing.
    receivableDetails.Children.Clear();if(original is null)return;
    // Unpaid invoices come first, newest first within each group. For example, an unpaid invoice
    // from last week is listed above a paid one from today.
    var rows=receivables.Where(x=>x.CustomerId==original.Id).OrderByDescending(x=>x.Remaining>0).ThenByDescending(x=>x.CreatedAtUtc).ToArray();
    if(rows.Length==0)return;
    receivableDetails.Children.Add(new TextBlock{Text=receivableMode=="LIVE"?L("TARTOZÁSOK","CÔNG NỢ"):L("TESZT TARTOZÁSOK","CÔNG NỢ THỬ"),FontSize=17,FontWeight=FontWeights.Bold});
    // Outside LIVE mode, a note states that nothing is booked for real.
    if(receivableMode!="LIVE")receivableDetails.Children.Add(new TextBlock{Text=L("Csak teszt · nincs valódi banki vagy árbevételi könyvelés.","Chỉ mô phỏng · không ghi thu ngân hàng hay doanh số thật."),TextWrapping=TextWrapping.Wrap,Foreground=PosDesign.Brush("#F3C96B"),Margin=new(0,5,0,10)});
    foreach(var row in rows)
    {
        var box=new StackPanel{Margin=new(0,0,0,12)};box.Children.Add(new TextBlock{Text=row.InvoiceNumber+" · "+row.Total.ToString("N0")+" Ft",FontWeight=FontWeights.Bold});
        // The creation time is shown in Budapest local time. A missing due date adds nothing after
        // its label, because concatenating null gives an empty string.
        box.Children.Add(new TextBlock{Text=L("Létrehozva: ","Tạo lúc: ")+TimeZoneInfo.ConvertTimeBySystemTimeZoneId(row.CreatedAtUtc,"Europe/Budapest").ToString("dd/MM/yyyy HH:mm:ss")+" · "+L("Határidő: ","Hạn: ")+row.DueOn?.ToString("dd/MM/yyyy"),TextWrapping=TextWrapping.Wrap,Margin=new(0,4,0,4)});
        // A paid row shows the paid date from the attached payment request, or nothing if no
        // payment is attached.
        box.Children.Add(new TextBlock{Text=row.Remaining>0?L("Még fizetendő: ","Còn nợ: ")+row.Remaining.ToString("N0")+" Ft":L("Fizetve: ","Đã thanh toán: ")+row.Payment?.Request.PaidOn.ToString("dd/MM/yyyy"),Foreground=PosDesign.Brush(row.Remaining>0?"#F3C96B":"#89D9A8")});
        // In LIVE mode only, a payment whose provider state is not SYNCED gets a note. REVIEW or
        // UNKNOWN asks for a manual check, and any other state says the update is in progress.
        if(receivableMode=="LIVE"&&row.Payment?.ProviderState is var live&&live is not null&&live!="SYNCED")box.Children.Add(new TextBlock{Text=live is "REVIEW"or"UNKNOWN"?L("A banki fizetés rögzítve; a Számlázz.hu állapotát ellenőrizni kell.","Đã ghi nhận ngân hàng; cần kiểm tra trạng thái thanh toán trên Számlázz.hu."):L("Banki fizetés rögzítve · Számlázz.hu frissítése folyamatban.","Đã ghi nhận ngân hàng · đang cập nhật Számlázz.hu."),TextWrapping=TextWrapping.Wrap,Foreground=PosDesign.Brush("#F59E0B"),Margin=new(0,5,0,5)});
        if(row.Remaining>0)
        {
            // The picker defaults to today and offers only days from the invoice's creation day in
            // Budapest up to today.
            var day=new DatePicker{SelectedDate=DateTime.Today,DisplayDateStart=TimeZoneInfo.ConvertTimeBySystemTimeZoneId(row.CreatedAtUtc,"Europe/Budapest").Date,DisplayDateEnd=DateTime.Today,Margin=new(0,8,0,4),ToolTip=L("Banki jóváírás napja","Ngày nhận tiền trong ngân hàng")};
            // Confirmation is possible only for receivables in the READY state.
            box.Children.Add(day);var button=new Button{Content=receivableMode=="LIVE"?L("FIZETÉS MEGERŐSÍTÉSE","XÁC NHẬN ĐÃ THANH TOÁN"):L("FIZETÉS MEGERŐSÍTÉSE · TESZT","XÁC NHẬN ĐÃ THANH TOÁN · THỬ"),MinHeight=40,IsEnabled=row.State=="READY"};
            button.Click+=async(_,_)=>await ConfirmPayment(row,day);box.Children.Add(button);
        }
        receivableDetails.Children.Add(Card(box));
    }
}
/// <summary>
/// Holds pending payment confirmations, keyed by invoice operation. An entry is created on the
/// first attempt and reused until a confirmation succeeds, so a retry after a failure sends the
/// same request Id, amount and date even if the picker was changed.
/// </summary>
Dictionary<Guid,InvoicePaymentConfirmation>paymentIntents=new();
async Task ConfirmPayment(InvoiceReceivable row,DatePicker day){
    // Does nothing while busy, without a catalogue, or when no date is picked.
    if(busy||central is null||scope is null||day.SelectedDate is not DateTime date)return;
    if(MessageBox.Show(Window.GetWindow(this),receivableMode=="LIVE"?L("Ellenőrizte a bankszámlán a teljes összeg beérkezését?","Bạn đã đối chiếu tài khoản ngân hàng và nhận đủ tiền cho hóa đơn này?"):L("Megerősíti a teljes összeg banki beérkezését? Ez csak teszt nyilvántartás.","Bạn đã đối chiếu ngân hàng và xác nhận nhận đủ tiền cho hóa đơn này? Đây là công nợ thử."),row.InvoiceNumber,MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
    // The request records the full remaining amount, the picked date and the current account's
    // full name.
    if(!paymentIntents.TryGetValue(row.InvoiceOperation,out var request)){request=new(Guid.NewGuid(),row.InvoiceOperation,row.Remaining,DateOnly.FromDateTime(date),PosAccount.Current.FullName);paymentIntents.Add(row.InvoiceOperation,request);}
    // On success, the returned state replaces the receivables and mode, is forwarded to listeners,
    // and the stored intent is dropped. Any failure keeps the intent, so the next attempt resends
    // the same request.
    busy=true;IsEnabled=false;try{var fresh=await central.InvoiceTestsAsync(scope,"CONFIRM_PAYMENT",null,null,default,false,null,request);ApplyInvoiceState(fresh);InvoiceStateChanged?.Invoke(fresh);paymentIntents.Remove(row.InvoiceOperation);status.Text=receivableMode=="LIVE"?L("Banki fizetés rögzítve.","Đã xác nhận nhận tiền chuyển khoản."):L("Teszt fizetés rögzítve.","Đã xác nhận thanh toán thử.");}catch{status.Text=L("Frissítse a tartozásokat. Ugyanaz a megerősítés ismételhető új könyvelés nélkül.","Chưa xác nhận được kết quả. Làm mới công nợ; gửi lại sẽ giữ cùng mã xác nhận.");}finally{busy=false;IsEnabled=true;}}
/// <summary>
/// Loads one synthetic company with a single unpaid READY receivable of 1,270 for layout
/// inspection. It replaces items and receivables and does not restore them.
/// </summary>
internal void DebtLayoutProof(){var c=new PosCustomer(Guid.NewGuid(),1,"ABC Kft.",true,"1031","Budapest","Teszt utca","7.","","13421739-2-41","","synthetic@example.invalid"){FriendlyName="Anh Nam – quán phở"};items=[new(c,false)];Fill(c);ApplyReceivables([new(Guid.NewGuid(),c.Id,c.Name,"TEST-CREDIT-1",DateTimeOffset.UtcNow,DateOnly.FromDateTime(DateTime.Today.AddDays(7)),1_270,1_270,"READY",null)]);}
/// <summary>
/// Checks that a 1,270 unpaid balance shows in the list and the details, that a deleted customer
/// stays listed while it owes money, and that setting Remaining to 0 removes it from the list while
/// the receivable itself is kept. Afterwards it restores items, clears receivables and resets the
/// form.
/// </summary>
internal void ReceivableUiProof(Action<string,bool> check){var oldItems=items;var c=new PosCustomer(Guid.NewGuid(),1,"SYNTHETIC CREDIT BUYER",false,"1031","Budapest","Test","1","","","","");items=[new(c,false)];Fill(c);var unpaid=new InvoiceReceivable(Guid.NewGuid(),c.Id,c.Name,"TEST-CREDIT",DateTimeOffset.UtcNow,DateOnly.FromDateTime(DateTime.Today.AddDays(7)),1_270,1_270,"READY",null);ApplyReceivables([unpaid]);check("unpaid transfer displays customer warning and per invoice details",ReceivableBalance(c.Id)==1_270&&list.Items.Count==1&&receivableDetails.Children.Count>0);items=[new(c with{IsDeleted=true},false)];Render();check("deleting customer never hides outstanding debt",list.Items.Count==1&&ReceivableBalance(c.Id)>0);ApplyReceivables([unpaid with{Remaining=0}]);check("fully paid deleted customer leaves active list while invoice history remains",list.Items.Count==0&&receivables.Length==1);items=oldItems;receivables=[];Fill(New());Render();}
/// <summary>
/// Soft delete: after confirmation, saves the loaded record with IsDeleted set, and only for saved,
/// live records. The form then resets to an empty new customer, and the deleted record stays in the
/// list while it still has a balance.
/// </summary>
private async Task DeleteSelectedCustomer(){if (busy||central is null||scope is null||original is not {Version:>0,IsDeleted:false}) return; if (MessageBox.Show(Window.GetWindow(this),L("Törli az ügyfelet a választható listából? A számlák és tartozások megmaradnak.","Xóa khách khỏi danh sách chọn? Hóa đơn và công nợ vẫn được giữ lại."),original.Name,MessageBoxButton.YesNo,MessageBoxImage.Warning)!=MessageBoxResult.Yes) return; busy=true; IsEnabled=false; try{ var result=await central.CustomersAsync(scope,"SAVE",original with{IsDeleted=true}); items=result.Items; Fill(New()); Render(); SavedLocally?.Invoke(items); status.Text=L("Törlés mentve · szinkronizálásra vár.","Đã lưu yêu cầu xóa · chờ đồng bộ.");}catch(Exception ex){status.Text=Error(ex.Message);}finally{busy=false;IsEnabled=true;}}
}
