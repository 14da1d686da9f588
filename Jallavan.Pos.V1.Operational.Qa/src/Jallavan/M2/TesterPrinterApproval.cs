/*
 * Holds a named printer queue approval and its expiry. Validate rejects it unless the queue name
 * is non-blank and free of slashes, backslashes and control characters, a reference is present,
 * and the expiry lies in the future.
 */
#nullable enable
using PosApp = DorleNix.App;
using PosCartLine = DorleNix.CartLine;
using PosProduct = DorleNix.Product;
using PosSale = DorleNix.SaleRecord;
using Jallavan.Infrastructure;
using Jallavan.Application;
using Jallavan.QaCheckout;
namespace Jallavan.M2;
internal sealed record TesterPrinterApproval(string Queue, string ApprovalReference, DateTimeOffset ExpiresAt)
{
    internal void Validate()
    {
        // Rejecting both kinds of slash keeps the queue value a bare name rather than a path.
        if (string.IsNullOrWhiteSpace(Queue) || Queue.Contains('\\') || Queue.Contains('/') || Queue.Any(char.IsControl) ||
            string.IsNullOrWhiteSpace(ApprovalReference) || ExpiresAt <= DateTimeOffset.UtcNow)
            throw new InvalidOperationException("TESTER_NAMED_PRINTER_APPROVAL_REQUIRED");
    }
}
