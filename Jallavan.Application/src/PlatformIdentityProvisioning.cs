/*
 * Carries one request to provision a tenant with a store, a terminal and a device public key, plus
 * the operation id, actor and reason. The result returns the new ids, key fingerprint and a replay
 * flag, and the exception carries an error code.
 */
namespace Jallavan.Application;

public sealed record PlatformIdentityProvisioningCommand(
    string TenantReference,
    string TenantLegalName,
    string TenantDisplayName,
    string Country,
    string Currency,
    string StoreName,
    string StoreTimezone,
    string StoreAddress,
    string TerminalCode,
    string TerminalName,
    string DevicePublicKeySpki,
    string DeviceKeyAlgorithm,
    Guid OperationId,
    PlatformAdministrativeActor Actor,
    string Reason);

/// <summary>
/// The four trailing counts default to zero when a caller omits them.
/// </summary>
public sealed record PlatformIdentityProvisioningResult(
    Guid TenantId,
    Guid StoreId,
    Guid TerminalId,
    Guid DeviceId,
    string TenantReference,
    string DeviceKeyFingerprint,
    bool Replayed,
    int GlobalCatalogueProductCount = 0,
    int TenantCatalogueProductCount = 0,
    int TenantCatalogueBarcodeCount = 0,
    int BarcodeConflictCount = 0);

public sealed class PlatformIdentityProvisioningException(string code) : InvalidOperationException(code)
{
    /// <summary>
    /// The same code is also passed to the base constructor as the message, so Message and Code
    /// hold identical text.
    /// </summary>
    public string Code { get; } = code;
}
