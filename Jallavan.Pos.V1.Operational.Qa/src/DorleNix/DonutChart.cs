/*
 * Draws a donut chart of named values straight onto the drawing context, with one wedge per
 * positive value sized by its share of the total. Each wedge's ring is registered as a hover
 * region carrying a tooltip text, and the whole chart is redrawn on every render.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Media;
namespace DorleNix;
public sealed class DonutChart:ChartSurface{
private List<(string Name,double Value)> groups;
private bool showLegend;
private string centerLabel;
public DonutChart(List<(string Name,double Value)> groups,bool legend=true,string? centerText=null){this.groups=groups;showLegend=legend;centerLabel=centerText;}
/// <summary>
/// Wedges start at -90° (the top) and run clockwise, so values 30 and 10 give sweeps of 270° and
/// 90°. A sweep of about 360° is drawn as a full ellipse, because an arc that ends at its own start
/// point would draw nothing. Colours cycle by list index, so a skipped zero value still uses up a
/// colour. The hole is painted over the wedges last, and the hover regions exclude it.
/// </summary>
protected override void OnRender(DrawingContext dc){base.OnRender(dc);ResetHoverRegions();string[] colors={"#62B8AC","#CAA0CE","#AAC0E1","#DBBF85","#AABB65","#F1AC92","#A3B4CC","#81BCE0"};double total=groups.Sum(x=>x.Value);if(total<=0){Label(dc,UiLanguage.Choose("Nincs adat","Chưa có dữ liệu"),20,50,null,11);return;}double radius=showLegend?Math.Min(ActualWidth*.24,120):Math.Min(ActualWidth*.44,ActualHeight*.42);Point center=new(showLegend?radius+8:ActualWidth/2,ActualHeight/2);Point P(double a)=>new(center.X+radius*Math.Cos(a*Math.PI/180),center.Y+radius*Math.Sin(a*Math.PI/180));double start=-90;EllipseGeometry hole=new(center,radius*.55,radius*.55);for(int i=0;i<groups.Count;i++){var item=groups[i];if(item.Value<=0)continue;double sweep=item.Value/total*360;Brush brush=(Brush)new BrushConverter().ConvertFromString(colors[i%colors.Length])!;Geometry geometry;if(sweep>=359.99){geometry=new EllipseGeometry(center,radius,radius);dc.DrawEllipse(brush,null,center,radius,radius);}else{StreamGeometry wedge=new();using(StreamGeometryContext context=wedge.Open()){context.BeginFigure(center,true,true);context.LineTo(P(start),true,false);context.ArcTo(P(start+sweep),new(radius,radius),0,sweep>180,SweepDirection.Clockwise,true,false);}geometry=wedge;dc.DrawGeometry(brush,null,wedge);}AddHoverRegion(new CombinedGeometry(GeometryCombineMode.Exclude,geometry,hole),item.Name+"\n"+item.Value.ToString("N0",System.Globalization.CultureInfo.GetCultureInfo("hu-HU"))+" "+(centerLabel??"db"));start+=sweep;if(showLegend&&i<12)Label(dc,$"{item.Name}: {item.Value:N0}",radius*2+24,15+i*22,brush,12);}dc.DrawEllipse(PosDesign.Brush("#202C39"),null,center,radius*.55,radius*.55);Label(dc,centerLabel??total.ToString("N0"),center.X-(centerLabel==null?25:7),center.Y-8,null,11);}}
