/*
 * Defines the date-range query and the overview result, whose revenue counts cash and card but not
 * debt.
 */
namespace Jallavan.Application;

public sealed record InvoiceOverviewQuery(DateOnly From, DateOnly Through);

public sealed record InvoicePaymentOverview(string Mode, DateOnly From, DateOnly Through,
    bool TransfersOnly, decimal Cash, decimal Card, decimal Debt, int Invoices)
{
    public decimal Revenue => Cash + Card;
}
