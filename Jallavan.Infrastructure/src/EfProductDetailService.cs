/*
 * Reads and saves a tenant's product editor snapshot through EF Core. GetAsync gathers the
 * product, its active barcodes, primary category, leading image and current VAT rate into one
 * snapshot, or returns null when the product row is absent. SaveAsync validates a draft against
 * the stored version and the reference tables, then applies product, barcode and category changes.
 * It saves them, records device sync changes in a second save, and returns a fresh GetAsync read.
 * Both methods first require the context's TenantId to equal the caller's tenant.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Jallavan.Application;
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Infrastructure;

public sealed partial class EfProductDetailService : IProductDetailService {
    /// <summary>
    /// The single context that both methods share; SaveAsync reads its change tracker to find the
    /// barcode rows it touched.
    /// </summary>
    FoundationDbContext db;
    public EfProductDetailService(FoundationDbContext db)=>this.db=db;
    public async Task<ProductEditorSnapshot?> GetAsync(Guid tenantId,Guid productId,CancellationToken cancellationToken=default){
        Scope(tenantId);
        // SingleOrDefaultAsync throws if two active primary assignments exist and yields null when
        // there is none; the cast to Guid? keeps that null apart from Guid.Empty.
        var a=await db.ProductCategoryAssignments.AsNoTracking().Where(x=>x.ProductId==productId&&x.Status==RecordStatus.ACTIVE&&x.IsPrimary).Select(x=>(Guid?)x.CategoryId).SingleOrDefaultAsync(cancellationToken);
        var p=await db.Products.AsNoTracking().SingleOrDefaultAsync(x=>x.TenantId==tenantId&&x.Id==productId,cancellationToken);
        if(p==null)return null;
        // Sorted oldest first, so the FirstOrDefault calls below pick the oldest active UNIT and
        // PACKAGE codes.
        var bs=await db.Barcodes.AsNoTracking().Where(x=>x.TenantId==tenantId&&x.ProductId==productId&&x.Status==RecordStatus.ACTIVE).OrderBy(x=>x.CreatedAt).ToArrayAsync(cancellationToken);
        var unit=bs.FirstOrDefault(x=>x.Type==BarcodeType.UNIT);var package=bs.FirstOrDefault(x=>x.Type==BarcodeType.PACKAGE);
        // Primary images come before others, then the newest wins; the result is null when no
        // active image exists.
        var image=await db.ProductImages.AsNoTracking().Where(x=>x.TenantId==tenantId&&x.ProductId==productId&&x.Status==RecordStatus.ACTIVE).OrderByDescending(x=>x.IsPrimary).ThenByDescending(x=>x.CreatedAt).Select(x=>x.AssetReference).FirstOrDefaultAsync(cancellationToken);
        decimal? vat=null;
        // Takes the rate with the latest ValidFrom that has already started.
        var now=DateTimeOffset.UtcNow;
        // The rate stays null when the product has no tax class or none of its rates has started
        // yet.
        if(p.TaxClassId!=null)vat=await db.TaxRates.AsNoTracking().Where(x=>x.TaxClassId==p.TaxClassId&&x.ValidFrom<=now).OrderByDescending(x=>x.ValidFrom).Select(x=>(decimal?)x.Rate).FirstOrDefaultAsync(cancellationToken);
        // Every active code is listed, with its role read back from the provenance through
        // BarcodeRole.
        var aliases=bs.Select(x=>new ProductBarcodeBinding(x.Value,BarcodeRole(x),x.Multiplier,true)).ToArray();
        return new ProductEditorSnapshot(p.Id,p.Name,p.Amount,p.Unit,p.BaseSellingPriceBrutto,p.AgeRestricted,p.DrsState==DrsState.ON,p.DrsConfigurationId,a,p.Version,unit?.Value,package?.Value,package?.Multiplier,p.TaxClassId,vat,p.CurrentPurchaseCostBrutto,p.TargetGrossMargin,image,p.DrsQuantityPerMerchandiseUnit,aliases);
    }
    public async Task<ProductEditorSnapshot> SaveAsync(Guid tenantId,ProductEditorSnapshot draft,ManagementActor actor,Guid operationId,CancellationToken cancellationToken=default){
        // The operation ID is required because it tags every barcode row and sync change that this
        // save writes.
        Scope(tenantId);ManagementAuthorization.RequireManager(actor);if(operationId==Guid.Empty)throw new ArgumentException("Operation ID required.");
        // A caller that has opened a transaction (the central's product create) takes this save into it.
        await using var tx=db.Database.CurrentTransaction is null?await db.Database.BeginTransactionAsync(cancellationToken):null;
        // Loaded with tracking so that the domain calls below are written by SaveChangesAsync.
        var product=await db.Products.SingleOrDefaultAsync(x=>x.TenantId==tenantId&&x.Id==draft.ProductId,cancellationToken)??throw new KeyNotFoundException("PRODUCT_NOT_FOUND");
        // Optimistic check: a draft opened at version 4 fails once the stored product is at
        // version 5.
        if(product.Version!=draft.Version)throw new DbUpdateConcurrencyException("Product changed since editor opened.");
        // With DRS on, the configuration must exist; with DRS off, no configuration may be given.
        if(draft.DrsApplicable){
            if(draft.DrsConfigurationId==null||!await db.DrsConfigurations.AnyAsync(x=>x.Id==draft.DrsConfigurationId.Value,cancellationToken))throw new InvalidOperationException("DRS_CONFIGURATION_INVALID");
        } else if(draft.DrsConfigurationId!=null)throw new InvalidOperationException("DRS_CONFIGURATION_INVALID");
        TenantCategory? category=null;if(draft.PrimaryCategoryId!=null){category=await db.Categories.SingleOrDefaultAsync(x=>x.Id==draft.PrimaryCategoryId.Value&&x.Status==RecordStatus.ACTIVE,cancellationToken)??throw new InvalidOperationException("CATEGORY_INVALID");}
        // Brand and manufacturer are passed back unchanged, so the editor cannot alter them.
        product.UpdateLocalMetadata(draft.Name,draft.Amount,draft.Unit,draft.AgeRestricted,product.Brand,product.Manufacturer);
        if(draft.TaxClassId!=null&&!await db.TaxClasses.AnyAsync(x=>x.Id==draft.TaxClassId&&x.Status==RecordStatus.ACTIVE,cancellationToken))throw new InvalidOperationException("TAX_CLASS_INVALID");
        product.UpdateCommercials(draft.SellingPriceBrutto,draft.PurchaseCostBrutto,draft.TargetGrossMargin,draft.TaxClassId);
        // With DRS on, a quantity of 0 or less becomes 1 while 6 stays 6; with DRS off it is
        // stored as 0.
        product.SetDrs(draft.DrsApplicable?DrsState.ON:DrsState.OFF,draft.DrsConfigurationId,draft.DrsApplicable?(draft.DrsQuantityPerMerchandiseUnit>0m?draft.DrsQuantityPerMerchandiseUnit:1m):0m);
        // This tracked list feeds both barcode helpers, which retire its rows in place.
        var barcodes=await db.Barcodes.Where(x=>x.TenantId==tenantId&&x.ProductId==product.Id&&x.Status==RecordStatus.ACTIVE).ToListAsync(cancellationToken);
        // Applies one single-field code of the given type: it validates the value, skips an
        // unchanged row, and otherwise retires the current rows and adds the new value.
        async Task ApplyAsync(BarcodeType type,string? value,decimal? multiplier){
            var current=barcodes.Where(x=>x.Type==type).ToArray();
            var normalized=string.IsNullOrWhiteSpace(value)?null:value.Trim();
            // A blank unit code is accepted only when the product has no unit code yet.
            if(type==BarcodeType.UNIT&&normalized==null){if(current.Length>0)throw new InvalidOperationException("Unit EAN cannot be removed.");return;}
            // A package multiplier must be a whole number above 1: 6 passes, while 1 and 2.5 fail.
            // A blank package value passes this check and ends up retiring the existing package
            // code.
            if(type==BarcodeType.PACKAGE&&normalized!=null&&(multiplier==null||multiplier<=1|| multiplier!=decimal.Truncate(multiplier.Value)))throw new InvalidOperationException("BARCODE_PACKAGE_QUANTITY_INVALID");
            // A single row that already matches leaves the set unchanged, so no sync change is
            // produced for it.
            if(current.Length==1&&current[0].Value==normalized&&current[0].Multiplier==(type==BarcodeType.UNIT?1m:multiplier))return;
            // A value held by another product's active code in the same tenant is refused.
            if(normalized!=null&&await db.Barcodes.AnyAsync(x=>x.TenantId==tenantId&&x.Value==normalized&&x.Status==RecordStatus.ACTIVE&&x.ProductId!=product.Id,cancellationToken))throw new InvalidOperationException("BARCODE_ALREADY_OWNED");
            foreach(var old in current)old.Retire();
            if(normalized!=null){var t=await db.Tenants.SingleAsync(x=>x.Id==tenantId,cancellationToken);db.Add(new ProductBarcode(t,product,normalized,type,type==BarcodeType.UNIT?1m:multiplier!.Value,"PHYSICAL_POS",operationId));}
        }
        // Makes the product's active codes equal the draft list: one UNIT code with multiplier 1,
        // PACK and CASE codes as packages with a whole multiplier of at least 2, ALIAS codes as
        // legacy codes. Rows already matching value, role and multiplier stay; the others are
        // retired, and missing entries are added with the role kept in the provenance.
        async Task ApplyBarcodeSetAsync(List<ProductBarcode> current,IReadOnlyList<ProductBarcodeBinding> set){
            // A UNIT entry always gets multiplier 1, whatever the draft sends; roles are trimmed
            // and upper-cased before any check.
            var wanted=set.Select(x=>(Value:(x.Value??"").Trim(),Role:(x.Role??"").Trim().ToUpperInvariant(),Multiplier:string.Equals(x.Role?.Trim(),"UNIT",StringComparison.OrdinalIgnoreCase)?1m:x.Multiplier)).ToArray();
            // The list needs exactly one UNIT entry, no blank values, only the four known roles,
            // and no repeated value.
            if(wanted.Count(x=>x.Role=="UNIT")!=1||wanted.Any(x=>x.Value.Length==0||x.Role is not("UNIT" or "PACK" or "CASE" or "ALIAS"))||wanted.Select(x=>x.Value).Distinct().Count()!=wanted.Length)throw new InvalidOperationException("BARCODE_MAPPING_INVALID");
            if(wanted.Any(x=>x.Role is "PACK" or "CASE"&&(x.Multiplier<=1||x.Multiplier!=decimal.Truncate(x.Multiplier))))throw new InvalidOperationException("BARCODE_PACKAGE_QUANTITY_INVALID");
            var values=wanted.Select(x=>x.Value).ToArray();
            if(await db.Barcodes.AnyAsync(x=>x.TenantId==tenantId&&values.Contains(x.Value)&&x.Status==RecordStatus.ACTIVE&&x.ProductId!=product.Id,cancellationToken))throw new InvalidOperationException("BARCODE_ALREADY_OWNED");
            // Matching goes through BarcodeRole, so PACK and CASE rows with the same value and
            // multiplier still count as different.
            bool Same(ProductBarcode b,(string Value,string Role,decimal Multiplier) w)=>b.Value==w.Value&&BarcodeRole(b)==w.Role&&b.Multiplier==w.Multiplier;
            foreach(var old in current.Where(b=>!wanted.Any(w=>Same(b,w))))old.Retire();
            Tenant? t=null;
            foreach(var w in wanted.Where(w=>!current.Any(b=>Same(b,w)))){
                // The tenant is loaded once, only if at least one row must be added.
                t??=await db.Tenants.SingleAsync(x=>x.Id==tenantId,cancellationToken);
                // PACK and CASE both become PACKAGE rows; the provenance suffix below is what
                // keeps them apart.
                var type=w.Role switch{"UNIT"=>BarcodeType.UNIT,"ALIAS"=>BarcodeType.LEGACY,_=>BarcodeType.PACKAGE};
                db.Add(new ProductBarcode(t,product,w.Value,type,w.Multiplier,w.Role=="UNIT"?"PHYSICAL_POS":"PHYSICAL_POS:"+w.Role,operationId));
            }
        }
        // The draft's barcode list is used only when it contains a UNIT role; otherwise the Ean
        // and PackageEan fields apply.
        if(draft.Barcodes!=null&&draft.Barcodes.Any(x=>string.Equals(x.Role,"UNIT",StringComparison.OrdinalIgnoreCase)))
            await ApplyBarcodeSetAsync(barcodes,draft.Barcodes);else{await ApplyAsync(BarcodeType.UNIT,draft.Ean,1m);await ApplyAsync(BarcodeType.PACKAGE,draft.PackageEan,draft.PackageQuantity);}
        var assignments=await db.ProductCategoryAssignments.Where(x=>x.ProductId==product.Id&&x.Status==RecordStatus.ACTIVE&&x.IsPrimary).ToListAsync(cancellationToken);
        // If any active primary assignment differs from the draft, all are retired; a null draft
        // category then leaves the product with none.
        if(assignments.Any(x=>x.CategoryId!=draft.PrimaryCategoryId)){foreach(var x in assignments)x.Retire();if(category!=null){var t=await db.Tenants.SingleAsync(x=>x.Id==tenantId,cancellationToken);db.Add(new ProductCategoryAssignment(t,product,category,true));}}
        else if(assignments.Count==0&&category!=null){var t=await db.Tenants.SingleAsync(x=>x.Id==tenantId,cancellationToken);db.Add(new ProductCategoryAssignment(t,product,category,true));}
        // The barcode rows that this save added or retired, taken before SaveChanges resets their state.
        var codes=db.ChangeTracker.Entries<ProductBarcode>().Where(x=>x.State is EntityState.Added or EntityState.Modified).Select(x=>x.Entity).ToArray();
        // The first save writes the product, barcodes and assignments before the sync records are
        // built.
        await db.SaveChangesAsync(cancellationToken);
        // The changes that devices act on, saved after the product so they carry its new version:
        // PRODUCT with the Status the POS watch reads, PRODUCT_BARCODE with the owning productId.
        var at=DateTimeOffset.UtcNow;
        db.Add(new CentralSyncChange(tenantId,"PRODUCT",product.Id,product.Version,System.Text.Json.JsonSerializer.Serialize(new{product.Id,Status=product.Status.ToString(),product.Version}),at,operationId));
        // Each barcode change is sent as version 1, and its Status tells devices whether the code
        // was added or retired.
        foreach(var code in codes)db.Add(new CentralSyncChange(tenantId,"PRODUCT_BARCODE",code.Id,1,System.Text.Json.JsonSerializer.Serialize(new{productId=product.Id,code.Value,Type=code.Type.ToString(),Status=code.Status.ToString()}),at,operationId));
        // The commit happens only when this method opened the transaction; an outer transaction is
        // left to its owner.
        await db.SaveChangesAsync(cancellationToken);if(tx!=null)await tx.CommitAsync(cancellationToken);
        // The snapshot is re-read, so the caller sees the stored state and the new version.
        return await GetAsync(tenantId,product.Id,cancellationToken)??throw new InvalidOperationException("Saved product read failed.");
    }
    /// <summary>
    /// A provenance suffix decides first, so "PHYSICAL_POS:CASE" gives CASE; without a suffix, the
    /// type decides, and a PACKAGE row gives PACK.
    /// </summary>
    static string BarcodeRole(ProductBarcode x){
        foreach(var role in new[]{"CASE","PACK","ALIAS"})if(x.Provenance.EndsWith(":"+role,StringComparison.OrdinalIgnoreCase))return role;
        return x.Type switch{BarcodeType.UNIT=>"UNIT",BarcodeType.PACKAGE=>"PACK",_=>"ALIAS"};
    }
    void Scope(Guid tenantId){
        // Guid.Empty is refused even when it equals the context's TenantId.
        if(tenantId==Guid.Empty||db.TenantId!=tenantId)throw new UnauthorizedAccessException("Tenant scope mismatch.");
    }
}
