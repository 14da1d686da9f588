/*
 * Rebuilds a four-row overview grid from scratch on each Update call, using the given sales and
 * products. The rows hold, in order, an hourly chart, the group distribution (a donut plus a
 * table), per-terminal revenue tiles and a per-employee table. AddPanel wraps each body in a
 * titled, bordered card and places it in its row. Styles come from FindResource, so the named
 * resources must be reachable from this grid, or the lookup throws.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Windows.Shapes;
namespace DorleNix;
/// <summary>
/// Clearing the children and row definitions first keeps repeated updates from stacking up old
/// panels.
/// </summary>
public sealed class OverviewCharts:Grid{private static readonly CultureInfo MoneyCulture=CultureInfo.GetCultureInfo("hu-HU");public void Update(IReadOnlyList<SaleRecord> sales,IEnumerable<Product> products,bool shared=false){Children.Clear();RowDefinitions.Clear();
RowDefinitions.Add(new(){Height=GridLength.Auto});
RowDefinitions.Add(new(){Height=GridLength.Auto});
RowDefinitions.Add(new(){Height=GridLength.Auto});
RowDefinitions.Add(new(){Height=GridLength.Auto});
AddPanel(0,"OverviewHourPanel","ÓRÁNKÉNTI BEVÉTEL ÉS TRANZAKCIÓK","DOANH THU VÀ GIAO DỊCH THEO GIỜ",new HourChart(sales){Compact=true,Height=180});
var groupData=OverviewGroupRevenue.Calculate(sales,products);
// Non-fee groups come first and fee groups last, each keeping its own order. Table dot colours are
// indexed by this combined order.
var groupRows=groupData.Where(g=>!g.Fee).Concat(groupData.Where(g=>g.Fee)).ToArray();
// The share percentages use the sum of all sale totals as their denominator, so 2 500 of 10 000
// shows as "25%". A zero total shows "0%" instead of dividing.
decimal saleTotal=sales.Sum(s=>s.Total);
string[] groupColors={"#62B8AC","#CAA0CE","#AAC0E1","#DBBF85","#AABB65","#F1AC92","#A3B4CC","#81BCE0"};var col=new StackPanel();var feeCol=new StackPanel();
// The grid has five columns: a 9 px colour dot, a star-sized name, then quantity, amount and
// share. Text cells therefore start at column 1. Each cell trims with an ellipsis and shows its
// full text as a tooltip. Heading rows use a smaller, muted font.
Grid Row(string name,string quantity,string amount,string share,Brush? color=null,bool heading=false){Grid g=new(){MinHeight=21};foreach(var width in new GridLength[]{new(9),new(1,GridUnitType.Star),new(38),new(108),new(44)})g.ColumnDefinitions.Add(new(){Width=width});if(color!=null)g.Children.Add(new Ellipse{Width=6,Height=6,Fill=color,VerticalAlignment=VerticalAlignment.Center});var cells=new[]{name,quantity,amount,share};for(int i=0;i<cells.Length;i++){TextBlock cell=new(){Text=cells[i],FontSize=heading?11:12,FontWeight=heading||i==2?FontWeights.SemiBold:FontWeights.Normal,Foreground=PosDesign.Brush(heading?"#ADBBCD":"#EEF3FA"),VerticalAlignment=VerticalAlignment.Center,TextAlignment=i==0?TextAlignment.Left:TextAlignment.Right,Margin=new(i==0?0:4,0,2,0),TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=cells[i]};Grid.SetColumn(cell,i+1);g.Children.Add(cell);}return g;}
// "0.######" keeps up to six decimals and drops trailing zeros, so 2.500 shows as "2.5". Revenue
// uses Hungarian grouping with no decimals.
for(int i=0;i<groupRows.Length;i++){var item=groupRows[i];string name=item.Name;string quantity=item.Quantity.ToString("0.######");string revenue=item.Revenue.ToString("N0",MoneyCulture)+" Ft";string share=saleTotal==0?"0%":(item.Revenue/saleTotal*100).ToString("0.#")+"%";var row=Row(name,quantity,revenue,share,PosDesign.Brush(groupColors[i%groupColors.Length]));
// Fee rows get a top border as a separator and go into a separate column. The "no data" text
// appears only when there are no groups at all.
if(item.Fee)feeCol.Children.Add(new Border{BorderBrush=PosDesign.Brush("#354355"),BorderThickness=new(0,1,0,0),Padding=new(0,3,0,0),Child=row});else col.Children.Add(row);}if(groupData.Length==0)col.Children.Add(new TextBlock{Text=UiLanguage.Choose("Nincs adat","Chưa có dữ liệu"),Foreground=PosDesign.Brush("#ADBBCD")});
// The middle row is star-sized, so the fee rows stay pinned below the ordinary groups under one
// shared heading.
var dataPanel=new Grid();dataPanel.RowDefinitions.Add(new(){Height=GridLength.Auto});dataPanel.RowDefinitions.Add(new());dataPanel.RowDefinitions.Add(new(){Height=GridLength.Auto});dataPanel.Children.Add(Row(UiLanguage.Choose("Csoport","Nhóm hàng"),UiLanguage.Choose("Db","SL"),UiLanguage.Choose("Bevétel (Ft)","Doanh thu (Ft)"),"%",heading:true));Grid.SetRow(col,1);dataPanel.Children.Add(col);Grid.SetRow(feeCol,2);dataPanel.Children.Add(feeCol);
Grid distribution=new();distribution.ColumnDefinitions.Add(new(){Width=new(180)});distribution.ColumnDefinitions.Add(new());
// The donut column tracks a quarter of the panel width, clamped to 110–220 px: 600 px wide gives
// 150, and 1000 px gives 220. It is reassigned only when the change exceeds 1 px.
distribution.SizeChanged+=(_,_)=>{double width=Math.Clamp(distribution.ActualWidth*.25,110,220);if(Math.Abs(distribution.ColumnDefinitions[0].Width.Value-width)>1)distribution.ColumnDefinitions[0].Width=new(width);};
// The donut gets only positive-revenue groups, with no legend and "Ft" as its centre text. Its
// height allows 21 px per group, clamped to 130–260, so 8 groups give 168. Terminal tiles group
// sales by display name in key order across three columns. Each tile shows its sale count and
// revenue, coloured by the first sale's terminal colour.
distribution.Children.Add(new DonutChart(groupRows.Where(g=>g.Revenue>0).Select(g=>(g.Name,(double)g.Revenue)).ToList(),false,"Ft"){Height=Math.Clamp(groupData.Length*21,130,260)});Grid.SetColumn(dataPanel,1);distribution.Children.Add(dataPanel);AddPanel(1,"OverviewGroupPanel","CSOPORTOK · DARAB / BEVÉTEL %","NHÓM HÀNG · SỐ LƯỢNG / DOANH THU %",distribution);var terminalPanel=new UniformGrid{Columns=3};foreach(var terminal in sales.GroupBy(s=>s.TerminalDisplay).OrderBy(g=>g.Key)){StackPanel panel=new();DockPanel title=new();TextBlock shift=new(){Text=terminal.Count()+UiLanguage.Choose(" blokk"," đơn"),FontSize=11,Foreground=PosDesign.Brush("#ADBBCD"),Margin=new(5,0,0,0)};DockPanel.SetDock(shift,Dock.Right);title.Children.Add(shift);title.Children.Add(new TextBlock{Text=terminal.Key,FontSize=12,TextTrimming=TextTrimming.CharacterEllipsis,ToolTip=terminal.Key,Foreground=terminal.First().TerminalColor});panel.Children.Add(title);decimal terminalRevenue=terminal.Sum(s=>s.Total);string revenueText=terminalRevenue.ToString("N0",MoneyCulture)+" Ft";panel.Children.Add(new TextBlock{Text=revenueText,ToolTip=revenueText,FontSize=15,FontWeight=FontWeights.SemiBold,Foreground=PosDesign.Brush("#EEF3FA"),TextTrimming=TextTrimming.CharacterEllipsis});terminalPanel.Children.Add(new Border{BorderBrush=terminal.First().TerminalColor,BorderThickness=new(3,0,0,0),Padding=new(6,0,3,0),Margin=new(0,0,6,0),Child=panel});}AddPanel(2,"OverviewPosPanel","BEVÉTEL POS-ONKÉNT","DOANH THU THEO POS",terminalPanel);
// Grouping by both id and name keeps same-named employees apart. Cash and card match exact
// payment-method strings. Sales with any other method count only toward Total. Rows are sorted by
// total, highest first.
var employeeRows=sales.GroupBy(s=>new{s.EmployeeId,s.EmployeeName}).Select(g=>new{Employee=g.Key.EmployeeName,Orders=g.Count(),Total=g.Sum(s=>s.Total),Cash=g.Where(s=>s.PaymentMethod=="Készpénz").Sum(s=>s.Total),Card=g.Where(s=>s.PaymentMethod=="Bankkártya").Sum(s=>s.Total)}).OrderByDescending(x=>x.Total).ToList();
DataGrid employeeTable=new(){Style=(Style)FindResource("OverviewTable"),ItemsSource=employeeRows,RowHeight=30,ColumnHeaderHeight=32,FontSize=12};
// Every column except Employee is centred and formatted with N0. Its tooltip binds to the raw
// property, so the tooltip shows the value without that format.
foreach((string Binding,string Hu,string Vi,double Width)column in new[]{("Employee","Eladó","Nhân viên",1.5),("Orders","Blokkok","Đơn",.7),("Total","Bevétel","Doanh thu",1.2),("Cash","Készpénz","Tiền mặt",1.15),("Card","Kártya","Thẻ",1.15)}){Style cell=new(typeof(TextBlock));cell.Setters.Add(new Setter(TextBlock.TextAlignmentProperty,column.Binding=="Employee"?TextAlignment.Left:TextAlignment.Center));cell.Setters.Add(new Setter(VerticalAlignmentProperty,VerticalAlignment.Center));cell.Setters.Add(new Setter(TextBlock.TextTrimmingProperty,TextTrimming.CharacterEllipsis));cell.Setters.Add(new Setter(ToolTipProperty,new System.Windows.Data.Binding(column.Binding)));if(column.Binding=="Total")cell.Setters.Add(new Setter(TextBlock.FontWeightProperty,FontWeights.SemiBold));employeeTable.Columns.Add(new DataGridTextColumn{Header=UiLanguage.Choose(column.Hu,column.Vi),Binding=new System.Windows.Data.Binding(column.Binding){StringFormat=column.Binding=="Employee"?null:"{0:N0}"},Width=new(column.Width,DataGridLengthUnitType.Star),ElementStyle=cell,HeaderStyle=(Style)FindResource("OverviewHeader"),CellStyle=(Style)FindResource("OverviewCell")});}
// A resource keyed by the ScrollBar type styles every scrollbar inside the table implicitly.
employeeTable.Resources[typeof(System.Windows.Controls.Primitives.ScrollBar)]=(Style)FindResource("OverviewScrollBar");
AddPanel(3,"OverviewStaffPanel","BEVÉTEL ELADÓNKÉNT","DOANH THU THEO NHÂN VIÊN",employeeTable);}
/// <summary>
/// The title row is auto-sized and the body takes the rest of the space. Row 3, the last card, gets
/// no bottom margin. The name is assigned to the Border, so it must be a valid element name.
/// </summary>
private void AddPanel(int row,string name,string hu,string vi,UIElement body){Grid panel=new();panel.RowDefinitions.Add(new(){Height=GridLength.Auto});panel.RowDefinitions.Add(new());panel.Children.Add(new TextBlock{Text=UiLanguage.Choose(hu,vi),FontSize=13,FontWeight=FontWeights.SemiBold,Margin=new(0,0,0,3),Foreground=PosDesign.Brush("#EEF3FA")});Grid.SetRow(body,1);panel.Children.Add(body);var border=new Border{Name=name,Background=PosDesign.Brush("#202C39"),BorderBrush=PosDesign.Brush("#354355"),BorderThickness=new(1),CornerRadius=new(10),Padding=new(6),Margin=new(0,0,0,row==3?0:6),Child=panel};Grid.SetRow(border,row);Children.Add(border);}
}
