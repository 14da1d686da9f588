/*
 * Saves the product editor's values to the central catalogue in ordered steps: create or edit the
 * product, adjust stock, remove the image, upload a new image, then reload the editor from the
 * saved card. Between calls the session keeps the last draft, the operation ids and the accepted
 * flags, so saving the same values again after a failure reuses the ids and skips steps already
 * accepted. The window's centralSavePending flag blocks overlapping saves and is cleared in the
 * finally block. The remaining members are small handlers for the clock, popups, subscriptions,
 * dispatcher marshalling, barcode and search timers, and deferred activation.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using Jallavan.M2;

namespace DorleNix;

public partial class MainWindow
{
    private sealed partial class CentralEditorSession
    {
        public async Task SaveAsync(ProductEditorWindow.QaEditorValues values)
        {
            if(opening is null)
            {
                // A new product (no opened card) must name a category that exists among the
                // central category values.
                if(string.IsNullOrWhiteSpace(values.Category)||!window.centralCategories.Values.Contains(values.Category)) throw new InvalidDataException(UiLanguage.Choose("Válasszon termékcsoportot.","Chọn nhóm hàng để lưu mặt hàng."));
            }
            // Only one central save may run at a time across the window.
            if(window.centralSavePending) throw new InvalidDataException("Chờ thao tác lưu hiện tại hoàn tất.");
            // With no previously opened values everything counts as changed, so new products
            // always pass the metadata checks below.
            var metadataChanged=openedValues is null||HasCentralMetadataChanges(openedValues,values);
            if(metadataChanged)
            {
                // The EAN pattern is checked only for new products: 4 to 256 letters, digits or `_
                // . : / -`. One fixed code is refused outright.
                if(values.Amount<=0||string.IsNullOrWhiteSpace(values.Unit)||(opening is null&&!Regex.IsMatch(values.Ean,@"\A[A-Za-z0-9_.:/-]{4,256}\z"))||values.Ean=="00000005000000") throw new InvalidDataException("Kiểm tra EAN, giá, quy cách và đơn vị.");
            }
            var existingEan=opening?.Barcode??window.centralProducts.GetValueOrDefault(id)?.Ean;
            // An existing product's EAN cannot change; the EAN comes from the opening card or from
            // the cached central product.
            if(existingEan!=null&&values.Ean!=existingEan) throw new InvalidDataException("Mã EAN của mặt hàng đã có không thể đổi.");
            // A blank pack code becomes null, which means no pack barcode is sent.
            var packCode=string.IsNullOrWhiteSpace(values.PackCode)?null:values.PackCode.Trim();
            int? packQuantity=null;
            if(metadataChanged&&packCode!=null)
            {
                // Pack codes must be 4 to 20 digits and differ from the EAN. The quantity must
                // parse as an integer of at least 2, so "6" passes while "1" or "2.5" is refused.
                if(!Regex.IsMatch(packCode,@"\A[0-9]{4,20}\z")||packCode==values.Ean||packCode=="00000005000000"||!int.TryParse(values.PackQuantity,out var quantity)||quantity<2) throw new InvalidDataException("Kiểm tra mã lốc và nhập số lượng nguyên từ 2 trở lên.");
                packQuantity=quantity;
            }
            // A retry is the same draft as the previous attempt, compared with the type's ==
            // operator. On a retry the operation ids below stay unchanged.
            var retry=lastDraft==values;
            if(!retry)
            {
                // For a new draft after a partial success, the base and original stock are
                // refreshed from what central accepted, so the stock delta is not applied twice.
                if(acceptedProduct&&existingEan!=null) editingBase=window.centralCards.GetValueOrDefault(existingEan);
                if(acceptedStock&&window.centralProducts.TryGetValue(id,out var acceptedProductState)) originalStock=acceptedProductState.CentralStock??originalStock;
            }
            var mappedCategoryId=openedCategories.GetValueOrDefault(values.Category);
            Guid? primaryCategoryId;
            // A missing category mapping yields Guid.Empty, which is sent as null. An unchanged
            // category on an existing card keeps that card's primary category id.
            if(values.Category!=openedCategory||editingBase is null) primaryCategoryId=mappedCategoryId==Guid.Empty?null:mappedCategoryId;
            else primaryCategoryId=editingBase.PrimaryCategoryId;
            var drsConfigurationId=values.Drs?editingBase?.DrsConfigurationId??window.defaultCentralDrs:null;
            if(metadataChanged&&values.Drs&&!drsConfigurationId.HasValue) throw new InvalidDataException("Không tìm thấy cấu hình DRS 50 Ft trên Central.");
            // With DRS on, the quantity is at least 1: a base value of 0 or none gives 1, and a
            // base value of 2 stays 2. With DRS off it is 0.
            var drsQuantity=values.Drs?Math.Max(1m,editingBase?.DrsQuantityPerMerchandiseUnit??0m):0m;
            decimal stock=values.ExactStock??values.Stock;
            // Rounding to 6 decimals must not change the value; for example, 1.2345678 rounds to
            // 1.234568 and is rejected.
            if(decimal.Round(stock,6)!=stock) throw new InvalidDataException("Tồn kho chỉ hỗ trợ tối đa 6 chữ số thập phân.");
            var unit=values.Unit=="db"?"pcs":values.Unit;
            // The editor shows "pcs" as "db". If the entered unit equals the base's displayed
            // unit, the base's stored spelling is sent unchanged.
            if(values.Unit==(editingBase?.Unit=="pcs"?"db":editingBase?.Unit)) unit=editingBase!.Unit;
            if(editingBase is null&&stock<0) throw new InvalidDataException("Tồn kho ban đầu phải từ 0 trở lên.");
            if(!retry)
            {
                // Fresh operation ids are created only for a new draft, so a retried call carries
                // the same ids as the failed one.
                productOperation=Guid.NewGuid();
                inventoryOperation=Guid.NewGuid();
                imageOperation=Guid.NewGuid();
                acceptedProduct=acceptedStock=false;
                lastDraft=values;
            }
            var baseCard=editingBase;
            if(metadataChanged&&(openedValues is null||HasBasketSensitiveChanges(openedValues,values)))
            {
                // Changes that affect baskets are refused while the EAN sits in the current cart
                // or any held cart.
                if(window._cart.Any(line=>line.Ean==values.Ean)||window._held.Any(cart=>cart.Lines.Any(line=>line.Ean==values.Ean))) throw new InvalidDataException("Bỏ mặt hàng khỏi giỏ hiện tại và giỏ tạm trước khi sửa thông tin.");
            }
            window.centralSavePending=true;
            window.RefreshCentralStatus();
            try
            {
                // This step is skipped when an earlier attempt with these values already got the
                // product accepted.
                if(metadataChanged&&!acceptedProduct)
                {
                    var legacyAlias=UsesLegacyAlias(baseCard,values.Ean);
                    // Legacy aliases send neither EAN nor barcodes, which is only allowed when the
                    // card has at most one PACK or CASE barcode.
                    if(legacyAlias&&baseCard!.Barcodes.Count(code=>code.Role is "PACK" or "CASE")>1) throw new InvalidDataException("Mặt hàng có nhiều mã lốc hoặc két. Hãy giữ nguyên cấu hình mã để sửa thông tin.");
                    var barcodes=legacyAlias?null:BuildCentralBarcodeMappings(baseCard,values.Ean,packCode,packQuantity);
                    CentralQaCatalogue.MutationResult result;
                    if(baseCard is null)
                    {
                        // CREATE carries the initial stock, which is why the stock step is marked
                        // accepted right after it.
                        result=await window.centralQa.MutateAsync(window.centralScope,"CREATE",id,new{Id=id,values.Ean,values.Name,values.Amount,Unit=unit,values.Price,PackCode=packCode,PackQuantity=packQuantity,PrimaryCategoryId=primaryCategoryId,values.TaxClassId,values.AgeRestricted,values.Drs,DrsConfigurationId=drsConfigurationId,DrsQuantityPerMerchandiseUnit=drsQuantity,values.Webshop,Stock=stock,OperationId=productOperation,Barcodes=barcodes},null);
                    }
                    else
                    {
                        // Webshop is sent only when it differs from the card; null leaves it
                        // unchanged.
                        bool? webshop=values.Webshop==baseCard.WebshopEnabled?null:values.Webshop;
                        result=await window.centralQa.MutateAsync(window.centralScope,"EDIT",id,new{Ean=legacyAlias?null:values.Ean,values.Name,values.Amount,Unit=unit,values.Price,PackCode=packCode,PackQuantity=packQuantity,PrimaryCategoryId=primaryCategoryId,baseCard.TaxClassId,baseCard.PurchaseCostBrutto,baseCard.TargetGrossMargin,values.AgeRestricted,values.Drs,DrsConfigurationId=drsConfigurationId,DrsQuantityPerMerchandiseUnit=drsQuantity,Webshop=webshop,baseCard.Version,OperationId=productOperation,Barcodes=barcodes},baseCard);
                    }
                    var saved=result.Product??throw new InvalidDataException("Central chưa trả về mặt hàng đã lưu.");
                    window.ApplyCentralProduct(saved,result.Stock);
                    acceptedProduct=true;
                    // Later comparisons measure changes against the values central just accepted.
                    openedValues=values;
                    if(baseCard is null)
                    {
                        acceptedStock=true;
                        editor.LockCentralEan();
                    }
                }
                // Only the difference is sent; for example, stock 12 against an original of 10
                // posts +2.
                if(!acceptedStock&&stock!=originalStock)
                {
                    await window.SaveCentralStockAsync(id,stock-originalStock,inventoryOperation);
                    acceptedStock=true;
                }
                if(values.RemoveImage)
                {
                    // The digest of the base card's image identifies the image being removed.
                    var removed=await window.centralQa.MutateAsync(window.centralScope,"IMAGE_REMOVE",id,new{OperationId=imageOperation,Digest=CentralQaImages.Digest(baseCard?.Image)},null);
                    if(removed.Product is {} removedProduct) window.ApplyCentralProduct(removedProduct,null);
                }
                // An image is uploaded only when a path is set and it differs from the one shown
                // at open.
                if(values.ImagePath.Length>0&&values.ImagePath!=imageAtOpen)
                {
                    var uploaded=await window.centralQa.MutateAsync(window.centralScope,"IMAGE",id,new{values.ImagePath,OperationId=imageOperation},null);
                    var imageReference=uploaded.ImageReference??throw new InvalidDataException("Central chưa xác nhận ảnh mặt hàng.");
                    if(uploaded.Product is {} uploadedProduct) window.ApplyCentralProduct(uploadedProduct,null);
                    if(window.centralCards.TryGetValue(values.Ean,out var card))
                    {
                        window.centralCards[values.Ean]=card with{Image=imageReference};
                        // The image load is started without awaiting it, so the save does not wait
                        // for the download.
                        if(window.centralProducts.TryGetValue(id,out var imageProduct)) _=window.LoadCentralImageAsync(imageProduct);
                    }
                }
                // After success the editor is reset from the saved card. The accepted flags and
                // lastDraft are cleared so the next save starts a fresh sequence.
                if(window.centralCards.TryGetValue(values.Ean,out var savedBase))
                {
                    opening=editingBase=savedBase;
                    product.Ean=values.Ean;
                    var stockDisplay=window.centralProducts[savedBase.Id].StockDisplay;
                    editor.ConfirmCentralValues(savedBase,stockDisplay);
                    var confirmed=editor.ReadQaEditorValues();
                    openedValues=confirmed;
                    openedCategory=confirmed.Category;
                    originalStock=stockDisplay;
                    imageAtOpen=confirmed.ImagePath;
                    acceptedProduct=acceptedStock=false;
                    lastDraft=null;
                    editor.LockCentralEan();
                    editor.ConfigureDeletion(()=>window.ConfirmDeleteProductAsync(window.centralProducts[savedBase.Id],false));
                }
            }
            finally
            {
                // Runs on success or failure, so a thrown step never leaves saving blocked. Queued
                // offline sales are then drained in the background.
                window.centralSavePending=false;
                window.RefreshCentralStatus();
                _=window.DrainOfflineSalesAsync();
            }
        }
    }
    private void UpdateClock()
    {
        // Shows the date and time on two lines.
        ClockText.Text=DateTime.Now.ToString("yyyy.MM.dd\nHH:mm:ss");
    }
    private void ClockTimer_Tick(object? sender,EventArgs e)
    {
        UpdateClock();
    }
    private void StopClockTimer(object? sender,EventArgs e)
    {
        _clockTimer.Stop();
    }
    private void SalePopupBackdrop_MouseDown(object sender,MouseButtonEventArgs e)
    {
        // While a payment is completing, backdrop clicks are swallowed so the popup stays open.
        if(_payment?.IsCompleting??false)
        {
            e.Handled=true;
            return;
        }
        DismissSalePopup();
    }
    private void ReapplyLanguage(object? sender,EventArgs e)
    {
        UiLanguage.ApplyTree(this);
    }
    private void DetachLanguageAndShutdown(object? sender,EventArgs e)
    {
        UiLanguage.Changed-=RefreshLanguage;
        Application.Current.Shutdown();
    }
    private void DetachThemeChanged(object? sender,EventArgs e)
    {
        PosTheme.Changed-=RefreshThemeButton;
    }
    private void DetachReceiptChanged(object? sender,EventArgs e)
    {
        PosPreferences.ReceiptChanged-=RefreshStoreIdentity;
    }
    private void CustomerDisplay_Refresh(object sender,RoutedEventArgs e)
    {
        RefreshCustomerDisplay();
    }
    private void DetachDevicesChanged(object? sender,EventArgs e)
    {
        PosPreferences.DevicesChanged-=RefreshCustomerDisplay;
        customerDisplay?.Close();
    }
    private void ReportConnectionStatus(bool online)
    {
        // BeginInvoke queues the update on the UI thread without blocking the calling thread.
        Dispatcher.BeginInvoke(new Action(()=>SetConnectionStatus(online)));
    }
    private void ReportConnectionDetail(string detail)
    {
        Dispatcher.BeginInvoke(new Action(()=>ConnectionText.ToolTip=detail));
    }
    private void MergeRemoteProductsOnUi(List<Product> products)
    {
        // Invoke blocks the caller until the merge finishes on the UI thread.
        Dispatcher.Invoke(()=>MergeRemoteProducts(products));
    }
    private void ApplyCentralImage(string ean,string? hash,string? path)
    {
        Dispatcher.Invoke(()=>
        {
            var product=_products.FirstOrDefault(candidate=>candidate.Ean==ean);
            // Ignores the result if the product is gone, its image hash has changed since the
            // request, or a sync for the EAN is still pending.
            if(product is null||product.ImageHash!=hash||_sync.HasPending(ean))return;
            product.ImagePath=path;_storage.Save(_storage.ProductsPath,_products);RefreshProducts();
            if(Content is MenuWindow menu)menu.RefreshRemoteProducts();
        });
    }
    private void QuantityInput_MouseDown(object sender,MouseButtonEventArgs e)
    {
        ResetBarcodeBurst();
        _manualQuantityMode=true;
        _quantityEntryFresh=false;
        // Select-all is queued at Input priority so it runs after the current mouse handling
        // rather than inside it.
        Dispatcher.BeginInvoke(new Action(QuantityInput.SelectAll),DispatcherPriority.Input);
    }
    private void QuantityInput_LostKeyboardFocus(object sender,KeyboardFocusChangedEventArgs e)
    {
        _manualQuantityMode=false;
    }
    private void SearchTimer_Tick(object? sender,EventArgs e)
    {
        // Stopping on each tick makes the timer fire once per burst of typing.
        _searchTimer.Stop();
        NormalizeSalesSearchScan();
        RefreshProducts();
    }
    private void BarcodeBurstTimer_Tick(object? sender,EventArgs e)
    {
        CommitBarcodeBurst();
    }
    private void BarcodeBurst_Reset(object? sender,EventArgs e)
    {
        ResetBarcodeBurst();
    }
    private async void CentralHistoryTimer_Tick(object? sender,EventArgs e)
    {
        await RefreshCentralHistoryAsync();
    }
    private async void RestoreLocalSale_Loaded(object sender,RoutedEventArgs e)
    {
        await RestoreLocalSaleAsync();
    }
    private RoutedEventHandler LoadMissingCentralImagesWhenLive(CentralQaCatalogue central)
    {
        return (_,_)=>
        {
            // Missing images are fetched only when the catalogue did not start from cache.
            if(!central.StartedFromCache) LoadMissingCentralImagesAsync();
        };
    }
    private void StopCentralTimers(object? sender,EventArgs e)
    {
        centralHistoryTimer.Stop();
        offlineAuthorityRefreshTimer.Stop();
        centralSales.Dispose();
    }
    private void RestoreCheckoutLayout_Loaded(object sender,RoutedEventArgs e)
    {
        RestoreCheckoutLayout();
    }
    private void ActivateWhenIdle(object sender,RoutedEventArgs e)
    {
        // Activation waits until the dispatcher is idle, after loading work has finished.
        Dispatcher.BeginInvoke(new Action(ActivateAfterLoad),DispatcherPriority.ApplicationIdle);
    }
    private void ActivateAfterLoad()
    {
        UiLanguage.ApplyTree(this);
        Activate();
        Focus();
        Keyboard.Focus(this);
        // A command-line switch feeds a fixed barcode through the normal scan path.
        if(Environment.GetCommandLineArgs().Contains("--test-new-barcode")) ProcessBarcode("9876543210987");
    }
}
