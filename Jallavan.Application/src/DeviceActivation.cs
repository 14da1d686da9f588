/*
 * Checks that a device activation targets the host for its release channel and builds the text the
 * device signs. ExpectedAuthority picks the host, RequireAuthority compares against it, and
 * failures raise DeviceActivationException with a stable code string.
 */
using System.Text;using Jallavan.Domain;namespace Jallavan.Application;
public sealed record DeviceBootstrapIdentity(Guid TenantId,Guid StoreId,Guid TerminalId,Guid DeviceId,string StoreName,string TerminalCode,string TerminalName,string DeviceLabel,DeviceReleaseChannel Channel,long BindingVersion);
/// <summary>
/// Code holds the same string passed as the exception message, so callers can branch on it without
/// parsing text.
/// </summary>
public sealed class DeviceActivationException(string code):InvalidOperationException(code){public string Code{get;}=code;}
public static class DeviceActivationPolicy
{
 public const string KeyAlgorithm="ECDSA_P256_SHA256";public const int MaximumDeviceLabelLength=160;
 /// <summary>
 /// Every channel other than TESTER maps to the production host.
 /// </summary>
 public static string ExpectedAuthority(DeviceReleaseChannel channel)=>channel==DeviceReleaseChannel.TESTER?JallavanEndpointAuthority.TesterCentralHost:JallavanEndpointAuthority.LiveCentralHost;
 /// <summary>
 /// The comparison is ordinal, so a host differing only in letter case, or a null host, fails and
 /// throws.
 /// </summary>
 public static void RequireAuthority(DeviceReleaseChannel channel,string authorityHost){if(!string.Equals(authorityHost,ExpectedAuthority(channel),StringComparison.Ordinal))throw new DeviceActivationException("ACTIVATION_CHANNEL_AUTHORITY_MISMATCH");}
 /// <summary>
 /// The field order, the newline separators, the enum name of the channel and the hyphen-free N
 /// format of each Guid all shape the signed bytes; changing any of them yields a different
 /// payload.
 /// </summary>
 public static string SignaturePayload(Guid challengeId,string nonce,DeviceReleaseChannel channel,Guid operationId,string installationId)=>$"JALLAVAN-ACTIVATION-V1\n{challengeId:N}\n{nonce}\n{channel}\n{operationId:N}\n{installationId}";
}
