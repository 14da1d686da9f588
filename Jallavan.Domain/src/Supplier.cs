/*
 * A tenant's supplier record. The legal name is always passed through Guard.Text; the other fields
 * are optional and length-capped, and the country must be exactly two uppercase letters. Update
 * overwrites every field unless the supplier is archived. ChangeStatus handles status moves,
 * refusing a direct switch from ARCHIVED to INACTIVE. Status is not set by the constructor, so it
 * starts at the enum's default value.
 */
using System.Linq;
namespace Jallavan.Domain;
public sealed class Supplier:Entity
{
    private Supplier(){}
    public Supplier(Tenant tenant,string legalName,string? displayName,string? country,string? postalCode,string? city,string? addressLine,string? addressLine2,string? taxIdentifier,string? registrationIdentifier,string? email,string? phone,string? website,string? accountReference,string? note,Guid createOperationId)
    {
        // The operation id is the only argument checked explicitly here; the others go through the
        // Guard helpers.
        if(createOperationId==Guid.Empty)throw new ArgumentException();
        TenantId=tenant.Id;
        LegalName=Guard.Text(legalName,300);
        DisplayName=Guard.OptionalText(displayName,200);
        // Null stays null; otherwise Code enforces a two-letter uppercase country code.
        Country=Code(country,2);
        PostalCode=Guard.OptionalText(postalCode,32);
        City=Guard.OptionalText(city,120);
        AddressLine=Guard.OptionalText(addressLine,300);
        AddressLine2=Guard.OptionalText(addressLine2,300);
        TaxIdentifier=Guard.OptionalText(taxIdentifier,100);
        RegistrationIdentifier=Guard.OptionalText(registrationIdentifier,100);
        Email=Guard.OptionalText(email,320);
        Phone=Guard.OptionalText(phone,100);
        Website=Guard.OptionalText(website,500);
        AccountReference=Guard.OptionalText(accountReference,128);
        Note=Guard.OptionalText(note,2000);
        CreateOperationId=createOperationId;
    }
    public Guid TenantId{get;private set;}
    public string LegalName{get;private set;}="";
    public string? DisplayName{get;private set;}
    public string? Country{get;private set;}
    public string? PostalCode{get;private set;}
    public string? City{get;private set;}
    public string? AddressLine{get;private set;}
    public string? AddressLine2{get;private set;}
    public string? TaxIdentifier{get;private set;}
    public string? RegistrationIdentifier{get;private set;}
    public string? Email{get;private set;}
    public string? Phone{get;private set;}
    public string? Website{get;private set;}
    public string? AccountReference{get;private set;}
    public string? Note{get;private set;}
    public SupplierStatus Status{get;private set;}
    public Guid CreateOperationId{get;private set;}
    public long Version{get;private set;}=1;
    public void Update(string legalName,string? displayName,string? country,string? postalCode,string? city,string? addressLine,string? addressLine2,string? taxIdentifier,string? registrationIdentifier,string? email,string? phone,string? website,string? accountReference,string? note)
    {
        // An archived supplier must first leave ARCHIVED through ChangeStatus before it can be
        // edited.
        if(Status==SupplierStatus.ARCHIVED)throw new InvalidOperationException("Archived Supplier must be reactivated before editing.");
        // Every field is overwritten, so callers must pass the full current set of values, not
        // just the changes.
        LegalName=Guard.Text(legalName,300);DisplayName=Guard.OptionalText(displayName,200);Country=Code(country,2);PostalCode=Guard.OptionalText(postalCode,32);City=Guard.OptionalText(city,120);AddressLine=Guard.OptionalText(addressLine,300);AddressLine2=Guard.OptionalText(addressLine2,300);TaxIdentifier=Guard.OptionalText(taxIdentifier,100);RegistrationIdentifier=Guard.OptionalText(registrationIdentifier,100);Email=Guard.OptionalText(email,320);Phone=Guard.OptionalText(phone,100);Website=Guard.OptionalText(website,500);AccountReference=Guard.OptionalText(accountReference,128);Note=Guard.OptionalText(note,2000);Touch();
    }
    /// <summary>
    /// Setting the current status returns without calling Touch. Only ARCHIVED to INACTIVE is
    /// blocked; any other target status from ARCHIVED is accepted.
    /// </summary>
    public void ChangeStatus(SupplierStatus status){if(Status==status)return;if(Status==SupplierStatus.ARCHIVED&&status==SupplierStatus.INACTIVE)throw new InvalidOperationException("Archived Supplier can only be reactivated explicitly.");Status=status;Touch();}
    /// <summary>
    /// "DE" passes. "de", "D", "DEU" and "D1" are rejected.
    /// </summary>
    private static string? Code(string? value,int length){if(value is null)return null;value=Guard.Text(value,length);if(value.Length!=length||value.Any(x=>x<'A'||x>'Z'))throw new ArgumentException("Use uppercase country code.");return value;}
}
