/*
 * Records the completed result of one device activation: the tenant, store, terminal and device it
 * covered, the operation id and request fingerprint it answered, and the issued credential id with
 * its protected secret and expiry.
 */
using System.Security.Cryptography;
namespace Jallavan.Domain;
public sealed class DeviceActivationReceipt:Entity{
public Guid TenantId{get;private set;}
public Guid StoreId{get;private set;}
public Guid TerminalId{get;private set;}
public Guid DeviceId{get;private set;}
public Guid OperationId{get;private set;}
public string RequestFingerprint{get;private set;}="";
public string CredentialId{get;private set;}="";
public string ProtectedCredentialSecret{get;private set;}="";
public DateTimeOffset CredentialValidUntilUtc{get;private set;}
public DateTimeOffset CompletedAtUtc{get;private set;}
DeviceActivationReceipt(){}
/// <summary>
/// Every id must be non-empty; text is bounded at 64, 96 and 2048 characters, and both times are
/// stored as UTC.
/// </summary>
public DeviceActivationReceipt(Guid tenantId,Guid storeId,Guid terminalId,Guid deviceId,Guid operationId,string requestFingerprint,
string credentialId,string protectedCredentialSecret,DateTimeOffset credentialValidUntilUtc,DateTimeOffset completedAtUtc)
{if(tenantId==Guid.Empty || storeId==Guid.Empty || terminalId==Guid.Empty || deviceId==Guid.Empty || operationId==Guid.Empty)throw new ArgumentException("Activation receipt is invalid.");
TenantId=tenantId;StoreId=storeId;TerminalId=terminalId;DeviceId=deviceId;OperationId=operationId;RequestFingerprint=Guard.Text(requestFingerprint,64);
CredentialId=Guard.Text(credentialId,96);ProtectedCredentialSecret=Guard.Text(protectedCredentialSecret,2048);CredentialValidUntilUtc=Guard.Utc(credentialValidUntilUtc);CompletedAtUtc=Guard.Utc(completedAtUtc);}
}
