/*
 * Pairs a sale abandonment server proof with its validation diagnostic.
 */
using Jallavan.Application;

namespace Jallavan.Infrastructure;

public sealed record BatchProofEvidence(
    SaleAbandonmentServerProof Proof,
    SaleAbandonmentProofDiagnostic Validation);
