/*
 * Shows a fixed-size modal dialog with a label, a text box prefilled with `initial`, and cancel
 * and save buttons. It can also show a delete button and a row of percentage preset buttons.
 * Callers read `Value` and `DeleteRequested` once the dialog closes with true. Preset and delete
 * buttons also close it with true, so callers must check `DeleteRequested` before trusting
 * `Value`.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Media;
using System.Net.Http;
using System.Text.Json;
using System.Security.Cryptography;
using System.Net.Mail;
using Microsoft.Win32;
using Jallavan.Application;

namespace DorleNix;

public sealed class PromptWindow:Window
{
 private readonly TextBox _input;
 public string Value=>_input.Text;
 public bool DeleteRequested{get;private set;}
 public PromptWindow(string title,string label,string initial="",int[]? presets=null,bool allowDelete=false)
 {
 _input=new TextBox{FontSize=24,Margin=new Thickness(0,12,0,12)};
 Title=title;Width=460;Height=presets is null?210:275;WindowStartupLocation=WindowStartupLocation.CenterOwner;
 ResizeMode=ResizeMode.NoResize;Resources.MergedDictionaries.Add(new ResourceDictionary{Source=new Uri("PosDesignResources.xaml",UriKind.Relative)});Background=PosDesign.Brush("#151D27");Foreground=PosDesign.Brush("#EEF3FA");PosDesign.Attach(this);
 // Final height is 250 without presets and 300 with them; the delete block adds 50 more.
 Height=presets is null?250:300;
 _input.Text=initial;
 var cancel=new Button{Content="MÉGSE",Width=120,Height=42,IsCancel=true,Margin=new Thickness(8)};
 var save=new Button{Content="MENTÉS",Width=120,Height=42,IsDefault=true,Margin=new Thickness(8)};
 // Save only sets DialogResult; cancel relies on IsCancel, so Escape closes with false and Enter
 // counts as save.
 save.Click+=(_,_)=>DialogResult=true;
 var panel=new StackPanel{Margin=new Thickness(22)};
 panel.Children.Add(new TextBlock{Text=label,FontSize=18,FontWeight=FontWeights.SemiBold});
 panel.Children.Add(_input);
 panel.Children.Add(new StackPanel{Orientation=Orientation.Horizontal,HorizontalAlignment=System.Windows.HorizontalAlignment.Right,Children={cancel,save}});
 Content=panel;
 foreach(var button in new[]{cancel,save}){button.BorderThickness=new Thickness(1);button.BorderBrush=PosDesign.Brush("#354355");button.Background=PosDesign.Brush("#293747");button.Foreground=PosDesign.Brush("#EEF3FA");}
 save.Background=PosDesign.Brush("#206844");
 // The delete button is inserted before the last child, which is the cancel/save row, so it sits
 // just above those buttons.
 if(allowDelete&&Content is StackPanel pricePanel)
 {
  var delete=new Button{Content=UiLanguage.Choose("Csoport törlése","Xóa nhóm"),Height=38,Foreground=PosDesign.Brush("#FF9AA9"),Background=PosDesign.Brush("#472B35"),BorderBrush=PosDesign.Brush("#754450"),Margin=new Thickness(0,0,0,7)};
  delete.Click+=(_,_)=>{DeleteRequested=true;DialogResult=true;};
  pricePanel.Children.Insert(pricePanel.Children.Count-1,delete);
  Height+=50;
 }
 // The preset row goes in at index 1, between the label and the text box. With presets {5,10} the
 // grid has two columns, and clicking "10%" sets the text to "10" and closes the dialog.
 if(presets is not null&&Content is StackPanel priceContent)
 {
  var row=new UniformGrid{Columns=presets.Length};
  foreach(var preset in presets)
  {
   var b=new Button{Content=$"{preset}%",Margin=new Thickness(4),Height=36};
   b.Click+=(_,_)=>{_input.Text=preset.ToString();DialogResult=true;};
   row.Children.Add(b);
  }
  priceContent.Children.Insert(1,row);
 }
 // Focusing and selecting on load lets the first keystroke replace the initial text.
 Loaded+=(_,_)=>{_input.Focus();_input.SelectAll();};
 }
}
