/*
 * Plain data holders for operator login accounts, tenant role memberships, sessions bound to a
 * store, terminal, device and credential, and security event log rows. Unlike the `Entity` types,
 * these have public setters and no constructor checks, so callers must enforce any rule about
 * failed attempts, lockout, session expiry or revocation. A session keeps only `TokenHash`, not
 * the token itself.
 */
namespace Jallavan.Domain;

public sealed class OperatorAccount { public Guid Id { get; set; } public Guid TenantId { get; set; } public string Login { get; set; } = ""; public string PasswordHash { get; set; } = ""; public string PasswordSalt { get; set; } = ""; public bool Active { get; set; } = true; public int FailedAttempts { get; set; } public DateTimeOffset? LockedUntilUtc { get; set; } }
/// <summary>
/// `CapabilityOverridesJson` defaults to `"{}"`, an empty JSON object, so a new membership carries
/// no overrides.
/// </summary>
public sealed class OperatorMembership { public Guid Id { get; set; } public Guid TenantId { get; set; } public Guid OperatorId { get; set; } public PlatformRole Role { get; set; } public bool Active { get; set; } = true; public string CapabilityOverridesJson { get; set; } = "{}"; }
public sealed class OperatorSession
{
    public Guid Id { get; set; } public Guid TenantId { get; set; } public Guid OperatorId { get; set; } public Guid StoreId { get; set; } public Guid TerminalId { get; set; } public Guid DeviceId { get; set; } public Guid CredentialId { get; set; }
    public string TokenHash { get; set; } = ""; public DateTimeOffset ExpiresAtUtc { get; set; } public bool Revoked { get; set; }
}
/// <summary>
/// Operator, store, terminal, device and sale are nullable here, so an event can be logged before
/// some of those ids are known.
/// </summary>
public sealed class OperatorSecurityEvent { public Guid Id { get; set; } public Guid TenantId { get; set; } public Guid? OperatorId { get; set; } public Guid? StoreId { get; set; } public Guid? TerminalId { get; set; } public Guid? DeviceId { get; set; } public string Operation { get; set; } = ""; public string Result { get; set; } = ""; public string ReasonCode { get; set; } = ""; public Guid CorrelationId { get; set; } public Guid? SaleId { get; set; } public DateTimeOffset AtUtc { get; set; } }
