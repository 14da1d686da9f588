/*
 * Serves the device API for online sales and exchanges. SellAsync and ExchangeAsync turn a POS
 * submission into a server cart through CartAsync and have the checkout or return service price
 * it. They refuse it when that total differs from the one the POS expected, and otherwise commit
 * it under the submission's operation id. A repeated operation id is answered from the stored sale
 * or exchange (SoldAsync, ExchangedAsync) before any other work is done. The read routes list the
 * store's sales as rows (RowsAsync), show one sale with its lines, build or recover its receipt,
 * and page through exchanges the POS does not hold.
 */
using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Central;

/// <summary>
/// Online sale and exchange, transactions and their receipts (this file); the till's cash session
/// and the offline authority (MapSalesCash.cs). Checkout, cash and returns act for the operator
/// logged in on the device (Central.ActorAsync).
/// </summary>
public static partial class SalesRoutes
{
    /// <summary>005's PosSaleSubmission and its lines (a net10.0-windows type): the fields the host reads.</summary>
    sealed record SaleLine(string? Barcode, decimal Quantity, string? OpenItemType = null, string? OpenItemCategory = null,
        decimal? UnitPriceBrutto = null, decimal? DiscountPercent = null)
    {
        /// <summary>
        /// A line counts as an open item as soon as it names an open item type; CartAsync then
        /// never scans its barcode and PolicyAsync resolves it by category or type instead.
        /// </summary>
        public bool IsOpenItem => !string.IsNullOrWhiteSpace(OpenItemType);
    }

    /// <summary>
    /// OperationId is the key that makes a resubmission answer the committed sale or exchange.
    /// ExpectedFinalPayableTotal is the total the POS showed, and the server's own total must match
    /// it exactly.
    /// </summary>
    sealed record SaleSubmission(Guid OperationId, string PaymentMethod, decimal ExpectedFinalPayableTotal, IReadOnlyList<SaleLine> Lines);

    /// <summary>005's PosSaleCommitResult.</summary>
    sealed record SaleCommitResult(Guid SaleId, string SaleNumber, Guid ReceiptId, string ReceiptNumber, decimal FinalPayableTotal,
        string Currency, bool Replayed, int ShortageCount, bool PendingSync = false);

    /// <summary>
    /// Every route here and in MapCash hangs off the group that central.Devices builds, so paths
    /// are relative to it and each handler reads its tenant, store and terminal from Central.Scope.
    /// </summary>
    public static void MapSales(this WebApplication app, Central central)
    {
        var api = central.Devices(app);
        api.MapPost("pos/sales", (HttpContext http, SaleSubmission sale, CancellationToken ct) => SellAsync(central, Central.Scope(http), sale, ct));
        api.MapPost("pos/exchanges", (HttpContext http, SaleSubmission sale, CancellationToken ct) => ExchangeAsync(central, Central.Scope(http), sale, ct));
        // A request without KnownIds is treated as an empty list, so the first page starts from
        // the store's newest exchange.
        api.MapPost("pos/exchanges/history", (HttpContext http, PosExchangeHistoryRequest request, CancellationToken ct) =>
            ExchangeHistoryAsync(central, Central.Scope(http), request.KnownIds ?? [], ct));

        // Lists the whole store's sales, not just this terminal's, newest first. pageSize defaults
        // to 5000 and is clamped to 1..5000, so 0 gives one row and 10000 gives 5000.
        api.MapGet("pos/transactions", async (HttpContext http, int? pageSize, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            var sales = await db.Sales.AsNoTracking().Where(x => x.StoreId == scope.StoreId).OrderByDescending(x => x.OccurredAt)
                .Take(Math.Clamp(pageSize ?? 5000, 1, 5000)).ToListAsync(ct);
            return await RowsAsync(db, sales, ct);
        });
        api.MapGet("pos/transactions/{saleId:guid}", async (HttpContext http, Guid saleId, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // A sale of another store answers as not found rather than forbidden.
            var sale = await db.Sales.AsNoTracking().SingleOrDefaultAsync(x => x.Id == saleId && x.StoreId == scope.StoreId, ct)
                ?? throw new KeyNotFoundException();
            // Registered lines come first and generic lines after, each ordered by id. Concat
            // needs both anonymous types to have the same member names and types in the same
            // order, hence the casts to Guid?, string? and decimal?. A registered line's discount
            // adds its line, promotion and cart discounts; a generic line has only a cart discount
            // and no DRS.
            var lines = (await db.SaleLines.AsNoTracking().Where(x => x.SaleId == saleId).OrderBy(x => x.Id).ToListAsync(ct))
                .Select(x => new { LineId = x.Id, ProductId = (Guid?)x.ProductId, Display = x.DisplaySnapshot, Barcode = x.BarcodeValueSnapshot ?? "", x.Quantity,
                    UnitPrice = x.BaseUnitPriceBrutto, DiscountTotal = x.LineDiscountTotal + x.PromotionDiscountTotal + x.CartDiscountTotal, x.DrsTotal,
                    FinalTotal = x.FinalLineContribution, VatRate = x.TaxRateSnapshot, Origin = "REGISTERED_PRODUCT", OpenItemCategory = (string?)null })
                .Concat((await db.GenericSaleLines.AsNoTracking().Where(x => x.SaleId == saleId).OrderBy(x => x.Id).ToListAsync(ct))
                .Select(x => new { LineId = x.Id, ProductId = (Guid?)null, Display = x.DisplaySnapshot, Barcode = "", x.Quantity,
                    UnitPrice = x.BaseUnitPriceBrutto, DiscountTotal = x.CartDiscountTotal, DrsTotal = 0m, FinalTotal = x.FinalLineContribution,
                    VatRate = (decimal?)x.TaxRateSnapshot, Origin = "GENERIC_CATEGORY", OpenItemCategory = (string?)x.DisplaySnapshot }));
            // RowsAsync is reused for one sale so the header row matches the list route exactly.
            return new { Sale = (await RowsAsync(db, [sale], ct))[0], Lines = lines, sale.StoreId, sale.TerminalId, sale.OperatorReference };
        });
        api.MapGet("pos/transactions/{saleId:guid}/receipt", async (HttpContext http, Guid saleId, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            await using var db = central.Factory.Create(scope.TenantId);
            // SingleOrDefaultAsync yields null when the sale has no receipt in this store, which
            // becomes KeyNotFoundException.
            var receiptId = await db.Receipts.Where(x => x.SaleId == saleId && x.StoreId == scope.StoreId).Select(x => (Guid?)x.Id).SingleOrDefaultAsync(ct)
                ?? throw new KeyNotFoundException();
            // The document is built on each call from the stored receipt.
            return await new EfReceiptService(db, central.Clock, protection: central.ReceiptTokens).BuildDocumentAsync(scope.TenantId, receiptId, ct: ct);
        });
        // The sale's receipt, made now under the sale's own operation id when the sale has none yet.
        api.MapPost("pos/transactions/{saleId:guid}/receipt/recover", async (HttpContext http, Guid saleId, CancellationToken ct) =>
        {
            var scope = Central.Scope(http);
            // The operator is resolved before the context is opened, so a device with no logged-in
            // operator fails before any read.
            var actor = await central.ActorAsync(scope, ct);
            await using var db = central.Factory.Create(scope.TenantId);
            var sale = await db.Sales.AsNoTracking().SingleOrDefaultAsync(x => x.Id == saleId && x.StoreId == scope.StoreId, ct) ?? throw new KeyNotFoundException();
            var receipt = await new EfReceiptService(db, central.Clock, protection: central.ReceiptTokens)
                .CreateAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId, sale.Id, sale.OperationId, actor.Reference), ct);
            // Replayed reports the receipt service's IsReplay flag, and the shortage count is
            // recounted from the sale's recorded shortages.
            return new SaleCommitResult(sale.Id, sale.Reference, receipt.Receipt.Id, receipt.Receipt.ReceiptNumber, sale.FinalPayableTotal, sale.Currency,
                receipt.IsReplay, await db.InventoryShortages.CountAsync(x => x.SourceTransactionId == sale.Id, ct));
        });

        // The cash-session and offline authority routes share the same device group.
        MapCash(api, central);
    }

    /// <summary>
    /// Cart, prepare, finalize and receipt as the tests chain them; the sale, its receipt and its SALE
    /// change commit together. The sale takes the submission's operation id, so a repeat answers the
    /// sale already made.
    /// </summary>
    static async Task<SaleCommitResult> SellAsync(Central central, DeviceScope scope, SaleSubmission s, CancellationToken ct)
    {
        // One context serves the replay check, the cart, the commit and the final reread.
        await using var db = central.Factory.Create(scope.TenantId);
        // The replay check runs before validation and before the operator lookup, so a resubmitted
        // operation is answered from what is stored.
        if (await SoldAsync(db, scope, s.OperationId, ct) is { } replay) return replay;
        // A sale needs at least one line and only positive quantities; negative quantities are
        // accepted only by ExchangeAsync.
        if (s.Lines.Count == 0 || s.Lines.Any(x => x.Quantity <= 0)) throw new ArgumentException("POS_SALE_SUBMISSION_INVALID");
        var actor = await central.ActorAsync(scope, ct);
        // Parsing the payment method before the cart is built means an unknown method fails with
        // POS_PAYMENT_METHOD_INVALID before any cart rows are written.
        var method = Method(s.PaymentMethod);
        var cart = await CartAsync(db, scope, actor, s.Lines, ct);
        var checkout = new EfCheckoutService(db, central.Clock);
        // Prepare gets its own new operation id and the cart version that CartAsync left, so it
        // prices exactly the cart just built.
        var prepared = (await checkout.PrepareAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId, cart.Id, method, Guid.NewGuid(), cart.Version), ct)).Cart;
        // For example, a POS that expected 1990 while the server prices 2000 gets
        // POS_SALE_TOTAL_CHANGED, and nothing is finalized.
        if (prepared.FinalPayableTotal != s.ExpectedFinalPayableTotal) throw new InvalidOperationException("POS_SALE_TOTAL_CHANGED");
        bool replayed;
        await using (var tx = await db.Database.BeginTransactionAsync(ct))
        {
            // Finalize takes the submission's operation id, which is what lets SoldAsync find this
            // sale on a later repeat.
            var sold = await checkout.FinalizeAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId, cart.Id, method, prepared.FinalPayableTotal,
                prepared.Currency, s.OperationId, prepared.Version, actor.Reference), ct);
            // The assignment inside the condition records the finalize replay flag for the answer.
            // A replayed finalize adds no second receipt or SALE change.
            if (!(replayed = sold.Replayed))
            {
                var receipt = (await new EfReceiptService(db, central.Clock, protection: central.ReceiptTokens)
                    .CreateAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId, sold.Sale.Id, s.OperationId, actor.Reference), ct)).Receipt;
                // SingleAsync expects exactly one payment for the new sale and throws otherwise,
                // which aborts the uncommitted transaction.
                var payment = await db.Payments.Where(x => x.SaleId == sold.Sale.Id).Select(x => x.Id).SingleAsync(ct);
                // The SALE change is told whether the sale left inventory shortages and is tied to
                // this payment and receipt.
                db.Add(await EfCheckoutService.SaleChangeAsync(db, sold.Sale, payment, receipt.Id, sold.Shortages.Count > 0, null, central.Clock.UtcNow,
                    scope.DeviceId, ct: ct));
                // The receipt and the change must be saved before CommitAsync, or they would be
                // left out of the committed transaction.
                await db.SaveChangesAsync(ct);
            }
            await tx.CommitAsync(ct);
        }
        // The answer is reread from the committed rows through SoldAsync, whose Replayed is always
        // true, so it is overwritten with the finalize flag; the null-forgiving operator relies on
        // the sale existing after the commit.
        return (await SoldAsync(db, scope, s.OperationId, ct))! with { Replayed = replayed };
    }

    /// <summary>
    /// The operation id is looked up without a store filter, so an id already used by another store
    /// or terminal is refused with POS_SALE_SCOPE_MISMATCH rather than answered. SingleAsync
    /// requires the sale's receipt to exist. The result always reports Replayed as true and counts
    /// the shortages whose source is this sale.
    /// </summary>
    static async Task<SaleCommitResult?> SoldAsync(FoundationDbContext db, DeviceScope scope, Guid operationId, CancellationToken ct)
    {
        var sale = await db.Sales.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == operationId, ct);
        if (sale is null) return null;
        if (sale.StoreId != scope.StoreId || sale.TerminalId != scope.TerminalId) throw new UnauthorizedAccessException("POS_SALE_SCOPE_MISMATCH");
        var receipt = await db.Receipts.AsNoTracking().SingleAsync(x => x.SaleId == sale.Id, ct);
        return new(sale.Id, sale.Reference, receipt.Id, receipt.ReceiptNumber, sale.FinalPayableTotal, sale.Currency, true,
            await db.InventoryShortages.CountAsync(x => x.SourceTransactionId == sale.Id, ct));
    }

    /// <summary>
    /// Lines with a negative quantity come back without a receipt (EfReturnService.PrepareExchangeAsync:
    /// a registered product at its price, an open item as quick-sale credit); the others make the
    /// exchange cart. The exchange and its POS_EXCHANGE change commit together.
    /// </summary>
    static async Task<SaleCommitResult> ExchangeAsync(Central central, DeviceScope scope, SaleSubmission s, CancellationToken ct)
    {
        await using var db = central.Factory.Create(scope.TenantId);
        // The replay check runs before any validation, as in SellAsync.
        if (await ExchangedAsync(db, scope, s.OperationId, ct) is { } replay) return replay;
        // Unlike a sale, an exchange may carry negative lines and is not refused for having no
        // lines; only a zero quantity is invalid.
        if (s.Lines.Any(x => x.Quantity == 0)) throw new ArgumentException("POS_SALE_SUBMISSION_INVALID");
        var actor = await central.ActorAsync(scope, ct);
        var method = Method(s.PaymentMethod);
        // Only the positive lines become the cart of new goods; the negative lines are handled
        // below as returns.
        var cart = await CartAsync(db, scope, actor, s.Lines.Where(x => x.Quantity > 0), ct);
        // The operator is also the approver recorded on every no-receipt return item.
        var approver = new RecognitionActor(actor.Reference, actor.Role);
        var items = new List<PrepareNoReceiptReturnCommand>();
        // drsUnits holds the DRS units coming back per product, and quickSaleCredit holds the
        // credit for returned open items.
        var drsUnits = new Dictionary<Guid, decimal>();
        var quickSaleCredit = 0m;
        foreach (var line in s.Lines.Where(x => x.Quantity < 0))
        {
            var discount = line.DiscountPercent ?? 0m;
            // An open item is credited at its discounted unit price times the returned quantity; a
            // missing unit price counts as zero. For example, a line of -2 adds twice the
            // discounted price.
            if (line.IsOpenItem) { quickSaleCredit += HufPromotionPriceCalculator.Apply(line.UnitPriceBrutto ?? 0m, discount) * -line.Quantity; continue; }
            // The quantity is in units, as the sold lines (CartAsync) and the POS's cart count it.
            var product = await (from b in db.Barcodes where b.Value == line.Barcode && b.Status == RecordStatus.ACTIVE
                                 join p in db.Products on b.ProductId equals p.Id select p).SingleAsync(ct);
            // The product comes from the active barcode with the line's value, and SingleAsync
            // throws when no product or more than one matches. The negated quantity makes a line
            // of -3 return 3 units.
            var quantity = -line.Quantity;
            // Only a product whose DRS state is ON carries a fee, read from its DRS configuration;
            // all others get 0.
            var fee = product.DrsState == DrsState.ON
                ? await db.DrsConfigurations.Where(x => x.Id == product.DrsConfigurationId).Select(x => x.FeeAmount).SingleAsync(ct) : 0m;
            var price = HufPromotionPriceCalculator.Apply(product.BaseSellingPriceBrutto, discount);
            // PrepareExchangeAsync gives each item its product's DRS units: a product's lines at one price are one item,
            // and a DRS product cannot come back at two prices in one exchange.
            var same = items.FindIndex(x => x.ProductId == product.Id);
            if (same >= 0 && items[same].ApprovedReturnUnitValueBrutto == price) items[same] = items[same] with { Quantity = items[same].Quantity + quantity };
            else if (same >= 0 && fee > 0m) throw new ArgumentException("POS_SALE_SUBMISSION_INVALID");
            else items.Add(new(scope.TenantId, scope.StoreId, scope.TerminalId, product.Id, quantity, price, fee, null, method, ReturnReasonCode.OTHER, approver, line.Barcode));
            // An entry is created even for a product without a fee, where it adds 0. For a DRS
            // product with 6 units per merchandise unit and 2 returned, it adds 12.
            drsUnits[product.Id] = drsUnits.GetValueOrDefault(product.Id) + (fee == 0m ? 0m : product.DrsQuantityPerMerchandiseUnit * quantity);
        }
        var returns = new EfReturnService(db, central.Clock);
        // The return service prices the exchange from the new-goods cart, the open item credit,
        // the return items and their DRS units.
        var prepared = await returns.PrepareExchangeAsync(cart, approver, quickSaleCredit, method, items, drsUnits, ct);
        // The POS total is compared with the exchange's FinalDue exactly, as the sale compares its
        // payable total.
        if (prepared.FinalDue != s.ExpectedFinalPayableTotal) throw new InvalidOperationException("POS_SALE_TOTAL_CHANGED");
        // Each prepared line gets a disposition with its own quantity, a zero amount and the
        // operator, tied to its original product.
        var committed = await returns.CommitPosExchangeAsync(new(prepared, s.OperationId,
            prepared.Lines.Select(x => new ReturnDispositionDecision(null, x.Quantity, 0m, actor.Reference, null, x.OriginalProductId)).ToArray()),
            (exchange, document, _) =>
            {
                // The POS_EXCHANGE change carries the exchange and document ids, the document
                // reference, the amount due and the currency, and is stamped with the submission's
                // operation id and the exchange's own time.
                db.Add(new CentralSyncChange(scope.TenantId, "POS_EXCHANGE", exchange.Id, 1, JsonSerializer.Serialize(new { ExchangeId = exchange.Id,
                    DocumentId = document.Id, document.DocumentReference, exchange.FinalAmountDue, exchange.Currency }), central.Clock.UtcNow,
                    s.OperationId, scope.StoreId, scope.TerminalId, scope.DeviceId, exchange.OccurredAt));
                return Task.CompletedTask;
            }, ct);
        // The exchange fills the sale fields of the answer and its return document fills the
        // receipt fields, so the POS handles both answers alike.
        return new(committed.Transaction.Id, committed.Transaction.Reference, committed.Document.Id, committed.Document.DocumentReference,
            committed.Transaction.FinalAmountDue, committed.Transaction.Currency, committed.Replayed, committed.Shortages.Count);
    }

    /// <summary>
    /// Mirrors SoldAsync for exchanges: the operation id is looked up across the tenant, another
    /// till's id is refused, the return document must exist, and Replayed is always true.
    /// </summary>
    static async Task<SaleCommitResult?> ExchangedAsync(FoundationDbContext db, DeviceScope scope, Guid operationId, CancellationToken ct)
    {
        var exchange = await db.ReturnTransactions.AsNoTracking().SingleOrDefaultAsync(x => x.OperationId == operationId, ct);
        if (exchange is null) return null;
        if (exchange.StoreId != scope.StoreId || exchange.TerminalId != scope.TerminalId) throw new UnauthorizedAccessException("POS_SALE_SCOPE_MISMATCH");
        var document = await db.ReturnDocuments.AsNoTracking().SingleAsync(x => x.ReturnTransactionId == exchange.Id, ct);
        return new(exchange.Id, exchange.Reference, document.Id, document.DocumentReference, exchange.FinalAmountDue, exchange.Currency, true,
            await db.InventoryShortages.CountAsync(x => x.SourceTransactionId == exchange.Id, ct));
    }

    /// <summary>
    /// A cart of the sold lines: each barcode scanned once (EfCartService.ScanAsync adds its
    /// multiplier), then set to the line's quantity and given its line discount; each open item
    /// added through the generic sale policy of its category (EfGenericSaleService).
    /// </summary>
    static async Task<Cart> CartAsync(FoundationDbContext db, DeviceScope scope, (string Reference, PlatformRole Role) actor, IEnumerable<SaleLine> lines, CancellationToken ct)
    {
        var carts = new EfCartService(db);
        // Each submission gets a fresh cart with its own operation id, so no earlier cart is
        // reused.
        var cart = await carts.CreateAsync(new(scope.TenantId, scope.StoreId, scope.TerminalId, Guid.NewGuid(), actor.Reference), ct);
        foreach (var line in lines)
        {
            if (line.IsOpenItem)
            {
                // Open items skip scanning; their price comes from the line and a missing price is
                // passed as 0.
                var policy = await PolicyAsync(db, line, ct);
                cart = await new EfGenericSaleService(db).AddAsync(new(scope.TenantId, cart.Id, policy.CategoryId, line.UnitPriceBrutto ?? 0m, Guid.NewGuid(),
                    cart.Version, actor.Role, actor.Reference, line.Quantity), ct);
                continue;
            }
            // The scan's own operation id is what finds, through its cart mutation, the line that
            // this scan created or grew.
            var scan = Guid.NewGuid();
            cart = await carts.ScanAsync(new(scope.TenantId, cart.Id, line.Barcode ?? "", scan, cart.Version), ct);
            var lineId = await db.CartMutations.Where(x => x.CartId == cart.Id && x.OperationId == scan).Select(x => x.CartLineId!.Value).SingleAsync(ct);
            var scanned = await db.CartLines.AsNoTracking().SingleAsync(x => x.Id == lineId, ct);
            // Scanning added the barcode's multiplier, or 1 when none is set, so that amount is
            // taken off and the requested quantity is added. With multiplier 6 and a requested 4,
            // a new line goes 6 − 6 + 4 = 4; a line already holding 3 goes 9 − 6 + 4 = 7.
            var quantity = scanned.Quantity - (scanned.BarcodeMultiplier ?? 1m) + line.Quantity;
            // The quantity is changed only when it differs, which saves a mutation for a plain
            // single-unit scan.
            if (quantity != scanned.Quantity) cart = await carts.ChangeQuantityAsync(scope.TenantId, cart.Id, lineId, quantity, Guid.NewGuid(), cart.Version, ct);
            // Only a positive percent applies a line discount; null or zero leaves the line as
            // scanned.
            if (line.DiscountPercent is > 0m and var percent)
                cart = await carts.ApplyLineDiscountAsync(scope.TenantId, cart.Id, lineId, percent, Guid.NewGuid(), cart.Version, ct);
        }
        // Each cart call returns a new cart whose Version is passed to the next call, so the calls
        // must run in this order.
        return cart;
    }

    /// <summary>The one active, enabled generic sale policy whose category or receipt name the open item names.</summary>
    static async Task<GenericCategorySalePolicy> PolicyAsync(FoundationDbContext db, SaleLine line, CancellationToken ct)
    {
        // A non-blank category is preferred over the type. The null-forgiving operator relies on
        // the caller passing only open items, whose type is non-blank.
        var requested = (string.IsNullOrWhiteSpace(line.OpenItemCategory) ? line.OpenItemType : line.OpenItemCategory)!.Trim();
        // Matching happens in memory after the load, trimmed and case-insensitive, against both
        // the category name and the policy's receipt name.
        var policies = (await (from p in db.GenericCategorySalePolicies where p.Status == RecordStatus.ACTIVE && p.Enabled
                               join c in db.Categories on p.CategoryId equals c.Id select new { Policy = p, c.Name }).ToListAsync(ct))
            .Where(x => string.Equals(x.Name.Trim(), requested, StringComparison.OrdinalIgnoreCase)
                        || string.Equals(x.Policy.ReceiptName.Trim(), requested, StringComparison.OrdinalIgnoreCase)).ToList();
        // No match and more than one match both fail; a receipt name equal to another policy's
        // category name, for example, gives two matches.
        if (policies.Count != 1) throw new InvalidOperationException("OPEN_ITEM_POLICY_NOT_CONFIGURED");
        return policies[0].Policy;
    }

    static PaymentMethod Method(string method) => Central.Parse<PaymentMethod>(method, "POS_PAYMENT_METHOD_INVALID");

    /// <summary>005's PosTransactionRow for each sale, with its payment, receipt and line count.</summary>
    static async Task<object[]> RowsAsync(FoundationDbContext db, IReadOnlyList<Sale> sales, CancellationToken ct)
    {
        // Payments, receipts and line counts are each fetched once for all the sales, not per
        // sale.
        var ids = sales.Select(x => x.Id).ToList();
        // A sale with several payments shows the method of the first one the grouping yields.
        var methods = await db.Payments.AsNoTracking().Where(x => ids.Contains(x.SaleId)).GroupBy(x => x.SaleId).Select(x => new { x.Key, x.First().Method }).ToDictionaryAsync(x => x.Key, x => x.Method, ct);
        // ToDictionaryAsync throws if two receipts share a sale id.
        var receipts = await db.Receipts.AsNoTracking().Where(x => ids.Contains(x.SaleId)).ToDictionaryAsync(x => x.SaleId, x => x.ReceiptNumber, ct);
        // Registered and generic line ids are counted together per sale.
        var lines = (await db.SaleLines.AsNoTracking().Where(x => ids.Contains(x.SaleId)).Select(x => x.SaleId).ToListAsync(ct))
            .Concat(await db.GenericSaleLines.AsNoTracking().Where(x => ids.Contains(x.SaleId)).Select(x => x.SaleId).ToListAsync(ct))
            .CountBy(x => x).ToDictionary();
        // Rows keep the order of the sales passed in. A sale with no payment, receipt or lines
        // gets an empty method, an empty receipt number and a count of 0.
        return sales.Select(x => (object)new { SaleId = x.Id, SaleNumber = x.Reference, x.OccurredAt, Status = x.Status.ToString(),
            PaymentMethod = methods.TryGetValue(x.Id, out var m) ? m.ToString() : "", x.FinalPayableTotal, x.DrsTotal, x.Currency,
            LineCount = lines.GetValueOrDefault(x.Id), ReceiptNumber = receipts.GetValueOrDefault(x.Id) ?? "" }).ToArray();
    }

    /// <summary>The store's exchanges that the POS does not hold yet, newest first, as exchange receipts.</summary>
    static async Task<PosExchangeHistoryPage> ExchangeHistoryAsync(Central central, DeviceScope scope, Guid[] known, CancellationToken ct)
    {
        // Nine exchanges are read so that a ninth one reveals there is another page; only eight
        // are returned.
        const int page = 8;
        await using var db = central.Factory.Create(scope.TenantId);
        // Exchanges the POS lists as known are left out, and only the two exchange types are
        // included; other return transactions are excluded.
        var exchanges = await db.ReturnTransactions.AsNoTracking().Where(x => x.StoreId == scope.StoreId && !known.Contains(x.Id)
                && (x.Type == ReturnTransactionType.EXCHANGE_WITH_RECEIPT || x.Type == ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT))
            .OrderByDescending(x => x.OccurredAt).Take(page + 1).ToListAsync(ct);
        // Without a receipt configuration the header fields become empty strings and the footer
        // and contact stay null.
        var config = await db.ReceiptStoreConfigurations.AsNoTracking().SingleOrDefaultAsync(x => x.StoreId == scope.StoreId, ct);
        var terminals = await db.Terminals.AsNoTracking().Where(x => x.StoreId == scope.StoreId).ToDictionaryAsync(x => x.Id, x => x.Code, ct);
        var receipts = new List<PosExchangeReceipt>();
        foreach (var x in exchanges.Take(page))
        {
            var document = await db.ReturnDocuments.AsNoTracking().SingleAsync(d => d.ReturnTransactionId == x.Id, ct);
            // An exchange without a settlement shows an empty method.
            var settlement = await db.ReturnSettlements.AsNoTracking().Where(d => d.ReturnTransactionId == x.Id).Select(d => (PaymentMethod?)d.Method).SingleOrDefaultAsync(ct);
            var returned = await db.ReturnLines.AsNoTracking().Where(l => l.ReturnTransactionId == x.Id).OrderBy(l => l.Id).ToListAsync(ct);
            var sold = await db.ExchangeNewLines.AsNoTracking().Where(l => l.ReturnTransactionId == x.Id).OrderBy(l => l.Id).ToListAsync(ct);
            // Returned lines show a negative quantity and credit, with their unit value taken as
            // the original base value divided by the quantity. Then come the sold lines, then the
            // DRS rows of each, which are flagged true. For example, 2 returned at an original
            // value of 1000 show as −2 at 500.
            var lines = returned.Select(l => new PosExchangeReceiptLine(l.DisplaySnapshot, l.BarcodeSnapshot ?? "", -l.Quantity, l.OriginalBaseMerchandiseValue / l.Quantity, -l.MerchandiseCredit, false))
                .Concat(sold.Select(l => new PosExchangeReceiptLine(l.DisplaySnapshot, l.BarcodeSnapshot ?? "", l.Quantity, l.BaseUnitPriceBrutto, l.MerchandisePayable, false)))
                .Concat(returned.Where(l => l.DrsQuantity > 0).Select(l => new PosExchangeReceiptLine("DRS", "", -l.DrsQuantity, l.DrsFeeSnapshot, -l.DrsCredit, true)))
                .Concat(sold.Where(l => l.DrsQuantity > 0).Select(l => new PosExchangeReceiptLine("DRS", "", l.DrsQuantity, l.DrsFeeSnapshot, l.DrsTotal, true))).ToArray();
            // The time is shown in the store's time zone as recorded on the exchange. The net
            // merchandise is the new payable minus the return credit, so 3000 new against 1000
            // returned shows 2000, and the DRS net is worked out the same way.
            receipts.Add(new(x.Id, document.DocumentReference, terminals.GetValueOrDefault(x.TerminalId) ?? "",
                TimeZoneInfo.ConvertTime(x.OccurredAt, TimeZoneInfo.FindSystemTimeZoneById(x.StoreTimeZoneIdSnapshot)).DateTime, x.Actor, settlement?.ToString() ?? "",
                x.FinalAmountDue, x.NewMerchandisePayable - x.ReturnMerchandiseCredit, x.NewDrsTotal - x.ReturnDrsCredit, x.RoundingAdjustment,
                config?.LegalBusinessName ?? "", config?.StoreDisplayName ?? "", config?.Address ?? "", config?.TaxNumber ?? "", lines, config?.FooterText, config?.Contact));
        }
        // The first value is true when a ninth exchange was found, which tells the POS to ask
        // again with the ids it now holds.
        return new(exchanges.Count > page, receipts);
    }
}
