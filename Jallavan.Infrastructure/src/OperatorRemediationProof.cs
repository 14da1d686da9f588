/*
 * Builds a server-side proof for abandoning a sale. It authenticates an operator holding
 * POS_REMEDIATION and checks their scope. Inside a repeatable-read transaction it counts the
 * sales, payments, receipts and inventory movements tied to the target sale id or original
 * operation id. Those counts go into the proof with a random correlation string and an expiry; the
 * transaction only reads.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class OperatorRemediationProof(ITenantDbContextFactory factory, IOperatorAuthentication authentication, IClock clock)
{
    public async Task<SaleAbandonmentServerProof> VerifyAsync(DeviceScope device, string token, SaleAbandonmentTarget target, CancellationToken ct = default)
    {
        var actor = await authentication.RequireAsync(device, token, "POS_REMEDIATION", ct);
        CanonicalOperatorRemediation.RequireScope(device, actor, target);
        await using var db = factory.Create(device.TenantId);
        await using var transaction = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.RepeatableRead, ct);
        // Matches by either key, so the set can hold zero, one or several sales.
        var sales = db.Sales.Where(x => x.Id == target.SaleId || x.OperationId == target.OriginalOperationId);
        // A single matched sale from another store or terminal rejects the whole request.
        if (await sales.AnyAsync(x => x.StoreId != device.StoreId || x.TerminalId != device.TerminalId, ct))
            throw new UnauthorizedAccessException("REMEDIATION_SALE_SCOPE_MISMATCH");
        // Kept as a query, not a list, so each count below runs it as a subquery.
        var saleIds = sales.Select(x => x.Id);
        var salesCount = await sales.CountAsync(ct);
        var payments = await db.Payments.CountAsync(x => x.SaleId == target.SaleId || saleIds.Contains(x.SaleId), ct);
        var receipts = await db.Receipts.CountAsync(x => x.SaleId == target.SaleId || x.OperationId == target.OriginalOperationId || saleIds.Contains(x.SaleId), ct);
        var movements = await db.InventoryMovements.CountAsync(x => x.SourceTransactionId == target.SaleId || x.OperationId == target.OriginalOperationId || saleIds.Contains(x.SourceTransactionId), ct);
        var now = clock.UtcNow;
        // ValidUntilUtc is the read time plus the fixed lifetime, so a proof read at 10:00 with a
        // 5-minute lifetime expires at 10:05.
        var proof = new SaleAbandonmentServerProof(target.SaleId, target.OriginalOperationId, device.TenantId, device.StoreId, now, "CENTRAL_OPERATOR_ABSENCE:" + Guid.NewGuid().ToString("N"), salesCount, payments, receipts, movements)
        { ProofRequestId = target.ProofRequestId, ValidUntilUtc = now + SaleAbandonmentProofValidation.Lifetime };
        await transaction.CommitAsync(ct);
        return proof;
    }
}
