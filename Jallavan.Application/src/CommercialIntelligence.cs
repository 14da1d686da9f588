/*
 * Provides the arithmetic and access rules for confidential commercial data: a role gate, a
 * savings-threshold test, margin and target-margin pricing, and a SHA-256 fingerprint over mixed
 * values. The summary record bundles a product's price, costs, margin, supplier comparison and
 * advisories.
 */
namespace Jallavan.Application;

using System.Security.Cryptography;
using System.Text;
using Jallavan.Domain;
public sealed record CommercialSummary(Guid ProductId, decimal SellingPrice,decimal StoredPurchaseCost, PurchaseCostObservation? LatestObservation,MarginResult Margin, SupplierComparisonResult Comparison, IReadOnlyList<CommercialAdvisory> ActiveAdvisories);
public static class CommercialPolicy
{
 /// <summary>
 /// Role comparison relies on enum order, so roles from MANAGER on pass.
 /// </summary>
 public static void RequireManager(CommercialActor actor){if(actor.Role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager role or above required for confidential commercial intelligence.");Guard.Text(actor.Reference,256);}
 /// <summary>
 /// A non-default threshold mode accepts either threshold (OR), while the default mode needs both
 /// (AND). For example, absolute 5 with a minimum of 3 and percent 0.01 with a minimum of 0.02
 /// passes only under the non-default mode.
 /// </summary>
 public static bool MeetsSavings(CommercialPolicyValues p,decimal absolute,decimal percent)=>p.SavingsThresholdMode!=default(CommercialThresholdMode)?absolute>=p.MinimumSavingsAbsolute||percent>=p.MinimumSavingsPercent:absolute>=p.MinimumSavingsAbsolute&&percent>=p.MinimumSavingsPercent;
}
public static class CommercialMath
{
 /// <summary>
 /// Percent is a fraction of the selling price, so selling 10 and cost 7 give (3, 0.3); a zero
 /// selling price yields a null percent instead of dividing by zero.
 /// </summary>
 public static(decimal Amount,decimal?Percent)Margin(decimal selling,decimal cost)=>selling==0m?(selling-cost,null):(selling-cost,(selling-cost)/selling);
 /// <summary>
 /// A target of 1 or more would divide by zero or go negative. Example: cost 75 and target 0.25
 /// give 75 / 0.75 = 100.
 /// </summary>
 public static SuggestedSellingPriceResult SuggestedPrice(decimal cost,decimal?target,string currency)=>cost<0m||target is null or<0m or>=1m?throw new ArgumentOutOfRangeException():new(cost,target.Value,cost/(1m-target.Value),Guard.Text(currency,3));
 /// <summary>
 /// Decimals and timestamps are formatted culture-free, with timestamps in UTC, so equal inputs
 /// produce the same uppercase hex hash.
 /// </summary>
 public static string Fingerprint(params object[] values){string text=string.Join("\u001f",values.Select(v=>v is decimal d?d.ToString("G29",System.Globalization.CultureInfo.InvariantCulture):v is DateTimeOffset t?t.ToUniversalTime().ToString("O"):v?.ToString()??"<null>"));return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text)));}
}
