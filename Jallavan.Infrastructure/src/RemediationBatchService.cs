/*
 * Checks that proof diagnostics leave enough time to act: Remaining finds the shortest time left
 * across all proofs, and RequireReady throws when that is under thirty seconds.
 */
using System.Net.Http.Json;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;

namespace Jallavan.Infrastructure;

public static class BatchConfirmationWindow
{
    public static readonly TimeSpan MinimumReady = TimeSpan.FromSeconds(30);
    public static readonly TimeSpan MinimumAction = TimeSpan.FromSeconds(15);
    public const int ProofConcurrency = 6;

    /// <summary>Time left before the least fresh proof expires; zero when there are
    /// no proofs or any proof failed its freshness check.</summary>
    public static TimeSpan Remaining(IReadOnlyList<SaleAbandonmentProofDiagnostic> proofs)
    {
        if (proofs.Count == 0 || proofs.Any(p => !p.FreshnessPassed))
            return TimeSpan.Zero;
        // Each proof's time left is the lifetime minus its round trip minus its age: a 120 000 ms
        // lifetime, a 2 000 ms trip and a 10 000 ms age leave 108 000 ms, and negative results
        // clamp to zero.
        return TimeSpan.FromMilliseconds(Math.Max(0,
            proofs.Min(p => SaleAbandonmentProofValidation.Lifetime.TotalMilliseconds
                - p.RoundTripMilliseconds - p.MonotonicAgeMilliseconds)));
    }

    public static void RequireReady(IReadOnlyList<SaleAbandonmentProofDiagnostic> proofs)
    {
        // Empty proof lists and lists with any unfresh proof yield zero, so they always throw.
        if (Remaining(proofs) < MinimumReady)
            throw new InvalidOperationException("ABANDONMENT_CONFIRMATION_WINDOW_TOO_SHORT");
    }
}

public sealed record RemediationBatchMember(Guid SaleId, Guid OperationId, string State);
