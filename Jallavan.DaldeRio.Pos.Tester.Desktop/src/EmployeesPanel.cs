/*
 * Chief-only screen for staff accounts, with a list on the left filled from GET v1/auth/users and
 * an edit form on the right. Selecting a user copies its fields and Id into the form. _id is the
 * shared state: it makes Save send POST for a new account or PUT for the selected one, and the
 * unlock action targets it. Other buttons ask the server for a print-agent token or a new POS
 * activation code and show it in DeviceActivationWindow. Save re-reads the list afterwards.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleNix;

public sealed class EmployeesPanel : UserControl
{
    private readonly ListBox _users = new() { MinWidth = 240, Margin = new Thickness(0, 0, 24, 0) };
    private readonly TextBox _username = new();
    private readonly TextBox _full = new();
    private readonly TextBox _email = new();
    private readonly TextBox _phone = new();
    private readonly CheckBox _active = new() { Content = "Aktív / Được đăng nhập", IsChecked = true,
        Margin = new Thickness(0, 12, 0, 12) };
    private readonly TextBlock _status = new() { TextWrapping = TextWrapping.Wrap,
        Margin = new Thickness(0, 12, 0, 0) };
    /// <summary>
    /// Null means the form describes a new account. It is set by list selection and cleared by the
    /// new-account button.
    /// </summary>
    private long? _id;
    private readonly CheckBox _manager = new() { Content = UiLanguage.Choose("Vezető","Quản lý"), Margin = new Thickness(0,6,0,12) };

    /// <summary>
    /// Uses the signed-in account and loads the list once the control is loaded.
    /// </summary>
    public EmployeesPanel() : this(PosAccount.Current, true) { }

    public EmployeesPanel(PosUser currentUser, bool loadAccounts)
    {
        Margin = new Thickness(24); Foreground = Brushes.Black;
        FontWeight = FontWeights.Normal;
        Loaded += (_, _) => UiLanguage.ApplyTree(this);
        // Any role other than chief gets only a notice; none of the form, handlers or list loading
        // below is set up.
        if (currentUser.Role != "chief")
        {
            Content = new TextBlock { Text = UiLanguage.Choose(
                "Csak az elsődleges vezető kezelheti a fiókokat.",
                "Chỉ quản lý chính được cấp quyền và sửa nhân viên."), Foreground = Brushes.Black };
            return;
        }
        var grid = new Grid();
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new() { Width = new GridLength(2, GridUnitType.Star) });
        grid.Children.Add(_users);
        _users.SelectionChanged += (_, _) =>
        {
            // A null selection is ignored, so clearing the list keeps what is in the form.
            if (_users.SelectedItem is not PosUser u) return;
            _id = u.Id; _username.Text = u.Username; _full.Text = u.FullName;
            _email.Text = u.Email; _phone.Text = u.Phone; _active.IsChecked = u.Active;
        };
        var form = new StackPanel();
        Grid.SetColumn(form, 1); grid.Children.Add(form);
        form.Children.Add(_manager);
        // A second handler syncs the manager box. A chief's role can't be changed here, so the box
        // is locked for that account; clearing the selection for a new account unlocks it.
        _users.SelectionChanged += (_,_)=>{if(_users.SelectedItem is PosUser u){_manager.IsChecked=u.Role is "manager" or "chief";_manager.IsEnabled=u.Role!="chief";} else if(_id==null) {_manager.IsChecked=false;_manager.IsEnabled=true;}};
        form.Children.Add(new TextBlock { Text = "ALKALMAZOTTAK / NHÂN VIÊN", FontSize = 24,
            FontWeight = FontWeights.Bold });
        Field("Felhasználónév / Tên đăng nhập", _username);
        Field("Teljes név / Họ tên", _full);
        Field("Email", _email);
        Field("Telefon / Điện thoại", _phone);
        form.Children.Add(_active);
        var buttons = new WrapPanel();
        form.Children.Add(buttons);
        Action("Új / Tạo mới", (_, _) =>
        {
            // _id is cleared before SelectedItem. If a user was selected, the manager handler then
            // sees no selection and a null _id, and resets the box; the next line sets the same
            // values directly.
            _id = null; _users.SelectedItem = null; _username.Clear(); _full.Clear(); _email.Clear(); _phone.Clear();
            _active.IsChecked = true; _manager.IsChecked = false; _manager.IsEnabled = true;
            _status.Text = UiLanguage.T("Lần đầu đặt mật khẩu trên máy này. / Első jelszó ezen a gépen.");
        });
        Action("Mentés / Lưu", async (_, _) => await Save());
        // The token property of the server's reply is shown in the print-agent mode of the
        // activation window, and any failure goes to the status line.
        Action("5T Print Agent", async (_,_) => { try { var token = await PosAccount.Request<JsonElement>(HttpMethod.Post, "v1/print-agent/register", new { }); new DeviceActivationWindow(token.GetProperty("token").GetString(), true){Owner=Window.GetWindow(this)}.ShowDialog(); } catch (Exception ex){_status.Text=ex.Message;}});
        Action("Máy POS mới / Új POS gép", async (_, _) => {
            // The whole panel is disabled during the request and until the activation window
            // closes, since ShowDialog returns only when it closes, inside the try.
            IsEnabled = false;
            try {
                var activation = await PosAccount.Request<JsonElement>(HttpMethod.Post, "v1/auth/device", new { });
                new DeviceActivationWindow(activation.GetProperty("activationCode").GetString()
                    ?? throw new InvalidOperationException("Missing activation code"))
                    { Owner = Window.GetWindow(this) }.ShowDialog();
            } catch (Exception ex) { _status.Text = ex.Message; } finally { IsEnabled = true; }
        });
        Action("Feloldás / Mở khóa phiên", async (_, _) => {
            // Needs a selected account and an OK in the warning box before the unlock request is
            // sent.
            if (_id == null) return;
            if (MessageBox.Show("Chỉ dùng nếu đã chắc chắn nhân viên không còn bán hàng trên máy khác. Mở khóa sẽ vô hiệu phiên cũ.\nCsak beragadt munkamenet helyreállítására!",
                "5T POS", MessageBoxButton.OKCancel, MessageBoxImage.Warning) != MessageBoxResult.OK) return;
            try { await PosAccount.Request<JsonElement>(HttpMethod.Post,
                $"v1/auth/users/{_id}/unlock", new { }); _status.Text = UiLanguage.T("Đã mở khóa / Feloldva"); }
            catch (Exception ex) { _status.Text = ex.Message; }
        });
        form.Children.Add(new TextBlock { Text =
            "Bỏ tích Aktív để ngừng tài khoản; giữ lại lịch sử bán hàng.\nAz inaktív fiók nem léphet be, a korábbi eladások megmaradnak.",
            TextWrapping = TextWrapping.Wrap });
        form.Children.Add(_status);
        Content = new Border { Background = Brushes.White, CornerRadius = new CornerRadius(12), Padding = new Thickness(24), Child = grid };
        // With loadAccounts false the list stays empty until a save calls Refresh.
        if (loadAccounts) Loaded += async (_, _) => await Refresh();

        // Local helpers add a labelled input or a button to the form. They capture form and
        // buttons, so Action can only be called after buttons exists.
        void Field(string label, Control input)
        {
            form.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0,12,0,4) });
            input.Padding = new Thickness(8); form.Children.Add(input);
        }

        void Action(string label, RoutedEventHandler action)
        {
            var b = new Button { Content = label, Padding = new Thickness(14), Margin = new Thickness(0,0,8,8) };
            b.Click += action; buttons.Children.Add(b);
        }
    }

    private async Task Refresh()
    {
        // Errors are shown in the status line and leave the old list in place.
        try { _users.ItemsSource = await PosAccount.Request<List<PosUser>>(HttpMethod.Get, "v1/auth/users"); }
        catch (Exception ex) { _status.Text = ex.Message; }
    }

    private async Task Save()
    {
        IsEnabled = false;
        try {
            // The request body is the same for both methods; an unchecked or indeterminate box
            // counts as false.
            await PosAccount.Request<JsonElement>(_id == null ? HttpMethod.Post : HttpMethod.Put,
                _id == null ? "v1/auth/users" : $"v1/auth/users/{_id}",
                new { username=_username.Text, fullName=_full.Text, email=_email.Text, phone=_phone.Text,
                    active=_active.IsChecked == true, manager=_manager.IsChecked==true });
            _status.Text = UiLanguage.T("Đã lưu. / Mentve."); await Refresh();
        } catch (Exception ex) { _status.Text = ex.Message; } finally { IsEnabled = true; }
    }
}
