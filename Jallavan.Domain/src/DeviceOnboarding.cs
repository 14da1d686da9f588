/*
 * Models onboarding a device onto a store terminal: a one-time activation code, a nonce challenge
 * issued against that code, the binding that ties a device installation to the terminal, and an
 * audit row for each lifecycle action. A code stores a hashed, salted secret plus a protected
 * copy, and stays usable until it is consumed, revoked, expired or out of attempts. A challenge
 * copies the tenant and id of its code and can be consumed once before it expires. A binding ends
 * either through Supersede, which names the successor device, or through Revoke.
 */
namespace Jallavan.Domain;

public sealed class DeviceActivationCode : Entity
{
    public string CodeId { get; private set; } = "";
    public string SecretHash { get; private set; } = "";
    public string SecretSalt { get; private set; } = "";
    public string ProtectedOneTimeSecret { get; private set; } = "";
    public string RequestFingerprint { get; private set; } = "";
    public string IssuedBy { get; private set; } = "";
    public string Reason { get; private set; } = "";
    public long Version { get; private set; } = 1;
    DeviceActivationCode() { }
    public DeviceActivationCode(
        Guid tenantId, Guid storeId, Guid terminalId, DeviceReleaseChannel channel, DeviceActivationPurpose purpose,
        string codeId, string secretHash, string secretSalt, string protectedOneTimeSecret,
        DateTimeOffset expiresAtUtc, int maximumAttempts, Guid operationId, string requestFingerprint,
        string actor, string reason, DateTimeOffset issuedAtUtc)
    {
        // All four scope ids must be non-empty; the constructor does not compare the store and
        // terminal with each other.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || terminalId == Guid.Empty || operationId == Guid.Empty)
            throw new ArgumentException("Activation scope is required.");
        // Expiry must fall strictly after issue, and the attempt limit must lie between 1 and 20
        // inclusive, so 0 or 21 is rejected and 20 is accepted.
        if (expiresAtUtc <= issuedAtUtc || maximumAttempts is < 1 or > 20)
            throw new ArgumentException("Activation lifetime or attempt limit is invalid.");
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; Channel = channel; Purpose = purpose;
        CodeId = Guard.Text(codeId, 80); SecretHash = Guard.Text(secretHash, 256); SecretSalt = Guard.Text(secretSalt, 128);
        ProtectedOneTimeSecret = Guard.Text(protectedOneTimeSecret, 2048); ExpiresAtUtc = Guard.Utc(expiresAtUtc);
        MaximumAttempts = maximumAttempts; IssueOperationId = operationId; RequestFingerprint = Guard.Text(requestFingerprint, 64);
        IssuedBy = Guard.Text(actor, 256); Reason = Guard.Text(reason, 1000); IssuedAtUtc = Guard.Utc(issuedAtUtc);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public DeviceReleaseChannel Channel { get; private set; }
    public DeviceActivationPurpose Purpose { get; private set; }
    /// <summary>
    /// The constructor does not assign this, so a new code starts at the enum's default value;
    /// Failed, Consume and Revoke move it away from ACTIVE.
    /// </summary>
    public DeviceActivationCodeStatus Status { get; private set; }
    public DateTimeOffset IssuedAtUtc { get; private set; }
    public DateTimeOffset ExpiresAtUtc { get; private set; }
    public DateTimeOffset? ConsumedAtUtc { get; private set; }
    public int FailedAttempts { get; private set; }
    public int MaximumAttempts { get; private set; }
    public Guid IssueOperationId { get; private set; }
    /// <summary>
    /// A code is usable only while all three conditions hold. For example, with expiry at 10:00, a
    /// call at exactly 10:00 fails, and with MaximumAttempts 3, a count of 3 fails even if Status
    /// still reads ACTIVE.
    /// </summary>
    public bool Available(DateTimeOffset now) => Status == DeviceActivationCodeStatus.ACTIVE && now < ExpiresAtUtc && FailedAttempts < MaximumAttempts;
    public void Failed(DateTimeOffset now)
    {
        if (Status != DeviceActivationCodeStatus.ACTIVE) throw new InvalidOperationException("ACTIVATION_CODE_UNAVAILABLE");
        // The count rises before the limit check. With MaximumAttempts 3, the third failure brings
        // the count to 3 and revokes the code, and a fourth call then throws because the status is
        // no longer ACTIVE. Expiry is not checked here, so failures still count after the code has
        // expired.
        FailedAttempts++;
        if (FailedAttempts >= MaximumAttempts) Status = DeviceActivationCodeStatus.REVOKED;
        Touch();
    }
    /// <summary>
    /// Goes through Available, so an expired or exhausted code throws even while its Status reads
    /// ACTIVE.
    /// </summary>
    public void Consume(DateTimeOffset now) { if (!Available(now)) throw new InvalidOperationException("ACTIVATION_CODE_UNAVAILABLE"); Status = DeviceActivationCodeStatus.CONSUMED; ConsumedAtUtc = Guard.Utc(now); Touch(); }
    /// <summary>
    /// Does nothing unless the code is ACTIVE. The revocation time is written to ConsumedAtUtc, so
    /// that field alone cannot tell consumption from revocation, while revocation through Failed
    /// leaves it unset; read Status to tell them apart.
    /// </summary>
    public void Revoke(DateTimeOffset now) { if (Status == DeviceActivationCodeStatus.ACTIVE) { Status = DeviceActivationCodeStatus.REVOKED; ConsumedAtUtc = Guard.Utc(now); Touch(); } }
}
public sealed class DeviceActivationChallenge : Entity
{
    public string NonceHash { get; private set; } = "";
    public string ProtectedNonce { get; private set; } = "";
    public string ContextFingerprint { get; private set; } = "";
    DeviceActivationChallenge() { }
    /// <summary>
    /// Takes the tenant and id from the code but never checks the code's status or expiry, and the
    /// challenge's expiry is not bounded by the code's.
    /// </summary>
    public DeviceActivationChallenge(DeviceActivationCode code,string nonceHash,string protectedNonce,string contextFingerprint,Guid operationId,DateTimeOffset issuedAtUtc,DateTimeOffset expiresAtUtc)
    {
        // Requires a non-empty operation id and an expiry strictly after the issue time.
        if (operationId == Guid.Empty || expiresAtUtc <= issuedAtUtc) throw new ArgumentException("Challenge is invalid.");
        TenantId = code.TenantId; ActivationCodeId = code.Id; OperationId = operationId; NonceHash = Guard.Text(nonceHash, 64);
        ProtectedNonce = Guard.Text(protectedNonce, 2048); ContextFingerprint = Guard.Text(contextFingerprint, 64);
        IssuedAtUtc = Guard.Utc(issuedAtUtc); ExpiresAtUtc = Guard.Utc(expiresAtUtc);
    }
    public Guid TenantId { get; private set; }
    public Guid ActivationCodeId { get; private set; }
    public Guid OperationId { get; private set; }
    public DeviceActivationChallengeStatus Status { get; private set; }
    public DateTimeOffset IssuedAtUtc { get; private set; }
    public DateTimeOffset ExpiresAtUtc { get; private set; }
    public DateTimeOffset? ConsumedAtUtc { get; private set; }
    /// <summary>
    /// Single use: it requires ISSUED status and a time strictly before expiry, so a second call,
    /// or a call at the exact expiry instant, throws.
    /// </summary>
    public void Consume(DateTimeOffset now) { if (Status != DeviceActivationChallengeStatus.ISSUED || now >= ExpiresAtUtc) throw new InvalidOperationException("ACTIVATION_CHALLENGE_UNAVAILABLE"); Status = DeviceActivationChallengeStatus.CONSUMED; ConsumedAtUtc = Guard.Utc(now); Touch(); }
}
public sealed class DeviceInstallationBinding : Entity
{
    public string InstallationId { get; private set; } = "";
    public string DeviceLabel { get; private set; } = "";
    public long Version { get; private set; } = 1;
    DeviceInstallationBinding() { }
    public DeviceInstallationBinding(Guid tenantId, Guid storeId, Guid terminalId, Device device, DeviceReleaseChannel channel, string installationId, string deviceLabel, Guid activationOperationId, Guid? predecessorDeviceId, DateTimeOffset activatedAtUtc)
    {
        // The device must belong to the same tenant and terminal as the binding; its store is not
        // compared, so storeId is taken as given.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || terminalId == Guid.Empty || activationOperationId == Guid.Empty || device.TenantId != tenantId || device.TerminalId != terminalId) throw new ArgumentException("Binding scope is invalid.");
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; DeviceId = device.Id; Channel = channel;
        InstallationId = Guard.Text(installationId, 128); DeviceLabel = Guard.Text(deviceLabel, 160);
        ActivationOperationId = activationOperationId; PredecessorDeviceId = predecessorDeviceId; ActivatedAtUtc = Guard.Utc(activatedAtUtc);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid DeviceId { get; private set; }
    public DeviceReleaseChannel Channel { get; private set; }
    public DeviceInstallationBindingStatus Status { get; private set; }
    public Guid ActivationOperationId { get; private set; }
    public Guid? PredecessorDeviceId { get; private set; }
    public Guid? SuccessorDeviceId { get; private set; }
    public DateTimeOffset ActivatedAtUtc { get; private set; }
    public DateTimeOffset? EndedAtUtc { get; private set; }
    /// <summary>
    /// Unlike Revoke, this throws when the binding is not ACTIVE or the successor id is empty, so
    /// superseding twice fails loudly.
    /// </summary>
    public void Supersede(Guid successorDeviceId, DateTimeOffset now) { if (Status != DeviceInstallationBindingStatus.ACTIVE || successorDeviceId == Guid.Empty) throw new InvalidOperationException("DEVICE_BINDING_NOT_ACTIVE"); Status = DeviceInstallationBindingStatus.SUPERSEDED; SuccessorDeviceId = successorDeviceId; EndedAtUtc = Guard.Utc(now); Touch(); }
    /// <summary>
    /// Silently ignores bindings that are already superseded or revoked, which keeps their first
    /// EndedAtUtc.
    /// </summary>
    public void Revoke(DateTimeOffset now) { if (Status == DeviceInstallationBindingStatus.ACTIVE) { Status = DeviceInstallationBindingStatus.REVOKED; EndedAtUtc = Guard.Utc(now); Touch(); } }
}
/// <summary>
/// Evidence of one device lifecycle action: every value is set once in the constructor, and no
/// method here changes it afterwards.
/// </summary>
public sealed class DeviceLifecycleMutation : Entity
{
    public string RequestFingerprint { get; private set; } = "";
    public string Actor { get; private set; } = "";
    public string Reason { get; private set; } = "";
    DeviceLifecycleMutation() { }
    public DeviceLifecycleMutation(Guid tenantId, Guid storeId, Guid terminalId, Guid deviceId, Guid? predecessorDeviceId, DeviceReleaseChannel channel, DeviceLifecycleAction action, Guid operationId, string requestFingerprint, string actor, string reason, DateTimeOffset occurredAtUtc)
    {
        // The five ids are required, while PredecessorDeviceId may be null; the fingerprint is
        // limited to 64 and the reason to 1000 through Guard.
        if (tenantId == Guid.Empty || storeId == Guid.Empty || terminalId == Guid.Empty || deviceId == Guid.Empty || operationId == Guid.Empty) throw new ArgumentException("Lifecycle evidence is invalid.");
        TenantId = tenantId; StoreId = storeId; TerminalId = terminalId; DeviceId = deviceId; PredecessorDeviceId = predecessorDeviceId;
        Channel = channel; Action = action; OperationId = operationId; RequestFingerprint = Guard.Text(requestFingerprint, 64);
        Actor = Guard.Text(actor, 256); Reason = Guard.Text(reason, 1000); OccurredAtUtc = Guard.Utc(occurredAtUtc);
    }
    public Guid TenantId { get; private set; }
    public Guid StoreId { get; private set; }
    public Guid TerminalId { get; private set; }
    public Guid DeviceId { get; private set; }
    public Guid? PredecessorDeviceId { get; private set; }
    public DeviceReleaseChannel Channel { get; private set; }
    public DeviceLifecycleAction Action { get; private set; }
    public Guid OperationId { get; private set; }
    public DateTimeOffset OccurredAtUtc { get; private set; }
}
