/*
 * Both methods take the same intents and allowlist of ids; the dry run yields plans, execution
 * yields results.
 */
namespace Jallavan.Application;

public interface ICanonicalSaleRemediation
{
    Task<IReadOnlyList<SaleAbandonmentPlan>> DryRunAsync(IReadOnlyList<RemediationIntent> intents,IReadOnlySet<Guid> allowlist,CancellationToken ct=default);
    Task<IReadOnlyList<SaleAbandonmentResult>> ExecuteAsync(IReadOnlyList<RemediationIntent> intents,IReadOnlySet<Guid> allowlist,CancellationToken ct=default);
}
