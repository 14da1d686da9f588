/*
 * Creates, looks up and renders receipts for committed sales, with every public entry first
 * checked against the tenant bound to the database context. CreateAsync returns a receipt already
 * recorded for the same operation id or sale. Otherwise it locks the sale row, loads the completed
 * payment, store configuration, store and terminal, takes a per-store, per-local-day number and a
 * unique lookup token, and saves the receipt with a CREATED mutation in one transaction. The raw
 * token is kept only in protected form plus its SHA-256 hash. Lookups match by id, number or token
 * hash.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;
public sealed class EfReceiptService {
    /// <summary>
    /// The failure injector is optional and is only consulted once, between saving a new receipt
    /// and committing.
    /// </summary>
    private FoundationDbContext db;private IClock clock;private IReceiptFailureInjector? failures;
    private readonly IReceiptLookupTokenGenerator tokenGenerator;private readonly IReceiptLookupTokenProtector protector;
    /// <summary>
    /// When no protector is passed, it is built from the environment at construction, so
    /// configuration problems surface here rather than on first use.
    /// </summary>
    public EfReceiptService(FoundationDbContext db,IClock clock,IReceiptLookupTokenGenerator? tokens=null,IReceiptFailureInjector? failures=null,IReceiptLookupTokenProtector? protection=null){this.db=db;this.clock=clock;this.failures=failures;tokenGenerator=tokens??new SecureReceiptLookupTokenGenerator();protector=protection??AesReceiptLookupTokenProtector.FromEnvironment();}
    public async Task<ReceiptCreationResult> CreateAsync(CreateReceiptCommand c,CancellationToken ct=default){
        Scope(c.TenantId);
        // An earlier call with the same OperationId short-circuits, but only after checking that
        // it targeted the same sale, store and terminal; the final true marks the result as not
        // newly created.
        var idempotent=await db.Receipts.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if(idempotent is not null){ValidateContext(idempotent,c);return new(idempotent,protector.Unprotect(idempotent.ProtectedLookupToken),true);}
        // A transaction opened by the caller is joined rather than nested, and this method then
        // neither commits it nor creates tx, leaving commit or rollback to the caller.
        bool ownsTransaction=db.Database.CurrentTransaction is null;
        await using var tx=ownsTransaction?await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct):null;
        // FOR UPDATE serializes concurrent creates for one sale; a second caller waits here and,
        // under ReadCommitted, then sees the first receipt in the next query.
        var sale=await db.Sales.FromSqlInterpolated($"SELECT * FROM jallavan.sales WHERE id={c.SaleId} FOR UPDATE").SingleAsync(ct);
        ValidateContext(sale,c);
        var existing=await db.Receipts.SingleOrDefaultAsync(x=>x.SaleId==sale.Id,ct);
        // Commit runs even though nothing was written, to end the owned transaction and release
        // the sale row lock.
        if(existing is not null){if(ownsTransaction)await tx!.CommitAsync(ct);return new(existing,protector.Unprotect(existing.ProtectedLookupToken),true);}
        // SingleAsync throws when the sale has no completed payment or has more than one.
        var payment=await db.Payments.SingleAsync(x=>x.SaleId==sale.Id&&x.Status==PaymentStatus.COMPLETED,ct);
        var config=await db.ReceiptStoreConfigurations.SingleAsync(x=>x.StoreId==sale.StoreId,ct);
        var store=await db.Stores.SingleAsync(x=>x.Id==sale.StoreId,ct);
        var terminal=await db.Terminals.SingleAsync(x=>x.Id==sale.TerminalId,ct);
        var zone=TimeZoneInfo.FindSystemTimeZoneById(store.Timezone);
        // Numbering uses the store's local calendar day, so a sale at 23:30 UTC in a UTC+2 zone is
        // 01:30 local and counts toward the next day's sequence.
        var local=TimeZoneInfo.ConvertTime(sale.OccurredAt,zone).DateTime;
        var number=await NextNumber(sale.TenantId,sale.StoreId,config.StoreCode,DateOnly.FromDateTime(local),ct);
        var (token,hash)=await UniqueToken(ct);
        var hours=await OpeningHoursSnapshot(sale.StoreId,ct);
        var receipt=new Receipt(sale,payment,config,terminal,number,protector.Protect(token),hash,c.OperationId,clock.UtcNow,store.Timezone,local,hours);
        db.AddRange(receipt,new ReceiptMutation(receipt,c.OperationId,ReceiptMutationKind.CREATED,c.Actor,"Primary Receipt materialized from immutable Sale"));
        await db.SaveChangesAsync(ct);
        // An injected failure here throws before commit, so an owned transaction is rolled back
        // with the receipt, mutation and sequence changes.
        if(failures!=null)await failures.HitAsync(ReceiptFailurePoint.AFTER_RECEIPT_PERSISTENCE,ct);
        if(ownsTransaction)await tx!.CommitAsync(ct);
        return new(receipt,token,false);
    }
    /// <summary>
    /// For each lookup, a receipt whose sale row cannot be found makes SingleAsync throw rather
    /// than return null.
    /// </summary>
    public async Task<ReceiptLookupResult?> FindByIdAsync(Guid tenantId,Guid receiptId,CancellationToken ct=default){Scope(tenantId);var r=await db.Receipts.SingleOrDefaultAsync(x=>x.Id==receiptId,ct);return r is null?null:new(r,await db.Sales.SingleAsync(x=>x.Id==r.SaleId,ct));}
    public async Task<ReceiptLookupResult?> FindByNumberAsync(Guid tenantId,Guid storeId,string receiptNumber,CancellationToken ct=default){Scope(tenantId);var r=await db.Receipts.SingleOrDefaultAsync(x=>x.StoreId==storeId&&x.ReceiptNumber==receiptNumber,ct);return r is null?null:new(r,await db.Sales.SingleAsync(x=>x.Id==r.SaleId,ct));}
    /// <summary>
    /// Tokens are matched through Hash only, since the stored token is protected and cannot be
    /// queried directly.
    /// </summary>
    public async Task<ReceiptLookupResult?> FindByTokenAsync(Guid tenantId,string rawToken,CancellationToken ct=default){Scope(tenantId);var hash=Hash(rawToken);var r=await db.Receipts.SingleOrDefaultAsync(x=>x.LookupTokenHash==hash,ct);return r is null?null:new(r,await db.Sales.SingleAsync(x=>x.Id==r.SaleId,ct));}
    public async Task<ReceiptDocument> BuildDocumentAsync(Guid tenantId,Guid receiptId,bool isReprint=false,CancellationToken ct=default){
        Scope(tenantId);var receipt=await db.Receipts.SingleAsync(x=>x.Id==receiptId,ct);
        // Lines and portions are ordered by Id so repeated renders of the same receipt list them
        // in the same order.
        var lines=await db.SaleLines.Where(x=>x.SaleId==receipt.SaleId).OrderBy(x=>x.Id).ToListAsync(ct);
        var portions=await db.SalePricingPortions.Where(x=>x.SaleId==receipt.SaleId).OrderBy(x=>x.Id).ToListAsync(ct);
        // Portions with no discount of their own, the ones a cart discount reaches, carry a flag to
        // the document; the other values do not.
        var documents=lines.Select(line=>new ReceiptDocumentLine(line.ProductId,line.DisplaySnapshot,line.BaseNameSnapshot,line.AmountSnapshot,line.UnitSnapshot,line.BarcodeValueSnapshot,line.Quantity,line.MerchandisePayableTotal,line.TaxClassIdSnapshot,line.TaxRateSnapshot,line.DrsApplicable,line.DrsConfigurationIdSnapshot,line.DrsFeeSnapshot,line.DrsQuantity,line.DrsTotal,line.FinalLineContribution,portions.Where(x=>x.SaleLineId==line.Id).Select(x=>new ReceiptDocumentPricingPortion(x.Quantity,x.BaseUnitPriceBrutto,x.AppliedUnitPriceBrutto,x.DiscountSource,x.LineDiscountTotal,x.PromotionDiscountTotal,x.CartDiscountTotal,x.MerchandisePayableTotal,x.DiscountSource==CartDiscountSource.NONE)).ToArray(),false,"REGISTERED_PRODUCT",null)).ToList();
        // Generic category lines follow the registered ones and get a single portion whose applied
        // price equals the base price, with no line or promotion discount and the flag false.
        var generic=await db.GenericSaleLines.Where(x=>x.SaleId==receipt.SaleId).OrderBy(x=>x.Id).ToListAsync(ct);
        documents.AddRange(generic.Select(x=>new ReceiptDocumentLine(null,x.DisplaySnapshot,x.DisplaySnapshot,null,null,null,x.Quantity,x.MerchandisePayableTotal,x.TaxClassIdSnapshot,x.TaxRateSnapshot,false,null,0,0,0,x.FinalLineContribution,[new ReceiptDocumentPricingPortion(x.Quantity,x.BaseUnitPriceBrutto,x.BaseUnitPriceBrutto,CartDiscountSource.NONE,0,0,x.CartDiscountTotal,x.MerchandisePayableTotal,false)],x.AgeRestrictedSnapshot,"GENERIC_CATEGORY",x.DisplaySnapshot)));
        // The lookup token is unprotected on every build, so rendering needs the same protector
        // key that created the receipt.
        return new(receipt.Id,receipt.SaleId,receipt.ReceiptNumber,ReceiptLookupPayload.Create(protector.Unprotect(receipt.ProtectedLookupToken)),isReprint,receipt.LegalBusinessNameSnapshot,receipt.StoreDisplayNameSnapshot,receipt.AddressSnapshot,receipt.TaxNumberSnapshot,receipt.TerminalCodeSnapshot,receipt.TerminalNameSnapshot,receipt.CompanyRegistrationSnapshot,receipt.ContactSnapshot,receipt.LocaleSnapshot,receipt.StoreTimeZoneIdSnapshot,receipt.LocalOccurrenceSnapshot,receipt.OperatorReferenceSnapshot,receipt.PaymentMethodSnapshot,receipt.Currency,receipt.BaseMerchandiseTotal,receipt.LineDiscountTotal,receipt.PromotionDiscountTotal,receipt.CartDiscountTotal,receipt.MerchandisePayableTotal,receipt.DrsTotal,receipt.CalculatedTotal,receipt.RoundingAdjustment,receipt.FinalPayableTotal,documents,receipt.OpeningHoursSnapshot);
    }
    /// <summary>
    /// Up to eight tokens are tried; the advisory lock keyed on each hash holds until the
    /// transaction ends, so two creators drawing the same token cannot both pass the existence
    /// check. The opening-hours snapshot is null when the hours table does not exist or the store
    /// has no rows, else a JSON array ordered by day of week.
    /// </summary>
    private async Task<(string,string)> UniqueToken(CancellationToken ct){for(var i=0;i<8;i++){var token=tokenGenerator.Generate();ReceiptLookupPayload.Create(token);var hash=Hash(token);await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({hash},0))",ct);if(!await db.Receipts.AnyAsync(x=>x.LookupTokenHash==hash,ct))return(token,hash);}throw new InvalidOperationException("Unable to allocate a unique Receipt lookup token.");}    private async Task<string?> OpeningHoursSnapshot(Guid storeId,CancellationToken ct){if(!await db.Database.SqlQueryRaw<bool>("SELECT to_regclass('jallavan.store_opening_hours') IS NOT NULL AS \"Value\"").SingleAsync(ct))return null;var rows=await db.StoreOpeningHours.AsNoTracking().Where(x=>x.StoreId==storeId).OrderBy(x=>x.DayOfWeek).Select(x=>new{x.DayOfWeek,x.IsOpen,x.OpenTime,x.CloseTime}).ToListAsync(ct);return rows.Count==0?null:JsonSerializer.Serialize(rows);}
    private async Task<string> NextNumber(Guid tenantId,Guid storeId,string storeCode,DateOnly date,CancellationToken ct){
        // The seed row starts at zero and ON CONFLICT DO NOTHING lets concurrent first receipts of
        // a day both proceed without a unique-key error.
        var seed=Guid.CreateVersion7();await db.Database.ExecuteSqlInterpolatedAsync($"INSERT INTO jallavan.receipt_number_sequences(id,tenant_id,store_id,local_date,last_value,created_at,updated_at) VALUES({seed},{tenantId},{storeId},{date},0,{clock.UtcNow},{clock.UtcNow}) ON CONFLICT (tenant_id,store_id,local_date) DO NOTHING",ct);
        // Locking the sequence row until commit keeps numbers for one store and day from being
        // handed out twice.
        var seq=await db.ReceiptNumberSequences.FromSqlInterpolated($"SELECT * FROM jallavan.receipt_number_sequences WHERE tenant_id={tenantId} AND store_id={storeId} AND local_date={date} FOR UPDATE").SingleAsync(ct);
        // D4 pads to at least four digits, so 7 becomes 0007, while 12345 keeps all five.
        return $"{storeCode}-{date:yyMMdd}-{seq.Next():D4}";
    }
    /// <summary>
    /// Produces 64 uppercase hex characters from the UTF-8 bytes, matching the stored
    /// LookupTokenHash format.
    /// </summary>
    public static string Hash(string token)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// An empty tenant id is rejected even if the context's TenantId is empty too.
    /// </summary>
    private void Scope(Guid tenantId){if(tenantId==Guid.Empty||db.TenantId!=tenantId)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
    private static void ValidateContext(Receipt r,CreateReceiptCommand c){if(r.SaleId!=c.SaleId||r.StoreId!=c.StoreId||r.TerminalId!=c.TerminalId)throw new UnauthorizedAccessException("Receipt operation belongs to another context.");}
    /// <summary>
    /// Unlike the receipt overload, this one also requires the sale to be COMMITTED before a
    /// receipt can be made from it.
    /// </summary>
    private static void ValidateContext(Sale s,CreateReceiptCommand c){if(s.StoreId!=c.StoreId||s.TerminalId!=c.TerminalId||s.Status!=SaleStatus.COMMITTED)throw new UnauthorizedAccessException("Sale context mismatch.");}
}
