/*
 * A named contact for a supplier, with a role and optional email and phone, scoped by copying the
 * supplier's tenant and id. Retire marks it INACTIVE.
 */
namespace Jallavan.Domain;
public sealed class SupplierContact:Entity
{
    private SupplierContact(){}
    public SupplierContact(Supplier supplier,SupplierContactRole role,string name,string? email,string? phone)
    {
        TenantId=supplier.TenantId;SupplierId=supplier.Id;Role=role;Name=Guard.Text(name,200);Email=Guard.OptionalText(email,320);Phone=Guard.OptionalText(phone,100);
    }
    public Guid TenantId{get;private set;}
    public Guid SupplierId{get;private set;}
    public SupplierContactRole Role{get;private set;}
    public string Name{get;private set;}="";
    public string? Email{get;private set;}
    public string? Phone{get;private set;}
    public RecordStatus Status{get;private set;}
    public long Version{get;private set;}=1;
    /// <summary>
    /// A second Retire returns without calling Touch. No method here sets the status back.
    /// </summary>
    public void Retire(){if(Status==RecordStatus.INACTIVE)return;Status=RecordStatus.INACTIVE;Touch();}
}
