/*
 * Maps the commerce evidence entities to their tables. Proposals and settlement asserts reference
 * a channel through the composite key (TenantId, Id), so the referenced channel must belong to the
 * same tenant. Unique indexes make a repeated write for the same operation collide rather than add
 * a second record.
 */
using Jallavan.Domain;
using Microsoft.EntityFrameworkCore;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext : DbContext
{
    public DbSet<InventoryReconciliationCaseProposal> InventoryReconciliationCaseProposals => Set<InventoryReconciliationCaseProposal>();
    public DbSet<DomainEvent> Events => Set<DomainEvent>();
    public DbSet<CommerceFlowStepCommit> CommerceFlowStepCommits => Set<CommerceFlowStepCommit>();
    public DbSet<CommerceSettlementAssert> CommerceSettlementAsserts => Set<CommerceSettlementAssert>();

    /// <summary>
    /// The evidence of commerce reconciliation runs: case proposals, events, flow step records and
    /// settlement asserts. The tenant-scoped ones get the TenantId query filter of the final pass.
    /// </summary>
    private void ConfigureCommerceEvidence(ModelBuilder b)
    {
        b.Entity<InventoryReconciliationCaseProposal>().ToTable("inventory_reconciliation_case_proposals");
        // Restrict blocks deleting a channel, run or product that proposals still reference.
        b.Entity<InventoryReconciliationCaseProposal>().HasOne<CommerceChannel>().WithMany().HasForeignKey(x => new { x.TenantId, x.ChannelId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryReconciliationCaseProposal>().HasOne<CommerceBootstrapRun>().WithMany().HasForeignKey(x => x.RunId).OnDelete(DeleteBehavior.Restrict);
        b.Entity<InventoryReconciliationCaseProposal>().HasOne<TenantProduct>().WithMany().HasForeignKey(x => new { x.TenantId, x.ProductId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // Precision (18, 6) holds up to 12 integer digits and 6 decimals.
        b.Entity<InventoryReconciliationCaseProposal>().Property(x => x.CentralQuantity).HasPrecision(18, 6);
        b.Entity<InventoryReconciliationCaseProposal>().Property(x => x.RemoteQuantity).HasPrecision(18, 6);

        b.Entity<DomainEvent>().ToTable("events");
        b.Entity<DomainEvent>().Property(x => x.PayloadJson).HasColumnType("jsonb");
        // This index serves reading one stream's events in creation order.
        b.Entity<DomainEvent>().HasIndex(x => new { x.StreamId, x.CreatedAt });

        b.Entity<CommerceFlowStepCommit>().ToTable("commerce_flow_step_commits");
        // The index allows one record per tenant, operation, step and phase, matching the STARTED
        // and COMMITTED records that CommerceFlowEvidence derives.
        b.Entity<CommerceFlowStepCommit>().HasIndex(x => new { x.TenantId, x.OperationId, x.StepNumber, x.Phase }).IsUnique();

        b.Entity<CommerceSettlementAssert>().ToTable("commerce_settlement_asserts");
        b.Entity<CommerceSettlementAssert>().Property(x => x.RemoteWritesJson).HasColumnType("jsonb");
        b.Entity<CommerceSettlementAssert>().Property(x => x.SettlementEffectsJson).HasColumnType("jsonb");
        b.Entity<CommerceSettlementAssert>().HasOne<CommerceChannel>().WithMany().HasForeignKey(x => new { x.TenantId, x.ChannelId }).HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // Each tenant operation holds at most one settlement assert.
        b.Entity<CommerceSettlementAssert>().HasIndex(x => new { x.TenantId, x.OperationId }).IsUnique();
    }
}
