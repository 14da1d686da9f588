namespace Jallavan.Infrastructure;

using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

public sealed class EfGoodsReceivingService(FoundationDbContext db, IClock clock, IReceivingFailureInjector? failures = null,
    IReceivingFinalizationAuthorization? finalizationAuthorization = null)
{
    public async Task<ReceivingDetail> GetAsync(Guid tenantId, Guid receivingId, CancellationToken ct = default)
    {
        Scope(tenantId);
        // SingleAsync throws when no receipt matches, so a missing id surfaces as an exception,
        // not null.
        var r = await db.GoodsReceivings.AsNoTracking().SingleAsync(x => x.Id == receivingId, ct);
        var l = await db.GoodsReceivingLines.AsNoTracking().Where(x => x.ReceivingId == r.Id).OrderBy(x => x.Id).ToListAsync(ct);
        var o = await db.ReceivedLots.AsNoTracking().Where(x => x.ReceivingId == r.Id).OrderBy(x => x.Id).ToListAsync(ct);
        return new(r, l, o);
    }
    public Task<IReadOnlyList<GoodsReceiving>> SupplierHistoryAsync(Guid tenantId, Guid supplierId, int skip, int take, CancellationToken ct = default)
    { Scope(tenantId); return Execute(); async Task<IReadOnlyList<GoodsReceiving>> Execute() => await db.GoodsReceivings.AsNoTracking().Where(x => x.SupplierId == supplierId).OrderByDescending(x => x.FinalizedAtUtc).Skip(skip).Take(take).ToListAsync(ct); }
    private static Guid Child(Guid a, Guid b)
    {
        // XOR of the two byte arrays is symmetric, so Child(a, b) equals Child(b, a), and Child(a,
        // a) is always Guid.Empty.
        var x = a.ToByteArray(); var y = b.ToByteArray(); for (var i = 0; i < 16; i++) x[i] = (byte)(x[i] ^ y[i]); return new(x);
    }
    /// <summary>
    /// With no injector registered this completes immediately.
    /// </summary>
    private Task Hit(ReceivingFailurePoint p, CancellationToken ct) => failures?.HitAsync(p, ct) ?? Task.CompletedTask;
    private void Scope(Guid id)
    { if (id == Guid.Empty || db.TenantId != id) throw new UnauthorizedAccessException("Tenant scope mismatch."); }
}
