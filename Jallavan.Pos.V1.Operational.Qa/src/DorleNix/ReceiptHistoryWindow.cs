/*
 * Lists sales from the last seven days, newest first, and shows a text preview of the selected
 * receipt with a reprint button. When the QA session has tester receipts, the preview uses the
 * confirmed receipt contract. Reprint then asks for a Yes/No confirmation and goes through the
 * session. Otherwise reprint uses the injected callback, the session's physical printing path, or
 * ReceiptPrinter.Print, in that order.
 */
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using Jallavan.M2;
using Microsoft.Win32;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using Jallavan.Application;

namespace DorleNix;

public partial class ReceiptHistoryWindow:Window
{
 private readonly List<SaleRecord> _sales;
 private readonly Func<SaleRecord,bool> print;
 public ReceiptHistoryWindow(IEnumerable<SaleRecord> sales,Func<SaleRecord,bool>? print=null)
 {
 InitializeComponent();this.print=print;
 // The cutoff uses local time when the window is built, and the list is a snapshot that never
 // refreshes.
 _sales=sales.Where(x=>x.CreatedAt>=DateTime.Now.AddDays(-7)).OrderByDescending(x=>x.CreatedAt).ToList();
 ReceiptList.ItemsSource=_sales;
 // Selecting the first item raises SelectionChanged, so the preview is filled as soon as the
 // window opens.
 if(_sales.Count>0)ReceiptList.SelectedIndex=0;
 }
 private void ReceiptList_SelectionChanged(object sender,SelectionChangedEventArgs e)
 {
 // With nothing selected, the preview is cleared and reprint is disabled.
 if(ReceiptList.SelectedItem is not SaleRecord sale){ReceiptDetail.Text="";ReprintButton.IsEnabled=false;return;}
 OfflineCashSaleContract? contract=Jallavan.QaCheckout.QaSession.TesterReceipts is null?null:Jallavan.QaCheckout.QaSession.ConfirmedReceipt(sale);
 ReceiptDetail.Text=ReceiptPrinter.BuildText(sale,contract).Replace("[[5T_LOGO]]","CORNER SHOP");
 ReprintButton.IsEnabled=true;
 }
 private async void Reprint_Click(object sender,RoutedEventArgs e)
 {
 // The tester path takes precedence over any print callback passed to the constructor.
 if(ReceiptList.SelectedItem is SaleRecord historical&&Jallavan.QaCheckout.QaSession.TesterReceipts is {} receipt)
 {
  if(MessageBox.Show("TESTER QA COPY. Check the printer and spool for an existing copy before proceeding.","Confirm reprint",MessageBoxButton.YesNo,MessageBoxImage.Question)!=MessageBoxResult.Yes)return;
  // The button stays disabled across the await to block a second reprint. Any exception only shows
  // the blocked message.
  ReprintButton.IsEnabled=false;
  try{var contract=Jallavan.QaCheckout.QaSession.ConfirmedReceipt(historical);MessageBox.Show("TESTER QA receipt: "+await receipt.Reprint(contract.OperationId,"Operator confirmed printer and spool check"),"Receipt attempt");}
  catch{MessageBox.Show("TESTER QA receipt blocked. Check audit and printer before retrying.","Receipt attempt");}
  finally{ReprintButton.IsEnabled=true;}
  return;
 }
 if(ReceiptList.SelectedItem is not SaleRecord sale)return;
 ReprintButton.IsEnabled=false;
 // The physical printing path counts as success only when it returns exactly "Submitted".
 try{bool ok=print is not null?print(sale):Jallavan.QaCheckout.QaSession.JalnoVexPhysicalPrinting?Jallavan.QaCheckout.QaSession.ReprintJalnoVexReceipt(sale)=="Submitted":ReceiptPrinter.Print(sale);
  if(!ok)MessageBox.Show(this,UiLanguage.T("A blokk nem nyomtatható. Ellenőrizze a Windows nyomtatóbeállításait."),UiLanguage.T("NYOMTATÁSI HIBA"),MessageBoxButton.OK,MessageBoxImage.Warning);
 }finally{ReprintButton.IsEnabled=ReceiptList.SelectedItem is SaleRecord;}
 }
 private void Close_Click(object sender,RoutedEventArgs e)=>Close();
 /// <summary>
 /// Marking the key handled stops Escape from reaching other handlers after the window closes.
 /// </summary>
 private void Window_PreviewKeyDown(object sender,KeyEventArgs e){if(e.Key!=Key.Escape)return;e.Handled=true;Close();}
}
