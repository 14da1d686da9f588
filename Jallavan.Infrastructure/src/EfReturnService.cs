/*
 * Computes return credits and settlement amounts for returns and exchanges with or without a
 * receipt, using EF Core over a PostgreSQL schema. Preparation resolves each product, following
 * merge redirects, and for receipt returns splits the returned quantity across the sale's priced
 * portions, cheapest first. The total credit then goes to CalculateSettlement, which either
 * refunds it or nets it against an exchange cart, with optional cash rounding. Helpers seed
 * entitlement rows idempotently, lock sale and entitlement rows with FOR UPDATE, and issue
 * per-store return numbers. ValidatePrepared compares a prepared result with a recalculation, so
 * stale totals raise a concurrency error.
 */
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
    /// <summary>
    /// When no policy is passed, DefaultReturnPolicy is used. The failure injector is kept as given
    /// and may be null.
    /// </summary>
    public EfReturnService(FoundationDbContext db,IClock clock,IReturnPolicy? policy=null,IReturnFailureInjector? failures=null){this.db=db;this.clock=clock;this.failures=failures;returnPolicy=policy??new DefaultReturnPolicy();}
    public async Task<ReturnPreparation> PrepareNoReceiptAsync(PrepareNoReceiptReturnCommand c,CancellationToken ct=default)
    {
        Scope(c.TenantId);
        // No-receipt returns require at least ADMIN on the approver, because the credit comes
        // from manually approved unit values rather than a sale.
        if(c.Approver.Role<PlatformRole.ADMIN)throw new UnauthorizedAccessException("Manager approval required for no-receipt Return.");
        // A zero quantity is rejected, but zero unit values pass, so an item with no credit or no
        // deposit is still accepted.
        if(c.Quantity<=0||c.ApprovedReturnUnitValueBrutto<0||c.ApprovedDrsUnitValue<0)throw new ArgumentOutOfRangeException();
        TenantProduct product=await db.Products.SingleAsync(x=>x.Id==c.ProductId,ct);
        if(product.Status==ProductStatus.TOMBSTONED)throw new InvalidOperationException("Product is not return eligible.");
        // A merged product credits stock to the product it was merged into. A merged product with
        // no target falls back to its own id.
        Guid returnable=product.Status==ProductStatus.MERGED&&product.MergedIntoProductId is not null?product.MergedIntoProductId.Value:product.Id;
        // For example, quantity 3, unit value 2.50 and DRS value 0.25 give merchandise 7.50,
        // drsQuantity 3 and drs 0.75. With a DRS value of 0, drsQuantity is 0.
        decimal merchandise=c.Quantity*c.ApprovedReturnUnitValueBrutto;decimal drsQuantity=c.ApprovedDrsUnitValue>0?c.Quantity:0;decimal drs=drsQuantity*c.ApprovedDrsUnitValue;
        // The line has no sale line id, no entitlement snapshot values, version 0 and no portions.
        // Merchandise fills both the base value and the credit.
        PreparedReturnLine line=new(null,product.Id,returnable,ProductDisplayNameFormatter.Format(product.Name,product.Amount,product.Unit,product.DrsState==DrsState.ON),c.Barcode,c.Quantity,merchandise,merchandise,drsQuantity,c.ApprovedDrsUnitValue,null,null,null,null,null,null,0,Array.Empty<PreparedReturnPortion>());
        ReturnTransactionType type=c.ExchangeCartId.HasValue?ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT:ReturnTransactionType.RETURN_WITHOUT_RECEIPT;
        // The combined merchandise and deposit credit is settled. The exchange case follows only
        // from an exchange cart id being present.
        var settlement=await CalculateSettlement(c.TenantId,c.StoreId,c.TerminalId,c.ExchangeCartId,c.PaymentMethod,merchandise+drs,c.ExchangeCartId.HasValue,ct);
        // Currency comes from the tenant row when the product's tenant matches the command's, and
        // is an empty string otherwise. The settlement's sixth item is the cart version used later
        // by ValidatePrepared.
        return new(c.TenantId,c.StoreId,c.TerminalId,null,null,c.ExchangeCartId,type,c.Reason,c.Note,c.Approver.Reference,c.Approver.Role,product.TenantId==c.TenantId?(await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct)).Currency:"",settlement.Item6,new[]{line},merchandise,drs,settlement.Item1,settlement.Item2,settlement.Item3,settlement.Item4,settlement.Item5,c.PaymentMethod,c.ApprovedReturnUnitValueBrutto,c.ApprovedDrsUnitValue>0);
    }
    /// <summary>
    /// Forwards the caller's onCommit callback, whereas the overload below passes null.
    /// </summary>
    public Task<ReturnCommitResult> CommitPosExchangeAsync(FinalizeReturnCommand command,Func<ReturnTransaction,ReturnDocument,CancellationToken,Task> onCommit,CancellationToken ct)=>CommitAsync(command,onCommit,ct);
    public Task<ReturnCommitResult> CommitAsync(FinalizeReturnCommand c,CancellationToken ct=default)=>CommitAsync(c,null,ct);

    /// <summary>
    /// Builds one prepared line per selection. It checks line entitlement, portion entitlement and
    /// deposit entitlement in that order, throwing a coded InvalidOperationException at the first
    /// shortfall.
    /// </summary>
    private async Task<ReturnPreparation> CalculateReceipt(PrepareReceiptReturnCommand c,Sale sale,Receipt receipt,CancellationToken ct)
    {
        var result=new List<PreparedReturnLine>();
        foreach(ReturnSelection selection in c.Selections)
        {
            // Filtering on SaleId makes SingleAsync throw when the selected line belongs to
            // another sale.
            SaleLine line=await db.SaleLines.SingleAsync(x=>x.Id==selection.SaleLineId&&x.SaleId==sale.Id,ct);
            if(!returnPolicy.IsProductEligible(line))throw new InvalidOperationException("PRODUCT_RETURN_POLICY_REJECTED");
            ReturnEntitlement entitlement=await db.ReturnEntitlements.SingleAsync(x=>x.SaleLineId==line.Id,ct);
            // The line-level entitlement is checked before any portion is allocated.
            if(selection.Quantity>entitlement.RemainingQuantity)throw new InvalidOperationException("RETURN_QUANTITY_NO_LONGER_AVAILABLE");
            decimal remaining=selection.Quantity;
            var allocations=new List<PreparedReturnPortion>();
            var sourcePortions=await db.SalePricingPortions.Where(x=>x.SaleLineId==line.Id).ToListAsync(ct);
            // Portions are consumed in ascending unit-credit order, with Id breaking ties so the
            // split is repeatable. For example, with portions at 2.00 (1 left) and 3.00 (5 left),
            // returning 3 takes 1 at 2.00 and 2 at 3.00, a credit of 8.00.
            foreach(var portion in sourcePortions.OrderBy(x=>x.MerchandisePayableTotal/x.Quantity).ThenBy(x=>x.Id))
            {
                ReturnPortionEntitlement itemEntitlement=await db.ReturnPortionEntitlements.SingleAsync(x=>x.SalePricingPortionId==portion.Id,ct);
                // Portions that are already fully returned give zero here and are skipped.
                decimal consumed=Math.Min(remaining,itemEntitlement.RemainingQuantity);if(consumed<=0)continue;
                decimal unitCredit=portion.MerchandisePayableTotal/portion.Quantity;
                // The portion entitlement version travels with the allocation, so
                // ValidatePrepared's portion equality check notices if the row changed between
                // preparation and commit.
                allocations.Add(new PreparedReturnPortion(portion.Id,consumed,unitCredit,consumed*unitCredit,itemEntitlement.Version));
                remaining-=consumed;if(remaining==0)break;
            }
            // A remainder means the portion entitlements together hold less than the line
            // entitlement allowed.
            if(remaining!=0)throw new InvalidOperationException("RETURN_PORTION_NO_LONGER_AVAILABLE");
            TenantProduct product=await db.Products.SingleAsync(x=>x.Id==line.ProductId,ct);
            Guid returnable=product.Status==ProductStatus.MERGED&&product.MergedIntoProductId is not null?product.MergedIntoProductId.Value:product.Id;
            // Deposit units scale with the returned share of the line. For example, a line of 4
            // with 4 deposit units returning 2 gives 2. A zero-quantity line gives 0 rather than
            // dividing.
            decimal drsPerUnit=line.Quantity==0?0:line.DrsQuantity/line.Quantity;decimal drsQuantity=selection.Quantity*drsPerUnit;
            if(drsQuantity>entitlement.RemainingDrsQuantity)throw new InvalidOperationException("DRS_RETURN_NO_LONGER_AVAILABLE");
            // Two values are recorded: the base-price value of the quantity, and the actual credit
            // summed from the portion allocations.
            result.Add(new PreparedReturnLine(line.Id,line.ProductId,returnable,line.DisplaySnapshot,line.BarcodeValueSnapshot,selection.Quantity,selection.Quantity*line.BaseUnitPriceBrutto,allocations.Sum(x=>x.Credit),drsQuantity,line.DrsFeeSnapshot,entitlement.OriginalQuantity,entitlement.ReturnedQuantity,entitlement.RemainingQuantity,entitlement.OriginalDrsQuantity,entitlement.ReturnedDrsQuantity,entitlement.RemainingDrsQuantity,entitlement.Version,allocations));
        }
        // The deposit credit is each line's deposit quantity times its fee snapshot.
        decimal merch=result.Sum(x=>x.MerchandiseCredit),drs=result.Sum(x=>x.DrsQuantity*x.DrsFee);var exchange=c.ExchangeCartId.HasValue;
        var settlement=await CalculateSettlement(c.TenantId,c.StoreId,c.TerminalId,c.ExchangeCartId,c.PaymentMethod,merch+drs,exchange,ct);
        return new(c.TenantId,c.StoreId,c.TerminalId,sale.Id,receipt.Id,c.ExchangeCartId,exchange?ReturnTransactionType.EXCHANGE_WITH_RECEIPT:ReturnTransactionType.RETURN_WITH_RECEIPT,c.Reason,c.Note,c.Actor,c.ActorRole,sale.Currency,settlement.Item6,result,merch,drs,settlement.Item1,settlement.Item2,settlement.Item3,settlement.Item4,settlement.Item5,c.PaymentMethod,null,false);
    }
    /// <summary>
    /// The tuple holds the cart merchandise, cart deposit, signed balance, rounding adjustment,
    /// amount due and cart version. For a plain refund the first two are zero.
    /// </summary>
    private async Task<(decimal Handling,decimal Drs,decimal Balance,decimal Rounding,decimal Due,long? Version)> CalculateSettlement(Guid tenant,Guid store,Guid terminal,Guid? cartId,PaymentMethod? method,decimal credit,bool exchange,CancellationToken ct)
    {
        // A credit of zero or less settles to all zeros and needs no method. A credit of 10 gives
        // balance -10 and due 10.
        if(!exchange){if(credit<=0)return(0m,0m,0m,0m,0m,null);if(method is null)throw new InvalidOperationException("Refund method required.");return(0,0,-credit,0,credit,null);}
        if(cartId is null)throw new ArgumentException();
        Cart cart=await db.Carts.SingleAsync(x=>x.Id==cartId,ct);
        // The cart must be on the same store and terminal and in the tenant's currency.
        if(cart.StoreId!=store||cart.TerminalId!=terminal||cart.Currency!=(await db.Tenants.SingleAsync(x=>x.Id==tenant,ct)).Currency)throw new UnauthorizedAccessException("Exchange Cart scope mismatch.");
        cart.EnsureActive();if(cart.PromotionReservationExpired)throw new InvalidOperationException("RECONFIRM_REQUIRED");
        // A positive balance means the customer pays and a negative one means a refund, with the
        // due amount as its magnitude. For example, a cart of 25 and a credit of 10 give balance
        // 15 and due 15.
        decimal balance=cart.CalculatedTotal-credit;decimal adjustment=0;decimal final=Math.Abs(balance);
        if(balance!=0&&method is null)throw new InvalidOperationException(balance>0?"Payment method required.":"Refund method required.");
        // Rounding applies only when the customer pays the difference in cash.
        if(balance>0&&method==PaymentMethod.CASH)
        {
            string country=await db.Tenants.Where(x=>x.Id==tenant).Select(x=>x.Country).SingleAsync(ct);
            // SingleOrDefaultAsync throws if more than one active rule matches the market and
            // currency.
            PaymentRoundingRule? rule=await db.PaymentRoundingRules.SingleOrDefaultAsync(x=>x.Market==country&&x.Currency==cart.Currency&&x.Status==RecordStatus.ACTIVE&&(x.Applicability==RoundingApplicability.ALL_PAYMENTS||x.Applicability==RoundingApplicability.CASH_ONLY),ct);
            if(rule is not null){RoundingResult rounded=PaymentRoundingCalculator.Apply(balance,rule.Increment,rule.DecimalPlaces);adjustment=rounded.RoundingAdjustment;final=rounded.PayableTotal;}
        }
        return(cart.MerchandisePayableTotal,cart.DrsTotal,balance,adjustment,final,cart.Version);
    }
    private async Task EnsureEntitlements(Guid saleId,CancellationToken ct)
    {
        var now=clock.UtcNow;
        // ON CONFLICT DO NOTHING makes repeated calls leave existing rows, and their returned
        // quantities, untouched. Only missing lines get fresh rows at version 1.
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
    /// <summary>
    /// Decrypts the receipt's stored lookup token with a protector built from environment settings.
    /// The synchronous result is wrapped in a completed task.
    /// </summary>
    private async Task<string> ReceiptToken(Receipt receipt,CancellationToken ct)=>await Task.FromResult(AesReceiptLookupTokenProtector.FromEnvironment().Unprotect(receipt.ProtectedLookupToken));
    private async Task<string> NextReference(Guid tenant,Guid store,CancellationToken ct)
    {
        // This id is used only if the insert below creates the store's sequence row.
        Guid sequenceId=Guid.CreateVersion7();
        await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO jallavan.return_number_sequences(id,tenant_id,store_id,last_value,created_at,updated_at) VALUES({sequenceId},{tenant},{store},0,{clock.UtcNow},{clock.UtcNow}) ON CONFLICT (tenant_id,store_id) DO NOTHING",ct);
        // FOR UPDATE holds the sequence row until the transaction ends, so concurrent transactions
        // for the same store wait instead of reading the same last value.
        ReturnNumberSequence n=await db.ReturnNumberSequences.FromSqlInterpolated($"SELECT * FROM jallavan.return_number_sequences WHERE tenant_id={tenant} AND store_id={store} FOR UPDATE").SingleAsync(ct);
        // "RET-" plus the store GUID in N format, cut to 12 characters, keeps the first 8 hex
        // digits, for example RET-1a2b3c4d-00000042.
        return $"RET-{store:N}"[..12]+$"-{n.Next():D8}";
    }
    /// <summary>
    /// These locks last until the surrounding transaction ends, so concurrent returns on the same
    /// sale or entitlement run one after the other.
    /// </summary>
    private Task<Sale> LockSale(Guid id,CancellationToken ct)=>db.Sales.FromSqlInterpolated($"SELECT * FROM jallavan.sales WHERE id={id} FOR UPDATE").SingleAsync(ct);
    private Task<ReturnEntitlement> LockEntitlement(Guid line,CancellationToken ct)=>db.ReturnEntitlements.FromSqlInterpolated($"SELECT * FROM jallavan.return_entitlements WHERE sale_line_id={line} FOR UPDATE").SingleAsync(ct);
    private Task<ReturnPortionEntitlement> LockPortionEntitlement(Guid portion,CancellationToken ct)=>db.ReturnPortionEntitlements.FromSqlInterpolated($"SELECT * FROM jallavan.return_portion_entitlements WHERE sale_pricing_portion_id={portion} FOR UPDATE").SingleAsync(ct);
    /// <summary>
    /// Every total and the cart version must match exactly, and each expected portion must have an
    /// equal portion in the actual result. Otherwise it throws DbUpdateConcurrencyException with
    /// RECONFIRM_REQUIRED.
    /// </summary>
    private static void ValidatePrepared(ReturnPreparation expected,ReturnPreparation actual){if(expected.ExpectedCartVersion!=actual.ExpectedCartVersion||expected.ReturnMerchandiseCredit!=actual.ReturnMerchandiseCredit||expected.ReturnDrsCredit!=actual.ReturnDrsCredit||expected.NewMerchandise!=actual.NewMerchandise||expected.NewDrs!=actual.NewDrs||expected.CalculatedBalance!=actual.CalculatedBalance||expected.RoundingAdjustment!=actual.RoundingAdjustment||expected.FinalDue!=actual.FinalDue||expected.Lines.SelectMany(x=>x.Portions).Any(x=>!actual.Lines.SelectMany(y=>y.Portions).Any(a=>a==x)))throw new DbUpdateConcurrencyException("RECONFIRM_REQUIRED");}
}
