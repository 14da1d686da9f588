/*
 * Keeps the window's product catalogue, the three barcode lookup dictionaries built from it, and
 * the sales cart with its deposit (DRS) line. Products come from a bundled TSV file overlaid by
 * saved storage, from remote merges matched by EAN, or from tester replacements matched by
 * CentralId; the merge and replacement paths rebuild or update the lookups before refreshing the
 * product list. Scans and product clicks resolve to a product and reach AddProduct, which merges
 * cart lines and keeps one deposit line last, sized from the merchandise lines. Every cart change
 * recomputes totals through PosTenderTotals and writes them into the summary text blocks.
 */
using System.IO; using System.Collections.Generic; using System.Collections.ObjectModel; using System.Media; using System.Windows; using System.Windows.Controls; using System.Windows.Data; using System.Windows.Input; using System.Windows.Media.Imaging; using Jallavan.Application; using Jallavan.Infrastructure; namespace DorleNix; public partial class MainWindow:Window{
 /// <summary>
 /// _realtimeDeltaApplying stays true for the whole update and the finally block clears it even
 /// when indexing throws. Matches use non-empty CentralIds only, and a match is updated field by
 /// field so the existing object is kept. An incoming product with an empty CentralId never matches
 /// and is appended. Two existing products sharing a CentralId make ToDictionary throw.
 /// </summary>
 internal void ReplaceTesterProducts(IEnumerable<Product> fresh){_realtimeDeltaApplying=true;try{var products=fresh.ToArray();var existing=_products.Where(x=>x.CentralId!=Guid.Empty).ToDictionary(x=>x.CentralId);var stored=new List<Product>(products.Length);foreach(var product in products){if(existing.TryGetValue(product.CentralId,out var current)){current.Ean=product.Ean;current.Stock=product.Stock;current.Price=product.Price;current.Name=product.Name;current.AuthorityName=product.AuthorityName;current.Category=product.Category;current.Amount=product.Amount;current.Unit=product.Unit;current.HasDrs=product.HasDrs;current.AgeRestricted=product.AgeRestricted;current.WebshopEnabled=product.WebshopEnabled;current.PackageEan=product.PackageEan;current.PackageQuantity=product.PackageQuantity;current.Barcodes=product.Barcodes.ToList();current.DrsQuantity=product.DrsQuantity;current.Version=product.Version;current.ImagePath=product.ImagePath;current.PrimaryCategoryId=product.PrimaryCategoryId;current.TaxClassId=product.TaxClassId;
     current.DrsConfigurationId=product.DrsConfigurationId;current.PurchaseCostBrutto=product.PurchaseCostBrutto;current.TargetGrossMargin=product.TargetGrossMargin;stored.Add(current);}else{_products.Add(product);stored.Add(product);}}
 // Each product's index is updated before the list refresh, so lookups made during the refresh
 // already see the new barcodes.
 foreach(var product in stored)UpdateBarcodeIndex(product);RefreshProducts();if(Content is MenuWindow menu)foreach(var product in stored)menu.RefreshRemoteProduct(product);}finally{_realtimeDeltaApplying=false;}
}
 /// <summary>
 /// Index entries are removed by CentralId (an empty one, by the product itself) before re-adding, so barcodes a product no longer
 /// carries stop resolving to it; a deleted product ends up with no entries at all.
 /// </summary>
 void UpdateBarcodeIndex(Product product){foreach(var key in _barcodeAuthority.Where(x=>ReferenceEquals(x.Value.Item1,product)||product.CentralId!=Guid.Empty&&x.Value.Item1.CentralId==product.CentralId).Select(x=>x.Key).ToArray())_barcodeAuthority.Remove(key);foreach(var key in _byEan.Where(x=>ReferenceEquals(x.Value,product)||product.CentralId!=Guid.Empty&&x.Value.CentralId==product.CentralId).Select(x=>x.Key).ToArray())_byEan.Remove(key);foreach(var key in _byPackageEan.Where(x=>ReferenceEquals(x.Value,product)||product.CentralId!=Guid.Empty&&x.Value.CentralId==product.CentralId).Select(x=>x.Key).ToArray())_byPackageEan.Remove(key);if(product.IsDeleted)return;
  // A product without bindings gets them built from its EANs, and the product's own list is
  // changed. The PACK binding carries PackageQuantity as its multiplier and is only built when
  // that quantity exceeds 1.
  if(product.Barcodes.Count==0)
  {
    if(!string.IsNullOrWhiteSpace(product.Ean))product.Barcodes.Add(new ProductBarcodeBinding(product.Ean,"UNIT",1m,true));
    if(!string.IsNullOrWhiteSpace(product.PackageEan)&&product.PackageQuantity>1)product.Barcodes.Add(new ProductBarcodeBinding(product.PackageEan,"PACK",product.PackageQuantity,true));
  }
 // A barcode owned by a different CentralId throws. The same CentralId simply takes the entry
 // over, and two products that both have an empty CentralId count as the same owner here.
 foreach(var binding in product.Barcodes.Where(x=>x.Searchable)){if(_barcodeAuthority.TryGetValue(binding.Value,out var owner)&&owner.Item1.CentralId!=product.CentralId)throw new InvalidOperationException("DUPLICATE_LOCAL_BARCODE_AUTHORITY");_barcodeAuthority[binding.Value]=(product,binding);}
 // The EAN maps follow the same rule as the bindings: package EANs are indexed only for packs of
 // two or more.
 if(!string.IsNullOrWhiteSpace(product.Ean))_byEan[product.Ean]=product;if(!string.IsNullOrWhiteSpace(product.PackageEan)&&product.PackageQuantity>1)_byPackageEan[product.PackageEan]=product;}
 /// <summary>
 /// The header check keeps the Info column from being inserted again when Loaded fires more than
 /// once. The badge is collapsed whenever the line's IsAgeRestricted is false.
 /// </summary>
 void AddCartInfoColumn(){Loaded+=(_,_)=>{if(CartGrid.Columns.Any(c=>c.Header?.ToString()=="Info"))return;var factory=new FrameworkElementFactory(typeof(AgeInfoBadge));factory.SetBinding(VisibilityProperty,new Binding("IsAgeRestricted"){Converter=new BooleanToVisibilityConverter()});CartGrid.Columns.Insert(1,new DataGridTemplateColumn{Header="Info",Width=48,IsReadOnly=true,CellTemplate=new DataTemplate{VisualTree=factory}});};}
 /// <summary>
 /// Local products are keyed by EAN without regard to case, and the first of any duplicates wins.
 /// Incoming products are skipped while a change for that EAN is pending or when they are older
 /// than the saved version. An equal version is still applied. New EANs are added as received,
 /// without the normalization below.
 /// </summary>
 void MergeRemoteProducts(IEnumerable<Product> remote){var index=_products.GroupBy(x=>x.Ean,StringComparer.OrdinalIgnoreCase).ToDictionary(x=>x.Key,x=>x.First(),StringComparer.OrdinalIgnoreCase);foreach(var incoming in remote){if(_sync.HasPending(incoming.Ean)||_sync.IsOlderThanSaved(incoming.Ean,incoming.Version))continue;index.TryGetValue(incoming.Ean,out var local);if(local!=null&&incoming.Version<local.Version)continue;if(local!=null){local.ImageHash=incoming.ImageHash;if(!string.IsNullOrEmpty(incoming.ImagePath))local.ImagePath=incoming.ImagePath;}if(local==null){_products.Add(incoming);continue; }
  // EAN is the match key and is not overwritten. Example: PackageQuantity 1 with a package EAN
  // becomes 2, and no package EAN gives 0. DrsQuantity is at least 1, and a name containing DRS
  // forces the deposit. SyncedStock is reset to the incoming stock.
  local.Name=incoming.Name;local.Price=incoming.Price;local.Category=incoming.Category;local.Amount=incoming.Amount;local.Unit=incoming.Unit;local.HasDrs=incoming.HasDrs||incoming.Name.Contains("DRS",StringComparison.OrdinalIgnoreCase);local.WebshopEnabled=incoming.WebshopEnabled;local.WebshopCategories=incoming.WebshopCategories;local.PackageEan=incoming.PackageEan;local.PackageQuantity=string.IsNullOrWhiteSpace(incoming.PackageEan)?0:Math.Max(2,incoming.PackageQuantity);local.Barcodes=incoming.Barcodes.ToList();local.DrsQuantity=Math.Max(1,incoming.DrsQuantity);local.Stock=incoming.Stock;local.SyncedStock=local.Stock;local.Version=incoming.Version;local.IsDeleted=incoming.IsDeleted;local.IsLocal=false;}
  // A merge can change many barcodes at once, so all three lookups are rebuilt from scratch before
  // the whole list is saved.
  RebuildBarcodeIndex();_storage.Save(_storage.ProductsPath,_products);RefreshProducts();if(Content is MenuWindow menu)menu.RefreshRemoteProducts();}
 void LoadProducts(){
 // A missing TSV returns before saved products are read, so storage is not loaded either.
 var path=Path.Combine(AppContext.BaseDirectory,"Assets","products.tsv"); if(!File.Exists(path))return;
 // The first row is a header.
 foreach(var line in File.ReadLines(path).Skip(1)){
 var p=line.Split('\t');if(p.Length<6)continue;
 _syncEans.Add(p[0].Trim());
 // Columns are EAN, name, price, category, amount, unit, then optional DRS flag, webshop flag,
 // package quantity, deposit units and package EAN. Numbers parse in invariant culture, and a
 // failed parse gives 0, or 1 for the two quantities.
 _products.Add(new Product{Ean=p[0].Trim(),Name=p[1],Price=decimal.TryParse(p[2],System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var pr)?pr:0,Category=p[3],Amount=decimal.TryParse(p[4],System.Globalization.NumberStyles.Any,System.Globalization.CultureInfo.InvariantCulture,out var am)?am:0,Unit=p[5],Stock=0,HasDrs=p.Length>6&&bool.TryParse(p[6],out var drs)&&drs||p[1].Contains("DRS",StringComparison.OrdinalIgnoreCase),WebshopEnabled=p.Length>7&&bool.TryParse(p[7],out var webshop)&&webshop,PackageQuantity=p.Length>8&&int.TryParse(p[8],out var package)?Math.Max(1,package):1,DrsQuantity=p.Length>9&&int.TryParse(p[9],out var drsQuantity)?Math.Max(1,drsQuantity):1,PackageEan=p.Length>10?p[10].Trim():""});
 }
 // A saved product replaces the first bundled one with the exact same EAN and is appended at the
 // end.
 foreach(var local in _storage.Load<Product>(_storage.ProductsPath)){var existing=_products.FirstOrDefault(x=>x.Ean==local.Ean);if(existing!=null)_products.Remove(existing);_products.Add(local);}
 }
 /// <summary>
 /// Typed text wins and shows at most 120 search results. Otherwise a category other than "MIND"
 /// shows up to 119 products without a real EAN after an add tile, and "MIND" shows nothing.
 /// </summary>
 void RefreshProducts()
{
    var query = ScannerBox.Text.Trim();
    if (query.Length > 0)
    {
        ProductList.ItemsSource =
            ProductBrowserRules
                .Select(_products, _sales, new HashSet<string>(), query, true)
                .Take(120)
                .ToList();
        return;
    }

    if (_category != "MIND")
    {
        var normal = _products
            .Where(p => !p.IsDeleted &&
                        p.Category == _category &&
                        (string.IsNullOrWhiteSpace(p.Ean) ||
                         p.Ean.StartsWith("NOEAN:")))
            .Take(119)
            .ToList();

        // The sentinel EAN of the add tile is recognised in ProductButton_Click.
        normal.Insert(
            0,
            new Product
            {
                Ean = "__ADD_NO_EAN__",
                Name = "＋ Új vonalkód nélküli termék • kép hozzáadása",
                Category = _category
            });

        ProductList.ItemsSource = normal;
        return;
    }

    ProductList.ItemsSource = Array.Empty<Product>();
}
 /// <summary>
 /// This uses the same binding and duplicate rules as UpdateBarcodeIndex, but deleted products are
 /// left out entirely.
 /// </summary>
 void RebuildBarcodeIndex(){_byEan.Clear();_byPackageEan.Clear();_barcodeAuthority.Clear();foreach(var product in _products.Where(x=>!x.IsDeleted)){if(product.Barcodes.Count==0){if(!string.IsNullOrWhiteSpace(product.Ean))product.Barcodes.Add(new ProductBarcodeBinding(product.Ean,"UNIT",1m,true));if(!string.IsNullOrWhiteSpace(product.PackageEan)&&product.PackageQuantity>1)product.Barcodes.Add(new ProductBarcodeBinding(product.PackageEan,"PACK",product.PackageQuantity,true));}foreach(var binding in product.Barcodes.Where(x=>x.Searchable))
 {if(_barcodeAuthority.TryGetValue(binding.Value,out var owner)&&owner.Item1.CentralId!=product.CentralId)throw new InvalidOperationException("DUPLICATE_LOCAL_BARCODE_AUTHORITY");_barcodeAuthority[binding.Value]=(product,binding);}
 if(!string.IsNullOrWhiteSpace(product.Ean))_byEan[product.Ean]=product;if(!string.IsNullOrWhiteSpace(product.PackageEan)&&product.PackageQuantity>1)_byPackageEan[product.PackageEan]=product;}}
 void AddProduct(Product p, int quantity = 1,int? packageDrsQuantity=null){
   if(!businessUsable||_payment?.IsCompleting==true)return;
  // Deposit units per item use integer division with a floor of 1. Example: a 6-pack scan with
  // DrsQuantity 2 passes 12, and 12 / 6 gives 2. An existing line keeps its fee once set and takes
  // the latest units per item.
  DismissSalePopup();quantity=Math.Max(1,quantity);var drsPerLine=p.HasDrs?Math.Max(1,(packageDrsQuantity??quantity)/quantity):1;var existing=_cart.FirstOrDefault(x=>x.Ean==p.Ean); if(existing!=null){existing.HasDrsFee=existing.HasDrsFee||p.HasDrs;existing.DrsUnitsPerItem=drsPerLine;existing.Quantity+=quantity;}
  else {existing=new CartLine{Ean=p.Ean,Name=p.Name,OriginalPrice=p.Price,Quantity=quantity,HasDrsFee=p.HasDrs,DrsUnitsPerItem=drsPerLine,ImagePath=p.ImagePath};
    // New lines go in before the deposit line so that it stays last.
    HookLine(existing);var i=_cart.ToList().FindIndex(x=>x.IsDrs);if(i<0)_cart.Add(existing);else _cart.Insert(i,existing);}
  UpdateDrsLine();ClearOperatorSelection();ResetNumericInput();RefreshTotals();RevealCartLine(existing);
 }
 void HookLine(CartLine line){
  // Deposit lines are never age-restricted. For OPEN: codes, the category is the text before the
  // last colon, so "OPEN:X:5" checks "X", and text without a colon is used whole.
  if(line.IsDrs)line.IsAgeRestricted=false;
  else if(_byEan.TryGetValue(line.Ean,out var product))
    line.IsAgeRestricted=product.AgeRestricted||ProductDisplayRules.IsAdult(product);
  else if(line.Ean.StartsWith("OPEN:",StringComparison.OrdinalIgnoreCase))
  {
    var value=line.Ean[5..];var separator=value.LastIndexOf(':');
    line.IsAgeRestricted=ProductDisplayRules.IsAdultCategory(separator<0?value:value[..separator]);
  }
  // Only merchandise quantity changes resize the deposit line, while any property change refreshes
  // the totals.
  line.PropertyChanged+=(_,e)=>{if(!line.IsDrs&&e.PropertyName=="Quantity")UpdateDrsLine();RefreshTotals();};
 }
 void UpdateDrsLine(){
   // Example: two lines of quantity 2 with 6 units each plus three single units give 2×6 + 3 = 15
   // deposits.
   var f=_cart.Where(x=>!x.IsDrs&&x.HasDrsFee).Sum(x=>x.Quantity*Math.Max(1,x.DrsUnitsPerItem));
   // Only the first deposit line survives, and any others are removed.
   var drs=_cart.Where(x=>x.IsDrs).ToList();var l=drs.FirstOrDefault();foreach(var extra in drs.Skip(1))_cart.Remove(extra);
   if(f==0){if(l!=null)_cart.Remove(l);return;}
   // The line is created at 50 per unit.
   if(l==null){l=new CartLine{Ean="DRS",Name="DRS visszaváltási díj",OriginalPrice=50,IsDrs=true,ImagePath="pack://application:,,,/Assets/DRS.jpg"};_cart.Add(l);}
   // The guard avoids raising a quantity change when the count is unchanged.
   if(l.Quantity!=f)l.Quantity=f;
   if(_cart.LastOrDefault()!=l){_cart.Remove(l);_cart.Add(l);}
 }
 /// <summary>
 /// Every deposit line is dropped and a fresh one is built, so its quantity is recomputed from the
 /// merchandise lines alone.
 /// </summary>
 void NormalizeDrs(){foreach(var line in _cart.Where(x=>x.IsDrs).ToList())_cart.Remove(line);UpdateDrsLine();}
 decimal Subtotal=>_cart.Sum(x=>x.Total);decimal ProductSubtotal=>_cart.Where(x=>!x.IsDrs).Sum(x=>x.Total);decimal DrsTotal=>_cart.Where(x=>x.IsDrs).Sum(x=>x.Total);
 /// <summary>
 /// The cart discount applies to merchandise lines without their own discount, per unit as the
 /// offline gateway prices the percent sent on those lines (whole forints, midpoint away from
 /// zero); the deposit stays undiscounted. Example: 3 × 250 at 15% is 3 × 213 = 639.
 /// </summary>
 decimal MerchandisePayable=>_cart.Where(x=>!x.IsDrs).Sum(x=>x.HasDiscount?x.Total:Jallavan.Application.HufPromotionPriceCalculator.Apply(x.DiscountedPrice,_cartDiscount)*x.Quantity);decimal Total=>MerchandisePayable+DrsTotal;
 /// <summary>
 /// The cash totals feed both the summary labels and the shown rounding.
 /// </summary>
 PosTenderTotals CashTotals=>PosTenderTotals.Create(MerchandisePayable,DrsTotal,true);
 /// <summary>
 /// The totals are read once so every label shows the same rounding. The displayed subtotal is
 /// merchandise plus rounding, and Items.Refresh redraws the line totals.
 /// </summary>
 void RefreshTotals(){var totals=CashTotals;ProductQuantityText.Text=$"{_cart.Where(x=>!x.IsDrs).Sum(x=>x.Quantity):N0} db";DrsQuantityText.Text=$"{_cart.Where(x=>x.IsDrs).Sum(x=>x.Quantity):N0} db";SubtotalText.Text=$"{totals.Merchandise+totals.Rounding:N0} Ft";DrsTotalText.Text=$"{DrsTotal:N0} Ft";RoundingText.Text=$"{totals.Rounding:+0;-0;0} Ft";DiscountText.Text=_cartDiscount>0?$"{UiLanguage.Choose("Kedvezmény","Giảm giá")} -{_cartDiscount:0.##}%":"";TotalText.Text=$"{totals.Final:N0} Ft";CartCountText.Text=$"{_cart.Where(x=>!x.IsDrs).Sum(x=>x.Quantity)} {UiLanguage.Choose("tétel","mặt hàng")}";HeldButton.Content=$"{UiLanguage.Choose("FÉLRETETT KOSÁR","GIỎ TẠM LƯU")} ({_held.Count})";CartGrid.Items.Refresh();}
 /// <summary>
 /// A width of 0 means the panel is not laid out yet and keeps the large fonts. Only widths under
 /// 205 switch to compact sizes.
 /// </summary>
 void ApplyResponsiveSummary(){var compact=SummaryPanel.ActualWidth>0&&SummaryPanel.ActualWidth<205;TotalText.FontSize=compact?42:64;TotalText.LineHeight=compact?46:68;SubtotalText.FontSize=DrsTotalText.FontSize=compact?14:17;RoundingText.FontSize=compact?13:15;ProductQuantityText.FontSize=DrsQuantityText.FontSize=compact?11:13;}
 /// <summary>
 /// Enter skips the debounce timer and searches at once.
 /// </summary>
 void ScannerBox_KeyDown(object sender,KeyEventArgs e){if(e.Key!=Key.Enter)return;_searchTimer.Stop();RefreshProducts();e.Handled=true;}
 void ProcessBarcode(string code){if(!businessUsable)return;
   if(_barcodeAuthority.TryGetValue(code,out var matched))
   {
     // Multipliers are truncated and clamped, so 6.0 gives 6 and 0.5 gives 1.
     var multiplier=decimal.ToInt32(decimal.Clamp(decimal.Truncate(matched.Item2.Multiplier),1m,int.MaxValue));
     // Deposit products pass multiplier × DrsQuantity so that AddProduct can derive units per
     // item.
     AddProduct(matched.Item1,multiplier,matched.Item1.HasDrs?multiplier*Math.Max(1,matched.Item1.DrsQuantity):0);ScannerBox.Clear();return;
   }
  // An unknown code opens a modeless dialog that is tracked in _newBarcode until it closes.
  // Failures of the alert sound are ignored.
  if(code.Length>0){
     DismissSalePopup();
     var dialog=new NewBarcodeDialog(code){Owner=this};
     _newBarcode=dialog;try{SystemSounds.Asterisk.Play();}catch{}
     new PopupBarcodeInput(dialog,PopupScanned);
     dialog.Closed+=(_,_)=>{
       _newBarcode=null;
       // The menu opens for the scanned code only when the dialog asked for it.
       if(dialog.AddRequested)OpenMenu(code,null);
     };
     dialog.Show();ScannerBox.Clear();}}
 /// <summary>
 /// The buffer is emptied first, so each scan is used once. Input counts as a barcode when forced,
 /// when it is at least 8 characters, or when it is at least 4 characters and contains an ASCII
 /// letter. "1234" is dropped and "AB12" is processed.
 /// </summary>
 void CommitScannedBarcode(bool forcedBarcode){var code=_scanBuffer.Trim();_scanBuffer="";if(_searchOpen||code.Length==0)return;var isBarcode=forcedBarcode||code.Length>=8||(code.Length>=4&&code.Any(char.IsAsciiLetter));if(isBarcode){ResetNumericInput();ProcessBarcode(code);}SearchOpenButton.Focus();}
 /// <summary>
 /// The timer debounces typing, while an empty box refreshes at once.
 /// </summary>
 void ScannerBox_TextChanged(object sender,TextChangedEventArgs e){_searchTimer.Stop();if(ScannerBox.Text.Length==0)RefreshProducts();else _searchTimer.Start();}
  /// <summary>
  /// The add tile opens the menu with a new NOEAN: code of 32 hex digits and the tile's category.
  /// Tester mode blocks this.
  /// </summary>
  void ProductButton_Click(object sender,RoutedEventArgs e){if(sender is Button b&&b.Tag is Product p){if(p.Ean=="__ADD_NO_EAN__"){if(_testerMode){ShowTesterFeatureUnavailable();return;}OpenMenu($"NOEAN:{Guid.NewGuid():N}",p.Category);return;}var selectedAction=CaptureSearchAction(p);
  // The failure is recorded and then rethrown. Focus is queued at Input priority so that it runs
  // after the search closes.
  SetSearchCrashContext("ProductButton.Click",selectedAction);try{if(AddMatchedProduct(selectedAction)){CloseSearch();_=Dispatcher.BeginInvoke(()=>Keyboard.Focus(SearchOpenButton),System.Windows.Threading.DispatcherPriority.Input);}}catch(Exception ex){TesterCrashDiagnostics.Record("ProductButton.Click",ex,false);throw;}}}
  /// <summary>
  /// A double-click adds the product but leaves the search open.
  /// </summary>
  void ProductList_DoubleClick(object sender,MouseButtonEventArgs e){if(ProductList.SelectedItem is Product selected)AddMatchedProduct(selected);}
  /// <summary>
  /// A context stored on the product takes precedence. Otherwise one is built from the match
  /// fields, and a blank matched barcode becomes null.
  /// </summary>
  static ProductSearchActionContext CaptureSearchAction(Product selected)
  {
   return selected.SearchActionContext??new ProductSearchActionContext(
    selected.CentralId,
    selected.Ean,
    selected.MatchedQuery,
    string.IsNullOrWhiteSpace(selected.MatchedBarcode)?null:selected.MatchedBarcode,
    selected.MatchedBarcodeRole,
    selected.MatchedBarcodeMultiplier,
    selected.Version);
  }
  bool AddMatchedProduct(Product selected)=>AddMatchedProduct(CaptureSearchAction(selected));
}
