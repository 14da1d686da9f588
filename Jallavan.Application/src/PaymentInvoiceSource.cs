/*
 * Turns an accepted offline cash sale into an invoice preview source after checking it against the
 * invoice request. Any mismatch throws InvalidOperationException with a code string, and nothing
 * is returned in that case. Merchandise and DRS fee lines are flattened into preview lines, and
 * the invoice is dated by the sale's local Budapest occurrence.
 */
namespace Jallavan.Application;

using System.Collections.Immutable;
using System.Text.Json;
using Jallavan.Domain;

public static class PaymentInvoiceSource
{
    public static InvoicePreviewSource FromAcceptedPackage(
        OfflineCashSaleContract sale,
        DeviceScope scope,
        InvoiceTestRequest request)
    {
        // The sale must match the device's tenant, store and terminal, the request must name this
        // sale and its payment method, and only HUF sales pass.
        if (sale.TenantId != scope.TenantId || sale.StoreId != scope.StoreId || sale.TerminalId != scope.TerminalId
            || request.SourceSaleId != sale.SaleId || request.Payment != sale.PaymentMethod || sale.Currency != "HUF")
        {
            throw new InvalidOperationException("INVOICE_TEST_SALE_SCOPE_MISMATCH");
        }

        if (request.IssuanceMode == "LIVE")
        {
            // A LIVE customer operation never silently substitutes caller-supplied parties/tax data for the
            // authenticated offline package; the exact reviewed intent is persisted and byte-compared here.
            if (sale.InvoiceIntent is null || JsonSerializer.Serialize(sale.InvoiceIntent) != JsonSerializer.Serialize(request))
            {
                throw new InvalidOperationException("INVOICE_ACCEPTED_INTENT_MISMATCH");
            }
        }

        // If the sale has recorded an operation id, it must equal the request's id; a difference
        // is reported under the intent-mismatch code.
        if (sale.InvoiceOperationId.HasValue && sale.InvoiceOperationId.Value != request.OperationId)
        {
            throw new InvalidOperationException("INVOICE_ACCEPTED_INTENT_MISMATCH");
        }

        // Transfer sales also need the request's operation id and due date to equal the sale's
        // exactly.
        if (sale.PaymentMethod == "TRANSFER" && (sale.InvoiceOperationId != request.OperationId || sale.TransferDueOn != request.DueOn))
        {
            throw new InvalidOperationException("TRANSFER_INVOICE_METADATA_MISMATCH");
        }

        var lines = new List<InvoicePreviewLine>();
        foreach (var line in sale.Lines)
        {
            if (line.Quantity != 0m)
            {
                lines.Add(new(line.DisplayName, line.Quantity, line.MerchandiseTotal, line.TaxRate) { Unit = line.Unit ?? "db", Discount = line.DiscountPercent ?? 0m });
            }

            if (line.DrsQuantity != 0m)
            {
                // The DRS row's total is the fee times the quantity, for example 50 × 3 = 150, and
                // it is flagged Drs so the VAT check below skips it.
                lines.Add(new("DRS visszaváltási díj", line.DrsQuantity, line.DrsFee * line.DrsQuantity, Drs: true));
            }
        }

        // For example, rows of 1000 and 500 with a rounding adjustment of -5 must match a final
        // total of exactly 1495; an empty row list or a negative total also fails.
        if (lines.Count == 0 || lines.Sum(static x => x.Gross) + sale.RoundingAdjustment != sale.FinalPayableTotal
            || sale.FinalPayableTotal < 0m)
        {
            throw new InvalidOperationException("INVOICE_TEST_SALE_TOTAL_MISMATCH");
        }

        // No local 27/0 fallback exists. A missing VAT snapshot stops issuance rather than under/over taxing.
        if (lines.Any(static x => !x.Drs && (x.TaxRate is null or < 0m or > 1m)))
        {
            throw new InvalidOperationException("INVOICE_TEST_VAT_SNAPSHOT_REQUIRED");
        }

        // The receipt snapshot's local time is preferred; otherwise the UTC time is converted to
        // Budapest time, and only its date is kept.
        var localOccurrence = sale.ReceiptSnapshot?.LocalOccurrence
            ?? TimeZoneInfo.ConvertTimeBySystemTimeZoneId(sale.OccurredAtUtc, "Europe/Budapest").DateTime;

        return new(
            sale.SaleId,
            sale.ReceiptNumber,
            DateOnly.FromDateTime(localOccurrence),
            sale.PaymentMethod,
            sale.Currency,
            sale.FinalPayableTotal,
            sale.RoundingAdjustment,
            [.. lines])
        {
            DueOn = sale.TransferDueOn,
        };
    }
}
