
/*
 * Immutable snapshot of the tester's link to the central server, combining reachability, realtime
 * and catch-up state, pending and conflicting work, and retry details into a single traffic-light
 * level.
 */
namespace DorleNix;

public sealed record TesterConnectionSnapshot(
    bool CentralReachable,
    bool RealtimeConnected,
    bool CaughtUp,
    bool LocalHealthy,
    bool SaleAuthorityValid,
    int Pending,
    int Conflicts,
    bool BackgroundActivity,
    DateTimeOffset? LastSuccessUtc,
    long ServerSequence,
    long LastAppliedSequence,
    DateTimeOffset? NextRetryUtc,
    string LastSafeError,
    string Detail = "")
{
    /// <summary>
    /// Green needs every check to pass with nothing pending; Orange means local state is sound but
    /// sync lags or is offline; conflicts, a local failure or an invalid sale authority give Red.
    /// </summary>
    public TesterConnectionLevel Level =>
        LocalHealthy && SaleAuthorityValid && Conflicts <= 0 &&
        CentralReachable && RealtimeConnected && CaughtUp && Pending <= 0
            ? TesterConnectionLevel.Green
            : LocalHealthy && SaleAuthorityValid && Conflicts <= 0
                ? TesterConnectionLevel.Orange
                : TesterConnectionLevel.Red;
}
