/*
 * Builds a sales dashboard from POS sale records and a product list. Each call to
 * OverviewCharts.Update clears the panel and rebuilds it as a caption, then an hourly revenue and
 * transaction card, then a row holding a category donut and a metrics panel, then a per-employee
 * revenue grid. All visible text is picked between two languages through UiLanguage.Choose.
 * HourChart and DonutChart keep the data they were constructed with and draw it in OnRender
 * through the shared Label helper, so a refresh needs a new Update call.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;
using System.Windows.Media;
namespace DorleNix;
public sealed class OverviewCharts:StackPanel {
 /// <summary>
 /// Clearing Children first makes repeated calls replace the dashboard instead of appending to it.
 /// When shared is true, the combined caption built above is then overwritten by the shorter
 /// shared-only text.
 /// </summary>
 public void Update(IReadOnlyList<SaleRecord> sales,IEnumerable<Product> products,bool shared=false){Children.Clear();Orientation=Orientation.Vertical;var note=new TextBlock{Text=(shared?UiLanguage.Choose("Szinkronizált bolti POS eladások · ","Đơn POS đã đồng bộ của cửa hàng · "):"")+UiLanguage.Choose("Az ezen a gépen tárolt POS eladások · DRS nélkül a termékdarabszámokban","Đơn POS lưu trên máy này · Số lượng sản phẩm không tính phí DRS"),Foreground=Brushes.DimGray,Margin=new Thickness(6)};if(shared)note.Text=UiLanguage.Choose("Szinkronizált bolti POS eladások · termékdarabszám DRS nélkül","Đơn POS đã đồng bộ của cửa hàng · Số lượng sản phẩm không tính phí DRS");Children.Add(note);
var hours=new HourChart(sales){Height=245,Margin=new Thickness(8)};Children.Add(Card(UiLanguage.Choose("ÓRÁNKÉNTI BEVÉTEL ÉS TRANZAKCIÓK","DOANH THU VÀ GIAO DỊCH THEO GIỜ"),hours));
var groups=OverviewAggregation.Categories(sales,products).ToList();var row=new Grid{Margin=new Thickness(0,12,0,12)};row.ColumnDefinitions.Add(new ColumnDefinition());row.ColumnDefinitions.Add(new ColumnDefinition());row.Children.Add(Card(UiLanguage.Choose("ELADOTT DARAB / CSOPORT","SỐ LƯỢNG BÁN THEO NHÓM"),new DonutChart(groups){Height=300}));
// Discounts are the undiscounted value of non-DRS lines minus what was charged for them. For
// example, a non-DRS line at 1000 × 2 and a 50 DRS line in a 1850 sale gives 2000 − (1850 − 50) =
// 200. Negative results show as 0, and the average basket is 0 when there are no sales, which
// avoids dividing by zero.
var sidePanel=new StackPanel();var discounts=sales.Sum(s=>s.Lines.Where(l=>!l.IsDrs).Sum(l=>l.OriginalPrice*l.Quantity))-sales.Sum(s=>s.Total-s.Lines.Where(l=>l.IsDrs).Sum(l=>l.Total));foreach(var text in new[]{UiLanguage.Choose("Átlagos kosár: ","Giá trị đơn trung bình: ")+(sales.Count>0?sales.Sum(x=>x.Total)/sales.Count:0m).ToString("N0")+" Ft",UiLanguage.Choose("Kedvezmények: ","Tổng giảm giá: ")+Math.Max(0,discounts).ToString("N0")+" Ft",UiLanguage.Choose("A csoportok a jelenlegi besorolást használják.","Nhóm hàng dùng phân loại hiện tại.")})sidePanel.Children.Add(new TextBlock{Foreground=Brushes.Black,Text=text,FontSize=17,Margin=new Thickness(8),TextWrapping=TextWrapping.Wrap});var mutators=Card(UiLanguage.Choose("MUTATÓK","CHỈ SỐ"),sidePanel);Grid.SetColumn(mutators,1);row.Children.Add(mutators);Children.Add(row);
// Rows group by the id and name pair, so one id under two names gives two rows. Cash and Card
// match exact payment-method strings, so any other method counts only toward Total.
var employees=sales.GroupBy(s=>(s.EmployeeId,s.EmployeeName)).Select(g=>new{Employee=g.Key.EmployeeName,Orders=g.Count(),Total=g.Sum(s=>s.Total),Cash=g.Where(s=>s.PaymentMethod=="Készpénz").Sum(s=>s.Total),Card=g.Where(s=>s.PaymentMethod=="Bankkártya").Sum(s=>s.Total)}).OrderByDescending(x=>x.Total).ToList();
// Each binding path must match a property name of the anonymous row type. Numeric columns are
// formatted with N0, and the Employee column is left unformatted.
var d=new DataGrid{Foreground=Brushes.Black,AutoGenerateColumns=false,IsReadOnly=true,CanUserAddRows=false,ItemsSource=employees,MinHeight=100,MaxHeight=250};foreach(var c in new[]{("Employee","Eladó","Nhân viên"),("Orders","Blokkok","Số đơn"),("Total","Bevétel (Ft)","Doanh thu (Ft)"),("Cash","Készpénz (Ft)","Tiền mặt (Ft)"),("Card","Kártya (Ft)","Thẻ (Ft)")})d.Columns.Add(new DataGridTextColumn{Header=UiLanguage.Choose(c.Item2,c.Item3),Binding=new Binding(c.Item1){StringFormat=c.Item1=="Employee"?null:"{0:N0}"},Width=new DataGridLength(1,DataGridLengthUnitType.Star)});
Children.Add(Card(UiLanguage.Choose("BEVÉTEL ELADÓNKÉNT","DOANH THU THEO NHÂN VIÊN"),d));}
static Border Card(string title,UIElement body){var p=new StackPanel();p.Children.Add(new TextBlock{Foreground=Brushes.Black,Text=title,FontWeight=FontWeights.Bold,FontSize=16,Margin=new Thickness(8)});p.Children.Add(body);return new Border{Background=Brushes.White,CornerRadius=new CornerRadius(10),Padding=new Thickness(10),Margin=new Thickness(4),Child=p};}
}
/// <summary>
/// Text is measured with the element's current DPI, and it defaults to dim gray at size 11.
/// </summary>
public abstract class ChartSurface:FrameworkElement {protected void Label(DrawingContext dc,string text,double x,double y,Brush?color=null,double size=11)=>dc.DrawText(new FormattedText(text,System.Globalization.CultureInfo.CurrentCulture,FlowDirection.LeftToRight,new Typeface("Segoe UI"),size,color??Brushes.DimGray,VisualTreeHelper.GetDpi(this).PixelsPerDip),new Point(x,y));}
public sealed class HourChart(IReadOnlyList<SaleRecord> sales):ChartSurface {
/// <summary>
/// The plot area leaves room for revenue labels on the left and order labels at 52+w. Both maxima
/// are at least 1, so empty data never divides by zero. Five gridlines mark quarters, so a
/// maxOrders of 6 is labelled 0, 1.5, 3, 4.5 and 6.
/// </summary>
protected override void OnRender(DrawingContext dc){base.OnRender(dc);double w=Math.Max(100,ActualWidth-90),h=ActualHeight-70;double maxSales=Math.Max(1,(double)(sales.GroupBy(s=>s.CreatedAt.Hour).Select(g=>g.Sum(s=>s.Total)).DefaultIfEmpty(0).Max()));int maxOrders=Math.Max(1,sales.GroupBy(s=>s.CreatedAt.Hour).Select(g=>g.Count()).DefaultIfEmpty(0).Max());Label(dc,UiLanguage.Choose("Türkiz: Ft (bal) · Rózsaszín: blokkok (jobb)","Xanh: Ft (trái) · Hồng: số đơn (phải)"),50,0);for(int i=0;i<=4;i++){double y=25+h-i*h/4;dc.DrawLine(new Pen(Brushes.LightGray,1),new Point(48,y),new Point(48+w,y));Label(dc,(maxSales*i/4).ToString("N0"),0,y-7);Label(dc,(maxOrders*i/4.0).ToString("0.#"),52+w,y-7);}
// Each hour gets a slot of w/24, holding two side-by-side bars that are each 34% of the slot.
for(int hour=0;hour<24;hour++){var list=sales.Where(s=>s.CreatedAt.Hour==hour).ToList();double x=50+hour*w/24,bw=w/24*.34,revenue=(double)list.Sum(s=>s.Total);
// The bar's top is the baseline 25+h minus its scaled height, so bars grow upward.
dc.DrawRectangle(Brushes.MediumTurquoise,null,new Rect(x,25+h-h*revenue/maxSales,bw,h*revenue/maxSales));
dc.DrawRectangle(Brushes.LightCoral,null,new Rect(x+bw,25+h-h*list.Count/maxOrders,bw,h*list.Count/maxOrders));if(hour%2==0)Label(dc,hour.ToString("00"),x,30+h);}}}
public sealed class DonutChart(List<(string Label,double Value)> groups):ChartSurface {
/// <summary>
/// Slices start at −90° (the top) and sweep in proportion to their value, so values 30 and 10 sweep
/// 270° and 90°. Colors cycle through the eight entries, and the radius is capped at 120.
/// </summary>
protected override void OnRender(DrawingContext dc){base.OnRender(dc);string[] colors={"#62B8AC","#CAA0CE","#AAC0E1","#DBBF85","#AABB65","#F1AC92","#A3B4CC","#81BCE0"};double total=groups.Sum(x=>x.Value);if(total<=0){Label(dc,UiLanguage.Choose("Nincs adat","Chưa có dữ liệu"),20,50);return;}double radius=Math.Min(ActualWidth*.24,120);var center=new Point(radius+8,ActualHeight/2);Point P(double a)=>new Point(center.X+radius*Math.Cos(a*Math.PI/180),center.Y+radius*Math.Sin(a*Math.PI/180));double start=-90;for(int i=0;i<groups.Count;i++){var item=groups[i];var sweep=item.Value/total*360;var br=(Brush)new BrushConverter().ConvertFromString(colors[i%colors.Length])!;
 // A slice covering the whole circle is drawn as an ellipse, since an arc whose start and end
 // points coincide would draw nothing. Only the first 12 groups get legend labels. The white inner
 // circle at 55% of the radius forms the hole that shows the total.
 if(sweep>=359.99)dc.DrawEllipse(br,null,center,radius,radius);else{var g=new StreamGeometry();using(var c=g.Open()){c.BeginFigure(center,true,true);c.LineTo(P(start),true,false);c.ArcTo(P(start+sweep),new Size(radius,radius),0,sweep>180,SweepDirection.Clockwise,true,false);}dc.DrawGeometry(br,new Pen(Brushes.White,1),g);}start+=sweep;if(i<12)Label(dc,$"{item.Label}: {item.Value:N0}",radius*2+24,15+i*22,br,12);}dc.DrawEllipse(Brushes.White,null,center,radius*.55,radius*.55);Label(dc,total.ToString("N0"),center.X-25,center.Y-8);}}
