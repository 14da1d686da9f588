/*
 * Checks that each sales service refuses a command naming another tenant than the context's. A
 * table maps a display name to one call per service. Every call gets a context of the world's
 * tenant and the other tenant's id. The theory runs every entry and expects
 * UnauthorizedAccessException. The remaining ids in the commands are random, so the refusal has to
 * come from the tenant mismatch.
 */
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// Each sales service runs on a context scoped to one tenant and refuses a command that names
/// another tenant before it reads or writes anything.
/// </summary>
[Collection(TestDatabase.Collection)]
public sealed class TenantScopeTests(TestDatabase database)
{
    /// <summary>
    /// Each entry builds its service over the given context and passes the foreign tenant id as the
    /// command's tenant.
    /// </summary>
    private static readonly Dictionary<string, Func<SalesWorld, FoundationDbContext, Guid, Task>> Calls = new()
    {
        ["cart"] = (w, db, other) => new EfCartService(db).CreateAsync(new CreateCartCommand(other, w.Store.Id, w.Terminal.Id, Guid.NewGuid())),
        ["checkout"] = (w, db, other) => new EfCheckoutService(db, w.Clock).PrepareAsync(
            new PrepareCheckoutCommand(other, w.Store.Id, w.Terminal.Id, Guid.NewGuid(), PaymentMethod.CASH, Guid.NewGuid(), 1)),
        ["receipt"] = (w, db, other) => new EfReceiptService(db, w.Clock, protection: new AesReceiptLookupTokenProtector(new byte[32])).CreateAsync(
            new CreateReceiptCommand(other, w.Store.Id, w.Terminal.Id, Guid.NewGuid(), Guid.NewGuid(), "cashier@test")),
        ["promotion"] = (w, db, other) => new EfPromotionService(db, w.Clock).CreateAsync(other, w.Store.Id, Guid.NewGuid(), 100m, 1m,
            w.Clock.UtcNow, w.Clock.UtcNow.AddDays(1), TimeSpan.FromMinutes(5), Guid.NewGuid()),
        ["return"] = (w, db, other) => new EfReturnService(db, w.Clock).PrepareReceiptAsync(new PrepareReceiptReturnCommand(other, w.Store.Id, w.Terminal.Id,
            "JALLAVAN:RECEIPT:1:" + new string('a', 40), [new ReturnSelection(Guid.NewGuid(), 1m)], null, PaymentMethod.CASH, ReturnReasonCode.OTHER, "m", PlatformRole.MANAGER)),
        ["web order"] = (w, db, other) => new EfWebOrderService(db, w.Clock).TransitionAsync(
            new TransitionWebOrderCommand(other, Guid.NewGuid(), WebOrderState.PICKING, Guid.NewGuid(), "picker", w.Clock.UtcNow)),
    };

    /// <summary>
    /// The theory cases come from the table keys, so a new entry adds a case.
    /// </summary>
    public static TheoryData<string> Services => new(Calls.Keys);

    [Theory]
    [MemberData(nameof(Services))]
    public async Task A_command_naming_another_tenant_is_refused(string service)
    {
        var w = new SalesWorld(database);
        // The other tenant is a real stored tenant, yet the context stays scoped to the world's
        // tenant.
        var other = database.NewTenant("Other");
        await using var db = w.Db();
        await Assert.ThrowsAsync<UnauthorizedAccessException>(() => Calls[service](w, db, other.Id));
    }
}
