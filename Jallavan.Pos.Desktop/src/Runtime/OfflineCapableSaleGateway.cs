using System.Text.Json;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Pos.Desktop.Runtime;

/// <summary>
/// Decorates the online POS sale gateway with durable local cash-sale authority.
/// Cash sales are accepted from signed queue authority and never fall back to a
/// direct server transaction while the POS is offline.
/// </summary>
public sealed partial class OfflineCapableSaleGateway(
    IPosSaleGateway online,
    IOfflineBusinessStore store,
    OfflineQueueWorker worker,
    PosOfflineAuthorityProjection authority,
    TesterLocalOperationalStore? localProducts = null) : IPosSaleGateway, ILocalPosSaleReadGateway
{
    public async Task<PosSaleCommitResult> CommitAsync(PosSaleSubmission sale, CancellationToken ct = default)
    {
        // Cash and card compare without regard to case, but transfer must match "TRANSFER"
        // exactly. Any other method goes to the online gateway.
        if (string.Equals(sale.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase)
            || string.Equals(sale.PaymentMethod, "CARD", StringComparison.OrdinalIgnoreCase)
            || sale.PaymentMethod == "TRANSFER")
        {
            var local = await CommitLocalAsync(sale, ct);
            // The queue flush is started without awaiting it. The sale result returns before any
            // server contact, and flush failures are swallowed inside.
            FlushInBackground();
            return local;
        }

        return await online.CommitAsync(sale, ct);
    }

    public async Task<PosSaleCommitResult> CommitLocalAsync(PosSaleSubmission sale, CancellationToken ct)
    {
        // A lost acknowledgement becomes ambiguous after disconnect; replaying
        // the stable operation must return the original immutable receipt.
        if (store is SqliteOfflineBusinessStore sqlite) {
            // The lookup is by operation id, so a resubmission after a lost acknowledgement finds
            // the first commit instead of creating a second sale.
            var existing = await sqlite.ReadCashSaleByOperationAsync(sale.OperationId, ct);
            if (existing is not null) {
                // A stored sale with this operation id that belongs to another tenant, store,
                // terminal or device is never returned as a replay.
                if (existing.TenantId != authority.Authority.TenantId
                    || existing.StoreId != authority.Authority.StoreId
                    || existing.TerminalId != authority.Authority.TerminalId
                    || existing.DeviceId != authority.Authority.DeviceId) {
                    throw new InvalidOperationException("OFFLINE_PROJECTION_SCOPE_MISMATCH");
                }
                // A replay must describe the same sale as the stored one. The stored invoice
                // intent carries the stored sale id as SourceSaleId, so the incoming intent is
                // given that id before both are serialized and compared as JSON.
                if (existing.InvoiceOperationId != sale.InvoiceOperationId
                    || existing.TransferDueOn != sale.TransferDueOn
                    || existing.PaymentMethod != sale.PaymentMethod.ToUpperInvariant()
                    || existing.FinalPayableTotal != sale.ExpectedFinalPayableTotal
                    || existing.Lines.Count != sale.Lines.Count
                    || JsonSerializer.Serialize(existing.InvoiceIntent)
                        != JsonSerializer.Serialize(sale.InvoiceIntent is null
                            ? null : sale.InvoiceIntent with { SourceSaleId = existing.SaleId })) {
                    throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                }
                // Lines are compared by position, so the same items resubmitted in a different
                // order are a mismatch, not a replay.
                for (var index = 0; index < existing.Lines.Count; index++) {
                    var a = existing.Lines[index]; var b = sale.Lines[index];
                    if (a.Quantity != b.Quantity || a.IsOpenItem != b.IsOpenItem) {
                        throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                    }
                    if (!a.IsOpenItem && a.Barcode != b.Barcode) {
                        throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                    }
                    if ((a.DiscountPercent ?? 0) != (b.DiscountPercent ?? 0)) {
                        throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                    }
                    // Open items have no barcode, so their identity is the entered gross price
                    // plus a category. The category may match either the stored generic category
                    // or the display name, which holds the receipt name.
                    if (a.IsOpenItem) {
                        if (a.BaseUnitPriceBrutto != b.UnitPriceBrutto
                            || (!SameCategory(a.GenericCategory ?? "", b.OpenItemCategory ?? b.OpenItemType)
                                && !SameCategory(a.DisplayName, b.OpenItemCategory ?? b.OpenItemType))) {
                            throw new InvalidOperationException("IDEMPOTENCY_KEY_REUSE_MISMATCH");
                        }
                    }
                }
                // The replay returns the stored totals and currency rather than recomputing them,
                // so later price or policy changes cannot alter a receipt that was already issued.
                return new PosSaleCommitResult(existing.SaleId, existing.SaleNumber, existing.ReceiptId,
                    existing.ReceiptNumber, existing.FinalPayableTotal, existing.Currency, true, 0, true);
            }
        }
        // Validation and pricing run before any write. A rejected sale throws here and leaves the
        // store untouched.
        var (contract, products) = await PrepareContractAsync(sale, ct);
        // A paying cash sale needs no printer, device, or server reachability.
        // Persist the immutable offline record first; confirmation follows.
        var finalPayable = contract.FinalPayableTotal;
        if (store is SqliteOfflineBusinessStore transactional)
        {
            // The SQLite store receives the products together with the sale, so the authority
            // refresh and the sale record are committed by one call.
            var result = await transactional.CommitCashSaleAsync(contract, products, ct);
            return new PosSaleCommitResult(result.SaleId, result.SaleNumber, result.ReceiptId, result.ReceiptNumber,
                finalPayable, "HUF", result.Replayed, 0, true);
        }

        // Compatibility path for tests and non-durable adapters. It persists the
        // immutable offline record first, then best-effort authority refresh.
        foreach (var product in products) await store.RefreshProductSaleAuthorityAsync(product, ct);
        // On this path each product refresh is a separate call made before the sale write. If the
        // sale write fails, the refreshes have already been stored.
        var committed = await store.CommitCashSaleAsync(contract, ct);
        return new PosSaleCommitResult(committed.SaleId, committed.SaleNumber, committed.ReceiptId,
            committed.ReceiptNumber, finalPayable, "HUF", committed.Replayed, 0, true);
    }

    /// <summary>
    /// Resolves the renderer or provider source from durable cached authority
    /// only. A read-only preview must never trigger product authority refresh and
    /// must remain usable while the POS is offline.
    /// </summary>
    public Task<InvoicePreviewSource> PrepareTrialInvoiceAsync(PosSaleSubmission sale, CancellationToken ct)
        => PrepareTrialInvoiceReadOnlyAsync(sale, authority, localProducts, ct);

    public static async Task<InvoicePreviewSource> PrepareTrialInvoiceReadOnlyAsync(
        PosSaleSubmission sale, PosOfflineAuthorityProjection authority, TesterLocalOperationalStore? localProducts,
        CancellationToken ct)
    {
        // A transfer remains SERVER_ONLY and never receives an artificial
        // zero-amount local invoice Payment. The preview is an explicit
        // non-payment testing source; the normal complete command is separate.
        var previewSale = sale.PaymentMethod == "TRANSFER"
            ? sale with { PaymentMethod = "CARD" } : sale;
        var (contract, _) = await PrepareContractAsync(previewSale, authority, (barcode, cached, token) =>
            ReadProductAsync(barcode, cached, authority, localProducts, token), ct);
        // Guid.Empty fills the last scope slot. The preview is not tied to a persisted operation.
        var scope = new DeviceScope(contract.TenantId, contract.StoreId, contract.TerminalId, contract.DeviceId, Guid.Empty);
        var request = new InvoiceTestRequest(sale.OperationId, Guid.NewGuid(), 1, "PAYMENT",
            previewSale.PaymentMethod, contract.SaleId);
        return PaymentInvoiceSource.FromAcceptedPackage(contract, scope, request) with
        {
            Payment = sale.PaymentMethod, SaleId = sale.OperationId,
            Reference = "VT-" + sale.OperationId.ToString("N")[..8],
        };
    }

    private Task<(OfflineCashSaleContract Contract, List<OfflineProductProjection> Products)>
        PrepareContractAsync(PosSaleSubmission sale, CancellationToken ct)
        => PrepareContractAsync(sale, authority, (barcode, cached, token) =>
            ReadProductAsync(barcode, cached, authority, localProducts, token), ct);

    private static async Task<(OfflineCashSaleContract Contract, List<OfflineProductProjection> Products)>
        PrepareContractAsync(PosSaleSubmission sale, PosOfflineAuthorityProjection authority,
            Func<string, IReadOnlyDictionary<string, OfflineProductProjection>, CancellationToken, Task<OfflineProductProjection?>> readProduct,
            CancellationToken ct)
    {
        var negativeLine = sale.Lines.Any(x => x.Quantity < 0);
        // All of these input errors use the same code as a total mismatch. There must be 1 to 200
        // lines, no zero quantity and a non-negative expected total. Negative quantities are
        // allowed and mark the sale as negative.
        if (sale.ExpectedFinalPayableTotal < 0 || sale.Lines.Count is 0 or > 200
            || sale.Lines.Any(x => x.Quantity == 0))
        {
            throw new InvalidOperationException("OFFLINE_SALE_TOTAL_CHANGED");
        }
        // Local sales never ask the server for a live product card. Startup/manual
        // sync validates that snapshot before first paint; this map is O(1) at checkout.
        var cached = authority.Products.Where(x => x.Active && x.Barcode is not null)
            .ToDictionary(x => x.Barcode!, StringComparer.Ordinal);
        var lines = new List<OfflineSaleLineContract>();
        var usedProducts = new List<OfflineProductProjection>();
        // Close-scan enters a known barcode on the normal product path. Only an
        // unknown code is accepted as an identified generic item.
        foreach (var line in sale.Lines)
        {
            // Line discounts are limited to 0–50 percent. A null discount counts as 0.
            if (line.DiscountPercent is < 0 or > 50) throw new InvalidOperationException("OFFLINE_SALE_TOTAL_CHANGED");
            if (line.IsOpenItem)
            {
                // This payload is exactly the authenticated device's current
                // policy (or its immutable previous version). It never invents
                // a category: an unknown/stale category is rejected.
                var requested = string.IsNullOrWhiteSpace(line.OpenItemCategory)
                    ? line.OpenItemType : line.OpenItemCategory;
                // SingleOrDefault throws if two active policies match the requested name. A
                // category must therefore resolve to exactly one active policy.
                var policy = (authority.GenericPolicies ?? [])
                    .SingleOrDefault(x => x.Active && (SameCategory(x.CategoryName, requested)
                        || SameCategory(x.ReceiptName, requested)))
                    ?? throw new InvalidOperationException("OFFLINE_GENERIC_POLICY_AUTHORITY_MISSING");
                // The age-restriction flag from the client must equal the policy's flag. A
                // mismatch means the client's policy copy is out of date.
                if (policy.AgeRestricted != line.AgeRestricted)
                    throw new InvalidOperationException("OFFLINE_GENERIC_POLICY_AUTHORITY_STALE");
                // A null, zero or negative open-item price is rejected, so Value below is never
                // null.
                if (line.UnitPriceBrutto is not > 0) throw new InvalidOperationException("OFFLINE_GENERIC_PRICE_INVALID");
                var baseUnitPrice = line.UnitPriceBrutto!.Value;
                // Gross HUF percentages are floored (`0.80 => 0`, `1.25 => 1`),
                // matching the server's HUF-safe gross discount rule.
                var openFinalUnit = HufPromotionPriceCalculator.Apply(baseUnitPrice, line.DiscountPercent ?? 0);
                // The immutable line's discount amount is the gross delta for
                // every merchandise unit. Using only the first increment would
                // make renderers, duplicate views, audit and receipt templates
                // imply that the complete occurrence was discounted.
                var openReduction = (baseUnitPrice - openFinalUnit) * line.Quantity;
                lines.Add(new OfflineSaleLineContract(
                    Guid.CreateVersion7(), Guid.Empty, policy.ReceiptName, null, line.Quantity, baseUnitPrice,
                    openFinalUnit, openFinalUnit * line.Quantity, policy.TaxClassId, policy.TaxRate,
                    0m, 0m, 1, false, policy.ReceiptName, 1m, "pcs", null,
                    null, null, openReduction, 0m, 0m, openReduction == 0m ? "NONE" : "LINE",
                    openReduction == 0m ? null : line.DiscountPercent, null, null, null,
                    Guid.CreateVersion7(), Guid.CreateVersion7(),
                    Guid.CreateVersion7(), true, policy.PolicyId, policy.CategoryId, policy.CategoryName,
                    policy.AgeRestricted, policy.Version));
                continue;
            }
            if (string.IsNullOrEmpty(line.Barcode)) throw new InvalidOperationException("OFFLINE_PRODUCT_AUTHORITY_MISSING");
            var product = await readProduct(line.Barcode, cached, ct)
                ?? throw new InvalidOperationException("OFFLINE_PRODUCT_AUTHORITY_MISSING");
            usedProducts.Add(product);
            // The product is recorded as used before the readiness check, but a failure throws, so
            // no partial contract is returned.
            if (OfflineSalePreconditions.ProductReadinessError(product) is { } readiness) throw new InvalidOperationException(readiness);
            // Use the gross UI price. The shared calculator applies HU-HUF
            // `0.80 => 0` and `1.25 => 1` floor semantics.
            var finalUnit = HufPromotionPriceCalculator.Apply(product.SellingPriceBrutto, line.DiscountPercent ?? 0);
            // Keep line-discount churn signed as well as merchandise-negative
            // returns in the offline total must be byte-identical to authority.
            var reduction = (product.SellingPriceBrutto - finalUnit) * line.Quantity;
            lines.Add(new OfflineSaleLineContract(Guid.CreateVersion7(), product.ProductId,
                product.DisplayName, line.Barcode, line.Quantity, product.SellingPriceBrutto, finalUnit,
                finalUnit * line.Quantity, product.TaxClassId, product.TaxRate, product.DrsFee,
                product.DrsQuantityPerUnit * line.Quantity, product.ProductVersion, false,
                product.DisplayName, 1m, "pcs", "UNIT", 1m, product.DrsConfigurationId,
                reduction, 0m, 0m, reduction == 0m ? "NONE" : "LINE",
                reduction == 0m ? null : line.DiscountPercent, null, null, null,
                Guid.CreateVersion7(), Guid.CreateVersion7(),
                Guid.CreateVersion7(), false, null, null, null,
                line.AgeRestricted, null));
        }

        // A sale counts as negative if any quantity or any base price is below zero.
        var negative = negativeLine || lines.Any(x => x.BaseUnitPriceBrutto is < 0);
        var merchandiseBrutto = lines.Sum(x => x.BaseUnitPriceBrutto * x.Quantity);
        var merchandise = lines.Sum(x => x.MerchandiseTotal);
        // The DRS deposit is outside the merchandise total and is never discounted.
        var drsTotal = lines.Sum(x => x.DrsFee * x.DrsQuantity);
        var payable = merchandise + drsTotal;
        if (payable < 0) throw new InvalidOperationException("OFFLINE_SALE_TOTAL_CHANGED");
        // Only cash payments are rounded. Card and transfer totals must match the unrounded
        // payable exactly.
        var final = string.Equals(sale.PaymentMethod, "CASH", StringComparison.OrdinalIgnoreCase)
            ? PaymentRoundingCalculator.Apply(payable, 5m, 0).PayableTotal : payable;
        // The client's expected total must equal the recomputed one. Any drift in price, discount
        // or rounding rejects the sale rather than charging a different amount.
        if (payable < 0 || final != sale.ExpectedFinalPayableTotal) throw new InvalidOperationException("OFFLINE_SALE_TOTAL_CHANGED");
        var closedAt = DateTimeOffset.UtcNow;
        var contract = new OfflineCashSaleContract(1,
            authority.Authority.TenantId, authority.Authority.StoreId, authority.Authority.TerminalId,
            authority.Authority.DeviceId, authority.Authority.CashSessionId, Guid.CreateVersion7(),
            Guid.CreateVersion7(), Guid.CreateVersion7(), sale.OperationId, string.Empty, string.Empty,
            "HUF", sale.OperatorReference ?? (PosReleaseIdentity.Current.IsTester ? "TESTER" : "Pénztáros"),
            closedAt, merchandiseBrutto, merchandiseBrutto - merchandise, merchandise, drsTotal,
            final - payable, final, lines, Guid.CreateVersion7(),
            authority.Receipt with { LocalOccurrence = DateTime.Now }, sale.PaymentMethod.ToUpperInvariant(),
            negative)
        {
            // The renderer payload is frozen here, before the operation reaches
            // Queued/Problem. The provider source is deliberately not embedded
            // here; it is rebuilt from the same accepted facts at dispatch.
            InvoiceOperationId = sale.InvoiceOperationId,
            TransferDueOn = sale.TransferDueOn,
            InvoiceIntent = sale.InvoiceIntent,
        };
        // Runs the exact accepted-package route immediately after the
        // renderer is frozen. Dispatch/export may later consume this bridge,
        // but here only a queued invoice operation is deliberately created.
        if (contract.InvoiceIntent is not null)
            contract = contract with { InvoiceIntent = contract.InvoiceIntent with { SourceSaleId = contract.SaleId } };
        if (contract.InvoiceIntent is not null)
        {
            // The result is discarded. This call only makes the sale fail before persistence if
            // the package cannot produce an invoice source.
            _ = PaymentInvoiceSource.FromAcceptedPackage(
                contract, new DeviceScope(contract.TenantId, contract.StoreId, contract.TerminalId, contract.DeviceId,
                    Guid.Empty), contract.InvoiceIntent);
        }
        return (contract, usedProducts);
    }

    private static bool SameCategory(string name, string? requested)
        => requested is not null && string.Equals(Normalize(name), Normalize(requested), StringComparison.OrdinalIgnoreCase);
    private static string Normalize(string value)
    {
        // A leading all-digit code followed by " - " is removed, so "12 - Bakery" matches
        // "Bakery". A name that starts with the separator keeps its full text.
        var separator = value.IndexOf(" - ", StringComparison.Ordinal);
        return separator > 0 && value[..separator].All(char.IsAsciiDigit)
            ? value[(separator + 3)..].Trim() : value.Trim();
    }

    private async Task<OfflineProductProjection?> CurrentProductAsync(
        string barcode, IReadOnlyDictionary<string, OfflineProductProjection> cached, CancellationToken ct,
        bool refresh = true)
    {
        // Refresh before adding to the purchased/evidence set. Even the generous
        // 96-hour window must not prefer an older signed row for a live barcode.
        var current = await ReadProductAsync(barcode, cached, authority, localProducts, ct);
        // Refreshing writes the newly read row to the store, so a later sale sees it instead of an
        // older signed row.
        if (refresh && current is not null) await store.RefreshProductSaleAuthorityAsync(current, ct);
        return current;
    }

    private static async Task<OfflineProductProjection?> ReadProductAsync(
        string barcode, IReadOnlyDictionary<string, OfflineProductProjection> cached,
        PosOfflineAuthorityProjection authority, TesterLocalOperationalStore? localProducts, CancellationToken ct)
    {
        // Without a local store, only the signed snapshot is consulted.
        if (localProducts is null) return cached.GetValueOrDefault(barcode);
        // Local first: the same trusted product owns sale, label, QR and import;
        // no checkout path calls the server for a live read.
        var owner = await localProducts.ResolveBarcodeAsync(barcode, ct);
        if (owner is null) return null;
        var card = await localProducts.GetCardAsync(owner.Product.ProductId, ct);
        if (card is null) return null;
        cached.TryGetValue(barcode, out var old);
        // The DRS fee comes first from a snapshot product that shares the configuration and has a
        // positive fee. Only if there is none does it fall back to the card's fee.
        var drsConfigurationFee = !owner.Product.DrsApplicable ? 0m
            : authority.Products.FirstOrDefault(x => x.DrsConfigurationId == owner.Product.DrsConfigurationId
                && x.DrsFee > 0m)?.DrsFee ?? card.DrsFee;
        return new OfflineProductProjection(authority.Authority.TenantId, authority.Authority.StoreId,
            owner.Product.ProductId, owner.Product.Version, ProductDisplayNameFormatter.Format(owner.Product.Name,
                owner.Product.Amount, owner.Product.Unit, owner.Product.DrsApplicable),
            barcode, owner.Product.SellingPriceBrutto,
            owner.Product.TaxClassId, owner.Product.VatRate ?? old?.TaxRate, drsConfigurationFee,
            owner.Product.DrsQuantityPerMerchandiseUnit,
            card.AvailableQuantity, old?.InventoryProjectionVersion ?? 0, true, DateTimeOffset.UtcNow,
            owner.Product.DrsConfigurationId);
    }

    /// <summary>
    /// SaleProductPage cannot know whether the gateway is offline. This adapter
    /// translates its already selected owner directly into the signed offline
    /// adjustment contract, preserving append-only history and fixed lineage.
    /// </summary>
    public async Task<OfflineLocalInventory> AdjustLocalInventoryAsync(PosInventoryAdjustment adjustment, CancellationToken ct)
    {
        var sqlite = store as SqliteOfflineBusinessStore
            ?? throw new InvalidOperationException("OFFLINE_INVENTORY_AUTHORITY_REQUIRED");
        var local = localProducts ?? throw new InvalidOperationException("OFFLINE_INVENTORY_AUTHORITY_REQUIRED");
        var card = await local.GetCardAsync(adjustment.ProductId, ct)
            ?? throw new InvalidOperationException("OFFLINE_PRODUCT_UNKNOWN");
        // The first barcode from the card is preferred, then the first searchable one. Without
        // either, the product cannot be refreshed or adjusted.
        var barcode = card.Barcode ?? card.Barcodes?.FirstOrDefault(x => x.Searchable)?.Value
            ?? throw new InvalidOperationException("OFFLINE_PRODUCT_AUTHORITY_MISSING");
        // Unlike checkout, this map also includes inactive snapshot rows. It is used only to
        // refresh authority before the adjustment.
        await CurrentProductAsync(barcode, authority.Products.Where(x => x.Barcode is not null)
            .GroupBy(x => x.Barcode!, StringComparer.Ordinal)
            .ToDictionary(g => g.Key, g => g.FirstOrDefault(x => x.Active) ?? g.First(), StringComparer.Ordinal), ct);
        // The quantity is stored as a signed delta: IN adds and OUT subtracts. Any other direction
        // is rejected.
        var delta = adjustment.Direction switch
        {
            "IN" => adjustment.Quantity,
            "OUT" => -adjustment.Quantity,
            _ => throw new InvalidOperationException("OFFLINE_INVENTORY_ADJUSTMENT_INVALID"),
        };
        return await sqlite.CommitInventoryAdjustmentAsync(new OfflineInventoryAdjustmentContract(
            authority.Authority.TenantId, authority.Authority.StoreId, authority.Authority.TerminalId,
            authority.Authority.DeviceId, adjustment.ProductId, adjustment.OperationId, delta,
            adjustment.Reason, adjustment.Note, DateTimeOffset.UtcNow), ct);
    }

    private async Task FlushInBackground()
    {
        try { await worker.RunOnceAsync(CancellationToken.None); }
        catch { /* Heartbeat/manual sync owns user-visible retry status. */ }
    }

    public Task<PosTransactionDetail> DetailAsync(Guid saleId, CancellationToken ct = default) => online.DetailAsync(saleId, ct);
    public async Task<ReceiptDocument> ReceiptAsync(Guid saleId, CancellationToken ct = default)
    {
        var local = await store.ReadCashSaleAsync(saleId, ct);
        // A locally stored sale is rebuilt from its frozen snapshot. Only ids unknown to the till
        // are requested from the server.
        return local is null ? await online.ReceiptAsync(saleId, ct) : ProjectReceipt(local);
    }
    public Task<PosSaleCommitResult> RecoverReceiptAsync(Guid saleId, CancellationToken ct = default) => online.RecoverReceiptAsync(saleId, ct);
    public Task<int> FlushAsync(CancellationToken ct = default) => worker.RunOnceAsync(ct);

    public IOfflineConvergenceStore? InventoryConvergence => store as SqliteOfflineBusinessStore is { } sqlite
        ? new InventoryConvergenceAdapter(sqlite) : null;

    public Task<IReadOnlyList<OfflineLocalInventory>> LocalInventoryAsync(CancellationToken ct = default)
        => store is SqliteOfflineBusinessStore sqlite
            ? sqlite.ReadLocalInventoryAsync(ct)
            : Task.FromResult<IReadOnlyList<OfflineLocalInventory>>(Array.Empty<OfflineLocalInventory>());

    public Task<OfflineQueueSummary> SaleLifecycleSummaryAsync(CancellationToken ct = default) => store.SummaryAsync(ct);

    public async Task<IReadOnlyList<ReceiptDocument>> LocalReceiptsAsync(int maximum = 200, CancellationToken ct = default)
        => (await store.ReadCashSalesAsync(maximum, ct)).Select(ProjectReceipt).ToArray();

    private static ReceiptDocument ProjectReceipt(OfflineCashSaleContract sale)
    {
        // Header fields come only from the snapshot frozen at commit time, never from the current
        // authority.
        var r = sale.ReceiptSnapshot
            ?? throw new InvalidOperationException("OFFLINE_RECEIPT_SNAPSHOT_MISSING");
        // Open items carry no product id and are labeled as a generic category, so the receipt
        // does not point to a product.
        var lines = sale.Lines.Select(x => new ReceiptDocumentLine(x.IsOpenItem ? null : x.ProductId,
            x.DisplayName, x.BaseName ?? x.DisplayName, x.Amount, x.Unit, x.Barcode, x.Quantity,
            x.MerchandiseTotal, x.TaxClassId, x.TaxRate, x.DrsFee > 0, x.DrsConfigurationId, x.DrsFee,
            x.DrsQuantity, x.DrsFee * x.DrsQuantity, x.MerchandiseTotal + x.DrsFee * x.DrsQuantity,
            // Local rows do not yet retain server product snapshot/promotion
            // occurrence refs. Their embedded immutable allocation is strongly
            // bound to the complete local invoice-source hash;
            // server-sourced receipts persist the same structure independently.
            new[] { new ReceiptDocumentPricingPortion(x.Quantity, x.BaseUnitPriceBrutto, x.AppliedUnitPriceBrutto,
                Enum.TryParse<CartDiscountSource>(x.DiscountSource, true, out var source) ? source : CartDiscountSource.NONE,
                x.LineDiscountTotal, x.PromotionDiscountTotal, x.CartDiscountTotal, x.MerchandiseTotal, x.PromotionDiscountTotal > 0) },
            x.AgeRestricted, x.IsOpenItem ? "GENERIC_CATEGORY" : "REGISTERED_PRODUCT",
            x.GenericCategory)).ToArray();
        // The "local_" prefix keeps lookup codes for receipts made on the till apart from server
        // ones.
        var lookup = "local_" + sale.ReceiptId.ToString("N");
        return new ReceiptDocument(sale.ReceiptId, sale.SaleId, sale.ReceiptNumber, ReceiptLookupPayload.Create(lookup),
            false, r.LegalBusinessName, r.StoreDisplayName, r.Address, r.TaxNumber, r.TerminalCode, r.TerminalName, r.CompanyRegistration,
            r.Contact, r.Locale, r.StoreTimeZoneId, r.LocalOccurrence, sale.Actor,
            sale.PaymentMethod == "TRANSFER" ? PaymentMethod.TRANSFER
                : string.Equals(sale.PaymentMethod, "CARD", StringComparison.OrdinalIgnoreCase) ? PaymentMethod.CARD : PaymentMethod.CASH,
            sale.Currency, sale.BaseMerchandiseTotal, sale.Lines.Sum(x => x.LineDiscountTotal),
            sale.Lines.Sum(x => x.PromotionDiscountTotal), sale.Lines.Sum(x => x.CartDiscountTotal),
            sale.MerchandisePayableTotal, sale.DrsTotal, sale.MerchandisePayableTotal + sale.DrsTotal,
            sale.RoundingAdjustment, sale.FinalPayableTotal, lines, r.OpeningHours);
    }
}
