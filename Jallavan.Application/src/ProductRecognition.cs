/*
 * Turns a barcode, plus optional product facts, into a recognition result. ResolveAsync tries, in
 * order, a tenant product with that barcode, then global candidates, and then, only when a probe
 * is given, every tenant candidate scored by ProductCandidateScorer. The scorer adds each
 * comparable field's weight to a possible total and, on a match, to an earned total, and returns
 * earned divided by possible. ProductDecisionPolicy gates actions to manager roles, and
 * MergeResolvedValues holds one full set of product field values.
 */
namespace Jallavan.Application;

using System.Text;
using Jallavan.Domain;

public static class ProductCandidateScorer
{
   public static CandidateScore Score(ProductProbe probe, CandidateSnapshot candidate)
{
var evidence = new List<CandidateEvidence>();
decimal possible = 0m, earned = 0m;
// When the candidate's name, amount and unit all hold these fixed values, those three fields are
// recorded as IGNORED and add nothing to possible, so they neither raise nor lower the score.
bool packUnknown = candidate.Name=="UNSPECIFIED" && candidate.Amount==1m && candidate.Unit=="unit";
CompareText("NAME", probe.Name, candidate.Name, 0.30m, packUnknown);
CompareAmount("AMOUNT", probe.Amount, candidate.Amount, 0.15m, true, packUnknown);
CompareText("UNIT", probe.Unit, candidate.Unit, 0.10m, packUnknown, true);
CompareText("BRAND", probe.Brand, candidate.Brand, 0.10m);
CompareText("MANUFACTURER", probe.Manufacturer, candidate.Manufacturer, 0.05m);
CompareFlag("DRS", probe.DrsApplicable, candidate.DrsApplicable, 0.10m, true);
CompareFlag("AGE_RESTRICTION", probe.AgeRestricted, candidate.AgeRestricted, 0.05m, true);
CompareId("VAT_CLASS", probe.TaxClassId, candidate.TaxClassId, 0.05m, true);
// The probe's multiplier only has to appear in the candidate's set, and a mismatch is marked
// critical.
if(probe.PackageMultiplier is { } pm){possible+=0.10m; bool ok=candidate.PackageMultipliers.Contains(pm); if(ok)earned+=0.10m; evidence.Add(new("PACKAGE_MULTIPLIER",ok?EvidenceDisposition.MATCH:EvidenceDisposition.CONFLICT,true,ok?"Package multiplier matches.":"PACKAGE MULTIPLIER MISMATCH"));}
// A differing global relation counts as a conflict but, unlike the multiplier, is not critical.
if(probe.GlobalProductId is { } g){possible+=0.10m; bool ok=candidate.GlobalProductId==g; if(ok)earned+=0.10m; evidence.Add(new("GLOBAL_PRODUCT",ok?EvidenceDisposition.MATCH:EvidenceDisposition.CONFLICT,false,ok?"Global relation matches.":"Global relation differs."));}
// Example: only name and brand are compared, the name matches and the brand differs, so possible
// is 0.40, earned is 0.30 and the score is 0.75. A candidate with no comparable field scores 0
// instead of dividing by zero.
return new CandidateScore(candidate,possible==0?0m:earned/possible,evidence);
// A null on either side skips the field entirely. Equality is tested on normalized text, so case,
// spacing and punctuation do not count.
void CompareText(string code,string? left,string? right,decimal weight,bool ignored=false,bool critical=false){if(left is null||right is null)return;if(ignored){evidence.Add(new(code,EvidenceDisposition.IGNORED,false,$"Compatibility sentinel ignored."));return;}possible+=weight;bool ok=Normalize(left)==Normalize(right);if(ok)earned+=weight;evidence.Add(new(code,ok?EvidenceDisposition.MATCH:EvidenceDisposition.CONFLICT,critical,ok?code+" matches.":code+" MISMATCH"));}
void CompareAmount(string code,decimal? left,decimal right,decimal weight,bool critical,bool ignored=false){if(left is null)return;if(ignored){evidence.Add(new(code,EvidenceDisposition.IGNORED,false,$"Compatibility sentinel ignored."));return;}possible+=weight;bool ok=left==right;if(ok)earned+=weight;evidence.Add(new(code,ok?EvidenceDisposition.MATCH:EvidenceDisposition.CONFLICT,critical,ok?code+" matches.":code+" MISMATCH"));}
void CompareFlag(string code,bool? left,bool right,decimal weight,bool critical){if(left is null)return;possible+=weight;bool ok=left==right;if(ok)earned+=weight;evidence.Add(new(code,ok?EvidenceDisposition.MATCH:EvidenceDisposition.CONFLICT,critical,ok?code+" matches.":code+" MISMATCH"));}
void CompareId(string code,Guid? left,Guid? right,decimal weight,bool critical){if(left is null||right is null)return;possible+=weight;bool ok=left==right;if(ok)earned+=weight;evidence.Add(new(code,ok?EvidenceDisposition.MATCH:EvidenceDisposition.CONFLICT,critical,ok?code+" matches.":code+" MISMATCH"));}
}
   /// <summary>
   /// Applies compatibility decomposition, lowercases, and keeps only letters and digits, so
   /// "Coca-Cola 0,5 L" becomes "cocacola05l".
   /// </summary>
   static string Normalize(string value){var sb=new StringBuilder(value.Length);foreach(var c in value.Normalize(NormalizationForm.FormKD).ToLowerInvariant())if(char.IsLetterOrDigit(c))sb.Append(c);return sb.ToString();}
}

public sealed class ProductRecognitionService(IRecognitionCatalog catalog)
{
   public async Task<RecognitionResult> ResolveAsync(Guid tenantId,string barcode,ProductProbe? probe=null,CancellationToken cancellationToken=default)
   {
      barcode=Guard.Text(barcode,256);
      // A known tenant product ends the lookup before any global search or scoring.
      if(await catalog.FindTenantProductByBarcodeAsync(tenantId,barcode,cancellationToken) is {} known)return new(RecognitionKind.KNOWN_TENANT_PRODUCT,known,false,[],[]);
      var globals=await catalog.FindGlobalCandidatesAsync(barcode,cancellationToken);
      // Several global candidates return at once, and tenant candidates are not scored.
      if(globals.Count>1)return new(RecognitionKind.MULTIPLE_GLOBAL_CANDIDATES,null,true,globals,[]);
      // Only scores of 0.50 or more are kept. Ties are ordered by ProductId so the result order is
      // repeatable.
      var relation=probe is null?Array.Empty<CandidateScore>():(await catalog.FindTenantCandidatesAsync(tenantId,cancellationToken)).Select(x=>ProductCandidateScorer.Score(probe,x)).Where(x=>x.Score>=0.50m).OrderByDescending(x=>x.Score).ThenBy(x=>x.Candidate.ProductId).ToArray();
      // The third value is true only when exactly one global candidate exists.
      if(relation.Length>0)return new(RecognitionKind.POSSIBLE_TENANT_DUPLICATE,null,globals.Count==1,globals,relation);
      if(globals.Count==1)return new(RecognitionKind.GLOBAL_MATCH,null,true,globals,[]);
      return new(RecognitionKind.UNKNOWN,null,true,[],[]);
   }
}

public static class ProductDecisionPolicy
{
   public static void RequireManager(RecognitionActor actor)
   {
      // This relies on the PlatformRole ordering, so every role declared after MANAGER passes the
      // check.
      if(actor.Role<PlatformRole.MANAGER)throw new UnauthorizedAccessException("Manager role or above required.");
      Guard.Text(actor.Reference,256);
   }
}

public sealed record MergeResolvedValues(string Name,decimal Amount,string Unit,decimal BaseSellingPriceBrutto,decimal CurrentPurchaseCostBrutto,decimal TargetGrossMargin,Guid? TaxClassId,DrsState DrsState,Guid? DrsConfigurationId,bool AgeRestricted,Guid? GlobalProductId,string? Brand,string? Manufacturer,IReadOnlyList<Guid>CategoryIds,Guid? PrimaryCategoryId,IReadOnlyList<Guid>ImageIds,Guid? PrimaryImageId);
