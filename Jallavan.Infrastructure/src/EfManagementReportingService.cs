/*
 * Builds a store's management dashboard for one period from committed sales and returns, read
 * through the tenant-bound FoundationDbContext. DashboardAsync first checks the tenant and the
 * period. It then loads sales with their payments and returns with their settlement lines, and
 * works out totals, hourly points, top products and top categories in memory. Money values are
 * filled only for actors at manager role or above. SignedAmount gives return settlement lines
 * their sign in every money sum.
 */
using System.Collections.Generic;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfManagementReportingService : IManagementReportingService
{
 /// <summary>
 /// Scope checks only the tenant on this context; each query filters by store itself.
 /// </summary>
 private FoundationDbContext context;
 public EfManagementReportingService(FoundationDbContext db) { context = db; }
 /// <summary>
 /// Returns the KPI, 24 hourly points, up to ten products and up to ten categories. A tenant
 /// mismatch throws UnauthorizedAccessException before any query runs.
 /// </summary>
 public async Task<ManagementDashboardSnapshot> DashboardAsync(Guid tenantId, Guid storeId, ManagementPeriod period, ManagementActor actor, CancellationToken ct = default)
 {
  Scope(tenantId);
  period.Validate();
  // Money figures are shown to managers and above; everyone else sees counts and quantities only.
  bool financial = actor.Role >= PlatformRole.MANAGER;
  // The period is half-open, so an event at exactly UntilUtc belongs to the next period.
  var sales=await context.Sales.Where(x=>x.StoreId==storeId && x.Status==SaleStatus.COMMITTED && x.OccurredAt>=period.FromUtc && x.OccurredAt<period.UntilUtc).Select(x=>new {x.Id,x.OccurredAt,x.FinalPayableTotal,x.DrsTotal,x.Currency}).ToListAsync(ct);
  var saleIds=sales.Select(x=>x.Id).ToArray();
  // Payments are matched by sale id alone, so every payment of an included sale counts, whatever
  // its RecordedAt.
  var saleSettlements=await context.Payments.Where(x=>saleIds.Contains(x.SaleId)).Select(x=>new{x.Method,x.SettlementAmount,OccurredAt=x.RecordedAt}).ToListAsync(ct);
  var returns=await context.ReturnTransactions.Where(x=>x.StoreId==storeId && x.Status==ReturnTransactionStatus.COMMITTED && x.OccurredAt>=period.FromUtc && x.OccurredAt<period.UntilUtc).Select(x=>new{x.Id,x.OccurredAt,x.NewGoodsTotal,x.TotalReturnCredit,x.NewDrsTotal,x.ReturnDrsCredit}).ToListAsync(ct);
  var returnIds=returns.Select(x=>x.Id).ToArray();
  var returnSettlements=await context.ReturnSettlements.Where(x=>returnIds.Contains(x.ReturnTransactionId)).Select(x=>new{x.ReturnTransactionId,x.Direction,x.Method,x.Amount,OccurredAt=x.SettledAt}).ToListAsync(ct);
  // At most one settlement line per return is expected; a second one for the same return makes
  // ToDictionary throw.
  var returnSettlementById=returnSettlements.ToDictionary(x=>x.ReturnTransactionId);
  // FR-006 exact source-of-truth contract: payment-method totals consume immutable settlement-line money.
  // A historical one-way return written only into AA-263 RRS is still counted (no snapshot/ledger
  // currently ties it to a settlement line, so no overlap is created).
  decimal returnNetTotal = returns.Where(x => !returnSettlementById.ContainsKey(x.Id)).Sum(x => x.NewGoodsTotal - x.TotalReturnCredit) + returnSettlements.Sum(x => SignedAmount(x.Direction, x.Amount));
  // Example: sales paying 10000, plus an unsettled return with 3000 of new goods and 5000 of
  // credit, give 10000 - 2000 = 8000.
  decimal settlementBaseTotal = sales.Sum(x => x.FinalPayableTotal) + returnNetTotal;
  decimal cashTotal=saleSettlements.Where(x=>x.Method==PaymentMethod.CASH).Sum(x=>x.SettlementAmount)+returnSettlements.Where(x=>x.Method==PaymentMethod.CASH).Sum(x=>SignedAmount(x.Direction,x.Amount));
  decimal cardTotal=saleSettlements.Where(x=>x.Method==PaymentMethod.CARD).Sum(x=>x.SettlementAmount)+returnSettlements.Where(x=>x.Method==PaymentMethod.CARD).Sum(x=>SignedAmount(x.Direction,x.Amount));
  // Only negative nets of unsettled returns are taken, meaning money owed back to the customer.
  // With the example above this is -2000, which is then taken off the cash total. An unsettled
  // return where the customer pays extra adds nothing to cash or card.
  decimal unclassifiedRefund=returns.Where(x=>!returnSettlementById.ContainsKey(x.Id) && x.NewGoodsTotal-x.TotalReturnCredit<0m).Sum(x=>x.NewGoodsTotal-x.TotalReturnCredit);
  cashTotal+=unclassifiedRefund;
  var soldItemSales=await context.SaleLines.Where(x=>saleIds.Contains(x.SaleId)).Select(x=>new{x.ProductId,x.DisplaySnapshot,x.Quantity,x.MerchandisePayableTotal,x.DrsQuantity}).ToListAsync(ct);
  // Sold items count back only when they were returned to stock as resellable.
  var restocked=context.ReturnDispositionAllocations.Where(a=>a.StoreId==storeId && a.Disposition==InventoryDisposition.RESELLABLE).Select(a=>a.ReturnLineId);
  var soldItemReturns=await context.ReturnLines.Where(x=>returnIds.Contains(x.ReturnTransactionId) && x.OriginalSaleLineId!=null && restocked.Contains(x.Id)).Select(x=>new{x.OriginalSoldProductId,x.DisplaySnapshot,x.Quantity,x.MerchandiseCredit}).ToListAsync(ct);
  var newGoodsItems=await context.ExchangeNewLines.Where(x=>returnIds.Contains(x.ReturnTransactionId)).Select(x=>new{x.ProductId,x.DisplaySnapshot,x.Quantity,x.MerchandisePayable,x.DrsQuantity}).ToListAsync(ct);
  // Returned units subtract only when they were restocked as resellable, while exchange new goods
  // add back.
  decimal itemQuantity=soldItemSales.Sum(x=>x.Quantity)-soldItemReturns.Sum(x=>x.Quantity)+newGoodsItems.Sum(x=>x.Quantity);
  // Unlike the item quantity, this deposit quantity subtracts every line of the included returns,
  // whether restocked or not.
  decimal drs = soldItemSales.Sum(x=>x.DrsQuantity) - await context.ReturnLines.Where(x=>returnIds.Contains(x.ReturnTransactionId)).SumAsync(x=>x.DrsQuantity,ct) + newGoodsItems.Sum(x=>x.DrsQuantity);
  decimal drsAmount=sales.Sum(x=>x.DrsTotal)+returns.Sum(x=>x.NewDrsTotal-x.ReturnDrsCredit);
  // Each return contributes its signed settlement line when it has one, otherwise its new goods
  // minus its credit, matching the money basis of the settlement total.
  var events=sales.Select(x=>(x.OccurredAt,x.FinalPayableTotal)).Concat(returns.Select(x=>(x.OccurredAt,returnSettlementById.TryGetValue(x.Id,out var settlement)?SignedAmount(settlement.Direction,settlement.Amount):x.NewGoodsTotal-x.TotalReturnCredit))).ToArray();
  // Hours come from the Hour of each stored OccurredAt. Counts are always filled; sums are filled
  // only with financial access.
  var hours=Enumerable.Range(0,24).Select(h=>new ManagementHourlyPoint(h,financial?events.Where(x=>x.Item1.Hour==h).Sum(x=>x.Item2):null,events.Count(x=>x.Item1.Hour==h))).ToArray();
  var allProductPoints=soldItemSales.Select(x=>(x.ProductId,x.DisplaySnapshot,x.Quantity,x.MerchandisePayableTotal)).Concat(soldItemReturns.Select(x=>(x.OriginalSoldProductId,x.DisplaySnapshot,-x.Quantity,-x.MerchandiseCredit))).Concat(newGoodsItems.Select(x=>(x.ProductId,x.DisplaySnapshot,x.Quantity,x.MerchandisePayable)))
    .GroupBy(x=>x.Item1).Select(g=>new ManagementProductPoint(g.Key,g.Last().Item2,g.Sum(x=>x.Item3),financial?g.Sum(x=>x.Item4):null)).ToArray();
  // Ties on quantity are broken by display name, so the top ten come out in a fixed order.
  var productPoints=allProductPoints.OrderByDescending(x=>x.Quantity).ThenBy(x=>x.DisplayName).Take(10).ToArray();
  var productIds=allProductPoints.Select(x=>x.ProductId).ToArray();
  var assignments=await context.ProductCategoryAssignments.Where(x=>x.Status==RecordStatus.ACTIVE && x.IsPrimary && productIds.Contains(x.ProductId)).Select(x=>new{x.ProductId,x.CategoryId}).ToListAsync(ct);
  var categoryIds=assignments.Select(x=>x.CategoryId).Distinct().ToArray();
  var categoryNames=await context.Set<TenantCategory>().Where(x=>categoryIds.Contains(x.Id)).ToDictionaryAsync(x=>x.Id,x=>x.Name,ct);
  // A product with two active primary assignments would make ToDictionary throw.
  var assignmentByProduct=assignments.ToDictionary(x=>x.ProductId,x=>(Guid?)x.CategoryId);
  // Products with no active primary assignment, or whose category name is not found, fall under a
  // fixed label. Without financial access revenue is null and counts as 0 here.
  var categoryPoints=allProductPoints.GroupBy(x=>assignmentByProduct.GetValueOrDefault(x.ProductId)).Select(g=>new ManagementCategoryPoint(g.Key,g.Key.HasValue&&categoryNames.TryGetValue(g.Key.Value,out var n)?n:"NINCS BESOROLVA",g.Sum(x=>x.Quantity),g.Sum(x=>x.MerchandiseRevenue??0m))).OrderByDescending(x=>x.MerchandiseRevenue).Take(10).ToArray();
  // The currency comes from the first loaded sale; with no sales the KPI falls back to "HUF".
  string? currency=sales.Select(x=>x.Currency).FirstOrDefault();
  // Money figures are null without financial access; the refund cash of returns that have no
  // settlement line is reported apart as well.
  return new ManagementDashboardSnapshot(new ManagementKpi(financial?settlementBaseTotal:null,financial?cashTotal:null,financial?cardTotal:null,sales.Count+returns.Count,itemQuantity,financial?drsAmount:null,drs,currency??"HUF"),hours,productPoints,categoryPoints,financial,financial?unclassifiedRefund:null);
 }
 /// <summary>
 /// An empty tenant id is always refused, whatever the context holds.
 /// </summary>
 private void Scope(Guid tenantId){if(tenantId==Guid.Empty || context.TenantId!=tenantId) throw new UnauthorizedAccessException("Tenant scope mismatch.");}
 /// <summary>
 /// Example: CUSTOMER_PAYS with 500 gives +500; any other direction gives -500.
 /// </summary>
 internal static decimal SignedAmount(ReturnSettlementDirection d,decimal value)=>d==ReturnSettlementDirection.CUSTOMER_PAYS?value:-value;
}
