/*
 * Immutable totals per payment kind with an invoice count; revenue excludes debt.
 */
namespace Jallavan.Application;

public sealed record InvoiceOverviewTotals(decimal Cash, decimal Card, decimal Debt, int Invoices)
{
    public decimal Revenue => Cash + Card;
}
