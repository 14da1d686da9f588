/*
 * Records when batch preparation started and completed, per-phase durations in milliseconds, and
 * diagnostics for each proof.
 */
namespace Jallavan.Infrastructure;

public sealed record BatchPreparationTiming(
    DateTimeOffset StartedAtUtc,
    DateTimeOffset CompletedAtUtc,
    double TotalMilliseconds,
    double LocalPreparationMilliseconds,
    double ProofAcquisitionMilliseconds,
    double ValidationMilliseconds,
    IReadOnlyList<SaleAbandonmentProofDiagnostic> Proofs);
