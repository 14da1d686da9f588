/*
 * Maps the cash-drawer part of the model in EF Core: a per-store session number sequence, the cash
 * sessions, cash movements in and out of a session, settlement effects tying a session to sale
 * payments or return settlements, and a log of session mutations. Each relationship uses composite
 * keys that start with TenantId, so a child row's tenant must match its parent's in the database.
 * Every entity also gets a query filter on the context's TenantId. All deletes are restricted.
 */
using Microsoft.EntityFrameworkCore;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public sealed partial class FoundationDbContext
{
    private void ConfigureCashSessions(ModelBuilder b)
    {
        // These alternate keys give the (TenantId, Id) principal keys that the settlement-effect
        // foreign keys further down point at.
        b.Entity<Payment>().HasAlternateKey(x => new { x.TenantId, x.Id });
        b.Entity<ReturnSettlement>().HasAlternateKey(x => new { x.TenantId, x.Id });

        // The (TenantId, StoreId) alternate key allows one sequence row per store, and last_value
        // may never go below zero.
        b.Entity<CashSessionNumberSequence>().ToTable("cash_session_number_sequences",
            t => t.HasCheckConstraint("ck_cash_session_sequence", "last_value >= 0"));
        b.Entity<CashSessionNumberSequence>().HasAlternateKey(x => new { x.TenantId, x.StoreId });
        b.Entity<CashSessionNumberSequence>().HasOne<Store>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.StoreId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSessionNumberSequence>().HasQueryFilter(x => x.TenantId == TenantId);

        // The check counted_cash >= 0 still passes while counted_cash is NULL, because a SQL check
        // constraint only fails when its expression is false.
        b.Entity<CashSession>().ToTable("cash_sessions", t => t.HasCheckConstraint(
            "ck_cash_session_money",
            "opening_float >= 0 AND counted_cash >= 0"));
        // This second ToTable call names the same table, so both check constraints end up on
        // cash_sessions. The constraint ties each status to its columns: OPEN has no count,
        // variance or close time. PENDING_VARIANCE_APPROVAL needs a count, a nonzero variance and
        // a reason, and has no close time. CLOSED needs all three, plus an approver exactly when
        // the variance is nonzero.
        b.Entity<CashSession>().ToTable("cash_sessions", t => t.HasCheckConstraint(
            "ck_cash_session_close",
            "(status='OPEN' AND counted_cash IS NULL AND variance IS NULL AND closed_at_utc IS NULL) OR " +
            "(status='PENDING_VARIANCE_APPROVAL' AND counted_cash IS NOT NULL AND variance <> 0 " +
            "AND variance_reason IS NOT NULL AND closed_at_utc IS NULL) OR " +
            "(status='CLOSED' AND counted_cash IS NOT NULL AND variance IS NOT NULL AND " +
            "closed_at_utc IS NOT NULL AND ((variance=0 AND variance_approver IS NULL) OR " +
            "(variance<>0 AND variance_approver IS NOT NULL)))"));
        b.Entity<CashSession>().HasAlternateKey(x => new { x.TenantId, x.Id });
        // This four-part key lets the child tables reference a session together with its store and
        // terminal. A movement filed under the wrong terminal therefore fails the foreign key.
        b.Entity<CashSession>().HasAlternateKey(
            x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id });
        b.Entity<CashSession>().HasOne<Store>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.StoreId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSession>().HasOne<Terminal>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId })
            .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        // Only OPEN and PENDING_VARIANCE_APPROVAL rows are indexed, so a terminal can have at most
        // one unfinished session. Any number of CLOSED sessions can remain.
        b.Entity<CashSession>().HasIndex(x => new { x.TenantId, x.StoreId, x.TerminalId })
            .HasFilter("status IN ('OPEN','PENDING_VARIANCE_APPROVAL')").IsUnique()
            .HasDatabaseName("ux_cash_session_active_terminal");
        b.Entity<CashSession>().HasIndex(x => new { x.TenantId, x.StoreId, x.Reference })
            .IsUnique();
        // A second insert with the same open operation id breaks this index, so one operation
        // cannot open two sessions.
        b.Entity<CashSession>().HasIndex(x => new { x.TenantId, x.OpenOperationId })
            .IsUnique();
        b.Entity<CashSession>().HasIndex(x => new { x.TenantId, x.StoreId, x.OpenedAtUtc });
        // Because Version is a concurrency token, updates match on its original value. If another
        // writer changed the row first, SaveChanges throws DbUpdateConcurrencyException.
        b.Entity<CashSession>().Property(x => x.Version)
            .HasDefaultValue(1L).IsConcurrencyToken();
        b.Entity<CashSession>().Property(x => x.Currency).HasMaxLength(3);
        // These four money columns are set by property name and share precision 28 with 14
        // decimals.
        foreach (var p in new[] { nameof(CashSession.OpeningFloat),
            nameof(CashSession.ExpectedCashSnapshot),
            nameof(CashSession.CountedCash), nameof(CashSession.Variance) })
        {
            b.Entity<CashSession>().Property(p).HasPrecision(28, 14);
        }
        // The filter reads the context's TenantId when each query runs, not when the model is
        // built.
        b.Entity<CashSession>().HasQueryFilter(x => x.TenantId == TenantId);

        // Movement amounts must be strictly positive, so a zero movement is rejected.
        b.Entity<CashMovement>().ToTable("cash_movements", t => t.HasCheckConstraint(
            "ck_cash_movement_amount", "amount > 0"));
        b.Entity<CashMovement>().HasOne<CashSession>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.SessionId })
            .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashMovement>().HasIndex(
            x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<CashMovement>().HasIndex(
            x => new { x.TenantId, x.SessionId, x.OccurredAtUtc });
        b.Entity<CashMovement>().Property(x => x.Amount).HasPrecision(28, 14);
        b.Entity<CashMovement>().Property(x => x.Currency).HasMaxLength(3);
        b.Entity<CashMovement>().HasQueryFilter(x => x.TenantId == TenantId);

        // SALE_PAYMENT effects need a payment, no return settlement and direction IN.
        // RETURN_SETTLEMENT effects need a return settlement and no payment, with any direction. A
        // zero amount is allowed.
        b.Entity<CashSessionSettlementEffect>().ToTable(
            "cash_session_settlement_effects", t => t.HasCheckConstraint(
                "ck_cash_effect_source",
                "amount >= 0 AND ((source='SALE_PAYMENT' AND payment_id IS NOT NULL AND return_settlement_id IS NULL AND direction='IN') OR (source='RETURN_SETTLEMENT' AND payment_id IS NULL AND return_settlement_id IS NOT NULL))"));
        b.Entity<CashSessionSettlementEffect>().HasOne<CashSession>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.SessionId })
            .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSessionSettlementEffect>().HasOne<Payment>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.PaymentId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSessionSettlementEffect>().HasOne<ReturnSettlement>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.ReturnSettlementId })
            .HasPrincipalKey(x => new { x.TenantId, x.Id }).OnDelete(DeleteBehavior.Restrict);
        // The filter leaves NULL payment ids out, so each payment can feed at most one effect
        // while return rows are unaffected.
        b.Entity<CashSessionSettlementEffect>()
            .HasIndex(x => new { x.TenantId, x.PaymentId }).IsUnique()
            .HasFilter("payment_id IS NOT NULL");
        b.Entity<CashSessionSettlementEffect>()
            .HasIndex(x => new { x.TenantId, x.ReturnSettlementId }).IsUnique()
            .HasFilter("return_settlement_id IS NOT NULL");
        b.Entity<CashSessionSettlementEffect>().HasIndex(
            x => new { x.TenantId, x.SessionId, x.OccurredAtUtc });
        b.Entity<CashSessionSettlementEffect>().Property(x => x.Amount).HasPrecision(28, 14);
        b.Entity<CashSessionSettlementEffect>().Property(x => x.Currency).HasMaxLength(3);
        b.Entity<CashSessionSettlementEffect>().HasQueryFilter(x => x.TenantId == TenantId);

        // Unlike the other tables, mutations have no check constraint. Their integrity rests on
        // the session foreign key and the unique OperationId below.
        b.Entity<CashSessionMutation>().ToTable("cash_session_mutations");
        b.Entity<CashSessionMutation>().HasOne<CashSession>().WithMany()
            .HasForeignKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.SessionId })
            .HasPrincipalKey(x => new { x.TenantId, x.StoreId, x.TerminalId, x.Id })
            .OnDelete(DeleteBehavior.Restrict);
        b.Entity<CashSessionMutation>().HasIndex(
            x => new { x.TenantId, x.OperationId }).IsUnique();
        b.Entity<CashSessionMutation>().HasIndex(
            x => new { x.TenantId, x.SessionId, x.OccurredAtUtc });
        // The fingerprint is capped at 64 characters and the reason at 2000.
        b.Entity<CashSessionMutation>().Property(x => x.ContextFingerprint).HasMaxLength(64);
        b.Entity<CashSessionMutation>().Property(x => x.Reason).HasMaxLength(2000);
        b.Entity<CashSessionMutation>().HasQueryFilter(x => x.TenantId == TenantId);
    }
}
