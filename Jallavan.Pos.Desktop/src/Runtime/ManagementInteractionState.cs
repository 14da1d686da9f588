/*
 * Tracks which management editors are open or unsaved and holds a versioned store display name.
 * The advanced editor requires an open product editor and is closed and cleared along with it.
 */
namespace Jallavan.Pos.Desktop.Runtime;
public sealed class ManagementInteractionState
{
    public bool ProductOpen{get;private set;} public bool ProductDirty{get;private set;}
    public bool AdvancedOpen{get;private set;} public bool AdvancedDirty{get;private set;}
    public bool PromotionOpen{get;private set;}
    public bool StoreDirty{get;private set;} public long StoreVersion{get;private set;}=1;
    public string StoreDisplayName{get;private set;}="DEMO MARKET"; public string? ProductDraftName{get;private set;}
    public void OpenProduct(string name){ProductOpen=true;ProductDraftName=name;}
    /// <summary>
    /// Edits made while the product editor is closed are ignored rather than rejected.
    /// </summary>
    public void EditProduct(){if(ProductOpen)ProductDirty=true;}
    public void CloseProduct(){ProductOpen=false;ProductDirty=false;AdvancedOpen=false;AdvancedDirty=false;}
    public void SaveProduct(){if(!ProductOpen)throw new InvalidOperationException("Product editor is closed.");ProductDirty=false;ProductOpen=false;}
    public void PreserveForSales(){}
    public void OpenAdvanced(){if(!ProductOpen)throw new InvalidOperationException("Product editor required.");AdvancedOpen=true;}
    public void EditAdvanced(){if(!AdvancedOpen)throw new InvalidOperationException("Advanced editor is closed.");AdvancedDirty=true;}
    public void CloseAdvanced(){AdvancedOpen=false;AdvancedDirty=false;}
    public void SaveAdvanced(){if(!AdvancedOpen)throw new InvalidOperationException("Advanced editor is closed.");AdvancedDirty=false;AdvancedOpen=false;}
    /// <summary>
    /// Opening promotions closes the product editor but leaves its dirty flags and the advanced
    /// editor untouched.
    /// </summary>
    public void OpenPromotion(){PromotionOpen=true;ProductOpen=false;}
    public void EditStore(){StoreDirty=true;}
    /// <summary>
    /// The optimistic check fails a caller that opened at version 3 if another save has already
    /// moved it to 4, and a null skips the check. Each success trims the name and increments the
    /// version.
    /// </summary>
    public void SaveStore(string displayName,long? expectedVersion=null){if(expectedVersion is long v&&v!=StoreVersion)throw new InvalidOperationException("Store changed since editor opened.");if(string.IsNullOrWhiteSpace(displayName))throw new ArgumentException("Store display name required.");StoreDisplayName=displayName.Trim();StoreDirty=false;StoreVersion++;}
}
