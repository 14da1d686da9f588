/*
 * Records commerce channels and product-to-channel mappings through an EF Core context. Both
 * writes are idempotent by operation id: repeating a call with the same id returns the stored
 * record instead of adding another. Each public method first checks that the command's tenant
 * matches the context's tenant.
 */
using System.Data;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfCommerceChannelService(FoundationDbContext db) : ICommerceChannelService
{
 /// <summary>
 /// An empty operation id is rejected before the lookup, since that lookup would otherwise match
 /// whichever channel was stored under an empty id.
 /// </summary>
 public async Task<CommerceChannel> ConfigureAsync(ConfigureCommerceChannelCommand c,CancellationToken ct=default){Scope(c.TenantId);if(c.OperationId==Guid.Empty)throw new ArgumentException();var existing=await db.CommerceChannels.SingleOrDefaultAsync(x=>x.CreateOperationId==c.OperationId,ct);if(existing!=null)return existing;var tenant=await db.Tenants.SingleAsync(x=>x.Id==c.TenantId,ct);var store=await db.Stores.SingleAsync(x=>x.Id==c.StoreId,ct);var channel=new CommerceChannel(tenant,store,c.Key,c.Name,c.BaseUrl,c.OperationId);db.Add(channel);await db.SaveChangesAsync(ct);return channel;}
 /// <summary>
 /// A collision is any active mapping on the same channel that shares the product, the SKU, or the
 /// external product and variation pair. The conflict row is committed before the exception, so it
 /// stays saved although no mapping is created.
 /// </summary>
 public async Task<CommerceProductMapping> MapProductAsync(MapCommerceProductCommand c,CancellationToken ct=default){Scope(c.TenantId);var existing=await db.CommerceProductMappings.SingleOrDefaultAsync(x=>x.OperationId==c.OperationId,ct);if(existing!=null)return existing;var tx=await db.Database.BeginTransactionAsync(IsolationLevel.Serializable,ct);try{var channel=await db.CommerceChannels.SingleAsync(x=>x.Id==c.ChannelId,ct);var product=await db.Products.SingleAsync(x=>x.Id==c.ProductId,ct);if(!await db.Barcodes.AnyAsync(x=>x.ProductId==c.ProductId&&x.Value==c.Sku&&x.Status==RecordStatus.ACTIVE,ct))throw new InvalidOperationException("SKU_MUST_MATCH_ACTIVE_EAN");if(await db.CommerceProductMappings.AnyAsync(x=>x.ChannelId==c.ChannelId&&x.State==CommerceMappingState.ACTIVE&&(x.ProductId==c.ProductId||x.Sku==c.Sku||(x.ExternalProductId==c.ExternalProductId&&x.ExternalVariationId==c.ExternalVariationId)),ct)){db.Add(new WebConflict(c.TenantId,c.ChannelId,WebConflictKind.DUPLICATE_SKU,c.Sku,"Mapping collision blocked.",c.OperationId));await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);throw new InvalidOperationException("COMMERCE_MAPPING_CONFLICT");}var mapping=new CommerceProductMapping(channel,product,c.ExternalProductId,c.ExternalVariationId,c.Sku,c.OperationId);db.Add(mapping);await db.SaveChangesAsync(ct);await tx.CommitAsync(ct);return mapping;}finally{if(tx!=null)await tx.DisposeAsync();}}
 /// <summary>
 /// An empty tenant fails even when the context's tenant is also empty.
 /// </summary>
 void Scope(Guid tenant){if(tenant==Guid.Empty||db.TenantId!=tenant)throw new UnauthorizedAccessException();}
}
