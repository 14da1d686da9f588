/*
 * Declares the request to issue a device activation code for a tenant's store terminal, and the
 * issued result with a Replayed flag.
 */
namespace Jallavan.Application;

using Jallavan.Domain;
public sealed record IssueDeviceActivationCodeCommand(Guid TenantId,Guid StoreId,Guid TerminalId,DeviceReleaseChannel Channel,DeviceActivationPurpose Purpose,DateTimeOffset ValidUntilUtc,int MaximumAttempts,Guid OperationId,string Actor,PlatformRole ActorRole,string Reason);
public sealed record IssuedDeviceActivationCode(string ActivationCode,DateTimeOffset ValidUntilUtc,DeviceReleaseChannel Channel,DeviceActivationPurpose Purpose,bool Replayed);
