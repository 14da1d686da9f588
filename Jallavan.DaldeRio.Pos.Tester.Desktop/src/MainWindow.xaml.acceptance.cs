/*
 * Test hooks on the main window. They build product fixtures, search the visual tree, and let
 * acceptance code drive the cart, numeric keypad and open-category items. They also read
 * connection and scanner state and measure whether the totals summary fits. Each hook reads or
 * writes the window's own fields and controls, so it acts on the same state the operator UI uses.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public partial class MainWindow
{
    /// <summary>
    /// Every product gets a UNIT barcode for the EAN. A PACK barcode "PK-"+ean, with the multiplier
    /// as its quantity, is added only when the multiplier is above 1; otherwise PackageEan stays
    /// empty. PackageQuantity is set to the multiplier even when it is 1.
    /// </summary>
    static Product CertificationProduct(string ean,string name,int multiplier,bool drs,int stock)
    {
        var barcodes=new List<ProductBarcodeBinding>{new(ean,"UNIT",1,true)};
        if(multiplier>1)barcodes.Add(new("PK-"+ean,"PACK",multiplier,true));
        return new Product{CentralId=Guid.CreateVersion7(),Ean=ean,Name=name,AuthorityName=name,Price=250,Category="TEST53",Amount=330,Unit="ml",Stock=stock,HasDrs=drs,DrsQuantity=1,Version=1,Barcodes=barcodes,PackageEan=multiplier>1?"PK-"+ean:"",PackageQuantity=multiplier};
    }
    /// <summary>
    /// Depth-first, pre-order search that checks the root before its children. It returns the first
    /// match, or null when nothing in the subtree is a T.
    /// </summary>
    static T? FindVisual<T>(System.Windows.DependencyObject root) where T:System.Windows.DependencyObject
    {
        if(root is T match)return match;
        for(var index=0;index<System.Windows.Media.VisualTreeHelper.GetChildrenCount(root);index++)
            if(FindVisual<T>(System.Windows.Media.VisualTreeHelper.GetChild(root,index)) is T child)return child;
        return default;
    }
    /// <summary>
    /// Single throws when no product, or more than one product, has this id.
    /// </summary>
    internal Product AcceptanceCurrentProduct(Guid productId)=>_products.Single(x=>x.CentralId==productId);
    internal void AcceptanceClear(){ClearOperatorSelection();_cart.Clear();RefreshTotals();}
    /// <summary>
    /// Only the matching line ends with IsOperatorSelected true; every other line in the cart is
    /// reset to false.
    /// </summary>
    internal void AcceptanceSelectCartLine(CartLine line){CartGrid.SelectedItem=line;foreach(var item in _cart)item.IsOperatorSelected=item==line;}
    internal void AcceptanceClearCartSelection()=>ClearOperatorSelection();
    internal TesterConnectionLevel AcceptanceConnectionLevel=>_testerConnectionLevel;
    internal void AcceptanceConnection(TesterConnectionSnapshot state)=>SetTesterConnectionState(state);
    internal string AcceptanceNumericBuffer=>QuantityInput.Text;
    internal bool AcceptanceScannerReady=>IsLoaded&&!_searchOpen;
    internal void AcceptanceNumericDigit(char digit)=>AppendNumericDigit(digit.ToString());
    internal void AcceptanceNumericBackspace()=>QuantityBackspace_Click(this,new System.Windows.RoutedEventArgs());
    internal void AcceptanceNumericClear()=>QuantityClear_Click(this,new System.Windows.RoutedEventArgs());
    internal bool AcceptanceOpenItem(string category)=>TryAddOpenCategory(category);
    /// <summary>
    /// Layout runs before and after the responsive summary is applied, so the measurements reflect
    /// its result. Each text passes when its actual width is within 1 px of its desired width. For
    /// example, actual 99.5 against desired 100.4 passes, but 99 against 100.4 fails.
    /// </summary>
    internal bool AcceptanceSummaryFits(){UpdateLayout();ApplyResponsiveSummary();UpdateLayout();return SummaryPanel.ActualWidth>=180&&SubtotalText.ActualWidth+1>=SubtotalText.DesiredSize.Width&&DrsTotalText.ActualWidth+1>=DrsTotalText.DesiredSize.Width&&RoundingText.ActualWidth+1>=RoundingText.DesiredSize.Width&&TotalText.ActualWidth+1>=TotalText.DesiredSize.Width;}
    internal (string Subtotal,string Drs,string Rounding,string Total,double TotalFont)AcceptanceSummaryValues=>(SubtotalText.Text,DrsTotalText.Text,RoundingText.Text,TotalText.Text,TotalText.FontSize);
    /// <summary>
    /// Vertical space between the bottom of RoundingText and the top of TotalLabel, in SummaryPanel
    /// coordinates; it is negative when they overlap.
    /// </summary>
    internal double AcceptanceSummaryGap{get{UpdateLayout();return TotalLabel.TranslatePoint(new(0,0),SummaryPanel).Y-(RoundingText.TranslatePoint(new(0,0),SummaryPanel).Y+RoundingText.ActualHeight);}}
}
