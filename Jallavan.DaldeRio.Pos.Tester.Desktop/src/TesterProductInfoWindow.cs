/*
 * Shows a product editor window that reads the runtime's category and tax-class lists and, for an
 * existing product, its current snapshot, then lets the user edit and save it. Saving validates
 * the form, builds barcode bindings, calls the runtime's create or save method, and then hands the
 * resulting Product to the caller's callback. The callback step is kept apart in
 * CompleteLocalProjection so that a failure there can be retried without a second remote call. A
 * text fingerprint of the form, taken after loading and after each save, drives the
 * unsaved-changes prompts. A group of boolean flags decides whether losing focus, pressing Escape
 * or closing should hide the window, close it silently or ask the user first.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using Jallavan.Application;
using Jallavan.Pos.Desktop.Runtime;

namespace DorleNix;

public sealed class TesterProductInfoWindow:Window
{
    private readonly Product? original;
    private readonly ITesterRuntime runtime;
    private readonly Action<Product>? authoritativeSaved;
    private readonly Dictionary<string,TextBox> fields=new();
    /// <summary>
    /// The category list shows each item's Name and the tax-class list shows its Display; items are
    /// compared by Id when selecting and fingerprinting.
    /// </summary>
    private readonly ComboBox category=new() { MinWidth=250, DisplayMemberPath="Name" },taxClass=new() { MinWidth=250, DisplayMemberPath="Display" };
    private readonly CheckBox age=new() { Content="18+" },drs=new() { Content="DRS" },webshop=new() { Content="WEBSHOP" };
    private readonly CheckBox packageToggle=new() { Content="THÊM MÃ LỐC/KÉT",FontWeight=FontWeights.SemiBold,Margin=new Thickness(5,8,5,4) };
    private readonly StackPanel packageFields=new() { Margin=new Thickness(5,0,5,6) };
    private readonly TextBlock status=new() { TextWrapping=TextWrapping.Wrap,Foreground=Brushes.DarkRed };
    private readonly TextBlock stock=new() { FontSize=24,FontWeight=FontWeights.Bold };
    private readonly Button save=new() { Content="MENTÉS",Padding=new Thickness(18,10,18,10),Background=Brushes.DarkRed,Foreground=Brushes.White };
    /// <summary>
    /// Continuations run asynchronously so code awaiting AcceptanceAuthorityLoaded does not run
    /// inline inside LoadAuthority's finally block.
    /// </summary>
    private readonly TaskCompletionSource<bool> authorityLoadCompletion=new(TaskCreationOptions.RunContinuationsAsynchronously);
    /// <summary>
    /// Baseline that DraftFingerprint is compared against; it is reset after loading and after each
    /// completed save.
    /// </summary>
    private string loadedFingerprint="";
    /// <summary>
    /// When set, ConfirmClose lets the close go through without asking about unsaved changes.
    /// </summary>
    private bool forceClose;
    private bool authorityLoaded;
    private bool temporaryHidden;
    private bool suppressDeactivate;
    /// <summary>
    /// Set while a save or message box is running, so the Deactivated handler does not close the
    /// window meanwhile.
    /// </summary>
    private bool interactionInProgress;
    private bool saving;
    /// <summary>
    /// Keys of the barcode fields whose last check found another owner or failed; Save stays
    /// disabled while this set is not empty.
    /// </summary>
    private readonly HashSet<string> barcodeConflicts=new();
    /// <summary>
    /// Product already returned by the remote save but not yet passed to the callback; while it is
    /// set, Save retries only the local step.
    /// </summary>
    private Product? pendingLocalProjection;
    /// <summary>
    /// Package state before any product is loaded; a new product keeps this value, which has no
    /// package.
    /// </summary>
    private ProductPackageProjection openedPackage=new(ProductPackageState.None,null,null,"PACK",Array.Empty<ProductBarcodeBinding>());
    private IReadOnlyList<ProductBarcodeBinding> openedBindings=Array.Empty<ProductBarcodeBinding>();

    public Product? SavedProduct { get; private set; }
    public Product? NavigationTarget { get; private set; }
    public event Action<Guid>? ExistingBarcodeFound;
    internal Task<bool> AcceptanceAuthorityLoaded=>authorityLoadCompletion.Task;
    internal void AcceptancePinOpen(){ interactionInProgress=true; }
    /// <summary>
    /// Stays false until loading succeeds, so a window whose load failed never asks before closing.
    /// </summary>
    public bool HasUnsavedChanges=>authorityLoaded && DraftFingerprint()!=loadedFingerprint;

    public TesterProductInfoWindow(Product? product,ITesterRuntime runtime,Action<Product>? authoritativeSaved=null)
    {
        original=product;
        this.runtime=runtime;
        this.authoritativeSaved=authoritativeSaved;
        // A null product opens the window in create mode; LoadAuthority and SaveAuthorityAsync
        // branch on the same null check.
        Title=product==null?"Új Tester Central termék":"Tester termékinformáció";
        Width=780;Height=760;MinWidth=680;MinHeight=620;
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=new SolidColorBrush(Color.FromRgb(238,241,245));
        var root=new StackPanel { Margin=new Thickness(28) };
        root.Children.Add(new TextBlock { Text=product==null?"ÚJ TERMÉK — TESTER CENTRAL":"TERMÉKINFORMÁCIÓ — TESTER CENTRAL",FontSize=22,FontWeight=FontWeights.Bold,Foreground=Brushes.DarkRed });
        root.Children.Add(new TextBlock { Text="Kötelező: vonalkód, név és eladási ár. A mentés azonnal a helyi POS-adatbázisba kerül; a Tester Central szinkron a háttérben fut.",TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,6,0,14),Foreground=Brushes.DimGray });
        var grid=new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());grid.ColumnDefinitions.Add(new ColumnDefinition());
        for(var r=0;r<7;r++) grid.RowDefinitions.Add(new RowDefinition { Height=GridLength.Auto });
        root.Children.Add(grid);
        Add(grid,0,0,"Vonalkód *","ean",product?.Ean??"");
        // Uses the stored name when it is not blank and otherwise the display name; LoadAuthority
        // overwrites this with the snapshot name for existing products.
        Add(grid,0,1,"Terméknév *","name",!string.IsNullOrWhiteSpace(product?.AuthorityName)?product.AuthorityName:(product?.Name??""));
        Add(grid,1,0,"Eladási ár (Ft) *","price",Clean(product?.Price));
        Add(grid,1,1,"Beszerzési ár (opcionális)","cost",product==null?"":Clean(product.PurchaseCostBrutto));
        // A new product starts with amount 1 and unit "db", the same unit SaveAuthorityAsync falls
        // back to.
        Add(grid,2,0,"Kiszerelés","amount",Clean(product?.Amount??1));
        Add(grid,2,1,"Egység","unit",string.IsNullOrWhiteSpace(product?.Unit)?"db":product.Unit);
        // The two package boxes go into the fields dictionary directly rather than through Add, so
        // they sit in their own sub-grid but are still part of the fingerprint.
        fields["packageEan"]=new TextBox { MinHeight=34,Padding=new Thickness(7,5,7,5) };
        fields["packageQuantity"]=new TextBox { MinHeight=34,Padding=new Thickness(7,5,7,5) };
        var packageInputs=new Grid();
        packageInputs.ColumnDefinitions.Add(new ColumnDefinition());packageInputs.ColumnDefinitions.Add(new ColumnDefinition());
        var packageCode=Field("Mã lốc/két",fields["packageEan"]);
        var packageQuantity=Field("Số lượng lốc/két (db)",fields["packageQuantity"]);
        Grid.SetColumn(packageQuantity,1);
        packageInputs.Children.Add(packageCode);packageInputs.Children.Add(packageQuantity);
        packageFields.Children.Add(packageInputs);
        var package=new StackPanel();
        package.Children.Add(packageToggle);
        package.Children.Add(packageFields);
        Grid.SetRow(package,3);Grid.SetColumnSpan(package,2);grid.Children.Add(package);
        var categoryField=Field("Kategória",category);Grid.SetRow(categoryField,4);Grid.SetColumn(categoryField,0);grid.Children.Add(categoryField);
        var taxField=Field("ÁFA osztály",taxClass);Grid.SetRow(taxField,4);Grid.SetColumn(taxField,1);grid.Children.Add(taxField);
        var flags=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(6,12,6,4) };
        age.Margin=drs.Margin=webshop.Margin=new Thickness(0,0,24,0);flags.Children.Add(age);flags.Children.Add(drs);flags.Children.Add(webshop);
        Grid.SetRow(flags,5);Grid.SetColumnSpan(flags,2);grid.Children.Add(flags);
        var stockPanel=new StackPanel { Orientation=Orientation.Horizontal,Margin=new Thickness(5,14,5,5) };
        stockPanel.Children.Add(new TextBlock { Text="AKTUÁLIS KÉSZLET: ",FontWeight=FontWeights.SemiBold,VerticalAlignment=VerticalAlignment.Center });
        stockPanel.Children.Add(stock);root.Children.Add(stockPanel);
        var buttons=new StackPanel { Orientation=Orientation.Horizontal,HorizontalAlignment=HorizontalAlignment.Right,Margin=new Thickness(0,18,0,0) };
        // Cancel only calls Close, so ConfirmClose still prompts if the draft changed.
        var cancel=new Button { Content="MÉGSE",Padding=new Thickness(18,10,18,10) };cancel.Click+=(_,_)=>Close();
        buttons.Children.Add(cancel);buttons.Children.Add(save);root.Children.Add(buttons);root.Children.Add(status);
        Content=new ScrollViewer { Content=root,VerticalScrollBarVisibility=ScrollBarVisibility.Auto };
        // The barcode checks run on lost focus, so a conflict is reported before Save is pressed;
        // RenderPackage hides the package inputs until the toggle is checked.
        save.Click+=async(_,_)=>await SaveAuthorityAsync();
        Loaded+=LoadAuthority;Closing+=ConfirmClose;PreviewKeyDown+=ProductInfoPreviewKeyDown;Deactivated+=ProductInfoDeactivated;fields["ean"].LostKeyboardFocus+=async(_,_)=>await PreflightBarcode("ean");fields["packageEan"].LostKeyboardFocus+=async(_,_)=>await PreflightBarcode("packageEan");packageToggle.Checked+=PackageToggleChanged;packageToggle.Unchecked+=PackageToggleChanged;RenderPackage();RenderStock();
    }

    private void Add(Grid grid,int row,int column,string label,string key,string value)
    {
        // Registers the box under its key; Number, the save code and DraftFingerprint all look
        // fields up by these keys.
        var box=new TextBox { Text=value,MinHeight=34,Padding=new Thickness(7,5,7,5) };fields[key]=box;
        var panel=Field(label,box);Grid.SetRow(panel,row);Grid.SetColumn(panel,column);grid.Children.Add(panel);
    }

    private static StackPanel Field(string label,Control control)
    {
        var panel=new StackPanel { Margin=new Thickness(5) };panel.Children.Add(new TextBlock { Text=label,Margin=new Thickness(0,0,0,4) });panel.Children.Add(control);return panel;
    }

    /// <summary>
    /// Runs once the window is loaded, and keeps Save disabled until everything has been read. The
    /// category and tax requests run in parallel, and so do the snapshot and webshop requests.
    /// Fields are then overwritten with the snapshot values.
    /// </summary>
    private async void LoadAuthority(object sender,RoutedEventArgs e)
    {
        var succeeded=false;
        save.IsEnabled=false;
        try
        {
            var categoryTask=runtime.ProductCategoriesAsync();
            var taxTask=runtime.ProductTaxClassesAsync();
            await Task.WhenAll(categoryTask,taxTask);
            var categories=await categoryTask;
            var taxes=await taxTask;
            category.ItemsSource=categories;
            taxClass.ItemsSource=taxes;
            if(original!=null)
            {
                var exactTask=runtime.ProductAsync(original.CentralId);
                var webshopTask=runtime.ProductWebshopAsync(original.CentralId);
                await Task.WhenAll(exactTask,webshopTask);
                var exact=await exactTask;
                fields["name"].Text=exact.Name;
                // Keeps the caller's EAN when the snapshot has none.
                fields["ean"].Text=exact.Ean??original.Ean;
                fields["price"].Text=Clean(exact.SellingPriceBrutto);
                fields["cost"].Text=Clean(exact.PurchaseCostBrutto);
                fields["amount"].Text=Clean(exact.Amount);
                fields["unit"].Text=exact.Unit;

                ConfigurePackage(exact.Barcodes,exact.PackageEan,exact.PackageQuantity);
                category.SelectedItem=categories.FirstOrDefault(x=> exact.PrimaryCategoryId is Guid id && x.Id==id);
                taxClass.SelectedItem=taxes.FirstOrDefault(x=> exact.TaxClassId is Guid id && x.Id==id);
                age.IsChecked=exact.AgeRestricted;drs.IsChecked=exact.DrsApplicable;
                webshop.IsChecked=await webshopTask;
                // The fresh version and DRS configuration are copied onto the caller's object,
                // because SaveProductAsync later sends original.Version and
                // original.DrsConfigurationId.
                original.Version=exact.Version;
                original.DrsConfigurationId=exact.DrsConfigurationId;
            }
            succeeded=true;
        }
        catch(Exception ex)
        {
            var reference=TesterCentralApiError.SafeReference(ex);
            status.Text="BETÖLTÉSI HIBA: "+TesterCentralApiError.UserMessage(ex)+"\nHivatkozás: "+reference;
            TesterStartupAudit.Write("product-info-authority","FAILED",reference);
        }
        finally
        {
            // A barcode conflict found while loading keeps Save disabled even after a successful
            // load.
            save.IsEnabled=succeeded&&barcodeConflicts.Count==0;
            authorityLoaded=succeeded;
            // The fingerprint is taken after the fields are filled, so loaded values do not count
            // as unsaved edits.
            loadedFingerprint=DraftFingerprint();
            authorityLoadCompletion.TrySetResult(succeeded);
            if(succeeded&&original==null)
            {
                fields["ean"].Focus();
                fields["ean"].SelectAll();
            }
        }
    }

    /// <summary>
    /// Escape hides the window rather than closing it, so the draft is kept and
    /// RestoreTemporaryHide can bring it back. suppressDeactivate covers the Deactivated event that
    /// Hide raises.
    /// </summary>
    private void ProductInfoPreviewKeyDown(object sender,KeyEventArgs e)
    {
        if(e.Key!=Key.Escape||e.IsRepeat)return;
        e.Handled=true;
        suppressDeactivate=true;
        temporaryHidden=true;
        Hide();
        suppressDeactivate=false;
        Owner?.Activate();
    }

    /// <summary>
    /// Losing focus closes the window without the unsaved-changes prompt, unless it is being
    /// hidden, is already force-closing, is in a dialog or save, or has a pending local step. The
    /// close is posted through the dispatcher instead of running inside the event.
    /// </summary>
    private void ProductInfoDeactivated(object? sender,EventArgs e)
    {
        if(suppressDeactivate||temporaryHidden||forceClose||interactionInProgress||IsCompletingClose())return;
        forceClose=true;Dispatcher.BeginInvoke(Close);
    }

    /// <summary>
    /// True after the remote save returned but before the callback finished, so the window stays
    /// open for the retry.
    /// </summary>
    private bool IsCompletingClose()=>pendingLocalProjection!=null && SavedProduct==null;

    public bool IsTemporarilyHidden=>temporaryHidden;

    public void RestoreTemporaryHide()
    {
        if(!temporaryHidden)return;
        suppressDeactivate=true;
        temporaryHidden=false;
        Show();
        Activate();
        Focus();
        suppressDeactivate=false;
    }

    internal void AcceptanceEditName(string value)=>fields["name"].Text=value;
    internal string AcceptanceDraftName=>fields["name"].Text;
    /// <summary>
    /// Hides the window the same way the Escape key does.
    /// </summary>
    internal void AcceptanceTemporaryHide()
    {
        suppressDeactivate=true;temporaryHidden=true;Hide();suppressDeactivate=false;
    }
    /// <summary>
    /// Clears the blocking flags and closes the way a click outside would, without the prompt.
    /// </summary>
    internal void AcceptanceClickOutsideClose(){ interactionInProgress=false;forceClose=true;temporaryHidden=false;Close(); }

    /// <summary>
    /// Asks the runtime who owns the trimmed code. A blank field is skipped and leaves any earlier
    /// result in place. A code owned by the product being edited is not a conflict.
    /// </summary>
    private async Task PreflightBarcode(string key)
    {
        var value=fields[key].Text.Trim();
        if(value.Length==0)return;
        try
        {
            var owner=await runtime.ResolveBarcodeAsync(value);
            if(owner is not null && owner.Product.ProductId!=original?.CentralId)
            {
                var message=$"A vonalkód már ehhez a termékhez tartozik: {owner.Product.Name} — {owner.Binding.Role} {owner.Binding.Multiplier:0.###} db.";
                status.Text=message;
                barcodeConflicts.Add(key);
                save.IsEnabled=false;
                // Passes the other owner's product id to subscribers so they can offer to open it.
                ExistingBarcodeFound?.Invoke(owner.Product.ProductId);
                return;
            }
            barcodeConflicts.Remove(key);
            // Save is re-enabled only if loading succeeded, no save is running and no other field
            // is still in conflict.
            if(authorityLoaded&&!saving&&barcodeConflicts.Count==0){status.Text="";save.IsEnabled=true;}
        }
        catch(Exception ex)
        {
            status.Text="VONALKÓD ELLENŐRZÉSI HIBA: "+TesterCentralApiError.SafeReference(ex);
            // A failed lookup counts as a conflict, so Save stays blocked until a later check
            // succeeds.
            barcodeConflicts.Add(key);
            save.IsEnabled=false;
        }
    }

    /// <summary>
    /// Reads the package state from the barcode bindings, with the separate package EAN and
    /// quantity as further input, and fills the toggle and package fields from it.
    /// </summary>
    private void ConfigurePackage(IReadOnlyList<ProductBarcodeBinding> bindings,string? legacyBarcode,decimal? legacyQuantity)
    {
        openedBindings=bindings??Array.Empty<ProductBarcodeBinding>();
        openedPackage=ProductPackageMapping.Inspect(openedBindings,legacyBarcode,legacyQuantity);
        packageToggle.IsChecked=openedPackage.Enabled;
        fields["packageEan"].Text=openedPackage.Barcode??"";
        fields["packageQuantity"].Text=Clean(openedPackage.Quantity);
        if(openedPackage.State==ProductPackageState.Ambiguous)
        {
            // An ambiguous state locks the toggle so the existing codes are kept unchanged.
            packageToggle.IsEnabled=false;
            status.Text="A termékhez több eltérő PACK/CASE kód tartozik. Ezeket megőriztük; módosításukhoz haladó migráció szükséges.";
        }
        RenderPackage();
    }

    // A pack code is not saved while the toggle is off, so its conflict stops blocking the save.
    private void PackageToggleChanged(object sender,RoutedEventArgs e){if(packageToggle.IsChecked!=true)barcodeConflicts.Remove("packageEan");RenderPackage();}

    /// <summary>
    /// Shows the package inputs only while the toggle is checked; a null toggle state counts as
    /// unchecked.
    /// </summary>
    private void RenderPackage()
    {
        packageFields.Visibility=packageToggle.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
    }

    /// <summary>
    /// Invariant culture is tried first, so "1.5" parses anywhere. The current culture is the
    /// fallback, so a local format like "1,5" also works where ',' is the decimal mark. Invariant
    /// grouping such as "1,500.50" is tried last.
    /// </summary>
    private bool Number(string key,out decimal value)=>
        decimal.TryParse(fields[key].Text,NumberStyles.Number&~NumberStyles.AllowThousands,CultureInfo.InvariantCulture,out value) ||
        decimal.TryParse(fields[key].Text,NumberStyles.Number,CultureInfo.CurrentCulture,out value) ||
        decimal.TryParse(fields[key].Text,NumberStyles.Number,CultureInfo.InvariantCulture,out value);

    /// <summary>
    /// Validates the form, saves through the runtime, then runs the local step. It returns true
    /// only when the local step finished. With closeOnSuccess false the window stays open, which
    /// RequestNavigateAsync uses before it closes the window itself.
    /// </summary>
    private async Task<bool> SaveAuthorityAsync(bool closeOnSuccess=true)
    {
        // A retry after a failed local step reuses the earlier result and sends nothing to the
        // runtime again.
        if(pendingLocalProjection!=null)return CompleteLocalProjection(pendingLocalProjection,closeOnSuccess);
        var name=fields["name"].Text.Trim();var ean=ScannableCode.Normalize(fields["ean"].Text);var unit=fields["unit"].Text.Trim();
        if(name.Length==0||!ScannableCode.IsSupported(ean)||!Number("price",out var price)||price<0){status.Text="A támogatott vonalkód, név és érvényes eladási ár kötelező.";return false;}
        // A bad or non-positive amount falls back to 1 instead of blocking the save.
        if(!Number("amount",out var amount)||amount<=0)amount=1;
        // A blank cost is saved as 0; a non-blank one must parse and be non-negative.
        decimal cost=0;if(fields["cost"].Text.Trim().Length>0 && (!Number("cost",out cost)||cost<0)){status.Text="A beszerzési ár nem lehet negatív.";return false;}
        var hasPackage=packageToggle.IsChecked==true;
        var packageEan=hasPackage?ScannableCode.Normalize(fields["packageEan"].Text):null;
        decimal? packageQuantity=null;
        if(hasPackage)
        {
            // The package quantity must be a whole number above 1: "6" passes, while "1" and "2.5"
            // are rejected.
            if(string.IsNullOrWhiteSpace(packageEan)||!ScannableCode.IsSupported(packageEan)||
               !Number("packageQuantity",out var packageCount)||packageCount<=1||packageCount!=decimal.Truncate(packageCount))
            {status.Text="A támogatott lốc/két vonalkód kötelező, mennyisége pedig 1-nél nagyobb egész szám legyen.";return false;}
            packageQuantity=packageCount;
        }
        IReadOnlyList<ProductBarcodeBinding> bindings;
        try
        {
            // BuildBindings throws InvalidOperationException for binding sets it will not build,
            // and its message is shown without starting a save.
            bindings=ProductPackageMapping.BuildBindings(ean,openedBindings,hasPackage,packageEan,packageQuantity,openedPackage);
        }
        catch(InvalidOperationException ex)
        {
            status.Text=TesterCentralApiError.UserMessage(ex);
            return false;
        }
        var selectedCategory=category.SelectedItem as TesterProductCategory;
        var tax=taxClass.SelectedItem as TesterProductTaxClass;
        save.IsEnabled=false;status.Text="Mentés…";saving=true;
        // Keeps the window from closing on focus loss while the save is awaited.
        interactionInProgress=true;
        try
        {
            Product result;
            if(original==null)
            {
                // A new Guid is sent on each call, so every press of Save that gets this far
                // starts a separate operation.
                var created=await runtime.CreateProductAsync(name,ean,packageEan,packageQuantity,amount,string.IsNullOrWhiteSpace(unit)?"db":unit,price,cost,tax?.Id,age.IsChecked==true,selectedCategory?.Id,webshop.IsChecked==true,Guid.NewGuid(),bindings);
                result=Map(created.Product,created.Ean,selectedCategory?.Name??"",created.Stock,created.WebshopEnabled,created.PackageEan,created.PackageQuantity);
            }
            else
            {
                // Sends original.Version from the last load or save. The DRS configuration is sent
                // only when DRS is checked, and the DRS quantity is then at least 1, or 0 when it
                // is not checked.
                var saved=await runtime.SaveProductAsync(original.CentralId,name,ean,packageEan,packageQuantity,amount,string.IsNullOrWhiteSpace(unit)?"db":unit,price,cost,tax?.Id,age.IsChecked==true,drs.IsChecked==true,drs.IsChecked==true?original.DrsConfigurationId:null,selectedCategory?.Id,webshop.IsChecked==true,original.Version,targetMargin:original.TargetGrossMargin,drsQuantity:drs.IsChecked==true?Math.Max(1,original.DrsQuantity):0,operationId:Guid.NewGuid(),barcodes:bindings);
                // The caller's Product object is updated in place and returned as the result.
                Apply(original,saved,ean,selectedCategory?.Name??original.Category,webshop.IsChecked==true,packageEan,packageQuantity);
                result=original;
            }
            // Stored before the local step, so if that step throws, the next Save goes straight to
            // CompleteLocalProjection.
            pendingLocalProjection=result;
            return CompleteLocalProjection(result,closeOnSuccess);
        }
        catch(Exception ex)
        {
            status.Text="MENTÉSI HIBA: "+TesterCentralApiError.UserMessage(ex)+"\nHivatkozás: "+TesterCentralApiError.SafeReference(ex);
            // After a failed save, Save is enabled again only when no barcode conflict remains.
            save.IsEnabled=barcodeConflicts.Count==0;
            return false;
        }
        finally
        {
            interactionInProgress=false;
            saving=false;
        }
    }

    /// <summary>
    /// Passes the saved product to the caller's callback, and only after that clears the pending
    /// result and sets SavedProduct. It records the elapsed time and resets the fingerprint so a
    /// later close does not ask again. On failure the pending result stays set and Save is enabled
    /// for a retry.
    /// </summary>
    private bool CompleteLocalProjection(Product result,bool closeOnSuccess)
    {
        var timer=Stopwatch.StartNew();
        try
        {
            authoritativeSaved?.Invoke(result);
            pendingLocalProjection=null;
            SavedProduct=result;
            var audit="tester-product-local-save";
            var status="PASS";
            TesterStartupAudit.Write(audit,status,$"{(original==null?"created":"updated")}_commit_to_ui_ms_{timer.ElapsedMilliseconds}");
            loadedFingerprint=DraftFingerprint();
            if(closeOnSuccess){forceClose=true;Close();}
            return true;
        }
        catch(Exception ex)
        {
            status.Text="A helyi mentés elkészült, de a nézet frissítése nem sikerült. Nyomja meg újra a Mentés gombot a célzott helyreállításhoz; új művelet nem indul.\n"+
                "Hivatkozás: "+TesterCentralApiError.SafeReference(ex);
            save.IsEnabled=true;
            return false;
        }
    }

    /// <summary>
    /// Prompts first if there are unsaved changes. Yes saves without closing, No discards, and
    /// Cancel or a failed save returns false and leaves the window open. Otherwise it records the
    /// target and closes without a second prompt.
    /// </summary>
    public async Task<bool> RequestNavigateAsync(Product target)
    {
        if(HasUnsavedChanges)
        {
            interactionInProgress=true;
            MessageBoxResult answer;
            try
            {
                answer=MessageBox.Show(
                    this,
                    "A termék módosításai még nincsenek mentve.\n\nIgen = Mentés és váltás\nNem = Elvetés és váltás\nMégse = Maradás",
                    "NEM MENTETT MÓDOSÍTÁS",
                    MessageBoxButton.YesNoCancel,
                    MessageBoxImage.Warning);
            }
            finally
            {
                interactionInProgress=false;
            }
            if(answer==MessageBoxResult.Cancel)return false;
            if(answer==MessageBoxResult.Yes && !await SaveAuthorityAsync(false))return false;
        }
        NavigationTarget=target;
        forceClose=true;
        temporaryHidden=false;
        if(IsVisible)
        {
            Close();
        }
        else
        {
            Close();
        }
        return true;
    }

    /// <summary>
    /// The close is cancelled before the message box because WPF decides Closing synchronously; the
    /// handler can only close again afterwards.
    /// </summary>
    private async void ConfirmClose(object? sender,CancelEventArgs e)
    {
        if(forceClose || !HasUnsavedChanges)return;
        e.Cancel=true;
        interactionInProgress=true;
        MessageBoxResult answer;
        try
        {
            answer=MessageBox.Show(this,"A termék módosításai még nincsenek mentve.\n\nIgen = Mentés\nNem = Elvetés\nMégse = Maradás","NEM MENTETT MÓDOSÍTÁS",MessageBoxButton.YesNoCancel,MessageBoxImage.Warning);
        }
        finally
        {
            interactionInProgress=false;
        }
        if(answer==MessageBoxResult.Cancel)return;
        // On Yes the save closes the window itself if it succeeds; if it fails, the window stays
        // open with the error shown.
        if(answer==MessageBoxResult.Yes)await SaveAuthorityAsync();
        else {forceClose=true;Dispatcher.BeginInvoke(Close);}
    }

    /// <summary>
    /// Joins the fields in key order with the unit-separator character, then the selected ids and
    /// check states. Any text edit or selection change alters the string, while reordering the
    /// dictionary does not.
    /// </summary>
    private string DraftFingerprint()=>string.Join("\u001F",fields.OrderBy(x=>x.Key).Select(x=>x.Key+"="+x.Value.Text).Concat(new[]{
        "category="+(category.SelectedItem as TesterProductCategory)?.Id,
        "tax="+(taxClass.SelectedItem as TesterProductTaxClass)?.Id,
        "age="+age.IsChecked,"drs="+drs.IsChecked,"webshop="+webshop.IsChecked,
        "package="+packageToggle.IsChecked,
    }));

    private static Product Map(ProductEditorSnapshot x,string ean,string category,decimal stockValue,bool webshopValue,string? packageEan,decimal? packageQuantity)
    {
        // Stock is truncated and clamped into int range, so 12.7 becomes 12 and values beyond int
        // range become int.MinValue or int.MaxValue.
        var row=new Product { CentralId=x.ProductId,Stock=decimal.ToInt32(decimal.Clamp(decimal.Truncate(stockValue),int.MinValue,int.MaxValue)) };
        Apply(row,x,ean,category,webshopValue,packageEan,packageQuantity);
        return row;
    }

    private static void Apply(Product p,ProductEditorSnapshot x,string ean,string category,bool webshopValue,string? packageEan,decimal? packageQuantity)
    {
        // Copies the snapshot onto p but takes the EAN, category name, webshop flag and package
        // values from the caller, since the caller already has them.
        p.Ean=ean;p.AuthorityName=x.Name;p.Name=ProductDisplayNameFormatter.Format(x.Name,x.Amount,x.Unit,x.DrsApplicable);
        p.Price=x.SellingPriceBrutto;p.Category=category;p.Amount=x.Amount;p.Unit=x.Unit;p.HasDrs=x.DrsApplicable;p.AgeRestricted=x.AgeRestricted;
        p.WebshopEnabled=webshopValue;
        p.PackageEan=packageEan??"";
        // The quantity becomes 0 when there is no package EAN or the quantity is not above 1;
        // otherwise it is truncated with a lower bound of 2, so 6 stays 6.
        p.PackageQuantity=string.IsNullOrWhiteSpace(packageEan) || packageQuantity is not > 1m
            ? 0
            : decimal.ToInt32(decimal.Clamp(decimal.Truncate(packageQuantity.Value),2m,int.MaxValue));
        p.Barcodes=x.Barcodes?.ToList()??new List<ProductBarcodeBinding>();
        p.Version=x.Version;p.PrimaryCategoryId=x.PrimaryCategoryId;p.TaxClassId=x.TaxClassId;
        // Keeps the existing image path when the snapshot carries no image reference.
        p.DrsConfigurationId=x.DrsConfigurationId;p.PurchaseCostBrutto=x.PurchaseCostBrutto;p.TargetGrossMargin=x.TargetGrossMargin;p.ImagePath=x.ImageReference ?? p.ImagePath;
    }

    private static bool SameBindings(IReadOnlyList<ProductBarcodeBinding> actual,IReadOnlyList<ProductBarcodeBinding> expected)=>
        (actual??Array.Empty<ProductBarcodeBinding>()).OrderBy(x=>x.Value,StringComparer.Ordinal).SequenceEqual(expected.OrderBy(x=>x.Value,StringComparer.Ordinal));

    /// <summary>
    /// Formats with up to six decimals and the invariant culture, so 1.500000 becomes "1.5", 12
    /// becomes "12" and null becomes an empty string.
    /// </summary>
    private static string Clean(decimal? value)=>value?.ToString("0.######",CultureInfo.InvariantCulture)??"";
    /// <summary>
    /// Stock comes from the product passed in and is 0 for a new one; it is drawn only once, in the
    /// constructor.
    /// </summary>
    private void RenderStock()=>stock.Text=(original?.Stock??0).ToString(CultureInfo.InvariantCulture);
}
