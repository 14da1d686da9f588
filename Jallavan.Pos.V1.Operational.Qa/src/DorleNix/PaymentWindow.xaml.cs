/*
 * Runs the checkout dialog for one cart. The cashier picks cash, card or a deferred bank transfer,
 * can ask for an invoice for a saved or newly entered buyer, and then confirms. The constructor
 * sets up the cash UI, then builds the invoice form and transfer panel in code and inserts them
 * into the XAML tree. Input changes funnel into Update, which recomputes the payable amount, the
 * change, the confirm-button state and the receipt preview. Confirm_Click prepares the invoice
 * first, then either ends a test-only invoice trial without recording a sale, commits locally
 * through QaSession, or commits through CentralCheckout and attaches a live invoice. IsCompleting,
 * TrialCompleted and CompletedSale together block re-entry, duplicate confirms and early closing;
 * the methods ending in Proof drive the same controls with stub delegates for QA checks.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Jallavan.M2;
using Jallavan.QaCheckout;
using Jallavan.Application;
using System.Diagnostics;

namespace DorleNix;

public partial class PaymentWindow : Window
{
    /// <summary>
    /// Set only in the TEST_ONLY invoice branch of Confirm_Click, before Close. Once true,
    /// Confirm_Click returns at once and the Closing handler no longer cancels.
    /// </summary>
    public bool TrialCompleted { get; private set; }
    /// <summary>
    /// Returns the Hungarian or the Vietnamese text for the current UI language through
    /// UiLanguage.Choose; every invoice and transfer label is built through it.
    /// </summary>
    static string LInvoice(string hu,string vi)=>UiLanguage.Choose(hu,vi);
    /// <summary>
    /// True while focus is on a text box, combo box or check box inside the invoice details.
    /// Window_PreviewKeyDown then leaves C, K, Space and Escape to the field instead of treating
    /// them as shortcuts.
    /// </summary>
    bool InvoiceFormEditing=>invoiceDetails.IsKeyboardFocusWithin && (Keyboard.FocusedElement is TextBox or ComboBox or CheckBox);
    void InitializeInvoiceOptions()
    {
        // Rebuilds part of the XAML tree. It requires ReceiptPreview to sit in a ScrollViewer
        // whose parent is a Grid; otherwise the casts throw. The scroll viewer is detached first,
        // because a WPF element can have only one parent.
        var scroll=(ScrollViewer)ReceiptPreview.Parent;var root=(Grid)scroll.Parent;root.Children.Remove(scroll);
        // The new two-row grid takes the old row 1. Row 0 sizes to the invoice options, and row 1
        // gets the receipt scroll back further down.
        var outer=new Grid{RowDefinitions={new(){Height=GridLength.Auto},new RowDefinition()}};Grid.SetRow(outer,1);root.Children.Add(outer);

        var form=new StackPanel();
        // Order matters here. SetInvoiceMode hides the first two TextBlocks in this form (this
        // note and the one added below), and it finds them by position among the form's TextBlocks
        // other than invoiceStatus.
        form.Children.Add(requestInvoice);form.Children.Add(invoiceDetails);form.Children.Add(new TextBlock{Text=LInvoice("Tesztüzemben a Számlázz.hu a tesztfiók saját kapcsolattartási email címére küld.","Trong chế độ thử, email được Számlázz.hu chuyển về địa chỉ liên hệ của tài khoản thử."),FontSize=11,TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,0),Foreground=PosDesign.Brush("#F3C96B")});
        // This label must stay the first child of invoiceDetails. InvoiceModeChanged reads
        // Children[0] to hide it together with the saved-customer combo.
        invoiceDetails.Children.Add(new TextBlock{Text=LInvoice("Mentett ügyfél","Khách hàng đã lưu"),Margin=new(0,0,0,6)});
        invoiceDetails.Children.Add(invoiceCustomer);invoiceDetails.Children.Add(invoiceNew);
        invoiceDetails.Children.Add(invoiceSavedPreview);
        invoiceDetails.Children.Add(invoiceNewForm);invoiceNewForm.Children.Add(invoicePrivate);
        // The tax number field and its lookup button live in their own panel, so that selecting a
        // private person can hide both at once.
        InvoiceField(invoiceTaxForm,LInvoice("Adószám *","Mã số thuế *"),invoiceTax);invoiceTaxForm.Children.Add(invoiceLookup);invoiceNewForm.Children.Add(invoiceTaxForm);
        InvoiceField(invoiceNewForm,LInvoice("Név / cégnév *","Tên / tên công ty *"),invoiceName);
        InvoicePair(invoiceNewForm,LInvoice("Irányítószám *","Mã bưu điện *"),invoicePostal,LInvoice("Város *","Thành phố *"),invoiceCity);
        InvoicePair(invoiceNewForm,LInvoice("Utca *","Tên đường *"),invoiceStreet,LInvoice("Házszám *","Số nhà *"),invoiceHouse);
        InvoiceField(invoiceNewForm,LInvoice("Cím kiegészítése","Địa chỉ bổ sung"),invoiceExtra);
        InvoiceField(invoiceNewForm,LInvoice("Email (nem kötelező)","Email (không bắt buộc)"),invoiceEmail);
        form.Children.Add(new TextBlock{Text=LInvoice("TESZT · nem kerül az árbevételbe, pénztárba vagy készletmozgásba. A teszt számlát nyomtathatja vagy emailben küldheti.","THỬ NGHIỆM · Không ghi doanh thu, tiền quỹ hay thay đổi tồn kho. Chọn in hoặc gửi email hóa đơn thử."),
            TextWrapping=TextWrapping.Wrap,FontSize=12,Margin=new(0,10,0,0),Foreground=PosDesign.Brush("#F3C96B")});
        form.Children.Add(invoiceStatus);
        var formScroll=new ScrollViewer{Content=form,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Disabled,MaxHeight=440};
        // Starts collapsed. Only ConfigureDeliveryInvoices with enabled=true shows it, and
        // SelectTransferTrial refuses to switch to transfer unless it is visible.
        invoiceOptions=new Border{Child=formScroll,Padding=new(10),Margin=new(0,0,0,14),Background=PosDesign.Brush("#293747"),CornerRadius=new(8),Visibility=Visibility.Collapsed};outer.Children.Add(invoiceOptions);Grid.SetRow(scroll,1);outer.Children.Add(scroll);
        // Keeps the form within the window. For example, a window 900 high caps the form at 576;
        // one 250 high caps it at the floor of 200.
        SizeChanged+=(_,_)=>formScroll.MaxHeight=Math.Max(200,ActualHeight*.64);
        requestInvoice.Checked+=(_,_)=>InvoiceModeChanged();
        requestInvoice.Unchecked+=(_,_)=>InvoiceModeChanged();
        invoiceNew.Checked+=(_,_)=>InvoiceModeChanged();
        invoiceNew.Unchecked+=(_,_)=>InvoiceModeChanged();
        invoicePrivate.Checked+=(_,_)=>InvoiceModeChanged();
        invoicePrivate.Unchecked+=(_,_)=>InvoiceModeChanged();
        // Clearing the Tag tells RefreshInvoiceBuyerPreview to load the newly selected customer's
        // stored email. Mode toggles do not clear it, so an edited email survives them.
        invoiceCustomer.SelectionChanged+=(_,_)=>{invoiceSavedEmail.Tag=null;RefreshInvoiceBuyerPreview();Update();};
        // Each buyer field re-runs Update, because InvoiceReady validates the whole buyer on every
        // keystroke and the email action depends on the email text.
        foreach(var box in new[]{invoiceTax,invoiceName,invoicePostal,invoiceCity,invoiceStreet,invoiceHouse,invoiceExtra,invoiceEmail})box.TextChanged+=(_,_)=>Update();
        invoiceSavedEmail.TextChanged+=(_,_)=>Update();
        // Awaited inside an async event handler. LookupInvoiceCustomer catches its own errors and
        // shows them in invoiceStatus.
        invoiceLookup.Click+=async(_,_)=>await LookupInvoiceCustomer();

        // Moves ConfirmButton into a three-column grid at its original index. The grid inherits
        // the button's margin and the button's own margin is zeroed, so the outer spacing stays
        // unchanged.
        var confirmParent=(Panel)ConfirmButton.Parent;var position=confirmParent.Children.IndexOf(ConfirmButton);
        confirmParent.Children.Remove(ConfirmButton);
        invoiceActions=new(){Margin=ConfirmButton.Margin};
        ConfirmButton.Margin=new(0);
        invoiceActions.ColumnDefinitions.Add(new());invoiceActions.ColumnDefinitions.Add(new(){Width=new(10)});invoiceActions.ColumnDefinitions.Add(new());
        invoiceActions.Children.Add(ConfirmButton);Grid.SetColumn(invoiceEmailConfirm,2);invoiceActions.Children.Add(invoiceEmailConfirm);
        confirmParent.Children.Insert(position,invoiceActions);
        // Routes the email button through the same Confirm_Click path with invoiceDelivery set to
        // EMAIL. The IsCompleting check stops a click during a running completion from switching
        // the delivery of that completion. Confirm_Click's finally block resets delivery to PRINT
        // unless a trial completed.
        invoiceEmailConfirm.Click+=(_,e)=>{if(IsCompleting)return;invoiceDelivery="EMAIL";Confirm_Click(invoiceEmailConfirm,e);};
        InvoiceModeChanged();
    }
    /// <summary>
    /// Adds a caption above the box and gives the box a touch-friendly minimum height. Reused for
    /// the saved-buyer email field in the preview.
    /// </summary>
    static void InvoiceField(Panel panel,string label,TextBox box)
    {panel.Children.Add(new TextBlock{Text=label,FontSize=12,Margin=new(0,8,0,4)});box.MinHeight=36;panel.Children.Add(box);}
    /// <summary>
    /// Puts two labelled fields side by side. Column 1 is a fixed gap of 10, so the two fields
    /// share the remaining width equally.
    /// </summary>
    static void InvoicePair(Panel panel,string a,TextBox first,string b,TextBox second)
    {var grid=new Grid{ColumnDefinitions={new(),new(){Width=new(10)},new()}};var left=new StackPanel();var right=new StackPanel();InvoiceField(left,a,first);InvoiceField(right,b,second);grid.Children.Add(left);Grid.SetColumn(right,2);grid.Children.Add(right);panel.Children.Add(grid);}
    /// <summary>
    /// Central re-layout whenever invoice, new-buyer or private-person state changes. It also runs
    /// from SetInvoiceMode and once at the end of InitializeInvoiceOptions.
    /// </summary>
    void InvoiceModeChanged()
    {
        // Transfer needs a positive total. The transfer button appears only while an invoice is
        // requested, and in LIVE mode only when live transfer was allowed by SetInvoiceMode.
        transferButton.IsEnabled=_total>0;transferButton.ToolTip=_total>0?null:LInvoice("Az átutalás összege legyen pozitív.","Chuyển khoản trả sau cần số tiền lớn hơn 0.");transferButton.Visibility=requestInvoice.IsChecked==true&&(invoiceMode!="LIVE"||liveTransferAllowed)?Visibility.Visible:Visibility.Collapsed;
        // Unticking the invoice while transfer is selected falls back to cash, because a transfer
        // is only permitted together with an invoice.
        if(transfer && requestInvoice.IsChecked!=true)SetMode(true);
        invoiceDetails.Visibility=requestInvoice.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
        invoiceCustomer.Visibility=invoiceNew.IsChecked==true?Visibility.Collapsed:Visibility.Visible;
        if(invoiceDetails.Children[0] is TextBlock customerLabel)customerLabel.Visibility=invoiceCustomer.Visibility;
        invoiceNewForm.Visibility=invoiceNew.IsChecked==true?Visibility.Visible:Visibility.Collapsed;
        invoiceTaxForm.Visibility=invoicePrivate.IsChecked==true?Visibility.Collapsed:Visibility.Visible;
        // Any earlier lookup status is cleared on a mode change, and the preview and buttons are
        // rebuilt to match.
        invoiceStatus.Text="";RefreshInvoiceBuyerPreview();Update();
    }
    PosCustomer InvoiceBuyer()
    {
        // Saved-buyer mode returns the selected customer with only the email replaced by the
        // editable field, so Id, Name and Version stay intact. Typed text in the editable combo
        // that matches no item leaves SelectedItem null, and this returns null.
        if(invoiceNew.IsChecked!=true)return invoiceCustomer.SelectedItem is PosCustomer saved?(saved with{Email=invoiceSavedEmail.Text}).Normalize():null;
        // A new buyer is a snapshot with version 0 and the window's fixed invoiceBuyerId.
        // IsCompany is the inverse of the private-person box, and the phone is always empty.
        return new PosCustomer(invoiceBuyerId,0,invoiceName.Text,invoicePrivate.IsChecked!=true,invoicePostal.Text,invoiceCity.Text,invoiceStreet.Text,invoiceHouse.Text,invoiceExtra.Text,invoiceTax.Text,"",invoiceEmail.Text).Normalize();
    }
    /// <summary>
    /// Adapts a two-argument prepare callback to the four-argument form, dropping the delivery
    /// choice and the save flag.
    /// </summary>
    internal void ConfigureInvoices(bool enabled,PosCustomer[] customers,
        Func<SaleRecord,PosCustomer,Task> prepare,
        Func<string,Task<PosTaxpayerLookup>> lookup=null)
        =>ConfigureDeliveryInvoices(enabled,customers,(sale,buyer,_,_)=>prepare(sale,buyer),lookup);
    internal void ConfigureDeliveryInvoices(bool enabled,PosCustomer[] customers,
        Func<SaleRecord,PosCustomer,string,bool,Task> prepare,
        Func<string,Task<PosTaxpayerLookup>> lookup=null)
    {
        prepareInvoice=prepare;invoiceTaxLookup=lookup;
        // Deleted customers are filtered out before binding, so they cannot be selected for a new
        // invoice.
        invoiceCustomer.ItemsSource=customers.Where(x=>!x.IsDeleted).ToArray();
        invoiceOptions.Visibility=enabled?Visibility.Visible:Visibility.Collapsed;
    }
    internal void SetInvoiceMode(string mode,bool allowTransfer)
    {
        // Only LIVE and TEST_ONLY are accepted; any other value throws before any state changes.
        if(mode!="LIVE" && mode!="TEST_ONLY")throw new InvalidOperationException("INVOICE_MODE_INVALID");
        invoiceMode=mode;liveTransferAllowed=allowTransfer;
        requestInvoice.Content=mode=="LIVE"?LInvoice("SZÁMLÁT KÉREK","YÊU CẦU HÓA ĐƠN"):LInvoice("TESZT SZÁMLÁT KÉREK","YÊU CẦU HÓA ĐƠN THỬ");
        transferButton.Content=mode=="LIVE"?LInvoice("⇄ ÁTUTALÁS","⇄ CHUYỂN KHOẢN"):LInvoice("⇄ ÁTUTALÁS · TESZT","⇄ CHUYỂN KHOẢN · THỬ");
        // Guarded with ?. and pattern checks because this may run before or after
        // InitializeInvoiceOptions has built invoiceOptions.
        if(invoiceOptions?.Child is ScrollViewer scroll && scroll.Content is StackPanel form)
        {
            var labels=form.Children.OfType<TextBlock>().Where(x=>x!=invoiceStatus).ToArray();
            // The first two notes describe test-only behaviour, so LIVE mode hides them and
            // TEST_ONLY shows them again.
            if(labels.Length>0)labels[0].Visibility=mode=="LIVE"?Visibility.Collapsed:Visibility.Visible;
            if(labels.Length>1)labels[1].Visibility=mode=="LIVE"?Visibility.Collapsed:Visibility.Visible;
        }
        if(mode=="LIVE")
        {
            // The last TextBlock in transferPanel is the test-invoice note added by
            // InitializeTransferTrial. LIVE mode replaces its text with the live deferred-payment
            // wording.
            var last=transferPanel.Children.OfType<TextBlock>().LastOrDefault();
            if(last!=null)last.Text=LInvoice("Áru átadva · fizetés később, banki átutalással.","Khách nhận hàng ngay · thanh toán chuyển khoản sau.");
        }
        InvoiceModeChanged();
    }
    /// <summary>
    /// Rebuilds the read-only view of the selected saved customer from scratch each time, and
    /// places the editable email box among its rows.
    /// </summary>
    void RefreshInvoiceBuyerPreview()
    {
        void Field(string hu,string vi,string value)
        {
            invoiceSavedPreview.Children.Add(new TextBlock{Text=LInvoice(hu,vi),FontSize=12,Margin=new(0,8,0,4)});
            invoiceSavedPreview.Children.Add(new Border{Background=PosDesign.Brush("#202C39"),CornerRadius=new(6),Padding=new(9),Child=new TextBlock{Text=value,TextWrapping=TextWrapping.Wrap}});
        }
        // Clear also detaches invoiceSavedEmail, which lets InvoiceField re-add it below without a
        // second-parent error.
        invoiceSavedPreview.Children.Clear();invoiceSavedPreview.Visibility=invoiceNew.IsChecked!=true&&invoiceCustomer.SelectedItem is PosCustomer?Visibility.Visible:Visibility.Collapsed;
        if(invoiceCustomer.SelectedItem is not PosCustomer customer)return;
        if(customer.FriendlyName is string name)Field("Becenév","Tên gợi nhớ",name);
        Field("Név / cégnév","Tên / tên công ty",customer.Name);
        if(customer.IsCompany)Field("Adószám","Mã số thuế",customer.TaxNumber);
        // Formats the address as postal code, city, street and house number, with the extra part
        // after a dot only when it is not empty. For example: 1031 Budapest, Teszt utca 1 · 2.
        // emelet.
        Field("Cím","Địa chỉ",customer.PostalCode+" "+customer.City+", "+customer.Street+" "+customer.HouseNumber+(customer.AddressExtra.Length>0?" · "+customer.AddressExtra:""));
        // The Tag records whose email is loaded. The stored email is copied in only when the
        // selection changed, so edits made by the cashier are not overwritten when the preview is
        // rebuilt.
        if(invoiceSavedEmail.Tag is not Guid saved || saved!=customer.Id)
        {invoiceSavedEmail.Tag=customer.Id;invoiceSavedEmail.Text=customer.Email;}
        InvoiceField(invoiceSavedPreview,LInvoice("Email (módosítható)","Email (có thể sửa)"),invoiceSavedEmail);
        if(customer.Phone.Length>0)Field("Telefon","Điện thoại",customer.Phone);
    }
    /// <summary>
    /// Returns early until InitializeInvoiceOptions has created the action grid, because Update
    /// runs from the constructor before that.
    /// </summary>
    void RefreshInvoiceButtons()
    {
        if(invoiceActions==null)return;
        var has=requestInvoice.IsChecked==true && InvoiceDelivery.HasEmail(InvoiceBuyer());
        invoiceEmailConfirm.Visibility=has?Visibility.Visible:Visibility.Collapsed;
        // With an email action, the confirm button takes column 0 and shrinks its font. Without
        // one, it spans all three columns of the action grid.
        Grid.SetColumnSpan(ConfirmButton,has?1:3);ConfirmButton.FontSize=has?14:18;
        ConfirmButton.Content=requestInvoice.IsChecked==true?LInvoice("LEZÁRÁS ÉS NYOMTATÁS [Space]","CHỐT ĐƠN VÀ IN [Space]"):UiLanguage.T("FIZETÉS MEGERŐSÍTÉSE  [Space]");
        invoiceEmailConfirm.Content=LInvoice("LEZÁRÁS ÉS EMAIL","CHỐT ĐƠN VÀ GỬI EMAIL");
        // Transfer overrides both captions, because no money is collected at this point and the
        // action only issues the invoice.
        if(transfer){ConfirmButton.Content=LInvoice("SZÁMLA ÉS NYOMTATÁS","TẠO HÓA ĐƠN VÀ IN");invoiceEmailConfirm.Content=LInvoice("SZÁMLA ÉS EMAIL","TẠO HÓA ĐƠN VÀ EMAIL");}
        // The email action follows the confirm button's enabled state, so it is never clickable
        // while payment or buyer data is incomplete.
        invoiceEmailConfirm.IsEnabled=ConfirmButton.IsEnabled && has;
    }
    bool InvoiceReady
    {
        get
        {
            // Checks run in order: transfer prerequisites, then whether an invoice is requested at
            // all, then any lookup in progress, then the buyer. Without an invoice, only the
            // transfer check matters.
            if(!TransferReady)return false;
            if(requestInvoice.IsChecked!=true)return true;
            if(invoiceLookingUp || InvoiceBuyer() is not {} buyer)return false;
            // Validate signals bad buyer data with ArgumentException. Only that exception is
            // turned into false; any other exception propagates to the caller.
            try{buyer.Validate();return true;}catch(ArgumentException){return false;}
        }
    }
    async Task LookupInvoiceCustomer()
    {
        // Ignores repeat clicks while a lookup runs, and does nothing when no lookup delegate was
        // configured.
        if(invoiceLookingUp || invoiceTaxLookup==null)return;
        // Disabling the new-buyer form during the await stops edits that the result would
        // overwrite. Setting invoiceLookingUp makes InvoiceReady false, so Update disables
        // confirmation.
        var requested=invoiceTax.Text.Trim();invoiceLookingUp=true;invoiceNewForm.IsEnabled=false;Update();
        invoiceStatus.Text=LInvoice("Lekérdezés…","Đang tra mã số thuế…");
        try
        {
            var data=await invoiceTaxLookup(requested);
            // If the cashier switched to a saved buyer or a private person during the await, the
            // result is discarded and the form is left unchanged.
            if(invoiceNew.IsChecked!=true || invoicePrivate.IsChecked==true)return;
            invoiceName.Text=data.Name;invoicePostal.Text=data.PostalCode;invoiceCity.Text=data.City;
            // The tax number itself is replaced with the looked-up value, so the buyer carries the
            // lookup's formatting of the number.
            invoiceStreet.Text=data.Street;invoiceHouse.Text=data.HouseNumber;invoiceExtra.Text=data.AddressExtra;invoiceTax.Text=data.TaxNumber;
            invoiceStatus.Text=LInvoice("Ellenőrizze az adatokat. Csak teszt számla készül.","Kiểm tra thông tin. Hóa đơn sẽ được tạo trong tài khoản thử.");
        }
        catch(Exception error){invoiceStatus.Text=CustomersPanel.Error(error.Message);}
        finally{invoiceLookingUp=false;invoiceNewForm.IsEnabled=true;Update();}
    }
    /// <summary>
    /// Runs before any sale is recorded. A missing buyer or failed validation throws here, and
    /// Confirm_Click shows the message without committing anything.
    /// </summary>
    async Task PrepareInvoice(SaleRecord sale)
    {
        if(requestInvoice.IsChecked!=true)return;
        if(prepareInvoice==null || InvoiceBuyer() is not {} buyer)throw new InvalidOperationException(LInvoice("Válasszon ügyfelet.","Chọn hoặc điền thông tin khách hàng."));
        // Every attempt from this window stamps the same invoiceOperation id, so a retried
        // confirmation refers to the same invoice operation.
        buyer.Validate();sale.InvoiceTestOperationId=invoiceOperation;
        // The last argument tells the callback whether the buyer was entered as new, which the
        // email proof reads as a request to save the customer.
        await prepareInvoice(sale,buyer,invoiceDelivery,invoiceNew.IsChecked==true);
    }
    /// <summary>
    /// QA check of the lookup and trial flow. It calls the stub lookup without awaiting it, to
    /// observe confirmation blocked mid-lookup, then confirms twice in a row.
    /// </summary>
    internal async Task InvoiceTrialFlowProof(Action<string,bool> check,Func<int> printed)
    {
        var prepares=0;
        var buyer=new PosCustomer(Guid.NewGuid(),1,"TESZT VEVŐ",false,"1031","Budapest","Test","1","","","","");
        ConfigureInvoices(true,[buyer],async (_,_)=>
        {
            prepares++;await Task.Delay(40);
        },async _=>
        {
            await Task.Delay(30);
            return new PosTaxpayerLookup("TESZT CÉG","12345678-1-12","1031","Budapest","Teszt utca","1","");
        });
        requestInvoice.IsChecked=true;invoiceNew.IsChecked=true;
        invoiceTax.Text="12345678-1-12";
        // Not awaited yet, so the next check runs while invoiceLookingUp is still true.
        var pending=LookupInvoiceCustomer();
        check("tax lookup blocks premature trial confirmation",!InvoiceReady);
        await pending;
        check("payment tax lookup autofills company and split address",
            InvoiceReady && InvoiceBuyer() is {} found &&
            found.Name=="TESZT CÉG" && found.PostalCode=="1031" && found.City=="Budapest" &&
            found.Street=="Teszt utca" && found.HouseNumber=="1");

        invoiceNew.IsChecked=false;invoiceCustomer.SelectedIndex=0;
        // The second call returns immediately, because the first set IsCompleting synchronously
        // before its first await. The check therefore expects exactly one prepare.
        ConfirmForQa();ConfirmForQa();
        while(IsCompleting)await Task.Delay(10);
        check("trial checkout queues once and closes without real sale or normal receipt",
            TrialCompleted && CompletedSale==null && prepares==1 && printed()==0);
    }
    /// <summary>
    /// QA check of email delivery. It raises the email button's click so the handler sets
    /// invoiceDelivery, swaps in a receipt counter for the central print, and then confirms once
    /// more to show that TrialCompleted blocks a duplicate.
    /// </summary>
    internal async Task InvoiceEmailFlowProof(Action<string,bool> check)
    {
        var queued=0;var receipts=0;CentralPrintForInvoiceProof=()=>{receipts++;return true;};
        string chosen=null;bool? saved=null;
        ConfigureDeliveryInvoices(true,[],async(_,buyer,delivery,save)=>
        {
            queued++;chosen=delivery;saved=save;buyer.Validate();await Task.Delay(20);
        });
        requestInvoice.IsChecked=true;invoiceNew.IsChecked=true;invoicePrivate.IsChecked=true;
        invoiceName.Text="Test email buyer";invoicePostal.Text="1031";invoiceCity.Text="Budapest";
        invoiceStreet.Text="Teszt utca";invoiceHouse.Text="1";invoiceEmail.Text="new@example.invalid";
        invoiceEmailConfirm.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        while(IsCompleting)await Task.Delay(10);
        check("email checkout explicitly queues email and customer save without real sale",TrialCompleted && CompletedSale==null && queued==1 && chosen=="EMAIL" && saved==true && receipts==1);
        ConfirmForQa();
        check("completed email trial cannot queue or print a duplicate receipt",queued==1 && receipts==1);
    }
    /// <summary>
    /// Fills the new-buyer form with sample data so the layout can be inspected in company or
    /// private mode.
    /// </summary>
    internal void TrialLayoutProof(bool personal)
    {
        invoiceNew.IsChecked=true;invoicePrivate.IsChecked=personal;
        invoiceTax.Text="12345678-1-12";invoiceName.Text="JALLAVAN TESZT VEVŐ";invoicePostal.Text="1031";
        invoiceCity.Text="Budapest";invoiceStreet.Text="Teszt utca";invoiceHouse.Text="1";invoiceEmail.Text="test@example.invalid";
    }
    /// <summary>
    /// Loads one saved company customer with every optional field set and selects it, so the
    /// saved-buyer preview shows all of its rows.
    /// </summary>
    internal void SavedInvoiceLayoutProof()
    {
        var buyer=new PosCustomer(Guid.NewGuid(),1,"JALLAVAN TESZT CÉG",true,"1031","Budapest","Teszt utca","1","2. emelet","12345678-1-12","+36 30 123 4567","test@example.invalid");
        ConfigureInvoices(true,[buyer],(_,_)=>Task.CompletedTask);
        requestInvoice.IsChecked=true;invoiceCustomer.SelectedIndex=0;
    }
    /// <summary>
    /// Step-by-step QA check of buyer selection, saved-email editing, mode switching, validation
    /// and the print/email split. Each check depends on the state left by the steps before it.
    /// </summary>
    internal void InvoiceProof(Action<string,bool> check)
    {
        var buyer=new PosCustomer(Guid.NewGuid(),1,"TESZT VEVŐ",false,"1031","Budapest","Test","1","","","","");
        ConfigureInvoices(true,[buyer],(_,_)=>Task.CompletedTask);
        requestInvoice.IsChecked=true;
        check("payment invoice requires explicit saved customer",!InvoiceReady && !ConfirmButton.IsEnabled);
        invoiceCustomer.SelectedIndex=0;
        check("payment invoice selection enables confirmation without changing total",InvoiceReady && ConfirmButton.IsEnabled && Payable==_total);
        check("saved customer billing preview exposes name and address",
            invoiceSavedPreview.Children.OfType<Border>().Any(x=>x.Child is TextBlock text && text.Text.Contains(buyer.Name)) &&
            invoiceSavedPreview.Children.OfType<Border>().Any(x=>x.Child is TextBlock text && text.Text.Contains(buyer.Street)));
        invoiceSavedEmail.Text="changed@example.invalid";
        check("saved buyer email can be edited without changing billing identity",
            InvoiceBuyer() is {} edited && edited.Id==buyer.Id && edited.Name==buyer.Name && edited.Version==buyer.Version && edited.Email=="changed@example.invalid");
        // Toggles to new-buyer mode and back without a selection change, so the Tag still matches
        // and the edited email must survive.
        invoiceNew.IsChecked=true;invoiceNew.IsChecked=false;
        check("switching buyer mode preserves edited saved email",InvoiceBuyer().Email=="changed@example.invalid");
        invoiceSavedEmail.Text="bad email";
        check("invalid edited saved email blocks confirmation",!InvoiceReady);
        invoiceSavedEmail.Clear();
        check("clearing saved email hides email action and permits print",
            InvoiceReady && invoiceEmailConfirm.Visibility==Visibility.Collapsed);
        var withEmail=buyer with{Email="test@example.invalid"};
        // Replacing ItemsSource and reselecting raises SelectionChanged, which clears the Tag and
        // loads this customer's stored email.
        invoiceCustomer.ItemsSource=new[]{withEmail};invoiceCustomer.SelectedIndex=0;
        check("valid saved email splits confirmation into print and email",
            invoiceEmailConfirm.Visibility==Visibility.Visible && Grid.GetColumnSpan(ConfirmButton)==1);
        invoiceCustomer.ItemsSource=new[]{buyer};invoiceCustomer.SelectedIndex=0;
        invoiceNew.IsChecked=true;
        check("new buyer hides saved list and requires complete billing data",
            invoiceCustomer.Visibility==Visibility.Collapsed && !InvoiceReady);
        invoicePrivate.IsChecked=true;invoiceName.Text="Cá nhân thử";invoicePostal.Text="1031";
        invoiceCity.Text="Budapest";invoiceStreet.Text="Teszt utca";invoiceHouse.Text="1";
        check("private trial buyer needs no tax number and remains an ephemeral snapshot",
            InvoiceReady && invoiceTaxForm.Visibility==Visibility.Collapsed &&
            InvoiceBuyer() is {} ephemeral && ephemeral.Version==0 && !ephemeral.IsCompany && ephemeral.TaxNumber=="");
        invoicePrivate.IsChecked=false;
        check("company trial buyer requires formatted tax number",
            !InvoiceReady && invoiceTaxForm.Visibility==Visibility.Visible);
        invoiceTax.Text="12345678-1-12";
        check("company trial buyer accepts completed billing profile",InvoiceReady);
        invoiceEmail.Text="invalid";
        check("invalid optional email blocks saving malformed customer",!InvoiceReady);
        invoiceEmail.Text="new@example.invalid";
        check("new buyer email enables email action",
            InvoiceReady && invoiceEmailConfirm.Visibility==Visibility.Visible && InvoiceBuyer().Email=="new@example.invalid");
        invoiceEmail.Clear();
        invoiceNew.IsChecked=false;requestInvoice.IsChecked=false;
        check("ordinary payment remains available without invoice customer",InvoiceReady);
        requestInvoice.IsChecked=true;
    }
    /// <summary>
    /// QA check of the LIVE path. It replaces commit, attach and central print with stubs that
    /// record stage names, then runs a success, an attach failure and a repeat confirm. method only
    /// selects which print count and stage list the later checks expect.
    /// </summary>
    internal async Task LiveInvoiceFlowProof(Action<string,bool> check,string method,string delivery)
    {
        var commits=0;SaleRecord committed=null;var stages=new List<string>();
        var prints=0;
        CommitLiveSaleForProof=async sale =>
        {
            commits++;stages.Add("commit");await Task.Delay(15);
            sale.CentralSaleId=Guid.NewGuid();
            committed=sale;
            return sale;
        };
        AttachLiveInvoiceForProof=sale =>
        {
            stages.Add("attach");
            return Task.CompletedTask;
        };
        CentralPrintForInvoiceProof=()=>
        {
            prints++;stages.Add("receipt");return true;
        };
        ConfigureDeliveryInvoices(true,[],async (sale,buyer,selected,save)=>
        {
            stages.Add("prepare");await Task.Delay(15);
        });
        requestInvoice.IsChecked=true;SetInvoiceMode("LIVE",true);
        invoiceNew.IsChecked=true;
        invoicePrivate.IsChecked=true;
        invoiceName.Text="Élő teszt vevő";invoicePostal.Text="1031";invoiceCity.Text="Budapest";
        invoiceStreet.Text="Teszt utca";invoiceHouse.Text="12";
        if(delivery=="print")ConfirmForQa();else if(invoiceEmailConfirm.IsEnabled)invoiceEmailConfirm.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
        while(IsCompleting)await Task.Delay(10);
        check("live invoice commits sale before attaching invoice",
            commits==1 && committed?.CentralSaleId!=null && committed.InvoiceTestOperationId!=null &&
            committed.Lines.SequenceEqual(_lines) && committed.Total==_total &&
            committed.PaymentMethod=="Átutalás" && committed.InvoiceDueOn==TransferDueOn &&
            string.Join("/",stages)==(delivery=="print"?"prepare/commit/attach/receipt":"prepare/commit/attach"));
        check("live invoice operation identity is stable across retries",TrialCompleted && CompletedSale==committed);
        // Resets the completion state by hand so that Confirm_Click's entry guards let another
        // confirmation through.
        CompletedSale=null;committed=null;commits=0;prints=0;stages.Clear();TrialCompleted=false;
        // Makes the attach step throw. Confirm_Click catches this inside its print block, leaving
        // invoiceMissing true and receiptPrinted false.
        AttachLiveInvoiceForProof=_=>throw new InvalidOperationException("TEST_FAIL");
        ConfirmForQa();
        while(IsCompleting)await Task.Delay(10);
        check("failed invoice retains committed sale and receipt",
            commits==1 && committed!=null && CompletedSale==committed && prints==(method=="Átutalás"?0:1));
        commits=0;prints=0;stages.Clear();AttachLiveInvoiceForProof=null;
        ConfirmForQa();
        while(IsCompleting)await Task.Delay(10);
        check("repeated same-bill live invoice resumes the exact sale",
            commits==0 && prints==(method=="Átutalás"?0:1) &&
            string.Join("/",stages)==(method=="Átutalás"?"attach":"attach/receipt"));
    }
    /// <summary>
    /// Inserts the transfer button before CashPanel and the transfer panel right after CardPanel,
    /// in the same parent that holds the payment panels.
    /// </summary>
    void InitializeTransferTrial()
    {
        var parent=(Panel)CardPanel.Parent;
        transferButton.Content=LInvoice("⇄  ÁTUTALÁS · TESZT","⇄  CHUYỂN KHOẢN · THỬ");
        parent.Children.Insert(parent.Children.IndexOf(CashPanel),transferButton);
        transferPanel.Children.Add(new TextBlock{Text=LInvoice("FIZETÉSRE VÁR · A VEVŐ KÉSŐBB UTAL","CHƯA THANH TOÁN · KHÁCH CHUYỂN KHOẢN SAU"),TextWrapping=TextWrapping.Wrap,FontWeight=FontWeights.Bold,Foreground=PosDesign.Brush("#F3C96B")});
        transferPanel.Children.Add(new TextBlock{Text=LInvoice("Fizetési határidő","Hạn thanh toán"),Margin=new(0,10,0,5)});
        transferPanel.Children.Add(transferDue);
        // This must stay the last TextBlock in transferPanel, because SetInvoiceMode rewrites the
        // last one for LIVE mode.
        transferPanel.Children.Add(new TextBlock{Text=LInvoice("Teszt számla: nincs pénzátvétel és nincs készletmozgás.","Hóa đơn thử: không thu tiền và không thay đổi tồn kho."),TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,0)});
        parent.Children.Insert(parent.Children.IndexOf(CardPanel)+1,transferPanel);
        transferButton.Click+=(_,_)=>SelectTransferTrial();
        // Changing the due date re-runs Update, because TransferReady checks the date.
        transferDue.SelectedDateChanged+=(_,_)=>Update();
    }
    void SelectTransferTrial()
    {
        // Repeats the conditions that control the button's visibility, so a direct call from code
        // cannot enter transfer mode without a positive total and an active invoice.
        if(_total<=0 || requestInvoice.IsChecked!=true || invoiceOptions?.Visibility!=Visibility.Visible || (invoiceMode=="LIVE" && !liveTransferAllowed))return;
        // SetMode(false) resets transfer to false and shows the card panel, so transfer is set and
        // the panels swapped only after it. With _cash false, Payable is the exact _total.
        SetMode(false);transfer=true;CardPanel.Visibility=Visibility.Collapsed;transferPanel.Visibility=Visibility.Visible;
        CardButton.Background=PosDesign.Brush("#293747");transferButton.Background=ConfirmButton.Background;
        Update();
    }
    DateOnly? TransferDueOn=>transferDue.SelectedDate is {} date?DateOnly.FromDateTime(date):null;
    /// <summary>
    /// Outside transfer mode this is always true. In transfer mode it needs a positive total, an
    /// invoice and a due date of today or later; for example, a due date of yesterday fails.
    /// </summary>
    bool TransferReady=>!transfer || (_total>0 && requestInvoice.IsChecked==true && TransferDueOn is {} due && due>=DateOnly.FromDateTime(DateTime.Today));
    /// <summary>
    /// QA check that transfer hides collection panels, needs a due date and queues exactly one
    /// unpaid trial invoice. It sets prepareInvoice directly to capture the SaleRecord.
    /// </summary>
    internal async Task TransferTrialProof(Action<string,bool> check)
    {
        SavedInvoiceLayoutProof();
        SelectTransferTrial();
        check("transfer trial hides cash and card collection and preserves exact total",
            transfer && CashPanel.Visibility==Visibility.Collapsed && CardPanel.Visibility==Visibility.Collapsed &&
            Payable==_total && CurrentSale().CashReceived==0 && CurrentSale().Change==0);
        transferDue.SelectedDate=null;
        check("transfer requires a due date",!InvoiceReady && !ConfirmButton.IsEnabled);
        transferDue.SelectedDate=DateTime.Today.AddDays(7);
        var queued=0;SaleRecord captured=null;
        prepareInvoice=(sale,_,_,_)=>
        {
            queued++;captured=sale;return Task.CompletedTask;
        };
        ConfirmForQa();
        while(IsCompleting)await Task.Delay(10);
        check("transfer queues one unpaid trial invoice without committing a real sale",
            TrialCompleted && CompletedSale==null && queued==1 &&
            captured?.PaymentMethod=="Átutalás" && captured.InvoiceDueOn==DateOnly.FromDateTime(DateTime.Today.AddDays(7)));
        ConfirmForQa();
        check("completed transfer trial cannot queue again",queued==1);
    }
    internal void TransferLayoutProof()
    {
        SavedInvoiceLayoutProof();
        SelectTransferTrial();
    }
    /// <summary>
    /// Set only after a committed sale has been read back or returned. While it is null during
    /// completion, the window refuses to close and stays disabled.
    /// </summary>
    public SaleRecord CompletedSale { get; private set; }
    /// <summary>
    /// Set synchronously at the start of Confirm_Click and cleared in its finally block. Key
    /// handling, the email button and duplicate confirmations check it.
    /// </summary>
    public bool IsCompleting { get; private set; }
    internal CentralQaSales CentralCheckout{get;init;}
    internal string CentralTerminal{get;init;}
    internal Func<SaleRecord,bool> CentralPrint{get;init;}
    readonly string _receiptId;
    readonly DateTime _createdAt; readonly List<CartLine> _lines;
    readonly decimal _discount,_total;readonly bool _jalnoVex;
    /// <summary>
    /// While _cashModified is false, CashInput mirrors Payable. Once the cashier touches cash
    /// entry, typed or tapped amounts are kept and denominations add up.
    /// </summary>
    bool _cash=true,_cashModified;decimal _received;readonly PosUser _seller;readonly CheckBox requestInvoice=new()
    {Content=LInvoice("TESZT SZÁMLÁT KÉREK","YÊU CẦU HÓA ĐƠN THỬ"),FontWeight=FontWeights.Bold,Margin=new(0,0,0,10)};
    readonly ComboBox invoiceCustomer=new(){DisplayMemberPath="DisplayName",IsEditable=true,IsTextSearchEnabled=true,MinHeight=40};
    readonly CheckBox invoiceNew=new(){Content=LInvoice("Új ügyfél","Khách hàng mới"),Margin=new(0,10,0,8)};
    readonly CheckBox invoicePrivate=new(){Content=LInvoice("Magánszemély","Cá nhân"),Margin=new(0,0,0,8)};
    readonly TextBox invoiceTax=new(),invoiceName=new(),invoicePostal=new(),invoiceCity=new(),invoiceStreet=new(),
    invoiceHouse=new(),invoiceExtra=new(),invoiceEmail=new(),invoiceSavedEmail=new();
    readonly Button invoiceLookup=new(){Background=PosDesign.Brush("#274458"),Foreground=PosDesign.Brush("#8AC7FE"),Content=LInvoice("ADÓSZÁM ELLENŐRZÉSE","TRA MÃ SỐ THUẾ"),MinHeight=38,Margin=new(0,7,0,0)};
    readonly StackPanel invoiceDetails=new(),invoiceNewForm=new(),invoiceTaxForm=new(),invoiceSavedPreview=new();
    readonly TextBlock invoiceStatus=new(){FontSize=12,TextWrapping=TextWrapping.Wrap,Margin=new(0,8,0,0),Foreground=PosDesign.Brush("#F3C96B")};
    /// <summary>
    /// invoiceOptions and invoiceActions stay null until InitializeInvoiceOptions runs;
    /// SetInvoiceMode and RefreshInvoiceButtons check for that.
    /// </summary>
    Border invoiceOptions;Func<SaleRecord,PosCustomer,string,bool,Task> prepareInvoice;Grid invoiceActions;
    /// <summary>
    /// PRINT unless the email action was used. Confirm_Click's finally block resets it after any
    /// attempt that did not complete a trial.
    /// </summary>
    string invoiceDelivery="PRINT";
    readonly Button invoiceEmailConfirm=new()
    {Height=56,FontSize=14,FontWeight=FontWeights.Bold,Background=PosDesign.Brush("#206844"),
     Foreground=PosDesign.Brush("#F9FBFD"),Visibility=Visibility.Collapsed};
    Func<string,Task<PosTaxpayerLookup>> invoiceTaxLookup;
    /// <summary>
    /// Fixed for the window's lifetime, so every retry of this checkout stamps the same invoice
    /// operation id on the sale.
    /// </summary>
    readonly Guid invoiceOperation=Guid.NewGuid();
    /// <summary>
    /// Gives the new-buyer snapshot a stable id, no matter how many times InvoiceBuyer rebuilds it.
    /// </summary>
    readonly Guid invoiceBuyerId=Guid.NewGuid();
    bool invoiceLookingUp;
    string invoiceMode="TEST_ONLY";
    bool liveTransferAllowed;
    /// <summary>
    /// These three delegates are test hooks set only by the proof methods. When set, they replace
    /// central print, commit and invoice attachment in Confirm_Click.
    /// </summary>
    Func<bool> CentralPrintForInvoiceProof;
    Func<SaleRecord,Task<SaleRecord>> CommitLiveSaleForProof;
    Func<SaleRecord,Task> AttachLiveInvoiceForProof;
    bool transfer;
    readonly Button transferButton=new(){MinHeight=48,FontWeight=FontWeights.Bold,Visibility=Visibility.Collapsed};
    readonly StackPanel transferPanel=new(){Visibility=Visibility.Collapsed,Margin=new(4,12,4,0)};
    /// <summary>
    /// Defaults to a week ahead. DisplayDateStart stops the calendar from offering days before
    /// today, which TransferReady would reject anyway.
    /// </summary>
    readonly DatePicker transferDue=new(){MinHeight=40,SelectedDate=DateTime.Today.AddDays(7),DisplayDateStart=DateTime.Today};
    public PaymentWindow(List<CartLine> lines, decimal discount, decimal total,string receiptId,
        PosUser seller=null,bool jalnoVex=false)
    {
        // Closing is cancelled while a completion runs and no outcome is recorded yet.
        // Confirm_Click therefore sets CompletedSale or TrialCompleted before it calls Close.
        Smoke.RequireMode(); _seller=seller ?? PosAccount.Current;Closing+=(_,e)=>{if(IsCompleting && CompletedSale==null && !TrialCompleted)e.Cancel=true;};
        InitializeComponent();PosDesign.Attach(this);Loaded+=(_,_)=>UiLanguage.ApplyTree(this);Title = UiLanguage.Choose("Fizetés · JALLAVAN POS","Thanh toán · JALLAVAN POS");
        _lines=lines; _discount=discount; _total=total; _jalnoVex=jalnoVex; _receiptId=receiptId;_createdAt=DateTime.Now;
        // Pre-fills the cash field with the unrounded total. SetMode(true) then rewrites it with
        // Payable, because _cashModified is still false.
        _received=total;CashInput.Text=total.ToString("0",System.Globalization.CultureInfo.InvariantCulture);
        // The order matters. Update and SetMode run before the invoice and transfer controls are
        // placed into the tree, and RefreshInvoiceButtons skips its work until invoiceActions
        // exists.
        TotalText.Text=$"{total:N0} Ft";SetMode(true);Update();InitializeInvoiceOptions();InitializeTransferTrial();
    }

    /// <summary>
    /// Cash rounding applies only to cash with jalnoVex on. Card and transfer always pay the exact
    /// _total.
    /// </summary>
    decimal Payable =>_cash && _jalnoVex?CheckoutAmounts.RoundCash(_total):_total;
    /// <summary>
    /// Parses a colour string such as "#293747" into a new solid brush.
    /// </summary>
    static System.Windows.Media.SolidColorBrush PaymentModeBrush(string hex)
        =>new((System.Windows.Media.Color)System.Windows.Media.ColorConverter.ConvertFromString(hex));
    /// <summary>
    /// Switching to either cash or card always leaves transfer mode and hides the transfer panel
    /// first.
    /// </summary>
    void SetMode(bool cash)
    {
        transfer=false;transferPanel.Visibility=Visibility.Collapsed;transferButton.Background=PosDesign.Brush("#293747");
        // An untouched cash field follows the payable amount for the new mode. A value the cashier
        // entered is kept.
        _cash=cash;if(cash && !_cashModified)CashInput.Text=Payable.ToString("0",System.Globalization.CultureInfo.InvariantCulture);
        // With a zero total, neither the cash nor the card panel is shown, because there is
        // nothing to collect.
        CashPanel.Visibility=cash && _total>0?Visibility.Visible:Visibility.Collapsed;
        CardPanel.Visibility=!cash && _total>0?Visibility.Visible:Visibility.Collapsed;
        CashButton.Background=cash?ConfirmButton.Background:PosDesign.Brush("#293747");
        CardButton.Background=cash?PosDesign.Brush("#293747"):ConfirmButton.Background;
        CashButton.Foreground=cash?ConfirmButton.Foreground:PosDesign.Brush("#EEF3FA");
        CardButton.Foreground=cash?PosDesign.Brush("#EEF3FA"):ConfirmButton.Foreground;
        Update();
    }
    void CashInput_GotKeyboardFocus(object sender,System.Windows.Input.KeyboardFocusChangedEventArgs e)=>CashInput.SelectAll();
    void CashInput_PreviewMouseLeftButtonDown(object sender,System.Windows.Input.MouseButtonEventArgs e)
    {
        CashInput.Focus();CashInput.SelectAll();e.Handled=true;
    }
    void Cash_Click(object s,RoutedEventArgs e)=>SetMode(true);
    void Card_Click(object s,RoutedEventArgs e)=>SetMode(false);
    /// <summary>
    /// The first denomination replaces the pre-filled amount and later ones add to it. For example,
    /// 5000 then 2000 gives 7000; if the field was already edited to 3000, 5000 makes 8000.
    /// </summary>
    void Denom_Click(object s,RoutedEventArgs e)
    {
        if(decimal.TryParse((s as Button)?.Content?.ToString(),out var value))
        {
            _received=_cashModified?_received+value:value;_cashModified=true;
            // Moving focus to the confirm button lets Space confirm right after the cash is
            // counted.
            CashInput.Text=_received.ToString("0");CashInput.CaretIndex=CashInput.Text.Length;ConfirmButton.Focus();
        }
    }
    void CashInput_TextChanged(object s,TextChangedEventArgs e)
    {_received=decimal.TryParse(CashInput.Text.Replace(" ",""),out var v)?v:0;Update();}
    void CashInput_PreviewTextInput(object s,System.Windows.Input.TextCompositionEventArgs e)
    {e.Handled=e.Text.Any(c=>!char.IsDigit(c));_cashModified=true;}
    void CashDigit_Click(object sender,RoutedEventArgs e)
    {
        if(sender is not Button b)return;
        var digit=b.Content?.ToString()??"";
        // The first tapped digit replaces the pre-filled payable amount. Later digits replace a
        // selection or append; for example, prefilled 1250, then tapping 5 and 0 gives 50.
        if(!_cashModified)CashInput.Text=digit;
        else if(CashInput.SelectionLength>0)CashInput.SelectedText=digit;
        else CashInput.Text+=digit;
        _cashModified=true;CashInput.CaretIndex=CashInput.Text.Length;
    }
    void ClearCash_Click(object sender,RoutedEventArgs e){_cashModified=true;CashInput.Text="0";}
    void Backspace_Click(object s,RoutedEventArgs e)
    {if(CashInput.Text.Length>0)CashInput.Text=CashInput.Text.Length==1?"0":CashInput.Text[..^1];_cashModified=true;}
    void Update()
    {
        // Skipped only while the window is not loaded and ReceiptPreview is still null, that is,
        // before InitializeComponent has created the named elements.
        if(!IsLoaded && ReceiptPreview==null)return;
        // The change is signed. With Payable 1000 and 1500 received, it shows 500 as change; with
        // 800 received, it shows 200 as still missing, in red.
        TotalText.Text=$"{Payable:N0} Ft";var change=_received-Payable;
        ChangeLabel.Text=change>=0?UiLanguage.T("VISSZAJÁRÓ"):UiLanguage.T("MÉG HIÁNYZIK");
        ChangeText.Text=$"{Math.Abs(change):N0} Ft";
        ChangeText.Foreground=change>=0?PosDesign.Brush("#79D8A5"):PosDesign.Brush("#FF9AA9");
        // Cash needs a non-negative change. Card and transfer only need InvoiceReady and a
        // non-negative total.
        ConfirmButton.IsEnabled=InvoiceReady && _total>=0 && (!_cash || change>=0);
        ReceiptPreview.Text=ReceiptText();RefreshInvoiceButtons();
    }
    /// <summary>
    /// Stamps a fresh copy, so receipt preferences applied for the preview never touch the record
    /// that Confirm_Click commits.
    /// </summary>
    SaleRecord ReceiptPreviewSale(){var preview=CurrentSale();PosPreferences.StampReceipt(preview);return preview;}
    SaleRecord CurrentSale() {
        // Builds a new record on every call from the current mode and amounts. The terminal falls
        // back from CentralTerminal to the tester checkout code, and then to a fixed QA
        // placeholder.
        var sale=new SaleRecord{TerminalId=CentralTerminal??QaSession.TesterCheckout?.TerminalCode??"QA-TERMINAL-NOT-POS01",
            EmployeeId=_seller.Id,
            EmployeeName=_seller.FullName,
            Id=_receiptId,CreatedAt=_createdAt,
            PaymentMethod=transfer?"Átutalás":_cash?"Készpénz":"Bankkártya",
            InvoiceDueOn=transfer?TransferDueOn:null,
            Subtotal=_lines.Sum(x=>x.Total),
            CartDiscountPercent=_discount,Total=Payable,
            RoundingAdjustment=_jalnoVex?Payable-_total:null,
            CashReceived=_cash&&Payable>0?_received:0,
            Change=_cash&&Payable>0?Math.Max(0,_received-Payable):0,
            Lines=_lines.Select(x=>x.Clone()).ToList()};
        return sale;
    }
    /// <summary>
    /// In tester sessions the preview shows a placeholder instead of the built receipt text.
    /// </summary>
    string ReceiptText()=>QaSession.TesterReceipts!=null?"TESTER QA — receipt is available after verified Central ACK.":
        ReceiptPrinter.BuildText(ReceiptPreviewSale());
    async void Confirm_Click(object s,RoutedEventArgs e)
    {
        // Repeats Update's enabling rules, so Space or a direct call cannot bypass them.
        // IsCompleting is set before the first await, so a second call arriving during the await
        // returns here.
        if(IsCompleting || TrialCompleted || CompletedSale!=null || !InvoiceReady || _total<0 || (_cash&&_received<Payable))return;IsCompleting=true;
        try
        {
            if(transfer && (!TransferReady || requestInvoice.IsChecked!=true))throw new InvalidOperationException("INVOICE_TRANSFER_TRIAL_ONLY");
            var checkoutSale=CurrentSale();
            IsEnabled=false;
            // The invoice is prepared before anything is committed, so a buyer error leaves no
            // sale behind.
            await PrepareInvoice(checkoutSale);
            // TEST_ONLY with an invoice ends here as a trial. No sale is committed and
            // CompletedSale stays null; only the prepare callback and an optional receipt run.
            if(requestInvoice.IsChecked==true && invoiceMode=="TEST_ONLY")
            {
                // Set before Close, because the Closing handler would otherwise cancel the close
                // while IsCompleting is true.
                TrialCompleted=true;
                // Print delivery counts as printed here without any print call; only email
                // delivery tries to print a marked receipt.
                var receiptPrinted=true;
                if(invoiceDelivery=="EMAIL")
                {
                    PosPreferences.StampReceipt(checkoutSale);
                    // Prepends a test marker line, plus a pending-transfer line for transfers, to
                    // any header the stamping produced.
                    checkoutSale.ReceiptStoreHeader=["TESZT — NEM VALÓS ÉRTÉKESÍTÉS",
                        .. transfer ? new[]{"FIZETÉSRE VÁR — ÁTUTALÁS"} : Array.Empty<string>(), .. checkoutSale.ReceiptStoreHeader ?? []];
                    try{receiptPrinted=CentralPrintForInvoiceProof?.Invoke()??
                        CentralPrint?.Invoke(checkoutSale)??false;}
                    catch(Exception printError){receiptPrinted=false;Smoke.Event("TRIAL_EMAIL_RECEIPT_PRINT_FAILED",printError.GetType().Name);}
                }
                // The message is shown after closing, so it does not block the checkout window.
                Close();
                if(!receiptPrinted)MessageBox.Show(Owner,
                    LInvoice("A teszt email kérés mentve, de a blokk nyomtatása nem igazolt. Ne zárja le újra ugyanazt a próbát.","Đã lưu yêu cầu email thử nhưng chưa xác nhận in biên lai. Không chốt lại cùng lần thử."),"JALLAVAN POS");
                return;
            }
            // Without central checkout or a commit hook, the sale goes to the local QA session.
            // CompletedSale is then read back from the store, and Single throws unless exactly one
            // stored sale has this id.
            if(CentralCheckout==null && CommitLiveSaleForProof==null)
            {
                QaSession.Commit(checkoutSale);
                CompletedSale=QaSession.Store.Sales(false).Single(x=>x.Id==checkoutSale.Id);
            }
            else
            {
                IsEnabled=false;
                // The stopwatch splits timing into the commit phase and the remaining attach and
                // print phase, for RecordCheckoutTiming.
                var confirmationStarted=Stopwatch.StartNew();
                CompletedSale=CommitLiveSaleForProof!=null
                    ? await CommitLiveSaleForProof(checkoutSale)
                    : await CentralCheckout.CommitAsync(checkoutSale);
                var commitMilliseconds=confirmationStarted.Elapsed.TotalMilliseconds;
                // invoiceMissing starts true for a live invoice and turns false only after
                // attachment succeeds. An attach failure therefore still closes the window and
                // reports the missing invoice, because the sale is already committed.
                var receiptPrinted=false;var invoiceMissing=requestInvoice.IsChecked==true && invoiceMode=="LIVE";
                try
                {
                    if(requestInvoice.IsChecked==true && invoiceMode=="LIVE")
                    {
                        if(AttachLiveInvoiceForProof!=null)await AttachLiveInvoiceForProof(CompletedSale);
                        else await CentralCheckout.AttachInvoiceAsync(
                            CompletedSale.InvoiceTestOperationId!.Value,CompletedSale.CentralSaleId!.Value);
                        invoiceMissing=false;
                        if(invoiceDelivery=="EMAIL")
                            receiptPrinted=CentralPrintForInvoiceProof?.Invoke()??
                                CentralPrint?.Invoke(CompletedSale)??false;
                        else receiptPrinted=true;
                    }
                    else receiptPrinted=CentralPrint?.Invoke(CompletedSale)??false;
                }
                catch(Exception printError){Smoke.Event("CENTRAL_QA_PRINT_FAILED",printError.GetType().Name);}
                PosPreferences.RecordCheckoutTiming(commitMilliseconds,
                    confirmationStarted.Elapsed.TotalMilliseconds-commitMilliseconds,receiptPrinted);
                Close();
                if(invoiceMissing)MessageBox.Show(Owner,
                    LInvoice("Az eladás rögzítve, de a számla nem készült el.","Đơn bán đã được ghi nhận nhưng hóa đơn chưa được tạo."),"JALLAVAN POS");
                // The wording depends on whether the sale is still waiting for offline sync;
                // either way, the receipt can be reprinted from history.
                if(!receiptPrinted)MessageBox.Show(
                    CompletedSale.PendingOfflineSync ?"Đơn đã lưu trên máy. Có thể in lại biên lai từ lịch sử." :"Central đã ghi nhận đơn QA. Có thể in lại biên lai từ lịch sử.",
                    "JALLAVAN POS");
                return;
            }
            // Tester sessions skip the local print, and the physical receipt submission is
            // attempted only after a successful print.
            var print=QaSession.TesterCheckout==null && QaSession.Print(CompletedSale);
            var physicalReceipt=print?QaSession.SubmitJalnoVexPhysicalReceipt(CompletedSale):"NOT_ATTEMPTED";
            Smoke.Event(QaSession.TesterCheckout==null?"QA_SALE_COMMITTED":"TESTER_SALE_QUEUED_AWAITING_ACK",
                new{sale=checkoutSale.Id,print,physicalReceipt,submitted=true,mode="QA_ONLY"});
            Close();
            if(QaSession.JalnoVexPhysicalPrinting && physicalReceipt!="Submitted")
                MessageBox.Show(UiLanguage.T("QA receipt saved. Printer result: ")+physicalReceipt,"JALLAVAN POS");
        }
        catch(Exception x){ReceiptPreview.Text=UiLanguage.T("QA BLOCKED: ")+x.Message;Smoke.Event("QA_PAYMENT_BLOCKED",x.Message);}
        finally{IsCompleting=false;if(!TrialCompleted)invoiceDelivery="PRINT";if(CompletedSale==null)IsEnabled=true;}
    }
    /// <summary>
    /// Used by the proofs to run the full confirmation path without a click or keypress.
    /// </summary>
    internal void ConfirmForQa()=>Confirm_Click(this,new());
    internal void SetCardForQa()=>SetMode(false);
    void Window_PreviewKeyDown(object s,KeyEventArgs e)
    {
        // Swallows every key while a completion runs, so Escape cannot close the window and Space
        // cannot confirm again.
        if(IsCompleting){e.Handled=true;return;}
        // Leaves keys to the form fields, the transfer panel and an open customer drop-down. Space
        // on the invoice checkbox toggles the checkbox instead of confirming.
        if(InvoiceFormEditing || transferPanel.IsKeyboardFocusWithin || (invoiceCustomer.IsKeyboardFocusWithin && (e.Key!=Key.Escape || invoiceCustomer.IsDropDownOpen))||(requestInvoice.IsKeyboardFocusWithin && e.Key==Key.Space))return;
        if(e.Key==Key.Escape){Close();e.Handled=true;}
        else if(e.Key==Key.C){SetMode(true);e.Handled=true;}
        else if(e.Key==Key.K){SetMode(false);e.Handled=true;}
        else if(e.Key==Key.Space){e.Handled=true;if(!e.IsRepeat){Confirm_Click(s,e);}}
    }
}
