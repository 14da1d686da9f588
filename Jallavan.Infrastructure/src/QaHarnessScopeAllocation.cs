/*
 * Finds or creates one QA tenant with exactly one store and one terminal, and returns their ids.
 * All reads and writes run in one transaction that holds a PostgreSQL advisory lock. An existing
 * tenant is accepted only if it matches both names, its store and terminal exist and are ACTIVE,
 * the terminal name matches, and it has no other terminal. If no tenant matches but either name or
 * the terminal code is already used, allocation throws instead of creating rows.
 */
using System.Data;
using System.Linq.Expressions;
using Microsoft.EntityFrameworkCore;
using Microsoft.EntityFrameworkCore.Query;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;

/// <summary>
/// Owns only the identified non-physical QA sales-point scope/root; a populated foreign tenant,
/// matching name, or second terminal fails closed. No production foundation object is changed here.
/// </summary>
public static class QaHarnessScopeAllocation
{
    public const string Name = "JALLAVAN QA HARNESS VM100 716748e9-4e80-4619-9e19-c3fcb56d79f9";
    public const string Code = "QA-HARNESS-VM100";

    public static async Task<Scope> AllocateAsync(TenantDbContextFactory factory)
    {
        await using var db = factory.CreatePlatformIdentityProvisioningContext();
        await using var transaction = await db.Database.BeginTransactionAsync(IsolationLevel.ReadCommitted);
        // The transaction-scoped lock is held until commit or rollback, so two concurrent callers
        // cannot both find no tenant and insert twice.
        await db.Database.ExecuteSqlRawAsync("SELECT pg_advisory_xact_lock(hashtextextended('QA-HARNESS-VM100-716748e9',0))");
        // Query filters are bypassed so filtered-out rows are still found and checked.
        var tenant = await db.Tenants.IgnoreQueryFilters().SingleOrDefaultAsync(x => x.LegalName == Name && x.DisplayName == Name);
        if (tenant is not null)
        {
            // SingleAsync throws on a missing or duplicated store or terminal, so a partial scope
            // fails rather than being repaired.
            var store = await db.Stores.IgnoreQueryFilters().SingleAsync(x => x.TenantId == tenant.Id && x.Name == Name);
            var terminal = await db.Terminals.IgnoreQueryFilters().SingleAsync(x => x.TenantId == tenant.Id && x.StoreId == store.Id && x.Code == Code);
            if (tenant.Status != RecordStatus.ACTIVE || store.Status != RecordStatus.ACTIVE || terminal.Status != RecordStatus.ACTIVE ||
                terminal.Name != "JALLAVAN QA HARNESS VM100 - NON-PHYSICAL" ||
                await db.Terminals.IgnoreQueryFilters().CountAsync(x => x.TenantId == tenant.Id) != 1)
                throw new InvalidOperationException("QA_SCOPE_SUBSTITUTION");
            await transaction.CommitAsync();
            return new(tenant.Id, store.Id, terminal.Id);
        }
        // A tenant matching only one name, or this terminal code under any tenant, means the
        // identifiers are already taken.
        if (await db.Tenants.IgnoreQueryFilters().AnyAsync(x => x.LegalName == Name || x.DisplayName == Name) ||
            await db.Terminals.IgnoreQueryFilters().AnyAsync(x => x.Code == Code))
            throw new InvalidOperationException("QA_SCOPE_COLLISION");
        // Synthetic Tenant data; not a production commercial account or source document number.
        tenant = new Tenant(Name, Name, "HU", "HUF");
        var qaStore = new Store(tenant, Name, "Europe/Budapest", "SYNTHETIC QA VM100; NO PHYSICAL TRADE");
        var qaTerminal = new Terminal(tenant, qaStore, Code, "JALLAVAN QA HARNESS VM100 - NON-PHYSICAL");
        // All three rows are inserted by one save inside the locked transaction.
        db.AddRange(tenant, qaStore, qaTerminal); await db.SaveChangesAsync();
        await transaction.CommitAsync();
        return new(tenant.Id, qaStore.Id, qaTerminal.Id);
    }

    public sealed record Scope(Guid TenantId, Guid StoreId, Guid TerminalId);
}
