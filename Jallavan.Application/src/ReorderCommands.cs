/*
 * Holds the reorder command records, role checks for reorder actors, and the reorder quantity
 * arithmetic. Need works out how much stock to order, and Package turns that positive amount into
 * packages, so Package's need must be greater than zero.
 */
namespace Jallavan.Application;

public sealed record SetReorderParticipationCommand(Guid TenantId,Guid StoreId,Guid ProductId,bool Eligible,long? ExpectedVersion,ReorderActor Actor,string Reason,Guid OperationId);
public sealed record AcknowledgeReorderCommand(Guid TenantId,Guid StoreId,Guid ProductId,Guid? AdvisoryId,decimal RecommendedQuantity,TimeSpan WaitingPeriod,ReorderActor Actor,Guid OperationId);
public static class ReorderAuthorization{
 /// <summary>
 /// Roles are compared by order, so any role at or above STAFF passes.
 /// </summary>
 public static void RequireStaff(ReorderActor actor){if(actor.Role<Jallavan.Domain.PlatformRole.STAFF)throw new UnauthorizedAccessException();Jallavan.Domain.Guard.Text(actor.Reference,256);}
 /// <summary>
 /// Passes MANAGER and any role ordered above it, and then checks the actor reference as text of at
 /// most 256 characters.
 /// </summary>
 public static void RequireManager(ReorderActor actor){if(actor.Role<Jallavan.Domain.PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager role or above required for Smart Reorder policy and commercial actions.");Jallavan.Domain.Guard.Text(actor.Reference,256);}
}
public static class ReorderMath{
 /// <summary>
 /// Example: average 2, lead 3, coverage 4, safety 5, on hand 6, on order 1 gives horizon 14 and
 /// raw need 12. A maximum of 10 caps this at 3, and a minimum of 5 then zeroes it. The middle
 /// value is the raw need, which can be negative.
 /// </summary>
 public static (decimal Horizon,decimal Need,decimal Rounded) Need(decimal average,int lead,int coverage,decimal safety,decimal onHand,decimal onOrder,decimal minimum,decimal? maximum){if(average<0||lead<0||coverage<0||safety<0||onHand<0||onOrder<0||minimum<0)throw new ArgumentOutOfRangeException();var h=average*(lead+coverage);var raw=h+safety-onHand-onOrder;var n=Math.Max(raw,0m);if(maximum.HasValue)n=Math.Min(n,Math.Max(maximum.Value-onHand-onOrder,0));if(n<minimum)n=0;return(h,raw,n);}
 /// <summary>
 /// Example: need 10, multiplier 4, ceiling mode gives 3 packages. A minimum order of 4 raises this
 /// to 4, and a multiple of 3 raises it to 6. That is 24 units with a surplus of 14. Fractional
 /// exact mode keeps 2.5, and nearest rounding never drops below 1.
 /// </summary>
 public static (decimal Packages,decimal Rounded,decimal Surplus) Package(decimal need,decimal multiplier,Jallavan.Domain.ReorderPackageRoundingMode mode,bool fractional,decimal? minimumOrder,decimal? orderMultiple){if(need<=0||multiplier<=0)throw new ArgumentOutOfRangeException();var p=need/multiplier;if(!(fractional&&mode==Jallavan.Domain.ReorderPackageRoundingMode.EXACT_IF_ALLOWED))p=mode==Jallavan.Domain.ReorderPackageRoundingMode.ROUND_NEAREST?Math.Max(decimal.Round(p,0,MidpointRounding.AwayFromZero),1):Math.Ceiling(p);if(minimumOrder.HasValue)p=Math.Max(p,minimumOrder.Value);if(orderMultiple.HasValue)p=Math.Ceiling(p/orderMultiple.Value)*orderMultiple.Value;var q=p*multiplier;return(p,q,q-need);}
}
