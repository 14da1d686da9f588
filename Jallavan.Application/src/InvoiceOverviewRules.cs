/*
 * Totals the invoices created in a period into cash, card and debt amounts plus an invoice count.
 * Documents and receivables are first collapsed per operation id, and an operation with differing
 * copies is rejected. Each transfer invoice is then checked against its receivable, and a fully
 * paid one moves from debt to card. Any inconsistency throws instead of returning a partial total.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public static class InvoiceOverviewRules
{
    /// <summary>
    /// Gives the Budapest calendar day of an instant, so 23:30 UTC lands on the following local day
    /// under either of its offsets.
    /// </summary>
    public static DateTime IssueDay(DateTimeOffset issued) => TimeZoneInfo
        .ConvertTimeBySystemTimeZoneId(issued, "Europe/Budapest").Date;

    public static InvoiceOverviewTotals Calculate(IEnumerable<InvoiceTestDocument> documents,
        IEnumerable<InvoiceReceivable> receivables, DateTime from, DateTime to,
        bool includePending = false)
    {
        // Equal copies collapse to one and differing copies throw. The selector runs before the
        // period filter below, so a conflict outside the period still throws, but only once the
        // foreach enumerates this lazy query.
        var latest = documents.GroupBy(x => x.OperationId)
            .Select(g => g.Distinct().Count() == 1 ? g.First() : throw new InvalidOperationException("INVOICE_OVERVIEW_CONFLICT"));
        // Built eagerly, so a receivable conflict throws before any document is read.
        var payments = receivables.GroupBy(x => x.InvoiceOperation)
            .ToDictionary(g => g.Key, g => g.Distinct().Count() == 1 ? g.First()
                : throw new InvalidOperationException("INVOICE_OVERVIEW_CONFLICT"));
        decimal cash = 0, card = 0, debt = 0;
        int count = 0;
        // The period is half-open: from is included, to is excluded, compared against the UTC
        // creation time. Unless pending ones are asked for, only issued invoices count: READY,
        // and CANCEL_UNKNOWN, whose cancellation is not yet confirmed.
        foreach (var document in latest.Where(x => x.CreatedAtUtc >= from && x.CreatedAtUtc < to
            && (includePending || x.State is "READY" or "CANCEL_UNKNOWN")))
        {
            if (document.Total < 0) throw new InvalidOperationException("INVOICE_OVERVIEW_INVALID_TOTAL");
            count++;
            if (document.Payment == "CASH") cash += document.Total;
            else if (document.Payment == "CARD") card += document.Total;
            else if (document.Payment == "TRANSFER" && payments.TryGetValue(document.OperationId, out var receivable))
            {
                // The receivable must mirror the invoice, and a document with no invoice number
                // matches a receivable numbered "—".
                if (receivable.Total != document.Total
                    || receivable.InvoiceNumber != (document.InvoiceNumber ?? "—")
                    || receivable.CustomerId != document.Customer.Id
                    || receivable.CreatedAtUtc != document.CreatedAtUtc)
                    throw new InvalidOperationException("INVOICE_OVERVIEW_PAYMENT_MISMATCH");
                if (receivable.Payment is { } receipt)
                {
                    // A receipt counts only if it settles the whole total for this operation and
                    // was paid no earlier than the Budapest issue day; the settled transfer is
                    // then reported as card.
                    if (receivable.Remaining != 0 || receipt.Request.InvoiceOperation != document.OperationId
                        || receipt.Request.Amount != document.Total
                        || receipt.Request.PaidOn < DateOnly.FromDateTime(IssueDay(document.CreatedAtUtc)))
                        throw new InvalidOperationException("INVOICE_OVERVIEW_PAYMENT_MISMATCH");
                    card += document.Total;
                }
                else
                {
                    // Without a receipt, nothing may have been paid yet.
                    if (receivable.Remaining != document.Total)
                        throw new InvalidOperationException("INVOICE_OVERVIEW_PAYMENT_MISMATCH");
                    debt += document.Total;
                }
            }
            else if (document.Payment == "TRANSFER") debt += document.Total;
            else throw new InvalidOperationException("INVOICE_OVERVIEW_PAYMENT_INVALID");
        }
        return new(cash, card, debt, count);
    }
}
