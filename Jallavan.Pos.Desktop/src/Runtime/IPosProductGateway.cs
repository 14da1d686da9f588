/*
 * Defines the contract the desktop POS uses to read and save products, barcodes, categories, tax
 * classes and images, plus two projection records. Only GetAsync and SaveAsync must be
 * implemented. Every other member has a default body, mostly one that throws
 * NotSupportedException, so a gateway can support features one at a time and callers must expect
 * that exception.
 */
using Jallavan.Application;

namespace Jallavan.Pos.Desktop.Runtime;

public sealed record PosCategoryProjection(Guid Id,string Name,Guid? ParentId,int SortOrder,bool WebshopEnabled,string Status,long Version);
/// <summary>
/// Display uses a fixed label when there is no current rate. Otherwise it formats the rate with P0,
/// so a CurrentRate of 0.27 shows as the whole percent 27 in the current culture's percent style.
/// </summary>
public sealed record PosTaxClassProjection(Guid Id,string Code,string Name,decimal? CurrentRate){public string Display=>CurrentRate is null?$"{Name} · nincs aktív kulcs":$"{Name} · {CurrentRate.Value:P0}";}

public interface IPosProductGateway
{
    Task<ProductEditorSnapshot> GetAsync(Guid productId, CancellationToken ct = default);
    Task<ProductEditorSnapshot> SaveAsync(Guid productId, PosProductUpdate update, CancellationToken ct = default);
    /// <summary>
    /// Without an override, barcode lookup throws NotSupportedException rather than reporting an
    /// unknown barcode.
    /// </summary>
    Task<PosBarcodeOwner> ResolveBarcodeAsync(string barcode, CancellationToken ct=default)=>throw new NotSupportedException();
    /// <summary>
    /// Defaults to false instead of throwing, so any gateway can answer this query.
    /// </summary>
    Task<bool> GetWebshopEnabledAsync(Guid productId,CancellationToken ct=default)=>Task.FromResult(false);
    Task<PosProductCreateResult> CreateAsync(PosProductCreate product,CancellationToken ct=default)=>throw new NotSupportedException();
    Task DeactivateAsync(Guid productId,long expectedVersion,string reason,Guid operationId,CancellationToken ct=default)=>throw new NotSupportedException();
    Task<IReadOnlyList<PosCategoryProjection>> CategoriesAsync(CancellationToken ct=default)=>throw new NotSupportedException();
    Task<IReadOnlyList<PosTaxClassProjection>> TaxClassesAsync(CancellationToken ct=default)=>throw new NotSupportedException();
    Task<PosCategoryProjection> CreateCategoryAsync(string name,Guid? parentId,int sortOrder,bool webshopEnabled,Guid operationId,CancellationToken ct=default)=>throw new NotSupportedException();
    Task<PosCategoryProjection> SaveCategoryAsync(Guid categoryId,string name,Guid? parentId,int sortOrder,bool webshopEnabled,long expectedVersion,Guid operationId,CancellationToken ct=default)=>throw new NotSupportedException();
    Task<PosCategoryProjection> DeactivateCategoryAsync(Guid categoryId,long expectedVersion,string reason,Guid operationId,CancellationToken ct=default)=>throw new NotSupportedException();
    Task<PosCategoryProjection> UnassignAndDeactivateCategoryAsync(Guid categoryId,long expectedVersion,string reason,Guid operationId,CancellationToken ct=default)=>throw new NotSupportedException();
    Task<PosProductImageResult> UploadImageAsync(Guid productId,string filePath,CancellationToken ct=default)=>throw new NotSupportedException();
    /// <summary>
    /// Defaults to the overload without operationId, so a gateway that overrides only that overload
    /// also serves this call, but the operationId is dropped.
    /// </summary>
    Task<PosProductImageResult> UploadImageAsync(Guid productId,string filePath,Guid operationId,CancellationToken ct=default)=>UploadImageAsync(productId,filePath,ct);
    Task<PosImageRemovalResult> RemoveImageAsync(Guid productId,Guid operationId,string expectedSha256,CancellationToken ct=default)=>throw new NotSupportedException();
    /// <summary>
    /// Defaults to an empty list, so callers see no image states rather than an exception.
    /// </summary>
    Task<IReadOnlyList<PosImageState>> ImageStatesAsync(CancellationToken ct=default)=>Task.FromResult<IReadOnlyList<PosImageState>>(Array.Empty<PosImageState>());
}
