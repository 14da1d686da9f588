/*
 * Shows the activation handshake the POS follows. An owner issues a code, and the device generates
 * a P-256 key, begins activation with its public key, signs the returned payload and completes.
 * ScopeAsync then authenticates the credential for a token and validates it. Begin and Complete
 * must receive the same code, installation, label, key, algorithm and operation id, which is why
 * ActivateAsync keeps them in locals across both calls.
 */
using System.Security.Cryptography;
using System.Text;
using Jallavan.Application;
using Jallavan.Domain;
using Jallavan.Infrastructure;

namespace Jallavan.Tests.Infrastructure.Sales;

/// <summary>
/// A till device as the POS makes one: an owner issues an activation code, the device begins with
/// its ECDSA key, signs the challenge and completes, then authenticates for a central token.
/// </summary>
public static class DeviceHarness
{
    /// <summary>
    /// Each call creates a new random 32-byte key for protecting activation results, so each
    /// service instance has a key of its own.
    /// </summary>
    public static EfDeviceActivationService Activation(SalesWorld w, DeviceReleaseChannel channel = DeviceReleaseChannel.LIVE) =>
        new(w.Database.Factory, w.Clock, new AesActivationResultProtector(RandomNumberGenerator.GetBytes(32)), channel);

    /// <summary>
    /// The code is issued by an OWNER role for a new device and expires one hour from the world
    /// clock's current time.
    /// </summary>
    public static Task<IssuedDeviceActivationCode> IssueAsync(SalesWorld w, EfDeviceActivationService service, DeviceReleaseChannel channel = DeviceReleaseChannel.LIVE) =>
        service.IssueAsync(new IssueDeviceActivationCodeCommand(w.Tenant.Id, w.Store.Id, w.Terminal.Id, channel,
            DeviceActivationPurpose.NEW_DEVICE, w.Clock.UtcNow.AddHours(1), 3, Guid.NewGuid(), "owner@test", PlatformRole.OWNER, "new till"));

    public static async Task<DeviceActivationResult> ActivateAsync(SalesWorld w, EfDeviceActivationService service, string code, string label = "Till 1 PC",
        DeviceReleaseChannel channel = DeviceReleaseChannel.LIVE)
    {
        // The authority that the service expects for this channel, sent in both the begin and
        // complete commands.
        var authority = DeviceActivationPolicy.ExpectedAuthority(channel);
        using var key = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // The public key is sent as base64 SubjectPublicKeyInfo, declared with the algorithm name
        // ECDSA_P256_SHA256.
        var spki = Convert.ToBase64String(key.ExportSubjectPublicKeyInfo());
        var operation = Guid.NewGuid();
        // Each call uses a new installation id, so each activation looks like a new installation.
        var installation = "install-" + Guid.NewGuid().ToString("N");
        var challenge = await service.BeginAsync(new BeginDeviceActivationCommand(channel, authority, code, installation, label,
            spki, "ECDSA_P256_SHA256", operation));
        // The UTF-8 bytes of the service's signature payload are signed with SHA-256. SignData
        // produces the fixed-length r||s form by default.
        var signature = key.SignData(Encoding.UTF8.GetBytes(challenge.SignaturePayload), HashAlgorithmName.SHA256);
        // Complete returns the challenge id and nonce from Begin together with the base64
        // signature.
        return await service.CompleteAsync(new CompleteDeviceActivationCommand(channel, authority, code, challenge.ChallengeId,
            challenge.Nonce, installation, label, spki, "ECDSA_P256_SHA256", operation, Convert.ToBase64String(signature)));
    }

    /// <summary>An activated device's scope, as the central resolves it from the device's token.</summary>
    public static async Task<DeviceScope> ScopeAsync(SalesWorld w, DeviceActivationResult device)
    {
        // The token is issued and validated by the same instance, so both use this one random key.
        var auth = new EfCentralDeviceAuthentication(w.Database.Factory, new CentralTokenProtector(RandomNumberGenerator.GetBytes(32)), w.Clock);
        var token = await auth.AuthenticateAsync(device.CredentialId, device.CredentialSecret, "1")
            ?? throw new InvalidOperationException("device did not authenticate");
        // A token that does not validate throws rather than returning a null scope.
        return await auth.ValidateTokenAsync(token.AccessToken) ?? throw new InvalidOperationException("token did not validate");
    }
}
