/*
 * Declares Create, which returns a FoundationDbContext for the tenant identified by the given
 * Guid.
 */
namespace Jallavan.Infrastructure;

public interface ITenantDbContextFactory
{
    FoundationDbContext Create(Guid tenantId);
}
