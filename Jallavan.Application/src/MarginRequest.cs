/*
 * Immutable request record; StoreId, CostBasis and ExplicitReceivingLineId default to null when
 * omitted.
 */
using Jallavan.Domain;
namespace Jallavan.Application;
public sealed record MarginRequest(Guid TenantId,Guid ProductId,CommercialActor Actor,Guid? StoreId=null,CommercialCostBasis? CostBasis=null,Guid? ExplicitReceivingLineId=null);
