/*
 * Loads a terminal's open cash session with a row lock, and throws when the store and terminal
 * have none.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

internal static class CashSessionSettlementCoordinator
{
    /// <summary>
    /// FOR UPDATE keeps the row locked only for the enclosing transaction; SingleOrDefaultAsync
    /// throws if more than one open session matches.
    /// </summary>
    public static async Task<CashSession> RequireActiveAsync(FoundationDbContext db, Guid storeId, Guid terminalId, CancellationToken ct)
        => await db.CashSessions
            .FromSqlInterpolated($"SELECT * FROM jallavan.cash_sessions WHERE store_id={storeId} AND terminal_id={terminalId} AND status='OPEN' FOR UPDATE")
            .SingleOrDefaultAsync(ct)
            ?? throw new InvalidOperationException("ACTIVE_CASH_SESSION_REQUIRED");
}
