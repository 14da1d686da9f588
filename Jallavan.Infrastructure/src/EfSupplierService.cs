/*
 * Creates, updates and changes the status of suppliers for one tenant, and searches them by text.
 * Every write records a SupplierMutation keyed by OperationId, so a repeated request returns the
 * stored supplier instead of writing again. A write runs in this order: check the tenant scope and
 * the manager role, look for an earlier mutation, open a transaction, change the rows, add the
 * mutation with JSON snapshots from before and after, save, call the optional failure injector,
 * then commit.
 */
using System.Data;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed class EfSupplierService
{
    /// <summary>
    /// failures may be null; Hit then returns a completed task, so writes run without injection.
    /// </summary>
    FoundationDbContext db; IClock clock; ISupplierFailureInjector? failures;
    public EfSupplierService(FoundationDbContext db,IClock clock,ISupplierFailureInjector? failures=null){this.db=db;this.clock=clock;this.failures=failures;}

    public async Task<Supplier> CreateAsync(CreateSupplierCommand c,CancellationToken ct=default)
    {
        // The fingerprint covers the master data, actor and reason but not OperationId, so reusing
        // an OperationId with different content fails in Match instead of returning the earlier
        // supplier.
        Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor); string fp=Hash(new{c.Master,c.Actor,c.Reason});
        var prior=await db.SupplierMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.Suppliers.AsNoTracking().SingleAsync(x=>x.Id==prior.SupplierId,ct);}
        // There is no existing row to lock on create, so this path uses Serializable; update and
        // status change lock the row and use ReadCommitted.
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);
        var tenant=await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct);
        var m=c.Master;var addr=m.Address;
        var s=new Supplier(tenant,m.LegalName,m.DisplayName,addr?.Country,addr?.PostalCode,addr?.City,addr?.AddressLine,addr?.AddressLine2,m.TaxIdentifier,m.RegistrationIdentifier,m.Email,m.Phone,m.Website,m.AccountReference,m.Note,c.OperationId);
        // The literal "ABSENT" is stored as the before-snapshot because no supplier existed before
        // this mutation.
        db.Add(s); AddContacts(s,m.Contacts);db.Add(new SupplierMutation(s,c.OperationId,SupplierMutationAction.CREATED,c.Actor.Reference,c.Actor.Role,c.Reason,fp,"ABSENT",Snapshot(s),clock.UtcNow));await db.SaveChangesAsync(ct);
        // The injector runs after SaveChanges but before commit, so if it throws, the await-using
        // transaction is disposed without committing and nothing is kept.
        await Hit(SupplierFailurePoint.AFTER_SUPPLIER_WRITE,ct);await tx.CommitAsync(ct);return s;
    }
    public async Task<Supplier> UpdateAsync(UpdateSupplierCommand c,CancellationToken ct=default)
    {
        Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor); string fp=Hash(new{c.SupplierId,c.Master,c.Actor,c.Reason});
        var prior=await db.SupplierMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.Suppliers.AsNoTracking().SingleAsync(x=>x.Id==prior.SupplierId,ct);}
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        // The version check runs on the locked row, before any change, so a stale ExpectedVersion
        // throws and nothing is written.
        var s=await LockSupplier(c.SupplierId,ct);Version(s.Version,c.ExpectedVersion);
        var before=Snapshot(s);var m=c.Master;var a=m.Address;
        s.Update(m.LegalName,m.DisplayName,a?.Country,a?.PostalCode,a?.City,a?.AddressLine,a?.AddressLine2,m.TaxIdentifier,m.RegistrationIdentifier,m.Email,m.Phone,m.Website,m.AccountReference,m.Note);
        // If Contacts is null, the current contacts stay as they are; any non-null list, even an
        // empty one, retires every active contact and replaces them with that list.
        if(m.Contacts!=null)foreach(var current in await db.SupplierContacts.Where(x=>x.SupplierId==s.Id&&x.Status==RecordStatus.ACTIVE).ToListAsync(ct))current.Retire();
        AddContacts(s,m.Contacts);
        db.Add(new SupplierMutation(s,c.OperationId,SupplierMutationAction.UPDATED,c.Actor.Reference,c.Actor.Role,c.Reason,fp,before,Snapshot(s),clock.UtcNow));await db.SaveChangesAsync(ct);
        await Hit(SupplierFailurePoint.AFTER_SUPPLIER_WRITE,ct);await tx.CommitAsync(ct);return s;
    }
    public async Task<Supplier> ChangeStatusAsync(ChangeSupplierStatusCommand c,CancellationToken ct=default)
    {
        Scope(c.TenantId); SupplierPolicy.RequireManager(c.Actor); string fp=Hash(new{c.SupplierId,c.Status,c.Actor,c.Reason});
        var prior=await db.SupplierMutations.AsNoTracking().SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);
        if(prior!=null){Match(prior.ContextFingerprint,fp);return await db.Suppliers.AsNoTracking().SingleAsync(x=>x.Id==prior.SupplierId,ct);}
        await using var tx=await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted,ct);
        var s=await LockSupplier(c.SupplierId,ct);Version(s.Version,c.ExpectedVersion);var before=Snapshot(s);s.ChangeStatus(c.Status);
        // An unlisted status throws before SaveChanges, so the in-memory change is never saved or
        // committed.
        var action=c.Status switch{SupplierStatus.ACTIVE=>SupplierMutationAction.ACTIVATED,SupplierStatus.INACTIVE=>SupplierMutationAction.DEACTIVATED,SupplierStatus.ARCHIVED=>SupplierMutationAction.ARCHIVED,_=>throw new ArgumentOutOfRangeException()};
        db.Add(new SupplierMutation(s,c.OperationId,action,c.Actor.Reference,c.Actor.Role,c.Reason,fp,before,Snapshot(s),clock.UtcNow));await db.SaveChangesAsync(ct);
        await Hit(SupplierFailurePoint.AFTER_SUPPLIER_WRITE,ct);await tx.CommitAsync(ct);return s;
    }
    public async Task<IReadOnlyList<Supplier>> SearchAsync(Guid tenantId,string query,int skip=0,int take=50,CancellationToken ct=default)
    {
        // skip must be at least 0 and take must be 1 to 200.
        Scope(tenantId);if(skip<0||take<1||take>200)throw new ArgumentOutOfRangeException();
        query= Guard.Text(query,300);
        // Names match as substrings, while the account reference and tax identifier must match
        // exactly; ordering by Id after LegalName keeps the pages stable when legal names are the
        // same.
        return await db.Suppliers.AsNoTracking().Where(x=>x.LegalName.Contains(query)||x.DisplayName!=null&&x.DisplayName.Contains(query)||x.AccountReference==query||x.TaxIdentifier==query)
           .OrderBy(x=>x.LegalName).ThenBy(x=>x.Id).Skip(skip).Take(take).ToListAsync(ct);
    }
    /// <summary>
    /// FOR UPDATE holds the row lock until the caller's transaction ends; the interpolated id is
    /// sent as a parameter, and SingleAsync throws if no row matches.
    /// </summary>
    async Task<Supplier> LockSupplier(Guid id,CancellationToken ct)=>await db.Suppliers.FromSqlInterpolated($"SELECT * FROM jallavan.suppliers WHERE id={id} FOR UPDATE").SingleAsync(ct);
    void AddContacts(Supplier s,IReadOnlyList<SupplierContactInput>? contacts){if(contacts==null)return;foreach(var i in contacts)db.Add(new SupplierContact(s,i.Role,i.Name,i.Email,i.Phone));}
    /// <summary>
    /// Status and Version are included so that the before and after snapshots show status changes
    /// and version increments.
    /// </summary>
    static string Snapshot(Supplier s)=>JsonSerializer.Serialize(new{s.Id,s.LegalName,s.DisplayName,s.Country,s.PostalCode,s.City,s.AddressLine,s.AddressLine2,s.TaxIdentifier,s.RegistrationIdentifier,s.Email,s.Phone,s.Website,s.AccountReference,s.Note,s.Status,s.Version});
    static void Match(string stored,string requested){if(stored!=requested)throw new UnauthorizedAccessException("Operation replay context mismatch.");}
    static void Version(long actual,long expected){if(actual!=expected)throw new DbUpdateConcurrencyException("Stale Supplier version.");}
    /// <summary>
    /// An empty tenant id is rejected even if the context's TenantId is also empty.
    /// </summary>
    void Scope(Guid tenant){if(tenant==Guid.Empty||db.TenantId!=tenant)throw new UnauthorizedAccessException("Tenant scope mismatch.");}
    Task Hit(SupplierFailurePoint p,CancellationToken ct)=>failures?.HitAsync(p,ct)??Task.CompletedTask;
    /// <summary>
    /// Returns the SHA-256 of the value's JSON as 64 uppercase hex characters; equal fingerprints
    /// need the same JSON serialization.
    /// </summary>
    internal static string Hash(object value)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value))));
}
