/*
 * Lets a manager view, create, edit and deactivate active product categories through the injected
 * gateway, using a list on the left and an edit form on the right. Picking a list item copies it
 * into the form and into `selected`. That field decides whether Save creates a new category or
 * updates an existing one, and which category Deactivate targets. After each successful write,
 * Refresh reloads the list and shows the result, or the error, in the status text.
 */
using System.Net.Http;
using System.Text.Json;
using Jallavan.Pos.Desktop.Runtime;
namespace Jallavan.Pos.Desktop;
internal sealed class CategoryManagementDialog:System.Windows.Window
{
 /// <summary>
 /// `selected` is the category being edited; null means the form describes a new category, which
 /// the ÚJ button sets and a successful deactivation restores.
 /// </summary>
 readonly IPosProductGateway gateway;readonly System.Windows.Controls.ListBox list=new(){MinHeight=260};readonly System.Windows.Controls.TextBox name=new(){MinWidth=260};readonly System.Windows.Controls.ComboBox parent=new(){MinWidth=260,DisplayMemberPath="Name"};readonly System.Windows.Controls.CheckBox webshop=new(){Content="Webshop kategória"};readonly System.Windows.Controls.TextBlock status=new(){TextWrapping=System.Windows.TextWrapping.Wrap};PosCategoryProjection selected;
 /// <summary>
 /// Refresh is deferred to the Loaded event, so the first gateway call happens once the window is
 /// shown, not during construction.
 /// </summary>
 public CategoryManagementDialog(IPosProductGateway gateway){this.gateway=gateway;Title=PosTesterText.Branded("Kategóriák");Width=700;Height=600;WindowStartupLocation=System.Windows.WindowStartupLocation.CenterOwner;Loaded+=async(_,_)=>await Refresh();
  // The ÚJ handler only clears the form and `selected`; nothing is sent to the gateway until
  // MENTÉS is pressed.
  var g=new System.Windows.Controls.Grid{Margin=new System.Windows.Thickness(20)};g.ColumnDefinitions.Add(new(){Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});g.ColumnDefinitions.Add(new(){Width=new System.Windows.GridLength(1,System.Windows.GridUnitType.Star)});list.SelectionChanged+=Select;g.Children.Add(list);var p=new System.Windows.Controls.StackPanel{Margin=new System.Windows.Thickness(22,0,0,0)};System.Windows.Controls.Grid.SetColumn(p,1);p.Children.Add(new System.Windows.Controls.TextBlock{Text="KATEGÓRIA / ALKATEGÓRIA",FontSize=19,FontWeight=System.Windows.FontWeights.Bold});p.Children.Add(new System.Windows.Controls.TextBlock{Text="Név",Margin=new System.Windows.Thickness(0,18,0,4)});p.Children.Add(name);p.Children.Add(new System.Windows.Controls.TextBlock{Text="Szülő kategória",Margin=new System.Windows.Thickness(0,12,0,4)});p.Children.Add(parent);p.Children.Add(webshop);var row=new System.Windows.Controls.WrapPanel{Margin=new System.Windows.Thickness(0,18,0,8)};row.Children.Add(Button("ÚJ",async()=>{selected=null;name.Text="";parent.SelectedItem=null;webshop.IsChecked=false;await System.Threading.Tasks.Task.CompletedTask;}));row.Children.Add(Button("MENTÉS",Save));row.Children.Add(Button("INAKTIVÁLÁS",Deactivate));p.Children.Add(row);p.Children.Add(status);g.Children.Add(p);Content=g;}
 /// <summary>
 /// Wraps an async action as a click handler; exceptions the action does not catch itself escape
 /// through the async void handler, which is why Save and Deactivate catch their own.
 /// </summary>
 System.Windows.Controls.Button Button(string text,Func<System.Threading.Tasks.Task>action){var b=new System.Windows.Controls.Button{Content=text,Padding=new System.Windows.Thickness(12,8,12,8),Margin=new System.Windows.Thickness(0,0,7,0)};b.Click+=async(_,_)=>await action();return b;}
 /// <summary>
 /// Only ACTIVE categories are listed, ordered by parent id, then sort order, then name. The parent
 /// choices reuse that list minus the category currently in `selected`, so when this runs with a
 /// category selected it is not offered as its own parent.
 /// </summary>
 async System.Threading.Tasks.Task Refresh(){var cats=await gateway.CategoriesAsync();list.ItemsSource=cats.Where(x=>x.Status=="ACTIVE").OrderBy(x=>x.ParentId).ThenBy(x=>x.SortOrder).ThenBy(x=>x.Name).ToArray();list.DisplayMemberPath="Name";parent.ItemsSource=list.ItemsSource.Cast<PosCategoryProjection>().Where(x=>selected==null||x.Id!=selected.Id).ToArray();}
 /// <summary>
 /// When a list reset leaves nothing picked, this returns early and `selected` keeps its value. The
 /// parent combo is matched by Id, so a null ParentId leaves no parent chosen.
 /// </summary>
 void Select(object sender,System.Windows.Controls.SelectionChangedEventArgs e){if(list.SelectedItem is not PosCategoryProjection picked)return;selected=picked;name.Text=selected.Name;parent.SelectedValuePath="Id";parent.SelectedValue=selected.ParentId;webshop.IsChecked=selected.WebshopEnabled;}
 /// <summary>
 /// An empty name is thrown and caught, so it shows in the status text like a gateway error. With
 /// no parent chosen, null is sent. New categories get sort order 0; edits keep the existing sort
 /// order and send the loaded Version. A fresh Guid is passed on every attempt.
 /// </summary>
 async System.Threading.Tasks.Task Save(){try{if(string.IsNullOrWhiteSpace(name.Text))throw new InvalidOperationException("A név kötelező.");PosCategoryProjection result;Guid? parentValue=(parent.SelectedItem as PosCategoryProjection)?.Id;status.Text="Mentés…";if(selected==null)result=await gateway.CreateCategoryAsync(name.Text.Trim(),parentValue,0,webshop.IsChecked==true,Guid.NewGuid());else result=await gateway.SaveCategoryAsync(selected.Id,name.Text.Trim(),parentValue,selected.SortOrder,webshop.IsChecked==true,selected.Version,Guid.NewGuid());selected=result;await Refresh();status.Text="✓ A kategória tartósan mentve.";}catch(Exception x){status.Text="A művelet sikertelen: "+x.Message;}}
 /// <summary>
 /// Does nothing without a selection or unless the user answers Yes. It sends the loaded Version
 /// and a fixed reason text, then clears `selected` before reloading.
 /// </summary>
 async System.Threading.Tasks.Task Deactivate(){if(selected==null)return;if(System.Windows.MessageBox.Show("A kategória csak akkor inaktiválható, ha nincs használatban. Folytatja?","Megerősítés",System.Windows.MessageBoxButton.YesNo)!=System.Windows.MessageBoxResult.Yes)return;try{await gateway.DeactivateCategoryAsync(selected.Id,selected.Version,"Physical POS Tester manager action",Guid.NewGuid());selected=null;await Refresh();status.Text="✓ A kategória inaktiválva.";}catch(Exception x){status.Text="A művelet sikertelen: "+x.Message;}}
}
