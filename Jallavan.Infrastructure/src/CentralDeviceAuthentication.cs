/*
 * Authenticates devices by credential id and secret, issues short-lived tokens, re-checks those
 * tokens against stored credentials, and lets managers issue, rotate or revoke credentials.
 * Authentication finds the credential with a tenantless context, then opens one scoped to its
 * tenant to check the device chain, record the login and handshake the sync checkpoint in one
 * save. Token validation rereads the credential each time, so revocation or expiry ends a token
 * before its own expiry.
 */
using System.Security.Cryptography;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfCentralDeviceAuthentication(ITenantDbContextFactory factory, CentralTokenProtector tokens, IClock clock)
    : ICentralDeviceAuthentication
{
    public async Task<DeviceToken?> AuthenticateAsync(string credentialId, string secret, string protocolVersion, CancellationToken ct = default)
    {
        // Any protocol version other than "1" returns null rather than throwing.
        if (protocolVersion != "1") return null;
        // The tenant is unknown before this call. The query is global-filter free and
        // constrained to the credential id: never expose a list result.
        await using var discovery = factory.Create(Guid.Empty);
        var found = await discovery.CentralDeviceCredentials.IgnoreQueryFilters().AsNoTracking()
            .SingleOrDefaultAsync(x => x.CredentialId == credentialId, ct);
        // Unknown id, inactive or expired credential, and wrong secret all return the same null. A
        // credential whose ValidUntil equals the current time already counts as expired.
        if (found is null || found.Status != CentralDeviceCredentialStatus.ACTIVE || clock.UtcNow >= found.ValidUntil ||
            !DeviceSecretHasher.Verify(secret, found.SecretHash, found.SecretSalt)) return null;
        await using var db = factory.Create(found.TenantId);
        // The credential is reloaded as a tracked entity in the tenant context so that
        // RecordAuthentication is persisted by the later save.
        var credential = await db.CentralDeviceCredentials.SingleAsync(x => x.Id == found.Id, ct);
        // The device must sit on the credential's terminal, and the terminal in the credential's
        // store, each active, or authentication fails.
        var device = await db.Devices.SingleOrDefaultAsync(x => x.Id == credential.DeviceId && x.TerminalId == credential.TerminalId && x.Status == DeviceStatus.ACTIVE, ct);
        var terminal = await db.Terminals.SingleOrDefaultAsync(x => x.Id == credential.TerminalId && x.StoreId == credential.StoreId && x.Status == RecordStatus.ACTIVE, ct);
        var store = await db.Stores.SingleOrDefaultAsync(x => x.Id == credential.StoreId && x.Status == RecordStatus.ACTIVE, ct);
        if (device is null || terminal is null || store is null) return null;
        credential.RecordAuthentication(clock.UtcNow);
        var checkpoint = await db.CentralSyncCheckpoints.SingleOrDefaultAsync(x => x.DeviceId == credential.DeviceId, ct);
        // The first successful authentication for a device creates its checkpoint.
        if (checkpoint is null) { checkpoint = new CentralSyncCheckpoint(credential.TenantId, credential.DeviceId); db.Add(checkpoint); }
        checkpoint.Handshake(clock.UtcNow);
        // The authentication record and the checkpoint handshake are saved together.
        await db.SaveChangesAsync(ct);
        var scope = new DeviceScope(credential.TenantId, credential.StoreId, credential.TerminalId, credential.DeviceId, credential.Id);
        // The token lasts the earlier of fifteen minutes or the credential's ValidUntil, e.g. at
        // 10:00 with ValidUntil 10:05 it expires at 10:05.
        var expiry = new[] { clock.UtcNow.AddMinutes(15), credential.ValidUntil }.Min();
        return new DeviceToken(tokens.Issue(scope, expiry), expiry, "1", checkpoint.Version);
    }

    public async Task<DeviceScope?> ValidateTokenAsync(string token, CancellationToken ct = default)
    {
        var parsed = tokens.Validate(token);
        if (parsed is null || clock.UtcNow >= parsed.Value.Expiry) return null;
        var scope = parsed.Value.Scope;
        await using var db = factory.Create(scope.TenantId);
        // Every scope field must still match one active, unexpired credential.
        var valid = await db.CentralDeviceCredentials.AsNoTracking().AnyAsync(x => x.Id == scope.CredentialId && x.DeviceId == scope.DeviceId && x.StoreId == scope.StoreId && x.TerminalId == scope.TerminalId && x.Status == CentralDeviceCredentialStatus.ACTIVE && clock.UtcNow < x.ValidUntil, ct);
        return valid ? scope : null;
    }
}

public sealed class EfCentralDeviceCredentialAdministration(ITenantDbContextFactory factory, IClock clock)
    : ICentralDeviceCredentialAdministration
{
    public async Task<IssuedDeviceCredential> IssueOrRotateAsync(DeviceCredentialAdminCommand c, CancellationToken ct = default)
    {
        RequireManager(c.Actor, c.ActorRole);
        // Thirty-six random bytes give a 48-character Base64 secret; only its hash and salt are
        // stored, and the plain secret leaves solely in the result.
        var secret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(36));
        var (hash, salt) = DeviceSecretHasher.Create(secret);
        await using var db = factory.Create(c.TenantId);
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable, ct);
        // The advisory lock is keyed on the tenant and device ids and released when the
        // transaction ends, so concurrent issue or rotate calls for one device run one after
        // another.
        await db.Database.ExecuteSqlInterpolatedAsync(
            $"SELECT pg_advisory_xact_lock(hashtextextended({c.TenantId.ToString() + c.DeviceId.ToString()},0))",
            ct);
        var bound = await db.Devices.AnyAsync(x => x.Id == c.DeviceId && x.TerminalId == c.TerminalId && x.Status == DeviceStatus.ACTIVE, ct)
            && await db.Terminals.AnyAsync(x => x.Id == c.TerminalId && x.StoreId == c.StoreId && x.Status == RecordStatus.ACTIVE, ct);
        if (!bound) throw new UnauthorizedAccessException("DEVICE_SCOPE_INVALID");
        // Without an active credential a new one is built with "dev_" plus 36 hex characters as
        // its id.
        var credential = await db.CentralDeviceCredentials.SingleOrDefaultAsync(x => x.DeviceId == c.DeviceId && x.Status == CentralDeviceCredentialStatus.ACTIVE, ct)
            ?? new CentralDeviceCredential(c.TenantId, c.StoreId, c.TerminalId, c.DeviceId, "dev_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(18)), hash, salt, c.ValidUntilUtc, clock.UtcNow);
        // A Detached entity is the one just constructed; a tracked one is the existing credential,
        // rotated in place with its CredentialId kept.
        if (db.Entry(credential).State == EntityState.Detached) db.Add(credential);
        else credential.Rotate(hash, salt, c.ValidUntilUtc, clock.UtcNow);
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        return new IssuedDeviceCredential(credential.CredentialId, secret, credential.ValidUntil);
    }
    public async Task RevokeAsync(Guid tenantId, Guid deviceId, string actor, PlatformRole actorRole, CancellationToken ct = default)
    {
        RequireManager(actor, actorRole);
        await using var db = factory.Create(tenantId);
        // Revoking when the device has no active credential throws instead of doing nothing.
        var credential = await db.CentralDeviceCredentials.SingleOrDefaultAsync(x => x.DeviceId == deviceId && x.Status == CentralDeviceCredentialStatus.ACTIVE, ct) ?? throw new InvalidOperationException("ACTIVE_CREDENTIAL_NOT_FOUND");
        credential.Revoke(clock.UtcNow);
        await db.SaveChangesAsync(ct);
    }
    /// <summary>
    /// The actor must be non-blank and hold the MANAGER role.
    /// </summary>
    private static void RequireManager(string actor, PlatformRole role) { if (string.IsNullOrWhiteSpace(actor) || role != PlatformRole.MANAGER) throw new UnauthorizedAccessException("MANAGER_REQUIRED"); }
}

/// <summary>
/// Carries the code SYNC_WRITE_CONTENTION as its message and keeps the underlying exception as the
/// inner one.
/// </summary>
public sealed class SyncWriteContentionException(Exception inner)
    : InvalidOperationException("SYNC_WRITE_CONTENTION", inner);
