/*
 * Immutable remediation request naming the target sale, disposition, reason, evidence reference
 * and operator attestation.
 */
namespace Jallavan.Application;

using Jallavan.Domain;

public sealed record RemediationIntent(
    Guid OperationId,
    SaleAbandonmentTarget Target,
    HistoricalSaleDisposition Disposition,
    string Reason,
    string EvidenceReference,
    string OperatorAttestation);
