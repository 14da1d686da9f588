using System.Windows;
using Jallavan.Application;
using Jallavan.M2;

namespace DorleNix;

/// <summary>
/// The Central product editor's save state: one CentralEditorSession per open editor keeps the
/// opened values, the rebased card and the operation ids across saves, so a save repeated after a
/// partial failure reuses its ids. Also the state the payment's invoice step reads.
/// </summary>
public partial class MainWindow
{
    private sealed partial class CentralEditorSession
    {
        private readonly MainWindow window;
        private readonly ProductEditorWindow editor;
        private readonly Product product;
        private readonly Guid id;
        private readonly Dictionary<string, Guid> openedCategories;
        private CentralQaCatalogue.Card? opening;
        private CentralQaCatalogue.Card? editingBase;
        private ProductEditorWindow.QaEditorValues? openedValues;
        private ProductEditorWindow.QaEditorValues? lastDraft;
        private string openedCategory;
        private string imageAtOpen;
        private decimal originalStock;
        private bool acceptedProduct;
        private bool acceptedStock;
        private Guid productOperation;
        private Guid inventoryOperation;
        private Guid imageOperation;

        public CentralEditorSession(MainWindow window, ProductEditorWindow editor, Product product,
            CentralQaCatalogue.Card? opening, Guid id, Dictionary<string, Guid> openedCategories)
        {
            this.window = window;
            this.editor = editor;
            this.product = product;
            this.opening = editingBase = opening;
            this.id = id;
            this.openedCategories = openedCategories;
            openedCategory = product.Category;
            imageAtOpen = product.ImagePath;
            originalStock = opening?.AvailableQuantity ?? 0;
            // An existing card is compared against the values the editor showed when it opened.
            openedValues = opening is null ? null : editor.ReadQaEditorValues();
        }

        internal Product Product => product;
    }

    private readonly Dictionary<ProductEditorWindow, CentralEditorSession> centralEditorSessions = new();
    // Set when a new product's code turns out to exist already: the editor then stays open until
    // the cashier leaves it on purpose instead of moving on to the next scan.
    private bool offlineDuplicateWaitsForIntentionalExit;
    private CentralQaCatalogue? matchingCache;
    private string localSearchKey = "";
    private CentralQaCatalogue offlineCentralQa => centralQa;
    internal bool CentralOnline => centralConnectionStatus == "ONLINE";
    // The payment window's invoice step works on the lists fetched for it.
    private MainWindow central => this;
    private PosCustomerResult customers;
    private InvoiceTestLocalResult cache;

    /// <summary>
    /// Starts the editor's save session while the form still shows the opened card, so a save
    /// compares the draft with the values the editor opened with.
    /// </summary>
    private CentralEditorSession OpenCentralEditorSession(ProductEditorWindow editor, Product product,
        CentralQaCatalogue.Card? opening, Guid id, Dictionary<string, Guid> openedCategories)
    {
        var session = new CentralEditorSession(this, editor, product, opening, id, openedCategories);
        centralEditorSessions[editor] = session;
        editor.Closed += (_, _) => centralEditorSessions.Remove(editor);
        return session;
    }

    private async Task ApplyProductOfflineDraftAsync(ProductEditorWindow editor, Product product,
        CentralQaCatalogue.Card? opening, Guid id, Guid baseId, Guid productOperation, Guid inventoryOperation,
        Guid imageOperation, Dictionary<string, Guid> openedCategories)
    {
        if (!centralEditorSessions.TryGetValue(editor, out var session))
            session = OpenCentralEditorSession(editor, product, opening, id, openedCategories);
        await session.SaveAsync(editor.TakeLocalDraft());
    }

    private Task ShowOfflineProductReviewAsync(Product product)
    {
        // A new product whose code the catalogue already knows is not created a second time; the
        // product this editor has already saved is not a duplicate of itself. The cashier is shown
        // the code and the product that already holds it.
        offlineDuplicateWaitsForIntentionalExit = centralScans.TryGetValue(product.Ean, out var owner)
            && !centralEditorSessions.Values.Any(session => ReferenceEquals(session.Product, product));
        if (offlineDuplicateWaitsForIntentionalExit)
        {
            var message = UiLanguage.Choose("Ez a vonalkód már egy másik terméké.", "Mã vạch này đã thuộc về mặt hàng khác.");
            MessageBox.Show($"{message}\n\n{product.Ean}\n{owner.Product.Name} · {owner.Product.Price:N0} Ft", "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.Warning);
            throw new InvalidDataException(message);
        }
        return Task.CompletedTask;
    }

    private void ApplyLocalProductSave(string status, Guid id, CentralQaCatalogue.Card card)
    {
        ApplyRemovedProduct(id);
        Smoke.Event("CENTRAL_QA_PRODUCT_REMOVED_LOCALLY", new { status, id, card.Barcode });
    }

    private void TriggerOfflineWork()
    {
        _ = DrainOfflineSalesAsync();
        offlineAuthorityRefreshRequested = true;
        _ = PrepareOfflineAuthorityAsync();
    }
}
