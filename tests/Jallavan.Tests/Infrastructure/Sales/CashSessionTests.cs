/*
 * Drives EfCashSessionService against the test database: opening a till session, posting a cash
 * movement, reading the active session, and the refusals for a second open, a stale version and a
 * foreign tenant. Each test builds its own SalesWorld, and Open uses a separate context that is
 * disposed before the test goes on.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Tests.Infrastructure.Sales;

[Collection(TestDatabase.Collection)]
public sealed class CashSessionTests(TestDatabase database)
{
    private static readonly CashActor Manager = new("manager@test", PlatformRole.MANAGER);

    /// <summary>
    /// Opens a session on the world's terminal with a default float of 10,000 HUF and returns only
    /// the session, whose Version later commands must carry.
    /// </summary>
    private static async Task<CashSession> Open(SalesWorld w, decimal openingFloat = 10_000m)
    {
        await using var db = w.Db();
        var result = await new EfCashSessionService(db, w.Clock).OpenAsync(
            new OpenCashSessionCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, openingFloat, "HUF", Guid.NewGuid(), Manager));
        return result.Session;
    }

    [Fact]
    public async Task Open_starts_a_numbered_session_and_a_cash_in_moves_its_expected_cash()
    {
        var w = new SalesWorld(database);
        var session = await Open(w);
        // The first session on a new terminal gets number 1, written as "CS-" and ten zero-padded
        // digits.
        Assert.Equal("CS-0000000001", session.Reference);

        await using var db = w.Db();
        var service = new EfCashSessionService(db, w.Clock);
        var moved = await service.PostMovementAsync(new PostCashMovementCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, session.Id,
            CashMovementType.CASH_IN, 2_500m, "change", Guid.NewGuid(), Manager, session.Version));
        // The expected cash is the float plus the cash-in: 10,000 + 2,500 = 12,500.
        Assert.Equal(12_500m, moved.Breakdown.ExpectedCash);
        var active = await service.ActiveAsync(w.Tenant.Id, w.Store.Id, w.Terminal.Id, Manager);
        // ActiveAsync finds the session opened above for the same tenant, store and terminal.
        Assert.Equal(session.Id, active!.Session.Id);
    }

    [Fact]
    public async Task A_second_open_on_the_same_till_is_refused()
    {
        var w = new SalesWorld(database);
        await Open(w);
        // The first session is still open, so a second open on the same terminal is refused with
        // this code as the message.
        var error = await Assert.ThrowsAsync<InvalidOperationException>(() => Open(w));
        Assert.Equal("CASH_SESSION_ALREADY_ACTIVE", error.Message);
    }

    [Fact]
    public async Task A_movement_against_a_stale_session_version_is_refused()
    {
        var w = new SalesWorld(database);
        var session = await Open(w);
        await using var db = w.Db();
        await Assert.ThrowsAsync<DbUpdateConcurrencyException>(() => new EfCashSessionService(db, w.Clock).PostMovementAsync(
            new PostCashMovementCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, session.Id, CashMovementType.CASH_OUT, 100m, "bank",
                Guid.NewGuid(), Manager, session.Version + 1)));
    }

    [Fact]
    public async Task A_command_for_another_tenant_is_refused_by_the_tenant_context()
    {
        var w = new SalesWorld(database);
        // A second world with its own tenant, whose ids the command below uses while the context
        // is scoped to w.
        var other = new SalesWorld(database);
        await using var db = w.Db();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => new EfCashSessionService(db, w.Clock).OpenAsync(
            new OpenCashSessionCommand(other.Tenant.Id, other.Store.Id, other.Terminal.Id, 0m, "HUF", Guid.NewGuid(), Manager)));
    }
}
