/*
 * Shows account management to a user whose role is "chief" and only a notice to anyone else. An
 * account list on the left fills the form on the right and records the selected id. Save sends a
 * POST for a new account or a PUT for the selected one, then reloads the list. Other buttons
 * request a new POS activation code or a print-agent token, shown in DeviceActivationWindow, or
 * unlock a user's session after a confirmation. Errors from these requests are shown in the status
 * text, not thrown.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleNix;

public sealed class EmployeesPanel : UserControl {
    private readonly ListBox _users=new() {MinWidth=240,Margin=new Thickness(0,0,24,0)};
    private readonly TextBox _username=new(),_full=new(),_email=new(),_phone=new();
    private readonly CheckBox _active=new(){Content="Aktív / Được đăng nhập",IsChecked=true,Margin=new Thickness(0,12,0,12)};
    private readonly TextBlock _status=new(){TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,12,0,0)};
    private long? _id;
    private readonly CheckBox _manager=new(){Content=UiLanguage.Choose("Vezető","Quản lý"),Margin=new Thickness(0,6,0,12)};

    /// <summary>
    /// Uses the signed-in account and loads the list. The other constructor can skip loading.
    /// </summary>
    public EmployeesPanel() : this(PosAccount.Current, true) { }
    public EmployeesPanel(PosUser currentUser, bool loadAccounts) {
        Margin=new Thickness(24); Foreground=Brushes.Black; FontWeight=FontWeights.Normal;
        Loaded += (_,_) => UiLanguage.ApplyTree(this);
        // For any other role the panel holds only this message. No form is built and no requests
        // are made.
        if (currentUser.Role!="chief") {
            Content=new TextBlock{Text=UiLanguage.Choose("Csak az elsődleges vezető kezelheti a fiókokat.","Chỉ quản lý chính được cấp quyền và sửa nhân viên."),Foreground=Brushes.Black}; return;
        }
        var grid=new Grid();
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});
        grid.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(2,GridUnitType.Star)});
        grid.Children.Add(_users);
        // When the selection is cleared, for example when Refresh replaces the list, `_id` and the
        // form keep the last account, so a later Save still updates that account.
        _users.SelectionChanged += (_,_) => { if (_users.SelectedItem is PosUser u) { _id=u.Id; _username.Text=u.Username; _full.Text=u.FullName; _email.Text=u.Email; _phone.Text=u.Phone; _active.IsChecked=u.Active; } };
        var form=new StackPanel(); Grid.SetColumn(form,1); grid.Children.Add(form);
        form.Children.Add(_manager);
        // A chief row is always shown as a manager with the box locked, so the chief role cannot
        // be removed here. Clearing the selection for a new account unlocks it.
        _users.SelectionChanged += (_,_) => { if (_users.SelectedItem is PosUser u) { _manager.IsChecked=u.Role is "manager"or"chief";_manager.IsEnabled=u.Role!="chief";} else if(_id is null) { _manager.IsChecked=false;_manager.IsEnabled=true;} };
        form.Children.Add(new TextBlock{Text="ALKALMAZOTTAK / NHÂN VIÊN",FontSize=24,FontWeight=FontWeights.Bold});
        Field("Felhasználónév / Tên đăng nhập",_username,form);
        Field("Teljes név / Họ tên",_full,form);
        Field("Email",_email,form);
        Field("Telefon / Điện thoại",_phone,form);
        form.Children.Add(_active);
        var buttons=new WrapPanel();
        form.Children.Add(buttons);
        // Clearing `_id` makes the next Save create an account. Clearing the selection also fires
        // both SelectionChanged handlers with `_id` already null, which unlocks the manager box.
        Action("Új / Tạo mới", (_,_) => { _id=null;_users.SelectedItem=null;_username.Clear();_full.Clear();_email.Clear();_phone.Clear();_active.IsChecked=true;_manager.IsChecked=false;_manager.IsEnabled=true;_status.Text=UiLanguage.T("Lần đầu đặt mật khẩu trên máy này. / Első jelszó ezen a gépen.");},buttons);
        Action("Mentés / Lưu", async (_,_) => await Save(),buttons);
        // The returned token is shown in print-agent mode, read-only with a copy button.
        Action("5T Print Agent", async (_,_) => { try { var dr=await PosAccount.Request<System.Text.Json.JsonElement>(HttpMethod.Post,"v1/print-agent/register",new{}); new DeviceActivationWindow(dr.GetProperty("token").GetString(),true){Owner=Window.GetWindow(this)}.ShowDialog(); } catch(Exception ex){_status.Text=ex.Message;} },buttons);
        // The whole panel is disabled during the request. A response without activationCode
        // throws, and the message ends up in the status text.
        Action("Máy POS mới / Új POS gép", async (_,_) => { IsEnabled=false; try { var d = await PosAccount.Request<System.Text.Json.JsonElement>(HttpMethod.Post, "v1/auth/device", new{}); new DeviceActivationWindow(d.GetProperty("activationCode").GetString() ?? throw new InvalidOperationException("Missing activation code")){Owner=Window.GetWindow(this)}.ShowDialog(); } catch(Exception ex){ _status.Text=ex.Message; } finally { IsEnabled=true; } },buttons);
        // Does nothing unless an account is loaded in the form and the warning dialog is confirmed
        // with OK.
        Action("Feloldás / Mở khóa phiên", async (_,_) => { if(_id is null)return;if(MessageBox.Show("Chỉ dùng nếu đã chắc chắn nhân viên không còn bán hàng trên máy khác. Mở khóa sẽ vô hiệu phiên cũ.\nCsak beragadt munkamenet helyreállítására!","5T POS",MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return; try{await PosAccount.Request<System.Text.Json.JsonElement>(HttpMethod.Post,$"v1/auth/users/{_id}/unlock",new{});_status.Text=UiLanguage.T("Đã mở khóa / Feloldva");}catch(Exception ex){_status.Text=ex.Message;} },buttons);
        form.Children.Add(new TextBlock{Text="Bỏ tích Aktív để ngừng tài khoản; giữ lại lịch sử bán hàng.\nAz inaktív fiók nem léphet be, a korábbi eladások megmaradnak.",TextWrapping=TextWrapping.Wrap});
        form.Children.Add(_status);
        var border=new Border{Background=Brushes.White,CornerRadius=new CornerRadius(12),Padding=new Thickness(24),Child=grid};
        Content=border;
        // Loaded can fire again when the control is re-added to the visual tree, so the list may
        // be fetched more than once.
        if (loadAccounts) Loaded += async (_, _) => await Refresh();
    }
    /// <summary>
    /// On failure the previous list stays in place and only the status text changes.
    /// </summary>
    private async System.Threading.Tasks.Task Refresh() { try { _users.ItemsSource=await PosAccount.Request<System.Collections.Generic.List<PosUser>>(HttpMethod.Get,"v1/auth/users");}catch(Exception ex){_status.Text=ex.Message;} }
    private async System.Threading.Tasks.Task Save() { IsEnabled=false; try {
        // `_id` chooses between create (POST to the collection) and update (PUT to the user). An
        // indeterminate checkbox is sent as false.
        await PosAccount.Request<System.Text.Json.JsonElement>(_id is null?HttpMethod.Post:HttpMethod.Put,_id is null?"v1/auth/users":$"v1/auth/users/{_id}",new{username=_username.Text,fullName=_full.Text,email=_email.Text,phone=_phone.Text,active=_active.IsChecked==true,manager=_manager.IsChecked==true});
        // Reloading replaces ItemsSource, which clears the selection but keeps `_id` (see the
        // selection handler).
        _status.Text=UiLanguage.T("Đã lưu. / Mentve."); await Refresh();
    }catch(Exception ex){_status.Text=ex.Message;}finally{IsEnabled=true;} }
    /// <summary>
    /// Adds a label above the input in the form and gives the input padding.
    /// </summary>
    private static void Field(string label, Control input, StackPanel form) { form.Children.Add(new TextBlock{Text=label,Margin=new Thickness(0,12,0,4)}); input.Padding=new Thickness(8); form.Children.Add(input); }
    /// <summary>
    /// Each button is wired to its handler once and appended to the shared button row.
    /// </summary>
    private static void Action(string label,RoutedEventHandler action,WrapPanel buttons) { var b=new Button{Content=label,Padding=new Thickness(14),Margin=new Thickness(0,0,8,8)}; b.Click+=action; buttons.Children.Add(b); }
}
