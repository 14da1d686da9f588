/*
 * Scores the relationship between two barcodes, compares two tenant products attribute by
 * attribute ahead of a merge, and declares records for a reorder-policy command. Resolve turns
 * same-product and keep-separate counts into a confidence ratio and a verification state. Compare
 * returns one match-or-conflict entry per checked attribute, each flagged critical or not.
 */
using Jallavan.Domain;

namespace Jallavan.Application;

public sealed record BarcodeRelationshipEvidence(string BarcodeA,string BarcodeB,int SameProductCount,int KeepSeparateCount,decimal Confidence,VerificationState Verification);
public static class BarcodeRelationshipConsensus
{
    /// <summary>
    /// Confidence is same/(same+separate), so a zero total throws rather than dividing by zero.
    /// Both thresholds must hold: 12 same and 3 separate give 0.8, which is VERIFIED, while 9 same
    /// and 0 separate give 1.0 but stay UNVERIFIED.
    /// </summary>
    public static BarcodeRelationshipEvidence Resolve(string a,string b,int same,int separate){ if(same<0||separate<0||same+separate==0)throw new ArgumentOutOfRangeException(); var confidence=(decimal)same/(same+separate); var state=same>=10&&confidence>=0.8m?VerificationState.VERIFIED:VerificationState.UNVERIFIED; return new(a,b,same,separate,confidence,state); }
}
public static class MergeConflictAnalyzer
{
    public static IReadOnlyList<CandidateEvidence> Compare(TenantProduct source,TenantProduct survivor,IReadOnlyCollection<Guid> sourceCategories,IReadOnlyCollection<Guid> survivorCategories,IReadOnlyCollection<Guid> sourceImages,IReadOnlyCollection<Guid> survivorImages,IReadOnlyCollection<decimal> sourcePackageMultipliers,IReadOnlyCollection<decimal> survivorPackageMultipliers)
    {
        var result=new List<CandidateEvidence>();
        // Each check appends exactly one entry in call order, so the result always lists the same
        // codes in the same sequence.
        void add(string code,bool match,bool critical)=>result.Add(new(code,match?EvidenceDisposition.MATCH:EvidenceDisposition.CONFLICT,critical,match?code+" matches.":code+" MISMATCH"));
        add("NAME",source.Name==survivor.Name,false);add("AMOUNT",source.Amount==survivor.Amount,true);add("UNIT",source.Unit==survivor.Unit,true);add("BRAND",source.Brand==survivor.Brand,false);add("MANUFACTURER",source.Manufacturer==survivor.Manufacturer,false);
        add("BASE_PRICE_BRUTTO",source.BaseSellingPriceBrutto==survivor.BaseSellingPriceBrutto,true);add("PURCHASE_COST_BRUTTO",source.CurrentPurchaseCostBrutto==survivor.CurrentPurchaseCostBrutto,true);add("TARGET_MARGIN",source.TargetGrossMargin==survivor.TargetGrossMargin,true);
        // DRS counts as a match only when both the state and the configuration id agree.
        add("VAT_CLASS",source.TaxClassId==survivor.TaxClassId,true);add("DRS",source.DrsState==survivor.DrsState&&source.DrsConfigurationId==survivor.DrsConfigurationId,true);add("AGE_RESTRICTION",source.AgeRestricted==survivor.AgeRestricted,true);add("GLOBAL_PRODUCT",source.GlobalProductId==survivor.GlobalProductId,true);
        // Sets ignore order and duplicates, so multipliers [2,2,6] and [6,2] compare as equal.
        add("CATEGORIES",sourceCategories.ToHashSet().SetEquals(survivorCategories),false);add("IMAGES",sourceImages.ToHashSet().SetEquals(survivorImages),false);add("PACKAGE_MULTIPLIER",sourcePackageMultipliers.ToHashSet().SetEquals(survivorPackageMultipliers),true);
        return result;
    }
}
public sealed record ReorderActor(string Reference,PlatformRole Role);
public sealed record SetReorderPolicyCommand(Guid TenantId,ReorderPolicyScope Scope,Guid? StoreId,Guid? ProductId,long? ExpectedVersion,ReorderPolicyValues Values,ReorderActor Actor,string Reason,Guid OperationId);
