using System.Windows.Controls;

namespace DorleNix;

/// <summary>
/// The Central editor's local steps around a save: the draft (picked image included) is taken
/// from the form before the locally picked image is dropped from it, and ApplyCentralChanges lays
/// the form's values over the opened card.
/// </summary>
public partial class ProductEditorWindow
{
    QaEditorValues? _localDraft;

    /// <summary>After a new product is saved the editor moves on to the next scan unless told otherwise.</summary>
    internal bool ContinueWithNextProduct { get; set; } = true;

    internal void ClearForNextProductLocally()
    {
        // The new product's draft, picked image included, goes to the save; the editor's own
        // picked-image state and scan baseline start over for whatever is scanned next.
        ClearLocallySelectedImage();
        scanBaseline = OutsideSnapshot();
    }

    internal void ClearLocallySelectedImage()
    {
        _localDraft = ReadQaEditorValues();
        _product.ImagePath = _originalImagePath;
        LoadPreview();
    }

    /// <summary>The draft kept by the last local clear, else the form as it stands.</summary>
    internal QaEditorValues TakeLocalDraft()
    {
        var draft = _localDraft ?? ReadQaEditorValues();
        _localDraft = null;
        return draft;
    }

    internal Jallavan.M2.CentralQaCatalogue.Card ApplyCentralChanges(Jallavan.M2.CentralQaCatalogue.Card opening)
    {
        var values = ReadQaEditorValues();
        return opening with
        {
            Name = values.Name,
            Price = values.Price,
            Category = values.Category,
            Drs = values.Drs,
            Amount = values.Amount,
            Unit = values.Unit == "db" ? "pcs" : values.Unit,
            AvailableQuantity = values.ExactStock ?? values.Stock,
            AgeRestricted = values.AgeRestricted,
            WebshopEnabled = values.Webshop
        };
    }
}
