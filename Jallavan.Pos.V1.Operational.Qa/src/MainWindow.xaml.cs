/*
 * Handles the cart side of a point-of-sale window: letter shortcuts that resolve to category
 * names, drag-reordering of the category list, per-line and whole-cart edits, parking carts as
 * held or deleted copies, and opening the payment window. Quantity entry goes through one shared
 * text box. Digit buttons append to QuantityInput, _quantityEntryFresh decides whether the next
 * digit replaces or extends it, and QuantityOk writes the parsed value to QuantityTarget. Held and
 * deleted carts store cloned lines and are saved through _storage after each change. The payment
 * window receives a cloned cart, and the cart is cleared only when a trial or a sale completes
 * there.
 */
using System.Collections.ObjectModel; using System.Globalization; using System.IO; using System.Security.Cryptography; using System.Windows; using System.Windows.Input; using System.Windows.Media; using System.Windows.Media.Imaging; using System.Windows.Threading; using System.Text; using System.Windows.Controls; using System.Text.Json; using System.Net; using System.Reflection; using System.Xml.Linq; using Microsoft.Win32; using System.Diagnostics; using System.Net.Mail; using System.Runtime.InteropServices; using Jallavan.M2; using Jallavan.QaCheckout; namespace DorleNix;
public partial class MainWindow:Window
{
 /// <summary>
 /// Keys outside the table give "". In QA or central mode, the first catalogue group whose name
 /// contains the word (case-insensitive) is passed through the group renames. If central QA is
 /// active and the renamed group is not a central category, the first local category containing the
 /// word is used, or "". Without a matching group, the first local match is returned, or the bare
 /// word as a last resort.
 /// </summary>
 string ShortcutCategory(Key key)
 {
 string wanted=key switch{Key.U=>"ÜDÍTŐ",Key.E=>"ÉDESSÉG",Key.A=>"AKCIÓ",Key.T=>"VITAMIN",Key.R=>"ALKOHOL",Key.H=>"HŰTŐS",Key.F=>"ÉLELMISZER",Key.I=>"ILLATSZER",Key.K=>"KÁVÉ",Key.V=>"VEGYES",_=>""};
 if(wanted.Length==0) return "";
 if(qaPackagePath!=null || centralSales!=null)
 {
  var group=Jallavan.M2.JalnoVexCatalogueQa.Groups.Values.FirstOrDefault(name=>name.Contains(wanted,StringComparison.CurrentCultureIgnoreCase));
  if(group!=null)
  {
   var groupName=ResolveQaGroup(group,qaEdits.GroupRenames??[]);
   if(centralQa!=null && !centralCategories.Values.Contains(groupName))
    return _categories.FirstOrDefault(name=>name.Contains(wanted,StringComparison.CurrentCultureIgnoreCase))??"";
   return groupName;
  }
 }
 return _categories.FirstOrDefault(x=>x.Contains(wanted,StringComparison.CurrentCultureIgnoreCase))??wanted;
 }
 void Category_PreviewMouseLeftButtonDown(object sender,MouseButtonEventArgs e)=>_dragStart=e.GetPosition(CategoryList);
 /// <summary>
 /// `||` binds looser than `&amp;&amp;`, so a drag starts only while the left button is held and
 /// the pointer has moved at least 8 units on either axis. Moving 5 right and 3 down does nothing;
 /// moving 9 right starts it.
 /// </summary>
 void Category_PreviewMouseMove(object sender,MouseEventArgs e){ if(e.LeftButton!=MouseButtonState.Pressed || Math.Abs(e.GetPosition(CategoryList).X-_dragStart.X)<8 && Math.Abs(e.GetPosition(CategoryList).Y-_dragStart.Y)<8)return; if(e.OriginalSource is FrameworkElement{DataContext:string name})DragDrop.DoDragDrop(CategoryList,name,DragDropEffects.Move); }
 /// <summary>
 /// Reordering already happened live in DragOver, so drop only persists the current order.
 /// </summary>
 void Category_Drop(object sender,DragEventArgs e){ _storage.Save(_storage.CategoriesPath,_categories); e.Handled=true; }
 void Category_DragOver(object sender,DragEventArgs e)
 {
 if(e.Data.GetData(typeof(string)) is not string source)return;
 // Walks up the visual tree to the nearest element whose DataContext is a category string; that is
 // the category under the pointer.
 DependencyObject source2=e.OriginalSource as DependencyObject; string target=null; while(source2!=null){ if(source2 is FrameworkElement fe && fe.DataContext is string s){target=s;break;} source2=VisualTreeHelper.GetParent(source2); }
 if(target==null || target==source)return; int oldIndex=_categories.IndexOf(source), newIndex=_categories.IndexOf(target);
 if(oldIndex<0 || newIndex<0)return;
 // A pointer more than 40 units into the hovered element means insert after the target rather than
 // before it.
 if(e.OriginalSource is IInputElement input && e.GetPosition(input).X>40)newIndex++;
 // Move removes before inserting, so forward moves subtract one. With A,B,C,D, dragging A over C
 // past 40 gives newIndex 3, then 2, giving B,C,A,D. Without the offset it gives 1, giving
 // B,A,C,D.
 _categories.Move(oldIndex,Math.Clamp(newIndex>oldIndex?newIndex-1:newIndex,0,_categories.Count-1)); e.Handled=true;
 }
 CartLine LineFrom(object sender)=>(sender as FrameworkElement)?.DataContext as CartLine;
 /// <summary>
 /// Negates the line quantity, selects the line, and marks entry fresh so the next digit replaces
 /// the shown value.
 /// </summary>
 void ReturnLine_Click(object sender,RoutedEventArgs e){ var line=LineFrom(sender); if(line==null||!line.CanReturn)return; line.Quantity=-line.Quantity; CartGrid.SelectedItem=line; QuantityInput.Text=FormatNumeric(line.Quantity); _quantityEntryFresh=true; }
 /// <summary>
 /// The DRS fee line tracks other lines and cannot be removed directly. After a removal,
 /// UpdateDrsLine recomputes it. Totals and focus refresh even when no line was found.
 /// </summary>
 void RemoveLine_Click(object sender,RoutedEventArgs e){ var line=LineFrom(sender); if(line!=null){ if(line.IsDrs){ MessageBox.Show(UiLanguage.T("A DRS díj automatikusan követi a DRS termékek mennyiségét."),"JALLAVAN POS",MessageBoxButton.OK,MessageBoxImage.None); return; } _cart.Remove(line); UpdateDrsLine(); } RefreshTotals(); RestoreSalesFocus(); }
 void LineDiscount_Click(object sender,RoutedEventArgs e)
 {
 var line=LineFrom(sender); if(line==null) return;
 if(line.IsDrs){ MessageBox.Show(UiLanguage.T("A DRS díj nem kedvezményezhető."),"JALLAVAN POS",MessageBoxButton.OK,MessageBoxImage.None); return; }
 if(line.OriginalPrice<0){ MessageBox.Show(UiLanguage.Choose("A negatív árú tételre nem alkalmazható kedvezmény.","Mặt hàng giá âm được tính theo giá gốc, không áp dụng giảm giá."),"JALLAVAN POS",MessageBoxButton.OK,MessageBoxImage.None); RestoreSalesFocus(); return; }
 var w=new PromptWindow(UiLanguage.T("Tételkedvezmény"),UiLanguage.T("Kedvezmény százaléka"),line.DiscountPercent.ToString(CultureInfo.InvariantCulture),[5,10,15,20]){Owner=this};
 // The comma is replaced so "12,5" parses as 12.5 invariantly. A cancel or unparsable input leaves
 // the discount unchanged.
 if(w.ShowDialog()==true && decimal.TryParse(w.Value.Replace(',','.'),NumberStyles.Any,CultureInfo.InvariantCulture,out var p))line.DiscountPercent=p;
 RefreshTotals(); RestoreSalesFocus();
 }
 void Note_Click(object sender,RoutedEventArgs e)
 { if(CartGrid.SelectedItem is not CartLine line){MessageBox.Show(UiLanguage.T("Jelöljön ki egy terméket a kosárban."),"JALLAVAN POS",MessageBoxButton.OK,MessageBoxImage.None);return;} var w=new PromptWindow("Tétel megjegyzés","Megjegyzés a tételhez",line.Note){Owner=this}; if(w.ShowDialog()==true) line.Note=w.Value; RefreshTotals(); }
 /// <summary>
 /// Uses the selected line, else the last non-DRS line. It yields null when that candidate is a DRS
 /// line, which can only happen through selection.
 /// </summary>
 CartLine QuantityTarget => ((CartGrid.SelectedItem as CartLine) ?? _cart.LastOrDefault(x=>!x.IsDrs)) is {IsDrs:true}?null:(CartGrid.SelectedItem as CartLine) ?? _cart.LastOrDefault(x=>!x.IsDrs);
 void AddLast_Click(object sender,RoutedEventArgs e) { if(QuantityTarget is{} l){l.Quantity++; QuantityInput.Text=l.Quantity.ToString(); _quantityEntryFresh=true;} RefreshTotals(); }
 void QuantityDigit_Click(object sender,RoutedEventArgs e)
 {
 if(sender is not Button{Content:var content}) return;
 AppendNumericDigit(content?.ToString()??"");
 RestoreSalesFocus();
 }
 /// <summary>
 /// FormatNumeric inserts hu-HU group separators, so every reader strips the text back to digits
 /// first. For example, "12 345" becomes "12345".
 /// </summary>
 static string NumericDigits(string value)=>new(value.Where(char.IsDigit).ToArray());
 static string FormatNumeric(decimal value)=>value.ToString("N0",CultureInfo.GetCultureInfo("hu-HU"));
 /// <summary>
 /// A leading minus is kept, and only digits follow. "-1 200" parses as -1200, while empty digits
 /// fail to parse.
 /// </summary>
 bool TryParseNumericInput(out decimal value) =>decimal.TryParse(QuantityInput.Text.Trim().StartsWith("-",StringComparison.Ordinal)?"-"+NumericDigits(QuantityInput.Text):NumericDigits(QuantityInput.Text), NumberStyles.Integer, CultureInfo.InvariantCulture, out value);
 void AppendNumericDigit(string digit)
 {
 if(digit.Length!=1 || !char.IsDigit(digit[0])) return;
 repeatOpenLine=null;
 var digits=NumericDigits(QuantityInput.Text);
 // Fresh entry or a lone "0" is replaced by the digit; otherwise the digit is appended. With "12",
 // pressing 3 gives "123"; after a fresh flag, it gives "3". A digit string too long for decimal
 // fails and leaves the text as it was.
 if(decimal.TryParse(_quantityEntryFresh || digits=="0"?digit:digits+digit,out var value)) QuantityInput.Text=FormatNumeric(value);
 _quantityEntryFresh=false;
 }
 void AppendNumericText(string digits)
 {
 foreach(var digit in digits.Where(char.IsDigit)) AppendNumericDigit(digit.ToString());
 }
 /// <summary>
 /// Drops the last digit, falling back to "0" for a single digit. The sign is lost because only
 /// digits are kept. Focus returns only when a button triggered it.
 /// </summary>
 void QuantityBackspace_Click(object sender,RoutedEventArgs e)
 {var d=NumericDigits(QuantityInput.Text);if(d.Length>1) d=d[..^1]; else d="0";QuantityInput.Text=decimal.TryParse(d,out var value)?FormatNumeric(value):"0";_quantityEntryFresh=false;if(sender is Button) RestoreSalesFocus();}
 /// <summary>
 /// The value is clamped to ±9999 and truncated to int, and zero becomes 1. For example, 12000
 /// becomes 9999 and 0 becomes 1. Entry is marked fresh either way.
 /// </summary>
 void QuantityOk_Click(object sender,RoutedEventArgs e)
 {if(QuantityTarget is{}l&&TryParseNumericInput(out var value)){int s=(int)Math.Clamp(value,-9999,9999);l.Quantity=s==0?1:s;}_quantityEntryFresh=true;RefreshTotals();}
 void QuantityClear_Click(object sender,RoutedEventArgs e)
 {QuantityInput.Text="0";_quantityEntryFresh=true;RestoreSalesFocus();}
 /// <summary>
 /// Mirrors the selected line's quantity into the input, fresh so typing replaces it.
 /// </summary>
 void CartGrid_SelectionChanged(object sender,SelectionChangedEventArgs e)
 {if(CartGrid.SelectedItem is CartLine line){if(line!=repeatOpenLine)repeatOpenLine=null;QuantityInput.Text=FormatNumeric(line.Quantity);_quantityEntryFresh=true;}}
 void CartGrid_PreviewMouseDown(object sender,MouseButtonEventArgs e)
 {
 var original=e.OriginalSource as DependencyObject;
 while(original!=null && original is not DataGridRow) original=VisualTreeHelper.GetParent(original);
 // A click outside any row clears selection, so QuantityTarget falls back to the last line.
 if(original==null) {CartGrid.UnselectAll();_quantityEntryFresh=true;}
 // Unless the click hit a quantity editor, focus returns to sales input after the click is
 // processed.
 if(!FindQuantityEditor(e.OriginalSource as DependencyObject)) Dispatcher.BeginInvoke(new Action(RestoreSalesFocus),DispatcherPriority.Input);
 }
 void CartDiscount_Click(object sender,RoutedEventArgs e)
 { var w=new PromptWindow("Kosárkedvezmény","Kedvezmény százaléka (%)",_cartDiscount.ToString(CultureInfo.InvariantCulture),[5,10,15,20]){Owner=this}; if(w.ShowDialog()==true && decimal.TryParse(w.Value.Replace(',','.'),NumberStyles.Any,CultureInfo.InvariantCulture,out var p))_cartDiscount=Math.Clamp(p,0,100); RefreshTotals(); }
 void ResetNumericInput()
 {repeatOpenLine=null;QuantityInput.Text="0";_quantityEntryFresh=true;ResetBarcodeBurst();}
 void ClearCart_Click(object sender,RoutedEventArgs e)
 {if(_cart.Count==0)return;
  if(new ConfirmDialog("KOSÁR ÜRÍTÉSE","Biztosan kiüríti a teljes kosarat? A kosár később a törölt kosarakból visszaállítható.","KOSÁR ÜRÍTÉSE"){Owner=this}.ShowDialog()!=true)return;
  ArchiveClearedCart();}
 void ArchiveClearedCart()
 {
  // Keeps cloned lines and the cart discount. Only the newest 10 deleted carts survive; the oldest
  // are dropped first.
  _deletedCarts.Add(new HeldCart{Id=$"TÖRÖLT-{DateTime.Now:HHmmss}",SavedAt=DateTime.Now,Lines=_cart.Select(x=>x.Clone()).ToList(),CartDiscountPercent=_cartDiscount});
  while(_deletedCarts.Count>10)_deletedCarts.RemoveAt(0);
  _storage.Save(_storage.DeletedCartsPath,_deletedCarts);
  _cart.Clear();_cartDiscount=0;ResetNumericInput();RefreshTotals();RestoreSalesFocus();
 }
 void DeletedCarts_Click(object sender,RoutedEventArgs e){DeletedCartPopup.IsOpen=!DeletedCartPopup.IsOpen;}
 void ReceiptHistory_Click(object sender,RoutedEventArgs e)
 {
  // Reprinting is offered only with central sales.
  Func<SaleRecord,bool> reprint=centralSales!=null?PrintCentralQaReceipt:null;
  new ReceiptHistoryWindow(_sales,reprint){Owner=this}.ShowDialog();
  Activate();SearchOpenButton.Focus();
 }
 void RestoreDeletedCart_Click(object sender,RoutedEventArgs e)
 {
  if((sender as Button)?.Tag is not HeldCart cart)return;
  // Restoring into a non-empty cart is refused, so carts are never merged.
  if(_cart.Count>0){MessageBox.Show(UiLanguage.T("Előbb mentse vagy ürítse ki az aktuális kosarat."),"JALLAVAN POS",MessageBoxButton.OK,MessageBoxImage.None);return;}
  // Clones again so the stored copy is never shared with the live cart.
  foreach(var line in cart.Lines.Select(x=>x.Clone()))
  {
   HookLine(line);
   _cart.Add(line);
  }
  // DRS lines are normalized after all lines are added, before the discount is restored.
  NormalizeDrs(); _cartDiscount=cart.CartDiscountPercent;
  _deletedCarts.Remove(cart);_storage.Save(_storage.DeletedCartsPath,_deletedCarts);
  DeletedCartPopup.IsOpen=false;RefreshTotals();RestoreSalesFocus();
 }
 /// <summary>
 /// An item without a barcode gets a unique synthetic key.
 /// </summary>
 void AddNoBarcode_Click(object sender,RoutedEventArgs e)=>OpenMenu($"NOEAN:{Guid.NewGuid():N}",null);
 void SaveCart_Click(object sender,RoutedEventArgs e){if(_cart.Count==0)return;var h=new HeldCart{Id=$"T-{DateTime.Now:HHmmss}",SavedAt=DateTime.Now,Lines=_cart.Select(x=>x.Clone()).ToList(),CartDiscountPercent=_cartDiscount};_held.Add(h);_storage.Save(_storage.HeldPath,_held);_cart.Clear();_cartDiscount=0;ResetNumericInput();RefreshTotals();RestoreSalesFocus();}
 void HeldButton_Click(object sender,RoutedEventArgs e)=>HeldPopup.IsOpen=!HeldPopup.IsOpen;
 void LoadHeld_Click(object sender,RoutedEventArgs e)
 {
 if((sender as Button)?.Tag is not HeldCart cart) return;
 if(_cart.Count>0){MessageBox.Show(UiLanguage.T("Előbb mentse vagy ürítse ki az aktuális kosarat."),"JALLAVAN POS",MessageBoxButton.OK,MessageBoxImage.None);return;}
 foreach(var line in cart.Lines.Select(x=>x.Clone()))
 {
  HookLine(line);
  _cart.Add(line);
 }
 NormalizeDrs(); _cartDiscount=cart.CartDiscountPercent; _held.Remove(cart); _storage.Save(_storage.HeldPath,_held);
 HeldPopup.IsOpen=false; RefreshTotals();RestoreSalesFocus();
 }
 void Payment_Click(object sender,RoutedEventArgs e)
 {
 OpenPayment();
 }
 void OpenPayment()
 {
 repeatOpenLine=null;
 // Only one payment window may exist; a second request just reactivates it.
 if(_payment!=null) {_payment.Activate();return;}
 (_cartAutoScroll??=new CartAutoScroll(CartGrid)).RevealEnd();
 if(_cart.Count==0) return;
 // A negative total, where returns outweigh purchases, blocks payment and shows the missing
 // amount.
 if(Total<0){MessageBox.Show(UiLanguage.Choose($"A cseréhez még legalább {-Total:N0} Ft értékű termék szükséges.",$"Cần thêm hàng trị giá ít nhất {-Total:N0} Ft để chốt đổi hàng."),"JALLAVAN POS",MessageBoxButton.OK,MessageBoxImage.None);return;}
 // The receipt number joins the date and time to the minute, a daily sequence, and a GUID. The
 // sequence is today's sale count plus one, so the third sale of the day gets 0003.
 var now=DateTime.Now; int sequence=_sales.Count(x=>x.CreatedAt.Date==now.Date)+1; string receipt=$"5T{now:yyMMddHHmm}{sequence:0000}-{Guid.NewGuid():N}";
  // Cloned lines keep edits in the payment window off the live cart.
  var payment=new PaymentWindow(_cart.Select(x=>x.Clone()).ToList(),_cartDiscount,Total,receipt,null,qaPackagePath!=null || centralSales!=null){Owner=this,CentralCheckout=centralSales,CentralTerminal=centralScope?.TerminalCode,CentralPrint=PrintCentralQaReceipt};
  _payment=payment;
  ConfigurePaymentInvoices(payment);
  new PopupBarcodeInput(payment,IsKnownBarcode,PopupScanned,false);
  payment.Closed+=(_,_)=>
  {
   _payment=null;
   // A completed trial clears the cart and syncs invoices without recording a sale.
   if(payment.TrialCompleted)
   {
    _cart.Clear();
    _cartDiscount=0;
    RefreshTotals();
    Activate();
    Focus();
    // Focus is deferred to input priority so it lands after the window is activated.
    Dispatcher.BeginInvoke(new Action(()=>
    {
     if(_searchOpen)ScannerBox.Focus();
     else SearchOpenButton.Focus();
    }),DispatcherPriority.Input);
    SyncPaymentInvoices();
    return;
   }
   var completed=payment.CompletedSale;
   if(completed!=null)
   {
    // In central mode the sale is added once by Id and inventory and history refresh
    // asynchronously. Otherwise sales and stock are reloaded from QaSession. If neither a trial
    // nor a sale completed, the cart is kept.
    if(centralSales!=null)
    {
     if(!_sales.Any(item=>item.Id==completed.Id))_sales.Add(completed);
     RefreshLocalInventoryAsync();
     RefreshCentralHistoryAsync();
    }
    else
    {
     _sales.Clear();
     _sales.AddRange(QaSession.VisibleSales());
     foreach(var product in _products)product.Stock=(int)QaSession.Store.Stock(product.Ean);
    }
    _cart.Clear();
    _cartDiscount=0;
    RefreshTotals();
    Activate();
    Focus();
    Dispatcher.BeginInvoke(new Action(()=>
    {
     if(_searchOpen)ScannerBox.Focus();
     else SearchOpenButton.Focus();
    }),DispatcherPriority.Input);
    // Invoices sync only for sales carrying an invoice test operation id.
    if(completed.InvoiceTestOperationId!=null)SyncPaymentInvoices();
   }
  }; payment.Show();
 }
 void CartQuantity_PreviewMouseLeftButtonDown(object sender,MouseButtonEventArgs e)
 {
 // The first click on an unfocused, editable quantity box focuses it and selects all, instead of
 // placing the caret.
 if(sender is not TextBox{IsKeyboardFocusWithin:false,IsReadOnly:false} editor)return;
 e.Handled=true;
 editor.Focus();
 editor.SelectAll();
 }
 void CartQuantity_GotKeyboardFocus(object sender,KeyboardFocusChangedEventArgs e)
 {
 // DRS lines are ignored; other lines become the selection while editing.
 if(sender is not TextBox editor || editor.DataContext is not CartLine line || line.IsDrs)return;
 activeCartQuantityEditor=editor;
 CartGrid.SelectedItem=line;
 ResetBarcodeBurst();
 editor.SelectAll();
 }
 void CartQuantity_LostKeyboardFocus(object sender,KeyboardFocusChangedEventArgs e)
 {
 if(sender is not TextBox editor)return;
 repeatOpenLine=null;
 if(activeCartQuantityEditor==editor)activeCartQuantityEditor=null;
 // The edit is committed only for a nonzero integer within ±9999 on a line still in the cart.
 if(editor.DataContext is CartLine line && !line.IsDrs && _cart.Contains(line) && int.TryParse(editor.Text,out int quantity) && quantity!=0 && quantity>=-9999 && quantity<=9999)
 {
  line.Quantity=quantity;
  QuantityInput.Text=FormatNumeric(line.Quantity);
  _quantityEntryFresh=true;
 }
 // Reloads the bound value, so rejected text reverts to the line's quantity.
 editor.GetBindingExpression(TextBox.TextProperty)?.UpdateTarget();
 }
 void CartQuantity_PreviewKeyDown(object sender,KeyEventArgs e)
 {
 // Enter moves focus away, which commits the edit through LostKeyboardFocus.
 if(e.Key!=Key.Enter)return;
 e.Handled=true;
 Keyboard.Focus(SearchOpenButton);
 }
}
