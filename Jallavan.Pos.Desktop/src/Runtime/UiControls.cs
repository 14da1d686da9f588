/*
 * Holds three small helpers for the POS screens. One control draws text in at most two lines with
 * an ellipsis, and a resolver turns a connection state into a label, a hex colour and an
 * accessibility description. UiLocalization looks up Hungarian or Vietnamese texts by key and
 * notifies bindings when the language changes, so every text bound to its indexer updates at once.
 */
using System.ComponentModel;
using System.Windows;using System.Windows.Controls;using System.Windows.Media;
namespace Jallavan.Pos.Desktop.Runtime;
/// <summary>
/// Text is registered with AffectsMeasure and AffectsRender, so setting it causes a new layout pass
/// and a redraw.
/// </summary>
public sealed class TwoLineEllipsisText:Control{public static readonly DependencyProperty TextProperty=DependencyProperty.Register(nameof(Text),typeof(string),typeof(TwoLineEllipsisText),new FrameworkPropertyMetadata(string.Empty,FrameworkPropertyMetadataOptions.AffectsMeasure|FrameworkPropertyMetadataOptions.AffectsRender));
 public string Text{get=>(string)GetValue(TextProperty);set=>SetValue(TextProperty,value);}
 /// <summary>
 /// Nothing is drawn when the control has no size yet or the text is empty. MaxTextHeight is capped
 /// at 32 with a line height of 15. Two lines take 30 and fit, but a third would need 45, so longer
 /// text is cut at the last character that fits and an ellipsis is added. The width is the
 /// control's own ActualWidth, and the text is drawn from the top-left corner.
 /// </summary>
 protected override void OnRender(DrawingContext drawingContext){base.OnRender(drawingContext);if(ActualWidth<=0||ActualHeight<=0||string.IsNullOrEmpty(Text))return;var formatted=new FormattedText(Text,System.Globalization.CultureInfo.CurrentUICulture,FlowDirection,new Typeface(FontFamily,FontStyle,FontWeight,FontStretch),FontSize,Foreground,VisualTreeHelper.GetDpi(this).PixelsPerDip){MaxTextWidth=ActualWidth,MaxTextHeight=Math.Min(ActualHeight,32),LineHeight=15,Trimming=TextTrimming.CharacterEllipsis};drawingContext.DrawText(formatted,new Point(0,0));}
}
/// <summary>
/// Color is a hex string like "#168A55" for the view to convert. AccessibleDescription gives an
/// English text beside the short label shown on screen.
/// </summary>
public sealed record ConnectionPresentation(string Text,string Color,string AccessibleDescription);
/// <summary>
/// States that are waiting (pending or offline) share the amber colour, and states that need action
/// share red. Any state not listed, such as plain offline, falls to the last arm and shows
/// "Offline" in amber.
/// </summary>
public static class ConnectionPresentationResolver{public static ConnectionPresentation Resolve(PosConnectionState state)=>state switch{PosConnectionState.OnlineSynchronized=>new("Online","#168A55","Online, synchronized"),PosConnectionState.OnlinePending=>new("Online","#E69217","Online, synchronization pending"),PosConnectionState.OnlineSynchronizing=>new("Szinkronizálás","#1976C9","Online, synchronizing"),PosConnectionState.OfflinePending=>new("Offline · helyi mentés","#E69217","Offline, locally committed items pending"),PosConnectionState.AuthenticationRequired=>new("Hitelesítés szükséges","#C33D32","Central authentication required"),PosConnectionState.Conflict=>new("Beavatkozás szükséges","#C33D32","Synchronization conflict requires attention"),PosConnectionState.StorageUnavailable=>new("Helyi tárhelyhiba","#C33D32","Local durable storage unavailable"),PosConnectionState.UpdateRequired=>new("Frissítés szükséges","#C33D32","Protocol update required"),_=>new("Offline","#E69217","Offline")};}
/// <summary>
/// Each key maps to a pair of Hungarian and Vietnamese texts. Ordinal comparison makes lookups
/// case-sensitive, so "cart" does not match "Cart".
/// </summary>
public sealed class UiLocalization:INotifyPropertyChanged{private UiLanguage _language;private static readonly IReadOnlyDictionary<string,(string Hu,string Vi)> Texts=new Dictionary<string,(string,string)>(StringComparer.Ordinal){["Cart"]=("KOSÁR TARTALMA","GIỎ HÀNG"),["EmptyCart"]=("A kosár üres","Giỏ hàng trống"),["SearchHint"]=("Vonalkód beolvasása vagy termék keresése","Quét mã vạch hoặc tìm sản phẩm"),["All"]=("MIND","TẤT CẢ"),["Subtotal"]=("Részösszeg","Tạm tính"),["Discount"]=("Kedvezmény","Giảm giá"),["Drs"]=("DRS","DRS"),["AfterDiscount"]=("Kedvezmény után","Sau giảm giá"),["Rounding"]=("Kerekítés","Làm tròn"),["Total"]=("Összesen","TỔNG CỘNG"),["Pending"]=("BEÍRT ÖSSZEG","SỐ TIỀN NHẬP"),["Pay"]=("FIZETÉS","THANH TOÁN"),["Quick"]=("GYORS MŰVELETEK","THAO TÁC NHANH"),["Webshop"]=("WEBSHOP","WEBSHOP"),["Reorder"]=("BESZERZÉS","NHẬP HÀNG"),["Sales"]=("ELADÁSOK","ĐÃ BÁN"),["Held"]=("FÉLRETETT KOSARAK","GIỎ ĐÃ GIỮ"),["Hold"]=("KOSÁR FÉLRETÉTELE","GIỮ GIỎ HÀNG"),["Menu"]=("MENÜ","MENU"),["Back"]=("VISSZA A PÉNZTÁRHOZ","VỀ QUẦY THU NGÂN"),["Products"]=("TERMÉKEK","SẢN PHẨM"),["Receipts"]=("BLOKKOK","HÓA ĐƠN"),["Settings"]=("BEÁLLÍTÁSOK","CÀI ĐẶT"),["ProductManagement"]=("Termékkezelés","Quản lý sản phẩm"),["ProductInfo"]=("TERMÉKINFORMÁCIÓ","THÔNG TIN SẢN PHẨM"),["Basic"]=("Alapadatok","Thông tin cơ bản"),["Name"]=("Terméknév","Tên sản phẩm"),["Barcode"]=("Vonalkód","Mã vạch"),["Category"]=("Kategória","Danh mục"),["PriceStock"]=("Ár és készlet","Giá và tồn kho"),["GrossPrice"]=("Bruttó eladási ár","Giá bán brutto"),["Vat"]=("ÁFA","VAT"),["Inventory"]=("Készletkezelés","Quản lý tồn kho"),["Advisory"]=("Követett — figyelmeztetéssel","Theo dõi — cảnh báo"),["Cancel"]=("MÉGSE","HỦY"),["Save"]=("MENTÉS","LƯU"),["ReceiptPreview"]=("ÁTVÉTELI ELŐNÉZET","XEM TRƯỚC HÓA ĐƠN"),["Due"]=("FIZETENDŐ","CẦN THANH TOÁN"),["Cash"]=("KÉSZPÉNZ","TIỀN MẶT"),["Card"]=("BANKKÁRTYA","THẺ NGÂN HÀNG"),["AddItem"]=("TÉTEL HOZZÁADÁSA","THÊM MỤC"),["LineDiscount"]=("KEDVEZMÉNY","GIẢM GIÁ"),["Note"]=("MEGJEGYZÉS","GHI CHÚ"),["ClearCart"]=("KOSÁR ÜRÍTÉSE","XÓA GIỎ HÀNG"),["SoftDrinks"]=("ÜDÍTŐ [U]","NƯỚC GIẢI KHÁT [U]"),["Sweets"]=("ÉDESSÉG [E]","BÁNH KẸO [E]"),["Food"]=("ÉLELMISZER [F]","THỰC PHẨM [F]"),["Perfumery"]=("ILLATSZER [I]","HÓA MỸ PHẨM [I]"),["Coffee"]=("KÁVÉ [K]","CÀ PHÊ [K]"),["SoftDrinksName"]=("ÜDÍTŐ","NƯỚC GIẢI KHÁT"),["SweetsName"]=("ÉDESSÉG","BÁNH KẸO"),["FoodName"]=("ÉLELMISZER","THỰC PHẨM"),["PerfumeryName"]=("ILLATSZER","HÓA MỸ PHẨM"),["CoffeeName"]=("KÁVÉ","CÀ PHÊ"),["Alcohol"]=("ALKOHOL","ĐỒ UỐNG CÓ CỒN"),["ProductColumn"]=("Termék","Sản phẩm"),["UnitPriceColumn"]=("Egységár","Đơn giá"),["AmountColumn"]=("Összeg","Thành tiền"),["Received"]=("KAPOTT ÖSSZEG","TIỀN KHÁCH ĐƯA"),["Change"]=("VISSZAJÁRÓ","TIỀN THỪA"),["Missing"]=("HIÁNYZIK","CÒN THIẾU"),["PaymentBack"]=("VISSZA","QUAY LẠI"),["CashPayment"]=("KÉSZPÉNZES FIZETÉS","THANH TOÁN TIỀN MẶT"),["CardPayment"]=("BANKKÁRTYÁS FIZETÉS","THANH TOÁN THẺ NGÂN HÀNG"),["FollowTerminal"]=("Kövesse a terminál utasításait.","Làm theo hướng dẫn trên thiết bị đầu cuối."),["HungarianReceipt"]=("A nyugta nyelve: Magyar (üzletbeállítás)","Ngôn ngữ hóa đơn: Tiếng Hungary (cấu hình cửa hàng)"),["Confirm"]=("FIZETÉS MEGERŐSÍTÉSE","XÁC NHẬN THANH TOÁN"),["RecentSales"]=("LEGUTÓBBI ELADÁSOK","BÁN HÀNG GẦN ĐÂY"),["DiscountSelectorTitle"]=("KEDVEZMÉNY","GIẢM GIÁ"),["DiscountRate"]=("KEDVEZMÉNY MÉRTÉKE","MỨC GIẢM GIÁ"),["NormalPrice"]=("Normál ár","Giá thường"),["Other"]=("EGYÉB","KHÁC"),["OtherDiscount"]=("EGYÉB KEDVEZMÉNY","GIẢM GIÁ KHÁC"),["Apply"]=("ALKALMAZ","ÁP DỤNG"),["AkcioPrice"]=("AKCIÓS ÁR","GIÁ KHUYẾN MÃI"),["ApplyAkcio"]=("AKCIÓ ALKALMAZÁSA","ÁP DỤNG GIÁ KHUYẾN MÃI"),["AkcioActive"]=("AKCIÓ AKTÍV","GIÁ KHUYẾN MÃI ĐANG ÁP DỤNG"),["AkcioActiveHint"]=("Az AKCIÓ aktív. Százalékos kedvezményhez előbb törölje.","Giá khuyến mãi đang áp dụng. Hãy xóa trước khi giảm theo %."),["RemoveAkcio"]=("AKCIÓ TÖRLÉSE","XÓA GIÁ KHUYẾN MÃI"),["RemoveDiscount"]=("KEDVEZMÉNY TÖRLÉSE","XÓA GIẢM GIÁ"),["WebOrders"]=("WEBSHOP RENDELÉSEK","ĐƠN WEBSHOP"),["Suggestions"]=("BESZERZÉSI JAVASLATOK","GỢI Ý NHẬP HÀNG"),["OfflineLocal"]=("OFFLINE · HELYI MŰKÖDÉS","OFFLINE · HOẠT ĐỘNG CỤC BỘ"),["OfflinePending"]=("HELYBEN RÖGZÍTVE · SZINKRONRA VÁR","ĐÃ LƯU CỤC BỘ · CHỜ ĐỒNG BỘ"),["CardOnlineRequired"]=("A bankkártyás fizetéshez online kapcsolat szükséges.","Thanh toán thẻ cần kết nối trực tuyến."),["SyncConflict"]=("SZINKRON ÜTKÖZÉS · VEZETŐI ELLENŐRZÉS SZÜKSÉGES","XUNG ĐỘT ĐỒNG BỘ · CẦN QUẢN LÝ KIỂM TRA"),["StorageFailure"]=("A helyi biztonságos mentés nem érhető el. Offline értékesítés nem indítható.","Không thể lưu cục bộ an toàn. Không thể bán hàng offline."),["OnlineRequired"]=("Ehhez a művelethez online kapcsolat szükséges.","Thao tác này cần kết nối trực tuyến.")};
 /// <summary>
 /// Setting the same language again does nothing. A change raises PropertyChanged with an empty
 /// name, which WPF treats as all properties changed, so the indexer and derived properties
 /// refresh.
 /// </summary>
 public UiLanguage Language{get=>_language;set{if(_language==value)return;_language=value;Changed(string.Empty);}}
 public bool IsVietnamese=>Language==UiLanguage.Vietnamese;
 /// <summary>
 /// Every language other than Vietnamese counts as Hungarian here, so the code is "HU" unless
 /// Vietnamese is chosen.
 /// </summary>
 public string LanguageCode=>IsVietnamese?"VI":"HU";
 public string LanguageFlag=>IsVietnamese?"🇻🇳":"🇭🇺";
 /// <summary>
 /// An unknown key returns itself, so a missing translation shows the raw key instead of failing.
 /// </summary>
 public string this[string key] => Texts.TryGetValue(key,out var value)?IsVietnamese?value.Vi:value.Hu:key;
 public event PropertyChangedEventHandler? PropertyChanged;
 /// <summary>
 /// CallerMemberName fills in the calling property's name when none is passed. Language passes an
 /// empty string on purpose.
 /// </summary>
 private void Changed([System.Runtime.CompilerServices.CallerMemberName] string? name=null)=>PropertyChanged?.Invoke(this,new(name));
}
