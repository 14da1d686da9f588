/*
 * Drives a point-of-sale sales screen. It holds the product catalogue, a filtered tile list, the
 * cart and a transaction list, and computes cart totals through CartPresentationProjector.
 * Supplying a sale gateway puts it in operational mode: stock is checked, tiles are capped, manual
 * pricing is off, and payment is committed to the gateway once a cash session is active. Without a
 * gateway it is a local preview, where payment only clears the cart. Barcodes resolve to a single
 * product and feed Add, and payment runs through OpenPayment, SetPaymentMethod and then
 * CompletePayment or CompletePaymentAsync.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Application;
namespace Jallavan.Pos.Desktop.Runtime;

public sealed class SalesShellViewModel : INotifyPropertyChanged
{
    /// <summary>
    /// Caps the number of visible tiles in operational mode. The cap applies at construction and
    /// after each search or category filter, so with 400 matches only the first 250 are shown.
    /// </summary>
    const int OperationalTileLimit=250;
    readonly IPosSaleGateway saleGateway;
    /// <summary>
    /// Operational mode depends only on whether a sale gateway was passed in. Manual pricing and
    /// the card label are derived from it.
    /// </summary>
    public bool IsOperational=>saleGateway is not null;
    public bool ManualPricingEnabled=>!IsOperational;
    public string CardPaymentLabel=>IsOperational?"TESZT KÁRTYA · NINCS TERHELÉS":L["Card"];
    /// <summary>
    /// The pricing actor is fixed as a cashier with the STAFF role. ApplyManualPercent passes it to
    /// the authorization check, and PricingActorIsManager reads its role.
    /// </summary>
    readonly CartPricingActor _pricingActor=new("cashier",Jallavan.Domain.PlatformRole.STAFF);
    public UiLocalization L{get;}=new();
    public WorkspaceController Workspace{get;}=new();
    public PosInputRouter Router{get;}=new();
    public ObservableCollection<MenuRouteDefinition> MenuEntries{get;}=new();
    public ObservableCollection<CartLineModel> Cart{get;}=new();
    public string CashierFeedback{get;private set;}="";
    /// <summary>
    /// A blank or whitespace store name falls back to the default, other names are trimmed, and
    /// null product or transaction sources become empty collections.
    /// </summary>
    public SalesShellViewModel(string storeName="MINTA ÜZLET",System.Collections.Generic.IEnumerable<ProductCardModel>?productSource=null,IPosWebOrderGateway? webOrderGateway=null,IPosSaleGateway? saleGateway=null,System.Collections.Generic.IEnumerable<PosTransactionRow>? transactions=null)
    {
        StoreName=string.IsNullOrWhiteSpace(storeName)?"MINTA ÜZLET":storeName.Trim();
        Products=new ObservableCollection<ProductCardModel>(productSource?? System.Array.Empty<ProductCardModel>());
        // Starts as a full copy of the catalogue. In operational mode the next statement replaces
        // it.
        VisibleProducts=new ObservableCollection<ProductCardModel>(Products);
        WebOrders=new WebOrderWorkspace(webOrderGateway);
        Transactions=new ObservableCollection<PosTransactionRow>(transactions ?? System.Array.Empty<PosTransactionRow>());
        this.saleGateway=saleGateway;
        // Operational tiles list in-stock products first and then those with zero or negative
        // stock, each group in catalogue order, then cut to the cap. With 300 products in stock,
        // no out-of-stock tile is shown.
        if(IsOperational)ReplaceVisible(Products.Where(x=>x.AvailableQuantity>0).Concat(Products.Where(x=>x.AvailableQuantity<=0)).Take(OperationalTileLimit));
        // The menu and quick-drawer flags come from a preview snapshot until a caller supplies a
        // real one through ApplyFeatureSnapshot.
        ApplyFeatureSnapshot(FeatureMenuBuilder.SimplePreview());
        // Any workspace change triggers a full refresh, because many derived properties read
        // workspace state directly.
        Workspace.PropertyChanged += (_,_) => Changed(string.Empty);
    }
    /// <summary>
    /// Requires both gateways, so the instance it returns is always in operational mode.
    /// </summary>
    public static SalesShellViewModel CreateOperational(string storeName,System.Collections.Generic.IEnumerable<ProductCardModel> products,IPosWebOrderGateway webOrders,IPosSaleGateway sales,System.Collections.Generic.IEnumerable<PosTransactionRow>? transactions=null)
        =>new(storeName,products,webOrders,sales,transactions);
    public WebOrderWorkspace WebOrders{get;}
    public ObservableCollection<ProductCardModel> Products{get;}
    public ObservableCollection<ProductCardModel> VisibleProducts{get;}
    public ObservableCollection<PosTransactionRow> Transactions{get;}
    public bool QuickWebshopEnabled{get;private set;}
    public bool QuickReorderEnabled{get;private set;}
    public bool QuickHistoryEnabled{get;private set;}
    public string TenantName=>"JALLAVAN";
    public string StoreName{get;}
    public string SearchText=>Workspace.Search.Text;
    public bool CashSessionActive{get;private set;}
    public string CashSessionStatus=>CashSessionActive?"● Műszak aktív":"○ Nincs aktív műszak";
    /// <summary>
    /// Sets only the local flag. In operational mode this flag gates OpenPayment and
    /// PaymentCanConfirm.
    /// </summary>
    public void SetCashSessionProjection(bool active){CashSessionActive=active;Changed(nameof(CashSessionActive));Changed(nameof(CashSessionStatus));}
    /// <summary>
    /// Re-projects the whole cart on every read. Each total property below reads it again, so every
    /// value is freshly computed.
    /// </summary>
    public CartPresentationSnapshot Presentation=>CartPresentationProjector.Project(Cart);
    public int MerchandiseLineCount=>Cart.Count;
    public decimal MerchandiseCount=>Presentation.MerchandiseUnitCount;
    public decimal DrsCount=>Presentation.DrsContainerCount;
    public decimal Subtotal=>Presentation.BaseSubtotal;
    public decimal DrsTotal=>Presentation.DrsTotal;
    public decimal DiscountTotal=>Presentation.DiscountTotal;
    public decimal MerchandiseAfterDiscount=>Presentation.RoundedMerchandisePayable;
    public decimal PreRoundingPayable=>Presentation.PreRoundingPayable;
    public decimal RoundingAdjustment=>Presentation.RoundingAdjustment;
    public decimal Total=>Presentation.FinalPayable;
    public bool HasDrs=>DrsTotal>0;
    public bool HasDiscount=>DiscountTotal>0;
    public bool SalesVisible=>Workspace.Workspace==PosWorkspace.Sales;
    public bool MenuVisible=>!SalesVisible;
    public bool SearchVisible=>Workspace.Search.IsOpen;
    public bool KeyboardVisible=>Workspace.Search.KeyboardOpen;
    public bool PaymentVisible=>Workspace.Payment.IsOpen;
    public bool DiscountVisible=>Workspace.Discount.IsOpen;
    /// <summary>
    /// Looked up by id on each read. It is null when no discount panel line is set or that line has
    /// left the cart.
    /// </summary>
    public CartLineModel? DiscountLine=>Cart.FirstOrDefault(x=>x.Id==Workspace.Discount.LineId);
    public bool DiscountHasAkcio=>DiscountLine?.HasConfiguredAkcio==true;
    public string DiscountLineTitle=>DiscountLine?.Name??"";
    public string NormalPriceLabel=>DiscountLine is null?"":$"{L["NormalPrice"]}  {DiscountLine.UnitPrice:N0} Ft";
    public string ConfiguredAkcioPriceLabel=>DiscountLine?.ConfiguredAkcioPrice is { } p?$"{p:N0} Ft":"";
    public string AkcioActionLabel=>DiscountIsManualAkcio?"✓ "+L["AkcioActive"]:L["ApplyAkcio"];
    public string RemoveManualLabel=>DiscountIsManualAkcio?L["RemoveAkcio"]:L["RemoveDiscount"];
    public bool DiscountIsManual=>DiscountLine?.IsManual==true;
    /// <summary>
    /// Manual akcio is detected only when the pricing source equals the exact string
    /// "MANUAL_AKCIO".
    /// </summary>
    public bool DiscountIsManualAkcio=>DiscountLine?.PricingSource=="MANUAL_AKCIO";
    public string PendingAmount=>string.IsNullOrEmpty(Workspace.PendingAmount)?"0":Workspace.PendingAmount;
    /// <summary>
    /// Projects the cart with the settlement kind of the current payment method. The result can
    /// differ from Presentation, which uses the projector's overload without a kind.
    /// </summary>
    public CartPresentationSnapshot PaymentPresentation=>CartPresentationProjector.Project(Cart,Workspace.Payment.IsCash?SettlementKind.CASH:SettlementKind.NON_CASH);
    /// <summary>
    /// Receipt lines use the payment projection only while the payment panel is open.
    /// </summary>
    public System.Collections.Generic.IReadOnlyList<PaymentReceiptLine> PaymentReceiptLines=>PaymentReceiptProjector.Project(Cart,PaymentVisible?PaymentPresentation:Presentation);
    public string PaymentReceivedText=>Workspace.Payment.ReceivedAmount is { } a?PaymentReceiptProjector.Huf(a):"—";
    /// <summary>
    /// A positive shortfall shows the Missing label; otherwise, including exactly zero, the Change
    /// label is shown.
    /// </summary>
    public string PaymentBalanceLabel=>Workspace.Payment.Missing>0?L["Missing"]:L["Change"];
    public string PaymentBalanceText=>PaymentReceiptProjector.Huf(Workspace.Payment.Missing>0?Workspace.Payment.Missing:Workspace.Payment.Change);
    public bool PaymentHasShortfall=>Workspace.Payment.IsCash&&Workspace.Payment.Missing>0;
    /// <summary>
    /// In operational mode confirmation also needs an active cash session. In preview the
    /// workspace's readiness alone decides.
    /// </summary>
    public bool PaymentCanConfirm=>Workspace.Payment.CanConfirm&&(!IsOperational||CashSessionActive);
    public bool DrawerVisible=>Workspace.OpenDrawer!=QuickDrawerKind.None;
    public bool WebshopDrawerVisible=>Workspace.OpenDrawer==QuickDrawerKind.Webshop;
    public bool ReorderDrawerVisible=>Workspace.OpenDrawer==QuickDrawerKind.Reorder;
    public bool SalesHistoryDrawerVisible=>Workspace.OpenDrawer==QuickDrawerKind.SalesHistory;
    public string DrawerTitle=>Workspace.OpenDrawer switch
    {
        QuickDrawerKind.Webshop=>"WEBSHOP RENDELÉSEK",
        QuickDrawerKind.Reorder=>"BESZERZÉSI JAVASLATOK",
        QuickDrawerKind.SalesHistory=>"LEGUTÓBBI ELADÁSOK",
        _=>""
    };
    /// <summary>
    /// Holds the id of the line most recently created or increased by Add. It is cleared when that
    /// line is removed, the cart is cleared or a sale completes.
    /// </summary>
    public Guid? LastAddedLineId{get;private set;}

    /// <summary>
    /// Raised only after a successful Add, so a view can scroll the affected line into sight.
    /// </summary>
    public event Action<CartLineModel>? CartLineBringIntoViewRequested;
    /// <summary>
    /// Add merges into an existing line with the same ProductId. In operational mode it checks the
    /// combined quantity against stock: with 3 available, 2 in the cart and 2 more requested, 4
    /// &gt; 3 is rejected and the cart stays unchanged. A non-positive quantity throws.
    /// </summary>
    public bool Add(ProductCardModel product,decimal quantity=1)
    {
        if(quantity<=0)throw new ArgumentOutOfRangeException(nameof(quantity));
        var line=Cart.FirstOrDefault(x=>x.ProductId==product.Id);
        if(IsOperational&&product.AvailableQuantity<(line?.Quantity??0)+quantity)
        {
            // Zero or negative stock gets its own message. Otherwise the available quantity is
            // shown with up to three decimals.
            CashierFeedback=product.AvailableQuantity<=0?"A termék készlete 0. Nem adható a kosárhoz.":$"Nincs elegendő készlet. Elérhető: {product.AvailableQuantity:0.###}.";
            Changed(nameof(CashierFeedback));return false;
        }
        // Valós eladási művelet: a korábbi kedvezményezési állapot nem másolható át új vagy  bővülő sorra.
        Workspace.CloseDiscount();
        if(line is null)
        {
            // A DRS product with a non-positive per-unit container count defaults to 1, and a
            // non-DRS product gets 0. The automatic promotion price exists only when a discount is
            // set: price 500 with discount 100 gives 400.
            line=new CartLineModel{ProductId=product.Id,Name=product.Name,UnitPrice=product.Price,Barcode=product.Barcode,Image=product.Image,DrsFee=product.DrsFee,DrsQuantityPerMerchandiseUnit=product.Drs?(product.DrsQuantityPerMerchandiseUnit>0?product.DrsQuantityPerMerchandiseUnit:1):0,
                ConfiguredAkcioPrice=product.ConfiguredAkcioPrice,
                AutomaticPromotionRemaining=product.AutomaticPromotionRemaining,
                AutomaticPromotionPrice=product.Discount>0?product.Price-product.Discount:null,
                Quantity=quantity};
            line.InitializePricing(product.Discount);
            // Any change on the line triggers a full refresh, so totals stay current when the line
            // edits itself.
            line.PropertyChanged+=(_,_)=>Changed(string.Empty);
            Cart.Add(line);
        }
        else line.Quantity+=quantity;
        // On success the feedback is cleared and this line becomes the only one flagged
        // last-added. The bring-into-view event fires after notifications.
        CashierFeedback="";MarkLastAdded(line);Changed(string.Empty);CartLineBringIntoViewRequested?.Invoke(line);return true;
    }
    /// <summary>
    /// Unlike Add, this applies no stock check in either mode.
    /// </summary>
    public void Increment(CartLineModel line){line.Quantity++;Changed(string.Empty);}
    /// <summary>
    /// At a quantity of 1 or less the line is removed instead of dropping to zero.
    /// </summary>
    public void Decrement(CartLineModel line){if(line.Quantity<=1){Remove(line);return;}line.Quantity--;Changed(string.Empty);}
    /// <summary>
    /// Closes the discount panel if it targets this line, so the panel does not stay open for a
    /// line no longer in the cart.
    /// </summary>
    public void Remove(CartLineModel line){if(Workspace.Discount.LineId==line.Id)Workspace.CloseDiscount();Cart.Remove(line);if(LastAddedLineId==line.Id)LastAddedLineId=null;Changed(string.Empty);}
    public void ClearCart(){Workspace.CloseDiscount();Cart.Clear();LastAddedLineId=null;Changed(string.Empty);}
    public void OpenDiscount(CartLineModel line)
    {
        // Ignored in operational mode: the panel simply does not open.
        if(!ManualPricingEnabled)return;
        Workspace.OpenDiscount(line.Id);Changed(string.Empty);
    }
    public void CloseDiscount(){Workspace.CloseDiscount();Changed(string.Empty);}
    /// <summary>
    /// Compares the fixed actor role to MANAGER using the enum's ordering.
    /// </summary>
    public bool PricingActorIsManager=>_pricingActor.Role>=Jallavan.Domain.PlatformRole.MANAGER;
    /// <summary>
    /// Requires preview mode and an open discount line. The policy check runs before the line
    /// changes, so if RequirePercentage throws the line keeps its pricing. The last argument is
    /// true when the percent is not one of the policy presets.
    /// </summary>
    public void ApplyManualPercent(decimal percent)
    {
        if(!ManualPricingEnabled)throw new UnauthorizedAccessException("OPERATIONAL_MANUAL_PRICING_REQUIRES_AUTHORITY");
        var line=DiscountLine ?? throw new InvalidOperationException();
        ManualCartPricingAuthorization.RequirePercentage(ManualCartPricingPolicy.Pilot,_pricingActor,percent,!ManualCartPricingPolicy.Pilot.Presets.Contains(percent));
        line.ApplyManualPercent(percent);Changed(string.Empty);
    }
    /// <summary>
    /// Uses the same mode gate as ApplyManualPercent but makes no policy authorization call.
    /// </summary>
    public void ApplyManualAkcio(){if(!ManualPricingEnabled)throw new UnauthorizedAccessException("OPERATIONAL_MANUAL_PRICING_REQUIRES_AUTHORITY");(DiscountLine ?? throw new InvalidOperationException()).ApplyManualAkcio();Changed(string.Empty);}
    /// <summary>
    /// Has no mode gate. It only needs the discount panel to target a line still in the cart.
    /// </summary>
    public void RemoveManualPricing(){(DiscountLine ?? throw new InvalidOperationException()).RemoveManual();Changed(string.Empty);}
    /// <summary>
    /// Blank text shows every product. Names are compared after normalizing both sides, while
    /// barcode and package EAN match the raw text as an ordinal substring, so "599" matches any
    /// barcode containing it. Operational results are capped but not reordered by stock.
    /// </summary>
    public void SetSearch(string text){Workspace.Search.SetText(text);var normalized=ProductSearchText.Normalize(text);var filtered=Products.Where(x=>string.IsNullOrWhiteSpace(text)||ProductSearchText.Normalize(x.Name).Contains(normalized)||(x.Barcode?.Contains(text,StringComparison.Ordinal)??false)||(x.PackageEan?.Contains(text,StringComparison.Ordinal)??false));ReplaceVisible(IsOperational?filtered.Take(OperationalTileLimit):filtered);Changed(nameof(SearchText));}
    /// <summary>
    /// An empty category shows all products, and any other value must match exactly. The current
    /// search text is not applied.
    /// </summary>
    public void FilterCategory(string category){var filtered=Products.Where(x=>category.Length==0||x.Category==category);ReplaceVisible(IsOperational?filtered.Take(OperationalTileLimit):filtered);Changed(string.Empty);}
    public void OpenProduct(ProductCardModel p){Workspace.OpenProduct(p.Id,p.Name,1);Changed(string.Empty);}
    /// <summary>
    /// Rebuilds the menu entries. Each quick toggle is on if any feature entry with that capability
    /// key is enabled.
    /// </summary>
    public void ApplyFeatureSnapshot(EffectiveFeatureSnapshot snapshot){MenuEntries.Clear();foreach(var e in FeatureMenuBuilder.Build(snapshot))MenuEntries.Add(e);QuickWebshopEnabled=snapshot.Features.Any(x=>x.CapabilityKey=="WEBSHOP_INTEGRATION"&&x.Enabled);QuickReorderEnabled=snapshot.Features.Any(x=>x.CapabilityKey=="SMART_REORDER"&&x.Enabled);QuickHistoryEnabled=snapshot.Features.Any(x=>x.CapabilityKey=="RECEIPT_CORE"&&x.Enabled);Changed(string.Empty);}
    public void AddGeneric(string category)
    {
        // Only the "ILLATSZER" category with a pending amount that parses as a positive decimal in
        // the current culture adds a line. Every other input returns silently.
        if(!category.Equals("ILLATSZER",StringComparison.Ordinal)||!decimal.TryParse(Workspace.PendingAmount,out var amount)||amount<=0)return;
        // These lines have no ProductId or Barcode. CompletePaymentAsync needs a barcode on every
        // line when a gateway is used. No stock check applies.
        var l=new CartLineModel{Name=category+" — egyedi tétel",UnitPrice=amount};l.PropertyChanged+=(_,_)=>Changed(nameof(Total));
        Cart.Add(l);Workspace.ClearAmount();Changed(string.Empty);
    }
    public PosCommandKind HandleBarcode(string barcode)
    {
        Workspace.CloseDrawer();
        // The router decides the command from the current input context. The product is resolved
        // beforehand regardless of the outcome.
        var command=Router.Route(Workspace.InputContext,new PosInput(PosInputKind.Barcode,barcode));
        var product=ResolveBarcode(barcode);
        // Scanning a package EAN adds PackageQuantity units, or 1 if that is null. A package with
        // quantity 6 adds 6, and a unit barcode adds 1.
        var quantity=product?.PackageEan==barcode?product.PackageQuantity??1:1;
        switch(command.Kind)
        {
            case PosCommandKind.AddBarcode:
                if(product is not null)Add(product,quantity);
                else{CashierFeedback="Ismeretlen vagy nem egyértelmű vonalkód. A keresés megnyílt.";Workspace.OpenSearch();SetSearch(barcode);}
                break;
            case PosCommandKind.SearchBarcode:SetSearch(barcode);break;
            case PosCommandKind.PaymentBarcodeInterrupt:
                // Cancels the open payment first, so the added item is not settled under a payment
                // opened for the old total.
                Workspace.CancelPayment();
                if(product is not null)Add(product,quantity);
                else{CashierFeedback="Ismeretlen vagy nem egyértelmű vonalkód. A keresés megnyílt.";Workspace.OpenSearch();SetSearch(barcode);}
                break;
            case PosCommandKind.ProductBarcode:
                // Swaps the product shown in the product view at quantity 1. An unresolved code is
                // ignored.
                if(product is not null)Workspace.ReplaceProduct(product.Id,product.Name,1);
                break;
        }
        // Returns the routed kind to the caller. Kinds not listed here only trigger a refresh.
        Changed(string.Empty);return command.Kind;
    }
    public bool HandleScannerBarcode(string barcode)
    {
        // Bypasses the router. It always closes the drawer, cancels any open payment and dismisses
        // search with its text cleared before resolving the code.
        Workspace.CloseDrawer();
        if(Workspace.Payment.IsOpen)Workspace.CancelPayment();
        Workspace.DismissSearch(clearText:true);
        var product=ResolveBarcode(barcode);
        if(product is null)
        {
            CashierFeedback="Ismeretlen vagy nem egyértelmű vonalkód. A keresés megnyílt.";
            Workspace.OpenSearch();SetSearch(barcode);
            Changed(string.Empty);return false;
        }
        var quantity=product.PackageEan==barcode?product.PackageQuantity??1:1;
        // Returns false when Add rejects the quantity for stock, leaving the cashier feedback set
        // by Add.
        if(!Add(product,quantity))
        {
            Changed(string.Empty);
            return false;
        }
        Changed(string.Empty);
        return true;
    }
    public bool HandlePaymentShortcut(PosCommandKind command)
    {
        // Does nothing unless the payment panel is visible. Method switches and backspace fall
        // through to a full refresh.
        if(!PaymentVisible)return false;
        switch(command)
        {
            case PosCommandKind.SelectCash:SetPaymentMethod("CASH");break;
            case PosCommandKind.SelectCard:SetPaymentMethod("CARD");break;
            case PosCommandKind.PaymentAmountBackspace:Workspace.Payment.Backspace();break;
            case PosCommandKind.ConfirmPayment:
                // Confirming by shortcut works only in preview. In operational mode it returns
                // false, so the commit must go through CompletePaymentAsync.
                if(!PaymentCanConfirm||IsOperational)return false;
                CompletePayment();return true;
            default:return false;
        }
        Changed(string.Empty);return true;
    }
    /// <summary>
    /// A local completion: it calls no gateway, adds no transaction row and changes no stock.
    /// </summary>
    public void CompletePayment()
    {
        Workspace.Payment.BeginConfirm();
        Workspace.Payment.Complete();
        Cart.Clear();LastAddedLineId=null;Workspace.CompleteSale();Changed(string.Empty);
    }
    public bool OpenPayment()
    {
        // An empty cart blocks payment with feedback and leaves the workspace unchanged.
        if(Cart.Count==0)
        {
            CashierFeedback="A fizetés előtt adjon terméket a kosárhoz.";
            Changed(nameof(CashierFeedback));
            return false;
        }
        if(IsOperational&&!CashSessionActive)
        {
            CashierFeedback="A fizetéshez előbb nyisson aktív műszakot a MŰSZAK / KASSZA menüben.";
            Changed(nameof(CashierFeedback));
            return false;
        }
        CashierFeedback="";
        // Opens payment with the default projection's final total. SetPaymentMethod then
        // re-projects it for the chosen method.
        Workspace.OpenPayment(Presentation.FinalPayable);
        Changed(string.Empty);
        // Reports whether the workspace actually opened the payment, which can differ from the
        // guards above passing.
        return Workspace.Payment.IsOpen;
    }
    public void SetPaymentMethod(string method)
    {
        Workspace.Payment.SetMethod(method);
        // The total is re-projected for the chosen method; anything other than exactly "CASH" is
        // settled as NON_CASH.
        Workspace.Payment.SetTotal(CartPresentationProjector.Project(Cart,method=="CASH"?SettlementKind.CASH:SettlementKind.NON_CASH).FinalPayable);
        Changed(string.Empty);
    }
    public async Task<PosSaleCommitResult> CompletePaymentAsync(CancellationToken ct=default)
    {
        if(saleGateway is null)
        {
            // Preview path remains explicitly non-fiscal and local.
            CompletePayment();
            return new PosSaleCommitResult(Guid.Empty,"CAPTURE",Guid.Empty,"CAPTURE",Total,"HUF",false,0,false);
        }
        // The operational path requires a confirmable payment. Submission lines are built before
        // BeginConfirm, so a missing barcode throws before the payment state changes.
        if(!PaymentCanConfirm)throw new InvalidOperationException("PAYMENT_NOT_READY");
        var lines=Cart.Select(x=>new PosSaleLineSubmission(x.Barcode ?? throw new InvalidOperationException("AUTHORITATIVE_BARCODE_REQUIRED"),x.Quantity)).ToArray();
        // Any method other than card is submitted as CASH.
        var method=Workspace.Payment.IsCard?"CARD":"CASH";
        Workspace.Payment.BeginConfirm();
        try
        {
            // The gateway must return exactly this total in HUF. Any other result throws, reaches
            // the catch block and leaves the cart intact.
            var expectedTotal=Workspace.Payment.Total;
            var result=await saleGateway.CommitAsync(new PosSaleSubmission(Workspace.Payment.OperationId ?? throw new InvalidOperationException("PAYMENT_OPERATION_ID_REQUIRED"),method,expectedTotal,lines),ct);
            if(result.FinalPayableTotal!=expectedTotal||result.Currency!="HUF")throw new InvalidOperationException("CENTRAL_SALE_TOTAL_MISMATCH");
            // Local stock is reduced only for a fresh sale committed at once. Replayed or
            // pending-sync results leave the catalogue quantities unchanged.
            if(!result.Replayed&&!result.PendingSync)ApplyCommittedStockProjection(Cart);
            Workspace.Payment.Complete();
            Cart.Clear();LastAddedLineId=null;Workspace.CompleteSale();
            // Non-replayed sales are inserted at the top with status PENDING_SYNC or COMMITTED and
            // a local UTC timestamp. The receipt count is the number of submitted lines.
            if(!result.Replayed)Transactions.Insert(0,new PosTransactionRow(result.SaleId,result.SaleNumber,DateTimeOffset.UtcNow,result.PendingSync?"PENDING_SYNC":"COMMITTED",method,result.FinalPayableTotal,0,result.Currency,lines.Length,result.ReceiptNumber));
            Changed(string.Empty);return result;
        }
        catch
        {
            // Any failure, including cancellation, resets the confirm state and rethrows the
            // original exception, keeping the cart for a retry.
            Workspace.Payment.ConfirmFailed();
            Changed(string.Empty);
            throw;
        }
    }
    /// <summary>
    /// Closes the discount panel before toggling, so a drawer never opens over it.
    /// </summary>
    public void ToggleDrawer(QuickDrawerKind drawer){Workspace.CloseDiscount();Workspace.ToggleDrawer(drawer);Changed(string.Empty);}
    public void CloseDrawer(){Workspace.CloseDrawer();Changed(string.Empty);}
    public void Refresh() => Changed(string.Empty);
    /// <summary>
    /// Triggers a full refresh because labels read the localization object on each access.
    /// </summary>
    public void SetLanguage(UiLanguage language){L.Language=language;Changed(string.Empty);}

    /// <summary>Mirrors only backend-confirmed lines; never used to fake an unconfirmed sale.</summary>
    void ApplyCommittedStockProjection(System.Collections.Generic.IEnumerable<CartLineModel> committed)
    {
        // Skips lines without a ProductId, such as generic items, and products no longer in the
        // catalogue.
        foreach(var line in committed.Where(x=>x.ProductId is not null))
        {
            var p=Products.FirstOrDefault(x=>x.Id==line.ProductId);
            if(p is null)continue;
            // Builds an updated copy and puts it at the same index in both collections, so bound
            // views receive a replace notification.
            var next=p with{AvailableQuantity=p.AvailableQuantity-line.Quantity};
            var productIndex=Products.IndexOf(p);if(productIndex>=0)Products[productIndex]=next;
            var visibleIndex=VisibleProducts.IndexOf(p);if(visibleIndex>=0)VisibleProducts[visibleIndex]=next;
        }
    }
    ProductCardModel? ResolveBarcode(string barcode)
    {
        // Matches the unit barcode or package EAN exactly. Taking two is enough to detect
        // ambiguity, and only a single match is returned, so two products sharing a code give
        // null.
        var matches=Products.Where(x=>string.Equals(x.Barcode,barcode,StringComparison.Ordinal)||string.Equals(x.PackageEan,barcode,StringComparison.Ordinal)).Take(2).ToArray();
        return matches.Length==1?matches[0]:null;
    }
    void MarkLastAdded(CartLineModel line)
    {
        // Resets the flag on every line so only the given instance stays marked.
        foreach(var item in Cart)item.SetLastAdded(ReferenceEquals(item,line));
        LastAddedLineId=line.Id;
    }
    void ReplaceVisible(System.Collections.Generic.IEnumerable<ProductCardModel> products)
    {
        // Clears and re-adds each item, raising one collection notification per item.
        VisibleProducts.Clear();
        foreach(var p in products)VisibleProducts.Add(p);
    }
    /// <summary>
    /// A named call raises only that property. An empty name raises the all-properties event and
    /// then each listed derived property by name, for bindings that ignore the empty-name
    /// convention.
    /// </summary>
    void Changed([CallerMemberName]string? name=null)
    {
        PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(name));
        if(string.IsNullOrEmpty(name))foreach(var n in new[]{nameof(SalesVisible),nameof(MenuVisible),nameof(SearchVisible),nameof(KeyboardVisible),nameof(PaymentVisible),nameof(DiscountVisible),nameof(DiscountLine),nameof(DiscountHasAkcio),nameof(DiscountLineTitle),nameof(NormalPriceLabel),nameof(ConfiguredAkcioPriceLabel),nameof(AkcioActionLabel),nameof(RemoveManualLabel),nameof(DiscountIsManual),nameof(DiscountIsManualAkcio),nameof(LastAddedLineId),nameof(PendingAmount),nameof(Presentation),nameof(PaymentPresentation),nameof(PaymentReceiptLines),nameof(PaymentReceivedText),nameof(PaymentBalanceLabel),nameof(PaymentBalanceText),nameof(PaymentHasShortfall),nameof(PaymentCanConfirm),nameof(MerchandiseLineCount),nameof(MerchandiseCount),nameof(DrsCount),nameof(Subtotal),nameof(DrsTotal),nameof(DiscountTotal),nameof(MerchandiseAfterDiscount),nameof(PreRoundingPayable),nameof(RoundingAdjustment),nameof(HasDrs),nameof(HasDiscount),nameof(Total),nameof(CardPaymentLabel),nameof(DrawerVisible),nameof(WebshopDrawerVisible),nameof(ReorderDrawerVisible),nameof(SalesHistoryDrawerVisible),nameof(DrawerTitle)})PropertyChanged?.Invoke(this,new PropertyChangedEventArgs(n));
    }
    public event PropertyChangedEventHandler? PropertyChanged;
}
