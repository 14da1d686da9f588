/*
 * Disables and provisions tenant operator accounts, but only for platform administrators when the
 * configured release channel is TESTER and the operation id is not empty. Each method opens a
 * tenant-scoped context with a serializable transaction and requires an active TESTER device
 * installation binding. It then looks for an earlier security event with the same operation id, so
 * a repeated call replays the first result instead of writing twice. New changes and their audit
 * event are saved together before the commit.
 */
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfOperatorAdministration(ITenantDbContextFactory factory, IClock clock, DeviceReleaseChannel channel) : IOperatorAdministration
{
    private ITenantDbContextFactory Factory = factory;
    private IClock Clock = clock;
    private readonly DeviceReleaseChannel Channel = channel;
    public async Task DisableTesterAsync(OperatorDisableCommand c, CancellationToken ct = default)
    {
        CapabilityAuthorization.PlatformAdmin(c.Actor);
        // The channel is fixed at construction, so outside TESTER every call fails before any
        // database access; an empty operation id is refused because it is the replay key.
        if (Channel != DeviceReleaseChannel.TESTER || c.OperationId == Guid.Empty) throw new UnauthorizedAccessException("TESTER_OPERATOR_PROVISIONING_ONLY");
        Guard.Text(c.Reason, 1000);
        await using var db = Factory.Create(c.TenantId);
        // Serializable isolation keeps the replay lookup and the writes consistent when two calls
        // with the same operation id race.
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        if (!await db.DeviceInstallationBindings.AnyAsync(x => x.Channel == DeviceReleaseChannel.TESTER && x.Status == DeviceInstallationBindingStatus.ACTIVE, ct))
            throw new UnauthorizedAccessException("TESTER_TENANT_SCOPE_REQUIRED");
        // A matching disable event means this operation already committed; SingleOrDefaultAsync
        // throws if more than one event matches.
        var previous = await db.OperatorSecurityEvents.SingleOrDefaultAsync(x => x.CorrelationId == c.OperationId && x.Operation == "OPERATOR_DISABLE", ct);
        if (previous is not null) {
            // A replayed operation id that names a different operator is rejected instead of being
            // treated as done.
            if (previous.OperatorId != c.OperatorId) throw new InvalidOperationException("OPERATOR_DISABLE_REPLAY_MISMATCH");
            return;
        }
        // SingleAsync throws when no account has this id, leaving the transaction uncommitted.
        var account = await db.OperatorAccounts.SingleAsync(x => x.Id == c.OperatorId, ct);
        account.Active = false;
        // Memberships are deactivated and open sessions revoked as well, so existing logins stop
        // working along with future ones.
        foreach (var row in await db.OperatorMemberships.Where(x => x.OperatorId == c.OperatorId).ToListAsync(ct)) row.Active = false;
        foreach (var session in await db.OperatorSessions.Where(x => x.OperatorId == c.OperatorId && !x.Revoked).ToListAsync(ct)) session.Revoked = true;
        db.Add(new OperatorSecurityEvent { Id = Guid.CreateVersion7(), TenantId = c.TenantId, OperatorId = c.OperatorId, Operation = "OPERATOR_DISABLE", Result = "ALLOWED", ReasonCode = "TRUSTED_PLATFORM_COMMISSIONING", CorrelationId = c.OperationId, AtUtc = Clock.UtcNow });
        // Changes and the audit event are saved in one batch; if saving or committing fails, the
        // disposed transaction does not commit.
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
    }

    public async Task<Guid> ProvisionTesterAsync(OperatorProvisionCommand c, CancellationToken ct = default)
    {
        CapabilityAuthorization.PlatformAdmin(c.Actor);
        if (Channel != DeviceReleaseChannel.TESTER || c.OperationId == Guid.Empty)
            throw new UnauthorizedAccessException("TESTER_OPERATOR_PROVISIONING_ONLY");
        // Reason and role checks run before any database work, so input they reject fails before a
        // transaction opens.
        Guard.Text(c.Reason, 1000); OperatorCapabilities.Resolve(c.Role, c.CapabilityOverrides);
        // The login is normalized once and used both for storing and for the replay comparison, so
        // both sides are in the same form.
        var login = EfOperatorAuthentication.Normalize(c.Login);
        await using var db = Factory.Create(c.TenantId);
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // Unlike disabling, provisioning also requires the tenant row itself to be ACTIVE.
        var tenantScoped = await db.Tenants.AnyAsync(x => x.Id == c.TenantId && x.Status == RecordStatus.ACTIVE, ct)
            && await db.DeviceInstallationBindings.AnyAsync(x => x.Channel == DeviceReleaseChannel.TESTER && x.Status == DeviceInstallationBindingStatus.ACTIVE, ct);
        if (!tenantScoped) throw new UnauthorizedAccessException("TESTER_TENANT_SCOPE_REQUIRED");
        var previous = await db.OperatorSecurityEvents.AsNoTracking()
            .SingleOrDefaultAsync(x => x.CorrelationId == c.OperationId && x.Operation == "OPERATOR_PROVISION", ct);
        if (previous is not null) {
            var old = await db.OperatorAccounts.SingleAsync(x => x.Id == previous.OperatorId, ct);
            var oldM = await db.OperatorMemberships.SingleAsync(x => x.OperatorId == old.Id, ct);
            // A replay must repeat every input: normalized login, a password that verifies against
            // the stored hash and salt, role, and overrides. Overrides are sorted by key before
            // comparing, so {b:true, a:false} equals {a:false, b:true}, while a changed value or
            // an extra key throws.
            if (old.Login != login || !DeviceSecretHasher.Verify(c.Password, old.PasswordHash, old.PasswordSalt)
                || oldM.Role != c.Role
                || !JsonSerializer.Deserialize<Dictionary<string, bool>>(oldM.CapabilityOverridesJson)!.OrderBy(x => x.Key)
                    .SequenceEqual(c.CapabilityOverrides.OrderBy(x => x.Key)))
                throw new InvalidOperationException("OPERATOR_PROVISION_REPLAY_MISMATCH");
            return old.Id;
        }
        var (hash, salt) = DeviceSecretHasher.Create(c.Password);
        var id = Guid.CreateVersion7();
        db.Add(new OperatorAccount { Id = id, TenantId = c.TenantId, Login = login, PasswordHash = hash, PasswordSalt = salt });
        db.Add(new OperatorMembership { Id = Guid.CreateVersion7(), TenantId = c.TenantId, OperatorId = id, Role = c.Role,
            CapabilityOverridesJson = JsonSerializer.Serialize(c.CapabilityOverrides) });
        db.Add(new OperatorSecurityEvent { Id = Guid.CreateVersion7(), TenantId = c.TenantId, OperatorId = id, Operation = "OPERATOR_PROVISION", Result = "ALLOWED",
            ReasonCode = "TRUSTED_PLATFORM_COMMISSIONING", CorrelationId = c.OperationId, AtUtc = Clock.UtcNow });
        // A first call returns the new id; a matching replay returns the id stored by the first
        // call.
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct); return id;
    }
}
