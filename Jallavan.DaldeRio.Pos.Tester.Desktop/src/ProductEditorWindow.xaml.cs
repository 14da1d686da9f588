/*
 * Edits a product in a WPF window and, on save or delete, copies only the changed values back to
 * the caller's product. The constructor makes two JSON copies of the incoming product: a baseline
 * as it was opened, and a working copy that the fields fill. It also inserts package, DRS, webshop
 * and image controls into the XAML panel at runtime. Changed keeps the save button state current,
 * and Save_Click or Delete_Click update the working copy, then call Complete to write back the
 * differences. If there are unsaved edits, a close is cancelled and replaced by a prompt.
 */
using System.Globalization;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using Microsoft.Win32;
namespace DorleNix;
public partial class ProductEditorWindow:Window{
 /// <summary>
 /// _loading stays true until the constructor has filled every field, so Changed ignores those
 /// initial assignments and they don't enable saving.
 /// </summary>
 readonly Product _product;bool _loading=true;
 /// <summary>
 /// Set before every intended close so ProductEditorWindow_Closing lets the window go without
 /// prompting.
 /// </summary>
 bool _allowClose;
 readonly Image _imagePreview=new(){Width=150,Height=95,Stretch=Stretch.Uniform};
 readonly CheckBox _webshopBox=new(){Content="MEGJELENIK A WEBSHOPBAN",FontSize=16,FontWeight=FontWeights.SemiBold,Margin=new(0,4,0,8)};
 readonly CheckBox _hasPackageBox=new(){Content="KÜLÖN GYŰJTŐ / CSOMAG VONALKÓD",FontWeight=FontWeights.SemiBold,Margin=new(0,4,0,8)};
 readonly TextBox _packageEanBox=new();
 readonly TextBox _packageQuantityBox=new();
 readonly TextBox _drsQuantityBox=new();
 readonly TextBlock _packageEanLabel=new(){Text="GYŰJTŐ / CSOMAG EAN",FontWeight=FontWeights.SemiBold};
 readonly TextBlock _packageQuantityLabel=new(){Text="DARABSZÁM EGY CSOMAGBAN",FontWeight=FontWeights.SemiBold};
 readonly TextBlock _drsQuantityLabel=new(){Text="DRS DARABSZÁM EGY CSOMAGBAN",FontWeight=FontWeights.SemiBold};
 /// <summary>
 /// Stock as opened; Save_Click compares against it so an unchanged value is not written back.
 /// </summary>
 readonly int _stockAtOpen;
 readonly string _originalImagePath;
 bool _closePromptPending;
 bool _validationAttempted;
 public bool Deleted{get;private set;}
 public bool ModelessMode{get;set;}
 public bool Saved{get;private set;}

 /// <summary>
 /// Only acts in modeless mode; it closes without the unsaved-changes prompt.
 /// </summary>
 public void DiscardDraft(){
  if(!ModelessMode)return;
  _allowClose=true;Close();
 }

 /// <summary>
 /// Diff keys are turned into property names by uppercasing the first letter, for example "price"
 /// becomes Price. Only properties that exist and are writable are copied from the working copy to
 /// the caller's product. EAN, deletion flag and IsLocal are copied whatever the diff says.
 /// </summary>
 void Complete(){
  _target.Ean=_product.Ean;
  var edited=ProductPatch.Values(_product);
  var opened=ProductPatch.Values(_opened);
  var changes=ProductPatch.Diff(opened,edited);
  foreach(var name in changes.Keys){
   var p=typeof(Product).GetProperty(char.ToUpperInvariant(name[0])+name[1..]);
   if(p is not null&&p.CanWrite)p.SetValue(_target,p.GetValue(_product));
  }
  if(_product.ImagePath!=_opened.ImagePath)_target.ImagePath=_product.ImagePath;
  _target.IsDeleted=_product.IsDeleted;
  _target.IsLocal=true;
  // Records the baseline values of just the changed keys, so the receiver knows what each edited
  // field held before this edit.
  _target.EditExpected=opened.Where(x=>changes.ContainsKey(x.Key)).ToDictionary(x=>x.Key,x=>x.Value);
  if(_product.ImagePath!=_opened.ImagePath)_target.EditExpected["imageHash"]=opened["imageHash"];
  Saved=true;
  // A modeless window is not shown as a dialog, so WPF would throw on setting DialogResult; it is
  // closed directly instead.
  if(ModelessMode){Close();return;}
  DialogResult=true;
 }
 readonly StackPanel _webCategories=new();
 /// <summary>
 /// Matched case-insensitively so a ticked name still counts when the taxonomy spells it in a
 /// different case.
 /// </summary>
 readonly HashSet<string> _chosenCategories=new(StringComparer.CurrentCultureIgnoreCase);
 readonly Product _target;
 readonly Product _opened;
 readonly bool _canWebshop;
 void SetupWebCategories(){
  foreach(var value in _product.WebshopCategories)_chosenCategories.Add(value);
  // The subcategory panel goes directly below the category box, and only when that box sits in a
  // StackPanel.
  if(CategoryBox.Parent is StackPanel p)p.Children.Insert(p.Children.IndexOf(CategoryBox)+1,_webCategories);
  CategoryBox.SelectionChanged+=(_,_)=>RefreshWebCategories();
  RefreshWebCategories();
 }
 /// <summary>
 /// Rebuilds the checkboxes for the current category, taken from the selected item or else the
 /// typed text. Ticks live in _chosenCategories, not in the boxes, so they survive switching
 /// categories; Save_Click later drops any that don't belong to the final category.
 /// </summary>
 void RefreshWebCategories(){
  var choices=WebshopTaxonomy.Choices(CategoryBox.SelectedItem?.ToString()??CategoryBox.Text);
  _webCategories.Children.Clear();
  if(choices.Length==0)return;
  _webCategories.Children.Add(new TextBlock{Text="WEBSHOP ALKATEGÓRIÁK",FontWeight=FontWeights.SemiBold,Margin=new(0,8,0,4)});
  foreach(var choice in choices){var box=new CheckBox{Content=choice,IsChecked=_chosenCategories.Contains(choice),Margin=new(0,3,0,3)};box.Checked+=(_,_)=>{_chosenCategories.Add(choice);SaveButton.IsEnabled=true;};box.Unchecked+=(_,_)=>{_chosenCategories.Remove(choice);SaveButton.IsEnabled=true;};_webCategories.Children.Add(box);}
 }
 public ProductEditorWindow(Product product,bool isNew,IEnumerable<string> categories,PosUser? user=null){
  _target=product;
  // Serializing and deserializing gives an independent copy that serves as the baseline for the
  // diff in Complete.
  _opened=System.Text.Json.JsonSerializer.Deserialize<Product>(System.Text.Json.JsonSerializer.Serialize(product))!;
  // The parameter is replaced by a second copy, so edits don't touch the caller's object until
  // Complete copies them over.
  product=System.Text.Json.JsonSerializer.Deserialize<Product>(System.Text.Json.JsonSerializer.Serialize(product))!;
  // Only the "chief" role can toggle the webshop flag; Save_Click writes that flag only when this
  // is true.
  _canWebshop=(user??PosAccount.Current).Role=="chief";_webshopBox.IsEnabled=_canWebshop;
  _originalImagePath=product.ImagePath;
  // If the window closes without saving, the working copy's image path is set back to the one it
  // opened with.
  Closed+=(_,_)=>{if(!Saved)product.ImagePath=_originalImagePath;};
  InitializeComponent();_product=product;_stockAtOpen=product.Stock;
  UnitBox.ItemsSource=new[]{"l","ml","g","kg","db","cs"};
  CategoryBox.ItemsSource=categories;
  EanBox.Text=product.Ean;EanBox.IsReadOnly=!isNew;
  NameBox.Text=product.Name;
  PriceBox.Text=product.Price.ToString("0",CultureInfo.InvariantCulture);
  AmountBox.Text=product.Amount.ToString(CultureInfo.InvariantCulture);
  UnitBox.Text=product.Unit;
  CategoryBox.Text=product.Category;
  // Negative stock is shown as 0.
  StockBox.Text=Math.Max(0,product.Stock).ToString();
  DrsBox.IsChecked=product.HasDrs||product.Name.Contains("DRS",StringComparison.OrdinalIgnoreCase);
  _webshopBox.IsChecked=product.WebshopEnabled;
  // Package mode starts on only when a package EAN exists and the package holds more than one
  // item.
  _hasPackageBox.IsChecked=!string.IsNullOrWhiteSpace(product.PackageEan)&&product.PackageQuantity>1;
  _packageEanBox.Text=product.PackageEan;
  _packageQuantityBox.Text=product.PackageQuantity>1?product.PackageQuantity.ToString():"";
  _drsQuantityBox.Text=Math.Max(1,product.DrsQuantity).ToString();
  _webshopBox.Checked+=Changed;_webshopBox.Unchecked+=Changed;
  _hasPackageBox.Checked+=PackageModeChanged;_hasPackageBox.Unchecked+=PackageModeChanged;
  _packageEanBox.TextChanged+=Changed;_packageQuantityBox.TextChanged+=Changed;_drsQuantityBox.TextChanged+=Changed;
  DeleteButton.Visibility=isNew?Visibility.Collapsed:Visibility.Visible;
  SetupImage();
  SetupWebCategories();
  // Handlers are live from here on. Save starts enabled only for a new product.
  UpdatePackageVisibility();_loading=false;SaveButton.IsEnabled=isNew;
 }
 void SetupImage(){
  // Escape goes through Close, so it gets the same unsaved-changes check as any other close.
  PreviewKeyDown+=(_,e)=>{if(e.Key==System.Windows.Input.Key.Escape){Close();e.Handled=true;}};
  Closing+=ProductEditorWindow_Closing;
  if(CategoryBox.Parent is not StackPanel sp)return;
  var imageButton=new Button{Content="KÉP FELTÖLTÉSE",Background=Brushes.White};imageButton.Click+=Image_Click;
  // The seven package controls are inserted in order just before DrsBox, which pushes DrsBox down.
  // The index is then looked up again so the webshop box lands right after DrsBox.
  int at=Math.Max(0,sp.Children.IndexOf(DrsBox));
  sp.Children.Insert(at++,_hasPackageBox);
  sp.Children.Insert(at++,_packageEanLabel);
  sp.Children.Insert(at++,_packageEanBox);
  sp.Children.Insert(at++,_packageQuantityLabel);
  sp.Children.Insert(at++,_packageQuantityBox);
  sp.Children.Insert(at++,_drsQuantityLabel);
  sp.Children.Insert(at++,_drsQuantityBox);
  sp.Children.Insert(Math.Max(0,sp.Children.IndexOf(DrsBox)+1),_webshopBox);
  sp.Children.Add(_imagePreview);
  sp.Children.Add(imageButton);
  LoadPreview();
 }
 void PackageModeChanged(object s,RoutedEventArgs e){UpdatePackageVisibility();Changed(s,e);}
 void UpdatePackageVisibility(){
  bool package=_hasPackageBox.IsChecked==true;
  _packageEanLabel.Visibility=_packageEanBox.Visibility=_packageQuantityLabel.Visibility=_packageQuantityBox.Visibility=package?Visibility.Visible:Visibility.Collapsed;
  // DRS pac-pac quantity is contextual: irrelevant unless the commercial
  // package has a group barcode and DRS itself is selected.
  bool drs=package&&DrsBox.IsChecked==true;
  _drsQuantityLabel.Visibility=_drsQuantityBox.Visibility=drs?Visibility.Visible:Visibility.Collapsed;
 }
 /// <summary>
 /// A missing file, or one that fails to load, leaves no preview rather than raising an error.
 /// </summary>
 void LoadPreview(){try{_imagePreview.Source=File.Exists(_product.ImagePath)?new System.Windows.Media.Imaging.BitmapImage(new Uri(_product.ImagePath)):null;}catch{_imagePreview.Source=null;}}
 /// <summary>
 /// The picked image is decoded at 360 px wide and saved again as a JPEG at quality 86, under a new
 /// GUID name in local app data. The product then points at that copy, not at the source file.
 /// </summary>
 void Image_Click(object s,RoutedEventArgs e){
  var dialog=new OpenFileDialog{Filter="Képfájlok|*.jpg;*.jpeg;*.png;*.bmp"};if(dialog.ShowDialog(this)!=true)return;
  var folder=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),"5TMarketPOS","product-images");
  Directory.CreateDirectory(folder);
  var target=Path.Combine(folder,Guid.NewGuid().ToString("N")+".jpg");
  var bitmap=new System.Windows.Media.Imaging.BitmapImage();
  // OnLoad reads the whole file during EndInit, so the source is not held open.
  bitmap.BeginInit();bitmap.UriSource=new Uri(dialog.FileName);bitmap.DecodePixelWidth=360;bitmap.CacheOption=System.Windows.Media.Imaging.BitmapCacheOption.OnLoad;bitmap.EndInit();
  var encoder=new System.Windows.Media.Imaging.JpegBitmapEncoder{QualityLevel=86};
  encoder.Frames.Add(System.Windows.Media.Imaging.BitmapFrame.Create(bitmap));
  using(var stream=File.Create(target))encoder.Save(stream);
  _product.ImagePath=target;
  LoadPreview();SaveButton.IsEnabled=true;
 }
 /// <summary>
 /// Before any failed save, every edit enables Save. Once a save has failed, Save stays disabled
 /// until all fields validate.
 /// </summary>
 void Changed(object s,RoutedEventArgs e){if(_loading)return;if(s==NameBox&&NameBox.Text.Contains("DRS",StringComparison.OrdinalIgnoreCase))DrsBox.IsChecked=true;if(s==DrsBox)UpdatePackageVisibility();SaveButton.IsEnabled=!_validationAttempted||ValidateFields();}
 /// <summary>
 /// Every check runs, with no early exit, so each invalid box gets a red border and each valid one
 /// gets its default border back.
 /// </summary>
 internal bool ValidateFields(){
  // A decimal comma is accepted, so "12,5" parses as 12.5; negative numbers fail.
  static bool Number(string value)=>decimal.TryParse(value.Replace(',', '.'),NumberStyles.AllowDecimalPoint|NumberStyles.AllowLeadingSign,CultureInfo.InvariantCulture,out var parsed)&&parsed>=0;
  bool valid=true;
  void Check(System.Windows.Controls.TextBox box,bool ok){
   valid&=ok;
   if(ok){box.ClearValue(Control.BorderBrushProperty);box.ClearValue(Control.BorderThicknessProperty);}
   else{box.BorderBrush=Brushes.IndianRed;box.BorderThickness=new Thickness(2);}
  }
  Check(EanBox,!string.IsNullOrWhiteSpace(EanBox.Text));
  Check(NameBox,!string.IsNullOrWhiteSpace(NameBox.Text));
  Check(PriceBox,Number(PriceBox.Text));
  Check(AmountBox,Number(AmountBox.Text));
  Check(StockBox,int.TryParse(StockBox.Text,out var stock)&&stock>=0);
  // Package EAN and quantity are required only in package mode, and the DRS count only when DRS is
  // also ticked.
  Check(_packageEanBox,_hasPackageBox.IsChecked!=true||!string.IsNullOrWhiteSpace(_packageEanBox.Text));
  Check(_packageQuantityBox,_hasPackageBox.IsChecked!=true||(int.TryParse(_packageQuantityBox.Text,out var quantity)&&quantity>1));
  Check(_drsQuantityBox,_hasPackageBox.IsChecked!=true||DrsBox.IsChecked!=true||(int.TryParse(_drsQuantityBox.Text,out var drs)&&drs>0));
  return valid;
 }
 void Save_Click(object s,RoutedEventArgs e){
  _validationAttempted=true;
  if(!ValidateFields()){SaveButton.IsEnabled=false;return;}
  // Can't fail here, because ValidateFields has already accepted this text.
  decimal price=decimal.Parse(PriceBox.Text.Replace(',','.'),CultureInfo.InvariantCulture);
  _product.WebshopCategories=_chosenCategories.Where(x=>WebshopTaxonomy.Choices(CategoryBox.Text).Contains(x)).ToList();_product.Ean=EanBox.Text.Trim();_product.Name=NameBox.Text.Trim();_product.Price=price;decimal amount;decimal.TryParse(AmountBox.Text.Replace(',','.'),NumberStyles.Any,CultureInfo.InvariantCulture,out amount);_product.Amount=amount;_product.Unit=UnitBox.Text.Trim();_product.Category=CategoryBox.Text.Trim();int.TryParse(StockBox.Text,out var q);
  int.TryParse(_packageQuantityBox.Text,out var packageQuantity);
  int.TryParse(_drsQuantityBox.Text,out var drsQuantity);
  // Reopening an existing product must not write the same quantity back as a
  // physical correction; new products may still start with an opening stock.
  if(q!=Math.Max(0,_stockAtOpen))_product.Stock=Math.Max(0,q);_product.PackageEan=_hasPackageBox.IsChecked==true?_packageEanBox.Text.Trim():"";
  _product.PackageQuantity=_hasPackageBox.IsChecked==true?packageQuantity:0;
  // The DRS count is 1 unless both package mode and DRS are on.
  _product.DrsQuantity=_hasPackageBox.IsChecked==true&&DrsBox.IsChecked==true?Math.Max(1,drsQuantity):1;
  _product.HasDrs=DrsBox.IsChecked==true||_product.Name.Contains("DRS",StringComparison.OrdinalIgnoreCase);
  if(_canWebshop)_product.WebshopEnabled=_webshopBox.IsChecked==true;
  // _allowClose is set first because Complete may call Close, which would otherwise prompt.
  _product.IsDeleted=false;_product.IsLocal=true;_allowClose=true;SaveButton.IsEnabled=false;Complete();
 }
 /// <summary>
 /// After confirmation, the product is marked deleted and Complete passes that flag to the caller's
 /// product.
 /// </summary>
 void Delete_Click(object s,RoutedEventArgs e){if(MessageBox.Show(UiLanguage.T("Biztosan végleg törli ezt a terméket?"),UiLanguage.T("Megerősítés"),MessageBoxButton.YesNo,MessageBoxImage.Warning)==MessageBoxResult.Yes){_product.IsDeleted=true;_product.IsLocal=true;Deleted=true;_allowClose=true;Complete();}}
 void Cancel_Click(object s,RoutedEventArgs e)=>Close();
 void ProductEditorWindow_Closing(object? sender,System.ComponentModel.CancelEventArgs e){
  // The close goes ahead when it was intended, or when nothing has changed and no save has been
  // attempted.
  if(_allowClose||(!SaveButton.IsEnabled&&!_validationAttempted))return;
  e.Cancel=true;
  if(_closePromptPending)return;
  _closePromptPending=true;
  // The prompt is posted so it opens after the cancelled close has returned. The pending flag
  // stops repeated close attempts from stacking prompts. Choice 1 discards, choice 2 saves, and
  // anything else keeps the window open.
  Dispatcher.BeginInvoke(new Action(()=>{try{
   if(!IsVisible)return;
   var prompt=new UnsavedChangesDialog{Owner=this};
   if(prompt.ShowDialog()!=true)return;
   if(prompt.Choice==1){_allowClose=true;Close();}
   else if(prompt.Choice==2)Save_Click(this,new RoutedEventArgs());
  }finally{_closePromptPending=false;}}));
 }
 /// <summary>
 /// Prints from the current field text without saving. Price or amount text that can't be parsed
 /// prints as 0.
 /// </summary>
 void PrintLabel_Click(object s,RoutedEventArgs e){decimal p;decimal.TryParse(PriceBox.Text.Replace(',','.'),NumberStyles.Any,CultureInfo.InvariantCulture,out p);decimal a;decimal.TryParse(AmountBox.Text.Replace(',','.'),NumberStyles.Any,CultureInfo.InvariantCulture,out a);if(!ThermalLabelPrinter.Print(NameBox.Text,EanBox.Text,p,a,UnitBox.Text,DrsBox.IsChecked==true))System.Windows.MessageBox.Show(UiLanguage.T("Az árcímke nem nyomtatható. Állítsa az Xprintert alapértelmezett nyomtatónak."),UiLanguage.T("Nyomtatási hiba"));}
}
