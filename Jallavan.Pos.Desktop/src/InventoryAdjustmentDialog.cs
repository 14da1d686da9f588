/*
 * Collects one stock correction as a modal form: product, IN or OUT direction, quantity, reason
 * code and note. It returns it as `Request` without sending it. Save validates the input, builds a
 * PosInventoryAdjustment with a new Guid and closes with DialogResult true. Cancel closes with
 * false, leaving `Request` null.
 */
using System.Net.Http;
using System.Text.Json;
using Jallavan.Pos.Desktop.Runtime;
namespace Jallavan.Pos.Desktop;
internal sealed class InventoryAdjustmentDialog:System.Windows.Window
{
 /// <summary>
 /// The direction and reason lists are fixed string codes, each preselecting its first entry: IN,
 /// and FOUND_STOCK.
 /// </summary>
 readonly System.Windows.Controls.ComboBox product=new(){MinWidth=330,DisplayMemberPath="Name"};readonly System.Windows.Controls.ComboBox direction=new(){ItemsSource=new[]{"IN","OUT"},SelectedIndex=0};readonly System.Windows.Controls.ComboBox reason=new(){ItemsSource=new[]{"FOUND_STOCK","DAMAGE","LOSS","EXPIRY","DATA_CORRECTION","OTHER"},SelectedIndex=0};readonly System.Windows.Controls.TextBox quantity=new(){Text="1"};readonly System.Windows.Controls.TextBox note=new();
 /// <summary>
 /// Set only when Save passes validation.
 /// </summary>
 public PosInventoryAdjustment Request{get;private set;}
 public InventoryAdjustmentDialog(IReadOnlyList<ProductCardModel>products){Title=PosTesterText.Branded("Készletkorrekció");Width=520;Height=520;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;product.ItemsSource=products.OrderBy(x=>x.Name).ToArray();var p=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(24)};p.Children.Add(new System.Windows.Controls.TextBlock{Text="NAPLÓZOTT KÉSZLETKORREKCIÓ",FontSize=21,FontWeight=System.Windows.FontWeights.Bold});Add(p,"Termék",product);Add(p,"Irány (+ / −)",direction);Add(p,"Mennyiség",quantity);Add(p,"Ok",reason);Add(p,"Megjegyzés / bizonyíték",note);p.Children.Add(new System.Windows.Controls.TextBlock{Text="A művelet nem írja felül a készletet: hitelesített inventory-ledger eseményt hoz létre actor/device/operation azonosítóval.",TextWrapping=System.Windows.TextWrapping.Wrap,Foreground=System.Windows.Media.Brushes.DimGray,Margin=new System.Windows.Thickness(0,14,0,12)});var b=new System.Windows.Controls.StackPanel{Orientation=System.Windows.Controls.Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right};var cancel=new System.Windows.Controls.Button{Content="MÉGSE",Padding=new System.Windows.Thickness(12,8,12,8)};cancel.Click+=(_,_)=>{DialogResult=false;Close();};var save=new System.Windows.Controls.Button{Content="KORREKCIÓ RÖGZÍTÉSE",Padding=new System.Windows.Thickness(12,8,12,8),Margin=new System.Windows.Thickness(8,0,0,0)};save.Click+=Save;b.Children.Add(cancel);b.Children.Add(save);p.Children.Add(b);Content=p;}
 /// <summary>
 /// Same layout helper as the receiving dialog, with slightly larger spacing and a minimum height
 /// of 32.
 /// </summary>
 static void Add(System.Windows.Controls.Panel root,string label,System.Windows.Controls.Control control){root.Children.Add(new System.Windows.Controls.TextBlock{Text=label,Margin=new System.Windows.Thickness(0,11,0,4)});control.MinHeight=32;root.Children.Add(control);}
 /// <summary>
 /// The quantity is parsed in the current culture, then invariant, and must be above zero.
 /// Direction carries the sign, so the quantity is always positive. The reason OTHER is refused
 /// without a non-blank note. A blank note becomes null.
 /// </summary>
 void Save(object sender,System.Windows.RoutedEventArgs e){var p=product.SelectedItem as ProductCardModel;if(p==null||!(decimal.TryParse(quantity.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.CurrentCulture,out var q)||decimal.TryParse(quantity.Text,System.Globalization.NumberStyles.Number,System.Globalization.CultureInfo.InvariantCulture,out q))||q<=0){System.Windows.MessageBox.Show("Válasszon terméket és adjon meg pozitív mennyiséget.");return;}var reasonText=(string)reason.SelectedItem;if(reasonText=="OTHER"&&string.IsNullOrWhiteSpace(note.Text)){System.Windows.MessageBox.Show("Az OTHER okhoz megjegyzés szükséges.");return;}Request=new PosInventoryAdjustment(p.Id,(string)direction.SelectedItem,q,reasonText,string.IsNullOrWhiteSpace(note.Text)?null:note.Text.Trim(),Guid.NewGuid());DialogResult=true;Close();}
}
