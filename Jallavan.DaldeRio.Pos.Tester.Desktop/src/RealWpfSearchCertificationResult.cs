/*
 * Record of search-run counts for iterations, errors and duplicates, plus timing percentiles in
 * milliseconds.
 */
namespace DorleNix;

internal sealed record RealWpfSearchCertificationResult(
    int Iterations,
    int RealtimeDeltas,
    int DispatcherUnhandled,
    int WrongProducts,
    int WrongMultipliers,
    int DuplicateAdds,
    double P50Milliseconds,
    double P95Milliseconds,
    double WorstMilliseconds);
