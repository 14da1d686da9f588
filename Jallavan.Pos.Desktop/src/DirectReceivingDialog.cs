/*
 * Collects one direct goods receipt from a modal form and exposes it as `Request` without sending
 * it anywhere. The caller passes in the products, which are shown sorted by name. Save validates
 * the input, builds the PosReceiving with a new Guid and closes the dialog with DialogResult true.
 * Cancel closes it with false. Callers should read `Request` only after a true result.
 */
using System.Net.Http;
using System.Text.Json;
using Jallavan.Pos.Desktop.Runtime;
namespace Jallavan.Pos.Desktop;
internal sealed class DirectReceivingDialog:System.Windows.Window
{
 /// <summary>
 /// Quantity starts at 1 and cost at 0; the four supplier and document boxes start empty.
 /// </summary>
 readonly System.Windows.Controls.ComboBox product=new(){MinWidth=340,DisplayMemberPath="Name"};readonly System.Windows.Controls.TextBox quantity=new(){Text="1"},cost=new(){Text="0"},supplierName=new(),supplierReference=new(),supplierItemCode=new(),documentReference=new();
 /// <summary>
 /// Stays null unless Save passes validation, so a cancelled or closed dialog leaves it unset.
 /// </summary>
 public PosReceiving Request{get;private set;}
 public DirectReceivingDialog(IReadOnlyList<ProductCardModel>products){Title=PosTesterText.Branded("Közvetlen áruátvétel");Width=560;Height=650;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;product.ItemsSource=products.OrderBy(x=>x.Name).ToArray();var p=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(24)};p.Children.Add(new System.Windows.Controls.TextBlock{Text="KÖZVETLEN ÁRUÁTVÉTEL",FontSize=21,FontWeight=System.Windows.FontWeights.Bold});Add(p,"Termék",product);Add(p,"Átvett mennyiség",quantity);Add(p,"Bruttó beszerzési egységár",cost);Add(p,"Beszállító neve",supplierName);Add(p,"Beszállító hivatkozása",supplierReference);Add(p,"Beszállítói cikkszám (opcionális)",supplierItemCode);Add(p,"Szállítólevél / bizonylat",documentReference);p.Children.Add(new System.Windows.Controls.TextBlock{Text="A rögzítés Goods Receiving bizonylatot és pontosan egy RECEIVING_IN készletmozgást hoz létre a Tester Central rendszerben.",TextWrapping=System.Windows.TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.DimGray,Margin=new System.Windows.Thickness(0,12,0,12)});
  // Cancel sets DialogResult false before Close, so ShowDialog returns false and `Request` stays
  // unset.
  var b=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};var cancel=new System.Windows.Controls.Button{Content="MÉGSE",Padding=new System.Windows.Thickness(12,8,12,8)};cancel.Click+=(_,_)=>{DialogResult=false;Close();};var save=new System.Windows.Controls.Button{Content="ÁTVÉTEL RÖGZÍTÉSE",Padding=new System.Windows.Thickness(12,8,12,8),Margin=new System.Windows.Thickness(8,0,0,0)};save.Click+=Save;b.Children.Add(cancel);b.Children.Add(save);p.Children.Add(b);Content=p;}
 /// <summary>
 /// Puts a caption above each control and gives every control a minimum height of 30.
 /// </summary>
 static void Add(System.Windows.Controls.Panel root,string label,System.Windows.Controls.Control control){root.Children.Add(new System.Windows.Controls.TextBlock{Text=label,Margin=new System.Windows.Thickness(0,9,0,3)});control.MinHeight=30;root.Children.Add(control);}
 /// <summary>
 /// Needs a product, a quantity above zero, a cost of zero or more, and a supplier name and
 /// reference. A quantity of "0" or a cost of "-1" shows the message and keeps the dialog open.
 /// Text is trimmed, and blank item code or document fields become null.
 /// </summary>
 void Save(object sender,System.Windows.RoutedEventArgs e){var p=product.SelectedItem as ProductCardModel;decimal q,c;if(p==null||!TryDecimal(quantity,out q)||q<=0||!TryDecimal(cost,out c)||c<0||string.IsNullOrWhiteSpace(supplierName.Text)||string.IsNullOrWhiteSpace(supplierReference.Text)){System.Windows.MessageBox.Show("A termék, pozitív mennyiség, költség és beszállítói adatok kötelezők.");return;}Request=new PosReceiving(p.Id,q,c,supplierName.Text.Trim(),supplierReference.Text.Trim(),string.IsNullOrWhiteSpace(supplierItemCode.Text)?null:supplierItemCode.Text.Trim(),string.IsNullOrWhiteSpace(documentReference.Text)?null:documentReference.Text.Trim(),Guid.NewGuid());DialogResult=true;Close();}
 /// <summary>
 /// Tries the current culture first, then invariant rules. So "2.5" in a culture where '.' is not
 /// accepted still yields 2.5. The method is internal static so other code can reuse this parsing.
 /// </summary>
 internal static bool TryDecimal(System.Windows.Controls.TextBox field,out decimal value){return decimal.TryParse(field.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out value)||decimal.TryParse(field.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out value);}
}
