/*
 * Records one contributor's same-or-separate decision on a barcode pair and recomputes that pair's
 * consensus. All steps share one serializable transaction on an unscoped context: find or create
 * the relationship, reject a repeat contributor, add the observation, count votes, resolve and
 * apply the result, then commit.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Jallavan.Application;
using Jallavan.Domain;
namespace Jallavan.Infrastructure;
public sealed class EfGlobalLearningService
{
private FoundationDbContext db;
public EfGlobalLearningService(FoundationDbContext db){this.db=db;}
public async Task<BarcodeRelationshipEvidence> RecordAsync(string barcodeA,string barcodeB,string opaqueContributorReference,RelationshipDecision decision,string provenance,CancellationToken cancellationToken=default)
{
// Only a context whose TenantId equals Guid.Empty may write global data.
if(db.TenantId!=Guid.Empty) throw new UnauthorizedAccessException("Global learning requires privileged unscoped context.");
var tx=await db.Database.BeginTransactionAsync(System.Data.IsolationLevel.Serializable,cancellationToken);
try
{
var probe=new GlobalBarcodeRelationship(barcodeA,barcodeB);
// Matches on the probe's stored pair, not on the raw arguments.
var relationship=await db.GlobalBarcodeRelationships.SingleOrDefaultAsync(x=>x.BarcodeA==probe.BarcodeA&&x.BarcodeB==probe.BarcodeB,cancellationToken);
if(relationship is null){relationship=probe;db.Add(relationship);await db.SaveChangesAsync(cancellationToken);}
if(await db.GlobalBarcodeRelationshipObservations.AnyAsync(x=>x.RelationshipId==relationship.Id&&x.ContributorReference==opaqueContributorReference,cancellationToken))throw new InvalidOperationException("Contributor already recorded for this relationship.");
db.Add(new GlobalBarcodeRelationshipObservation(relationship,opaqueContributorReference,decision,provenance,DateTimeOffset.UtcNow));
// The counts see only saved rows, so the pending observation is added by hand: two saved
// SAME_PRODUCT votes plus this SAME_PRODUCT vote give 3.
var same=await db.GlobalBarcodeRelationshipObservations.CountAsync(x=>x.RelationshipId==relationship.Id&&x.Decision==RelationshipDecision.SAME_PRODUCT,cancellationToken)+(decision==RelationshipDecision.SAME_PRODUCT?1:0);
var not=await db.GlobalBarcodeRelationshipObservations.CountAsync(x=>x.RelationshipId==relationship.Id&&x.Decision==RelationshipDecision.KEEP_SEPARATE,cancellationToken)+(decision==RelationshipDecision.KEEP_SEPARATE?1:0);
var result=BarcodeRelationshipConsensus.Resolve(relationship.BarcodeA,relationship.BarcodeB,same,not);
relationship.ApplyAggregate(same,not,result.Confidence,result.Verification);
await db.SaveChangesAsync(cancellationToken);
// If any step throws, the commit is skipped and the transaction is only disposed.
await tx.CommitAsync(cancellationToken);
return result;
}
finally{if(tx is not null)await tx.DisposeAsync();}
}
}
