/*
 * Turns a recorded cash sale into an offline cash-sale contract, and only for an exact,
 * undiscounted cash sale whose lines match the approved catalogue prices. The constructor indexes
 * the catalogue items by EAN. Create first checks the catalogue scope and both expiry times, then
 * the settlement, then each non-DRS line against its catalogue product. It builds line contracts
 * whose ids come from the sale id plus a per-purpose suffix, sums merchandise and DRS fees, and
 * compares them with the sale's DRS lines and total. Finally it stamps the receipt with the sale
 * time in the store's time zone.
 */
#nullable enable
using System.Security.Cryptography;
using System.Text.Json;
using DorleNix;
using Microsoft.Data.Sqlite;
using Jallavan.Application;
using Jallavan.Infrastructure;
using Jallavan.QaCheckout;
namespace Jallavan.M2;
internal sealed class TesterCashCheckout
{
    private readonly TesterCashContext qa;
    private readonly CheckoutCatalogue catalogue;
    private readonly Dictionary<string, CheckoutCatalogueItem> _products;
    public TesterCashCheckout(TesterCashContext context, CheckoutCatalogue catalogue)
    {
        qa = context;
        this.catalogue = catalogue;
        // ToDictionary throws if two catalogue items share an EAN, and the ordinal comparer makes
        // lookups exact and case-sensitive.
        _products = catalogue.Items.ToDictionary(item => item.Projection.Identity.Ean, StringComparer.Ordinal);
    }
    internal string TerminalCode => qa.Receipt.TerminalCode;
    internal OfflineCashSaleContract Create(SaleRecord sale)
    {
        // Expiry is compared with UtcNow using <=, so an expiry equal to the current instant
        // already counts as expired.
        if (catalogue.Header.Scope != qa.Scope || catalogue.Header.ExpiresAt <= DateTimeOffset.UtcNow || qa.AuthorityExpiresAt <= DateTimeOffset.UtcNow) throw new InvalidOperationException("TESTER_CATALOGUE_OR_CASH_AUTHORITY_EXPIRED");
        // Worked case: a total of 650 is positive and divisible by 5, received 1000 covers it, and
        // change must be exactly 1000 − 650 = 350, or the sale is rejected.
        if (sale.PaymentMethod != "Készpénz" || sale.Total <= 0 || sale.Total % 5m != 0 || sale.CartDiscountPercent != 0 ||
            sale.CashReceived < sale.Total || sale.Change != sale.CashReceived - sale.Total)
            throw new InvalidOperationException("TESTER_CASH_ONLY_EXACT_SETTLEMENT_REQUIRED");
        // DRS lines are skipped here and are only used later to cross-check the computed DRS
        // total.
        var lines = sale.Lines.Where(line => !line.IsDrs).Select(line =>
        {
            // A line must be a known EAN with positive quantity, no discount, the catalogue
            // selling price and a consistent total, for example 2 × 250 = 500.
            if (!_products.TryGetValue(line.Ean, out var item) || line.Quantity <= 0 || line.DiscountPercent != 0 ||
                line.OriginalPrice < 0 || line.OriginalPrice != item.Input.Product.SellingPriceBrutto ||
                line.DiscountedPrice != line.OriginalPrice || line.Total != line.OriginalPrice * line.Quantity)
                throw new InvalidOperationException("TESTER_LINE_REQUIRES_APPROVED_PRICE_AND_NO_DISCOUNT");
            var product = item.Input.Product;
            var requiredAge = 1;
            // The line id uses only the sale id and the EAN, so two lines with the same EAN get
            // the same id and are rejected by the distinct check below.
            return new OfflineSaleLineContract(QaStore.GuidFrom(sale.Id + "/line/" + line.Ean), product.ProductId, line.Name,
                line.Ean, line.Quantity, line.OriginalPrice, line.OriginalPrice, line.Total, product.TaxClassId, product.VatRate,
                item.Input.DrsFee ?? throw new InvalidOperationException("TESTER_DRS_FEE_REQUIRED"), product.DrsQuantityPerMerchandiseUnit * line.Quantity, product.Version,
                UsesSharedPromotionQuota: false, product.Name, product.Amount, product.Unit, "UNIT", requiredAge, product.DrsConfigurationId,
                0, 0, 0, "NONE", CartLineId: QaStore.GuidFrom(sale.Id + "/cart-line/" + line.Ean),
                CartPricingPortionId: QaStore.GuidFrom(sale.Id + "/cart-portion/" + line.Ean),
                SalePricingPortionId: QaStore.GuidFrom(sale.Id + "/sale-portion/" + line.Ean),
                AgeRestricted: product.AgeRestricted);
        }).ToArray();
        var merchandise = lines.Sum(line => line.MerchandiseTotal);
        // DRS is charged per deposit unit: the quantity passed in is the per-unit DRS count times
        // the line quantity, so a fee of 75 on 2 units at one deposit each gives 150.
        var drsTotal = lines.Sum(line => line.DrsQuantity * line.DrsFee);
        // The sale must have at least one merchandise line and unique line ids, the computed DRS
        // must equal the sum of the sale's DRS line totals, and merchandise plus DRS must equal
        // the total, e.g. 500 + 150 = 650.
        if (lines.Length == 0 || lines.Select(line => line.LineId).Distinct().Count() != lines.Length ||
            drsTotal != sale.Lines.Where(line => line.IsDrs).Sum(line => line.Total) ||
            merchandise + drsTotal != sale.Total)
            throw new InvalidOperationException("TESTER_TOTAL_OR_DRS_MISMATCH");
        // The DateTimeOffset constructor honours the DateTime's Kind: a Local or Unspecified value
        // is read with the machine's local offset before being converted to UTC.
        var occurredAt = new DateTimeOffset(sale.CreatedAt).ToUniversalTime();
        // The receipt snapshot is copied with its local occurrence set to the store-zone
        // wall-clock time. FindSystemTimeZoneById throws if the zone id is unknown on this
        // machine.
        var receipt = qa.Receipt with { LocalOccurrence = TimeZoneInfo.ConvertTime(occurredAt,
            TimeZoneInfo.FindSystemTimeZoneById(qa.Receipt.StoreTimeZoneId)).DateTime };
        var scope = qa.Scope;
        // Cart and sale discounts are passed as zero, so the subtotal equals merchandise, and the
        // payment kind is fixed to CASH.
        return new OfflineCashSaleContract(1, scope.TenantId, scope.StoreId, scope.TerminalId, scope.DeviceId,
            qa.CashSessionId, QaStore.GuidFrom(sale.Id), QaStore.GuidFrom(sale.Id + "/pay"), QaStore.GuidFrom(sale.Id + "/receipt"),
            QaStore.GuidFrom(sale.Id + "/op"), sale.Id, sale.Id, "HUF", scope.OperatorId.ToString("D"),
            occurredAt, merchandise, 0, merchandise, drsTotal, 0, sale.Total, lines, QaStore.GuidFrom(sale.Id + "/cart"), receipt, "CASH");
    }
}
