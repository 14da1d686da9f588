/*
 * Backs a WPF product editor that edits a JSON clone of a Product and writes back only the fields
 * that changed. In the plain path the constructor fills the form, and Changed and ValidateFields
 * decide when Save is enabled. Save_Click then copies the form into the clone, and Complete diffs
 * it against the opened snapshot to patch the caller's object. ConfigureQaPackages and
 * ConfigureCentralQa switch the window into a QA or central mode, where Save runs a supplied
 * callback through _saveQaPackages with values built by ReadQaEditorValues. OutsideSnapshot,
 * scanBaseline and the Closing handler decide whether unsaved edits exist, and prompt, suspend or
 * save before the window closes or a new scan replaces the product.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;
using Jallavan.M2;

namespace DorleNix;

public partial class ProductEditorWindow
{
    /// <summary>
    /// Snapshot string from OutsideSnapshot that HasScanDraft compares against; it is set by
    /// InitializeScanSwitch and again after a central save.
    /// </summary>
    string scanBaseline = "";
    /// <summary>
    /// Re-entry guard, so a second scan that arrives while the unsaved-changes dialog or a save is
    /// running is ignored.
    /// </summary>
    bool scanSwitchPending;
    /// <summary>
    /// Working copy that the form edits, a JSON clone of the product passed in, so the caller's
    /// object is untouched until Complete.
    /// </summary>
    readonly Product _product;
    /// <summary>
    /// While true, Changed ignores events, so filling the form from code neither enables Save nor
    /// runs validation.
    /// </summary>
    bool _loading = true;
    /// <summary>
    /// When true, the Closing handler lets the window close without suspending or prompting.
    /// </summary>
    bool _allowClose;
    readonly Image _imagePreview = new() { Width = 150, Height = 95, Stretch = Stretch.Uniform };
    readonly CheckBox _webshopBox = new() { Content = "MEGJELENIK A WEBSHOPBAN", FontSize = 16, FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 8) };
    readonly CheckBox _hasPackageBox = new() { Content = "KÜLÖN GYŰJTŐ / CSOMAG VONALKÓD", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 4, 0, 8) };
    readonly TextBox _packageEanBox = new();
    readonly TextBox _packageQuantityBox = new();
    readonly TextBox _drsQuantityBox = new();
    readonly TextBlock _packageEanLabel = new() { Text = "GYŰJTŐ / CSOMAG EAN", FontWeight = FontWeights.SemiBold };
    readonly TextBlock _packageQuantityLabel = new() { Text = "DARABSZÁM EGY CSOMAGBAN", FontWeight = FontWeights.SemiBold };
    readonly TextBlock _drsQuantityLabel = new() { Text = "DRS DARABSZÁM EGY CSOMAGBAN", FontWeight = FontWeights.SemiBold };
    /// <summary>
    /// Stock as opened; Save_Click writes stock back only when the box differs from this value
    /// clamped at zero.
    /// </summary>
    readonly int _stockAtOpen;
    /// <summary>
    /// The Closed handler restores this into _product when nothing was saved, which undoes an
    /// uploaded or removed image.
    /// </summary>
    string _originalImagePath;
    bool _closePromptPending;
    /// <summary>
    /// Set on the first plain Save; from then on every change revalidates, and Save stays enabled
    /// only while all fields pass.
    /// </summary>
    bool _validationAttempted;
    readonly StackPanel _webCategories = new();
    /// <summary>
    /// Webshop subcategories picked so far. They are kept across category switches and filtered to
    /// the current category only when saving; the comparer ignores case, so one name in different
    /// case counts once.
    /// </summary>
    readonly HashSet<string> _chosenCategories = new(StringComparer.CurrentCultureIgnoreCase);
    /// <summary>
    /// The caller's product object; Complete writes only the changed properties into it.
    /// </summary>
    readonly Product _target;
    /// <summary>
    /// Clone of the product as opened and the baseline that Complete diffs against; it is replaced
    /// after a successful central save.
    /// </summary>
    Product _opened;
    /// <summary>
    /// In the plain path only the chief role may change the webshop flag.
    /// </summary>
    readonly bool _canWebshop;
    Button? _imageButton;
    Button? _removeImageButton;
    bool _imageRemovalRequested;
    /// <summary>
    /// True when a stored image exists even though no local file path is known; it keeps the remove
    /// button enabled.
    /// </summary>
    bool _hasCanonicalImage;
    /// <summary>
    /// True only while a QA or central save callback is awaited; it blocks saves, suspends, scan
    /// switches and most close paths meanwhile.
    /// </summary>
    bool _savingQa;
    /// <summary>
    /// When set, Save runs this instead of the plain Save_Click path; it is assigned by
    /// ConfigureQaPackages or SetSaveForProof.
    /// </summary>
    Func<Task>? _saveQaPackages;
    /// <summary>
    /// Set by ConfigureCentralQa; it makes stock a decimal and keeps the window open after saving.
    /// </summary>
    bool _centralMode;
    readonly CheckBox _ageBox = new() { Content = "18+", Margin = new Thickness(0, 4, 0, 8) };
    readonly ComboBox _taxBox = new() { DisplayMemberPath = "Display", Margin = new Thickness(0, 4, 0, 8) };
    Func<Task>? _qaDelete;

    /// <summary>
    /// Installs a save delegate directly, enables Save and lets the window close without a prompt.
    /// </summary>
    internal void SetSaveForProof(Func<Task> save)
    {
        _saveQaPackages = save;
        SaveButton.IsEnabled = true;
        _allowClose = true;
    }
    internal void DisableSaveForProof() => SaveButton.IsEnabled = false;
    internal void FocusNameForProof() => NameBox.Focus();
    /// <summary>
    /// Records every editable text with its caret selection, each toggle, the selected items and
    /// the Save state, and returns an action that puts them all back. The restore runs with
    /// _loading set so its writes do not fire Changed, and it refreshes package visibility because
    /// the restored toggles may alter it.
    /// </summary>
    internal Action CaptureScanFields()
    {
        var texts = new[] { EanBox, NameBox, PriceBox, StockBox, AmountBox, _packageEanBox, _packageQuantityBox, _drsQuantityBox }
            .Select(box => (Box: box, box.Text, box.SelectionStart, box.SelectionLength)).ToArray();
        var toggles = new[] { DrsBox, _hasPackageBox, _ageBox, _webshopBox }
            .Select(box => (Box: box, box.IsChecked)).ToArray();
        var category = CategoryBox.SelectedItem;
        var unit = UnitBox.SelectedItem;
        var saveEnabled = SaveButton.IsEnabled;
        return () =>
        {
            _loading = true;
            try
            {
                foreach (var text in texts)
                {
                    text.Box.Text = text.Text;
                    text.Box.Select(text.SelectionStart, text.SelectionLength);
                }
                CategoryBox.SelectedItem = category;
                UnitBox.SelectedItem = unit;
                foreach (var toggle in toggles) toggle.Box.IsChecked = toggle.IsChecked;
                UpdatePackageVisibility();
                SaveButton.IsEnabled = saveEnabled;
            }
            finally { _loading = false; }
        };
    }
    /// <summary>
    /// Call this after the form is filled, so that later edits count as a draft against this
    /// baseline.
    /// </summary>
    internal void InitializeScanSwitch() => scanBaseline = OutsideSnapshot();
    internal bool HasScanDraft => OutsideSnapshot() != scanBaseline;
    /// <summary>
    /// choice follows the dialog: 0 means no dialog was shown, 1 means discard and 2 means save.
    /// Returns true when the current product may be replaced: there is no draft, discard was
    /// chosen, or a save left the form matching the baseline again. For example, choice 2 with no
    /// save delegate returns false and keeps the draft.
    /// </summary>
    internal async Task<bool> ResolveScanDraftAsync(int choice)
    {
        if (_savingQa) return false;
        if (!HasScanDraft) return true;
        if (choice == 1) return true;
        // Any other choice, or a save request without a save path, keeps the draft.
        if (choice != 2 || _saveQaPackages is null) return false;
        await _saveQaPackages();
        // The central save resets scanBaseline, so a successful save yields true; a failed save
        // leaves the snapshot different and yields false.
        return !HasScanDraft;
    }
    /// <summary>
    /// Asks about unsaved edits only when a draft exists, then runs proceed only if
    /// ResolveScanDraftAsync allows it; cancelling the dialog keeps the current product open.
    /// </summary>
    internal async Task SwitchScannedProductAsync(string code, Action proceed)
    {
        if (scanSwitchPending || _savingQa) return;
        // Cleared in finally, so an exception or a cancel does not block later scans.
        scanSwitchPending = true;
        try
        {
            var choice = 0;
            if (HasScanDraft)
            {
                var dialog = new UnsavedChangesDialog { Owner = this };
                if (dialog.ShowDialog() != true) return;
                choice = dialog.Choice;
            }
            if (await ResolveScanDraftAsync(choice)) proceed();
        }
        finally { scanSwitchPending = false; }
    }
    public bool Deleted { get; private set; }
    public bool ModelessMode { get; set; }
    public bool Saved { get; private set; }
    internal event Action? SuspendToSales;
    internal bool Suspended { get; private set; }
    internal void ResumeDraft() => Suspended = false;
    /// <summary>
    /// Builds a comparable string of the form state for draft detection.
    /// </summary>
    internal string OutsideSnapshot()
    {
        // Round-tripping through G29 drops trailing zeros from the decimal scale, so 1.50 and 1.5
        // serialize the same and retyping a price as 1.50 does not count as a change.
        static decimal Normalize(decimal value) =>
            decimal.Parse(value.ToString("G29", CultureInfo.InvariantCulture), CultureInfo.InvariantCulture);
        try
        {
            var values = ReadQaEditorValues();
            values = values with
            {
                Price = Normalize(values.Price),
                Amount = Normalize(values.Amount),
                ExactStock = values.ExactStock is decimal exact ? Normalize(exact) : null
            };
            // Categories are sorted so the snapshot does not depend on the order in which boxes
            // were ticked.
            return JsonSerializer.Serialize(new { Values = values, Categories = _chosenCategories.Order().ToArray() });
        }
        catch (InvalidDataException)
        {
            // When the form does not parse, falls back to the raw texts and toggles; this JSON has
            // a different shape, so it always differs from a parsed baseline.
            return JsonSerializer.Serialize(new
            {
                Ean = EanBox.Text,
                Name = NameBox.Text,
                Price = PriceBox.Text,
                Amount = AmountBox.Text,
                Stock = StockBox.Text,
                Category = CategoryBox.Text,
                Unit = UnitBox.Text,
                Drs = DrsBox.IsChecked,
                HasPackage = _hasPackageBox.IsChecked,
                PackageEan = _packageEanBox.Text,
                PackageQuantity = _packageQuantityBox.Text,
                _product.ImagePath,
                Webshop = _webshopBox.IsChecked,
                AgeRestricted = _ageBox.IsChecked
            });
        }
    }
    /// <summary>
    /// Closes without a prompt, unless a save is in progress.
    /// </summary>
    internal void DismissUnchanged()
    {
        if (_savingQa) return;
        _allowClose = true;
        Close();
    }
    /// <summary>
    /// Hides the window instead of closing it and hands control back to sales; it does nothing
    /// without a subscriber or during a save.
    /// </summary>
    internal void SuspendDraft()
    {
        if (_savingQa || SuspendToSales is null) return;
        Suspended = true;
        Hide();
        SuspendToSales();
    }
    /// <summary>
    /// Only a modeless editor can be discarded this way; a modal one stays open.
    /// </summary>
    public void DiscardDraft()
    {
        if (!ModelessMode) return;
        _allowClose = true;
        Close();
    }
    internal CheckBox WebshopToggle => _webshopBox;
    /// <summary>
    /// Fills the form from a clone of product. Save starts enabled only for a new product, so an
    /// existing product needs a change first.
    /// </summary>
    public ProductEditorWindow(Product product, bool isNew, IEnumerable<string> categories, PosUser? user = null)
    {
        _target = product;
        // Two separate JSON clones: _opened stays as the diff baseline, while the second becomes
        // the editable _product.
        _opened = JsonSerializer.Deserialize<Product>(JsonSerializer.Serialize(product))!;
        product = JsonSerializer.Deserialize<Product>(JsonSerializer.Serialize(product))!;
        _canWebshop = (user ?? PosAccount.Current).Role == "chief";
        WebshopToggle.IsEnabled = _canWebshop;
        _originalImagePath = product.ImagePath;
        // The lambda captures the clone assigned just above, so it reverts the working copy's
        // image path, not the caller's.
        Closed += (_, _) => { if (!Saved) product.ImagePath = _originalImagePath; };
        InitializeComponent();
        PosDesign.Attach(this);
        Loaded += (_, _) => UiLanguage.ApplyTree(this);
        _product = product;
        _stockAtOpen = product.Stock;
        UnitBox.ItemsSource = new[] { "l", "ml", "g", "kg", "db", "cs" };
        CategoryBox.ItemsSource = categories;
        EanBox.Text = product.Ean; EanBox.IsReadOnly = !isNew;
        NameBox.Text = product.Name;
        // Price is shown rounded to a whole number, so 249.7 appears as 250.
        PriceBox.Text = product.Price.ToString("0", CultureInfo.InvariantCulture);
        AmountBox.Text = product.Amount.ToString(CultureInfo.InvariantCulture);
        UnitBox.Text = product.Unit; CategoryBox.Text = product.Category;
        // A negative stock is shown as 0; Save_Click compares against the same clamp, so an
        // untouched box keeps the negative value.
        StockBox.Text = Math.Max(0, product.Stock).ToString();
        // A name containing DRS in any case ticks the DRS box even when the flag was off.
        DrsBox.IsChecked = product.HasDrs || product.Name.Contains("DRS", StringComparison.OrdinalIgnoreCase);
        WebshopToggle.IsChecked = product.WebshopEnabled;
        _hasPackageBox.IsChecked = !string.IsNullOrWhiteSpace(product.PackageEan);
        _packageEanBox.Text = product.PackageEan;
        // Quantities below 1 are shown as 1.
        _packageQuantityBox.Text = Math.Max(1, product.PackageQuantity).ToString();
        _drsQuantityBox.Text = Math.Max(1, product.DrsQuantity).ToString();
        WebshopToggle.Checked += Changed; WebshopToggle.Unchecked += Changed;
        _hasPackageBox.Checked += PackageModeChanged; _hasPackageBox.Unchecked += PackageModeChanged;
        _packageEanBox.TextChanged += Changed; _packageQuantityBox.TextChanged += Changed; _drsQuantityBox.TextChanged += Changed;
        DeleteButton.Visibility = isNew ? Visibility.Collapsed : Visibility.Visible;
        SetupImage();
        SetupWebCategories();
        UpdatePackageVisibility();
        // The handlers wired above start acting only once loading is cleared here.
        _loading = false;
        SaveButton.IsEnabled = isNew;
    }
    /// <summary>
    /// Seeds the chosen set from the product and places the subcategory panel right after
    /// CategoryBox, but only when CategoryBox sits in a StackPanel.
    /// </summary>
    void SetupWebCategories()
    {
        foreach (var c in _product.WebshopCategories) _chosenCategories.Add(c);
        var parent = CategoryBox.Parent as StackPanel;
        if (parent is not null)
            parent.Children.Insert(parent.Children.IndexOf(CategoryBox) + 1, _webCategories);
        CategoryBox.SelectionChanged += (_, _) => RefreshWebCategories();
        RefreshWebCategories();
    }
    /// <summary>
    /// Rebuilds the checkbox list for the selected category, or for the typed text when nothing is
    /// selected. Ticks reflect _chosenCategories, so switching back to a category restores earlier
    /// picks. Ticking or unticking enables Save directly, without validation. When there are no
    /// choices the panel stays empty, with no header.
    /// </summary>
    void RefreshWebCategories()
    {
        var choices = WebshopTaxonomy.Choices(CategoryBox.SelectedItem?.ToString() ?? CategoryBox.Text);
        _webCategories.Children.Clear();
        if (choices.Length == 0) return;
        _webCategories.Children.Add(new TextBlock { Text = "WEBSHOP ALKATEGÓRIÁK", FontWeight = FontWeights.SemiBold, Margin = new Thickness(0, 8, 0, 4) });
        foreach (var choice in choices)
        {
            var box = new CheckBox { Content = choice, IsChecked = _chosenCategories.Contains(choice), Margin = new Thickness(0, 3, 0, 3) };
            box.Checked += (_, _) => { _chosenCategories.Add(choice); SaveButton.IsEnabled = true; };
            box.Unchecked += (_, _) => { _chosenCategories.Remove(choice); SaveButton.IsEnabled = true; };
            _webCategories.Children.Add(box);
        }
    }
    /// <summary>
    /// Besides the image controls, wires the keyboard shortcuts and the Closing handler, and
    /// inserts the package and webshop controls into OptionsPanel.
    /// </summary>
    void SetupImage()
    {
        PreviewKeyDown += (_, e) =>
        {
            // The preview stage catches Escape before focused controls see it; repeats are
            // ignored, so holding the key suspends only once.
            if (e.Key == Key.Escape) { e.Handled = true; if (!e.IsRepeat) SuspendDraft(); }
        };
        KeyDown += (_, e) =>
        {
            if (e.Key != Key.Enter || e.Handled || e.IsRepeat || _savingQa || !SaveButton.IsEnabled) return;
            // Enter is left to an open dropdown or a multi-line text box instead of saving.
            if (Keyboard.FocusedElement is ComboBox { IsDropDownOpen: true }) return;
            if (Keyboard.FocusedElement is TextBox { AcceptsReturn: true }) return;
            e.Handled = true;
            // Goes through Save_Click so the same QA or plain save path applies.
            Save_Click(SaveButton, new RoutedEventArgs());
        };
        Closing += ProductEditorWindow_Closing;
        var panel = OptionsPanel;
        // The controls go directly after DrsBox in the listed order, with the index advancing
        // after each insert.
        var index = panel.Children.IndexOf(DrsBox) + 1;
        foreach (var item in new UIElement[] { _hasPackageBox, _packageEanLabel, _packageEanBox, _packageQuantityLabel, _packageQuantityBox, _drsQuantityLabel, _drsQuantityBox, _webshopBox })
            panel.Children.Insert(index++, item);
        _webshopBox.FontSize = 14; _hasPackageBox.FontSize = 14;
        _webshopBox.Margin = _hasPackageBox.Margin = new Thickness(0, 8, 0, 8);
        _imagePreview.Height = 84; _imagePreview.Width = 84; _imagePreview.Margin = new Thickness(3);
        _imageButton = new Button { Content = "KÉP FELTÖLTÉSE", Background = Brushes.White };
        _imageButton.Click += Image_Click;
        var imageGrid = new Grid();
        imageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(90) });
        imageGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        imageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        imageGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        var imageFrame = new Border { Background = PosDesign.Brush("#202C39"), BorderBrush = PosDesign.Brush("#354355"), BorderThickness = new Thickness(1), CornerRadius = new CornerRadius(9), Height = 90, VerticalAlignment = VerticalAlignment.Top, Child = _imagePreview };
        Grid.SetRowSpan(imageFrame, 2);
        imageGrid.Children.Add(imageFrame);
        Grid.SetColumn(_imageButton, 1); _imageButton.Margin = new Thickness(10, 0, 0, 7); _imageButton.Background = PosDesign.Brush("#263F56"); _imageButton.Foreground = PosDesign.Brush("#8AC7FE"); imageGrid.Children.Add(_imageButton);
        var imageInfo = new TextBlock { Text = UiLanguage.Choose("A kép a termékkel együtt szinkronizálódik.", "Ảnh đi cùng mặt hàng khi đồng bộ giữa các POS."), TextWrapping = TextWrapping.Wrap, FontSize = 11, Foreground = PosDesign.Brush("#ADBBCD"), Margin = new Thickness(10, 0, 0, 0) };
        Grid.SetColumn(imageInfo, 1); Grid.SetRow(imageInfo, 1); imageGrid.Children.Add(imageInfo);
        PhotoPanel.Children.Add(imageGrid);
        _removeImageButton = new Button { Content = UiLanguage.Choose("KÉP TÖRLÉSE", "XÓA ẢNH"), Margin = new Thickness(0, 10, 0, 0), Foreground = PosDesign.Brush("#FFB2AE"), Background = PosDesign.Brush("#483039") };
        _removeImageButton.Click += (_, _) =>
        {
            if (MessageBox.Show(this, UiLanguage.Choose("Törli a termék képét? A módosítás a Mentés gombbal kerül mentésre.", "Xóa ảnh mặt hàng này? Bấm Lưu để lưu và đồng bộ việc xóa ảnh."), "JALLAVAN POS", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
            // Removal only clears the working path and sets a flag; nothing is removed until a
            // save, and the Closed handler restores the path if no save happens.
            _imageRemovalRequested = true; _product.ImagePath = ""; LoadPreview(); SaveButton.IsEnabled = true;
        };
        PhotoPanel.Children.Add(_removeImageButton);
        LoadPreview();
    }
    void PackageModeChanged(object sender, RoutedEventArgs e) { UpdatePackageVisibility(); Changed(sender, e); }
    /// <summary>
    /// Package EAN and quantity show only while the package box is ticked; the DRS quantity also
    /// needs DRS ticked.
    /// </summary>
    void UpdatePackageVisibility()
    {
        var separated = _hasPackageBox.IsChecked == true;
        _packageEanLabel.Visibility = _packageEanBox.Visibility = _packageQuantityLabel.Visibility = _packageQuantityBox.Visibility = separated ? Visibility.Visible : Visibility.Collapsed;
        var drs = separated && DrsBox.IsChecked == true;
        _drsQuantityLabel.Visibility = _drsQuantityBox.Visibility = drs ? Visibility.Visible : Visibility.Collapsed;
    }
    /// <summary>
    /// The remove button is enabled when no removal is pending and there is either a stored image
    /// or a local path. The preview shows only a file that exists, and a file that fails to decode
    /// clears the preview instead of throwing.
    /// </summary>
    void LoadPreview()
    {
        if (_removeImageButton is not null) _removeImageButton.IsEnabled = !_imageRemovalRequested && (_hasCanonicalImage || !string.IsNullOrEmpty(_product.ImagePath));
        try { _imagePreview.Source = File.Exists(_product.ImagePath) ? new BitmapImage(new Uri(_product.ImagePath)) : null; }
        catch { _imagePreview.Source = null; }
    }
    /// <summary>
    /// Copies the chosen picture as a new JPEG with a random name into product-images under
    /// CandidatePaths.Root, leaving the source file untouched.
    /// </summary>
    void Image_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new OpenFileDialog
        {
            Filter = UiLanguage.T("Képfájlok") + "|*.jpg;*.jpeg;*.png;*.bmp"
        };
        if (dialog.ShowDialog(this) != true) return;
        var directory = Path.Combine(CandidatePaths.Root, "product-images");
        Directory.CreateDirectory(directory);
        var target = Path.Combine(directory, Guid.NewGuid().ToString("N") + ".jpg");
        var source = new BitmapImage();
        source.BeginInit();
        source.UriSource = new Uri(dialog.FileName);
        // Decoding at 360 pixels wide scales the height to keep the aspect ratio, so a 1440x1080
        // photo is stored as 360x270.
        source.DecodePixelWidth = 360;
        // OnLoad reads the whole file during EndInit, so the frame can be encoded right away.
        source.CacheOption = BitmapCacheOption.OnLoad;
        source.EndInit();
        var encoder = new JpegBitmapEncoder { QualityLevel = 86 };
        encoder.Frames.Add(BitmapFrame.Create(source));
        using (var stream = File.Create(target)) encoder.Save(stream);
        _product.ImagePath = target;
        // A new picture cancels an earlier removal request.
        _imageRemovalRequested = false;
        LoadPreview();
        SaveButton.IsEnabled = true;
    }
    /// <summary>
    /// Shared handler for edits. Before the first plain Save attempt any change enables Save; after
    /// it, Save follows ValidateFields and re-enables only once every field passes.
    /// </summary>
    void Changed(object sender, RoutedEventArgs e)
    {
        if (_loading) return;
        // Typing DRS into the name ticks DRS, but removing it never unticks the box.
        if (sender == NameBox && DrsBox.IsEnabled && NameBox.Text.Contains("DRS", StringComparison.OrdinalIgnoreCase)) DrsBox.IsChecked = true;
        if (sender == DrsBox) UpdatePackageVisibility();
        SaveButton.IsEnabled = !_validationAttempted || ValidateFields();
    }
    /// <summary>
    /// Runs every check so that each invalid box is marked, not just the first, and returns whether
    /// all of them passed.
    /// </summary>
    internal bool ValidateFields()
    {
        bool valid = true;
        void Check(TextBox box, bool ok)
        {
            valid &= ok;
            // Clearing the local values lets the style's border show again.
            if (ok) { box.ClearValue(Control.BorderBrushProperty); box.ClearValue(Control.BorderThicknessProperty); return; }
            box.BorderBrush = Brushes.IndianRed;
            box.BorderThickness = new Thickness(2);
        }
        Check(EanBox, !string.IsNullOrWhiteSpace(EanBox.Text));
        Check(NameBox, !string.IsNullOrWhiteSpace(NameBox.Text));
        // Price may be negative, while amount must be zero or more.
        Check(PriceBox, ValidDecimal(PriceBox.Text, true));
        Check(AmountBox, ValidDecimal(AmountBox.Text));
        Check(StockBox, int.TryParse(StockBox.Text, out var _stock) && _stock >= 0);
        // Package fields are checked only while the package box is ticked, and the DRS quantity
        // only when DRS is ticked as well.
        Check(_packageEanBox, _hasPackageBox.IsChecked != true || !string.IsNullOrWhiteSpace(_packageEanBox.Text));
        Check(_packageQuantityBox, _hasPackageBox.IsChecked != true || int.TryParse(_packageQuantityBox.Text, out var _packageQuantity) && _packageQuantity > 0);
        Check(_drsQuantityBox, _hasPackageBox.IsChecked != true || DrsBox.IsChecked != true || int.TryParse(_drsQuantityBox.Text, out var _drsQuantity) && _drsQuantity > 0);
        return valid;
    }
    /// <summary>
    /// Commas count as decimal points, and only a leading sign and a decimal point are allowed. So
    /// "1,5" passes as 1.5, "-2" passes only when signed, and "1 000" or "1e3" fail.
    /// </summary>
    internal static bool ValidDecimal(string value, bool signed = false) =>
        decimal.TryParse(value.Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
            CultureInfo.InvariantCulture, out var number) && (signed || number >= 0);
    /// <summary>
    /// Lets the caller state whether a stored image exists, which keeps the remove button enabled
    /// without a local file.
    /// </summary>
    internal void ConfigureImagePresence(bool present) { _hasCanonicalImage = present; LoadPreview(); }
    /// <summary>
    /// Switches to central mode on top of the QA setup: ConfigureQaPackages runs first, and the
    /// settings below override its title, stock text and Save state.
    /// </summary>
    internal void ConfigureCentralQa(
        string[] categories,
        Jallavan.M2.CentralQaCatalogue.Tax[] taxes,
        bool isNew,
        Func<QaEditorValues, Task> save)
    {
        _centralMode = true;
        ConfigureQaPackages(_product.PackageEan, _product.PackageQuantity, categories, save);
        Title = isNew ? "Új termék · Central" : "Termék adatai · Central";
        WebshopToggle.IsEnabled = DrsBox.IsEnabled = true;
        EanBox.IsReadOnly = !isNew;
        if (isNew) EanBox.Background = Brushes.White;
        // Central stock can be fractional and is shown with up to six decimals.
        StockBox.Text = _product.StockDisplay.ToString("0.######", CultureInfo.InvariantCulture);
        // The age box goes directly after DrsBox, ahead of the package controls inserted earlier.
        OptionsPanel.Children.Insert(OptionsPanel.Children.IndexOf(DrsBox) + 1, _ageBox);
        if (isNew)
        {
            AdditionalFieldsPanel.Children.Add(new TextBlock { Text = "ÁFA (nem kötelező)", FontWeight = FontWeights.SemiBold });
            AdditionalFieldsPanel.Children.Add(_taxBox);
            // The first entry has a null Id, so leaving it selected sends no tax class.
            _taxBox.ItemsSource = new[] { new VatChoice(null, UiLanguage.Choose("Nincs kiválasztva", "Chưa chọn")) }
                .Concat(taxes.Select(tax => new VatChoice(tax.Id, tax.Display))).ToArray();
            _taxBox.SelectedIndex = 0;
            _taxBox.SelectionChanged += Changed;
        }
        _ageBox.IsChecked = _product.CentralAgeRestricted == true;
        CategoryBox.SelectionChanged += (_, _) => UpdateAgeVisibility();
        _ageBox.Checked += Changed; _ageBox.Unchecked += Changed;
        UpdateAgeVisibility();
        // As in the constructor, only a new product starts with Save enabled.
        SaveButton.IsEnabled = isNew;
    }
    /// <summary>
    /// Shows the 18+ box only for categories that ProductDisplayRules allows; ReadQaEditorValues
    /// ignores the box while it is hidden.
    /// </summary>
    void UpdateAgeVisibility() =>
        _ageBox.Visibility = ProductDisplayRules.AllowsAgeFlag(CategoryBox.SelectedItem?.ToString() ?? "") ? Visibility.Visible : Visibility.Collapsed;
    internal void LockCentralEan()
    {
        EanBox.IsReadOnly = true;
        EanBox.SetResourceReference(Control.BackgroundProperty, "PosColor_293747");
        EanBox.SetResourceReference(Control.ForegroundProperty, "PosColor_EEF3FA");
    }
    /// <summary>
    /// Fixes the category and hides the EAN box together with the element just before it in
    /// MainFieldsPanel; the index check skips the hiding when the box comes first or is not in the
    /// panel.
    /// </summary>
    internal void PresetNoCodeCategory(string category)
    {
        CategoryBox.SelectedItem = category;
        CategoryBox.IsEnabled = false;
        EanBox.IsReadOnly = true;
        LockCentralEan();
        EanBox.Visibility = Visibility.Collapsed;
        var eanIndex = MainFieldsPanel.Children.IndexOf(EanBox);
        if (eanIndex > 0) MainFieldsPanel.Children[eanIndex - 1].Visibility = Visibility.Collapsed;
    }
    /// <summary>
    /// Parses the form into a QaEditorValues and throws InvalidDataException when the package EAN
    /// is missing, the name is blank, price or amount fail to parse, amount is negative or stock
    /// fails to parse. OutsideSnapshot relies on that exception type for its fallback, and the QA
    /// save shows its message.
    /// </summary>
    internal QaEditorValues ReadQaEditorValues()
    {
        if (_hasPackageBox.IsChecked == true && string.IsNullOrWhiteSpace(_packageEanBox.Text))
            throw new InvalidDataException("Nhập mã CSOMAG EAN hoặc bỏ tích mã lốc.");
        int stock = 0;
        // A blank amount counts as 1.
        var quantity = string.IsNullOrWhiteSpace(AmountBox.Text) ? "1" : AmountBox.Text.Trim().Replace(',', '.');
        decimal exactStock = 0;
        // Central mode parses stock as a decimal into exactStock and leaves stock at 0; otherwise
        // stock must be a whole number and ExactStock is null. For example, "2,5" is valid in
        // central mode but fails the integer parse.
        var stockReadable = _centralMode
            ? decimal.TryParse(StockBox.Text.Trim().Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out exactStock)
            : int.TryParse(StockBox.Text, out stock);
        if (string.IsNullOrWhiteSpace(NameBox.Text)
            || !decimal.TryParse(PriceBox.Text.Trim().Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var price)
            || !decimal.TryParse(quantity, NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var amount) || amount < 0 || !stockReadable)
            throw new InvalidDataException("Kiểm tra tên, giá, quy cách và số lượng tồn kho.");
        // The package EAN is sent only while the box is ticked; the quantity is passed as raw text
        // either way.
        var packCode = _hasPackageBox.IsChecked == true ? _packageEanBox.Text : "";
        var packageQuantity = _packageQuantityBox.Text;
        // Category and unit come from the selected items rather than typed text, and are empty
        // when nothing is selected.
        var product = CategoryBox.SelectedItem?.ToString() ?? "";
        var unit = UnitBox.SelectedItem?.ToString() ?? "";
        var drs = DrsBox.IsChecked == true;
        var name = NameBox.Text.Trim();
        var values = new QaEditorValues(
            PackCode: packCode,
            PackQuantity: packageQuantity,
            Category: product,
            Unit: unit,
            Drs: drs,
            Name: name,
            Price: price,
            Amount: amount,
            Stock: stock,
            Webshop: WebshopToggle.IsChecked == true,
            ImagePath: _product.ImagePath,
            Ean: EanBox.Text.Trim(),
            ExactStock: _centralMode ? exactStock : null,
            AgeRestricted: _ageBox.Visibility == Visibility.Visible ? _ageBox.IsChecked == true : _product.CentralAgeRestricted == true,
            TaxClassId: (_taxBox.SelectedItem as VatChoice)?.Id,
            RemoveImage: _imageRemovalRequested);
        return values;
    }
    /// <summary>
    /// Writes the values returned by a central save back into the form under _loading, so the
    /// writes do not mark the form as changed. The central unit pcs is shown as db, and the image
    /// state follows whether the saved card has an image.
    /// </summary>
    internal void ConfirmCentralValues(Jallavan.M2.CentralQaCatalogue.Card saved, decimal stock)
    {
        _loading = true;
        try
        {
            NameBox.Text = saved.Name;
            PriceBox.Text = saved.Price.ToString("0.####", CultureInfo.InvariantCulture);
            AmountBox.Text = saved.Amount.ToString("0.######", CultureInfo.InvariantCulture);
            UnitBox.SelectedItem = saved.Unit == "pcs" ? "db" : saved.Unit;
            CategoryBox.SelectedItem = saved.Category;
            StockBox.Text = stock.ToString("0.######", CultureInfo.InvariantCulture);
            DrsBox.IsChecked = saved.Drs;
            WebshopToggle.IsChecked = saved.WebshopEnabled;
            _ageBox.IsChecked = saved.AgeRestricted;
            _product.CentralAgeRestricted = saved.AgeRestricted;
            _hasPackageBox.IsChecked = !string.IsNullOrWhiteSpace(saved.PackageEan);
            _packageEanBox.Text = saved.PackageEan ?? "";
            _packageQuantityBox.Text = saved.PackageQuantity?.ToString("0.######", CultureInfo.InvariantCulture)
                ?? "";
            _imageRemovalRequested = false;
            _hasCanonicalImage = saved.Image is not null;
            LoadPreview();
            UpdatePackageVisibility();
        }
        finally { _loading = false; }
    }
    /// <summary>
    /// Adapts a synchronous save callback to the asynchronous overload.
    /// </summary>
    internal void ConfigureQaPackages(string packCode, int? packQuantity, IEnumerable<string> categories, Action<QaEditorValues> save)
    {
        ConfigureQaPackages(packCode, packQuantity, categories, values =>
        {
            save(values);
            return Task.CompletedTask;
        });
    }
    /// <summary>
    /// Turns the window into the QA editor: it locks the EAN, replaces the unit and category lists,
    /// removes the DRS quantity controls and routes Save through _saveQaPackages.
    /// </summary>
    void ConfigureQaPackages(string packCode, int? packQuantity, IEnumerable<string> categories, Func<QaEditorValues, Task> save)
    {
        _loading = true;
        Title = "Termék adatai · QA";
        EanBox.SetResourceReference(Control.BackgroundProperty, "PosColor_293747");
        EanBox.SetResourceReference(Control.ForegroundProperty, "PosColor_EEF3FA");
        EanBox.IsReadOnly = true;
        CategoryBox.Background = UnitBox.Background = Brushes.White;
        // The product's own unit is appended and duplicates are removed, so the current unit can
        // always be selected.
        UnitBox.ItemsSource = JalnoVexCatalogueQa.Units.Append(_product.Unit).Distinct().ToArray();
        UnitBox.SelectedItem = _product.Unit;
        CategoryBox.ItemsSource = categories.ToArray();
        CategoryBox.SelectedItem = _product.Category;
        DrsBox.IsChecked = _product.HasDrs;
        PriceBox.Text = _product.Price.ToString("0.####", CultureInfo.InvariantCulture);
        AmountBox.Text = _product.Amount.ToString("0.######", CultureInfo.InvariantCulture);
        StockBox.Text = _product.Stock.ToString(CultureInfo.InvariantCulture);
        DeleteButton.Visibility = _webCategories.Visibility = Visibility.Collapsed;
        WebshopToggle.IsEnabled = true;
        var panel = OptionsPanel;
        panel.Children.Remove(_drsQuantityLabel);
        panel.Children.Remove(_drsQuantityBox);
        _hasPackageBox.Content = "KÜLÖN CSOMAG VONALKÓD";
        _packageEanLabel.Text = "CSOMAG EAN";
        _hasPackageBox.IsChecked = !string.IsNullOrWhiteSpace(packCode);
        _packageEanBox.Text = packCode ?? "";
        _packageQuantityBox.Text = packQuantity?.ToString() ?? "";
        UpdatePackageVisibility();
        // Shows the error and success text for the save delegate in EditorErrorHost.
        var message = new TextBlock { Foreground = Brushes.IndianRed, TextWrapping = TextWrapping.Wrap };
        EditorErrorHost.Children.Add(message);
        _saveQaPackages = async () =>
        {
            try
            {
                // Values are read before the busy state is set, so a parse error is shown without
                // disabling the window.
                var values = ReadQaEditorValues();
                _savingQa = true; IsEnabled = false; message.Text = ""; message.Foreground = Brushes.IndianRed;
                await save(values);
                // Re-reading after the await picks up anything written into the form during the
                // save, so _product receives what is now on screen.
                if (_centralMode) values = ReadQaEditorValues();
                if (_centralMode)
                {
                    _product.Ean = values.Ean; _product.Name = values.Name; _product.Price = values.Price;
                    _product.Amount = values.Amount; _product.Unit = values.Unit;
                    _product.Category = values.Category; _product.Stock = values.Stock;
                    // Uses the exact decimal stock when there is one, otherwise the whole-number
                    // stock.
                    _product.CentralStock = values.ExactStock ?? values.Stock;
                    _product.HasDrs = values.Drs; _product.WebshopEnabled = values.Webshop;
                    _product.PackageEan = values.PackCode;
                    // A package quantity that does not parse, including an empty one, becomes 1.
                    _product.PackageQuantity = int.TryParse(values.PackQuantity, out var packageQuantity) ? packageQuantity : 1;
                    // The saved state becomes the new opened baseline, and the Closed handler no
                    // longer reverts the image.
                    _opened = JsonSerializer.Deserialize<Product>(JsonSerializer.Serialize(_product))!;
                    _originalImagePath = _product.ImagePath;
                    // The window stays open after a central save: Saved is set, but closing still
                    // goes through the Closing checks.
                    Saved = true; _allowClose = false; _validationAttempted = false;
                    SaveButton.IsEnabled = false; LockCentralEan();
                    message.Foreground = PosDesign.Brush("#2FA66A");
                    message.Text = UiLanguage.Choose("Helyben mentve. Az árcímke most nyomtatható.", "Đã lưu trên POS. Có thể in nhãn giá ngay.");
                    // Resetting both baselines makes the saved state count as unchanged for scans
                    // and for popup dismissal.
                    scanBaseline = OutsideSnapshot(); PopupDismissal.RefreshBaseline(this);
                    return;
                }
                // Outside central mode, a successful save closes the dialog.
                _allowClose = true; DialogResult = true;
            }
            catch (Exception ex) when (ex is InvalidDataException or IOException or UnauthorizedAccessException)
            { message.Text = UiLanguage.ProductEditorError(ex.Message); }
            finally { _savingQa = false; IsEnabled = true; }
        };
        _loading = false;
        SaveButton.IsEnabled = false;
    }
    /// <summary>
    /// With a QA delegate, everything is left to it. Otherwise it validates, copies the form into
    /// _product and hands over to Complete.
    /// </summary>
    async void Save_Click(object sender, RoutedEventArgs e)
    {
        if (_savingQa) return;
        if (_saveQaPackages is not null) { await _saveQaPackages(); return; }
        _validationAttempted = true;
        // Save stays disabled until Changed finds the fields valid again.
        if (!ValidateFields()) { SaveButton.IsEnabled = false; return; }
        var price = decimal.Parse(PriceBox.Text.Replace(',', '.'), CultureInfo.InvariantCulture);
        // Only subcategories offered for the current category are kept; picks made under another
        // category are dropped.
        _product.WebshopCategories = _chosenCategories.Where(x => WebshopTaxonomy.Choices(CategoryBox.Text).Contains(x)).ToList();
        _product.Ean = EanBox.Text.Trim(); _product.Name = NameBox.Text.Trim(); _product.Price = price;
        decimal.TryParse(AmountBox.Text.Replace(',', '.'), NumberStyles.Any, CultureInfo.InvariantCulture, out var amount); _product.Amount = amount;
        _product.Unit = UnitBox.Text.Trim(); _product.Category = CategoryBox.Text.Trim();
        int.TryParse(StockBox.Text, out var stock);
        int.TryParse(_packageQuantityBox.Text, out var packageQuantity);
        int.TryParse(_drsQuantityBox.Text, out var drsQuantity);
        // Stock is written only when the box differs from the value shown at open. Example: a
        // product opened at -3 shows 0; leaving 0 keeps -3, while typing 5 stores 5.
        if (stock != Math.Max(0, _stockAtOpen)) _product.Stock = Math.Max(0, stock);
        _product.PackageEan = _hasPackageBox.IsChecked == true ? _packageEanBox.Text.Trim() : "";
        // Without a package the EAN is cleared and both quantities reset to 1; with one, both
        // quantities are at least 1.
        _product.PackageQuantity = _hasPackageBox.IsChecked == true ? Math.Max(1, packageQuantity) : 1;
        _product.DrsQuantity = _hasPackageBox.IsChecked == true && DrsBox.IsChecked == true ? Math.Max(1, drsQuantity) : 1;
        _product.HasDrs = DrsBox.IsChecked == true || _product.Name.Contains("DRS", StringComparison.OrdinalIgnoreCase);
        // Users other than chief keep the product's existing webshop flag.
        if (_canWebshop) _product.WebshopEnabled = WebshopToggle.IsChecked == true;
        _product.IsDeleted = false; _product.IsLocal = true;
        _allowClose = true;
        SaveButton.IsEnabled = false;
        Complete();
    }
    /// <summary>
    /// Patches _target with only the properties that ProductPatch.Diff reports as changed between
    /// the opened clone and the edited copy, so the caller's other properties keep their current
    /// values. EditExpected records the opened values of those changed keys.
    /// </summary>
    void Complete()
    {
        _target.Ean = _product.Ean;
        var draft = ProductPatch.Values(_product);
        var opened = ProductPatch.Values(_opened);
        var changes = ProductPatch.Diff(opened, draft);
        foreach (var key in changes.Keys)
        {
            // Diff keys are mapped to property names by upper-casing the first letter, so a key
            // price maps to Price; keys without a writable property are skipped.
            var property = typeof(Product).GetProperty(char.ToUpperInvariant(key[0]) + key.Substring(1));
            if (property?.CanWrite == true) property.SetValue(_target, property.GetValue(_product));
        }
        // The image path is also compared directly, and when it changed the opened image hash is
        // recorded as well.
        if (_product.ImagePath != _opened.ImagePath) _target.ImagePath = _product.ImagePath;
        _target.IsDeleted = _product.IsDeleted;
        _target.IsLocal = true;
        _target.EditExpected = opened.Where(x => changes.ContainsKey(x.Key)).ToDictionary(x => x.Key, x => x.Value);
        if (_product.ImagePath != _opened.ImagePath) _target.EditExpected["imageHash"] = opened["imageHash"];
        Saved = true;
        // A modeless window closes itself; a modal one returns true.
        if (ModelessMode) Close(); else DialogResult = true;
    }
    /// <summary>
    /// Decides what a close request does. It is blocked while saving, turned into a suspend when a
    /// sales handler exists, allowed when closing is permitted or nothing was edited, and otherwise
    /// turned into an unsaved-changes prompt.
    /// </summary>
    void ProductEditorWindow_Closing(object? sender, System.ComponentModel.CancelEventArgs e)
    {
        if (_savingQa && !_allowClose) { e.Cancel = true; return; }
        if (!_allowClose && !Deleted && SuspendToSales is not null)
        {
            e.Cancel = true;
            // The suspend is deferred through the dispatcher so it runs after the cancelled close
            // instead of inside the Closing event.
            Dispatcher.BeginInvoke(new Action(SuspendDraft));
            return;
        }
        // There is no prompt when Save is disabled and no validation was attempted; after a failed
        // validation the prompt still appears.
        if (_allowClose || (!SaveButton.IsEnabled && !_validationAttempted)) return;
        e.Cancel = true;
        // Only one prompt is queued at a time.
        if (_closePromptPending) return;
        _closePromptPending = true;
        Dispatcher.BeginInvoke(new Action(() =>
        {
            try
            {
                // The window may have been hidden or closed before the queued prompt runs.
                if (!IsVisible) return;
                var dialog = new UnsavedChangesDialog { Owner = this };
                if (dialog.ShowDialog() != true) return;
                // Choice 1 discards and closes, choice 2 saves through Save_Click, and cancelling
                // the dialog keeps the window open.
                if (dialog.Choice == 1)
                {
                    _allowClose = true;
                    Close();
                }
                else if (dialog.Choice == 2)
                    Save_Click(this, new RoutedEventArgs());
            }
            finally { _closePromptPending = false; }
        }));
    }
    /// <summary>
    /// Prints from the current, possibly unsaved, form values after checking the name, the price
    /// and a non-negative amount; the last argument tells the printer whether a QA save path is
    /// set. A false result from the printer shows an error.
    /// </summary>
    void PrintLabel_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(NameBox.Text)
            || !decimal.TryParse(PriceBox.Text.Trim().Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var price)
            || !decimal.TryParse(AmountBox.Text.Trim().Replace(',', '.'),
                NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint, CultureInfo.InvariantCulture,
                out var amount) || amount < 0)
        {
            MessageBox.Show(this, UiLanguage.T("Ellenőrizze a termék nevét, árát és kiszerelését."),
                UiLanguage.T("Árcímke"), MessageBoxButton.OK, MessageBoxImage.None);
            return;
        }
        if (!ThermalLabelPrinter.Print(NameBox.Text, EanBox.Text, price, amount, UnitBox.Text,
            DrsBox.IsChecked == true, _saveQaPackages is not null))
            MessageBox.Show(this, UiLanguage.T("Az árcímke nem nyomtatható. Ellenőrizze a POS nyomtatót."),
                UiLanguage.T("Nyomtatási hiba"), MessageBoxButton.OK, MessageBoxImage.None);
    }
    /// <summary>
    /// Tax entry in the combo box; a null Id marks the unselected entry.
    /// </summary>
    sealed record VatChoice(Guid? Id, string Display);
    /// <summary>
    /// Form snapshot passed to QA and central saves and serialized by OutsideSnapshot. PackQuantity
    /// stays as raw text, and ExactStock is set only in central mode.
    /// </summary>
    internal sealed record QaEditorValues(
        string PackCode,
        string PackQuantity,
        string Category,
        string Unit,
        bool Drs,
        string Name,
        decimal Price,
        decimal Amount,
        int Stock,
        bool Webshop,
        string ImagePath,
        string Ean = "",
        decimal? ExactStock = null,
        bool AgeRestricted = false,
        Guid? TaxClassId = null,
        bool RemoveImage = false);
    /// <summary>
    /// Routes deletion to the given callback and shows the delete button, even for a new product.
    /// </summary>
    internal void ConfigureDeletion(Func<Task> delete)
    {
        _qaDelete = delete;
        DeleteButton.Visibility = Visibility.Visible;
    }
    /// <summary>
    /// Asks for confirmation, then starts the delete without awaiting it; DeleteProductAsync
    /// reports its own errors.
    /// </summary>
    void Delete_Click(object sender, RoutedEventArgs e)
    {
        if (MessageBox.Show(this, UiLanguage.Choose("Biztosan törli ezt a terméket? A korábbi blokkok megmaradnak.", "Chắc chắn xóa mặt hàng này? Các biên lai đã chốt vẫn được giữ lại."), UiLanguage.Choose("Termék törlése", "Xóa mặt hàng"), MessageBoxButton.YesNo, MessageBoxImage.Warning) != MessageBoxResult.Yes) return;
        _ = DeleteProductAsync();
    }
    /// <summary>
    /// With a QA delete callback, the window closes once the callback completes. Otherwise the
    /// product is soft-deleted locally and passed through Complete, which copies IsDeleted into the
    /// target. The button is disabled meanwhile, errors are shown in a message box, and finally
    /// re-enables the button.
    /// </summary>
    async Task DeleteProductAsync()
    {
        DeleteButton.IsEnabled = false;
        try
        {
            if (_qaDelete is not null)
            {
                await _qaDelete();
                Deleted = true;
                _allowClose = true;
                if (ModelessMode) Close();
                else DialogResult = true;
                return;
            }
            _product.IsDeleted = true;
            _product.IsLocal = true;
            Deleted = true;
            _allowClose = true;
            Complete();
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "JALLAVAN POS");
        }
        finally
        {
            DeleteButton.IsEnabled = true;
        }
    }
    /// <summary>
    /// Closes without a prompt unless a save is running; the Closed handler still reverts an
    /// unsaved image change.
    /// </summary>
    void Cancel_Click(object sender, RoutedEventArgs e) { if (_savingQa) return; _allowClose = true; Close(); }
}
