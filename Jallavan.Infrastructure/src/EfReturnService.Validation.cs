/*
 * Checks that a return being processed matches what was already prepared, mostly when a request is
 * replayed against an existing return transaction. It compares the operation context, the
 * settlement amounts and direction, and the inventory disposition of each line. A mismatch on
 * replay throws UnauthorizedAccessException, while an invalid new disposition throws
 * InvalidOperationException. ValidateDispositions pairs each prepared line with its one decision,
 * and ValidateReplayDispositions checks the supplied decisions against the stored allocations.
 * Small helpers derive fixed child ids, raise optional failure points and check the tenant scope
 * of the shared db context.
 */
using Microsoft.EntityFrameworkCore;
using System.Security.Cryptography;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class EfReturnService
{
    private static void ValidateReplay(ReturnTransaction r, ReturnPreparation p)
    {
        if (r.TenantId != p.TenantId || r.StoreId != p.StoreId || r.TerminalId != p.TerminalId || r.OriginalSaleId != p.OriginalSaleId || r.OriginalReceiptId != p.OriginalReceiptId || r.Type != p.Type) throw new UnauthorizedAccessException("Return operation context mismatch.");
    }
    private async Task ValidateSettlementReplay(ReturnTransaction r, ReturnPreparation p, CancellationToken ct)
    {
        // Reads the stored settlement without tracking it, and SingleOrDefaultAsync throws if the
        // transaction has more than one settlement row.
        var s = await db.ReturnSettlements.AsNoTracking().SingleOrDefaultAsync(x => x.ReturnTransactionId == r.Id, ct);
        if (r.ExchangeCalculatedBalance != p.CalculatedBalance || r.FinalAmountDue != p.FinalDue || r.ReturnMerchandiseCredit != p.ReturnMerchandiseCredit || r.ReturnDrsCredit != p.ReturnDrsCredit || r.NewGoodsTotal != p.NewMerchandise + p.NewDrs) throw new UnauthorizedAccessException("Return settlement replay context mismatch.");
        // When nothing is due, a stored settlement row is itself a mismatch.
        if (r.FinalAmountDue == 0)
        {
            if (s is not null) throw new UnauthorizedAccessException("Return settlement replay context mismatch.");
            return;
        }
        // A balance of 15 expects CUSTOMER_PAYS, and a balance of -15 expects STORE_REFUNDS, as
        // does a balance of 0 when the final amount due is not 0.
        var expectedDirection = p.CalculatedBalance > 0 ? ReturnSettlementDirection.CUSTOMER_PAYS : ReturnSettlementDirection.STORE_REFUNDS;
        if (s is null || p.PaymentMethod is null || s.Direction != expectedDirection || s.Method != p.PaymentMethod || s.Amount != p.FinalDue) throw new UnauthorizedAccessException("Return settlement replay context mismatch.");
    }

    private static IReadOnlyList<(PreparedReturnLine Line, ReturnDispositionDecision Disposition)> ValidateDispositions(ReturnPreparation p, IReadOnlyList<ReturnDispositionDecision> supplied)
    {
        if (supplied is null || supplied.Count != p.Lines.Count) throw new InvalidOperationException("Explicit Inventory disposition is required for every Return Line.");
        var result = new List<(PreparedReturnLine, ReturnDispositionDecision)>();
        foreach (var line in p.Lines)
        {
            // A decision with a null ProductId matches on the sale line alone, so two such
            // decisions for one line fail the exactly-once check.
            var matches = supplied.Where(x => x.SaleLineId == line.SaleLineId && (x.ProductId is null || x.ProductId == line.OriginalProductId)).ToArray();
            if (matches.Length != 1) throw new InvalidOperationException("Return disposition must identify each line exactly once.");
            var d = matches[0]; InventoryQuantity.ValidateNonNegative(d.ResellableQuantity); InventoryQuantity.ValidateNonNegative(d.NonSellableQuantity);
            // For a line with quantity 3, the split 2 resellable plus 1 non-sellable passes, and 2
            // plus 2 throws.
            if (d.ResellableQuantity + d.NonSellableQuantity != line.Quantity) throw new InvalidOperationException("Return disposition allocations must equal Return Line quantity.");
            result.Add((line, d));
        }
        return result;
    }

    private async Task ValidateReplayDispositions(Guid transactionId, IReadOnlyList<ReturnDispositionDecision> supplied, CancellationToken ct)
    {
        if (supplied is null) throw new InvalidOperationException("Explicit Inventory disposition is required.");
        var lines = await db.ReturnLines.Where(x => x.ReturnTransactionId == transactionId).ToListAsync(ct);
        var allocations = await db.ReturnDispositionAllocations.Where(x => x.ReturnTransactionId == transactionId).ToListAsync(ct);
        foreach (var line in lines)
        {
            // SingleOrDefault throws InvalidOperationException if several decisions match.
            // Supplied decisions that match no stored line are not checked.
            var d = supplied.SingleOrDefault(x => x.SaleLineId == line.OriginalSaleLineId && (x.ProductId is null || x.ProductId == line.OriginalSoldProductId)) ?? throw new UnauthorizedAccessException("Return disposition replay mismatch.");
            // Sums the stored allocations for each disposition of the line, and a line with no
            // allocations sums to 0.
            if (allocations.Where(x => x.ReturnLineId == line.Id && x.Disposition == InventoryDisposition.RESELLABLE).Sum(x => x.Quantity) != d.ResellableQuantity || allocations.Where(x => x.ReturnLineId == line.Id && x.Disposition == InventoryDisposition.NON_SELLABLE).Sum(x => x.Quantity) != d.NonSellableQuantity) throw new UnauthorizedAccessException("Return disposition replay mismatch.");
        }
    }

    /// <summary>
    /// Hashes the root bytes followed by the entity bytes with SHA-256 and keeps the first 16
    /// bytes, so the same pair always gives the same Guid.
    /// </summary>
    private static Guid Child(Guid root, Guid entity) { Span<byte> b = stackalloc byte[32]; root.TryWriteBytes(b[..16]); entity.TryWriteBytes(b[16..]); return new Guid(SHA256.HashData(b)[..16]); }
    /// <summary>
    /// Returns a completed task when no failures hook is set.
    /// </summary>
    private Task Hit(ReturnFailurePoint point, CancellationToken ct) => failures?.HitAsync(point, ct) ?? Task.CompletedTask;
    /// <summary>
    /// Rejects an empty tenant id and any tenant that differs from the db context's tenant.
    /// </summary>
    private void Scope(Guid tenant) { if (tenant == Guid.Empty || db.TenantId != tenant) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
}
