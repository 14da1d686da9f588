/*
 * Picks and orders the products a browser list shows, and supplies a change fingerprint and a
 * ten-minute recency test for edits. Select filters by query and category groups, then records
 * which barcode matched. POS calls it with detachedActionContext false, which writes that match
 * onto its own product objects. The management browser passes true and gets stamped copies
 * instead. With a query or groups the result is ordered by match quality and capped at 500.
 * Otherwise it is ordered by local sales and capped at 300.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using Jallavan.Application;

namespace DorleNix;

public sealed class RecentProductEdit
{
    public string Ean {get;set;}="";
    public DateTime SavedUtc {get;set;}
}
public static class ProductBrowserRules
{
    /// <summary>JSON identity of the visible product fields whose loss would make an old edit ambiguous.</summary>
    public static string Fingerprint(Product p)=>JsonSerializer.Serialize(new{
        p.Ean,p.Name,p.AuthorityName,p.Price,p.Category,p.Amount,p.Unit,p.Stock,p.HasDrs,p.WebshopEnabled,
        p.WebshopCategories,PackageQuantity=string.IsNullOrWhiteSpace(p.PackageEan)?null:(int?)p.PackageQuantity,PackageEan=string.IsNullOrWhiteSpace(p.PackageEan)?null:p.PackageEan,p.DrsQuantity,p.IsDeleted,p.ImagePath,p.ImageHash});
    /// <summary>
    /// A save time later than now is never recent. Saved 12:00 gives true at 12:09:59 and false at
    /// 12:10:00.
    /// </summary>
    public static bool Recent(DateTime saved, DateTime now)=>saved<=now&&now-saved<TimeSpan.FromMinutes(10);

    /// <summary>Filters products by query and groups, stamps barcode matches and ranks the visible results.</summary>
    public static List<Product> Select(IEnumerable<Product> products, IEnumerable<SaleRecord> sales,ISet<string> groups,string query,bool detachedActionContext=false)
    {
        query=query.Trim();
        // An empty group set means no category filter.
        var candidates=products.Where(p=>ProductDisplayRules.Matches(p,query)&&(groups.Count==0||groups.Contains(p.Category))).ToList();
        // POS owns one mutable MatchedQuery per product. The offline management browser therefore
        // stamps detached projections here, while POS calls this method with detachedActionContext=
        // false and keeps its product instances.
        var visible=detachedActionContext?candidates.Select(p=>SearchProjection(p,query)).ToList():candidates;
        // In POS mode each call overwrites the match fields on the shared instances, including
        // clearing them when nothing matches.
        if(!detachedActionContext)foreach(var p in visible)ApplyMatch(p,query);
        // Rank gives 0 for an exact barcode, 1 for an exact name, 2 for a name prefix, 3 for a
        // name substring, 4 for an EAN substring and 5 otherwise. Ties are broken by name, then
        // EAN. For query "cola", "Cola" ranks 1 and "Coca Cola" ranks 3.
        if(groups.Count>0||query.Length>0)return visible.OrderBy(p=>Rank(p,query)).ThenBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).ThenBy(p=>p.Ean).Take(500).ToList();
        // Local sales are used only for ranking; deposit lines do not count.
        var totals=sales.SelectMany(s=>s.Lines).Where(l=>!l.IsDrs).GroupBy(l=>l.Ean).ToDictionary(g=>g.Key,g=>g.Sum(l=>l.Quantity));
        // With no sales history the first 300 are returned in input order.
        if(totals.Count==0)return visible.Take(300).ToList();
        // Products with sales come first, ordered by summed quantity. One sold 5 times precedes
        // one sold 2 times.
        var ranked=visible.Where(p=>totals.ContainsKey(p.Ean)).OrderByDescending(p=>totals[p.Ean]).ThenBy(p=>p.Name,StringComparer.CurrentCultureIgnoreCase).Take(300).ToList();
        // The remaining slots up to 300 are filled with products that have no sales, in input
        // order.
        if(ranked.Count<300){var selected=ranked.Select(x=>x.Ean).ToHashSet(StringComparer.OrdinalIgnoreCase);ranked.AddRange(visible.Where(x=>!selected.Contains(x.Ean)).Take(300-ranked.Count));}
        return ranked;
    }
    private static void ApplyMatch(Product product,string query)
    {
        // With no matching barcode the fields fall back to an empty value, role UNIT and
        // multiplier 1.
        var matched=Match(product,query);product.MatchedBarcode=matched?.Value??"";product.MatchedBarcodeRole=matched?.Role??"UNIT";product.MatchedBarcodeMultiplier=matched?.Multiplier??1M;product.MatchedQuery=query;
    }
    /// <summary>
    /// Only searchable barcodes containing the query case-insensitively are considered. An exact
    /// match wins, then role order UNIT, PACK, CASE, other. For query "123", a PACK barcode "123"
    /// beats a UNIT barcode "51234".
    /// </summary>
    private static ProductBarcodeBinding? Match(Product product,string query)=>query.Length==0?null:product.Barcodes
        .Where(x=>x.Searchable&&x.Value.Contains(query,StringComparison.OrdinalIgnoreCase)).OrderBy(x=>x.Value.Equals(query,StringComparison.OrdinalIgnoreCase)?0:1)
        .ThenBy(x=>x.Role=="UNIT"?0:x.Role=="PACK"?1:x.Role=="CASE"?2:3).FirstOrDefault();
    private static Product SearchProjection(Product source,string query)
    {
        // The copy gets new Barcodes and WebshopCategories lists via ToList. SearchActionContext
        // captures the id, EAN, query, matched barcode and version at search time.
        var matched=Match(source,query);
        // Keep action IDs and edit journals on the same product, but never expose mutable search
        // receipts on the management identity.
        return new Product {
            CentralId=source.CentralId,EditExpected=source.EditExpected,RecentlyEdited=source.RecentlyEdited,Version=source.Version,
            PrimaryCategoryId=source.PrimaryCategoryId,TaxClassId=source.TaxClassId,DrsConfigurationId=source.DrsConfigurationId,
            PurchaseCostBrutto=source.PurchaseCostBrutto,TargetGrossMargin=source.TargetGrossMargin,Barcodes=source.Barcodes.ToList(),
            MatchedBarcode=matched?.Value??"",MatchedBarcodeRole=matched?.Role??"UNIT",MatchedBarcodeMultiplier=matched?.Multiplier??1M,MatchedQuery=query,SearchActionContext=new(source.CentralId,source.Ean,query,matched?.Value,matched?.Role??"UNIT",matched?.Multiplier??1M,source.Version),
            SyncedStock=source.SyncedStock,Ean=source.Ean,Name=source.Name,AuthorityName=source.AuthorityName,Price=source.Price,Category=source.Category,Amount=source.Amount,Unit=source.Unit,
            Stock=source.Stock,HasDrs=source.HasDrs,AgeRestricted=source.AgeRestricted,WebshopEnabled=source.WebshopEnabled,
            WebshopCategories=source.WebshopCategories.ToList(),PackageQuantity=source.PackageQuantity,DrsQuantity=source.DrsQuantity,PackageEan=source.PackageEan,
            IsDeleted=source.IsDeleted,IsLocal=source.IsLocal,ImagePath=source.ImagePath,ImageHash=source.ImageHash};
    }
    /// <param name="q">Already trimmed by Select.</param>
    private static int Rank(Product p,string q)=>p.Barcodes.Any(x=>x.Value.Equals(q,StringComparison.Ordinal))?0:p.Name.Equals(q,StringComparison.CurrentCultureIgnoreCase)?1:p.Name.StartsWith(q,StringComparison.CurrentCultureIgnoreCase)?2:p.Name.Contains(q,StringComparison.CurrentCultureIgnoreCase)?3:p.Ean.Contains(q,StringComparison.Ordinal)?4:5;
}
