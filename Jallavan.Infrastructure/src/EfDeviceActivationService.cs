/*
 * Runs the activation of a point-of-sale device against a terminal with one-time codes. An
 * administrator issues a code, a device may preview it, then begins activation to get a signed
 * challenge, then completes activation to get a central credential, which the later history and
 * identity queries require. Codes and challenges are first found in an unfiltered context created
 * for Guid.Empty, and the work then runs in a context scoped to the owning tenant. Writes hold a
 * per tenant, terminal and channel advisory lock inside their transaction, and each write is
 * idempotent by operation id. A request fingerprint is compared on replay, and the stored secret
 * is returned with the replayed flag set.
 */
using System.Security.Cryptography;
using System.Text;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

/// <summary>
/// The runtimeChannel parameter is the release channel this instance serves; the preview, issue,
/// begin and complete calls reject any command for another channel before doing anything else.
/// </summary>
public sealed class EfDeviceActivationService(ITenantDbContextFactory factory, IClock clock,
    IActivationResultProtector protector, DeviceReleaseChannel runtimeChannel)
    : IDeviceActivationAdministration, IDeviceActivationService
{
    /// <summary>
    /// Begin sets a challenge to expire five minutes after it is created, and Complete refuses it
    /// from that instant on.
    /// </summary>
    private static readonly TimeSpan ChallengeLifetime = TimeSpan.FromMinutes(5);
    /// <summary>
    /// A credential issued by Complete expires 90 days after completion; the same expiry is stored
    /// on the credential and on its receipt.
    /// </summary>
    private static readonly TimeSpan CredentialLifetime = TimeSpan.FromDays(90);
    /// <summary>
    /// Checks a code without changing it: a wrong secret here records no failed attempt and nothing
    /// is consumed. Channel mismatch, unavailability and a bad secret all give the same error.
    /// </summary>
    public async Task<DeviceActivationPreviewResult> PreviewAsync(PreviewDeviceActivationCommand c, CancellationToken ct = default)
    {
        if (c.Channel != runtimeChannel) throw new DeviceActivationException("ACTIVATION_CHANNEL_AUTHORITY_MISMATCH");
        DeviceActivationPolicy.RequireAuthority(c.Channel, c.AuthorityHost);
        var (codeId, secret) = ParseCode(c.ActivationCode);
        // The discovery context ignores query filters, so it can find a code in any tenant; the
        // cast to Guid? makes an unknown code id give null, which then raises
        // ACTIVATION_CODE_INVALID.
        await using var discovery = factory.Create(Guid.Empty);
        var tenantId = await discovery.DeviceActivationCodes.IgnoreQueryFilters()
            .Where(x => x.CodeId == codeId).Select(x => (Guid?)x.TenantId).SingleOrDefaultAsync(ct) ?? throw new DeviceActivationException("ACTIVATION_CODE_INVALID");
        await using var db = factory.Create(tenantId);
        var code = await db.DeviceActivationCodes.SingleAsync(x => x.CodeId == codeId, ct);
        if (code.Channel != c.Channel || !code.Available(clock.UtcNow) || !DeviceSecretHasher.Verify(secret, code.SecretHash, code.SecretSalt))
            throw new DeviceActivationException("ACTIVATION_CODE_UNAVAILABLE");
        // The code's terminal must still be active in the code's store; if it is not, SingleAsync
        // throws rather than returning a domain error.
        var terminal = await db.Terminals.AsNoTracking().SingleAsync(x => x.Id == code.TerminalId && x.StoreId == code.StoreId && x.Status == RecordStatus.ACTIVE, ct);
        return new DeviceActivationPreviewResult(terminal.Id, terminal.Code, terminal.Name, CanonicalTerminalLabel(terminal.Code), code.Purpose);
    }

    public async Task<IssuedDeviceActivationCode> IssueAsync(IssueDeviceActivationCodeCommand c, CancellationToken ct = default)
    {
        if (c.Channel != runtimeChannel) throw new DeviceActivationException("ACTIVATION_CHANNEL_AUTHORITY_MISMATCH");
        // Only OWNER and ADMIN may issue codes, and the actor must be named.
        if (string.IsNullOrWhiteSpace(c.Actor) || c.ActorRole is not PlatformRole.OWNER and not PlatformRole.ADMIN and not PlatformRole.OWNER)
            throw new UnauthorizedAccessException("MANAGER_REQUIRED");
        // The expiry must fall after now and at most 24 hours later, so a code issued at 10:00 may
        // run until 10:00 the next day but no later.
        if (c.OperationId == Guid.Empty || c.ValidUntilUtc <= clock.UtcNow || c.ValidUntilUtc > clock.UtcNow.AddHours(24))
            throw new DeviceActivationException("ACTIVATION_CODE_POLICY_INVALID");
        // A retry with the same OperationId must produce this exact string, so any changed field
        // makes it differ. The expiry is formatted with "O", so it keeps sub-second precision.
        var fingerprint = Hash($"{c.TenantId:N}|{c.StoreId:N}|{c.TerminalId:N}|{c.Channel}|{c.Purpose}|{c.ValidUntilUtc:O}|{c.MaximumAttempts}|{c.Actor}|{c.Reason}");
        await using var db = factory.Create(c.TenantId);
        await using var tx = await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted, ct);
        // The lock is taken before the idempotency lookup, so two concurrent calls with one
        // OperationId run one after the other. Under ReadCommitted, the second call then sees the
        // row the first one committed.
        await Lock(db, c.TenantId, c.TerminalId, c.Channel, ct);
        var existing = await db.DeviceActivationCodes.SingleOrDefaultAsync(x => x.IssueOperationId == c.OperationId, ct);
        // A replay unprotects the stored secret, so the caller gets the same code string and the
        // original expiry. Scope and expiry are not rechecked on this path.
        if (existing != null) { RequireFingerprint(existing.RequestFingerprint, fingerprint); return new IssuedDeviceActivationCode(FormatCode(existing.CodeId, protector.Unprotect(existing.ProtectedOneTimeSecret)), existing.ExpiresAtUtc, existing.Channel, existing.Purpose, true); }
        if (!await db.Stores.AnyAsync(x => x.Id == c.StoreId && x.Status == RecordStatus.ACTIVE, ct) || !await db.Terminals.AnyAsync(x => x.Id == c.TerminalId && x.StoreId == c.StoreId && x.Status == RecordStatus.ACTIVE, ct)) throw new DeviceActivationException("ACTIVATION_SCOPE_INVALID");
        // 32 random bytes give a 43-character base64url secret and 12 bytes give a 24-character
        // hex id, which match the lengths ParseCode accepts.
        var secret = Base64Url(RandomNumberGenerator.GetBytes(32));
        var codeId = Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(12));
        var (salt,hash)=DeviceSecretHasher.Create(secret);
        // The salted hash is what later calls verify against; the protected copy exists only so a
        // replayed issue can return the same code.
        db.Add(new DeviceActivationCode(c.TenantId,c.StoreId,c.TerminalId,c.Channel,c.Purpose,codeId,salt,hash,protector.Protect(secret),c.ValidUntilUtc,c.MaximumAttempts,c.OperationId,fingerprint,c.Actor,c.Reason,clock.UtcNow));
        await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return new IssuedDeviceActivationCode(FormatCode(codeId,secret),c.ValidUntilUtc,c.Channel,c.Purpose,false);
    }

    /// <summary>
    /// Starts activation. It verifies the code, then creates the single challenge that Complete
    /// will later consume, binding it to the client details through the context fingerprint.
    /// </summary>
    public async Task<DeviceActivationChallengeResult> BeginAsync(BeginDeviceActivationCommand c, CancellationToken ct = default)
    {
        if (c.Channel != runtimeChannel) throw new DeviceActivationException("ACTIVATION_CHANNEL_AUTHORITY_MISMATCH");
        ValidateClient(c.Channel, c.AuthorityHost, c.InstallationId, c.DeviceLabel, c.PublicKeySpki, c.KeyAlgorithm, c.OperationId);
        var (codeId, secret) = ParseCode(c.ActivationCode);
        // The fingerprint covers the channel, authority, code id, installation, label, public key,
        // algorithm and operation. Complete recomputes it and needs an exact match.
        var context = Context(c.Channel, c.AuthorityHost, codeId, c.InstallationId, c.DeviceLabel, c.PublicKeySpki, c.KeyAlgorithm, c.OperationId);
        await using var discovery = factory.Create(Guid.Empty);
        var tenantId = await discovery.DeviceActivationCodes.IgnoreQueryFilters().Where(x => x.CodeId == codeId).Select(x => (Guid?)x.TenantId).SingleOrDefaultAsync(ct) ?? throw new DeviceActivationException("ACTIVATION_CODE_INVALID");
        await using var db = factory.Create(tenantId); await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,ct);
        // The lock uses the code's tenant, terminal and channel, which is the same key Issue and
        // Complete use, so these steps never interleave for one terminal and channel.
        var code=await db.DeviceActivationCodes.SingleAsync(x => x.CodeId==codeId,ct); await Lock(db,code.TenantId,code.TerminalId,code.Channel,ct);
        var existing=await db.DeviceActivationChallenges.SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        // The replay is checked before availability, so a retried Begin still returns the same
        // challenge and nonce after the code has expired or been consumed. The payload is rebuilt
        // from the command, and the fingerprint check guarantees those inputs are unchanged.
        if(existing!=null){RequireFingerprint(existing.ContextFingerprint,context);return new DeviceActivationChallengeResult(existing.Id,protector.Unprotect(existing.ProtectedNonce),existing.ExpiresAtUtc,DeviceActivationPolicy.SignaturePayload(existing.Id,protector.Unprotect(existing.ProtectedNonce),c.Channel,c.OperationId,c.InstallationId),code.Purpose,true);}
        if(code.Channel!=c.Channel||!code.Available(clock.UtcNow))throw new DeviceActivationException("ACTIVATION_CODE_UNAVAILABLE");
        // The failed attempt is saved and committed before throwing. Disposing an uncommitted
        // transaction would roll it back and lose the count.
        if(!DeviceSecretHasher.Verify(secret,code.SecretHash,code.SecretSalt)){code.Failed(clock.UtcNow);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);throw new DeviceActivationException("ACTIVATION_CODE_INVALID");}
        // Only new-device codes require the label to be free among active bindings of this channel
        // in the store.
        if(code.Purpose==DeviceActivationPurpose.NEW_DEVICE&&await DeviceLabelInUse(db,code.StoreId,c.Channel,c.DeviceLabel,ct))throw new DeviceActivationException("DEVICE_LABEL_ALREADY_IN_USE");
        // Any existing challenge for the code, whatever its status, blocks a second Begin under a
        // different OperationId.
        if(await db.DeviceActivationChallenges.AnyAsync(x=>x.ActivationCodeId==code.Id,ct))throw new DeviceActivationException("ACTIVATION_CODE_IN_USE");
        // Only the nonce's hash and a protected copy are stored; the plain nonce goes back to the
        // client to be signed.
        var nonce=Base64Url(RandomNumberGenerator.GetBytes(32));var challenge=new DeviceActivationChallenge(code,Hash(nonce),protector.Protect(nonce),context,c.OperationId,clock.UtcNow,clock.UtcNow.Add(ChallengeLifetime));
        db.Add(challenge);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return new DeviceActivationChallengeResult(challenge.Id,nonce,challenge.ExpiresAtUtc,DeviceActivationPolicy.SignaturePayload(challenge.Id,nonce,c.Channel,c.OperationId,c.InstallationId),code.Purpose,false);
    }

    /// <summary>
    /// Finishes activation. It rechecks the code and challenge, then checks proof of the secret,
    /// nonce and key. It retires any device it replaces and creates a new device, binding,
    /// credential, lifecycle record and receipt, all in one transaction.
    /// </summary>
    public async Task<DeviceActivationResult> CompleteAsync(CompleteDeviceActivationCommand c, CancellationToken ct = default)
    {
        if (c.Channel != runtimeChannel) throw new DeviceActivationException("ACTIVATION_CHANNEL_AUTHORITY_MISMATCH");
        ValidateClient(c.Channel, c.AuthorityHost, c.InstallationId, c.DeviceLabel, c.PublicKeySpki, c.KeyAlgorithm, c.OperationId);
        var (codeId, secret) = ParseCode(c.ActivationCode);
        var ownerContext = Context(c.Channel, c.AuthorityHost, codeId, c.InstallationId, c.DeviceLabel, c.PublicKeySpki, c.KeyAlgorithm, c.OperationId);
        await using var discovery = factory.Create(Guid.Empty);
        // Joining on tenant and code id finds the tenant, terminal and channel from the challenge
        // id alone, so the lock can be taken before any tracked row is read.
        var row = await discovery.DeviceActivationChallenges.IgnoreQueryFilters().Join(discovery.DeviceActivationCodes.IgnoreQueryFilters(), ch => new { ch.TenantId, Id = ch.ActivationCodeId }, co => new { co.TenantId, Id = co.Id }, (challengeRow, codeRow) => new { challengeRow, codeRow })
            .Where(x => x.challengeRow.Id == c.ChallengeId).Select(x => new { x.challengeRow.TenantId, x.codeRow.TerminalId, x.codeRow.Channel }).SingleOrDefaultAsync(ct) ?? throw new DeviceActivationException("ACTIVATION_CHALLENGE_UNAVAILABLE");
        await using var db = factory.Create(row.TenantId); await using var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.ReadCommitted,ct);
        await Lock(db,row.TenantId,row.TerminalId,row.Channel,ct);
        var receipt = await db.DeviceActivationReceipts.SingleOrDefaultAsync(x => x.OperationId == c.OperationId, ct);
        // The receipt is checked before the challenge state. After a commit, a retried Complete
        // therefore returns the same credential secret instead of failing on the consumed
        // challenge.
        if (receipt != null) { RequireFingerprint(receipt.RequestFingerprint, ownerContext); var code0 = await db.DeviceActivationCodes.SingleAsync(x => x.CodeId == codeId, ct); return Result(receipt, protector.Unprotect(receipt.ProtectedCredentialSecret), code0.Channel, code0.Purpose, true); }
        var challenge = await db.DeviceActivationChallenges.SingleAsync(x => x.Id == c.ChallengeId, ct);
        var code = await db.DeviceActivationCodes.SingleAsync(x => x.Id == challenge.ActivationCodeId, ct);
        if (code.CodeId != codeId || code.Channel != c.Channel || challenge.OperationId != c.OperationId || challenge.ContextFingerprint != ownerContext || !code.Available(clock.UtcNow) || challenge.Status != DeviceActivationChallengeStatus.ISSUED || clock.UtcNow >= challenge.ExpiresAtUtc)
            throw new DeviceActivationException("ACTIVATION_CHALLENGE_UNAVAILABLE");
        // The nonce is compared through its SHA-256 hex in fixed time against the stored hash; a
        // wrong secret here is not counted as a failed attempt.
        if (!DeviceSecretHasher.Verify(secret, code.SecretHash, code.SecretSalt) || !Fixed(Hash(c.Nonce), challenge.NonceHash)) throw new DeviceActivationException("ACTIVATION_PROOF_INVALID");
        VerifySignature(c);
        // Tenants is read with no predicate, so this relies on the tenant-scoped context exposing
        // exactly one tenant row.
        var tenant = await db.Tenants.SingleAsync(ct);var terminal = await db.Terminals.SingleAsync(x => x.Id == code.TerminalId && x.StoreId == code.StoreId && x.Status == RecordStatus.ACTIVE, ct);var store = await db.Stores.SingleAsync(x => x.Id == code.StoreId && x.Status == RecordStatus.ACTIVE, ct);
        // A new-device code needs the terminal to have no active device on this channel. A transfer
        // code needs one. Each channel holds one active binding per terminal (the bindings' unique
        // index), so a device bound on the other channel is not this one's predecessor; a device
        // with no binding yet (commissioned) belongs to whichever channel takes it over.
        var oldDevice = await db.Devices.SingleOrDefaultAsync(x => x.TerminalId == code.TerminalId && x.Status == DeviceStatus.ACTIVE
            && !db.DeviceInstallationBindings.Any(b => b.DeviceId == x.Id && b.Status == DeviceInstallationBindingStatus.ACTIVE && b.Channel != c.Channel), ct); if (code.Purpose == DeviceActivationPurpose.NEW_DEVICE && oldDevice != null) throw new DeviceActivationException("DEVICE_TRANSFER_REQUIRED");
        // A transfer code is rejected when no active device exists on this channel, or when no
        // unbound device exists, because there is nothing to replace.
        if(code.Purpose==DeviceActivationPurpose.TRANSFER_REPLACEMENT&&oldDevice==null)throw new DeviceActivationException("ACTIVE_DEVICE_REQUIRED_FOR_TRANSFER");
        DeviceInstallationBinding? oldBinding=null;
        if(oldDevice!=null)
        {
            oldBinding=await db.DeviceInstallationBindings.SingleOrDefaultAsync(x=>x.DeviceId==oldDevice.Id&&x.Status==DeviceInstallationBindingStatus.ACTIVE,ct);
            if(oldBinding==null)
            {
                // An old device with no binding gets a synthetic binding on this channel, dated at
                // the device's ActivatedAt; a null ActivatedAt throws here. It is saved so that it
                // can be superseded and appear in history.
                oldBinding=new DeviceInstallationBinding(code.TenantId,code.StoreId,code.TerminalId,oldDevice,c.Channel,$"legacy-{oldDevice.Id:N}","Legacy commissioned device",Guid.CreateVersion7(),null,oldDevice.ActivatedAt!.Value);
                db.Add(oldBinding);await db.SaveChangesAsync(ct);
            }
            // Every active credential of the old device is revoked along with the device itself
            // before the new device is added.
            foreach(var old in await db.CentralDeviceCredentials.Where(x=>x.DeviceId==oldDevice.Id&&x.Status==CentralDeviceCredentialStatus.ACTIVE).ToListAsync(ct))old.Revoke(clock.UtcNow);oldDevice.Revoke(clock.UtcNow);await db.SaveChangesAsync(ct);
        }
        // The new device is saved first, and the old binding is then marked as superseded by its
        // Id.
        var device = new Device(tenant, terminal);device.Activate(c.PublicKeySpki, c.KeyAlgorithm, clock.UtcNow);db.Add(device);await db.SaveChangesAsync(ct);
        oldBinding?.Supersede(device.Id,clock.UtcNow);
        if(oldBinding!=null)await db.SaveChangesAsync(ct);
        var binding=new DeviceInstallationBinding(code.TenantId,store.Id,terminal.Id,device,c.Channel,c.InstallationId,c.DeviceLabel,c.OperationId,oldDevice?.Id,clock.UtcNow);
        db.Add(binding);
        // 36 random bytes give a 48-character secret with no padding; digest holds the salt first
        // and the hash second, as at issue.
        var secret2 = Base64Url(RandomNumberGenerator.GetBytes(36));var digest=DeviceSecretHasher.Create(secret2);var now=clock.UtcNow;var expiry=now.Add(CredentialLifetime);
        var credential = new CentralDeviceCredential(code.TenantId, store.Id, terminal.Id, device.Id, "dev_" + Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(18)), digest.Item1, digest.Item2, expiry, clock.UtcNow);db.Add(credential);
        var lifecycle=oldDevice==null?DeviceLifecycleAction.ACTIVATED:DeviceLifecycleAction.TRANSFERRED;
        // The lifecycle record takes the issuer and reason from the code, not from the completing
        // device.
        db.Add(new DeviceLifecycleMutation(code.TenantId,code.StoreId,code.TerminalId,device.Id,oldDevice?.Id,c.Channel,lifecycle,c.OperationId,ownerContext,code.IssuedBy,code.Reason,clock.UtcNow));
        receipt = new DeviceActivationReceipt(code.TenantId, store.Id, terminal.Id, device.Id, c.OperationId, ownerContext, credential.CredentialId, protector.Protect(secret2), expiry, clock.UtcNow);db.Add(receipt);
        // All writes in this method, including the earlier SaveChanges calls, commit together
        // here; an exception before this point rolls them all back when the transaction is
        // disposed.
        challenge.Consume(clock.UtcNow); code.Consume(clock.UtcNow); await db.SaveChangesAsync(ct); await tx.CommitAsync(ct);
        return Result(receipt, secret2, code.Channel, code.Purpose, false);
    }

    /// <summary>
    /// Lists every binding of the scope's terminal on all channels, newest activation first, once
    /// the caller's credential is confirmed active.
    /// </summary>
    public async Task<IReadOnlyList<DeviceBindingHistoryItem>> HistoryAsync(DeviceScope scope, CancellationToken ct = default)
    {
        await using var db = factory.Create(scope.TenantId); await RequireActiveScope(db,scope,ct);
        return await db.DeviceInstallationBindings.AsNoTracking().Where(x=>x.TerminalId==scope.TerminalId).OrderByDescending(x=>x.ActivatedAtUtc).Select(x=>new DeviceBindingHistoryItem(x.DeviceId,x.DeviceLabel,x.InstallationId,x.Channel,x.Status,x.ActivatedAtUtc,x.EndedAtUtc,x.PredecessorDeviceId,x.SuccessorDeviceId)).ToListAsync(ct);
    }

    public async Task<DeviceBootstrapIdentity> IdentityAsync(DeviceScope scope, CancellationToken ct = default)
    {
        await using var db = factory.Create(scope.TenantId); await RequireActiveScope(db,scope,ct);
        // Exactly one active binding must exist for the device; none or several makes SingleAsync
        // throw.
        var binding=await db.DeviceInstallationBindings.AsNoTracking().SingleAsync(x=>x.DeviceId==scope.DeviceId&&x.Status==DeviceInstallationBindingStatus.ACTIVE,ct);
        var store=await db.Stores.AsNoTracking().SingleAsync(x=>x.Id==scope.StoreId,ct);var terminal=await db.Terminals.AsNoTracking().SingleAsync(x=>x.Id==scope.TerminalId,ct);
        return new DeviceBootstrapIdentity(scope.TenantId,store.Id,terminal.Id,scope.DeviceId,store.Name,terminal.Code,terminal.Name,binding.DeviceLabel,binding.Channel,binding.Version);
    }

    private static async Task RequireActiveScope(FoundationDbContext db, DeviceScope s, CancellationToken ct)
    {
        // The scope is accepted only when its credential is active and belongs to its device;
        // otherwise the call throws with no message.
        if(!await db.CentralDeviceCredentials.AnyAsync(x=>x.Id==s.CredentialId&&x.DeviceId==s.DeviceId&&x.Status==CentralDeviceCredentialStatus.ACTIVE,ct))throw new UnauthorizedAccessException();
    }
    /// <summary>
    /// Only spaces are collapsed, so "  till   one " becomes "TILL ONE", while tabs and other
    /// whitespace remain.
    /// </summary>
    private static string NormalizeLabel(string value)=>string.Join(' ',value.Trim().Split(' ',StringSplitOptions.RemoveEmptyEntries)).ToUpperInvariant();
    private static async Task<bool> DeviceLabelInUse(FoundationDbContext db,Guid storeId,DeviceReleaseChannel channel,string label,CancellationToken ct)
    {
        // The normalized form is compared for equality, so labels differing only in case or
        // spacing count as the same label.
        var normalized=NormalizeLabel(label);
        // Labels are normalized in memory because the stored labels aren't normalized, so every
        // active binding of the channel in the store is loaded.
        return (await db.DeviceInstallationBindings.AsNoTracking().Where(x=>x.StoreId==storeId&&x.Channel==channel&&x.Status==DeviceInstallationBindingStatus.ACTIVE).Select(x=>x.DeviceLabel).ToListAsync(ct)).Any(x=>NormalizeLabel(x)==normalized);
    }
    /// <summary>
    /// Returns the terminal code trimmed, and rejects a blank code with an allocation error.
    /// </summary>
    private static string CanonicalTerminalLabel(string terminalCode)
    {
        if(string.IsNullOrWhiteSpace(terminalCode))throw new DeviceActivationException("TERMINAL_ALLOCATION_IDENTITY_INVALID");
        return terminalCode.Trim();
    }
    private static DeviceActivationResult Result(DeviceActivationReceipt r, string secret, DeviceReleaseChannel channel, DeviceActivationPurpose purpose, bool replayed) => new(r.TenantId, r.StoreId, r.TerminalId, r.DeviceId, r.CredentialId, secret, r.CredentialValidUntilUtc, channel, purpose, replayed);
    /// <summary>
    /// The lock key hashes the tenant and terminal in "N" form followed by the channel name, with
    /// seed 0. The transaction-level lock is released at commit or rollback, so it must be taken
    /// inside the transaction. The interpolated value is sent as a parameter.
    /// </summary>
    private static async Task Lock(FoundationDbContext db, Guid tenant, Guid terminal, DeviceReleaseChannel channel, CancellationToken ct) => await db.Database.ExecuteSqlInterpolatedAsync($"SELECT pg_advisory_xact_lock(hashtextextended({tenant.ToString("N") + terminal.ToString("N") + channel.ToString()},0))", ct);
    private static void ValidateClient(DeviceReleaseChannel channel, string authority, string installation, string label, string spki, string algorithm, Guid operation)
    {
        DeviceActivationPolicy.RequireAuthority(channel, authority);
        // The algorithm must be exactly ECDSA_P256_SHA256, the installation at most 128 characters
        // and the label at most 160.
        if (operation==Guid.Empty || string.IsNullOrWhiteSpace(installation)||installation.Length>128||string.IsNullOrWhiteSpace(label)||label.Length>160||algorithm!="ECDSA_P256_SHA256" || string.IsNullOrWhiteSpace(spki)) throw new DeviceActivationException("ACTIVATION_REQUEST_INVALID");
    }
    private static void VerifySignature(CompleteDeviceActivationCommand c)
    {
        // Import must consume every SPKI byte, so trailing data is rejected. The signature is
        // checked over the UTF-8 payload with SHA-256, using the default IEEE P1363 r||s format of
        // VerifyData.
        try { using var key=ECDsa.Create();var spki=Convert.FromBase64String(c.PublicKeySpki);key.ImportSubjectPublicKeyInfo(spki.AsSpan(),out var read);if(read!=spki.Length)throw new DeviceActivationException("ACTIVATION_SIGNATURE_INVALID");if(!key.VerifyData(Encoding.UTF8.GetBytes(DeviceActivationPolicy.SignaturePayload(c.ChallengeId,c.Nonce,c.Channel,c.OperationId,c.InstallationId)),Convert.FromBase64String(c.Signature),HashAlgorithmName.SHA256))throw new DeviceActivationException("ACTIVATION_SIGNATURE_INVALID"); }
        catch(CryptographicException){throw new DeviceActivationException("ACTIVATION_SIGNATURE_INVALID");}
    }
    /// <summary>
    /// Accepts "va1.&lt;24-char id&gt;.&lt;secret of at least 32 chars&gt;"; any extra dot makes
    /// more than three parts and is rejected.
    /// </summary>
    private static (string CodeId,string Secret) ParseCode(string value) { var p=value.Split('.'); if(p.Length!=3||p[0]!="va1"||p[1].Length!=24||p[2].Length<32) throw new DeviceActivationException("ACTIVATION_CODE_INVALID"); return (p[1],p[2]); }
    private static string FormatCode(string id,string secret)=>"va1."+id+"."+secret;
    private static string Context(DeviceReleaseChannel channel,string authority,string codeId,string installation,string label,string spki,string algorithm,Guid operation)=>Hash($"{channel}|{authority}|{codeId}|{installation}|{label}|{spki}|{algorithm}|{operation:N}");
    private static string Hash(string value)=>Convert.ToHexStringLower(SHA256.HashData(Encoding.UTF8.GetBytes(value)));
    /// <summary>
    /// Returns false when the lengths differ; otherwise the ASCII bytes are compared in constant
    /// time.
    /// </summary>
    private static bool Fixed(string a,string b)=>a.Length==b.Length&&CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(a),Encoding.ASCII.GetBytes(b));
    /// <summary>
    /// Used for every idempotency replay, so a reused operation id with different inputs fails with
    /// IDEMPOTENCY_KEY_REUSE_MISMATCH.
    /// </summary>
    private static void RequireFingerprint(string expected,string actual) { if(!Fixed(expected,actual))throw new DeviceActivationException("IDEMPOTENCY_KEY_REUSE_MISMATCH"); }
    /// <summary>
    /// Gives URL-safe base64 without padding, so 32 bytes become 44 base64 characters with one
    /// trailing "=" that is trimmed, leaving 43.
    /// </summary>
    private static string Base64Url(byte[] value)=>Convert.ToBase64String(value).TrimEnd('=').Replace('+','-').Replace('/','_');
}
