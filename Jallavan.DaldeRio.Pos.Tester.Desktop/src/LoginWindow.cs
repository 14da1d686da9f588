/*
 * Shows a modal sign-in dialog that works in one of two modes, chosen once in the constructor.
 * When the device account is not yet activated, it collects owner details, a setup key and a
 * confirmed password, then calls PosAccount.Bootstrap. Otherwise it sends the username and
 * password to PosAccount.Login. A login reply with SetupRequired turns the same window into a
 * first-password step. Success sets Authenticated and DialogResult, which closes the dialog for
 * the caller, while failures stay on screen as red text in _error.
 */
using System;
using System.Net.Http;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorleNix;

public sealed class LoginWindow : Window
{
    private readonly StackPanel _form = new StackPanel { Margin = new Thickness(32) };
    private readonly TextBox _username = new();
    private readonly TextBox _full = new();
    private readonly TextBox _email = new();
    private readonly TextBox _phone = new();
    private readonly PasswordBox _password = new();
    private readonly PasswordBox _confirm = new();
    private readonly PasswordBox _setupKey = new();
    private readonly TextBlock _error = new() { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick, Margin = new Thickness(0, 12, 0, 0) };
    private readonly Button _submit = new() { Margin = new Thickness(0, 20, 0, 0), Padding = new Thickness(14), Background = Brushes.Firebrick, Foreground = Brushes.White };
    /// <summary>
    /// Read once from PosAccount.IsActivated in the constructor, and both the layout and the server
    /// call made by Submit depend on it. A later activation therefore does not change this window,
    /// which is why the activate button opens a new LoginWindow.
    /// </summary>
    private readonly bool _bootstrap;
    /// <summary>
    /// Becomes true after the server answers with SetupRequired. From then on, Submit requires a
    /// confirmed password of at least 8 characters, sends an empty current password and passes the
    /// typed one as the new password.
    /// </summary>
    private bool _firstPassword;
    public bool Authenticated { get; private set; }

    public LoginWindow()
    {
        Title = "5T MARKET — Bejelentkezés / Đăng nhập"; Width = 530; Height = 760; WindowStartupLocation = WindowStartupLocation.CenterScreen;
        FontFamily = new FontFamily("Segoe UI");
        FontSize = 15;
        _bootstrap = !PosAccount.IsActivated;
        _form.Children.Add(new LanguageButton { HorizontalAlignment = HorizontalAlignment.Right });
        _form.Children.Add(new Image { Source = new BitmapImage(new Uri("pack://application:,,,/Assets/soldaTiaLogo.png")), Height = 85, Margin = new Thickness(0, 0, 0, 14) });
        _form.Children.Add(new TextBlock { Text = _bootstrap ? "Első kezelői fiók / Tạo tài khoản quản lý" : "Bejelentkezés / Đăng nhập", FontSize = 22, FontWeight = FontWeights.Bold, TextWrapping = TextWrapping.Wrap });
        // Prefills the name used last on this device, so only the password is usually needed.
        Add("Felhasználónév / Tên đăng nhập", _username); _username.Text = PosAccount.Device.LastUsername;
        if (_bootstrap) { Add("Teljes név / Họ tên", _full); Add("Email", _email); Add("Telefon / Số điện thoại", _phone); Add("POS_SETUP_KEY / Khóa kích hoạt quản lý", _setupKey); }
        Add("Jelszó / Mật khẩu", _password);
        if (_bootstrap) Add("Jelszó ismét / Nhập lại mật khẩu", _confirm);
        _form.Children.Add(new TextBlock { Text = _bootstrap ? "Adatai ezen a gépen aktiválódnak. / Kích hoạt trên máy này.\nMật khẩu từ 8 ký tự; cần có mạng để đăng nhập." : "Első belépéskor hagyja üresen a jelszót.\nLần đầu đăng nhập nhân viên: để trống mật khẩu.", TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0,12,0,0) });
        _submit.Content = "Bejelentkezés / Đăng nhập";
        _submit.Click += Submit;
        _submit.IsDefault = true;
        _form.Children.Add(_submit);
        _form.Children.Add(_error);
        if (_bootstrap)
        {
            var activate = new Button
            {
                Content = "Cửa hàng đã có tài khoản? Kích hoạt máy này\nVan már kezelői fiók? Gép aktiválása",
                Margin = new Thickness(0,18,0,0), Padding = new Thickness(10)
            };
            // A fresh LoginWindow reads PosAccount.IsActivated again in its own constructor, so it
            // reflects whatever the activation dialog changed. Its result is copied into this
            // window, and if it did not authenticate, this window closes without a DialogResult.
            activate.Click += (_,_) =>
            {
                // A cancelled or unsuccessful activation leaves this window open and unchanged.
                if (new DeviceActivationWindow { Owner = this }.ShowDialog()!=true) return;
                var next = new LoginWindow { Owner = this };
                if (next.ShowDialog()==true && next.Authenticated) { Authenticated = true; DialogResult = true; }
                else Close();
            };
            _form.Children.Add(activate);
        }
        var content = new ScrollViewer { Content = _form, VerticalScrollBarVisibility = ScrollBarVisibility.Auto };
        Content = content;
        // Runs after load so UiLanguage.ApplyTree can walk every control added above.
        Loaded += (_, _) => UiLanguage.ApplyTree(this);
    }

    /// <summary>
    /// Appends a label and then its input to the end of the form. Called after construction, as in
    /// the first-password step, it places the new field below the submit button and the error text.
    /// </summary>
    private void Add(string label, Control input)
    {
        _form.Children.Add(new TextBlock { Text = label, Margin = new Thickness(0,10,0,4) });
        input.Padding = new Thickness(8); _form.Children.Add(input);
    }

    /// <summary>
    /// While the request is awaited, the button is disabled so a second click cannot send another
    /// request, and finally re-enables it on every path through try. An empty username returns
    /// before try, leaving the button as it was.
    /// </summary>
    private async void Submit(object sender, RoutedEventArgs args)
    {
        if (string.IsNullOrWhiteSpace(_username.Text)) { _error.Text = UiLanguage.Choose("Adja meg a felhasználónevet.", "Hãy nhập tên đăng nhập."); _username.Focus(); return; }
        _submit.IsEnabled = false;
        _submit.Content = UiLanguage.Choose("Bejelentkezés folyamatban…", "Đang đăng nhập…");
        _error.Foreground = Brushes.Black;
        _error.Text = UiLanguage.Choose("A szerver válaszára várunk…", "Đang chờ máy chủ xác thực…");
        try
        {
            // Applies only when creating the owner or setting a first password. For example,
            // "abc12345" with an identical confirmation passes, but 7 characters or a mismatch
            // throws. The generic catch then shows the message, and Explain passes it through
            // unchanged.
            if ((_bootstrap || _firstPassword) && (_password.Password.Length < 8 || _password.Password != _confirm.Password))
                throw new InvalidOperationException("Mật khẩu cần ít nhất 8 ký tự và hai ô phải giống nhau. / Legalább 8 karakter, azonos jelszavak.");
            if (_bootstrap)
                await PosAccount.Bootstrap(_username.Text, _full.Text, _email.Text, _phone.Text, _password.Password, _setupKey.Password);
            else
            {
                // Passing null as the new password marks an ordinary login.
                var result = await PosAccount.Login(_username.Text, _firstPassword ? "" : _password.Password, _firstPassword ? _password.Password : null);
                if (result.SetupRequired)
                {
                    // Disabling the username field keeps the account fixed while the new password
                    // is set. Returning here leaves the window open for a second submit.
                    _firstPassword = true;
                    _username.IsEnabled = false;
                    _password.Clear();
                    // _confirm was never added in login mode, so this is where it first enters the
                    // form.
                    Add("Új jelszó ismét / Nhập lại mật khẩu mới", _confirm);
                    _error.Text = UiLanguage.T("Hãy đặt mật khẩu mới rồi bấm Đăng nhập. / Adjon meg új jelszót.");
                    _password.Focus();
                    return;
                }
            }
            // On a window shown with ShowDialog, setting DialogResult closes it and returns true
            // to the caller.
            Authenticated = true; DialogResult = true;
        }
        catch (OperationCanceledException)
        {
            // A timeout is reported separately so the operator does not read it as a wrong
            // password.
            _error.Foreground = Brushes.Firebrick;
            _error.Text = UiLanguage.Choose("A szerver nem válaszolt időben. Ellenőrizze a kapcsolatot; ez nem jelent hibás jelszót.", "Máy chủ chưa phản hồi kịp. Hãy kiểm tra kết nối; đây không phải kết luận sai mật khẩu.");
        }
        catch (HttpRequestException)
        {
            _error.Foreground = Brushes.Firebrick;
            _error.Text = UiLanguage.Choose("Nem sikerült kapcsolódni a szerverhez. Ellenőrizze az internetet.", "Không kết nối được máy chủ. Hãy kiểm tra mạng.");
        }
        catch (Exception e)
        {
            _error.Foreground = Brushes.Firebrick;
            _error.Text = UiLanguage.T(Explain(e.Message));
        }
        finally
        {
            _submit.Content = UiLanguage.T("Bejelentkezés / Đăng nhập");
            _submit.IsEnabled = true;
        }
    }

    /// <summary>
    /// Turns known server error codes into bilingual text. Any other message, including the local
    /// password-rule text, is returned unchanged before being passed to UiLanguage.T.
    /// </summary>
    private static string Explain(string error) => error switch
    {
        "account_already_logged_in" => "Tài khoản đang được dùng trên máy khác. Máy đó vẫn tiếp tục bán hàng. / A fiók már be van jelentkezve.",
        "invalid_credentials" => "Sai tên đăng nhập hoặc mật khẩu. / Hibás felhasználónév vagy jelszó.",
        "invalid_setup_key" => "Khóa kích hoạt quản lý chưa đúng. Kiểm tra POS_SETUP_KEY trên máy chủ. / Hibás aktiválási kulcs.",
        "owner_already_created" => "Đã có tài khoản quản lý. Máy này cần được quản lý kích hoạt. / Kezelői fiók már létezik.",
        "first_login_on_assigned_device" => "Hãy đặt mật khẩu lần đầu trên máy đã tạo tài khoản này. / Első belépés az engedélyezett gépen.",
        _ => error
    };
}
