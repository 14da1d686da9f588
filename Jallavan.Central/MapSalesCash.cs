/*
 * Registers the till's cash-session routes and the two offline authority reads on the device route
 * group. Each cash route gets the device scope, the operator and a fresh database context from
 * Till, disposes that context itself, and hands the command to EfCashSessionService. Commands that
 * act on the current session first look it up through ActiveSessionAsync, and every command result
 * passes through ProjectAsync into the same Projection shape that the GET returns. The offline
 * reads gather the store, terminal, device, open cash session, receipt header, products and
 * generic policies as of the clock's current time.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// The till's cash session (EfCashSessionService, projected into 005's PosCashSessionProjection)
/// and the offline authority that the POS sells from while offline.
/// </summary>
public static partial class SalesRoutes
{
    sealed record CashOpen(decimal OpeningFloat, Guid OperationId);
    /// <summary>
    /// Type must parse to a CashMovementType, or the request fails with CASH_MOVEMENT_TYPE_INVALID.
    /// </summary>
    sealed record CashMovementRequest(string Type, decimal Amount, string? Reason, long ExpectedVersion, Guid OperationId);
    /// <summary>
    /// ExpectedVersion is passed to the service as the session version the POS last saw, and
    /// OperationId as the command's own id.
    /// </summary>
    sealed record CashCount(decimal CountedCash, string? VarianceReason, long ExpectedVersion, Guid OperationId);
    sealed record CashApproval(long ExpectedVersion, Guid OperationId);

    static void MapCash(RouteGroupBuilder api, Central central)
    {
        // The returned context belongs to the caller; each route wraps it in await using so it is
        // disposed after the answer is built.
        async Task<(DeviceScope Scope, CashActor Actor, FoundationDbContext Db)> Till(HttpContext http, CancellationToken ct)
        {
            var scope = Central.Scope(http);
            var (reference, role) = await central.ActorAsync(scope, ct);
            return (scope, new(reference, role), central.Factory.Create(scope.TenantId));
        }
        EfCashSessionService Cash(FoundationDbContext db) => new(db, central.Clock);
        // Commands other than open act on the till's active session, and they fail with
        // ACTIVE_CASH_SESSION_REQUIRED when there is none.
        async Task<Guid> ActiveSessionAsync(FoundationDbContext db, DeviceScope scope, CashActor actor, CancellationToken ct) =>
            (await Cash(db).ActiveAsync(scope.TenantId, scope.StoreId, scope.TerminalId, actor, ct))?.Session.Id
                ?? throw new InvalidOperationException("ACTIVE_CASH_SESSION_REQUIRED");
        // A command's session as the GET answers it while it is open (ActiveAsync decides what the
        // actor sees: a blind count hides the expected cash); a session the command closed, as the command left it.
        async Task<object> ProjectAsync(FoundationDbContext db, DeviceScope scope, CashActor actor, CashSessionCommandResult result, CancellationToken ct) =>
            result.Session.Status != CashSessionStatus.CLOSED && await Cash(db).ActiveAsync(scope.TenantId, scope.StoreId, scope.TerminalId, actor, ct) is { } active
                ? Projection(active.Session, active.Breakdown, active.Movements, active.FinancialVisible)
                : Projection(result.Session, result.Breakdown,
                    await db.CashMovements.AsNoTracking().Where(x => x.SessionId == result.Session.Id).OrderByDescending(x => x.OccurredAtUtc).Take(50).ToListAsync(ct),
                    await DefaultCashOperationalAuthorization.Instance.IsGrantedAsync(scope.TenantId, scope.StoreId, "FINANCIAL_VIEW", actor, ct));

        // No open session: 204, which the POS reads as none.
        api.MapGet("pos/cash-session", async (HttpContext http, CancellationToken ct) =>
        {
            var (scope, actor, db) = await Till(http, ct);
            // The active session is projected with the breakdown, movements and visibility flag
            // that ActiveAsync chose for this operator.
            await using (db)
                return await Cash(db).ActiveAsync(scope.TenantId, scope.StoreId, scope.TerminalId, actor, ct) is { } active
                    ? Results.Ok(Projection(active.Session, active.Breakdown, active.Movements, active.FinancialVisible)) : Results.NoContent();
        });
        // A second open on the till is a conflict, which the POS answers by reading the active session.
        api.MapPost("pos/cash-session", async (HttpContext http, CashOpen r, CancellationToken ct) =>
        {
            var (scope, actor, db) = await Till(http, ct);
            await using (db)
                try
                {
                    // The session is opened in the tenant's currency; SingleAsync throws if the
                    // tenant row is missing.
                    var currency = await db.Tenants.Where(x => x.Id == scope.TenantId).Select(x => x.Currency).SingleAsync(ct);
                    // The 409 is returned only for CASH_SESSION_ALREADY_ACTIVE; any other failure
                    // propagates.
                    return Results.Ok(await ProjectAsync(db, scope, actor, await Cash(db).OpenAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId,
                        r.OpeningFloat, currency, r.OperationId, actor), ct), ct));
                }
                catch (InvalidOperationException e) when (e.Message == "CASH_SESSION_ALREADY_ACTIVE") { return Results.Json(new { code = e.Message }, statusCode: 409); }
        });
        api.MapPost("pos/cash-session/movements", async (HttpContext http, CashMovementRequest r, CancellationToken ct) =>
        {
            var (scope, actor, db) = await Till(http, ct);
            // A missing reason is sent as an empty string. While the session stays open, the
            // answer is reread through ActiveAsync; once it is closed, the answer shows its newest
            // 50 movements and a FINANCIAL_VIEW check.
            await using (db)
                return await ProjectAsync(db, scope, actor, await Cash(db).PostMovementAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId,
                    await ActiveSessionAsync(db, scope, actor, ct), Central.Parse<CashMovementType>(r.Type, "CASH_MOVEMENT_TYPE_INVALID"), r.Amount, r.Reason ?? "", r.OperationId, actor, r.ExpectedVersion), ct), ct);
        });
        api.MapPost("pos/cash-session/count", async (HttpContext http, CashCount r, CancellationToken ct) =>
        {
            var (scope, actor, db) = await Till(http, ct);
            // The count goes to the active session, and ProjectAsync then answers with the session
            // as it stands after the count.
            await using (db)
                return await ProjectAsync(db, scope, actor, await Cash(db).ConfirmCountAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId,
                    await ActiveSessionAsync(db, scope, actor, ct), r.CountedCash, r.VarianceReason!, r.OperationId, actor, r.ExpectedVersion), ct), ct);
        });
        api.MapPost("pos/cash-session/approve", async (HttpContext http, CashApproval r, CancellationToken ct) =>
        {
            var (scope, actor, db) = await Till(http, ct);
            // The variance approval is checked against ExpectedVersion by the service, and the
            // answer is the session as ProjectAsync reads it.
            await using (db)
                return await ProjectAsync(db, scope, actor, await Cash(db).ApproveVarianceAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId,
                    await ActiveSessionAsync(db, scope, actor, ct), r.OperationId, actor, r.ExpectedVersion), ct), ct);
        });
        // The till's sessions, newest first, each read in full (EfCashSessionService.GetAsync).
        api.MapGet("pos/cash-sessions", async (HttpContext http, int? pageSize, CancellationToken ct) =>
        {
            var (scope, actor, db) = await Till(http, ct);
            await using (db)
            {
                var cash = Cash(db);
                var projections = new List<object>();
                // The list starts at offset 0 with 30 sessions unless pageSize says otherwise.
                // Each session is then reread with GetAsync, so a page of 30 means 30 further
                // reads.
                foreach (var session in await cash.HistoryAsync(scope.TenantId, scope.StoreId, scope.TerminalId, 0, pageSize ?? 30, actor, ct))
                {
                    var full = await cash.GetAsync(scope.TenantId, scope.StoreId, scope.TerminalId, session.Id, actor, ct);
                    projections.Add(Projection(full.Session, full.Breakdown, full.Movements, full.FinancialVisible));
                }
                return projections;
            }
        });

        api.MapGet("pos/offline-authority", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // Unlike the cash routes, the offline reads do not resolve an operator; they need only
            // the device scope.
            return await OfflineAuthorityAsync(db, scope, central.Clock.UtcNow, ct);
        });
        api.MapGet("pos/offline-generic-authority", async (HttpContext http, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // Only the generic sale policies, the same list that the full offline authority
            // embeds.
            return await GenericPoliciesAsync(db, central.Clock.UtcNow, ct);
        });
    }

    /// <summary>005's PosCashSessionProjection with its PosCashMovementProjection rows.</summary>
    static object Projection(CashSession s, CashExpectedBreakdown b, IEnumerable<CashMovement> movements, bool visible) => new
    {
        s.Id, s.Reference, Status = s.Status.ToString(), s.Version, b.OpeningFloat, b.CashSales, b.CashIn, b.CashOut, b.ExpectedCash,
        s.CountedCash, s.Variance, s.Currency, s.OpenedAtUtc, s.ClosedAtUtc, FinancialVisible = visible,
        Movements = movements.Select(m => new { m.Id, Type = m.Type.ToString(), m.Amount, m.Reason, m.OccurredAtUtc })
    };

    /// <summary>
    /// 005's PosOfflineAuthorityProjection: whether the store, terminal, device and the till's cash
    /// session may sell, each active product by its unit barcode with its price, tax rate, DRS fee
    /// and the store's stock (with the balance version that SALE changes carry), the receipt header,
    /// and the generic sale policies.
    /// </summary>
    static async Task<object> OfflineAuthorityAsync(FoundationDbContext db, DeviceScope scope, DateTimeOffset now, CancellationToken ct)
    {
        // The store, terminal and device must all exist; SingleAsync throws for any of them that
        // is missing.
        var store = await db.Stores.AsNoTracking().SingleAsync(x => x.Id == scope.StoreId, ct);
        var terminal = await db.Terminals.AsNoTracking().SingleAsync(x => x.Id == scope.TerminalId, ct);
        var device = await db.Devices.AsNoTracking().Where(x => x.Id == scope.DeviceId).Select(x => x.Status).SingleAsync(ct);
        // At most one session that is not CLOSED is expected per till; SingleOrDefaultAsync throws
        // if there are two.
        var session = await db.CashSessions.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == scope.StoreId && x.TerminalId == scope.TerminalId
            && x.Status != CashSessionStatus.CLOSED, ct);
        // The offline receipt header is required, unlike the exchange history, which falls back to
        // empty fields.
        var config = await db.ReceiptStoreConfigurations.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == scope.StoreId, ct)
            ?? throw new InvalidOperationException("RECEIPT_SETTINGS_NOT_FOUND");
        // A product is included only if it has an active barcode with multiplier 1, preferring a
        // UNIT barcode and then the lowest id. Its tax rate is the current rate with the latest
        // ValidFrom among those in force now.
        var products = await (from p in db.Products.AsNoTracking()
                              where p.Status == ProductStatus.ACTIVE
                              let barcode = db.Barcodes.Where(b => b.ProductId == p.Id && b.Status == RecordStatus.ACTIVE && b.Multiplier == 1m)
                                  .OrderBy(b => b.Type == BarcodeType.UNIT ? 0 : 1).ThenBy(b => b.Id).Select(b => b.Value).FirstOrDefault()
                              where barcode != null
                              select new
                              {
                                  // A product with no stock balance in this store gets a quantity
                                  // and a version of 0 in the projection below.
                                  Product = p, Barcode = barcode,
                                  Quantity = db.InventoryBalances.Where(x => x.StoreId == scope.StoreId && x.ProductId == p.Id).Select(x => (decimal?)x.Quantity).FirstOrDefault(),
                                  Version = db.InventoryBalances.Where(x => x.StoreId == scope.StoreId && x.ProductId == p.Id).Select(x => (long?)x.Version).FirstOrDefault(),
                                  Rate = CurrentTaxRates(db, now).Where(x => x.TaxClassId == p.TaxClassId).Select(x => (decimal?)x.Rate).FirstOrDefault(),
                                  Fee = db.DrsConfigurations.Where(x => x.Id == p.DrsConfigurationId).Select(x => (decimal?)x.FeeAmount).FirstOrDefault()
                              }).ToListAsync(ct);
        // The receipt header's local time is the current time converted to the store's time zone.
        var zone = TimeZoneInfo.FindSystemTimeZoneById(store.Timezone);
        // With no open session the snapshot carries Guid.Empty. A session that is not CLOSED but
        // not OPEN passes its id with a false open flag.
        return new
        {
            Authority = new OfflineAuthoritySnapshot(scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId, session?.Id ?? Guid.Empty,
                session?.Status == CashSessionStatus.OPEN, store.Status == RecordStatus.ACTIVE, terminal.Status == RecordStatus.ACTIVE, device == DeviceStatus.ACTIVE, now),
            Products = products.Select(x =>
            {
                // The DRS fee, the units per merchandise unit and the configuration id are filled
                // in only when the product's DRS state is ON.
                var drs = x.Product.DrsState == DrsState.ON;
                return new OfflineProductProjection(scope.TenantId, scope.StoreId, x.Product.Id, x.Product.Version,
                    ProductDisplayNameFormatter.Format(x.Product.Name, x.Product.Amount, x.Product.Unit, drs), x.Barcode, x.Product.BaseSellingPriceBrutto,
                    x.Product.TaxClassId, x.Rate, drs ? x.Fee ?? 0m : 0m, drs ? x.Product.DrsQuantityPerMerchandiseUnit : 0m, x.Quantity ?? 0m, x.Version ?? 0,
                    true, now, drs ? x.Product.DrsConfigurationId : null);
            }).ToArray(),
            Receipt = new OfflineReceiptSnapshot(config.StoreCode, config.LegalBusinessName, config.StoreDisplayName, config.Address, config.TaxNumber,
                config.Locale, store.Timezone, TimeZoneInfo.ConvertTime(now, zone).DateTime, terminal.Code, terminal.Name, config.CompanyRegistration, config.Contact),
            GenericPolicies = await GenericPoliciesAsync(db, now, ct)
        };
    }

    /// <summary>The tax rates in force at <paramref name="now"/>, the latest first; a query narrowed to a tax class where it is used.</summary>
    internal static IQueryable<TaxRate> CurrentTaxRates(FoundationDbContext db, DateTimeOffset now) =>
        db.TaxRates.Where(x => x.ValidFrom <= now && (x.ValidUntil == null || x.ValidUntil > now)).OrderByDescending(x => x.ValidFrom);

    /// <summary>The tenant's active generic sale policies (the ones EfGenericSaleService sells under) with their current tax rate.</summary>
    static async Task<OfflineGenericSalePolicyProjection[]> GenericPoliciesAsync(FoundationDbContext db, DateTimeOffset now, CancellationToken ct) =>
        (await (from p in db.GenericCategorySalePolicies.AsNoTracking() where p.Status == RecordStatus.ACTIVE
                join c in db.Categories on p.CategoryId equals c.Id
                select new
                {
                    // Policies are filtered by status only, so disabled ones are included with
                    // their Enabled flag; a policy whose tax class has no rate in force gets 0.
                    Policy = p, Category = c.Name,
                    Rate = CurrentTaxRates(db, now).Where(x => x.TaxClassId == p.TaxClassId).Select(x => (decimal?)x.Rate).FirstOrDefault()
                }).ToListAsync(ct))
        .Select(x => new OfflineGenericSalePolicyProjection(x.Policy.Id, x.Policy.CategoryId, x.Category, x.Policy.ReceiptName, x.Policy.TaxClassId,
            x.Rate ?? 0m, x.Policy.AgeRestricted, x.Policy.Version, x.Policy.Enabled)).ToArray();
}
