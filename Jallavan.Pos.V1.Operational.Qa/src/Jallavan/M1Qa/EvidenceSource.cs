/*
 * Lists the four origins that evidence can be tagged with.
 */
namespace Jallavan.M1Qa;

public enum EvidenceSource
{
    SyntheticQa,
    ApprovedDaldeRioExport,
    CanonicalTenantSnapshot,
    JalnoVex
}
