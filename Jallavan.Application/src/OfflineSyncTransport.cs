/*
 * Defines the results reported for offline sale sync and the static checks that reject malformed
 * offline cash-sale packages. ValidatePackage checks identifiers, payment-method rules and that
 * line and header totals reconcile exactly. Validate adds per-line discount and DRS rules, and
 * ProductReadinessError checks a product projection. Failures throw InvalidOperationException with
 * a code as message, and OfflineRejectionReasons.Safe lets only a fixed set of such codes through.
 * Neither validator calls the other, so a caller needing both rule sets must run each.
 */
namespace Jallavan.Application;

public sealed record OfflineTransportResult(OfflineDeliveryDisposition Disposition,
    string ErrorCode, string CorrelationId, long? CentralSequence = null,
    string? ReasonCode = null, int? HttpStatus = null, OfflineInventoryAnchor? Inventory = null);
public sealed record OfflineSaleSyncStatus(Guid SaleId, Guid OperationId, string State,
    string? ErrorCode, string? ReasonCode, string CorrelationId, bool Retryable, string NextAction);
public static class OfflineSalePreconditions
{
    /// <summary>
    /// Returns a code only when the product carries a DRS fee or per-unit quantity but its
    /// configuration id is null or empty; otherwise null.
    /// </summary>
    public static string? ProductReadinessError(OfflineProductProjection product) =>
        product.DrsFee != 0m || product.DrsQuantityPerUnit != 0m ? product.DrsConfigurationId.GetValueOrDefault() == Guid.Empty
            ? "OFFLINE_DRS_CONFIGURATION_REQUIRED" : null : null;
    public static void ValidatePackage(OfflineCashSaleContract s)
    {
        // A transfer needs an invoice operation id, a due date no earlier than the sale's calendar
        // date in Budapest time, no rounding adjustment and a positive final total. For example,
        // 23:30 UTC on a summer day is 01:30 the next day in Budapest, so the due date must be at
        // least that next day.
        if (s.PaymentMethod == "TRANSFER" && (s.InvoiceOperationId.GetValueOrDefault() == Guid.Empty || s.TransferDueOn is null ||
            s.TransferDueOn < DateOnly.FromDateTime(TimeZoneInfo.ConvertTimeBySystemTimeZoneId(s.OccurredAtUtc,"Europe/Budapest").DateTime) || s.RoundingAdjustment != 0m || s.FinalPayableTotal <= 0m))
            throw new InvalidOperationException("TRANSFER_INVOICE_METADATA_REQUIRED");
        if (s.PaymentMethod != "TRANSFER" && s.TransferDueOn is not null) throw new InvalidOperationException("TRANSFER_INVOICE_METADATA_REQUIRED");
        // An exchange must contain at least one line with a negative quantity or negative base
        // price.
        if (s.FinalPayableTotal < 0m || s.MerchandisePayableTotal + s.DrsTotal < 0m || s.IsExchange && !s.Lines.Any(x => x.Quantity < 0m || x.BaseUnitPriceBrutto < 0m))
            throw new InvalidOperationException("OFFLINE_SALE_PACKAGE_INVALID");
        var lineDiscounts = s.Lines.Sum(x => x.LineDiscountTotal);
        var promotionDiscounts = s.Lines.Sum(x => x.PromotionDiscountTotal);
        var cartDiscounts = s.Lines.Sum(x => x.CartDiscountTotal);
        // Each line must reconcile: base price × quantity − line, promotion and cart discounts =
        // merchandise total, e.g. 100 × 3 − 20 − 0 − 10 = 270. A negative base price is allowed
        // only on exchange lines without discounts whose applied price equals the base. Open items
        // need tax data and generic policy ids, must have an empty product id and carry no DRS.
        // Header totals must equal the sums over lines.
        if (s.ContractVersion != 1 || s.OperationId == Guid.Empty || s.CartId.GetValueOrDefault() == Guid.Empty || s.SaleId == Guid.Empty || s.PaymentId == Guid.Empty ||
            s.ReceiptId == Guid.Empty || s.ReceiptSnapshot is null || s.Lines.Count == 0 || s.Currency.Length != 3 ||
            s.PaymentMethod is not ("CASH" or "CARD" or "TRANSFER") ||
            s.Lines.Any(x => x.LineId == Guid.Empty || x.CartLineId.GetValueOrDefault() == Guid.Empty || x.CartPricingPortionId.GetValueOrDefault() == Guid.Empty ||
                x.SalePricingPortionId.GetValueOrDefault() == Guid.Empty || x.Quantity == 0m || !s.IsExchange && x.Quantity < 0m ||
                (x.BaseUnitPriceBrutto < 0m ? !s.IsExchange || x.IsOpenItem || x.AppliedUnitPriceBrutto != x.BaseUnitPriceBrutto ||
                    x.LineDiscountTotal != 0m || x.PromotionDiscountTotal != 0m || x.CartDiscountTotal != 0m || x.DiscountSource != "NONE" ||
                    x.DiscountPercent.GetValueOrDefault() != 0m :
                    x.AppliedUnitPriceBrutto < 0m || x.AppliedUnitPriceBrutto > x.BaseUnitPriceBrutto) ||
                x.BaseUnitPriceBrutto * x.Quantity - x.LineDiscountTotal - x.PromotionDiscountTotal - x.CartDiscountTotal != x.MerchandiseTotal ||
                (x.IsOpenItem && ((x.TaxClassId is null || x.TaxRate is null || x.ProductId != Guid.Empty ||
                    x.GenericPolicyId.GetValueOrDefault() == Guid.Empty || x.GenericCategoryId.GetValueOrDefault() == Guid.Empty) ||
                    x.GenericPolicyVersion is null or < 1 || x.DrsFee != 0m || x.DrsQuantity != 0m)) ||
                !x.IsOpenItem && (x.ProductId == Guid.Empty || x.ProductVersion < 1)) ||
            s.BaseMerchandiseTotal != s.Lines.Sum(x => x.BaseUnitPriceBrutto * x.Quantity) ||
            s.DiscountTotal != lineDiscounts + promotionDiscounts + cartDiscounts ||
            s.MerchandisePayableTotal + s.RoundingAdjustment + s.DrsTotal != s.FinalPayableTotal ||
            s.Lines.Sum(x => x.MerchandiseTotal) != s.MerchandisePayableTotal ||
            s.Lines.Sum(x => x.DrsFee * x.DrsQuantity) != s.DrsTotal) throw new InvalidOperationException("OFFLINE_SALE_PACKAGE_INVALID");
    }
    /// <summary>
    /// Only manual line discounts are accepted, and their sign follows quantity. A return line with
    /// quantity −2 needs a non-positive discount, and a strictly negative one when the source is
    /// LINE. DRS quantity shares the quantity's sign, and any DRS amount needs a configuration id.
    /// </summary>
    public static void Validate(OfflineCashSaleContract sale)
    {
        foreach (var line in sale.Lines)
        {
            if ((line.DiscountSource is not ("NONE" or "LINE") || line.PromotionDiscountTotal != 0m ||
                line.CartDiscountTotal != 0m || line.LineDiscountTotal * Math.Sign(line.Quantity) < 0m) ||
                line.DiscountSource == "NONE" && line.LineDiscountTotal != 0m ||
                line.DiscountSource == "LINE" && line.LineDiscountTotal * Math.Sign(line.Quantity) <= 0m ||
                line.PromotionId is not null || line.PromotionReservationId is not null || line.UsesSharedPromotionQuota)
                throw new InvalidOperationException("OFFLINE_DISCOUNT_CONTRACT_INVALID");
            if (line.DrsFee < 0m || !sale.IsExchange && line.DrsQuantity < 0m ||
                line.DrsQuantity * Math.Sign(line.Quantity) < 0m ||
                ((line.DrsFee != 0m || line.DrsQuantity != 0m) && line.DrsConfigurationId.GetValueOrDefault() == Guid.Empty))
                throw new InvalidOperationException("OFFLINE_DRS_CONFIGURATION_REQUIRED");
        }
    }
}
public static class OfflineRejectionReasons
{
    /// <summary>
    /// Any other value, including null, maps to null, so only these known codes are passed on.
    /// </summary>
    public static string? Safe(string? value) => value is "OFFLINE_DRS_CONFIGURATION_REQUIRED" or "OFFLINE_DISCOUNT_CONTRACT_INVALID" or
        "OFFLINE_SALE_PACKAGE_INVALID" or "OFFLINE_PAYMENT_METHOD_INVALID" or "DRS_SNAPSHOT_INCOMPLETE" or "DISCOUNT_EVIDENCE_INVALID" or
        "UNKNOWN_VALIDATOR" ? value : null;
}
public sealed record OfflineChangeApplyResult(long AppliedThroughSequence, int Applied, int Duplicates, int Echoes);
