/*
 * Shows and edits the tenant receipt profile as a WPF page. The page has two columns of text
 * boxes, a disabled QR placeholder, Reload and Save buttons and a status line. The constructor
 * first fills the form from `PosPreferences.Receipt` if a cached profile exists. On `Loaded` it
 * fetches through the read delegate only while `version` is still 0. `Configure` must supply both
 * delegates; until then `Reload` and `Save` return without doing anything. Each successful read or
 * write goes through `Fill`, so the form and `version` always match the last profile the delegates
 * returned.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleNix;

// "Hóa đơn" settings page — the tenant receipt profile (legal name, tax number, address,
// footer). Loaded through the configured reader on open and saved through the configured writer.
internal sealed class ReceiptSettingsPanel : UserControl
{
    private readonly TextBox store = new();
    private readonly TextBox legal = new();
    private readonly TextBox address = new();
    private readonly TextBox tax = new();
    private readonly TextBox contact = new();
    private readonly TextBox footer = new() { AcceptsReturn = true, Height = 120, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
    private readonly TextBlock status = new() { TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button save = new() { Content = UiLanguage.Choose("Mentés a Centralra", "Lưu lên Central"), MinWidth = 160, Height = 44 };
    private Func<Task<ReceiptProfile>>? read;
    private Func<ReceiptProfile, Task<ReceiptProfile>>? write;
    /// <summary>
    /// Version of the last profile passed to `Fill`. It is sent back unchanged on save, and it
    /// stays 0 until a profile has been filled.
    /// </summary>
    private long version;

    internal ReceiptSettingsPanel()
    {
        var root = new StackPanel { Margin = new Thickness(24), MaxWidth = 1000, HorizontalAlignment = HorizontalAlignment.Left };
        root.Children.Add(new TextBlock { Text = UiLanguage.Choose("BLOKK BEÁLLÍTÁSAI", "CẤU HÌNH BIÊN LAI"), FontSize = 23, FontWeight = FontWeights.SemiBold });
        root.Children.Add(new TextBlock {
            Text = UiLanguage.Choose(
                "A tenant minden pénztárára érvényes. A korábbi blokkok nem változnak.",
                "Dùng chung cho các POS trong tenant. Biên lai cũ giữ nguyên thông tin lúc chốt."),
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 8, 0, 20), Foreground = PosDesign.Brush("#ADBBCD")
        });

        var grid = new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(18) });
        grid.ColumnDefinitions.Add(new ColumnDefinition());
        var left = new StackPanel();
        var right = new StackPanel();
        grid.Children.Add(left);
        Grid.SetColumn(right, 2);
        grid.Children.Add(right);
        Field(left, "Üzlet neve *", "Tên cửa hàng *", store);
        Field(left, "Cégnév *", "Tên công ty *", legal);
        Field(left, "Cím *", "Địa chỉ *", address);
        Field(right, "Adószám *", "Mã số thuế *", tax);
        Field(right, "Elérhetőség", "Thông tin liên hệ", contact);
        Field(right, "Lábléc / nyitvatartás", "Footer / giờ mở cửa", footer);
        root.Children.Add(grid);

        var future = new Border { Background = PosDesign.Brush("#293747"), CornerRadius = new CornerRadius(9), Padding = new Thickness(16) };
        var futureStack = new StackPanel();
        futureStack.Children.Add(new TextBlock { Text = UiLanguage.Choose("QR-KÓD A BLOKK VÉGÉN", "QR Ở CUỐI BIÊN LAI"), FontWeight = FontWeights.SemiBold });
        futureStack.Children.Add(new TextBlock { Text = UiLanguage.Choose("Webshop-link vagy más tartalom — későbbi fejlesztéshez fenntartva.", "Dành sẵn cho đường dẫn webshop hoặc nội dung khác; chưa kích hoạt."), Foreground = PosDesign.Brush("#ADBBCD"), TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 6, 0, 0) });
        futureStack.Children.Add(new TextBox { IsEnabled = false, Text = "https://…", Margin = new Thickness(0, 10, 0, 0) });
        future.Child = futureStack;
        root.Children.Add(future);

        var actions = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 18, 0, 0) };
        var reload = new Button { Content = UiLanguage.Choose("Újratöltés", "Tải lại"), MinWidth = 110, Height = 44, Margin = new Thickness(0, 0, 12, 0) };
        reload.Click += async (_, _) => await Reload();
        save.Background = PosDesign.Brush("#206844");
        save.Click += async (_, _) => await Save();
        actions.Children.Add(reload);
        actions.Children.Add(save);
        root.Children.Add(actions);
        root.Children.Add(status);

        var scroll = new ScrollViewer { Content = new Border { Background = PosDesign.Brush("#202C39"), CornerRadius = new CornerRadius(10), Margin = new Thickness(18), Child = root }, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = scroll;
        // A cached profile fills the form at once and sets `version`. If that version is non-zero,
        // the `Loaded` handler below skips the remote read.
        if (PosPreferences.Receipt is { } cached) Fill(cached);
        // `Loaded` can fire again when the control is re-added to the visual tree. The `version`
        // check stops any reload after a fill that set a non-zero version. If `Configure` has not
        // run yet, this `Reload` call does nothing.
        Loaded += async (_, _) => { if (version == 0) await Reload(); };
    }

    /// <summary>
    /// Replaces both delegates. If this runs after `Loaded` has already fired, no automatic read
    /// follows; the profile then arrives only through the Reload button.
    /// </summary>
    internal void Configure(Func<Task<ReceiptProfile>> load, Func<ReceiptProfile, Task<ReceiptProfile>> persist) { read = load; write = persist; }

    /// <summary>
    /// Besides adding the label, this sets margin and minimum height on the passed box itself, so
    /// every box shares the same spacing.
    /// </summary>
    static void Field(StackPanel target, string hu, string vi, TextBox input)
    {
        target.Children.Add(new TextBlock { Text = UiLanguage.Choose(hu, vi) });
        input.Margin = new Thickness(0, 6, 0, 14);
        input.MinHeight = 40;
        target.Children.Add(input);
    }

    private void Fill(ReceiptProfile value)
    {
        version = value.Version;
        store.Text = value.StoreName;
        legal.Text = value.LegalName;
        address.Text = value.Address;
        tax.Text = value.TaxNumber;
        // `Contact` is the only value mapped from null to an empty string. The other values are
        // assigned as they come.
        contact.Text = value.Contact ?? "";
        footer.Text = value.Footer;
    }

    private async Task Reload()
    {
        if (read is null) return;
        // Save stays disabled while the profile is replaced, so a save cannot send a
        // half-refreshed form or a stale version.
        save.IsEnabled = false;
        try { Fill(await read()); status.Text = UiLanguage.Choose("Betöltve a Centralról.", "Đã tải cấu hình từ Central."); }
        catch (Exception exception) { status.Text = exception.Message; }
        finally { save.IsEnabled = true; }
    }

    private async Task Save()
    {
        if (write is null) return;
        // Only these four boxes are required, and text made only of whitespace counts as empty.
        // Contact and footer may be blank.
        if (new[] { store, legal, address, tax }.Any(input => string.IsNullOrWhiteSpace(input.Text)))
        {
            status.Text = UiLanguage.Choose("Töltse ki a * mezőket.", "Điền các ô có dấu *.");
            return;
        }
        save.IsEnabled = false;
        try
        {
            // Sends the version from the last `Fill` along with trimmed values. For example, "
            // Shop " is sent as "Shop". The footer is trimmed only at its ends, so its inner line
            // breaks are kept.
            var saved = await write(new ReceiptProfile(version, store.Text.Trim(), legal.Text.Trim(), address.Text.Trim(), tax.Text.Trim(), contact.Text.Trim(), footer.Text.Trim()));
            // Refilling from the writer's result takes up the returned version, so the next save
            // sends that version.
            Fill(saved);
            status.Foreground = PosDesign.Brush("#91DFB2");
            status.Text = UiLanguage.Choose("Mentve. A többi POS is megkapja.", "Đã lưu. Các POS khác sẽ nhận cấu hình mới.");
        }
        catch (Exception exception) { status.Foreground = PosDesign.Brush("#FF9AA9"); status.Text = exception.Message; }
        finally { save.IsEnabled = true; }
    }
}
