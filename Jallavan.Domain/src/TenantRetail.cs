/*
 * Holds the tenant, store, terminal and device records and the helpers they share. Each child
 * record takes its tenant id from its parent, with Guard.Scope checking that the ids match, and
 * Device moves from pending to active to revoked, with its public key checked at activation.
 */
namespace Jallavan.Domain;
public sealed class Tenant:Entity{
public string LegalName{get;private set;}="";
public string DisplayName{get;private set;}="";
public string Country{get;private set;}="";
public string Currency{get;private set;}="";
public RecordStatus Status{get;private set;}
Tenant(){}
/// <summary>
/// Country must be exactly two and currency exactly three letters A to Z: "DE" and "EUR" pass,
/// while "de" or "EU" throw.
/// </summary>
public Tenant(string legalName,string displayName,string country,string currency)
{LegalName=Guard.Text(legalName);DisplayName=Guard.Text(displayName);Country=Guard.Text(country,2);Currency=Guard.Text(currency,3);if(country.Length!=2||currency.Length!=3||country.Any(c=>c is<'A'or>'Z')||currency.Any(c=>c is<'A'or>'Z'))throw new ArgumentException("Use uppercase country/currency codes.");}
}
public sealed class Store:Entity{
public Guid TenantId{get;private set;}
public string Name{get;private set;}="";
public string Timezone{get;private set;}="";
public string Address{get;private set;}="";
public RecordStatus Status{get;private set;}
Store(){}
/// <summary>
/// Address is stored without validation and defaults to empty.
/// </summary>
public Store(Tenant tenant,string name,string timezone,string address=""){TenantId=tenant.Id;Name=Guard.Text(name);Timezone=Guard.Text(timezone,100);Address=address;}
}
public sealed class Terminal:Entity{
public Guid TenantId{get;private set;}
public Guid StoreId{get;private set;}
public string Code{get;private set;}="";
public string Name{get;private set;}="";
public RecordStatus Status{get;private set;}
Terminal(){}
public Terminal(Tenant tenant,Store store,string code,string name){Guard.Scope(tenant.Id,store.TenantId);TenantId=tenant.Id;StoreId=store.Id;Code=Guard.Text(code,64);Name=Guard.Text(name);}
}
public sealed class Device:Entity{
public Guid TenantId{get;private set;}
public Guid TerminalId{get;private set;}
public DeviceStatus Status{get;private set;}
public string? PublicKeySpki{get;private set;} // Base64 SPKI, never private key material
public string? KeyAlgorithm{get;private set;} // ECDSA_P256_SHA256 only
public string? KeyFingerprint{get;private set;}
public DateTimeOffset? ActivatedAt{get;private set;}public DateTimeOffset? RevokedAt{get;private set;}public DateTimeOffset? LastSeenAt{get;private set;}
Device(){}
public Device(Tenant tenant,Terminal terminal){Guard.Scope(tenant.Id,terminal.TenantId);TenantId=tenant.Id;TerminalId=terminal.Id;}
/// <summary>
/// Only a PENDING device activates. The key must decode from Base64, import as SPKI using every
/// byte and name the P-256 curve; the fingerprint is the lowercase hex SHA-256 of those bytes, 64
/// characters long.
/// </summary>
public void Activate(string publicKeySpki,string algorithm,DateTimeOffset now)
{if(Status!=DeviceStatus.PENDING)throw new InvalidOperationException("Only pending devices activate.");if(algorithm!="ECDSA_P256_SHA256")throw new ArgumentException("Unsupported public key algorithm.");using var key=System.Security.Cryptography.ECDsa.Create();var der=Convert.FromBase64String(publicKeySpki);key.ImportSubjectPublicKeyInfo(der,out var read);var parameters=key.ExportParameters(false);if(read!=der.Length||parameters.Curve.Oid?.Value!="1.2.840.10045.3.1.7")throw new ArgumentException("Expected P-256 SPKI.");PublicKeySpki=publicKeySpki;KeyAlgorithm=algorithm;KeyFingerprint=Convert.ToHexStringLower(System.Security.Cryptography.SHA256.HashData(der));Status=DeviceStatus.ACTIVE;ActivatedAt=Guard.Utc(now);Touch();}
/// <summary>
/// Revoking needs an ACTIVE device and a time no earlier than activation.
/// </summary>
public void Revoke(DateTimeOffset now){if(Status!=DeviceStatus.ACTIVE||now<ActivatedAt)throw new InvalidOperationException("Invalid revoke.");Status=DeviceStatus.REVOKED;RevokedAt=Guard.Utc(now);Touch();}
/// <summary>
/// Last-seen times may not go backwards; while LastSeenAt is null the comparison is false, so the
/// first call passes.
/// </summary>
public void Seen(DateTimeOffset now){if(Status!=DeviceStatus.ACTIVE||now<ActivatedAt||now<LastSeenAt)throw new InvalidOperationException("Invalid last-seen.");LastSeenAt=Guard.Utc(now);Touch();}
}
public static class Guard{
/// <summary>
/// Returns the value unchanged, without trimming.
/// </summary>
public static string Text(string? value,int max=200){if(string.IsNullOrWhiteSpace(value)||value.Length>max)throw new ArgumentException("Invalid text.");return value;}
/// <summary>
/// An empty expected id fails even when the actual id is also empty.
/// </summary>
public static void Scope(Guid expected,Guid actual){if(expected==Guid.Empty||expected!=actual)throw new ArgumentException("Tenant scope mismatch.");}
/// <summary>
/// OptionalText lets null through but still rejects empty or blank strings.
/// </summary>
public static DateTimeOffset Utc(DateTimeOffset value)=>value.ToUniversalTime();public static string? OptionalText(string? value,int max=200)=>value==null?null:Text(value,max);
}
public abstract class Entity{
/// <summary>
/// Version 7 GUIDs are time-ordered; the RestoreOffline factories overwrite this with a stored id.
/// </summary>
public Guid Id{get;protected set;}=Guid.CreateVersion7();
public DateTimeOffset CreatedAt{get;private set;}=DateTimeOffset.UtcNow;
public DateTimeOffset UpdatedAt{get;private set;}=DateTimeOffset.UtcNow;
protected void Touch()=>UpdatedAt=DateTimeOffset.UtcNow;
}
