/*
 * Keeps the POS window's product and category data in step with the central catalogue, and saves
 * category, price, amount and stock edits back through `centralQa.MutateAsync`. Category and
 * inline edits set `centralSavePending` while they wait, and category edits refuse to start while
 * it is set. Category and stock requests store their body or operation id under a key before
 * sending and drop it only after success, so a retry after a failure resends the same operation.
 * Confirmed results flow back through `ApplyCentralCategories`, `ApplyCentralProduct` or
 * `ApplyCentralStock`, and these refresh the local lists and the open menu. Product editing runs
 * in a loop: each scan inside the editor can close it and open the next product.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Threading;
using Jallavan.M2;
namespace DorleNix {
public partial class MainWindow:Window {
 bool salesCategoryShortcut;
 bool offlineAuthorityTimerWired,offlineAuthorityPreparing,offlineAuthorityPrepared,offlineAuthorityRefreshRequested,offlineDrainRunning;
 readonly CentralQaCatalogue centralQa;
 readonly CentralQaCatalogue.Scope centralScope;
 CentralQaSales centralSales;
 CentralQaSales.OfflineSummary offlineQueueSummary;
 CentralQaSales.CatalogueSummary localCatalogueSummary;
 bool centralHistoryBusy,centralHistoryRequested;
 Guid? defaultCentralDrs;
 /// <summary>
 /// Set while `OpenCentralProductEditor` runs its loop, so a second call returns at once instead of
 /// opening another editor.
 /// </summary>
 bool centralEditorOpen;
 /// <summary>
 /// Written by the editor's scanner callback and read after the editor closes; null ends the editor
 /// loop, while a code opens the editor again for that product.
 /// </summary>
 string nextEditorBarcode;
 bool centralUpdateBusy;long salesLastCharacter;
 string centralConnectionStatus,lastCentralUpdate;
 /// <summary>
 /// True while a category, price, amount or stock mutation is awaited; category edits and deletes
 /// throw instead of starting while it is set.
 /// </summary>
 bool centralSavePending;
 CartLine repeatOpenLine;int customerPending;bool customerSyncRunning,customerSyncStarted;
 ProductEditorWindow retainedEditor;
 TaskCompletionSource resumeEditor;
 #region Customer display
 CustomerDisplayWindow customerDisplay;
 bool receiptSettingsRefreshing;
 #endregion
 #region Fullscreen (cashier mode)
 WindowState beforeFullscreenState;WindowStyle beforeFullscreenStyle;ResizeMode beforeFullscreenResize;
 bool fullscreen;
 #endregion
 bool paymentInvoiceSyncRunning=false;
 #region Quality assurance
 string qaPackagePath;
 bool webshopBadgeStarted;CentralQaCatalogue.WebTestReply latestWebshopReply;
 #endregion
 readonly Storage _storage;readonly SyncService _sync;
 decimal _cartDiscount;
 bool _searchOpen,_manualQuantityMode,_menuOpen,_online;
 PaymentWindow _payment;NewBarcodeDialog _newBarcode;ProductEditorWindow _newEditor;
 CartAutoScroll _cartAutoScroll;
 bool _updatingDrs;
 Point _dragStart;
 TextBox activeCartQuantityEditor;
 bool _closeAllowed,_closingInProgress;
 bool CanEditCentralCategory(string group)=>centralCategories.ContainsValue(group);
 /// <summary>
 /// Merges incoming records and skips any whose stored version is higher or whose record is equal,
 /// returning early when nothing was taken. The id-to-name map is then rebuilt from active records
 /// only. Names that clash case-insensitively get the first eight hex digits of their id appended,
 /// so two active "Drinks" groups show as "Drinks [xxxxxxxx]" with different suffixes.
 /// </summary>
 void ApplyCentralCategories(IEnumerable<CentralQaCatalogue.Category> changed) {bool changedAny=false;foreach(var category in changed){if(centralCategoryRecords.TryGetValue(category.Id,out var existing)&&(existing.Version>category.Version||existing==category))continue;centralCategoryRecords[category.Id]=category;changedAny=true;}if(!changedAny)return;
  // Snapshot taken before clearing, because the renamed and removed sets below compare old display
  // names with the rebuilt ones.
  var known=centralCategories.ToArray();
  centralCategories.Clear();
  foreach(var group in centralCategoryRecords.Values.Where(category=>category.Status=="ACTIVE").GroupBy(category=>category.Name,StringComparer.OrdinalIgnoreCase)){
   var duplicate=group.Skip(1).Any();
   foreach(var category in group)centralCategories.Add(category.Id,duplicate?$"{category.Name} [{category.Id.ToString("N")[..8]}]":category.Name);
  }
  // Maps each old display name to its new one for ids that still exist, which also covers names
  // that gained or lost a duplicate suffix.
  var renamed=known.Where(pair=>centralCategories.TryGetValue(pair.Key,out var name)&&name!=pair.Value).ToDictionary(pair=>pair.Value,pair=>centralCategories[pair.Key],StringComparer.OrdinalIgnoreCase);
  var removed=known.Where(pair=>!centralCategories.ContainsKey(pair.Key)).Select(pair=>pair.Value).ToHashSet(StringComparer.OrdinalIgnoreCase);
  // Walks backwards so `RemoveAt` does not shift entries not yet checked; a removed selected
  // category falls back to "MIND".
  if(removed.Count>0){for(int index=_categories.Count-1;index>=0;index--)if(removed.Contains(_categories[index]))_categories.RemoveAt(index);if(removed.Contains(_category))_category="MIND";_storage.Save(_storage.CategoriesPath,_categories);}
  // Every cached card's product takes its category again from the card's primary category id, so
  // renamed or removed groups are reflected.
  foreach(var (ean,card) in centralCards)if(_byEan.TryGetValue(ean,out var product))product.Category=CentralCategory(card.PrimaryCategoryId);
  if(renamed.Count>0){for(int index=0;index<_categories.Count;index++)if(renamed.TryGetValue(_categories[index],out var name))_categories[index]=name;if(renamed.TryGetValue(_category,out var selected))_category=selected;_storage.Save(_storage.CategoriesPath,_categories);}
  if(Content is MenuWindow menu){menu.RemapQaGroups(renamed);menu.RefreshRemoteProducts();}
  if(centralCards.Count>0)RefreshProducts();
 }
 /// <summary>
 /// A null `oldName` means create: the id stays `Guid.Empty`, `current` is null and
 /// `CATEGORY_CREATE` is sent; a non-null name with no matching id throws.
 /// </summary>
 async Task EditCentralCategoryAsync(string oldName,string name) {
  var id=centralCategories.FirstOrDefault(item=>item.Value==oldName).Key;
  if(oldName!=null&&id==Guid.Empty)throw new InvalidDataException(UiLanguage.Choose("A termékcsoport már nem elérhető.","Nhóm hàng này không còn khả dụng."));
  var current=centralCategoryRecords.GetValueOrDefault(id);
  if(current?.Name==name)return;
  // Uniqueness is checked case-insensitively against other active records only, so an inactive
  // record may share the name.
  if(centralCategoryRecords.Values.Any(group=>group.Id!=id&&group.Status=="ACTIVE"&&group.Name.Equals(name,StringComparison.OrdinalIgnoreCase)))throw new InvalidDataException("Már létezik ilyen nevű termékcsoport.");
  if(centralSavePending)throw new InvalidDataException(UiLanguage.Choose("Várja meg a folyamatban lévő mentést.","Chờ thao tác lưu hiện tại hoàn tất."));
  // The key holds id, target name and version, so retrying the same rename reuses the stored body
  // with its operation id. A new category gets the highest sort order plus one, and
  // `DefaultIfEmpty` makes the first one 1.
  var key=(id,name,current?.Version??0L);
  if(!centralCategoryOperations.TryGetValue(key,out var body))centralCategoryOperations[key]=body=new(name,current?.ParentId,current?.SortOrder??centralCategoryRecords.Values.Select(category=>category.SortOrder).DefaultIfEmpty().Max()+1,current?.WebshopEnabled??false,current?.Version??0L,Guid.NewGuid());
  centralSavePending=true;RefreshCentralStatus();
  try {
   var category=(await centralQa.MutateAsync(centralScope,current==null?"CATEGORY_CREATE":"CATEGORY_RENAME",id,body)).Category??throw new InvalidDataException(UiLanguage.Choose("A Central még nem igazolta vissza a termékcsoportot.","Central chưa xác nhận nhóm hàng."));
   // The stored operation is removed only after Central returns a category; on any exception it
   // stays for the next attempt.
   ApplyCentralCategories([category]);centralCategoryOperations.Remove(key);
  } finally {centralSavePending=false;RefreshCentralStatus();}
 }
 async Task DeleteCentralCategoryAsync(string name) {
  var id=centralCategories.FirstOrDefault(pair=>pair.Value==name).Key;
  if(id==Guid.Empty||!centralCategoryRecords.TryGetValue(id,out var category))throw new InvalidDataException(UiLanguage.Choose("A csoport már nem található.","Nhóm hàng không còn tồn tại."));
  if(centralSavePending)throw new InvalidDataException(UiLanguage.Choose("Várja meg a mentést.","Chờ thao tác lưu hiện tại hoàn tất."));
  // Keyed by id and version, so repeated deletes of the same version share one operation id until
  // one succeeds.
  var key=(id,category.Version);
  if(!categoryRemovalOperations.TryGetValue(key,out var operation))categoryRemovalOperations[key]=operation=Guid.NewGuid();
  centralSavePending=true;RefreshCentralStatus();
  try {
   var result=(await centralQa.MutateAsync(centralScope,"CATEGORY_DELETE",id,new CategoryChange(category.Name,category.ParentId,category.SortOrder,category.WebshopEnabled,category.Version,operation))).Category??throw new InvalidDataException("Central chưa xác nhận xóa nhóm.");
   ApplyCentralCategories([result]);categoryRemovalOperations.Remove(key);
  } finally {centralSavePending=false;RefreshCentralStatus();}
 }
 /// <summary>
 /// Edits only Price or Amount, and only if the card still holds `original`. It refuses while the
 /// product is in the current cart or any held cart, so lines already scanned keep their values.
 /// </summary>
 async Task SaveCentralNumberInlineAsync(Product product,string field,decimal original,decimal desired) {
  if(field!="Price"&&field!="Amount")throw new InvalidDataException("INVALID_INLINE_FIELD");
  if(!centralCards.TryGetValue(product.Ean,out var card))throw new InvalidDataException("Mặt hàng không còn trong danh mục.");
  if((field=="Price"?card.Price:card.Amount)!=original)throw new InvalidDataException("Thông tin vừa thay đổi. Hãy kiểm tra giá trị mới rồi sửa lại.");
  if(_cart.Any(line=>line.Ean==product.Ean)||_held.Any(cart=>cart.Lines.Any(line=>line.Ean==product.Ean)))throw new InvalidDataException("Bỏ mặt hàng khỏi giỏ hiện tại và giỏ tạm trước khi sửa thông tin.");
  // Legacy cards carry their codes as aliases with no UNIT barcode; for them the request sends
  // null for both Ean and Barcodes.
  bool legacy=UsesLegacyAlias(card,product.Ean);
  if(legacy&&card.Barcodes!=null&&card.Barcodes.Count(code=>code.Role=="PACK"||code.Role=="CASE")>1)throw new InvalidDataException("Mặt hàng có nhiều mã lốc/két cũ. Hãy kiểm tra cấu hình mã trong thông tin mặt hàng.");
  // For other cards with no UNIT barcode, the product's own code is added first as a UNIT barcode
  // with quantity 1, ahead of the existing codes.
  var barcodes=legacy?null:card.Barcodes==null||!card.Barcodes.Any(code=>code.Role=="UNIT")?new[]{new CentralQaCatalogue.Barcode(product.Ean,"UNIT",1,true)}.Concat(card.Barcodes??Array.Empty<CentralQaCatalogue.Barcode>()).ToArray():card.Barcodes;
  centralSavePending=true;RefreshCentralStatus();
  try {
   var result=await centralQa.MutateAsync(centralScope,"EDIT",card.Id,new{Ean=legacy?null:product.Ean,card.Name,Amount=field=="Amount"?desired:card.Amount,card.Unit,Price=field=="Price"?desired:card.Price,PackCode=card.PackageEan,PackQuantity=card.PackageQuantity,card.PrimaryCategoryId,card.TaxClassId,card.PurchaseCostBrutto,card.TargetGrossMargin,card.AgeRestricted,card.Drs,card.DrsConfigurationId,card.DrsQuantityPerMerchandiseUnit,card.Version,OperationId=Guid.NewGuid(),Barcodes=barcodes},card);
   // Applies the returned product and stock, then starts draining offline sales without awaiting
   // it.
   ApplyCentralProduct(result.Product??throw new InvalidDataException("Không nhận được mặt hàng đã lưu."),result.Stock);DrainOfflineSalesAsync();
  } finally {centralSavePending=false;RefreshCentralStatus();}
 }
 /// <summary>
 /// Compares against the displayed stock, not the card. The operation id is reused when the same
 /// original and desired pair is retried; for example, 10 to 7 sends a delta of -3.
 /// </summary>
 async Task SaveCentralStockInlineAsync(Product product,decimal original,decimal desired) {
  if(!centralCards.TryGetValue(product.Ean,out var card))throw new InvalidOperationException(UiLanguage.Choose("A termék már nem található.","Mặt hàng không còn trong danh mục."));
  if(product.StockDisplay!=original)throw new InvalidOperationException(UiLanguage.Choose("A készlet megváltozott. Ellenőrizze az új értéket.","Tồn kho vừa thay đổi. Hãy kiểm tra số mới rồi sửa lại."));
  if(!inlineStockOperations.TryGetValue(card.Id,out var request)||request.Item1!=original||request.Item2!=desired)inlineStockOperations[card.Id]=request=(original,desired,Guid.NewGuid());
  // The entry is removed only after success, so a failed save keeps its operation id for the
  // retry.
  await SaveCentralStockAsync(card.Id,desired-original,request.Item3);inlineStockOperations.Remove(card.Id);
 }
 async Task SaveCentralStockAsync(Guid productId,decimal delta,Guid operationId) {
  // The signed delta becomes a direction and an absolute quantity: -3 is sent as OUT 3, +5 as IN
  // 5.
  var movement=await centralQa.MutateAsync(centralScope,"STOCK",productId,new{ProductId=productId,Direction=delta>0?"IN":"OUT",Quantity=Math.Abs(delta),Reason="DATA_CORRECTION",Note="JALLAVAN POS catalogue",OperationId=operationId});
  var stock=movement.Stock??throw new InvalidDataException(UiLanguage.Choose("A Central nem igazolta vissza a készletet.","Central chưa trả về số tồn đã xác nhận."));
  var stockVersion=movement.StockVersion??throw new InvalidDataException(UiLanguage.Choose("A Central nem igazolta vissza a készletet.","Central chưa trả về số tồn đã xác nhận."));
  // A movement marked local reloads the whole local inventory; otherwise the returned stock and
  // version are applied directly.
  if(movement.Local)await RefreshLocalInventoryAsync();else ApplyCentralStock(new(productId,stock,stockVersion));
  DrainOfflineSalesAsync();
 }
 static string NoCentralGroup=>UiLanguage.Choose("Nincs termékcsoport", "Chưa phân nhóm");
 void AddCentralProduct() => OpenCentralProductEditor(new Product{Unit="db",Amount=1});
 /// <summary>
 /// `async void` entry point. The loop ends when the editor closes without a scan or the window
 /// unloads. A scanned code reopens the editor on the known product, or on a new product built from
 /// the code, with a sound only for unknown codes.
 /// </summary>
 async void OpenCentralProductEditor(Product product) {
  if(centralEditorOpen)return;centralEditorOpen=true;
  try {do{
   nextEditorBarcode=null;await ShowCentralProductEditorAsync(product);
   var code=nextEditorBarcode;if(code==null)break;UpdateMenuScannedProductQuery(code);
   product=centralScans.TryGetValue(code,out var existing)?existing.Item1:NewProductFromScannedCode(code);
   if(!centralScans.ContainsKey(code))PosNotificationSound.PlayNewBarcode();
  } while(IsLoaded);
  } finally {centralEditorOpen=false;}
 }
 void UpdateMenuScannedProductQuery(string code) {
  if(!_menuOpen)return;
  if(Content is MenuWindow menu)menu.UpdateScannedProductQuery(code);
 }
 async Task ShowCentralProductEditorAsync(Product product) {
  // Image loading is awaited first, so the load-state check below guards against the window
  // closing during that wait.
  if(product.Ean.Length>0)await LoadCentralImageAsync(product);
  var opening=centralCards.GetValueOrDefault(product.Ean);
  if(!IsLoaded)return;
  // A product without a code (prefix `NOEAN:`) from a category that exists centrally keeps that
  // category. Otherwise the category is reset to the no-group label when the card lacks a primary
  // category the map still knows.
  bool missingCodeFromPosCategory=opening==null&&product.Ean.StartsWith("NOEAN:",StringComparison.Ordinal)&&centralCategories.Values.Contains(product.Category);
  if(!missingCodeFromPosCategory&&(opening?.PrimaryCategoryId is not Guid replaceableGroup||!centralCategories.ContainsKey(replaceableGroup)))product.Category=NoCentralGroup;
  var editor=new ProductEditorWindow(product,opening==null,CentralGroups(),new PosUser{Role="manager"}){Owner=this};
  editor.ConfigureImagePresence(opening?.Image!=null);
  // Operation ids start empty and are passed by value to the draft saves; only deletion assigns a
  // new one here.
  bool acceptedProduct=false,acceptedStock=false;CentralQaCatalogue.Card lastDraft=null;CentralQaCatalogue.Card editingBase=opening;Guid productOperation=Guid.Empty,inventoryOperation=Guid.Empty,imageOperation=Guid.Empty;
  string imageAtOpen=product.ImagePath,openedCategory=product.Category;decimal originalStock=opening?.AvailableQuantity??0;Guid id=opening?.Id??Guid.NewGuid();
  // Name-to-id snapshot taken at open, so drafts resolve categories by the names the editor was
  // built with.
  Dictionary<string,Guid> openedCategories=centralCategories.ToDictionary(item=>item.Value,item=>item.Key);
  ProductEditorWindow.QaEditorValues openedValues=null;
  // The offline save callback reviews a new coded product first, clears the editor for the next
  // item, then stores the draft.
  editor.ConfigureCentralQa(CentralGroups(),centralTaxes,opening==null,async values=>{
   if(opening==null&&product.Ean.Length>0)await ShowOfflineProductReviewAsync(product);
   if(opening==null)editor.ClearForNextProductLocally();else editor.ClearLocallySelectedImage();
   await ApplyProductOfflineDraftAsync(editor,product,opening,id,id,productOperation,inventoryOperation,imageOperation,openedCategories);
  });
  if(opening!=null)openedValues=editor.ReadQaEditorValues();
  OpenCentralEditorSession(editor,product,opening,id,openedCategories);
  if(opening==null&&product.Ean.Length>0)editor.LockCentralEan();
  if(missingCodeFromPosCategory)editor.PresetNoCodeCategory(openedCategory);
  // Deletion exists only for cards that already exist. It queues `PRODUCT_DELETE` offline with a
  // fresh operation id, applies it locally, resets the search cache and starts offline work when
  // online.
  if(opening!=null) editor.ConfigureDeletion(async()=>{
   productOperation=Guid.NewGuid();id=opening.Id;editor.CaptureScanFields();var draft=editor.ApplyCentralChanges(opening);
   await offlineCentralQa.DeleteLatestAsync(centralScope,"PRODUCT_DELETE",opening.Id,draft,productOperation);
   ApplyLocalProductSave("Sản phẩm ngoại tuyến",opening.Id,opening);matchingCache=offlineCentralQa;localSearchKey=string.Empty;
   if(App.IsOnline)TriggerOfflineWork();
  });
  editor.InitializeScanSwitch();
  // On a scan the code is stored and the draft saved. The editor closes with a true result only
  // for a new product with "continue" set, a non-null scan and no pending duplicate exit.
  EditorBarcodeInput editorScanner=new(editor,async scanned=>{
   nextEditorBarcode=scanned;await ApplyProductOfflineDraftAsync(editor,product,opening,id,editingBase?.Id??id,productOperation,inventoryOperation,imageOperation,openedCategories);
   editor.DialogResult=!offlineDuplicateWaitsForIntentionalExit&&opening==null&&editor.ContinueWithNextProduct&&scanned!=null;
  },editor.CaptureScanFields);
  try {
   await ShowRetainedEditorAsync(editor);
  } finally {
   // Disposed in `finally` so the scanner is released even if showing the editor throws.
   editorScanner.Dispose();
  }
 }
 /// <summary>
 /// True only when the card has barcodes, none with role UNIT, and an ALIAS equal to the code
 /// ignoring case.
 /// </summary>
 static bool UsesLegacyAlias(CentralQaCatalogue.Card card,string code) => card?.Barcodes is{Length:>0} barcodes&&!barcodes.Any(item=>item.Role=="UNIT")&&barcodes.Any(item=>item.Role=="ALIAS"&&item.Value.Equals(code,StringComparison.OrdinalIgnoreCase));
}
}
