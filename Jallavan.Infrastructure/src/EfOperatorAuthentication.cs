/*
 * Authenticates operators on a registered device against an Entity Framework tenant database, and
 * issues, checks and revokes short-lived session tokens. Every public call reaches RequireDevice,
 * which confirms that the device's binding, credential, device, terminal, store and tenant are all
 * active. LoginAsync checks the password under a per-login PostgreSQL advisory lock, counts
 * failures toward a temporary lockout, and stores only the SHA-256 hash of a new random token.
 * CurrentAsync resolves a token back to its session and membership, and RequireAsync and
 * LogoutAsync build on it; logins, capability denials and logouts are saved as
 * OperatorSecurityEvent rows.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;
public sealed class EfOperatorAuthentication(
    ITenantDbContextFactory factory,
    IClock clock,
    DeviceReleaseChannel channel = DeviceReleaseChannel.LIVE) : IOperatorAuthentication
{
    /// <summary>
    /// Lowercase hex of SHA-256 over the UTF-8 bytes, always 64 characters; sessions keep only
    /// this, so LoginAsync and CurrentAsync must hash the same way for lookups to match.
    /// </summary>
    internal static string HashToken(string token) =>
        Convert.ToHexStringLower(SHA256.HashData(
            System.Text.Encoding.UTF8.GetBytes(token)));
    /// <summary>
    /// Trimming and invariant upper-casing make " alice " and "ALICE" the same key, but the
    /// equality query in LoginAsync matches only if stored logins are in this form.
    /// </summary>
    internal static string Normalize(string login) =>
        Guard.Text(login.Trim().ToUpperInvariant(), 128);
    internal static async Task RequireDevice(
        FoundationDbContext db, DeviceScope d, DateTimeOffset now,
        DeviceReleaseChannel channel, CancellationToken ct)
    {
        // The && chain short-circuits, so the empty-id checks run before any query and each query
        // runs only if the previous one matched; every failure gives the same error without saying
        // which link failed.
        var valid = d.TenantId != Guid.Empty && d.StoreId != Guid.Empty
            && d.TerminalId != Guid.Empty && d.DeviceId != Guid.Empty
            && d.CredentialId != Guid.Empty
            && await db.DeviceInstallationBindings.AnyAsync(x =>
                x.DeviceId == d.DeviceId
                && x.TerminalId == d.TerminalId && x.StoreId == d.StoreId
                && x.Channel == channel
                && x.Status == DeviceInstallationBindingStatus.ACTIVE, ct)
            && await db.CentralDeviceCredentials.AnyAsync(x =>
                x.Id == d.CredentialId && x.DeviceId == d.DeviceId
                && x.TerminalId == d.TerminalId && x.StoreId == d.StoreId
                && x.Status == CentralDeviceCredentialStatus.ACTIVE
                && x.ValidUntil > now, ct)
            && await db.Devices.AnyAsync(x =>
                x.Id == d.DeviceId && x.TerminalId == d.TerminalId
                && x.Status == DeviceStatus.ACTIVE, ct)
            && await db.Terminals.AnyAsync(x =>
                x.Id == d.TerminalId && x.StoreId == d.StoreId
                && x.Status == RecordStatus.ACTIVE, ct)
            && await db.Stores.AnyAsync(x =>
                x.Id == d.StoreId && x.Status == RecordStatus.ACTIVE, ct)
            && await db.Tenants.AnyAsync(x =>
                x.Id == d.TenantId && x.Status == RecordStatus.ACTIVE, ct);
        if (!valid)
            throw new UnauthorizedAccessException("OPERATOR_DEVICE_SCOPE_INVALID");
    }
    public async Task<OperatorLoginResult> LoginAsync(
        DeviceScope device, OperatorLoginRequest request,
        CancellationToken ct = default)
    {
        // Lengths are checked on the raw input before trimming; a rejection here uses the
        // wrong-password code but writes no event.
        if (string.IsNullOrWhiteSpace(request.Login) || request.Login.Length > 128
            || string.IsNullOrEmpty(request.Password) || request.Password.Length > 1024)
            throw new UnauthorizedAccessException("OPERATOR_AUTHENTICATION_FAILED");
        var login = Normalize(request.Login);
        await using var db = factory.Create(device.TenantId);
        await RequireDevice(db, device, clock.UtcNow, channel, ct);
        await using var tx = await db.Database.BeginTransactionAsync(
            IsolationLevel.ReadCommitted, ct);
        // pg_advisory_xact_lock is held until this transaction ends, so concurrent logins for the
        // same tenant and login run one at a time and the FailedAttempts increment below cannot
        // lose updates.
        await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({device.TenantId.ToString() + login},0))", ct);
        var user = await db.OperatorAccounts.SingleOrDefaultAsync(x => x.Login == login, ct);
        var member = user is null ? null
            : await db.OperatorMemberships.SingleOrDefaultAsync(
                x => x.OperatorId == user.Id && x.Active, ct);
        // && binds tighter than ||, so the lock applies only while now is before LockedUntilUtc;
        // while locked, the password is not checked.
        if (user is null || !user.Active || member is null
            || user.LockedUntilUtc is { } lockedUntil
                && clock.UtcNow < lockedUntil
            || !DeviceSecretHasher.Verify(request.Password, user.PasswordHash, user.PasswordSalt))
        {
            // Only an existing active account counts failures, and the count resets only on
            // success. Example: attempt 5 sets a lock until now plus 5 minutes; after it expires,
            // attempt 6 is still at least 5, so it locks again.
            if (user is { Active: true })
            {
                user.FailedAttempts++;
                if (user.FailedAttempts >= 5)
                    user.LockedUntilUtc = clock.UtcNow.AddMinutes(5);
            }
            db.Add(Event(device, user?.Id, "OPERATOR_LOGIN", "DENIED",
                "OPERATOR_AUTHENTICATION_FAILED", Guid.NewGuid()));
            await db.SaveChangesAsync(ct);
            // Committing before throwing keeps the counter and the DENIED event, which would
            // otherwise roll back when the transaction is disposed.
            await tx.CommitAsync(ct);
            throw new UnauthorizedAccessException("OPERATOR_AUTHENTICATION_FAILED");
        }
        user.FailedAttempts = 0;
        user.LockedUntilUtc = null;
        // 48 bytes encode to exactly 64 Base64 characters with no padding, so TrimEnd removes
        // nothing; the swaps make the token URL-safe, and it stays under CurrentAsync's
        // 256-character limit.
        var token = Convert.ToBase64String(
            RandomNumberGenerator.GetBytes(48)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        var session = new OperatorSession
        {
            Id = Guid.CreateVersion7(),
            TenantId = device.TenantId,
            OperatorId = user.Id,
            StoreId = device.StoreId,
            TerminalId = device.TerminalId,
            DeviceId = device.DeviceId,
            CredentialId = device.CredentialId,
            TokenHash = HashToken(token),
            ExpiresAtUtc = clock.UtcNow.AddMinutes(15)
        };
        db.Add(session);
        db.Add(Event(device, user.Id, "OPERATOR_LOGIN", "ALLOWED", "AUTHENTICATED", session.Id));
        await db.SaveChangesAsync(ct);
        await tx.CommitAsync(ct);
        // The raw token exists only in this return value; the database holds its hash.
        return new(token, Projection(session, member));
    }
    public async Task<AuthenticatedOperator> CurrentAsync(
        DeviceScope device, string token, CancellationToken ct = default)
    {
        if (string.IsNullOrWhiteSpace(token) || token.Length > 256)
            throw new UnauthorizedAccessException("OPERATOR_AUTHENTICATION_REQUIRED");
        await using var db = factory.Create(device.TenantId);
        await RequireDevice(db, device, clock.UtcNow, channel, ct);
        var hash = HashToken(token);
        var session = await db.OperatorSessions.AsNoTracking()
            .SingleOrDefaultAsync(x => x.TokenHash == hash && !x.Revoked, ct);
        // The session is valid only while ExpiresAtUtc is after now (there is no renewal), only
        // from the store, terminal, device and credential that logged in, and only while the
        // account is active.
        if (session is null || session.ExpiresAtUtc <= clock.UtcNow
            || session.StoreId != device.StoreId
            || session.TerminalId != device.TerminalId
            || session.DeviceId != device.DeviceId
            || session.CredentialId != device.CredentialId
            || !await db.OperatorAccounts.AnyAsync(
                x => x.Id == session.OperatorId && x.Active, ct))
            throw new UnauthorizedAccessException("OPERATOR_AUTHENTICATION_INVALID");
        var member = await db.OperatorMemberships.AsNoTracking().SingleOrDefaultAsync(
            x => x.OperatorId == session.OperatorId && x.Active, ct)
            ?? throw new UnauthorizedAccessException("OPERATOR_MEMBERSHIP_INVALID");
        return Projection(session, member);
    }
    public async Task<AuthenticatedOperator> RequireAsync(
        DeviceScope device, string token, string capability, CancellationToken ct = default)
    {
        if (!OperatorCapabilities.Known(capability))
            throw new UnauthorizedAccessException("OPERATOR_CAPABILITY_UNKNOWN");
        var actor = await CurrentAsync(device, token, ct);
        if (!actor.Capabilities.Contains(capability))
        {
            // CurrentAsync's context is already disposed, so the denial is saved through a new
            // context, without a transaction.
            await using var db = factory.Create(device.TenantId);
            db.Add(Event(device, actor.OperatorId, capability, "DENIED",
                "OPERATOR_CAPABILITY_REQUIRED", Guid.NewGuid()));
            await db.SaveChangesAsync(ct);
            throw new UnauthorizedAccessException("OPERATOR_CAPABILITY_REQUIRED");
        }
        return actor;
    }
    public async Task LogoutAsync(
        DeviceScope device, string token, CancellationToken ct = default)
    {
        var actor = await CurrentAsync(device, token, ct);
        await using var db = factory.Create(device.TenantId);
        // CurrentAsync read the session untracked, so it is reloaded here tracked for the Revoked
        // change to be saved; revoked rows then fail CurrentAsync's lookup.
        var session = await db.OperatorSessions.SingleAsync(x => x.Id == actor.SessionId, ct);
        session.Revoked = true;
        db.Add(Event(device, actor.OperatorId, "OPERATOR_LOGOUT", "ALLOWED",
            "REVOKED", session.Id));
        await db.SaveChangesAsync(ct);
    }
    /// <summary>
    /// A JSON null literal yields null and becomes OPERATOR_POLICY_INVALID, while malformed JSON
    /// throws JsonException instead.
    /// </summary>
    private static AuthenticatedOperator Projection(
        OperatorSession s, OperatorMembership member) => new(
        s.OperatorId, s.TenantId, s.StoreId, s.TerminalId, s.DeviceId, s.Id,
        s.ExpiresAtUtc,
        OperatorCapabilities.Resolve(
            member.Role,
            JsonSerializer.Deserialize<Dictionary<string, bool>>(
                member.CapabilityOverridesJson)
            ?? throw new UnauthorizedAccessException("OPERATOR_POLICY_INVALID")));
    /// <summary>
    /// Failed logins pass a fresh correlation id, while successes and logouts pass the session id;
    /// an unknown login records a null OperatorId.
    /// </summary>
    private OperatorSecurityEvent Event(DeviceScope d, Guid? user, string operation,
        string result, string reason, Guid correlation) => new()
        {
            Id = Guid.CreateVersion7(), TenantId = d.TenantId, OperatorId = user,
            StoreId = d.StoreId, TerminalId = d.TerminalId, DeviceId = d.DeviceId,
            Operation = operation, Result = result, ReasonCode = reason,
            CorrelationId = correlation, AtUtc = clock.UtcNow
        };
}
