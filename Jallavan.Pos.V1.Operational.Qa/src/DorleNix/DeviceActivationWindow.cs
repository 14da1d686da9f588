/*
 * Builds a small dialog with two modes. Without an issued code, the user types one and the button
 * sends it to PosAccount.ActivateDevice; on success it sets DialogResult to true. With an issued
 * code, the text box is read-only and the button copies the code to the clipboard instead. The
 * printAgent flag changes only the title and the first explanatory text. The panel's child order
 * matters for that change.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
namespace DorleNix;
public sealed class DeviceActivationWindow : Window {
    public DeviceActivationWindow(string? issuedCode = null, bool printAgent = false) {
        Title = "5T POS — Kích hoạt máy / Gép aktiválása";
        Width = 590; Height = 350; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize; FontSize=15;
        var panel = new StackPanel { Margin = new Thickness(26) };
        panel.Children.Add(new TextBlock {
            Text = issuedCode is null
                ? "Nhập mã do tài khoản quản lý cấp.\nAdja meg a kezelő által kiadott kódot."
                : "Mã chỉ dùng một lần, hết hạn sau 15 phút.\nEgyszer használható kód, 15 percig érvényes.",
            TextWrapping = TextWrapping.Wrap
        });
        // Read-only when a code was issued, so the displayed code cannot be edited before it is
        // copied.
        var code = new TextBox { Text = issuedCode ?? "", IsReadOnly = issuedCode is not null, TextWrapping=TextWrapping.Wrap, Margin=new Thickness(0,18,0,12), Padding=new Thickness(10)}; panel.Children.Add(code);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick};
        var button = new Button { Content = issuedCode is null ? "Kích hoạt / Aktiválás" : "Sao chép mã / Kód másolása", Padding = new Thickness(12), Margin = new Thickness(0,0,0,12)};
        panel.Children.Add(button); panel.Children.Add(message);
        panel.Children.Add(new TextBlock {
            Text = "Không gửi mã này lên ảnh chụp hoặc cho người ngoài.\nNe ossza meg a kódot illetéktelen személlyel.",
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0,12,0,0)
        });
        // The copy branch returns early, so an issued code is never submitted for activation.
        button.Click += async (_, _) => {
            if (issuedCode is not null) { try { Clipboard.SetText(issuedCode); message.Text = "Đã sao chép / Másolva"; } catch (Exception ex) { message.Text = ex.Message; } return; }
            // Disabled while the request is pending, so repeated clicks cannot start a second
            // activation.
            button.IsEnabled = false;
            // Setting DialogResult closes a window opened with ShowDialog. Two server error
            // messages are replaced with a bilingual hint, and any other message is shown
            // unchanged.
            try { await PosAccount.ActivateDevice(code.Text); DialogResult = true; }
            catch (Exception ex) { message.Text = ex.Message is "activation_expired_or_used" or "invalid_activation_code" ? "Mã sai, đã dùng hoặc hết hạn. Xin mã mới từ quản lý. / Hibás vagy lejárt kód." : ex.Message; }
            finally { button.IsEnabled = true; }
        };
        if (printAgent) {
            // The cast relies on the first TextBlock, added before the text box, staying at index
            // 0 in the panel.
            Title="5T Print Agent";
            ((TextBlock)panel.Children[0]).Text=UiLanguage.Choose("Bizalmas Print Agent kulcs. Csak a nyomtatóügynökbe másolja; nem POS-aktiválási vagy dolgozói kód.","Khóa riêng cho Print Agent. Chỉ dán vào ứng dụng in; không phải mã kích hoạt POS hay mã nhân viên.");
        }
        Content = panel;
    }
}
