/*
 * Drives a point-of-sale menu control with four cooperating areas: a filterable product list with
 * group buttons, a sales overview over a chosen date range, invoice-payment totals merged into
 * that overview, and barcode-scanner handling for the product search box. Product edits are
 * fingerprinted and timestamped so recently saved rows are highlighted, and the timestamps are
 * persisted next to the products file. The overview keeps the last rendered sale rows in
 * overviewBaseRows, so later invoice snapshots, canonical totals or the trial toggle can re-render
 * without reloading sales. Asynchronous loads for remote sales, invoice totals and sold quantities
 * each carry a request or generation counter, and only the newest result is applied. The QA
 * configuration methods can swap the product grid into a read-only records mode with
 * callback-based inline editing of stock, price and amount, and the internal proof methods
 * exercise these paths against expected values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using System.Text.RegularExpressions;
using System.Globalization;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Threading;

namespace DorleNix;

public partial class MenuWindow : UserControl
{
    /// <summary>
    /// Names of the product groups used as a filter, compared case-insensitively; an empty set
    /// means no group filter. BuildGroupButtons drops names that no longer exist, and RemapQaGroups
    /// carries selections across renames.
    /// </summary>
    private readonly HashSet<string> _selectedGroups = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Last known fingerprint per EAN, used to tell a real edit from an unchanged save or a
    /// catalogue download.
    /// </summary>
    private readonly Dictionary<string, string> _savedProducts = new();
    /// <summary>
    /// UTC time of the last real save per EAN; a row stays highlighted while
    /// ProductBrowserRules.Recent holds for that time.
    /// </summary>
    private readonly Dictionary<string, DateTime> _recentEdits = new();
    /// <summary>
    /// Ticks once a second to re-run UpdateRecentRows, so highlights expire without any user
    /// action.
    /// </summary>
    private readonly DispatcherTimer _highlightTimer = new() { Interval = TimeSpan.FromSeconds(1) };
    /// <summary>
    /// Blocks a second group prompt while an edit or delete callback is still awaiting.
    /// </summary>
    private bool _groupEditPending;

    /// <summary>
    /// The recent-edit list is kept in the same directory as the products file.
    /// </summary>
    private string RecentPath => Path.Combine(Path.GetDirectoryName(_storage.ProductsPath)!, "recent-product-edits.json");

    /// <summary>
    /// Needs _products and _storage to be assigned, which the constructor does before calling it.
    /// </summary>
    private void InitializeProductBrowser()
    {
        // Seeds fingerprints from the loaded catalogue, so saving a product that did not change
        // does not mark it as recently edited.
        foreach (var product in _products) _savedProducts[product.Ean] = ProductBrowserRules.Fingerprint(product);
        // Loads persisted edit times, keeping only those that are still recent at start-up.
        foreach (var row in _storage.Load<RecentProductEdit>(RecentPath))
            if (ProductBrowserRules.Recent(row.SavedUtc, DateTime.UtcNow)) _recentEdits[row.Ean] = row.SavedUtc;

        // The timer is started in MenuWindow_Loaded and stopped when the control unloads.
        _highlightTimer.Tick += (_, _) => UpdateRecentRows();
        ProductsGrid.RowStyle = RecentRowStyle();
        // Derives from the theme's DataGridCell style and only makes cells transparent, so the row
        // background set by RecentRowStyle shows through.
        var cellStyle = new Style(typeof(DataGridCell), (Style)FindResource(typeof(DataGridCell)));
        cellStyle.Setters.Add(new Setter(BackgroundProperty, Brushes.Transparent));
        cellStyle.Setters.Add(new Setter(ForegroundProperty, PosDesign.Brush("#EEF3FA")));
        ProductsGrid.CellStyle = cellStyle;
        BuildGroupButtons();
        UpdateRecentRows();
    }

    /// <summary>
    /// Rows get a base background, and the DataTrigger swaps in a second background while the bound
    /// product's RecentlyEdited flag is true.
    /// </summary>
    public static Style RecentRowStyle()
    {
        var style = new Style(typeof(DataGridRow));
        style.Setters.Add(new Setter(BackgroundProperty, PosDesign.Brush("#202C39")));
        style.Setters.Add(new Setter(ForegroundProperty, PosDesign.Brush("#EEF3FA")));
        style.Setters.Add(new Setter(MinHeightProperty, 40.0));
        var trigger = new DataTrigger { Binding = new System.Windows.Data.Binding("RecentlyEdited"), Value = true };
        trigger.Setters.Add(new Setter(BackgroundProperty, PosDesign.Brush("#263F56")));
        style.Triggers.Add(trigger);
        return style;
    }

    /// <summary>
    /// Rebuilding the buttons first prunes selections of groups that vanished, and the list refresh
    /// then applies the pruned filter.
    /// </summary>
    private void RefreshQaGroups()
    {
        BuildGroupButtons();
        RefreshProductList();
    }

    /// <summary>
    /// A selection moves from the old name to the new one only if the old name was selected;
    /// unselected renamed groups stay unselected.
    /// </summary>
    internal void RemapQaGroups(IReadOnlyDictionary<string, string> renames)
    {
        foreach (var (oldName, newName) in renames)
            if (_selectedGroups.Remove(oldName)) _selectedGroups.Add(newName);
    }

    /// <summary>
    /// With oldName null the prompt creates a group; otherwise it renames, and offers delete only
    /// when a delete callback exists. async void, so exceptions outside the caught kinds are not
    /// handled here.
    /// </summary>
    private async void PromptQaGroup(string? oldName)
    {
        if (_groupEditPending || _editQaGroup == null) return;
        var title = oldName == null ? "Új termékcsoport" : "Termékcsoport átnevezése";
        var prompt = new PromptWindow(title, "Termékcsoport neve", oldName ?? "", null,
            oldName != null && _deleteQaGroup != null) { Owner = Window.GetWindow(this) };
        UiLanguage.ApplyTree(prompt);
        // Cancelling the dialog ends it, as does a blank name unless delete was requested.
        if (prompt.ShowDialog() != true || !prompt.DeleteRequested && string.IsNullOrWhiteSpace(prompt.Value)) return;
        var name = prompt.Value.Trim();
        try
        {
            // Set inside the try so the finally clears it on every path, including the early
            // return when delete is declined.
            _groupEditPending = true;
            if (prompt.DeleteRequested && oldName != null && _deleteQaGroup != null)
            {
                // Deletion asks for a second confirmation; declining returns without calling the
                // delete callback.
                var text = UiLanguage.Choose(
                    "Törli a csoportot? A termékek megmaradnak, és a Nincs termékcsoport csoportba kerülnek.",
                    "Xóa nhóm này? Các mặt hàng được giữ nguyên và chuyển sang Chưa phân nhóm.");
                if (MessageBox.Show(Window.GetWindow(this)!, text, UiLanguage.Choose("Csoport törlése", "Xóa nhóm"),
                    MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes) return;
                // The selection is dropped only after the delete callback succeeds; a failure
                // skips to the catch and leaves the selection as it was.
                await _deleteQaGroup(oldName);
                _selectedGroups.Remove(oldName);
                RefreshQaGroups();
                return;
            }
            // For a new group, oldName is null and the callback receives the trimmed name as the
            // new one.
            await _editQaGroup(oldName, name);
            if (oldName != null && _selectedGroups.Remove(oldName)) _selectedGroups.Add(name);
            RefreshQaGroups();
        }
        catch (Exception error) when (error is InvalidDataException or IOException or UnauthorizedAccessException)
        {
            var owner = Window.GetWindow(this);
            var message = UiLanguage.T(error.Message);
            // Falls back to an ownerless message box when the control is not in a window.
            if (owner == null) MessageBox.Show(message, UiLanguage.T(title));
            else MessageBox.Show(owner, message, UiLanguage.T(title));
        }
        finally { _groupEditPending = false; }
    }

    /// <summary>
    /// Rebuilds every filter button from scratch; each click handler calls it again, so button
    /// state always reflects the current selection.
    /// </summary>
    private void BuildGroupButtons()
    {
        // Groups are the callback's group names plus categories of non-deleted products,
        // de-duplicated case-insensitively and sorted; with no callback only categories are used.
        var groups = ((_qaGroups?.Invoke() ?? Array.Empty<string>()).Concat(_products.Where(x => !x.IsDeleted).Select(x => x.Category))
            .Distinct(StringComparer.OrdinalIgnoreCase).OrderBy(x => x).ToList());

        // Local factory; the background marks active buttons, and each click runs the supplied
        // action.
        Button Make(string title, bool active, Action click)
        {
            var button = new Button { Content = title, Foreground = active ? PosDesign.Brush("#EEF3FA") : PosDesign.Brush("#EEF3FA"), Background = active ? PosDesign.Brush("#263F56") : PosDesign.Brush("#293747"), Padding = new(12, 8, 12, 8), Margin = new(3) };
            button.Click += (_, _) => click();
            return button;
        }
        // Drops selections for groups that no longer exist, so a stale name cannot filter the list
        // to nothing.
        _selectedGroups.RemoveWhere(x => !groups.Contains(x, StringComparer.OrdinalIgnoreCase));
        GroupFilters.Children.Clear();
        // Every button action mutates the selection, then rebuilds the buttons and the product
        // list in that order.
        void SelectOnly(Action select)
        {
            select();
            BuildGroupButtons();
            RefreshProductList();
        }
        // The first button is active only when at least one group exists and every group is
        // selected; clicking it selects all groups.
        GroupFilters.Children.Add(Make(UiLanguage.Choose("Összes", "Tất cả"), groups.Count > 0 && _selectedGroups.Count == groups.Count, () => SelectOnly(() =>
        {
            _selectedGroups.Clear();
            foreach (var group in groups) _selectedGroups.Add(group);
        })));
        // Clears the selection, returning the list to its unfiltered view; this button is never
        // shown as active.
        GroupFilters.Children.Add(Make(UiLanguage.Choose("Top 300 / Szűrés törlése", "Top 300 / Bỏ lọc"), false,
            () => SelectOnly(_selectedGroups.Clear)));
        foreach (var group in groups)
        {
            var active = _selectedGroups.Contains(group);
            // An empty group name gets a localized label instead of a blank button.
            var button = Make(string.IsNullOrEmpty(group) ? UiLanguage.Choose("Nincs csoport", "Chưa có nhóm") : group, active,
                () => SelectOnly(() =>
                {
                    // Toggles membership: Add returns false when the group was already selected,
                    // in which case it is removed.
                    if (!_selectedGroups.Add(group)) _selectedGroups.Remove(group);
                }));
            // Groups without an edit callback, blank groups and groups the callback refuses get a
            // plain button with no pencil.
            if (_editQaGroup == null || string.IsNullOrWhiteSpace(group) || _canEditQaGroup?.Invoke(group) == false)
            {
                GroupFilters.Children.Add(button);
                continue;
            }
            // The group button and its pencil share one rounded Border that takes the group
            // button's background, so the active colour covers both.
            var girdle = new StackPanel { Orientation = Orientation.Horizontal };
            // The pencil opens the rename prompt for this group, which may also offer deletion.
            var edit = Make("✎", active, () => PromptQaGroup(group));
            edit.ToolTip = UiLanguage.T("Termékcsoport átnevezése") + ": " + group;
            // Uses the tooltip text as the accessible name so assistive tools can identify the
            // pencil.
            System.Windows.Automation.AutomationProperties.SetName(edit, (string)edit.ToolTip);
            var background = button.Background;
            foreach (var item in new[] { button, edit })
            {
                item.Background = Brushes.Transparent;
                item.BorderThickness = new(0);
                item.Margin = new(0);
                girdle.Children.Add(item);
            }
            edit.Padding = new(6, 8, 10, 8);
            GroupFilters.Children.Add(new Border { Background = background, Margin = new(3), CornerRadius = new(8), Child = girdle });
        }
        // The add button appears only when a group edit callback is configured.
        if (_editQaGroup != null)
        {
            var add = Make("＋", false, () => PromptQaGroup(null));
            add.ToolTip = "Új termékcsoport";
            System.Windows.Automation.AutomationProperties.SetName(add, (string)add.ToolTip);
            GroupFilters.Children.Add(add);
        }
    }

    /// <summary>
    /// Recomputes every product's highlight flag against the current time; products without a saved
    /// time are cleared.
    /// </summary>
    private void UpdateRecentRows()
    {
        foreach (var product in _products)
            product.RecentlyEdited = _recentEdits.TryGetValue(product.Ean, out var saved) &&
                ProductBrowserRules.Recent(saved, DateTime.UtcNow);
    }

    /// <summary>
    /// Highlights a product only when its fingerprint differs from the last known one; an identical
    /// save returns before touching any state.
    /// </summary>
    private void MarkSavedProduct(Product p)
    {
        var fingerprint = ProductBrowserRules.Fingerprint(p);
        if (_savedProducts.TryGetValue(p.Ean, out var previous) && previous == fingerprint) return;
        _savedProducts[p.Ean] = fingerprint;
        _recentEdits[p.Ean] = DateTime.UtcNow;
        UpdateRecentRows();
        // Persists only entries that are still recent, so expired times are pruned on each write.
        // Write failures are ignored, leaving the highlight in memory only.
        try { _storage.Save(RecentPath, _recentEdits.Where(x => ProductBrowserRules.Recent(x.Value, DateTime.UtcNow))
            .Select(x => new RecentProductEdit { Ean = x.Key, SavedUtc = x.Value }).ToList()); }
        catch (IOException) { } catch (UnauthorizedAccessException) { }
    }

    /// <summary>
    /// Pickers that already have OverviewCalendarOpened attached, so repeated Loaded events do not
    /// subscribe twice.
    /// </summary>
    private readonly HashSet<DatePicker> overviewCalendarPickers = new();

    /// <summary>
    /// The calendar exists only inside the picker's popup template, so it is found and restyled
    /// each time the popup opens.
    /// </summary>
    private void OverviewCalendarOpened(object sender, RoutedEventArgs e)
    {
        if (sender is not DatePicker picker) return;
        picker.ApplyTemplate();
        if (picker.Template.FindName("PART_Popup", picker) is not Popup popup ||
            popup.Child == null || FindCalendar(popup.Child) is not { } calendar) return;
        // Applies the UI language's culture to the calendar, so month and weekday names follow it.
        calendar.Language = System.Windows.Markup.XmlLanguage.GetLanguage(UiLanguage.Vietnamese ? "vi-VN" : "hu-HU");
        calendar.FirstDayOfWeek = DayOfWeek.Monday;
        calendar.FontSize = 14;
        calendar.LayoutTransform = new ScaleTransform(1.5, 1.5);
        var dayButtonStyle = new Style(typeof(CalendarDayButton));
        dayButtonStyle.Setters.Add(new Setter(MinWidthProperty, 30.0));
        dayButtonStyle.Setters.Add(new Setter(MinHeightProperty, 30.0));
        dayButtonStyle.Setters.Add(new Setter(FontSizeProperty, 14.0));
        calendar.CalendarDayButtonStyle = dayButtonStyle;
        // Shifting the display date away and back, then switching Year to Month mode, has the
        // month view rebuilt with the settings above. The Year > 1 guard keeps AddMonths(-1) from
        // going below the earliest DateTime.
        var first = calendar.DisplayDate;
        if (first.Year > 1) { calendar.DisplayDate = first.AddMonths(-1); calendar.DisplayDate = first; }
        calendar.DisplayMode = CalendarMode.Year;
        calendar.DisplayMode = CalendarMode.Month;
        calendar.UpdateLayout();
    }

    /// <summary>
    /// True while SetOverviewDates writes the pickers, so the DateChanged events it raises do not
    /// re-enter normalisation.
    /// </summary>
    private bool normalizingOverviewDates;

    /// <summary>
    /// Clamps both dates to today, and if the range is inverted moves the date that was not just
    /// changed. Example: start on the 10th, end changed to the 5th, so the start becomes the 5th.
    /// </summary>
    private void NormalizeOverviewDates(object? changed)
    {
        if (normalizingOverviewDates) return;
        var today = DateTime.Today;
        var from = (FromDate.SelectedDate ?? today).Date; var to = (ToDate.SelectedDate ?? today).Date;
        if (from > today) from = today;
        if (to > today) to = today;
        if (from > to)
        {
            // changed is the picker that raised the event; anything other than ToDate, including
            // null, moves the end date.
            if (changed == ToDate) from = to; else to = from;
        }
        SetOverviewDates(from, to);
    }

    /// <summary>
    /// The rows from the last RenderOverview call, kept so invoice updates or the trial toggle can
    /// re-render without reloading sales.
    /// </summary>
    private List<SaleRecord> overviewBaseRows = new();
    /// <summary>
    /// Whether overviewBaseRows came from the server-wide overview rather than local sales; passed
    /// on to Charts.Update.
    /// </summary>
    private bool overviewBaseShared;
    /// <summary>
    /// Explanatory text shown in place of the charts while the trial invoice overview is active.
    /// </summary>
    private readonly TextBlock trialOverviewNotice = new()
    {
        TextWrapping = TextWrapping.Wrap,
        FontSize = 16,
        Margin = new(14),
        Foreground = PosDesign.Brush("#F59E0B")
    };
    /// <summary>
    /// Per-invoice table for the trial overview; its columns are added in
    /// InitializeInvoiceOverview.
    /// </summary>
    private readonly DataGrid trialOverviewInvoices = new()
    {
        AutoGenerateColumns = false,
        IsReadOnly = true,
        CanUserAddRows = false,
        CanUserDeleteRows = false,
        Margin = new(6),
        MinHeight = 240
    };
    private Border? trialOverviewList;
    /// <summary>
    /// Transfer document created by InvoiceOverviewLayoutProof and later marked paid by
    /// InvoiceOverviewPaidLayoutProof.
    /// </summary>
    private Jallavan.Application.InvoiceTestDocument? layoutTransfer;
    private List<OverviewTopProduct> overviewTopProducts = new();
    /// <summary>
    /// Current page index and rows per page of the top-products table; TopProducts_SizeChanged
    /// replaces the page size of 12 once the grid is measured.
    /// </summary>
    private int overviewTopPage, overviewTopPageSize = 12;

    internal sealed record OverviewTopProduct(int Rank, string Name, string Ean, decimal Quantity, decimal Revenue);

    /// <summary>
    /// Field name and value captured when a quick numeric editor opens; replaces the editor's
    /// string Tag and gives the original value to compare against on commit.
    /// </summary>
    private sealed record NumericDraft(string Field, decimal Original);

    private sealed record TrialOverviewRow(string Number, string Issued, string Paid, string Debt);

    /// <summary>
    /// Resets the top-product paging, writes both pickers with future dates clamped, then
    /// refreshes. Before the control is loaded the refresh is skipped, and the constructor calls
    /// Refresh itself.
    /// </summary>
    private void SetOverviewDates(DateTime from, DateTime to)
    {
        overviewTopPage = 0;
        normalizingOverviewDates = true;
        try
        {
            var today = DateTime.Today;
            // Setting DisplayDateEnd keeps days after today from being chosen in either calendar.
            FromDate.DisplayDateEnd = ToDate.DisplayDateEnd = today;
            FromDate.SelectedDate = from > today ? today : from;
            ToDate.SelectedDate = to > today ? today : to;
        }
        finally { normalizingOverviewDates = false; }
        if (IsLoaded) Refresh();
    }

    /// <summary>
    /// Runs on every picker Loaded event; the styling is idempotent, and the handler set prevents
    /// duplicate subscriptions.
    /// </summary>
    private void OverviewDateLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not DatePicker picker) return;
        picker.FirstDayOfWeek = DayOfWeek.Monday;
        var calendarStyle = new Style(typeof(System.Windows.Controls.Calendar));
        calendarStyle.Setters.Add(new Setter(
            System.Windows.FrameworkElement.LanguageProperty,
            System.Windows.Markup.XmlLanguage.GetLanguage(UiLanguage.Vietnamese ? "vi-VN" : "hu-HU")));
        picker.CalendarStyle = calendarStyle;
        if (overviewCalendarPickers.Add(picker)) picker.CalendarOpened += OverviewCalendarOpened;
        picker.DisplayDateEnd = DateTime.Today;
        picker.ApplyTemplate();
        // Reaches into the picker template for its text box and calendar button, which exist only
        // after ApplyTemplate.
        if (picker.Template.FindName("PART_TextBox", picker) is TextBox text)
        {
            text.Padding = new(5, 0, 5, 0);
            text.MinHeight = 0;
            text.VerticalContentAlignment = VerticalAlignment.Center;
            text.Margin = new(0);
        }
        if (picker.Template.FindName("PART_Button", picker) is not Button button) return;
        button.Width = button.Height = 24;
        button.Padding = new(0);
        button.Margin = new(4, 0, 0, 0);
        button.VerticalAlignment = VerticalAlignment.Center;
        button.HorizontalAlignment = HorizontalAlignment.Center;
        // Replaces the calendar button's template with a small bordered icon drawn with dynamic
        // colour resources.
        button.Template = (ControlTemplate)System.Windows.Markup.XamlReader.Parse("""
<ControlTemplate xmlns="http://schemas.microsoft.com/winfx/2006/xaml/presentation" TargetType="Button">
 <Border Width="21" Height="23" CornerRadius="3" Background="{DynamicResource PosColor_202C39}" BorderBrush="{DynamicResource PosColor_ADBBCD}" BorderThickness="1" ClipToBounds="True">
  <Grid><Border Height="6" VerticalAlignment="Top" Background="#C7354E" CornerRadius="2,2,0,0"/><TextBlock Text="▦" Margin="0,5,0,0" FontFamily="Segoe UI Symbol" FontSize="16" Foreground="{DynamicResource PosColor_ADBBCD}" VerticalAlignment="Center" HorizontalAlignment="Center"/></Grid>
 </Border>
</ControlTemplate>
""");
    }

    #region Inline editing and chart extensions
    /// <summary>
    /// Depth-first search of the visual tree that returns the first Calendar found, or null when
    /// there is none.
    /// </summary>
    internal static System.Windows.Controls.Calendar? FindCalendar(DependencyObject item)
    {
        if (item is System.Windows.Controls.Calendar calendar) return calendar;
        for (int i = 0; i < VisualTreeHelper.GetChildrenCount(item); i++) if (FindCalendar(VisualTreeHelper.GetChild(item, i)) is { } found) return found;
        return null;
    }

    /// <summary>
    /// Maps each template column created by ConfigureQuickNumbers to the product field it edits.
    /// </summary>
    private readonly Dictionary<DataGridColumn, string> quickNumericColumns = new();
    /// <summary>
    /// Save callback for quick numeric edits: product, field name, original value and new value.
    /// </summary>
    private Func<Product, string, decimal, decimal, Task>? saveQuickNumber;

    /// <summary>
    /// True for the central stock column and the quick price and amount columns, which share the
    /// save lock in _stockSaves.
    /// </summary>
    private bool IsCentralNumericColumn(DataGridColumn column) => column == _centralStockColumn || quickNumericColumns.ContainsKey(column);

    /// <summary>
    /// Replaces the Price and Amount text columns with template columns whose editors are validated
    /// in HandleQuickNumberEnding and saved through the callback.
    /// </summary>
    private void ConfigureQuickNumbers(Func<Product, string, decimal, decimal, Task> save)
    {
        saveQuickNumber = save;
        foreach (var field in new[] { "Price", "Amount" })
        {
            // Builds a centred TextBlock for display or a TextBox for editing; the OneTime binding
            // means typing never writes into the product.
            FrameworkElementFactory Number(bool edit)
            {
                var factory = new FrameworkElementFactory(edit ? typeof(TextBox) : typeof(TextBlock));
                factory.SetValue(StyleProperty, (Style)Resources[edit ? "ProductCenteredEditor" : "ProductCenteredText"]);
                factory.SetBinding(edit ? TextBox.TextProperty : TextBlock.TextProperty,
                    new System.Windows.Data.Binding(field) { Mode = System.Windows.Data.BindingMode.OneTime, StringFormat = "{0:0.######}" });
                if (edit)
                {
                    factory.SetValue(HeightProperty, 34.0);
                    factory.SetValue(WidthProperty, 98.0);
                    factory.SetValue(PaddingProperty, new Thickness(3, 0, 3, 0));
                    factory.SetValue(BackgroundProperty, PosDesign.Brush("#293747"));
                    // The field name in Tag tells QuickNumberEditorLoaded which value to capture
                    // as the draft original.
                    factory.SetValue(TagProperty, field);
                    factory.AddHandler(LoadedEvent, new RoutedEventHandler(QuickNumberEditorLoaded));
                    // Shares the stock editor's focus-loss handler, which commits the cell when
                    // focus truly leaves.
                    factory.AddHandler(LostKeyboardFocusEvent, new KeyboardFocusChangedEventHandler(CentralStockEditor_LostKeyboardFocus));
                }
                return factory;
            }

            // Single throws unless exactly one text column is bound to the field, so this must run
            // before any other code replaces those columns.
            var source = ProductsGrid.Columns.OfType<DataGridTextColumn>()
                .Single(c => c.Binding is System.Windows.Data.Binding binding && binding.Path.Path == field);
            var display = new FrameworkElementFactory(typeof(Border));
            display.SetValue(HeightProperty, 34.0);
            display.SetValue(WidthProperty, 98.0);
            display.SetValue(Border.CornerRadiusProperty, new CornerRadius(7));
            display.SetValue(Border.BackgroundProperty, PosDesign.Brush("#293747"));
            display.SetValue(Border.BorderBrushProperty, PosDesign.Brush("#354355"));
            display.SetValue(Border.BorderThicknessProperty, new Thickness(1));
            display.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            display.AppendChild(Number(false));
            var column = new DataGridTemplateColumn
            {
                Header = source.Header,
                HeaderStyle = source.HeaderStyle,
                Width = source.Width,
                CellTemplate = new DataTemplate { VisualTree = display },
                CellEditingTemplate = new DataTemplate { VisualTree = Number(true) }
            };
            // Puts the new column at the old column's index, so column order and header stay the
            // same.
            ProductsGrid.Columns[ProductsGrid.Columns.IndexOf(source)] = column;
            quickNumericColumns[column] = field;
        }
    }

    /// <summary>
    /// Captures the original value when the editor appears and registers it as the active editor,
    /// which defers catalogue refreshes and search resets.
    /// </summary>
    private void QuickNumberEditorLoaded(object sender, RoutedEventArgs e)
    {
        if (sender is not TextBox editor || editor.DataContext is not Product product || editor.Tag is not string field) return;
        editor.Tag = new NumericDraft(field, field == "Price" ? product.Price : product.Amount);
        activeStockEditor = editor;
        editor.Focus();
        editor.SelectAll();
    }

    /// <summary>
    /// Returns true whenever the column is a quick numeric column, telling
    /// ProductsGrid_CellEditEnding to stop; false lets other columns continue.
    /// </summary>
    private bool HandleQuickNumberEnding(DataGridCellEditEndingEventArgs e)
    {
        if (!quickNumericColumns.ContainsKey(e.Column)) return false;
        if (e.EditAction == DataGridEditAction.Cancel)
        {
            FinishStockEdit();
            return true;
        }
        // The editing element may be the TextBox itself or contain it.
        var editor = e.EditingElement as TextBox ?? FindChild<TextBox>(e.EditingElement);
        if (editor?.Tag is not NumericDraft draft || e.Row.Item is not Product product) return true;
        // Accepts a comma as decimal separator. Rejected: unparsable text, magnitude over
        // 999,999,999,999, price with more than 4 decimals, amount with more than 6, and amount
        // zero or below. Example: "2,5" gives 2.5; "-150" is a valid price.
        if (!decimal.TryParse(editor.Text.Trim().Replace(',', '.'), NumberStyles.AllowLeadingSign | NumberStyles.AllowDecimalPoint,
                CultureInfo.InvariantCulture, out var desired) || Math.Abs(desired) > 999_999_999_999m ||
            decimal.Round(desired, draft.Field == "Price" ? 4 : 6) != desired || draft.Field == "Amount" && desired <= 0)
        {
            // Cancelling the edit-ending keeps the editor open with a tooltip instead of
            // discarding the input.
            e.Cancel = true;
            editor.ToolTip = UiLanguage.Choose("Érvénytelen érték", "Giá trị không hợp lệ");
            return true;
        }
        FinishStockEdit();
        // Saves only a changed value, and only if no save is running for this product; Add also
        // takes the lock that blocks new numeric edits of that row.
        if (desired != draft.Original && _stockSaves.Add(product))
            Dispatcher.BeginInvoke(async () =>
            {
                try { await saveQuickNumber!(product, draft.Field, draft.Original, desired); }
                catch (Exception error) { MessageBox.Show(error.Message, "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.Warning); }
                finally { _stockSaves.Remove(product); }
            });
        return true;
    }

    /// <summary>
    /// QA check of the date pickers, overview sums and quick numeric editing, run in a temporary
    /// window against a single in-memory product.
    /// </summary>
    internal static async Task VerifyQuickNumbersForQa(Window owner, Storage storage)
    {
        var product = new Product { Ean = "PM-TEST", Name = "Inline proof", Price = 100, Amount = 1, Unit = "db", Category = "QA", Stock = 7 };
        var writes = new List<string>();
        // Five sales at 23:59 on each of the last five days, with quantities 1 to 5 and totals 100
        // to 500.
        var sales = Enumerable.Range(0, 5).Select(i => new SaleRecord
        {
            Id = "day-" + i,
            CreatedAt = DateTime.Today.AddDays(i - 4).AddHours(23).AddMinutes(59),
            Total = 100 * (i + 1),
            Lines = [new CartLine { Ean = "PM-TEST", Name = "Inline proof", Quantity = i + 1, OriginalPrice = 100 }]
        }).ToList();
        // Passing storage disables the remote overview and uses a manager test user, so only these
        // sales are shown.
        var menu = new MenuWindow(sales, [product], storage: storage);
        menu.ConfigureQaCatalogue(_ => { }, _ => false, () => new[] { "QA" }, null!,
            saveStock: (_, _, _) => Task.CompletedTask,
            saveNumber: (p, field, original, desired) =>
            {
                writes.Add(field);
                if (field == "Price") p.Price = desired; else p.Amount = desired;
                return Task.CompletedTask;
            });

        // Puts one quick column into edit mode, waits until idle so the editor has loaded, then
        // types the value.
        async Task<TextBox> EditQuickNumber(string field, string value)
        {
            var column = menu.quickNumericColumns.Single(x => x.Value == field).Key;
            menu.ProductsGrid.ScrollIntoView(product, column);
            menu.ProductsGrid.CurrentCell = new DataGridCellInfo(product, column);
            Jallavan.QaCheckout.QaStore.Require(menu.ProductsGrid.BeginEdit(), "QUICK_NUMERIC_SINGLE_CLICK_EDIT_AVAILABLE_" + field);
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            var editor = menu.activeStockEditor ?? throw new Exception("Inline editor did not activate");
            editor.Text = value;
            return editor;
        }

        var host = new Window { Owner = owner, Width = 1100, Height = 760, Content = menu };
        host.Show();
        try
        {
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            menu.UpdateLayout();
            var today = DateTime.Today;
            Jallavan.QaCheckout.QaStore.Require(menu.FromDate.DisplayDateEnd == today && menu.ToDate.DisplayDateEnd == today,
                "OVERVIEW_CALENDARS_BLOCK_FUTURE_DATES");
            // An end date before today's start date must pull the start to the same day.
            menu.ToDate.SelectedDate = today.AddDays(-2);
            Jallavan.QaCheckout.QaStore.Require(menu.FromDate.SelectedDate == today.AddDays(-2), "EARLIER_END_DATE_MOVES_START_TO_SAME_DATE");
            menu.FromDate.SelectedDate = today.AddDays(-1);
            Jallavan.QaCheckout.QaStore.Require(menu.ToDate.SelectedDate == today.AddDays(-1), "LATER_START_DATE_MOVES_END_TO_SAME_DATE");
            menu.FromDate.SelectedDate = today.AddDays(-10);
            menu.ToDate.SelectedDate = today.AddDays(-4);
            menu.RefreshOverviewDatesButton.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
            Jallavan.QaCheckout.QaStore.Require(menu.FromDate.SelectedDate == today && menu.ToDate.SelectedDate == today,
                "REFRESH_DATE_ICON_RESETS_BOTH_DATES_TO_TODAY");
            // Days -3 to -1 hold sales 2, 3 and 4: 3 transactions, 2+3+4 = 9 items and 200+300+400
            // = 900 revenue, which also proves the end day is included.
            menu.FromDate.SelectedDate = today.AddDays(-3);
            menu.ToDate.SelectedDate = today.AddDays(-1);
            Jallavan.QaCheckout.QaStore.Require(menu.TransactionsText.Text == "3" && menu.ItemsText.Text == "9" && menu.RevenueText.Text == $"{900:N0} Ft",
                "OVERVIEW_DATE_RANGE_SUMS_ALL_DAYS_INCLUDING_END_DAY_WITHOUT_TRAILING_ZEROES");

            // A negative price is valid and must be saved once without changing amount or stock.
            await EditQuickNumber("Price", "-150");
            menu.ProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            menu.ProductsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            Jallavan.QaCheckout.QaStore.Require(product.Price == -150 && writes.Count == 1 && product.Amount == 1 && product.Stock == 7,
                "QUICK_NEGATIVE_PRICE_SAVE_ONCE_PRESERVES_OTHER_FIELDS");

            // Zero amount must fail the cell commit and write nothing; the edit is then cancelled
            // to leave edit mode.
            await EditQuickNumber("Amount", "0");
            Jallavan.QaCheckout.QaStore.Require(!menu.ProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true) && product.Amount == 1 && writes.Count == 1,
                "QUICK_ZERO_AMOUNT_REJECTED_WITHOUT_SAVE");
            menu.ProductsGrid.CancelEdit(DataGridEditingUnit.Cell);
            menu.ProductsGrid.CancelEdit(DataGridEditingUnit.Row);

            // The comma form must be read as 2.5, giving a second write.
            await EditQuickNumber("Amount", "2,5");
            menu.ProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
            menu.ProductsGrid.CommitEdit(DataGridEditingUnit.Row, true);
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            Jallavan.QaCheckout.QaStore.Require(product.Amount == 2.5m && writes.SequenceEqual(new[] { "Price", "Amount" }) && product.Price == -150 && product.Stock == 7,
                "QUICK_DECIMAL_AMOUNT_SAVE_ONCE_PRESERVES_PRICE_AND_STOCK");

            // A cancelled edit must neither change the product nor call the save callback.
            await EditQuickNumber("Price", "999");
            menu.ProductsGrid.CancelEdit(DataGridEditingUnit.Cell);
            menu.ProductsGrid.CancelEdit(DataGridEditingUnit.Row);
            await System.Windows.Threading.Dispatcher.Yield(DispatcherPriority.ApplicationIdle);
            Jallavan.QaCheckout.QaStore.Require(product.Price == -150 && writes.Count == 2, "CANCEL_QUICK_PRICE_DOES_NOT_MUTATE_OR_SAVE");
        }
        finally { host.Close(); }
    }

    /// <summary>
    /// Creates the trial notice and invoice table once, hidden, inside the overview layout;
    /// SetTrialOverviewPanels toggles them later.
    /// </summary>
    private void InitializeInvoiceOverview()
    {
        TrialInvoiceOverview.Content = UiLanguage.Choose("Teszt számlák", "Hóa đơn thử");
        trialOverviewNotice.Text = UiLanguage.Choose("TESZT SZÁMLÁK · A narancssárga összeg a kiválasztott napon kiállított számlák tartozása. Banki fizetés megerősítésekor ez az eredeti számlanap kártyaösszegébe kerül.\n\nA teszt összegek nem módosítják a valós eladásokat. A termék- és dolgozói statisztikák ebben a nézetben nem elérhetők.",
            "HÓA ĐƠN THỬ · Số màu cam là khoản còn nợ của các hóa đơn tạo trong ngày đã chọn. Khi xác nhận ngân hàng đã nhận tiền, khoản đó chuyển sang tiền thẻ của ngày tạo hóa đơn.\n\nSố liệu thử không ghi vào giao dịch bán thật. Phần xem thử chỉ tổng hợp thanh toán, chưa có thống kê mặt hàng và nhân viên.");
        Grid.SetRow(trialOverviewNotice, 2);
        OverviewLeft.Children.Add(trialOverviewNotice);
        trialOverviewNotice.Visibility = Visibility.Collapsed;
        trialOverviewInvoices.Style = (Style)FindResource("OverviewTable");
        trialOverviewInvoices.CanUserResizeColumns = false;
        ScrollViewer.SetVerticalScrollBarVisibility(trialOverviewInvoices, ScrollBarVisibility.Auto);
        // Column widths are recomputed whenever the table is resized.
        trialOverviewInvoices.SizeChanged += (_, _) => FitTrialInvoiceColumns();
        foreach (var (binding, hu, vi, width) in new[]
        {
            ("Number", "Számla", "Hóa đơn", 145.0), ("Issued", "Kiállítás", "Ngày tạo", 100.0),
            ("Paid", "Fizetve", "Đã trả", 95.0), ("Debt", "Tartozás", "Còn nợ", 95.0)
        })
            trialOverviewInvoices.Columns.Add(new DataGridTextColumn
            {
                Header = UiLanguage.Choose(hu, vi),
                Binding = new System.Windows.Data.Binding(binding),
                Width = binding == "Number" ? new DataGridLength(1, DataGridLengthUnitType.Star) : new DataGridLength(width),
                HeaderStyle = (Style)FindResource("OverviewHeader"),
                ElementStyle = (Style)FindResource("OverviewNumber"),
                CellStyle = (Style)FindResource("OverviewCell")
            });
        trialOverviewList = new Border { Style = (Style)FindResource("OverviewPanel"), Child = trialOverviewInvoices, Visibility = Visibility.Collapsed };
        Grid.SetColumn(trialOverviewList, 2);
        OverviewColumns.Children.Add(trialOverviewList);
    }

    /// <summary>
    /// Gives the number column everything beyond 312 pixels, at least 100, and fixed widths to the
    /// others. Example: width 600 gives 288, 100, 95 and 95. Skipped below 300 pixels or when the
    /// columns are not the expected four.
    /// </summary>
    private void FitTrialInvoiceColumns()
    {
        if (trialOverviewInvoices.Columns.Count != 4 || trialOverviewInvoices.ActualWidth < 300) return;
        var widths = new[]
        {
            Math.Max(100, trialOverviewInvoices.ActualWidth - 312),
            100.0,
            95.0,
            95.0
        };
        for (int i = 0; i < 4; i++) trialOverviewInvoices.Columns[i].Width = new DataGridLength(widths[i]);
    }

    /// <summary>
    /// Loader for authoritative invoice totals over a date range, set by ConfigureInvoiceOverview.
    /// </summary>
    private Func<Jallavan.Application.InvoiceOverviewQuery, Task<Jallavan.Application.InvoicePaymentOverview>>? loadInvoiceOverview;
    /// <summary>
    /// Latest invoice configuration, documents and receivables, used for local total calculation
    /// and the trial table.
    /// </summary>
    private Jallavan.Application.InvoiceTestLocalResult? invoiceOverviewState;
    /// <summary>
    /// Last totals returned by the loader; used only while HasCanonicalInvoiceTotals confirms they
    /// match the current mode and range.
    /// </summary>
    private Jallavan.Application.InvoicePaymentOverview? canonicalInvoiceTotals;
    /// <summary>
    /// Incremented per totals request; a response is applied only if no newer request has started.
    /// </summary>
    private int invoiceOverviewGeneration;

    /// <summary>
    /// async void: stores the loader, then fetches the initial invoice list; any failure leaves the
    /// overview on plain sales.
    /// </summary>
    internal async void ConfigureInvoiceOverview(Jallavan.M2.CentralQaCatalogue central, Jallavan.M2.CentralQaCatalogue.Scope scope)
    {
        loadInvoiceOverview = query => central.InvoiceOverviewAsync(scope, query);
        try { ApplyInvoiceOverview(await central.InvoiceTestsAsync(scope, "LIST")); } catch { }
    }

    internal void ApplyInvoiceOverview(Jallavan.Application.InvoiceTestLocalResult state)
    {
        // Stored before rendering, because RenderOverview reads this state.
        invoiceOverviewState = state;
        bool trial = state.Config is { Enabled: true, Mode: "TEST_ONLY" };
        TrialInvoiceOverview.Visibility = trial ? Visibility.Visible : Visibility.Collapsed;
        // Outside test-only mode the trial toggle is hidden and forced off, so the trial view
        // cannot remain active.
        if (!trial) TrialInvoiceOverview.IsChecked = false;
        RenderOverview(overviewBaseRows, overviewBaseShared);
        _ = ReloadInvoiceOverviewTotals();
    }

    private void TrialInvoiceOverview_Changed(object sender, RoutedEventArgs e)
    {
        // Guards against the toggle event firing before the named elements exist.
        if (RevenueText is null) return;
        RenderOverview(overviewBaseRows, overviewBaseShared);
        _ = ReloadInvoiceOverviewTotals();
    }

    private void SetTrialOverviewPanels(bool trial)
    {
        // In trial mode the charts and ranking are replaced by the notice and invoice table.
        Charts.Visibility = OverviewRanking.Visibility = trial ? Visibility.Collapsed : Visibility.Visible;
        trialOverviewNotice.Visibility = trial ? Visibility.Visible : Visibility.Collapsed;
        if (trialOverviewList is not null) trialOverviewList.Visibility = trial ? Visibility.Visible : Visibility.Collapsed;
        // Column fitting is deferred until layout, since the table had no width while collapsed.
        if (trial) Dispatcher.BeginInvoke(FitTrialInvoiceColumns, System.Windows.Threading.DispatcherPriority.ContextIdle);
        // The debt badge is hidden here and shown again by ShowInvoiceDebt or the error paths when
        // needed.
        CardDebtText.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Returns the start date and the day after the end date. Example: a selection of the 10th to
    /// the 12th gives the 10th and the 13th.
    /// </summary>
    private (DateTime From, DateTime Exclusive) InvoiceOverviewRange()
    {
        DateTime from = (FromDate.SelectedDate ?? DateTime.Today).Date;
        return (from, (ToDate.SelectedDate ?? DateTime.Today).Date.AddDays(1));
    }

    /// <summary>
    /// Canonical totals apply only if their mode matches the current config and their From and
    /// Through match the selected range; otherwise local calculation is used.
    /// </summary>
    private bool HasCanonicalInvoiceTotals()
    {
        (DateTime from, DateTime exclusive) = InvoiceOverviewRange();
        return canonicalInvoiceTotals is { } totals && totals.Mode == invoiceOverviewState?.Config.Mode &&
            totals.From == DateOnly.FromDateTime(from) && totals.Through == DateOnly.FromDateTime(exclusive.AddDays(-1));
    }

    /// <summary>
    /// Requests canonical totals only when a loader exists, invoices are enabled, and the mode is
    /// LIVE or the trial toggle is on.
    /// </summary>
    private async Task ReloadInvoiceOverviewTotals()
    {
        if (loadInvoiceOverview == null || invoiceOverviewState?.Config.Enabled != true ||
            (invoiceOverviewState.Config.Mode != "LIVE" && TrialInvoiceOverview.IsChecked != true)) return;
        (DateTime from, DateTime exclusive) = InvoiceOverviewRange();
        int generation = ++invoiceOverviewGeneration;
        try
        {
            var totals = await loadInvoiceOverview(new(DateOnly.FromDateTime(from), DateOnly.FromDateTime(exclusive.AddDays(-1))));
            // Drops the response if the range or state changed while it was loading.
            if (generation != invoiceOverviewGeneration) return;
            canonicalInvoiceTotals = totals;
            RenderOverview(overviewBaseRows, overviewBaseShared);
        }
        catch
        {
            // A failed load keeps the displayed figures and only explains the failure in the badge
            // tooltip.
            if (generation == invoiceOverviewGeneration)
                CardDebtText.ToolTip = UiLanguage.Choose("A tartozás frissítése nem sikerült. Ellenőrizze a kapcsolatot.", "Chưa cập nhật được công nợ. Kiểm tra kết nối.");
        }
    }

    private void ShowInvoiceDebt(decimal amount)
    {
        // The badge shows only for a positive debt.
        CardDebtText.Text = UiLanguage.Choose("Tartozás: ", "Nợ: ") + amount.ToString("N0") + " Ft";
        CardDebtText.Visibility = amount > 0 ? Visibility.Visible : Visibility.Collapsed;
        CardDebtText.ToolTip = UiLanguage.Choose("A kijelölt számlanapok még ki nem fizetett banki átutalásai.", "Chuyển khoản còn nợ của các ngày tạo hóa đơn đang chọn.");
    }

    /// <summary>
    /// Returns true when the trial view handled the render, so RenderOverview skips ordinary sales
    /// figures.
    /// </summary>
    private bool RenderTrialInvoiceOverview()
    {
        if (TrialInvoiceOverview.IsChecked != true || invoiceOverviewState?.Config is not { Enabled: true, Mode: "TEST_ONLY" }) return false;
        SetTrialOverviewPanels(true);
        var (from, to) = InvoiceOverviewRange();
        try
        {
            // Uses canonical totals when they match the range, otherwise calculates from local
            // documents and receivables.
            var totals = HasCanonicalInvoiceTotals() ? new Jallavan.Application.InvoiceOverviewTotals(
                canonicalInvoiceTotals!.Cash, canonicalInvoiceTotals.Card, canonicalInvoiceTotals.Debt, canonicalInvoiceTotals.Invoices)
                : Jallavan.Application.InvoiceOverviewRules.Calculate(invoiceOverviewState.Documents, invoiceOverviewState.Receivables, from, to);
            RevenueText.Text = totals.Revenue.ToString("N0") + " Ft";
            CashText.Text = totals.Cash.ToString("N0") + " Ft";
            CardText.Text = totals.Card.ToString("N0") + " Ft";
            ShowInvoiceDebt(totals.Debt);
            TransactionsText.Text = totals.Invoices.ToString();
            // Basket, item and discount figures have no invoice equivalent and show a dash.
            AverageBasketText.Text = ItemsText.Text = OverviewDiscountText.Text = "—";
            trialOverviewInvoices.ItemsSource = invoiceOverviewState.Documents
                // A repeated same-snapshot transfer request has the same operation id.
                .GroupBy(x => x.OperationId).Select(g => g.First())
                .Where(x => x.InvoiceNumber is not null && x.State is "READY" or "CANCELLING" or "CANCEL_UNKNOWN" && Jallavan.Application.InvoiceOverviewRules.IssueDay(x.CreatedAtUtc) >= from && Jallavan.Application.InvoiceOverviewRules.IssueDay(x.CreatedAtUtc) < to)
                .OrderByDescending(x => x.CreatedAtUtc)
                .Select(x =>
                {
                    // Each row reruns the calculation on its own document, so paid and debt per
                    // invoice use the same rules as the totals.
                    var row = Jallavan.Application.InvoiceOverviewRules.Calculate([x], invoiceOverviewState.Receivables, from, to);
                    return new TrialOverviewRow(
                        x.InvoiceNumber!,
                        Jallavan.Application.InvoiceOverviewRules.IssueDay(x.CreatedAtUtc).ToString("dd/MM/yyyy"),
                        (row.Cash + row.Card).ToString("N0"),
                        row.Debt.ToString("N0"));
                }).ToArray();
        }
        catch
        {
            // InvoiceOverviewRules.Calculate can throw on inconsistent data; the view then shows
            // dashes and a check-data badge instead of partial figures.
            RevenueText.Text = CashText.Text = CardText.Text = "—";
            CardDebtText.Text = UiLanguage.Choose("Ellenőrzés szükséges", "Cần kiểm tra dữ liệu");
            CardDebtText.Visibility = Visibility.Visible;
            trialOverviewInvoices.ItemsSource = null;
        }
        return true;
    }

    /// <summary>
    /// Runs after the ordinary figures are rendered and overwrites revenue and card with
    /// invoice-aware values; cash text is never changed here.
    /// </summary>
    private void ApplyLiveTransferOverview()
    {
        if (invoiceOverviewState?.Config is not { Enabled: true, Mode: "LIVE" }) return;
        var (from, to) = InvoiceOverviewRange();
        try
        {
            // While canonical totals for this range are still loading, dashes and a loading badge
            // are shown instead of local guesses.
            if (loadInvoiceOverview != null && !HasCanonicalInvoiceTotals())
            {
                RevenueText.Text = CardText.Text = "—";
                CardDebtText.Text = UiLanguage.Choose("Tartozás betöltése…", "Đang tải công nợ…");
                CardDebtText.Visibility = Visibility.Visible;
                return;
            }
            // The canonical branch passes zero cash, so only card, debt and invoice count are
            // taken from the server totals.
            var invoice = HasCanonicalInvoiceTotals() ? new Jallavan.Application.InvoiceOverviewTotals(0, canonicalInvoiceTotals!.Card, canonicalInvoiceTotals.Debt, canonicalInvoiceTotals.Invoices) :
                Jallavan.Application.InvoiceOverviewRules.Calculate(
                    invoiceOverviewState.Documents.Where(x => x.Payment == "TRANSFER"), invoiceOverviewState.Receivables, from, to);
            // Replace the existing POS bank total and add the confirmed invoice payment once; cash is unchanged.
            var localSales = overviewBaseRows.Where(x => !string.Equals(x.PaymentMethod, "TRANSFER", StringComparison.Ordinal) &&
                !string.Equals(x.PaymentMethod, "Átutalás", StringComparison.Ordinal)).ToArray();
            // Transfer sales are excluded under both payment-method strings, so only the invoice
            // card amount stands for transfers. Example: cash 100, card 200, a paid transfer of
            // 5880 gives revenue 6180 and card 6080.
            RevenueText.Text = (localSales.Sum(x => x.Total) + invoice.Card).ToString("N0") + " Ft";
            CardText.Text = (localSales.Where(x => x.PaymentMethod == "Bankkártya").Sum(x => x.Total) + invoice.Card).ToString("N0") + " Ft";
            ShowInvoiceDebt(invoice.Debt);
        }
        catch
        {
            RevenueText.Text = CardText.Text = "—";
            CardDebtText.Text = UiLanguage.Choose("Ellenőrzés szükséges", "Cần kiểm tra dữ liệu");
            CardDebtText.Visibility = Visibility.Visible;
        }
    }

    /// <summary>
    /// Builds a ready synthetic invoice document with the given payment method, total and issue
    /// time and a random operation id.
    /// </summary>
    private static Jallavan.Application.InvoiceTestDocument OverviewFixture(string payment, decimal total, DateTimeOffset issued) =>
        new(Guid.NewGuid(), new(Guid.NewGuid(), 0, "SYNTHETIC BUYER", false, "1031", "Budapest", "Test", "1", "", "", "", ""), "TRIAL_CART", payment,
            "READY", total, "TEST-" + Guid.NewGuid().ToString("N")[..6], null, issued, null, 1, null, 0);
    /// <summary>
    /// Builds a receivable for a document, either fully outstanding or fully paid with an attached
    /// bank receipt.
    /// </summary>
    private static Jallavan.Application.InvoiceReceivable OverviewDebt(Jallavan.Application.InvoiceTestDocument doc, bool paid = false) =>
        new(doc.OperationId, doc.Customer.Id, doc.Customer.Name, doc.InvoiceNumber!, doc.CreatedAtUtc, null, doc.Total, paid ? 0 : doc.Total,
        "READY",
        paid ? new(new(Guid.NewGuid(), doc.OperationId, doc.Total, new(2026, 11, 20), "SYNTHETIC"), Guid.NewGuid(), new DateTimeOffset(2026, 11, 20, 12, 0, 0, TimeSpan.Zero)) : null);

    // Release-time proof uses production overview methods, not a simulated UI approximation.
    internal void InvoiceOverviewProof(Action<string, bool> check)
    {
        // Checks InvoiceOverviewRules against fixed figures and then drives the real overview
        // controls through trial and live states, restoring the display at the end.
        var day = new DateTime(2026, 11, 17);
        var issued = new DateTimeOffset(2026, 11, 17, 10, 0, 0, TimeSpan.Zero);
        var transfer = OverviewFixture("TRANSFER", 5880, issued);
        // True when the calculation refuses the receivable with InvalidOperationException.
        bool Reject(Jallavan.Application.InvoiceReceivable row)
        {
            try { Jallavan.Application.InvoiceOverviewRules.Calculate([transfer], [row], day, day.AddDays(1)); return false; }
            catch (InvalidOperationException) { return true; }
        }
        var cash = OverviewFixture("CASH", 445, issued);
        var card = OverviewFixture("CARD", 1640, issued);
        var unpaid = OverviewDebt(transfer, false);
        var paid = OverviewDebt(transfer, true);
        // Cash 445 and card 1640 count as revenue (2085), while the unpaid transfer of 5880
        // appears only as debt.
        var debt = Jallavan.Application.InvoiceOverviewRules.Calculate([cash, card, transfer], [unpaid], day, day.AddDays(1));
        check("invoice overview excludes unpaid transfer from revenue and card while showing debt",
            debt == new Jallavan.Application.InvoiceOverviewTotals(445, 1640, 5880, 3) && debt.Revenue == 2085);
        // Once paid, the 5880 joins card on the issue day: card 1640+5880 = 7520, revenue 445+7520
        // = 7965.
        var paidTotals = Jallavan.Application.InvoiceOverviewRules.Calculate([cash, card, transfer], [paid], day, day.AddDays(1));
        check("later bank confirmation moves debt to card on original issue date without changing cash",
            paidTotals == new Jallavan.Application.InvoiceOverviewTotals(445, 7520, 0, 3) && paidTotals.Revenue == 7965);
        check("bank receipt day does not gain another invoice revenue or card amount",
            Jallavan.Application.InvoiceOverviewRules.Calculate([cash, card, transfer], [paid], day.AddDays(3), day.AddDays(4)) ==
                new Jallavan.Application.InvoiceOverviewTotals(0, 0, 0, 0));
        // Duplicate documents and receipts with the same operation id must not be counted twice.
        check("repeat identical invoice and payment snapshots never duplicate card totals",
            Jallavan.Application.InvoiceOverviewRules.Calculate([cash, card, transfer, transfer], [paid, paid], day, day.AddDays(1)) == paidTotals);
        check("confirmed cancellation removes debt and paid transfer from reporting",
            Jallavan.Application.InvoiceOverviewRules.Calculate([transfer with { State = "CANCELLED" }], [paid], day, day.AddDays(1)) ==
                new Jallavan.Application.InvoiceOverviewTotals(0, 0, 0, 0));
        check("uncertain cancellation retains original debt until confirmed",
            Jallavan.Application.InvoiceOverviewRules.Calculate([transfer with { State = "CANCEL_UNKNOWN" }], [unpaid], day, day.AddDays(1)).Debt == 5880);
        check("unknown issue cannot enter debt or revenue",
            Jallavan.Application.InvoiceOverviewRules.Calculate([transfer with { State = "UNKNOWN" }], [], day, day.AddDays(1)).Invoices == 0);
        check("missing bank confirmation remains outstanding",
            Jallavan.Application.InvoiceOverviewRules.Calculate([transfer], [], day, day.AddDays(1)).Debt == 5880);
        check("Budapest winter midnight assigns invoice to next local date", Jallavan.Application.InvoiceOverviewRules.IssueDay(new DateTimeOffset(2026, 11, 16, 23, 0, 0, TimeSpan.Zero)) == day);
        check("Budapest summer midnight assigns invoice to next local date", Jallavan.Application.InvoiceOverviewRules.IssueDay(new DateTimeOffset(2026, 7, 16, 22, 0, 0, TimeSpan.Zero)) == new DateTime(2026, 7, 17));
        check("selected range excludes next local midnight", Jallavan.Application.InvoiceOverviewRules.Calculate([transfer with { CreatedAtUtc = new DateTimeOffset(2026, 11, 17, 23, 0, 0, TimeSpan.Zero) }], [], day, day.AddDays(1)).Invoices == 0);
        check("zero remaining without bank receipt cannot fabricate paid card amount", Reject(unpaid with { Remaining = 0 }));
        check("mismatched invoice payment amount cannot enter card amount", Reject(paid with { Payment = paid.Payment! with { Request = paid.Payment.Request with { Amount = 1 } } }));
        var second = transfer with { OperationId = Guid.NewGuid(), InvoiceNumber = "TEST-SECOND" };
        check("paying one invoice preserves orange debt for other invoices", Jallavan.Application.InvoiceOverviewRules.Calculate(
            [transfer, second], [paid, OverviewDebt(second)], day, day.AddDays(1)) == new Jallavan.Application.InvoiceOverviewTotals(0, 5880, 5880, 2));

        // Explicit synthetic trial data has its own component: table + income shown as debt. It must
        // not change the ordinary POS statistics while the toggle is off.
        string cardText = CardText.Text, cashText = CashText.Text, revenueText = RevenueText.Text;
        // Test-only state arrives with the toggle off, so ordinary figures must stay unchanged.
        ApplyInvoiceOverview(new(new(true, "TEST_ONLY", false), [cash, card, transfer], [], null, null, null, null, false) { Receivables = [unpaid] });
        check("trial invoice snapshots do not change ordinary overview totals by default",
            CardText.Text == cardText && CashText.Text == cashText && RevenueText.Text == revenueText &&
            CardDebtText.Visibility == Visibility.Collapsed);
        FromDate.SelectedDate = ToDate.SelectedDate = day;
        // Checking the toggle raises the changed handler, which renders the trial view for the
        // selected day.
        TrialInvoiceOverview.IsChecked = true;
        check("explicit trial overview shows orange debt beside card", CardText.Text == "1,640 Ft" || CardText.Text == 1640.ToString("N0") + " Ft");
        check("trial debt badge is visible with unpaid amount", CardDebtText.Visibility == Visibility.Visible && CardDebtText.Text.Contains(5880.ToString("N0")));
        ApplyInvoiceOverview(new(new(true, "TEST_ONLY", false), [cash, card, transfer], [], null, null, null, null, false) { Receivables = [paid] });
        check("payment snapshot immediately clears orange badge and updates same day card", CardDebtText.Visibility == Visibility.Collapsed && CardText.Text == 7520.ToString("N0") + " Ft" && CashText.Text == 445.ToString("N0") + " Ft");
        TrialInvoiceOverview.IsChecked = false;
        check("leaving trial overview restores actual sales totals", CardText.Text == cardText && CashText.Text == cashText && RevenueText.Text == revenueText);

        // In LIVE mode the trial toggle is hidden and transfer sales are replaced by invoice
        // figures.
        ApplyInvoiceOverview(new(new(true, "LIVE"), [transfer], [], null, null, null, null, false) { Receivables = [unpaid] });
        var live = new List<SaleRecord>
        {
            new() { Id = "cash", CreatedAt = day, PaymentMethod = "Készpénz", Total = 100 },
            new() { Id = "card", CreatedAt = day, PaymentMethod = "Bankkártya", Total = 200 },
            new() { Id = "bank", CreatedAt = day, PaymentMethod = "Átutalás", Total = 5880 }
        };
        // The 5880 transfer sale is excluded while unpaid, leaving revenue 300, card 200 and cash
        // 100 with the debt badge visible.
        RenderOverview(live, false);
        check("live reporting excludes outstanding transfer from cash card and revenue",
            RevenueText.Text == 300.ToString("N0") + " Ft" && CardText.Text == 200.ToString("N0") + " Ft" && CashText.Text == 100.ToString("N0") + " Ft" && CardDebtText.Visibility == Visibility.Visible &&
            TrialInvoiceOverview.Visibility == Visibility.Collapsed);
        ApplyInvoiceOverview(new(new(true, "LIVE"), [transfer], [], null, null, null, null, false) { Receivables = [paid] });
        check("live paid transfer joins card once without double counting linked sale",
            RevenueText.Text == 6180.ToString("N0") + " Ft" && CardText.Text == 6080.ToString("N0") + " Ft" &&
            CashText.Text == 100.ToString("N0") + " Ft" && CardDebtText.Visibility == Visibility.Collapsed);

        // Clears proof state and re-renders today's real overview.
        overviewBaseRows = [];
        FromDate.SelectedDate = ToDate.SelectedDate = DateTime.Today;
        invoiceOverviewState = null;
        TrialInvoiceOverview.Visibility = Visibility.Collapsed;
        Refresh();
    }

    /// <summary>
    /// Sets up a trial overview for today with one unpaid transfer, for checking the layout.
    /// </summary>
    internal void InvoiceOverviewLayoutProof()
    {
        OverviewTab.IsSelected = true;
        FromDate.SelectedDate = ToDate.SelectedDate = DateTime.Today;
        var now = DateTimeOffset.UtcNow;
        layoutTransfer = OverviewFixture("TRANSFER", 5880, now);
        ApplyInvoiceOverview(new(new(true, "TEST_ONLY", false), [OverviewFixture("CASH", 445, now), OverviewFixture("CARD", 1640, now), layoutTransfer], [], null, null, null, null, false) { Receivables = [OverviewDebt(layoutTransfer)] });
        TrialInvoiceOverview.IsChecked = true;
    }

    /// <summary>
    /// Replaces the layout transfer's receivable with a paid one dated today, so the paid layout
    /// can be checked.
    /// </summary>
    internal void InvoiceOverviewPaidLayoutProof()
    {
        if (layoutTransfer is null || invoiceOverviewState is null) return;
        var receipt = new Jallavan.Application.InvoicePaymentReceipt(
            new(Guid.NewGuid(), layoutTransfer.OperationId, layoutTransfer.Total, DateOnly.FromDateTime(DateTime.Today), "SYNTHETIC"),
            Guid.NewGuid(), DateTimeOffset.UtcNow);
        ApplyInvoiceOverview(invoiceOverviewState with { Receivables = [OverviewDebt(layoutTransfer) with { Remaining = 0, Payment = receipt }] });
    }

    /// <summary>
    /// Restyles the scroll bar from the template once it exists.
    /// </summary>
    private void OverviewScroller_Loaded(object sender, RoutedEventArgs e)
    {
        // Match the payment grid's thin vertical-only scroller.
        OverviewScroller.ApplyTemplate();
        if (OverviewScroller.Template.FindName("PART_VerticalScrollBar", OverviewScroller) is ScrollBar bar)
        {
            bar.Style = (Style)FindResource("OverviewScrollBar");
            bar.Width = 8;
        }
    }

    /// <summary>
    /// Groups sale lines by EAN and name together, so one EAN under two names gives two rows. Keeps
    /// the 50 highest quantities, ranked from 1.
    /// </summary>
    private void SetOverviewTopProducts(List<SaleRecord> rows)
    {
        overviewTopProducts = rows.SelectMany(x => x.Lines)
            .GroupBy(x => new { x.Ean, x.Name }).Select(g => new
            {
                g.Key.Name, g.Key.Ean, Quantity = g.Sum(x => x.EffectiveQuantity),
                Revenue = g.Sum(x => x.Total)
            }).OrderByDescending(x => x.Quantity).Take(50)
            .Select((x, i) => new OverviewTopProduct(i + 1, x.Name, x.Ean, x.Quantity, x.Revenue)).ToList();
        TopProductsGrid.Columns[1].Header = UiLanguage.Choose("Termék / EAN", "Mặt hàng / Mã vạch");
        TopProductsGrid.Columns[2].Header = UiLanguage.Choose("Db", "SL");
        TopProductsGrid.Columns[3].Header = UiLanguage.Choose("Bevétel (Ft)", "Doanh thu (Ft)");
        foreach (var column in TopProductsGrid.Columns)
        {
            column.HeaderStyle = (Style)FindResource("OverviewHeader");
            column.CellStyle = (Style)FindResource("OverviewCell");
        }
        // Scroll bars inside the grid use the same style as the overview scroller.
        TopProductsGrid.Resources[typeof(ScrollBar)] = (Style)FindResource("OverviewScrollBar");
        ShowOverviewTopPage();
    }

    private void TopProducts_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Measure after the fixed-height dashboard has been arranged; no overflow means no scroll bar.
        if (TopProductsGrid.ActualHeight <= TopProductsGrid.ColumnHeaderHeight) return;
        // Fits as many whole rows as the height allows, between 1 and 50. Example: height 400,
        // header 30, row 34 gives floor(368 / 34) = 10.
        int rows = Math.Clamp((int)Math.Floor((TopProductsGrid.ActualHeight - TopProductsGrid.ColumnHeaderHeight - 2) / TopProductsGrid.RowHeight), 1, 50);
        if (rows == overviewTopPageSize) return;
        // Keeps the first item of the current page visible: first item 24 with a new size of 10
        // gives page 2, showing items 21 to 30.
        int first = overviewTopPage * overviewTopPageSize;
        overviewTopPageSize = rows;
        overviewTopPage = first / rows;
        ShowOverviewTopPage();
    }

    private void ShowOverviewTopPage()
    {
        // Ceiling division with at least one page. Example: 50 products, 12 per page gives 5
        // pages; the last shows 49–50 / 50. An empty list shows 0–0 / 0 on page 1 / 1.
        int pages = Math.Max(1, (overviewTopProducts.Count + overviewTopPageSize - 1) / overviewTopPageSize);
        // Also corrects indexes moved out of range by the previous and next buttons or by a
        // shrinking list.
        overviewTopPage = Math.Clamp(overviewTopPage, 0, pages - 1);
        int first = overviewTopPage * overviewTopPageSize;
        TopProductsGrid.ItemsSource = overviewTopProducts.Skip(first).Take(overviewTopPageSize).ToList();
        int start = overviewTopProducts.Count == 0 ? 0 : first + 1;
        int end = Math.Min(first + overviewTopPageSize, overviewTopProducts.Count);
        TopProductsRangeText.Text = $"{start}–{end} / {overviewTopProducts.Count} {UiLanguage.Choose("termék", "mặt hàng")}";
        TopProductsPageText.Text = $"{overviewTopPage + 1} / {pages}";
        TopProductsPrevious.IsEnabled = overviewTopPage > 0;
        TopProductsNext.IsEnabled = overviewTopPage + 1 < pages;
    }

    /// <summary>
    /// The buttons step the page and ShowOverviewTopPage clamps it, so extra clicks cannot go out
    /// of range.
    /// </summary>
    private void TopProductsPrevious_Click(object sender, RoutedEventArgs e) { overviewTopPage--; ShowOverviewTopPage(); }
    private void TopProductsNext_Click(object sender, RoutedEventArgs e) { overviewTopPage++; ShowOverviewTopPage(); }
    #endregion

    #region Product-list header
    /// <summary>
    /// Drop-down of periods for the sold-quantity column; its items' tags are the period codes
    /// passed to the loader.
    /// </summary>
    private readonly ContextMenu soldPeriods = new();
    /// <summary>
    /// Current period code; the column defaults to today.
    /// </summary>
    private string soldPeriod = "TODAY";
    private FrameworkElement soldHeader = null!;
    /// <summary>
    /// Loader returning sold quantities per product for a period; when null, the list does not use
    /// sold ordering.
    /// </summary>
    private Func<string, Task<(DateTimeOffset Generated, Dictionary<Product, decimal> Result)>>? loadProductSales;
    /// <summary>
    /// Incremented per load, so only the newest period's result is applied; zero means nothing has
    /// been requested yet.
    /// </summary>
    private int soldGeneration;
    /// <summary>
    /// Set when sold quantities arrived during a row edit; the list is re-sorted after the edit
    /// ends.
    /// </summary>
    private bool soldOrderPending;
    private DataGridTextColumn soldColumn = null!;
    /// <summary>
    /// Builds the sold-quantity column with a period drop-down in its header and inserts it right
    /// after the stock column.
    /// </summary>
    private void InitializeProductSales()
    {
        var header = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
        soldHeader = header;
        header.Children.Add(new TextBlock { Text = UiLanguage.Choose("ELADOTT DB", "ĐÃ BÁN"), VerticalAlignment = VerticalAlignment.Center });
        var arrow = new Button { Content = "▾", Width = 24, Height = 28, Padding = new(2, 0, 2, 0), Margin = new(3, 0, 0, 0), Background = Brushes.Transparent, BorderThickness = new(0), ContextMenu = soldPeriods };
        System.Windows.Automation.AutomationProperties.SetName(arrow, UiLanguage.Choose("Eladott mennyiség időszaka", "Chọn kỳ đã bán"));
        header.Children.Add(arrow);
        foreach (var (tag, hu, vi) in new[]
        {
            ("TODAY", "Ma", "Hôm nay"), ("WEEK", "Ezen a héten", "Tuần này"),
            ("MONTH", "Ebben a hónapban", "Tháng này"), ("ALL", "Összesen", "Tổng")
        })
        {
            // Menu items are checkable, and only the item matching the current period starts
            // checked.
            var item = new MenuItem { Header = UiLanguage.Choose(hu, vi), Tag = tag, IsCheckable = true, IsChecked = tag == soldPeriod };
            item.Click += async (_, e) =>
            {
                // Marks the click handled, then records the period, keeps exactly one item
                // checked, closes the menu and reloads.
                e.Handled = true;
                soldPeriod = (string)item.Tag;
                foreach (MenuItem candidate in soldPeriods.Items) candidate.IsChecked = candidate == item;
                soldPeriods.IsOpen = false;
                UpdateSoldTooltip();
                await ReloadProductSales();
            };
            soldPeriods.Items.Add(item);
        }
        // The arrow opens the context menu below itself on a normal left click, not only on right
        // click.
        arrow.Click += (_, e) =>
        {
            e.Handled = true;
            soldPeriods.PlacementTarget = arrow;
            soldPeriods.Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom;
            soldPeriods.IsOpen = true;
        };
        soldColumn = new DataGridTextColumn
        {
            Header = header,
            HeaderStyle = (Style)Resources["ProductCenteredHeader"],
            Width = new DataGridLength(138),
            IsReadOnly = true,
            ElementStyle = (Style)Resources["ProductCenteredText"],
            Binding = new System.Windows.Data.Binding("SoldQuantity") { StringFormat = "0.######", TargetNullValue = "—", Mode = System.Windows.Data.BindingMode.OneWay }
        };
        ProductsGrid.Columns.Insert(ProductsGrid.Columns.IndexOf(StockColumn) + 1, soldColumn);
        UpdateSoldTooltip();
        // Posted at Background priority so the list is re-sorted only after the edit has finished;
        // it does nothing if a row is still being edited.
        ProductsGrid.CellEditEnding += (_, _) => Dispatcher.BeginInvoke(() =>
        {
            if (!soldOrderPending || (ProductsGrid.Items as System.ComponentModel.IEditableCollectionView)?.IsEditingItem == true) return;
            soldOrderPending = false;
            RefreshProductList();
        }, System.Windows.Threading.DispatcherPriority.Background);
        // Loads the current period the first time the products tab gets focus, if nothing has been
        // requested yet.
        ProductsTab.GotFocus += async (_, _) =>
        {
            // Historical-only installs deliberately do not lazy-load; the initial empty ranking is valid.
            if (loadProductSales != null && soldGeneration == 0) await ReloadProductSales();
        };
    }

    /// <summary>
    /// Tooltip names the chosen period and optionally a load state; Single requires soldPeriod to
    /// match exactly one menu tag.
    /// </summary>
    private void UpdateSoldTooltip(string? state = null)
    {
        if (soldHeader == null) return;
        var periodText = soldPeriods.Items.Cast<MenuItem>().Single(x => Equals(x.Tag, soldPeriod)).Header?.ToString();
        soldHeader.ToolTip = UiLanguage.Choose("Összes POS a boltban · eladás mínusz visszáru, alapegységben. Időszak: ",
            "Mọi POS trong cửa hàng · bán trừ trả hàng theo đơn vị mặt hàng. Kỳ: ") + periodText + (state == null ? "" : " · " + state);
    }

    /// <summary>
    /// Stores the loader and starts loading the current period without awaiting it.
    /// </summary>
    internal void ConfigureProductSales(Func<string, Task<(DateTimeOffset Generated, Dictionary<Product, decimal> Result)>> load)
    {
        loadProductSales = load;
        _ = ReloadProductSales();
    }

    private async Task ReloadProductSales()
    {
        if (loadProductSales == null) return;
        var generation = ++soldGeneration; var period = soldPeriod;
        // Clears all quantities first, so values from a previous period are never shown under the
        // new one.
        foreach (var product in _products) product.SoldQuantity = null;
        UpdateSoldTooltip(UiLanguage.Choose("Betöltés…", "Đang tải…"));
        try
        {
            var sales = await loadProductSales(period);
            // A newer period selection has already started; this result is discarded.
            if (generation != soldGeneration) return;
            // Products missing from the result get null rather than zero.
            foreach (var product in _products) product.SoldQuantity = sales.Result.TryGetValue(product, out var quantity) ? quantity : null;
            // WPF rejects a sort change for an uncommitted row with a non-dismissable System.Windows.Data error.
            if ((ProductsGrid.Items as System.ComponentModel.IEditableCollectionView)?.IsEditingItem == true) soldOrderPending = true; else RefreshProductList();
            UpdateSoldTooltip();
        }
        catch
        {
            // Never leave another period's quantities labelled as the current selection.
            if (generation == soldGeneration) UpdateSoldTooltip(UiLanguage.Choose("Nem elérhető · válasszon újra", "Chưa tải được · chọn lại"));
        }
    }

    /// <summary>
    /// QA check that the period drop-down survives the same focus and reset calls a scan would
    /// trigger, then selects, closes and loads each period.
    /// </summary>
    internal async Task ProductSalesDropdownProof(Action<string, bool> check)
    {
        var arrow = ((StackPanel)soldHeader).Children.OfType<Button>().Single();
        // Swaps in a recording loader and restores the original one in finally.
        var previous = loadProductSales;
        var requested = new List<string>();
        loadProductSales = period =>
        {
            requested.Add(period);
            return Task.FromResult((DateTimeOffset.UtcNow, new Dictionary<Product, decimal>()));
        };
        try
        {
            foreach (var period in new[] { "WEEK", "MONTH", "ALL", "TODAY" })
            {
                ProductSearch.Focus();
                // Real scanner focus is deferred; captured text and the pending reset must not close it.
                arrow.RaiseEvent(new MouseButtonEventArgs(Mouse.PrimaryDevice, Environment.TickCount, MouseButton.Left) { RoutedEvent = Mouse.PreviewMouseUpEvent });
                arrow.RaiseEvent(new RoutedEventArgs(ButtonBase.ClickEvent));
                ResetMenuSearch();
                QueueMenuTabFocus();
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                check("sold dropdown remains open after queued scan focus " + period, soldPeriods.IsOpen);
                var item = soldPeriods.Items.Cast<MenuItem>().Single(x => Equals(x.Tag, period));
                item.RaiseEvent(new RoutedEventArgs(MenuItem.ClickEvent));
                await Dispatcher.Yield(System.Windows.Threading.DispatcherPriority.ApplicationIdle);
                check("sold dropdown selects closes and loads chosen period " + period,
                    soldPeriods.IsOpen == false && soldPeriod == period && requested.Last() == period &&
                    item.IsChecked && soldPeriods.Items.Cast<MenuItem>().Count(x => x.IsChecked) == 1);
            }
        }
        finally { soldPeriods.IsOpen = false; loadProductSales = previous; }
    }

    /// <summary>
    /// QA check of the sold column settings and of sold-quantity ordering and filtering in
    /// ProductBrowserRules.Select.
    /// </summary>
    internal void ProductSalesProof(Action<string, bool> check)
    {
        const int two = 2, ten = 10, thirty = 30, fourty = 40;
        check("product sold column defaults to today and cannot be edited",
            soldPeriod == "TODAY" && soldColumn is { IsReadOnly: true } && soldColumn.Binding is System.Windows.Data.Binding { Mode: System.Windows.Data.BindingMode.OneWay });
        check("product sold period offers today week month all", soldPeriods.Items.Cast<MenuItem>().Select(x => x.Tag)
            .SequenceEqual(new object[] { "TODAY", "WEEK", "MONTH", "ALL" }));
        // Zero and absence are distinct; ordering follows the selected quantity, not old lifetime data.
        var alpha = new Product { Ean = "SOLD-A", Name = "Alpha", Category = "C", SoldQuantity = two };
        var beta = new Product { Ean = "SOLD-B", Name = "Beta", Category = "C", SoldQuantity = ten };
        var gamma = new Product { Ean = "SOLD-C", Name = "Gamma", Category = "D", SoldQuantity = thirty };
        check("product list uses selected period sold quantity descending",
            ProductBrowserRules.Select([alpha, beta, gamma], [], new HashSet<string>(), "", true).SequenceEqual(new[] { gamma, beta, alpha }));
        alpha.SoldQuantity = fourty;
        check("changing period quantities changes ranking without old lifetime fallback",
            ProductBrowserRules.Select([alpha, beta, gamma], [], new HashSet<string>(), "", true).SequenceEqual(new[] { alpha, gamma, beta }));
        check("sold ordering preserves group and barcode filters",
            ProductBrowserRules.Select([alpha, beta, gamma], [], new HashSet<string> { "C" }, "", true).SequenceEqual(new[] { alpha, beta }) &&
            ProductBrowserRules.Select([alpha, beta, gamma], [], new HashSet<string>(), "SOLD-B", true).SequenceEqual(new[] { beta }));
        // 400 products with quantities 0 to 399; the highest must come first, so ranking happens
        // before any display limit.
        var many = Enumerable.Range(0, 400).Select(i => new Product { Ean = "SOLD-" + i, Name = "Product " + i.ToString("D3"), SoldQuantity = i }).ToArray();
        check("period ranking happens before visible product limit",
            ProductBrowserRules.Select(many, [], new HashSet<string>(), "", true).First() == many[399]);
    }
    #endregion

    #region QA search focus compatibility
    /// <summary>
    /// Window hosting the control while loaded; its Activated event retries a pending search reset.
    /// </summary>
    private Window? _focusHost;
    /// <summary>
    /// Set when a reset was wanted but the window was inactive; cleared once the reset reaches the
    /// search box.
    /// </summary>
    private bool _searchResetPending;
    private Action<string>? _unknownMenuBarcode;
    /// <summary>
    /// Key-level capture of scanner input; TrySearchScan prefers its result to the text-level
    /// capture below.
    /// </summary>
    private readonly ScannerKeyBuffer searchScanKeys = new();
    /// <summary>
    /// Characters of the current fast typing burst, with the burst's first and last times and event
    /// count in milliseconds.
    /// </summary>
    private string searchScanText = "";
    private long searchScanLast;
    private long searchScanStart;
    private int searchScanEvents;

    /// <summary>
    /// Wires scanner capture on the search box, outside-click resets and tab-focus handling; the
    /// host window subscription lives only between Loaded and Unloaded.
    /// </summary>
    private void InitializeMenuFocus()
    {
        Focusable = true;
        ProductSearch.PreviewTextInput += (_, e) => CaptureSearchScanText(e.Text, Environment.TickCount64);
        ProductSearch.PreviewKeyDown += (_, e) =>
        {
            CaptureSearchScanKey(e.Key, Keyboard.Modifiers, Environment.TickCount64);
            // Editing and caret-movement keys mean a person is typing, so the scan buffer is
            // discarded.
            if (e.Key is Key.Back or Key.Space or Key.End or Key.Home or Key.Left or Key.Right or Key.Delete) ResetSearchScan();
        };
        ProductSearch.PreviewMouseDown += (_, _) => ResetSearchScan();
        // Registered with handledEventsToo, so clicks that controls already handled still count as
        // outside clicks.
        AddHandler(Mouse.PreviewMouseUpEvent, new MouseButtonEventHandler(MenuSearchOutsideClick), true);
        AddHandler(Selector.SelectionChangedEvent, new SelectionChangedEventHandler(MenuTabFocusChanged));
        Loaded += (_, _) =>
        {
            _focusHost = Window.GetWindow(this);
            if (_focusHost != null) _focusHost.Activated += MenuHostActivated;
            QueueMenuTabFocus();
        };
        Unloaded += (_, _) =>
        {
            if (_focusHost != null) _focusHost.Activated -= MenuHostActivated;
            _focusHost = null;
        };
    }

    // Keep POS user re-focus from cancelling product editing or the sold-period dropdown.
    private static bool SearchWithin<T>(DependencyObject? source, T target) where T : DependencyObject
    {
        while (source != null)
        {
            if (ReferenceEquals(source, target)) return true;
            source = source is Visual || source is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// True when the source is inside a text box, combo box, scroll bar or thumb, whose clicks must
    /// keep their focus.
    /// </summary>
    private static bool SearchEditingControl(DependencyObject? source)
    {
        while (source != null)
        {
            if (source is TextBoxBase or ComboBox or ScrollBar or Thumb) return true;
            source = source is Visual || source is System.Windows.Media.Media3D.Visual3D ? VisualTreeHelper.GetParent(source) : LogicalTreeHelper.GetParent(source);
        }
        return false;
    }

    /// <summary>
    /// A left click on the products tab outside the search box, the sold header, any open menu and
    /// editing controls schedules a search refresh and refocus.
    /// </summary>
    private void MenuSearchOutsideClick(object sender, MouseButtonEventArgs e)
    {
        if (soldPeriods.IsOpen || SearchWithin(e.OriginalSource as DependencyObject, soldHeader) ||
            e.ChangedButton != MouseButton.Left || !ProductsTab.IsSelected ||
            SearchWithin(e.OriginalSource as DependencyObject, ProductSearch) ||
            SearchEditingControl(e.OriginalSource as DependencyObject)) return;
        _searchResetPending = true;
        Dispatcher.BeginInvoke(ResetMenuSearch, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    /// <summary>
    /// Accepts 4 to 256 characters with at least one digit, made only of ASCII letters, digits and
    /// - . / : _. Example: "AB-1234" passes, "ABCD" fails for lacking a digit.
    /// </summary>
    private static bool LooksLikeMenuBarcode(string code) =>
        code.Length is >= 4 and <= 256 && code.Any(char.IsDigit) &&
        code.All(c => char.IsAsciiLetterOrDigit(c) || c is '-' or '.' or '/' or ':' or '_');

    internal void CaptureSearchScanKey(Key key, ModifierKeys modifiers, long now, nint? source = null)
        => searchScanKeys.Capture(key, modifiers, now, source);

    /// <summary>
    /// Only single non-whitespace characters extend a burst; anything else ends it.
    /// </summary>
    internal void CaptureSearchScanText(string text, long now)
    {
        if (text.Length != 1 || text.Any(char.IsWhiteSpace)) { ResetSearchScan(); return; }
        // A gap over 55 ms starts a new burst, so slow typing never builds up a scan.
        if (now - searchScanLast > 55) { searchScanText = ""; searchScanEvents = 0; }
        if (searchScanEvents == 0) searchScanStart = now;
        searchScanEvents++; searchScanLast = now; searchScanText += text;
        // A burst longer than 256 characters is dropped rather than treated as a barcode.
        if (searchScanText.Length > 256) ResetSearchScan();
    }

    private void ResetSearchScan()
    {
        searchScanKeys.Reset();
        searchScanText = "";
        searchScanLast = searchScanStart = 0;
        searchScanEvents = 0;
    }

    /// <summary>
    /// Decides whether the latest input was a scan. Text-level input counts as complete with at
    /// least 4 events whose span is at most 30 ms per gap. Example: 8 characters over 150 ms is
    /// complete, since 150 ≤ 30 × 7 = 210.
    /// </summary>
    internal bool TrySearchScan()
    {
        var captured = searchScanKeys.Take();
        var code = captured ?? searchScanText;
        bool captureComplete = captured != null || (searchScanEvents >= 4 && !(searchScanLast - searchScanStart > 30L * (searchScanEvents - 1)));
        // The buffers are cleared before acting, so a failed lookup cannot be reused.
        ResetSearchScan();
        // Codes under 4 characters return false without touching the search box.
        if (code.Length < 4) return false;
        var original = ProductSearch.Text;
        SetScannedProductQuery(code);
        // A code the scan callback recognises ends here with the code left in the search box.
        if (_qaScan?.Invoke(code) == true) return true;
        // Unknown codes are passed on only when the capture looked like a real scan and the code
        // looks like a barcode.
        if (captureComplete && _unknownMenuBarcode != null && LooksLikeMenuBarcode(code))
        {
            _unknownMenuBarcode(code);
            return true;
        }
        // When nothing handled the code, the previous search text is restored and the list
        // refreshed.
        ProductSearch.Text = original;
        _productSearchTimer.Stop();
        RefreshProductList();
        return false;
    }

    /// <summary>
    /// Entry for codes that arrived from outside the search box; no timing check applies.
    /// </summary>
    internal bool ScanProductCode(string code)
    {
        UpdateScannedProductQuery(code);
        if (_qaScan?.Invoke(code) == true) return true;
        if (_unknownMenuBarcode != null && LooksLikeMenuBarcode(code))
        {
            _unknownMenuBarcode(code);
            return true;
        }
        return false;
    }

    internal void UpdateScannedProductQuery(string code)
    {
        ResetSearchScan();
        SetScannedProductQuery(code);
    }

    private void SetScannedProductQuery(string code)
    {
        ProductSearch.Text = code;
        // Caret goes to the end and the debounce timer is stopped, so the list is filtered
        // immediately and only once.
        ProductSearch.CaretIndex = ProductSearch.Text.Length;
        _productSearchTimer.Stop();
        RefreshProductList();
    }

    /// <summary>
    /// Refreshes the list from the current search text and puts focus back in the search box, but
    /// not while another tab, the period menu or an inline numeric editor is active.
    /// </summary>
    internal void ResetMenuSearch()
    {
        if (!IsLoaded || !ProductsTab.IsSelected || soldPeriods.IsOpen || activeStockEditor?.IsKeyboardFocusWithin == true) return;
        _productSearchTimer.Stop();
        RefreshProductList();
        // A different component may hold Win32 focus. Stop repeating the clear and wait for an
        // explicit return to this screen rather than a non-activating WPF Activated event.
        if (Window.GetWindow(this)?.IsActive != true) return;
        // Cleared only after focus can really be set; an inactive window leaves it pending for
        // MenuHostActivated.
        _searchResetPending = false;
        ProductSearch.Focus();
    }

    private void MenuHostActivated(object? sender, EventArgs e)
    {
        if (_searchResetPending)
            Dispatcher.BeginInvoke(ResetMenuSearch, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }

    private void MenuTabFocusChanged(object sender, SelectionChangedEventArgs e)
    {
        // Reacts only to the tab control holding the overview tab, not to selection changes in
        // grids or combo boxes.
        if (e.OriginalSource is TabControl tabControl && tabControl == OverviewTab.Parent) QueueMenuTabFocus();
    }

    /// <summary>
    /// Deferred to ContextIdle so focus is set after the tab content is laid out; skipped while the
    /// period menu is open or the window is inactive.
    /// </summary>
    private void QueueMenuTabFocus()
    {
        Dispatcher.BeginInvoke(() =>
        {
            if (!IsLoaded || soldPeriods.IsOpen || Window.GetWindow(this)?.IsActive != true) return;
            // The overview takes keyboard focus on the control itself, which is why
            // InitializeMenuFocus makes it focusable.
            if (OverviewTab.IsSelected) Keyboard.Focus(this);
            else if (ProductsTab.IsSelected) ProductSearch.Focus();
        }, System.Windows.Threading.DispatcherPriority.ContextIdle);
    }
    #endregion

    public event Action? CloseRequested;
    public event Action<ProductEditorWindow>? NewEditorOpened;
    /// <summary>
    /// The customers panel can veto leaving; an open inline numeric editor is committed, or
    /// cancelled if the commit fails, before CloseRequested fires.
    /// </summary>
    private void Close()
    {
        if (CustomersHost.Content is CustomersPanel customers && !customers.CanLeave()) return;
        if (activeStockEditor != null && !ProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true)) ProductsGrid.CancelEdit(DataGridEditingUnit.Cell);
        CloseRequested?.Invoke();
    }

    public void ReturnToSales() => Close();

    /// <summary>
    /// Same as the main constructor with storage and test user left null, but records a category
    /// for the new product editor opened after loading.
    /// </summary>
    public MenuWindow(List<SaleRecord> sales, List<Product> products, string? newEan, string? newCategory, Action<Product>? productChanged = null) : this(sales, products, newEan, productChanged)
    {
        _pendingNewCategory = newCategory;
    }

    private readonly string? _pendingNewEan;
    private readonly PosUser _menuUser;
    /// <summary>
    /// True only when no storage was passed; enables loading the server overview and a fixed early
    /// start for the All range.
    /// </summary>
    private readonly bool _loadRemoteOverview;
    /// <summary>
    /// Incremented per overview load; LoadOverview applies a result only for the newest request.
    /// </summary>
    private int _overviewRequest;
    private string? _pendingNewCategory;
    private readonly Action<Product>? _productChanged;
    private readonly List<SaleRecord> _sales;
    private readonly List<Product> _products;
    private readonly Storage _storage;
    /// <summary>
    /// Debounces search typing by 160 ms; each tick first tries to read the input as a scan.
    /// </summary>
    private readonly DispatcherTimer _productSearchTimer = new() { Interval = TimeSpan.FromMilliseconds(160) };

    /// <summary>
    /// Without storage the control uses the signed-in account and a new Storage; with storage it
    /// uses the test user or a manager test user.
    /// </summary>
    public MenuWindow(List<SaleRecord> sales, List<Product> products, string? newEan = null,
        Action<Product>? productChanged = null, Storage? storage = null, PosUser? testUser = null)
    {
        _loadRemoteOverview = storage == null;
        var menuUser = testUser ?? (storage == null ? PosAccount.Current : new() { Role = "manager" });
        _menuUser = menuUser;
        _storage = storage ?? new Storage();
        // The named elements exist only after InitializeComponent, so the setup calls that touch
        // them follow it.
        InitializeComponent();
        InitializeInvoiceOverview();
        InitializeProductSales();
        PosDesign.Attach(this);
        DevicesHost.Content = new PosDevicesPanel(); SettingsHost.Content = new ReceiptSettingsPanel();
        CustomersHost.Content = new CustomersPanel();
        CentralMenuCaption.Text = PosPreferences.Receipt?.StoreName ?? "";
        CentralMenuCaption.Visibility = Visibility.Visible;
        // Snapshots the product's values at edit start into EditExpected.
        ProductsGrid.BeginningEdit += (_, e) =>
        {
            if (e.Row.Item is Product product) product.EditExpected = ProductPatch.Values(product);
        };
        // Users who are not chief or manager lose the overview tab and start on products; Refresh
        // also returns early for them.
        if (menuUser.Role is not ("chief" or "manager"))
        {
            OverviewTab.Visibility = Visibility.Collapsed;
            ProductsTab.IsSelected = true;
        }
        EmployeesHost.Content = storage == null ? new EmployeesPanel() : new EmployeesPanel(new() { Role = "manager" }, false);
        // The data fields are assigned here, before InitializeProductBrowser, which reads
        // _products and the storage path.
        _sales = sales;
        _products = products;
        _pendingNewEan = newEan;
        _productChanged = productChanged;
        Loaded += MenuWindow_Loaded;
        Unloaded += MenuWindow_Closing;
        _productSearchTimer.Tick += (_, _) =>
        {
            _productSearchTimer.Stop();
            if (!TrySearchScan()) RefreshProductList();
        };
        UnitColumn.ItemsSource = new[] { "l", "ml", "g", "kg", "db", "cs" };
        CategoryColumn.ItemsSource = ProductCategories();
        InitializeProductBrowser();
        InitializeMenuFocus();
        RefreshProductList();
        // Setting the dates runs normalisation while not yet loaded, so the explicit Refresh below
        // renders the first overview.
        FromDate.SelectedDate = ToDate.SelectedDate = DateTime.Today;
        Refresh();
        if (!string.IsNullOrWhiteSpace(newEan)) ProductsTab.IsSelected = true;
    }

    private List<string> ProductCategories()
    {
        // Distinct non-blank categories of non-deleted products, compared case-insensitively in
        // the current culture and sorted.
        var categories = _products.Where(x => !x.IsDeleted).Select(x => x.Category).Where(x => !string.IsNullOrWhiteSpace(x)).Distinct(StringComparer.CurrentCultureIgnoreCase).OrderBy(x => x).ToList();
        // A fixed category name is appended, after sorting, when it is missing.
        if (!categories.Any(x => x.Equals("Energia Ital", StringComparison.CurrentCultureIgnoreCase))) categories.Add("Energia Ital");
        return categories;
    }

    private void MenuWindow_Loaded(object sender, RoutedEventArgs e)
    {
        UpdateRecentRows();
        _highlightTimer.Start();
        // Language is applied now and again at Loaded priority, which also reaches elements
        // created later in this handler.
        UiLanguage.ApplyTree(this);
        Dispatcher.BeginInvoke(() => UiLanguage.ApplyTree(this), System.Windows.Threading.DispatcherPriority.Loaded);
        // These columns are singleton WPF objects; add webshop only once and never mutate its header.
        if (ProductsGrid.Columns.All(x => x.Header?.ToString() != "WEBSHOP"))
        {
            var webshopTemplate = new FrameworkElementFactory(typeof(CheckBox));
            webshopTemplate.SetValue(HorizontalAlignmentProperty, HorizontalAlignment.Center);
            webshopTemplate.SetValue(VerticalAlignmentProperty, VerticalAlignment.Center);
            // The checkbox is usable when a central webshop save exists, or for a chief when no QA
            // editor is configured.
            webshopTemplate.SetValue(IsEnabledProperty, _saveCentralWebshop != null || _qaProductEditor == null && _menuUser.Role == "chief");
            webshopTemplate.SetValue(FocusableProperty, false);
            webshopTemplate.SetBinding(ToggleButton.IsCheckedProperty, new System.Windows.Data.Binding("WebshopEnabled") { Mode = System.Windows.Data.BindingMode.OneWay, UpdateSourceTrigger = System.Windows.Data.UpdateSourceTrigger.PropertyChanged });
            webshopTemplate.AddHandler(System.Windows.Controls.Primitives.ButtonBase.ClickEvent, new RoutedEventHandler(Webshop_Checked));
            ProductsGrid.Columns.Add(new DataGridTemplateColumn { Header = "WEBSHOP", HeaderStyle = (Style)Resources["ProductCenteredHeader"], Width = 110, CellTemplate = new DataTemplate { VisualTree = webshopTemplate }, IsReadOnly = true });
        }

        // Loaded can fire again after an unload, so each extra column is added only when no column
        // with its header exists.
        if (ProductsGrid.Columns.All(x => x.Header?.ToString() != "KÉP"))
        {
            var image = new FrameworkElementFactory(typeof(Image));
            image.SetBinding(Image.SourceProperty, new System.Windows.Data.Binding("ImagePath"));
            image.SetValue(WidthProperty, 44.0); image.SetValue(HeightProperty, 44.0); image.SetValue(Image.StretchProperty, Stretch.Uniform);
            // Inserted at index 0, which shifts every column's display index by one; the
            // single-click editor skips the first three display positions.
            ProductsGrid.Columns.Insert(0, new DataGridTemplateColumn { Header = "KÉP", Width = 62, CellTemplate = new DataTemplate { VisualTree = image }, IsReadOnly = true });
        }

        var ease = new CubicEase { EasingMode = EasingMode.EaseOut };
        MenuSlide.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(34, 0, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
        MenuScale.BeginAnimation(ScaleTransform.ScaleXProperty, new DoubleAnimation(0.985, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
        MenuScale.BeginAnimation(ScaleTransform.ScaleYProperty, new DoubleAnimation(0.985, 1, TimeSpan.FromMilliseconds(280)) { EasingFunction = ease });
        BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(220)) { EasingFunction = ease });

        // A pending new product opens its editor after 310 ms, once the 280 ms entry animation has
        // finished.
        if (!string.IsNullOrWhiteSpace(_pendingNewEan))
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(310) };
            timer.Tick += (_, _) => { timer.Stop(); EditProduct(new() { Ean = _pendingNewEan!, Category = _pendingNewCategory ?? "" }); };
            timer.Start();
        }
    }

    /// <summary>
    /// Attached to Unloaded: stops both timers and removes the running animations from the animated
    /// properties.
    /// </summary>
    private void MenuWindow_Closing(object sender, RoutedEventArgs e)
    {
        _productSearchTimer.Stop();
        _highlightTimer.Stop();
        BeginAnimation(OpacityProperty, null);
        MenuSlide.BeginAnimation(TranslateTransform.XProperty, null);
        MenuScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
        MenuScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
    }

    /// <summary>
    /// Re-renders the overview and refreshes the shared receipt panel's cached history when that
    /// panel is present.
    /// </summary>
    internal void RefreshCentralOverview()
    {
        Refresh();
        if (SharedReceiptsHost.Content is SharedReceiptsPanel receipts) receipts.RefreshCachedHistory();
    }

    /// <summary>
    /// Renders local sales at once over a date range that includes the end day, then starts a
    /// remote load when enabled and reloads invoice totals.
    /// </summary>
    private void Refresh()
    {
        if (_menuUser.Role is not ("chief" or "manager")) return;
        var from = (FromDate.SelectedDate ?? DateTime.Today).Date;
        var to = (ToDate.SelectedDate ?? DateTime.Today).Date.AddDays(1);
        RenderOverview(_sales.Where(x => x.CreatedAt >= from && x.CreatedAt < to).ToList(), false);
        if (_loadRemoteOverview) _ = LoadOverview(from, to, ++_overviewRequest);
        _ = ReloadInvoiceOverviewTotals();
    }

    /// <summary>
    /// Every render records the base rows first, so later invoice updates re-render the same data.
    /// </summary>
    private void RenderOverview(List<SaleRecord> rows, bool shared)
    {
        overviewBaseRows = rows.ToList(); overviewBaseShared = shared;
        if (RenderTrialInvoiceOverview()) return;
        SetTrialOverviewPanels(false);
        // In LIVE invoice mode, transfer sales under both method strings are removed;
        // ApplyLiveTransferOverview adds confirmed invoice payments back.
        if (invoiceOverviewState?.Config is { Enabled: true, Mode: "LIVE" })
            rows = rows.Where(x => !string.Equals(x.PaymentMethod, "TRANSFER", StringComparison.Ordinal) &&
                !string.Equals(x.PaymentMethod, "Átutalás", StringComparison.Ordinal)).ToList();
        rows = rows.Select(x => SharedReceiptsPanel.ResolveNames(x, _products)).ToList();
        // Blank employee names are filled from another local sale by the same employee, then from
        // the current user, else a localized unknown-seller label.
        foreach (var row in rows)
            if (string.IsNullOrWhiteSpace(row.EmployeeName))
                row.EmployeeName = _sales.FirstOrDefault(s => s.EmployeeId == row.EmployeeId && !string.IsNullOrWhiteSpace(s.EmployeeName))?.EmployeeName ?? (row.EmployeeId == _menuUser.Id ? _menuUser.FullName : UiLanguage.Choose("Ismeretlen eladó", "Chưa xác định nhân viên"));
        Charts.Update(rows, _products, shared);
        // Average basket is zero for an empty range, avoiding division by zero.
        AverageBasketText.Text = (rows.Count > 0 ? rows.Sum(s => s.Total) / rows.Count : 0).ToString("N0") + " Ft";
        // List value of non-DRS lines minus what was charged for them. Example: a non-DRS line of
        // 2 × 1000 and a DRS line of 50 with a sale total of 1850 gives 2000 − (1850 − 50) = 200;
        // negative results show as 0.
        var discount = rows.Sum(s => s.Lines.Where(l => !l.IsDrs).Sum(l => l.OriginalPrice * l.EffectiveQuantity))
                     - rows.Sum(s => s.Total - s.Lines.Where(l => l.IsDrs).Sum(l => l.Total));
        OverviewDiscountText.Text = Math.Max(0, discount).ToString("N0") + " Ft";
        RevenueText.Text = $"{rows.Sum(x => x.Total):N0} Ft";
        CashText.Text = $"{rows.Where(x => x.PaymentMethod == "Készpénz").Sum(x => x.Total):N0} Ft";
        CardText.Text = $"{rows.Where(x => x.PaymentMethod == "Bankkártya").Sum(x => x.Total):N0} Ft";
        TransactionsText.Text = rows.Count.ToString();
        ItemsText.Text = rows.Sum(x => x.Lines.Where(l => !l.IsDrs).Sum(l => l.EffectiveQuantity)).ToString("0.######");
        SetOverviewTopProducts(rows);
        // Must run last, because it overwrites the revenue and card figures computed above.
        ApplyLiveTransferOverview();
    }

    /// <summary>
    /// Fetches the server-wide overview for the range in UTC ISO 8601; the request number is
    /// checked after each await so a newer range always wins.
    /// </summary>
    private async Task LoadOverview(DateTime from, DateTime to, int request)
    {
        try
        {
            var query = $"v3/pos/overview?from={Uri.EscapeDataString(from.ToUniversalTime().ToString("O"))}&to={Uri.EscapeDataString(to.ToUniversalTime().ToString("O"))}";
            var page = await PosAccount.Request<SharedReceiptsPage>(HttpMethod.Get, query);
            if (request != _overviewRequest) return;
            // UTC timestamps are converted to local time, matching the local sales.
            foreach (var sale in page.Items)
                if (sale.CreatedAt.Kind == DateTimeKind.Utc) sale.CreatedAt = sale.CreatedAt.ToLocalTime();
            // Missing employee names are filled from the user list when possible; a failure there
            // still renders the sales.
            if (page.Items.Any(x => string.IsNullOrWhiteSpace(x.EmployeeName)))
            {
                try
                {
                    var users = await PosAccount.Request<List<PosUser>>(HttpMethod.Get, "v1/auth/users");
                    foreach (var sale in page.Items.Where(x => string.IsNullOrWhiteSpace(x.EmployeeName)))
                        sale.EmployeeName = users.FirstOrDefault(x => x.Id == sale.EmployeeId)?.FullName ?? "";
                }
                catch { }
            }
            if (request != _overviewRequest) return;
            RenderOverview(page.Items, true);
        }
        catch
        {
            // Offline keeps the exact local overview.
            if (request == _overviewRequest)
                Charts.ToolTip = UiLanguage.Choose("A szerver összesítése nem érhető el; csak helyi adatok.",
                    "Chưa lấy được tổng hợp máy chủ; đang hiển thị dữ liệu của máy này.");
        }
    }
    /// <summary>
    /// The null check covers selection events raised before both pickers exist.
    /// </summary>
    private void DateChanged(object s, SelectionChangedEventArgs e) { if (FromDate != null && ToDate != null) NormalizeOverviewDates(s); }
    private void Today_Click(object s, RoutedEventArgs e) => SetOverviewDates(DateTime.Today, DateTime.Today);
    private void Month_Click(object s, RoutedEventArgs e) { var n = DateTime.Today; SetOverviewDates(new(n.Year, n.Month, 1), n); }
    /// <summary>
    /// With the remote overview the range starts at a fixed early date; locally it starts at the
    /// earliest sale, or today when there are none.
    /// </summary>
    private void All_Click(object s, RoutedEventArgs e) => SetOverviewDates(_loadRemoteOverview ? new(2000, 1, 1) : _sales.Count > 0 ? _sales.Min(x => x.CreatedAt).Date : DateTime.Today, DateTime.Today);
    private void Close_Click(object s, RoutedEventArgs e) => Close();
    private void Window_PreviewKeyDown(object s, KeyEventArgs e) { 
        if (e.Key == Key.Escape) { e.Handled = true; Close(); return; }
        // Enter or Tab in the search box finishes input at once: a recognised scan wins, else the
        // trimmed text is offered to the scan callback, and the list is refreshed in every case.
        if ((e.Key == Key.Enter || e.Key == Key.Tab) && Keyboard.FocusedElement == ProductSearch) { e.Handled = true; _productSearchTimer.Stop(); if (!TrySearchScan()) { var code = ProductSearch.Text.Trim(); if (_qaScan?.Invoke(code) == true) ProductSearch.Text = code; } RefreshProductList(); }
    }

    /// <summary>
    /// The visible list comes from ProductBrowserRules.Select with the group filter and search
    /// text, ordered by sold quantity when a sales loader exists.
    /// </summary>
    private void RefreshProductList()
    {
        var search = ProductSearch?.Text?.Trim() ?? "";
        ProductsGrid.ItemsSource = ProductBrowserRules.Select(_products, _sales, _selectedGroups, search, loadProductSales != null);
        // Sold ordering is the natural order; removing only display sort leaves no hidden state.
        if (loadProductSales != null) foreach (var column in ProductsGrid.Columns) column.SortDirection = null;
    }
    /// <summary>
    /// Restarting the timer on each change runs the search only 160 ms after typing stops.
    /// </summary>
    private void ProductSearch_TextChanged(object s, TextChangedEventArgs e) { _productSearchTimer.Stop(); _productSearchTimer.Start(); }
    /// <summary>
    /// Reapplies a catalogue update, deferring it until an open numeric editor finishes; the
    /// refresh is skipped while the local grid has keyboard focus.
    /// </summary>
    public void RefreshRemoteProducts()
    {
        // The sales client can download a newer catalogue while a numeric inline editor is open.
        if (activeStockEditor?.IsKeyboardFocusWithin == true)
        {
            refreshProductsAfterStockEdit = true;
            return;
        }
        if (ProductsGrid.IsKeyboardFocusWithin && _qaProductEditor == null) return;
        // Fingerprints are reseeded first, so downloaded changes are not shown as local edits.
        foreach (var product in _products) _savedProducts[product.Ean] = ProductBrowserRules.Fingerprint(product);
        UpdateRecentRows();
        // With QA groups the category column is a read-only text column, so its list is not
        // rebuilt.
        if (_qaGroups == null) CategoryColumn.ItemsSource = ProductCategories();
        BuildGroupButtons();
        RefreshProductList();
    }

    #region QA product catalogue compatibility
    /// <summary>
    /// Set by ConfigureQaCatalogue: product editor, scan lookup, groups source, group edit, edit
    /// check and delete callbacks. A non-null product editor also switches the grid to records
    /// mode.
    /// </summary>
    private Action<Product>? _qaProductEditor;
    private Func<string, bool>? _qaScan;
    private Action? _addCentralProduct;
    private Func<string[]>? _qaGroups;
    private Func<string, string, Task>? _editQaGroup;
    private Func<string, bool>? _canEditQaGroup;
    private Func<string, Task>? _deleteQaGroup;

    /// <summary>
    /// Opens the editor for whichever product is selected after the button is released.
    /// </summary>
    private void ProductsGrid_MouseLeftButtonUp(object s, MouseButtonEventArgs e)
    {
        if (ProductsGrid.SelectedItem is Product product) EditProduct(product);
    }

    private void ProductRow_Click(object s, RoutedEventArgs e)
    {
        if ((s as FrameworkElement)?.Tag is Product product) EditProduct(product);
    }

    /// <summary>
    /// Quick numeric columns are handled first; the stock column is validated and saved through its
    /// callback; other columns are saved locally unless in records mode.
    /// </summary>
    private void ProductsGrid_CellEditEnding(object s, DataGridCellEditEndingEventArgs e)
    {
        if (HandleQuickNumberEnding(e)) return;
        // A cancelled stock edit still clears the active editor and runs any deferred refresh.
        if (e.EditAction == DataGridEditAction.Cancel && e.Column == _centralStockColumn) FinishStockEdit();
        if (e.EditAction != DataGridEditAction.Commit || e.Row.Item is not Product p) return;
        if (e.Column == _centralStockColumn)
        {
            var editor = e.EditingElement as System.Windows.Controls.TextBox ?? FindChild<System.Windows.Controls.TextBox>(e.EditingElement);
            // The stock editor stores the starting value in its Tag; without it nothing is saved.
            if (editor?.Tag is not decimal original) return;
            // Stock accepts any sign and zero, up to 6 decimals and magnitude 999,999,999,999;
            // invalid input keeps the editor open.
            if (!decimal.TryParse(editor.Text.Trim().Replace(',', '.'), System.Globalization.NumberStyles.AllowLeadingSign | System.Globalization.NumberStyles.AllowDecimalPoint,
                System.Globalization.CultureInfo.InvariantCulture, out var desired) || decimal.Round(desired, 6) != desired ||
                Math.Abs(desired) > 999_999_999_999m)
            {
                e.Cancel = true;
                editor.ToolTip = UiLanguage.Choose("Érvénytelen készletérték", "Số tồn kho không hợp lệ");
                return;
            }
            FinishStockEdit();
            // An unchanged value or a save already running for the product ends here; otherwise
            // the save is posted after the edit completes.
            if (desired == original || !_stockSaves.Add(p)) return;
            _ = Dispatcher.BeginInvoke(() => SaveCentralStockAsync(p, original, desired));
            return;
        }
        // In records mode do not save anything as a side-effect of tabbing through the grid.
        if (_qaProductEditor == null) _ = Dispatcher.BeginInvoke(() => SaveInlineProduct(p));
    }

    /// <summary>
    /// Records the starting stock value and selects the text so typing replaces it.
    /// </summary>
    private void CentralStockEditor_Loaded(object sender, RoutedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox editor || editor.DataContext is not Product product) return;
        activeStockEditor = editor;
        editor.Tag = product.StockDisplay;
        editor.Focus(); editor.SelectAll();
    }

    private void CentralStockEditor_LostKeyboardFocus(object sender, KeyboardFocusChangedEventArgs e)
    {
        if (sender is not System.Windows.Controls.TextBox editor) return;
        // WPF may briefly transfer focus to another editor in the same cell. Give the
        // row a chance to rebuild before accepting Tab as an edit boundary.
        _ = Dispatcher.BeginInvoke(() =>
        {
            // Commits only if this editor is still the active one and focus did not come back
            // during the delay.
            if (ReferenceEquals(activeStockEditor, editor) && !editor.IsKeyboardFocusWithin)
                ProductsGrid.CommitEdit(DataGridEditingUnit.Cell, true);
        }, System.Windows.Threading.DispatcherPriority.Input);
    }

    /// <summary>
    /// Ends the inline edit state and runs a catalogue refresh that arrived while editing.
    /// </summary>
    private void FinishStockEdit()
    {
        activeStockEditor = null;
        if (!refreshProductsAfterStockEdit) return;
        refreshProductsAfterStockEdit = false;
        Dispatcher.BeginInvoke(RefreshRemoteProducts);
    }

    /// <summary>
    /// async void, so failures are shown here; finally releases the lock so the row can be edited
    /// again.
    /// </summary>
    private async void SaveCentralStockAsync(Product product, decimal original, decimal desired)
    {
        try { await _saveCentralStock!(product, original, desired); }
        catch (Exception error) { MessageBox.Show(error.Message, "QA Central", MessageBoxButton.OK, MessageBoxImage.Warning); }
        finally { _stockSaves.Remove(product); }
    }

    /// <summary>
    /// Saves the webshop flag; the checkbox's one-way binding means the box is reset from the
    /// product after every attempt.
    /// </summary>
    private async void Webshop_Checked(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox box || box.DataContext is not Product product || !IsLoaded) return;
        var desired = box.IsChecked == true;
        // When central QA has no webshop service, keep the established local chief behaviour.
        if (_saveCentralWebshop == null)
        {
            // Without a central service only a chief outside records mode can change the flag,
            // saved locally; others see the box revert.
            if (_qaProductEditor == null && _menuUser.Role == "chief") { product.WebshopEnabled = desired; SaveInlineProduct(product); }
            else box.IsChecked = product.WebshopEnabled;
            return;
        }
        // A second click during a running save is refused and the box reverts.
        if (!webshopSaves.Add(product))
        {
            box.IsChecked = product.WebshopEnabled;
            return;
        }
        box.IsEnabled = false;
        try
        {
            await _saveCentralWebshop(product, desired);
            // The product is updated only after the central save succeeds.
            product.WebshopEnabled = desired;
            MarkSavedProduct(product);
        }
        catch (Exception error)
        {
            MessageBox.Show(error.Message, "JALLAVAN POS", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            webshopSaves.Remove(product);
            box.IsChecked = product.WebshopEnabled;
            box.IsEnabled = true;
        }
    }

    /// <summary>
    /// Skips the write when the fingerprint matches the last saved one; otherwise marks the product
    /// local, writes the whole catalogue, highlights the row, notifies and rebuilds groups.
    /// </summary>
    private void SaveInlineProduct(Product p)
    {
        if (_savedProducts.GetValueOrDefault(p.Ean) == ProductBrowserRules.Fingerprint(p)) return;
        try
        {
            p.IsLocal = true; _storage.Save(_storage.ProductsPath, _products); MarkSavedProduct(p); _productChanged?.Invoke(p); BuildGroupButtons();
        }
        catch (Exception error) { MessageBox.Show(error.Message, "DALDERA POS", MessageBoxButton.OK, MessageBoxImage.Warning); }
    }


    /// <summary>
    /// Starts editing on the first click for editable cells of this grid beyond the first three
    /// display columns; checkbox clicks are left alone.
    /// </summary>
    private void DataGridCell_PreviewMouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        for (var d = e.OriginalSource as DependencyObject; d != null; d = VisualTreeHelper.GetParent(d))
            if (d is System.Windows.Controls.CheckBox) return; // webshop has its own save path
        if (sender is not DataGridCell { Column: { } column } cell || column.IsReadOnly || column.DisplayIndex < 3 || cell.IsEditing || ProductsGrid.IsReadOnly) return;
        // DataGridColumn has no VisualParent; locate the host grid via the cell's visual tree.
        DependencyObject? dep = cell;
        DataGrid? owner = null;
        while (dep != null)
        {
            if (dep is DataGrid dg) { owner = dg; break; }
            dep = VisualTreeHelper.GetParent(dep);
        }
        if (owner != ProductsGrid) return;
        if (IsCentralNumericColumn(cell.Column))
        {
            // A row whose numeric save is still running swallows the click, so no second edit
            // starts.
            if (cell.DataContext is Product numeric && _stockSaves.Contains(numeric))
            {
                e.Handled = true;
                return;
            }
        }
        cell.Focus();
        ProductsGrid.CurrentCell = new(cell.DataContext, column);
        ProductsGrid.BeginEdit();
        // Posted so the editing template exists: combo boxes open their drop-down, text boxes get
        // focus with all text selected.
        Dispatcher.BeginInvoke(() =>
        {
            if (FindChild<System.Windows.Controls.ComboBox>(cell) is { } combo) { combo.Focus(); combo.IsDropDownOpen = true; }
            else if (FindChild<System.Windows.Controls.TextBox>(cell) is { } text) { text.Focus(); text.SelectAll(); }
        });
        e.Handled = true;
    }


    /// <summary>
    /// Stock template column installed by ConfigureQaCatalogue when a stock save callback exists.
    /// </summary>
    private DataGridTemplateColumn? _centralStockColumn;
    /// <summary>
    /// Editor of the open stock, price or amount edit; while it holds focus, search resets and
    /// catalogue refreshes wait.
    /// </summary>
    private System.Windows.Controls.TextBox? activeStockEditor;
    private bool refreshProductsAfterStockEdit;
    private Func<Product, decimal, decimal, Task>? _saveCentralStock;
    private Func<Product, bool, Task>? _saveCentralWebshop;
    /// <summary>
    /// Products with a running stock or numeric save; their numeric cells cannot be edited until it
    /// finishes.
    /// </summary>
    private readonly HashSet<Product> _stockSaves = new();
    /// <summary>
    /// Products with a running webshop save; further clicks are refused.
    /// </summary>
    private readonly HashSet<Product> webshopSaves = new();

    /// <summary>
    /// Switches to records mode: every column read-only, categories as plain text and group
    /// management through callbacks. Numeric columns created after the read-only loop stay
    /// editable.
    /// </summary>
    internal void ConfigureQaCatalogue(Action<Product> openEditor, Func<string, bool> scan, Func<string[]> groups, Func<string, string, Task> editGroup,
        Action? addCentralProduct = null, Func<string, bool>? canEditGroup = null, Func<Product, decimal, decimal, Task>? saveStock = null, Func<string, Task>? deleteGroup = null,
        Func<Product, string, decimal, decimal, Task>? saveNumber = null, Func<Product, bool, Task>? saveWebshop = null,
        Action<string>? unknownBarcode = null)
    {
        _qaProductEditor = openEditor; _saveCentralWebshop = saveWebshop; _unknownMenuBarcode = unknownBarcode;
        _qaScan = scan; _qaGroups = groups; _editQaGroup = editGroup; _canEditQaGroup = canEditGroup; _deleteQaGroup = deleteGroup;
        // The category combo column is replaced by a read-only text column at the same index.
        var categoryIndex = ProductsGrid.Columns.IndexOf(CategoryColumn);
        ProductsGrid.Columns[categoryIndex] = new DataGridTextColumn
        {
            Header = CategoryColumn.Header, Width = CategoryColumn.Width, HeaderStyle = CategoryColumn.HeaderStyle,
            ElementStyle = (Style)Resources["ProductCenteredText"],
            Binding = new System.Windows.Data.Binding("Category"), IsReadOnly = true
        };
        RefreshQaGroups();
        // This area is records/search only; sale controls live in their own Kassza tab.
        foreach (var column in ProductsGrid.Columns) column.IsReadOnly = true;
        // The grid allows editing only when stock saving is configured.
        ProductsGrid.IsReadOnly = saveStock == null;
        _addCentralProduct = addCentralProduct; _saveCentralStock = saveStock;
        NewProductButton.IsEnabled = addCentralProduct != null;
        if (saveStock != null)
        {
            _centralStockColumn = new DataGridTemplateColumn
            {
                Header = StockColumn.Header, HeaderStyle = StockColumn.HeaderStyle, Width = StockColumn.Width,
                CellTemplate = (DataTemplate)Resources["CentralStockDisplay"],
                CellEditingTemplate = (DataTemplate)Resources["CentralStockEdit"]
            };
            ProductsGrid.Columns[ProductsGrid.Columns.IndexOf(StockColumn)] = _centralStockColumn;
            // Refuses any numeric edit for a product whose save is still running.
            ProductsGrid.BeginningEdit += (_, args) =>
            {
                if (IsCentralNumericColumn(args.Column) && args.Row.Item is Product row && _stockSaves.Contains(row)) args.Cancel = true;
            };
        }
        if (saveNumber != null) ConfigureQuickNumbers(saveNumber);
        ProductsTab.IsSelected = true;
        Dispatcher.BeginInvoke(() => ProductSearch.Focus(), System.Windows.Threading.DispatcherPriority.Input);
    }

    private void NewProduct_Click(object s, RoutedEventArgs e)
    {
        if (_addCentralProduct != null) { _addCentralProduct(); return; }
        EditProduct(new());
    }

    /// <summary>
    /// In records mode only existing products go to the QA editor. Otherwise new products open
    /// modeless and are added on a saved close; existing ones use the host's retained editor.
    /// </summary>
    private async void EditProduct(Product product)
    {
        if (_qaProductEditor != null)
        {
            if (_products.Contains(product))
            {
                _qaProductEditor(product);
                BuildGroupButtons();
                RefreshProductList();
            }
            return;
        }
        var isNew = !_products.Contains(product);
        var categories = ProductCategories();
        var editor = new ProductEditorWindow(product, isNew, categories, _menuUser) { Owner = Window.GetWindow(this) };
        if (isNew)
        {
            editor.ModelessMode = true;
            // The product enters the catalogue and the file only when the editor reports it was
            // saved.
            editor.Closed += (_, _) =>
            {
                if (!editor.Saved) return;
                _products.Add(product);
                _storage.Save(_storage.ProductsPath, _products);
                MarkSavedProduct(product);
                BuildGroupButtons();
                _productChanged?.Invoke(product);
                RefreshProductList();
            };
            NewEditorOpened?.Invoke(editor);
            editor.Show();
            return;
        }
        // The cast requires the host window to be MainWindow; a result other than true leaves the
        // catalogue unsaved.
        if (await ((MainWindow)Window.GetWindow(this)!).ShowRetainedEditorAsync(editor) != true) return;
        _storage.Save(_storage.ProductsPath, _products);
        MarkSavedProduct(product);
        BuildGroupButtons();
        _productChanged?.Invoke(product);
        RefreshProductList();
    }
    #endregion
}
