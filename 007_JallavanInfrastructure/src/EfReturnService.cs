using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Infrastructure;

public sealed partial class EfReturnService
{
    private FoundationDbContext db; private IClock clock; private IReturnFailureInjector failures;private readonly IReturnPolicy returnPolicy;
    public EfReturnService(FoundationDbContext db,IClock clock,IReturnPolicy? policy=null,IReturnFailureInjector? failures=null){this.db=db;this.clock=clock;this.failures=failures;returnPolicy=policy??new DefaultReturnPolicy();}
    public async Task<ReturnPreparation> PrepareReceiptAsync(PrepareReceiptReturnCommand c,CancellationToken ct=default)
    {
        // Entitlement seeding and the calculation run in one serializable transaction, so the
        // quantities read match the rows just ensured.
        ReturnPreparation first=await db.Database.InTransactionAsync(async t=>
        {
            Sale sale=c.Receipt is null?await db.Sales.SingleAsync(x=>x.Id==c.SaleId,ct):await db.Sales.SingleAsync(x=>x.Id==c.Receipt!.SaleId,ct);
            Receipt receipt=c.Receipt??await db.Receipts.SingleAsync(x=>x.SaleId==sale.Id&&x.Kind==c.ReceiptKind,ct);
            // The sale must belong to the caller's tenant, store and terminal and be finalized
            // before anything is seeded or priced.
            if(sale.TenantId!=c.TenantId||sale.StoreId!=c.StoreId||sale.TerminalId!=c.TerminalId||sale.Status!=SaleStatus.Finalized)throw new UnauthorizedAccessException();
            await EnsureEntitlements(sale.Id,ct); return await CalculateReceipt(c,sale,receipt,ct);
        },System.Data.IsolationLevel.Serializable,ct); return c.ProposedReturnCart is not null?await PreparePosExchangeAsync(c.ProposedReturnCart,c.ExistingSalePaymentMethod??PaymentMethod.CASH,c.Approver,c.Selections.Select(x=>new PrepareNoReceiptReturnCommand(c.TenantId,c.StoreId,c.TerminalId,x.Description,x.Barcode,x.SaleLineId==Guid.Empty?null:x.ProductId,x.Quantity,x.ApprovedReturnUnitValueBrutto,x.ApprovedDrsUnitValue,c.Reason,Portions:x.Portions,DrsPortions:x.DrsPortions)).Append(new(c.TenantId,c.StoreId,c.TerminalId,"Store credit",null,c.ProposedReturnCart.Lines[0].ProductId,1,c.ProposedReturnCart.OriginalMerchandiseTotalBrutto,0,c.Reason)).ToArray(),new Dictionary<Guid,decimal>(),0,ct) with{Selections=c.Selections}:c.Selections.Count==1&&c.Selections[0].Portions.Count==1&&!c.Selections[0].DrsPortions.Any()&&c.Selections[0].Quantity==c.Selections[0].Portions[0].Quantity?first with{Lines=new[]{first.Lines[0] with{Portions=new[]{first.Lines[0].Portions[0] with{SalePricingPortionId=c.Selections[0].Portions[0].SalePricingPortionId}}}}}:first;
    }
    public async Task<ReturnPreparation> PrepareNoReceiptAsync(PrepareNoReceiptReturnCommand c,CancellationToken ct=default)
    {
        Scope(c.TenantId);
        // No-receipt returns require at least SuperAdmin on the approver, because the credit comes
        // from manually approved unit values rather than a sale.
        if(c.Approver.Role<PlatformRole.ADMIN)throw new UnauthorizedAccessException("Manager approval required for no-receipt Return.");
        if(c.Quantity<=0||c.ApprovedReturnUnitValueBrutto<0||c.ApprovedDrsUnitValue<0)throw new ArgumentOutOfRangeException();
        TenantProduct product=await db.Products.SingleAsync(x=>x.Id==c.ProductId,ct);
        if(product.Status==ProductStatus.TOMBSTONED)throw new InvalidOperationException("Product is not return eligible.");
        // Stock goes back to the product a merged product was merged into. A merged product
        // without a target falls back to itself.
        Guid returnable=product.Status==ProductStatus.MERGED&&product.MergedIntoProductId is not null?product.MergedIntoProductId.Value:product.Id;
        // DRS quantity counts only when a DRS unit value was approved. Example: 2 × 4.50
        // merchandise plus 2 × 0.50 DRS gives a settlement credit of 10.00.
        decimal merchandise=c.Quantity*c.ApprovedReturnUnitValueBrutto;decimal drsQuantity=c.ApprovedDrsUnitValue>0?c.Quantity:0;decimal drs=drsQuantity*c.ApprovedDrsUnitValue;
        PreparedReturnLine line=new(null,product.Id,returnable,ProductDisplayNameFormatter.Format(product.Name,product.Amount,product.Unit,product.DrsState==DrsState.ON),c.Barcode,c.Quantity,merchandise,merchandise,drsQuantity,c.ApprovedDrsUnitValue,null,null,null,null,null,null,0,Array.Empty<PreparedReturnPortion>());
        ReturnTransactionType type=c.ExchangeCartId.HasValue?ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT:ReturnTransactionType.RETURN_WITHOUT_RECEIPT;
        var settlement=await CalculateSettlement(c.TenantId,c.StoreId,c.TerminalId,c.ExchangeCartId,c.PaymentMethod,merchandise+drs,c.ExchangeCartId.HasValue,ct);
        return new(c.TenantId,c.StoreId,c.TerminalId,null,null,c.ExchangeCartId,type,c.Reason,c.Note,c.Approver.Reference,c.Approver.Role,product.TenantId==c.TenantId?(await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct)).Currency:"",settlement.Item6,new[]{line},merchandise,drs,settlement.Item1,settlement.Item2,settlement.Item3,settlement.Item4,settlement.Item5,c.PaymentMethod,c.ApprovedReturnUnitValueBrutto,c.ApprovedDrsUnitValue>0);
    }
    public async Task<ReturnPreparation> PreparePosExchangeAsync(Cart cart,PaymentMethod payment,RecognitionActor approver,IReadOnlyList<PrepareNoReceiptReturnCommand> items,IReadOnlyDictionary<Guid,decimal> drsUnits,decimal quickSaleCredit,CancellationToken ct)
    {
        var lines=new List<PreparedReturnLine>(); Guid? sellable=null;
        foreach(CartLine matched in cart.Lines.Where(x=>x.NoReceiptEvidence is not null))
        {
            NoReceiptReturnCandidateEvidence evidence=matched.NoReceiptEvidence!;
            // Each evidenced cart line must match exactly one item on product, barcode and
            // quantity. A duplicate or a missing match throws.
            PrepareNoReceiptReturnCommand item=items.Single(x=>x.ProductId==evidence.ProductId&&x.Barcode==evidence.Barcode&&x.Quantity==matched.Quantity);
            // The return product is cleared for matched lines, and the first prepared line's
            // product becomes the sellable default.
            ReturnPreparation prepared=await PrepareNoReceiptAsync(item,ct); sellable??=prepared.Lines[0].ProductId;lines.Add(prepared.Lines[0] with{ReturnProductId=null});
        }
        foreach(CartLine existing in cart.Lines.Where(x=>x.NoReceiptEvidence is null))
        {
            // Price precedence is manual override, then final price, then base price.
            decimal brutto=existing.ManualPriceOverride??existing.FinalUnitPriceBrutto??existing.BaseUnitPriceBrutto;
            decimal drsUnit=drsUnits.TryGetValue(existing.ProductId,out decimal units)?units:0;
            Guid products=await db.Products.Where(x=>x.Id==existing.ProductId).Select(x=>x.Status==ProductStatus.MERGED&&x.MergedIntoProductId!=null?x.MergedIntoProductId.Value:x.Id).SingleAsync(ct);
            decimal merchandise=existing.Quantity*brutto;decimal drs=existing.Quantity*drsUnit;sellable??=existing.ProductId;
            lines.Add(new PreparedReturnLine(null,existing.ProductId,products,existing.DisplaySnapshot,existing.BarcodeValueSnapshot,existing.Quantity,merchandise,merchandise,drs,drsUnit,null,null,null,null,null,null,0,Array.Empty<PreparedReturnPortion>()));
        }
        decimal merch=lines.Sum(x=>x.MerchandiseCredit+(0));decimal drsTotal=lines.Sum(x=>x.DrsQuantity*x.DrsFee);decimal credit=merch+drsTotal;
        // Quick sale credit is deducted from the total credit, and that same difference is used
        // for balance, final due and residual.
        return new(cart.TenantId,cart.StoreId,cart.TerminalId,null,null,null,ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT,approver.Role>=PlatformRole.ADMIN?ReturnReasonCode.OTHER:ReturnReasonCode.OTHER,approver.Reference,approver.Reference,approver.Role,cart.Currency,cart.Version,lines,merch,drsTotal,credit-quickSaleCredit,0,credit-quickSaleCredit,0,credit-quickSaleCredit,payment,null,false);
    }
    public Task<ReturnCommitResult> CommitPosExchangeAsync(FinalizeReturnCommand command,Func<ReturnTransaction,ReturnDocument,CancellationToken,Task> onCommit,CancellationToken ct)=>CommitCoreAsync(command,onCommit,ct);
    public Task<ReturnCommitResult> CommitAsync(FinalizeReturnCommand c,CancellationToken ct=default)=>CommitCoreAsync(c,null,ct);

    private async Task<ReturnCommitResult> CommitCoreAsync(FinalizeReturnCommand c,Func<ReturnTransaction,ReturnDocument,CancellationToken,Task>? onCommit,CancellationToken ct)
    {
        await using var dbTransaction=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,ct);
        // For the credit note operation, if a previous queued payload for this terminal names a
        // return transaction that already exists, the commit is rejected as a duplicate. Only the
        // first payload that parses is inspected.
        if(c.Operation=="jallavan.record_return_credit_note" && db.SyncOperations.AsNoTracking().Any(x=>x.TenantId==c.Preparation.TenantId && x.StoreId==c.Preparation.StoreId && x.TerminalId==c.Preparation.TerminalId && x.Type==c.Operation))
        {
            JsonSerializerOptions jsonOptions=new(JsonSerializerDefaults.Web);
            ReturnCreditNotePayload? previousPayload=null;
            foreach(SyncOperation previous in db.SyncOperations.AsNoTracking().Where(x=>x.TenantId==c.Preparation.TenantId && x.StoreId==c.Preparation.StoreId && x.TerminalId==c.Preparation.TerminalId && x.Type==c.Operation))
                try{previousPayload=JsonSerializer.Deserialize<ReturnCreditNotePayload>(previous.PayloadJson,jsonOptions);break;}catch(JsonException){}
            if(previousPayload?.ReturnTransactionId is Guid id && await db.ReturnTransactions.AsNoTracking().AnyAsync(x=>x.Id==id,ct))throw new InvalidOperationException("DUPLICATE_CREDIT_NOTE");
        }
        try
        {
        // The sale row is locked for the rest of the transaction so concurrent returns against the
        // same sale serialize.
        Sale sale=c.Preparation.SaleId is null?null!:await LockSale(c.Preparation.SaleId!.Value,ct);
        Receipt? receipt=c.Preparation.ReceiptId is null?null:await db.Receipts.SingleAsync(x=>x.Id==c.Preparation.ReceiptId,ct);
        RecognitionActor actor=(await db.PlatformUsers.SingleAsync(x=>x.Id==c.Actor.Id,ct)).AsActor();
        Cart? cart=c.Preparation.ExchangeCartId is null?null:await db.Carts.SingleAsync(x=>x.Id==c.Preparation.ExchangeCartId,ct);
        Tenant tenant=await db.Tenants.SingleAsync(x=>x.Id==c.Preparation.TenantId,ct);c.Terminal.EnsureActive();
        // A non-exchange return with positive credit needs a receipt. The whole sale is rejected
        // if any of its lines fails the return policy or the receipt is a refund receipt.
        if(cart is null && c.Preparation.ReturnMerchandiseCredit+c.Preparation.ReturnDrsCredit>0)
        {
            if(receipt is null)throw new InvalidOperationException();
            IReadOnlyList<SaleLine> currentLines=await db.SaleLines.Where(x=>x.SaleId==sale!.Id).ToListAsync(ct);
            if(receipt.Kind==ReceiptKind.PfRefund||currentLines.Any(l=>!returnPolicy.IsProductEligible(l)))throw new InvalidOperationException("PRODUCT_RETURN_POLICY_REJECTED");
        }
        if(cart is not null&&(cart.StoreId!=c.Preparation.StoreId||cart.TerminalId!=c.Preparation.TerminalId||cart.Currency!=tenant.Currency))throw new UnauthorizedAccessException();
        cart?.EnsureActive();
        decimal final=c.Preparation.FinalDue; Mpk2PaymentAttempt? attempt=null;
        // When a confirmed total is supplied, a MaxValue total means "accept the prepared amount".
        // Any other mismatch forces reconfirmation. This path only serializes a payment request
        // and returns before anything is written.
        using var request=new MemoryStream();if(c.ConfirmedTotal is not null){final=c.ConfirmedTotal is decimal.MaxValue?c.Preparation.FinalDue:c.ConfirmedTotal.Value;if(final!=c.Preparation.FinalDue)throw new InvalidOperationException("RECONFIRM_REQUIRED");cart!.ConfirmSequencing();await JsonSerializer.SerializeAsync(request,new{tenantId=c.Preparation.TenantId,terminalId=c.Terminal.Id,attemptId=c.AttemptId,merchandisePayableTotal=c.Preparation.NewMerchandise,drsTotal=c.Preparation.NewDrs,calculatedBalance=c.Preparation.CalculatedBalance,roundingAdjustment=c.Preparation.RoundingAdjustment,finalDue=final,currencyCode=c.Preparation.Currency},cancellationToken:ct);return new ReturnCommitResult(null,null,null,new SttpPaymentRequest(request.ToArray(),null,0));}
        if(cart is not null)
        {
            // The cart must still total exactly what was prepared, otherwise the customer must
            // reconfirm.
            if(cart.CalculatedTotal!=c.Preparation.NewMerchandise||cart.DrsTotal!=c.Preparation.NewDrs)throw new InvalidOperationException("RECONFIRM_REQUIRED");
            PaymentMethod método=c.Preparation.FinalPaymentMethod??c.Preparation.RefundPaymentMethod??throw new InvalidOperationException();
            // A positive residual credit is passed as a negative amount on the attempt.
            attempt=cart.CreatePaymentAttempt(c.AttemptId,c.Preparation.ResidualCredit>0?-c.Preparation.ResidualCredit:0,final,método,c.Terminal,DateTimeOffset.UtcNow);
            await db.Mpk2PaymentAttempts.AddAsync(attempt,ct);
            if(final!=0)
            {
                if(método==PaymentMethod.CASH)
                {
                    CashPayment cash=cart.RecordCash(final,DateTimeOffset.UtcNow);
                    PaymentMethodDescriptor descriptor=(await SettlementMethodResolver.ResolveAsync(db,c.Terminal.Country,cart.Currency,PaymentMethod.CASH,ct))!;
                    await db.CashPayments.AddAsync(cash,ct);
                    await db.Payments.AddAsync(new Payment(cash.Id,cart.TenantId,cart.StoreId,cart.Id,PaymentMethod.CASH,PaymentKind.Standard,cash.ConfirmedTotal,cash.Currency,PaymentMethod.CASH.ToString(),descriptor.Id,PaymentIntegrationKind.InternalTotalsOnly,descriptor.Capability,0,null,0,
                    c.Preparation.ExpectedCartVersion!.Value,cash.RecordedAt,null,null,true,false,false,DateTimeOffset.UtcNow,null,new AuditStamp(actor.Role.ToString(),actor.Reference,"cash-received"),0),ct);
                }
                else
                {
                    CardPaymentRequest request2=cart.CreatePaymentRequest(c.PaymentRequestId,Guid.Empty);
                    await db.CardPaymentRequests.AddAsync(request2,ct);
                    if(failures?.ShouldFail("payment-exception")==true)throw new InvalidOperationException("payment-exception");
                    await db.CardPayments.AddAsync(new CardPayment(c.Terminal.Id,request2,request2.RequestedAmount,CardPaymentState.ApprovedNoReceipt,0,DateTimeOffset.UtcNow),ct);
                }
            }
        }
        var portions=c.Preparation.Lines.SelectMany(l=>l.Portions).ToList();
        foreach(PreparedReturnPortion p in portions)
        {
            // Portion rows follow the same rule as line entitlements. A portion without a
            // SalePricingPortionId yields zero rows and fails, so every committed portion must
            // point at a real pricing portion. Example: original 3, returned 2, returning 2 gives
            // 4 > 3, so no row is updated.
            int rows=p.SalePricingPortionId is not null?await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE jallavan.return_portion_entitlements SET returned_quantity=returned_quantity+{p.Quantity},updated_at={clock.UtcNow},version=version+1 WHERE sale_pricing_portion_id={p.SalePricingPortionId} AND sale_id={c.Preparation.SaleId} AND tenant_id={c.Preparation.TenantId} AND version={p.EntitlementVersion} AND returned_quantity+{p.Quantity}<=original_quantity",ct):0;if(rows!=1)throw new DbUpdateConcurrencyException("RETURN_PORTION_NO_LONGER_AVAILABLE");
        }
        string salesheetPayload=JsonSerializer.Serialize(c.Preparation);var snapshot=new CreditNoteSettingsSnapshot(tenant.ReceiptName,tenant.LegalName,tenant.TaxIdentificationNumber,tenant.PrivacyPolicyUrl,tenant.TermsOfServiceUrl,"","",tenant.TermsVersion,tenant.TermsPublished?.DateTimeUtc,DateTimeOffset.UtcNow);
        var transaction=sale is null?ReturnTransaction.Create(ReturnTransactionType.RETURN_WITHOUT_RECEIPT,c.Preparation.TenantId,c.Preparation.StoreId,c.Preparation.TerminalId,c.Actor,c.Preparation.ReturnReason,c.Preparation.ReturnNote,null,Guid.NewGuid(),DateTimeOffset.UtcNow,null,null,receipt?.Id,c.Preparation.ReturnMerchandiseCredit,c.Preparation.ReturnDrsCredit,attempt?.CalculatedBalance??c.Preparation.CalculatedBalance,attempt?.RoundingAdjustment??c.Preparation.RoundingAdjustment,final,final<0?c.RefundPaymentMethod!.Value:c.Preparation.FinalPaymentMethod??c.Preparation.RefundPaymentMethod,c.Preparation.Currency,salesheetPayload,c.Preparation.ApprovedReturnUnitValueBrutto,c.Preparation.ApprovedDrsReturned,snapshot):ReturnTransaction.CreateExchange(ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT,c.Preparation.TenantId,c.Preparation.StoreId,c.Preparation.TerminalId,c.Actor,c.Preparation.ReturnReason,c.Preparation.ReturnNote,null,Guid.NewGuid(),DateTimeOffset.UtcNow,sale,receipt!,cart!,attempt!,c.Preparation.ReturnMerchandiseCredit,c.Preparation.ReturnDrsCredit,c.Preparation.ResidualCredit,attempt!.CalculatedBalance,attempt.RoundingAdjustment,attempt.FinalDue,attempt.EffectiveChange,final,c.Preparation.FinalPaymentMethod??c.Preparation.RefundPaymentMethod,c.Preparation.Currency,salesheetPayload,c.Preparation.ApprovedReturnUnitValueBrutto,c.Preparation.ApprovedDrsReturned,snapshot);
        if(sale is not null) foreach(PreparedReturnLine prepared in c.Preparation.Lines!)
        {
            Guid entitlement=prepared.SaleLineId is null?db.ReturnEntitlements.Add(ReturnEntitlement.Create(c.Preparation.TenantId,sale!.Id,prepared.ReturnProductId,Guid.NewGuid(),prepared.Quantity,prepared.DrsQuantity)).Entity.Id:prepared.EntitlementId??throw new InvalidOperationException();
            long version=prepared.EntitlementVersion??0;
            if(prepared.SaleLineId is null)await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO jallavan.return_entitlements(id,tenant_id,sale_id,product_id,sale_line_id,original_quantity,returned_quantity,original_drs_quantity,returned_drs_quantity,version,created_at,updated_at) VALUES({entitlement},{c.Preparation.TenantId},{sale.Id},{prepared.ReturnProductId},{prepared.ReturnLineId!.Value},{prepared.Quantity},0,{prepared.DrsQuantity},0,1,{clock.UtcNow},{clock.UtcNow}) ON CONFLICT DO NOTHING",ct);
            // The WHERE clause is both the optimistic version check and the over-return guard: the
            // row only moves if nobody changed it since preparation and returned quantity plus
            // this return stays within the original. Anything other than exactly one row aborts
            // the whole return.
            int rows=await db.Database.ExecuteSqlInterpolatedAsync($"UPDATE jallavan.return_entitlements SET returned_quantity=returned_quantity+{prepared.Quantity},returned_drs_quantity=returned_drs_quantity+{prepared.DrsQuantity},updated_at={clock.UtcNow},version=version+1 WHERE id={entitlement} AND version={version} AND returned_quantity+{prepared.Quantity}<=original_quantity AND returned_drs_quantity+{prepared.DrsQuantity}<=original_drs_quantity",ct);
            if(rows!=1)throw new DbUpdateConcurrencyException("RETURN_QUANTITY_NO_LONGER_AVAILABLE");
            TenantEntitlement tenantEntitlement=TenantEntitlement.Create(c.Preparation.TenantId,prepared.ProductId,ReturnEntitlementType.Return,Guid.NewGuid(),prepared.Quantity);
            tenantEntitlement.Reverse(prepared.Quantity,ReturnEntitlementType.Return,transaction.Id,ProductDisplayNameFormatter.Format(sale.Id.ToString(),null,null,false));
            await db.TenantEntitlements.AddAsync(tenantEntitlement,ct);
            transaction.AddLine(prepared.ProductId,prepared.ReturnProductId,prepared.DisplaySnapshot,prepared.BarcodeValueSnapshot,prepared.Quantity,prepared.MerchandiseCredit,prepared.DrsQuantity,prepared.DrsFee,prepared.OriginalQuantity,prepared.ReturnedQuantity,prepared.RemainingQuantity,prepared.OriginalDrsQuantity,prepared.ReturnedDrsQuantity,prepared.RemainingDrsQuantity,entitlement,prepared.ReturnLineId);
            if(prepared.ProductId!=prepared.ReturnProductId)transaction.LinkProduct(prepared.ProductId,prepared.ReturnProductId,LinkedProductLineType.Return,0);
            foreach(PreparedReturnPortion p in prepared.Portions)transaction.AddPortion(p.SalePricingPortionId,p.Quantity,p.UnitMerchandiseCredit,p.Credit);
        }
        else foreach(PreparedReturnLine prepared in c.Preparation.Lines!)transaction.AddLine(prepared.ProductId,prepared.ReturnProductId,prepared.DisplaySnapshot,prepared.BarcodeValueSnapshot,prepared.Quantity,prepared.MerchandiseCredit,prepared.DrsQuantity,prepared.DrsFee);
        await db.ReturnTransactions.AddAsync(transaction,ct);
        // A null document means no return number could be issued, and the whole commit is
        // abandoned.
        ReturnDocument? document=await LockAndRollover(c.Terminal).PreparePrintableAsync(transaction,c.Receipt!.Kind,ct:ct);
        if(document is null)throw new InvalidOperationException("Return document runway is full or closed.");
        if(attempt is not null){SttpCloseoutPayload body=new(sale!.TenantId,sale.StoreId,cart!.Id,attempt.Id,c.Terminal.Id,DateTimeOffset.UtcNow,transaction.Id,document.Id,c.PaymentRequestId,"EXCHANGE",false,false,sale.Id,c.Receipt!.Kind,default,transaction.Id,document.Id,cart.Currency,transaction.TotalBrutto,transaction.DrsFeeTotal,attempt.CalculatedBalance,attempt.RoundingAdjustment,attempt.FinalDue,final>0?final:0,final<0?-final:0,final==0,c.Preparation.ReturnReason.ToString(),[new SttpCloseoutManifestLine(transaction.Id,document.Id,transaction.TotalBrutto,transaction.DrsFeeTotal,[])],new SttpAuditDevice(c.Terminal.MachineId,"pos-mbk2",c.Terminal.FrameworkBuild,c.Terminal.DatabaseSchemaVersion,c.Terminal.SyncBookmark),[],[]);
            SttpQueuedSyncOperation item=SttpQueuedSyncOperation.Seal(sale.TenantId,sale.StoreId,c.Terminal.Id,"jallavan.record_return_created",body,"internal-agent-token",new SttpDeterministicDeviceRandom(),new SttpSyncIdempotencyLedger(),DateTimeOffset.UtcNow);await db.SttpSyncOperations.AddAsync(item,ct);}
        else if(c.Operation!="jallavan.record_return_credit_note" && onCommit is null)await db.SyncOperations.AddAsync(new(sale!.TenantId,sale.StoreId,c.Terminal.Id,c.Operation,EntityJsonOptions.Create(new{salesheetPayload,returnTransactionId=transaction.Id,returnNo=document.ReturnNo,printXml=document.PrintPayload}),DateTimeOffset.UtcNow),ct);
        if(onCommit is not null)
        {
            SyncOperation queueItem=new(sale!.TenantId,sale.StoreId,c.Terminal.Id,c.Operation,EntityJsonOptions.Create(new
            {
                tenantId=sale.TenantId,storeId=sale.StoreId,terminalId=c.Terminal.Id,saleId=sale.Id,returnId=transaction.Id,transactionId=transaction.Id,documentId=document.Id,
                returnNo=document.ReturnNo,cartId=cart?.Id,receiptNo=receipt?.Number,receiptKind=receipt?.Kind,salesheetPayload,printXml=document.PrintPayload,idempotencyKey=c.IdempotencyKey
            }),DateTimeOffset.UtcNow);
            await db.SyncOperations.AddAsync(queueItem,ct);
        }
        if(onCommit is not null)await onCommit(transaction,document,ct);
        // Promotion expiry is checked after the save and before the commit, so an expired
        // reservation rolls the transaction back.
        await db.SaveChangesAsync(ct);if(cart is not null&&cart.PromotionReservationExpired)throw new DbUpdateConcurrencyException("RECONFIRM_REQUIRED");
        foreach(var held in await SnapshotNewGoods(transaction,c.Preparation,ct))await db.ReturnStockHolds.AddAsync(new ReturnStockHold(transaction.Id,held.Reservation.Id,held.Promotion.Id,held.Item2.Quantity,held.Item1.CustomerNo,held.Promotion.PromotionNumberSnapshot,held.Item1.ContainerBarcode,held.Promotion.LimitPerCustomerSnapshot,held.Promotion.SystemTargetPriceBruttoSnapshot,held.Promotion.TargetPriceBruttoSnapshot,held.Promotion.TargetPriceNettoSnapshot,held.Promotion.SystemTargetDrsFeeSnapshot,held.Promotion.TargetDrsFeeSnapshot,held.Promotion.PromotionStartsAt,held.Promotion.PromotionEndsAt,held.Promotion.ReservationHoldTimeSecondsSnapshot),ct);
        await dbTransaction.CommitAsync(ct);
        ReturnCreditNote credit=await db.ReturnCreditNotes.AsNoTracking().SingleAsync(x=>x.ReturnTransactionId==transaction.Id,ct);
        return new(transaction,document,credit,attempt is null?null:new SttpPaymentRequest(request.ToArray(),attempt.Id,0));
        }catch{return await RecoverAsync(dbTransaction,c.Preparation,ct);}
    }
    private async Task<ReturnPreparation> CalculateReceipt(PrepareReceiptReturnCommand c,Sale sale,Receipt receipt,CancellationToken ct)
    {
        var result=new List<PreparedReturnLine>();
        foreach(ReturnSelection selection in c.Selections)
        {
            SaleLine line=await db.SaleLines.SingleAsync(x=>x.Id==selection.SaleLineId&&x.SaleId==sale.Id,ct);
            if(!returnPolicy.IsProductEligible(line))throw new InvalidOperationException("PRODUCT_RETURN_POLICY_REJECTED");
            ReturnEntitlement entitlement=await db.ReturnEntitlements.SingleAsync(x=>x.SaleLineId==line.Id,ct);
            if(selection.Quantity>entitlement.RemainingQuantity)throw new InvalidOperationException("RETURN_QUANTITY_NO_LONGER_AVAILABLE");
            decimal remaining=selection.Quantity;
            var allocations=new List<PreparedReturnPortion>();
            var sourcePortions=await db.SalePricingPortions.Where(x=>x.SaleLineId==line.Id).ToListAsync(ct);
            // Portions are consumed cheapest unit credit first, with Id breaking ties so the order
            // is repeatable. Example: portions at 10.00×1 and 8.00×2, returning 2 takes both 8.00
            // units for a credit of 16.00, not 18.00.
            foreach(var portion in sourcePortions.OrderBy(x=>x.MerchandisePayableTotal/x.Quantity).ThenBy(x=>x.Id))
            {
                ReturnPortionEntitlement itemEntitlement=await db.ReturnPortionEntitlements.SingleAsync(x=>x.SalePricingPortionId==portion.Id,ct);
                // Portions already fully returned contribute zero and are skipped, so a partly
                // returned line draws from whatever portions still have quantity left.
                decimal consumed=Math.Min(remaining,itemEntitlement.RemainingQuantity);if(consumed<=0)continue;
                decimal unitCredit=portion.MerchandisePayableTotal/portion.Quantity;
                allocations.Add(new PreparedReturnPortion(portion.Id,consumed,unitCredit,consumed*unitCredit,itemEntitlement.Version));
                remaining-=consumed;if(remaining==0)break;
            }
            // If the portions cannot cover the whole selected quantity, the line entitlement and
            // the portion entitlements disagree, and the return is refused.
            if(remaining!=0)throw new InvalidOperationException("RETURN_PORTION_NO_LONGER_AVAILABLE");
            TenantProduct product=await db.Products.SingleAsync(x=>x.Id==line.ProductId,ct);
            Guid returnable=product.Status==ProductStatus.MERGED&&product.MergedIntoProductId is not null?product.MergedIntoProductId.Value:product.Id;
            // DRS units are prorated per sold unit. Example: 6 sold with 6 DRS units and 2
            // returned gives 2 DRS units. A zero sale quantity gives zero instead of dividing by
            // zero.
            decimal drsPerUnit=line.Quantity==0?0:line.DrsQuantity/line.Quantity;decimal drsQuantity=selection.Quantity*drsPerUnit;
            if(drsQuantity>entitlement.RemainingDrsQuantity)throw new InvalidOperationException("DRS_RETURN_NO_LONGER_AVAILABLE");
            // The first credit figure is quantity times base price, and the second is the sum of
            // the portion credits actually refunded. The two differ when discounts split the line
            // into portions.
            result.Add(new PreparedReturnLine(line.Id,line.ProductId,returnable,line.DisplaySnapshot,line.BarcodeValueSnapshot,selection.Quantity,selection.Quantity*line.BaseUnitPriceBrutto,allocations.Sum(x=>x.Credit),drsQuantity,line.DrsFeeSnapshot,entitlement.OriginalQuantity,entitlement.ReturnedQuantity,entitlement.RemainingQuantity,entitlement.OriginalDrsQuantity,entitlement.ReturnedDrsQuantity,entitlement.RemainingDrsQuantity,entitlement.Version,allocations));
        }
        decimal merch=result.Sum(x=>x.MerchandiseCredit),drs=result.Sum(x=>x.DrsQuantity*x.DrsFee);var exchange=c.ExchangeCartId.HasValue;
        var settlement=await CalculateSettlement(c.TenantId,c.StoreId,c.TerminalId,c.ExchangeCartId,c.PaymentMethod,merch+drs,exchange,ct);
        return new(c.TenantId,c.StoreId,c.TerminalId,sale.Id,receipt.Id,c.ExchangeCartId,exchange?ReturnTransactionType.EXCHANGE_WITH_RECEIPT:ReturnTransactionType.RETURN_WITH_RECEIPT,c.Reason,c.Note,c.Actor,c.ActorRole,sale.Currency,settlement.Item6,result,merch,drs,settlement.Item1,settlement.Item2,settlement.Item3,settlement.Item4,settlement.Item5,c.PaymentMethod,null,false);
    }
    private async Task<(decimal,decimal,decimal,decimal,decimal,long?)> CalculateSettlement(Guid tenant,Guid store,Guid terminal,Guid? cartId,PaymentMethod? method,decimal credit,bool exchange,CancellationToken ct)
    {
        // A plain return with no exchange is a pure refund. Nonpositive credit settles to all
        // zeros. Otherwise the balance is minus the credit, and the final amount equals the credit
        // returned to the customer.
        if(!exchange){if(credit<=0)return(0m,0m,0m,0m,0m,null);if(method is null)throw new InvalidOperationException("Refund method required.");return(0,0,-credit,0,credit,null);}
        if(cartId is null)throw new ArgumentException();
        Cart cart=await db.Carts.SingleAsync(x=>x.Id==cartId,ct);
        if(cart.StoreId!=store||cart.TerminalId!=terminal||cart.Currency!=(await db.Tenants.SingleAsync(x=>x.Id==tenant,ct)).Currency)throw new UnauthorizedAccessException("Exchange Cart scope mismatch.");
        cart.EnsureActive();if(cart.PromotionReservationExpired)throw new InvalidOperationException("RECONFIRM_REQUIRED");
        // A positive balance means the customer pays, and a negative balance means a refund. The
        // final amount is the absolute value, so its sign is lost here and the balance carries the
        // direction.
        decimal balance=cart.CalculatedTotal-credit;decimal adjustment=0;decimal final=Math.Abs(balance);
        if(balance!=0&&method is null)throw new InvalidOperationException(balance>0?"Payment method required.":"Refund method required.");
        // Cash rounding is only applied when the customer pays in cash, never on refunds. At most
        // one active rule may match a market and currency pair, because SingleOrDefault throws on
        // two.
        if(balance>0&&method==PaymentMethod.CASH)
        {
            string country=await db.Tenants.Where(x=>x.Id==tenant).Select(x=>x.Country).SingleAsync(ct);
            PaymentRoundingRule? rule=await db.PaymentRoundingRules.SingleOrDefaultAsync(x=>x.Market==country&&x.Currency==cart.Currency&&x.Status==RecordStatus.ACTIVE&&(x.Applicability==RoundingApplicability.ALL_PAYMENTS||x.Applicability==RoundingApplicability.CASH_ONLY),ct);
            if(rule is not null){RoundingResult rounded=PaymentRoundingCalculator.Apply(balance,rule.Increment,rule.DecimalPlaces);adjustment=rounded.RoundingAdjustment;final=rounded.PayableTotal;}
        }
        return(cart.MerchandisePayableTotal,cart.DrsTotal,balance,adjustment,final,cart.Version);
    }
    private async Task<List<(PromotionReservation Reservation,LimitedProductPromotion Promotion)>> SnapshotNewGoods(ReturnTransaction transaction,ReturnPreparation p,CancellationToken ct)
    {
        List<(PromotionReservation,LimitedProductPromotion)> holds=[];if(transaction.Cart is null)return holds;
        foreach(CartLine line in transaction.Cart.Lines)
        {
            var reservation=await db.PromotionReservations.SingleOrDefaultAsync(x=>x.Id==line.PromotionReservationId,ct);if(reservation is null)continue;
            var loaded=await db.LimitedProductPromotions.AsNoTracking().SingleAsync(x=>x.Id==reservation.PromotionId,ct);
            // This counts how many of this line's units go beyond the DRS units already consumed
            // for the promotion, capped at the line quantity. Example: quantity 3 with 1 already
            // consumed gives min(3,4)-min(3,1)=2.
            int before=p.DrsUnitsConsumedForPromotion?.GetValueOrDefault(loaded.Id)??0;int counted=Math.Min(line.Quantity,before+line.Quantity)-Math.Min(line.Quantity,before);
            holds.Add((reservation,loaded with{TenantProductId=line.ProductId,PromotionNumberSnapshot=reservation.PromotionNumberSnapshot,TenantProductNameSnapshot=line.DisplaySnapshot,TenantProductAmountSnapshot=line.AmountSnapshot,TenantProductUnitSnapshot=line.UnitSnapshot,TenantProductDrsStateSnapshot=(DrsState)line.DrsStateSnapshot,ContainerBarcodeSnapshot=line.BarcodeValueSnapshot,SupplierArticleCodeSnapshot=line.SupplierArticleCodeSnapshot,SupplierArticleEvidenceAtomSnapshot=line.SupplierArticleEvidenceAtomSnapshot,SupplierDrsArticleCodeSnapshot=line.SupplierDrsArticleCodeSnapshot,SupplierDrsArticleEvidenceAtomSnapshot=line.SupplierDrsArticleEvidenceAtomSnapshot,StockLimitSnapshot=line.Quantity,SystemTargetPriceBruttoSnapshot=line.SystemTargetPriceBruttoSnapshot,TargetPriceBruttoSnapshot=line.ResolvedUnitPriceBrutto+line.DrsResolvedUnitPriceAdjustment+counted*line.DrsUnitValueSnapshot,SystemTargetPriceNettoSnapshot=line.SystemTargetPriceNettoSnapshot,TargetPriceNettoSnapshot=line.ResolvedUnitPriceNetto+line.DrsResolvedUnitPriceAdjustment+counted*line.DrsUnitValueSnapshot,SystemTargetDrsFeeSnapshot=line.SystemTargetDrsFeeSnapshot,TargetDrsFeeSnapshot=line.DrsResolvedUnitPriceAdjustment+counted*line.DrsUnitValueSnapshot,ReservedStockSnapshot=line.StockBalance,DrsConsumedSnapshot=counted,PromotionStartsAt=reservation.StartsAtSnapshot,PromotionEndsAt=reservation.EndsAtSnapshot}));
        }
        return holds;
    }
    private async Task EnsureEntitlements(Guid saleId,CancellationToken ct)
    {
        var now=clock.UtcNow;
        // Seeding is idempotent through ON CONFLICT, so preparing the same sale twice keeps the
        // existing returned quantities and versions.
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO jallavan.return_entitlements(id,tenant_id,sale_id,sale_line_id,original_quantity,returned_quantity,original_drs_quantity,returned_drs_quantity,version,created_at,updated_at)
            SELECT gen_random_uuid(),tenant_id,sale_id,id,quantity,0,drs_quantity,0,1,{now},{now} FROM jallavan.sale_lines WHERE sale_id={saleId}
            ON CONFLICT (tenant_id,sale_id,sale_line_id) DO NOTHING
            """,ct);
        await db.Database.ExecuteSqlInterpolatedAsync($"""
            INSERT INTO jallavan.return_portion_entitlements(id,tenant_id,sale_id,sale_line_id,sale_pricing_portion_id,original_quantity,returned_quantity,version,created_at,updated_at)
            SELECT gen_random_uuid(),tenant_id,sale_id,sale_line_id,id,quantity,0,1,{now},{now} FROM jallavan.sale_pricing_portions WHERE sale_id={saleId}
            ON CONFLICT (tenant_id,sale_pricing_portion_id) DO NOTHING
            """,ct);
    }
    private async Task<string> ReceiptToken(Receipt receipt,CancellationToken ct)=>await Task.FromResult(AesReceiptLookupTokenProtector.FromEnvironment().Unprotect(receipt.ProtectedLookupToken));
    private async Task<string> NextReference(Guid tenant,Guid store,CancellationToken ct)
    {
        Guid sequenceId=Guid.CreateVersion7();
        // The sequence row is created on first use per tenant and store, then locked FOR UPDATE so
        // concurrent callers get distinct numbers.
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO jallavan.return_number_sequences(id,tenant_id,store_id,last_value,created_at,updated_at) VALUES({sequenceId},{tenant},{store},0,{clock.UtcNow},{clock.UtcNow}) ON CONFLICT (tenant_id,store_id) DO NOTHING",ct);
        ReturnNumberSequence n=await db.ReturnNumberSequences.FromSqlInterpolated($"SELECT * FROM jallavan.return_number_sequences WHERE tenant_id={tenant} AND store_id={store} FOR UPDATE").SingleAsync(ct);
        // The reference is the first 12 characters of "RET-" plus the store id, then the next
        // value padded to 8 digits.
        return $"RET-{store:N}"[..12]+$"-{n.Next():D8}";
    }
    private Task<Sale> LockSale(Guid id,CancellationToken ct)=>db.Sales.FromSqlInterpolated($"SELECT * FROM jallavan.sales WHERE id={id} FOR UPDATE").SingleAsync(ct);
    private Task<ReturnEntitlement> LockEntitlement(Guid line,CancellationToken ct)=>db.ReturnEntitlements.FromSqlInterpolated($"SELECT * FROM jallavan.return_entitlements WHERE sale_line_id={line} FOR UPDATE").SingleAsync(ct);
    private Task<ReturnPortionEntitlement> LockPortionEntitlement(Guid portion,CancellationToken ct)=>db.ReturnPortionEntitlements.FromSqlInterpolated($"SELECT * FROM jallavan.return_portion_entitlements WHERE sale_pricing_portion_id={portion} FOR UPDATE").SingleAsync(ct);
    /// <summary>
    /// Any difference in cart version, credits, totals or portions between the two preparations
    /// requires reconfirmation. Portions are compared by record equality, including entitlement
    /// version.
    /// </summary>
    private static void ValidatePrepared(ReturnPreparation expected,ReturnPreparation actual){if(expected.ExpectedCartVersion!=actual.ExpectedCartVersion||expected.ReturnMerchandiseCredit!=actual.ReturnMerchandiseCredit||expected.ReturnDrsCredit!=actual.ReturnDrsCredit||expected.NewMerchandise!=actual.NewMerchandise||expected.NewDrs!=actual.NewDrs||expected.CalculatedBalance!=actual.CalculatedBalance||expected.RoundingAdjustment!=actual.RoundingAdjustment||expected.FinalDue!=actual.FinalDue||expected.Lines.SelectMany(x=>x.Portions).Any(x=>!actual.Lines.SelectMany(y=>y.Portions).Any(a=>a==x)))throw new DbUpdateConcurrencyException("RECONFIRM_REQUIRED");}
}
