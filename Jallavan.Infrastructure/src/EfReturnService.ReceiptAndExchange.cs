/*
 * Prepares returns in two ways: against a receipt, and as a manager-approved exchange without one.
 * Both first call Scope with the cart's or command's tenant. The receipt path checks the input,
 * then in one read-committed transaction finds the receipt by its hashed token, checks the store,
 * loads the sale through LockSale, applies the return window, ensures entitlements and calculates
 * the result before committing. The exchange path prepares each returned item as a no-receipt
 * return, adds up merchandise and DRS credits, and settles them against the cart, rejecting a
 * negative balance.
 */
using System.Data;
using Jallavan.Domain;
using Jallavan.Application;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Infrastructure;

public sealed partial class EfReturnService
{
    public async Task<ReturnPreparation> PrepareReceiptAsync(PrepareReceiptReturnCommand c, CancellationToken ct = default)
    {
        Scope(c.TenantId);
        // Bad payloads and empty or non-positive selections are rejected before any transaction is
        // opened.
        if (!ReceiptLookupPayload.TryParse(c.ReceiptPayload, out var token))
            throw new ArgumentException("Invalid Receipt payload.");
        if (c.Selections.Count == 0 || c.Selections.Any(x => x.Quantity <= 0))
            throw new ArgumentException("Positive Return selection required.");

        // If any later step throws, the transaction is disposed without a commit, so nothing done
        // here is saved.
        await using var tx = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted, ct);
        var receipt = await db.Receipts.SingleOrDefaultAsync(x =>
            x.LookupTokenHash == EfReceiptService.Hash(token), ct);
        if (receipt is null) throw new KeyNotFoundException("Receipt not found.");
        if (receipt.StoreId != c.StoreId) throw new UnauthorizedAccessException("Cross-Store Return is not enabled.");

        var sale = await LockSale(receipt.SaleId, ct);
        if (!returnPolicy.IsWithinWindow(sale, clock.UtcNow))
            throw new InvalidOperationException("RETURN_WINDOW_POLICY_REJECTED");

        await EnsureEntitlements(sale.Id, ct);
        var prepared = await CalculateReceipt(c, sale, receipt, ct);
        await tx.CommitAsync(ct);
        return prepared;
    }

    public async Task<ReturnPreparation> PrepareExchangeAsync(
        Cart cart,
        RecognitionActor approver,
        decimal quickSaleCredit,
        PaymentMethod payment,
        IReadOnlyList<PrepareNoReceiptReturnCommand> items,
        IReadOnlyDictionary<Guid, decimal> drsUnits,
        CancellationToken ct = default)
    {
        Scope(cart.TenantId);
        // Roles are compared by order, so any role at or above MANAGER may approve. An exchange needs
        // at least one returned item or a positive quick-sale credit.
        if (approver.Role < PlatformRole.MANAGER ||
            quickSaleCredit < 0 ||
            (items.Count == 0 && quickSaleCredit == 0m))
            throw new InvalidOperationException("POS_EXCHANGE_RETURN_INVALID");

        var lines = new List<PreparedReturnLine>(items.Count);
        ReturnPreparation? first = null;
        foreach (var item in items)
        {
            // Clearing ExchangeCartId prepares each item as a plain return. Single throws unless
            // the item yields exactly one line, and the drsUnits indexer throws if the product has
            // no entry.
            var prepared = await PrepareNoReceiptAsync(item with { ExchangeCartId = null }, ct);
            first ??= prepared;
            lines.Add(prepared.Lines.Single() with { DrsQuantity = drsUnits[item.ProductId] });
        }
        // Example: line credits 10 and 5 plus a quick-sale credit of 3 give 18; 2 DRS units at a
        // 0.25 fee give 0.50.
        var returnCredit = lines.Sum(x => x.MerchandiseCredit) + quickSaleCredit;
        var drsCredit = lines.Sum(x => x.DrsQuantity * x.DrsFee);
        var newTotals = await CalculateSettlement(
            cart.TenantId, cart.StoreId, cart.TerminalId, cart.Id, payment,
            returnCredit + drsCredit, true, ct);
        if (newTotals.Balance < 0) throw new InvalidOperationException("POS_EXCHANGE_NEGATIVE_TOTAL");

        // With no items there is no prepared return to copy, so a base with empty lines and zero
        // amounts is used.
        first ??= new ReturnPreparation(
            cart.TenantId, cart.StoreId, cart.TerminalId, null, null, cart.Id,
            ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT, ReturnReasonCode.OTHER, "",
            approver.Reference, approver.Role, cart.Currency, null,
            [], 0, 0, 0, 0, 0, 0, 0, null, 0m, false);
        return first with
        {
            ExchangeCartId = cart.Id,
            Type = ReturnTransactionType.EXCHANGE_WITHOUT_RECEIPT,
            ExpectedCartVersion = newTotals.Version,
            Lines = lines,
            ReturnMerchandiseCredit = returnCredit,
            ReturnDrsCredit = drsCredit,
            NewMerchandise = newTotals.Handling,
            NewDrs = newTotals.Drs,
            CalculatedBalance = newTotals.Balance,
            RoundingAdjustment = newTotals.Rounding,
            FinalDue = newTotals.Due,
            PaymentMethod = newTotals.Balance == 0 ? null : payment,
            DrsApproved = drsCredit > 0
        };
    }
}
