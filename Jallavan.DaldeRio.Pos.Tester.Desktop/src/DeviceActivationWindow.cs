/*
 * Builds, in code, a small bilingual window with two modes. With no issuedCode the user types a
 * code, and the button calls PosAccount.ActivateDevice and closes with a true DialogResult on
 * success. With a code, the text is read-only and the button only copies it to the clipboard. The
 * printAgent flag relabels the window for a print-agent key.
 */
using System;
using System.Text.Json;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace DorleNix;

public sealed class DeviceActivationWindow : Window
{
    public DeviceActivationWindow(string? issuedCode = null, bool printAgent = false)
    {
        Title = "5T POS — Kích hoạt máy / Gép aktiválása";
        Width = 590; Height = 350; WindowStartupLocation = WindowStartupLocation.CenterOwner;
        ResizeMode = ResizeMode.NoResize; FontSize = 15;
        var root = new StackPanel { Margin = new Thickness(26) };
        root.Children.Add(new TextBlock
        {
            Text = issuedCode == null
                ? "Nhập mã do tài khoản quản lý cấp.\nAdja meg a kezelő által kiadott kódot."
                : "Mã chỉ dùng một lần, hết hạn sau 15 phút.\nEgyszer használható kód, 15 percig érvényes.",
            TextWrapping = TextWrapping.Wrap
        });
        // A supplied code is shown read-only so it can be copied but not edited; an empty box is
        // for typing.
        var code = new TextBox { Text = issuedCode ?? "", IsReadOnly = issuedCode != null,
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 18, 0, 12), Padding = new Thickness(10) };
        root.Children.Add(code);
        var message = new TextBlock { TextWrapping = TextWrapping.Wrap, Foreground = Brushes.Firebrick };
        var button = new Button { Content = issuedCode == null ? "Kích hoạt / Aktiválás" : "Sao chép mã / Kód másolása",
            Padding = new Thickness(12), Margin = new Thickness(0, 0, 0, 12) };
        root.Children.Add(button);
        root.Children.Add(message);
        root.Children.Add(new TextBlock
        {
            Text = "Không gửi mã này lên ảnh chụp hoặc cho người ngoài.\nNe ossza meg a kódot illetéktelen személlyel.",
            TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 12, 0, 0)
        });
        button.Click += async (_, _) =>
        {
            // Copy mode returns early, so a shown code is never sent to ActivateDevice. Clipboard
            // failures are shown in the message line instead of being thrown.
            if (issuedCode != null)
            {
                try { Clipboard.SetText(issuedCode); message.Text = "Đã sao chép / Másolva"; }
                catch (Exception exception) { message.Text = exception.Message; }
                return;
            }
            // The button stays disabled while the request runs so it cannot be sent twice. The
            // finally block re-enables it after a failure.
            button.IsEnabled = false;
            try { await PosAccount.ActivateDevice(code.Text); DialogResult = true; }
            catch (Exception exception)
            {
                // Two known error messages map to one bilingual hint; any other message is shown
                // as is.
                message.Text = exception.Message is "activation_expired_or_used" or "invalid_activation_code"
                    ? "Mã sai, đã dùng hoặc hết hạn. Xin mã mới từ quản lý. / Hibás vagy lejárt kód."
                    : exception.Message;
            }
            finally { button.IsEnabled = true; }
        };
        // Children[0] is the first TextBlock added above, so its text is replaced here. Reordering
        // the children would break this cast.
        if (printAgent)
        {
            Title = "5T Print Agent";
            ((TextBlock)root.Children[0]).Text = UiLanguage.Choose(
                "Bizalmas Print Agent kulcs. Csak a nyomtatóügynökbe másolja; nem POS-aktiválási vagy dolgozói kód.",
                "Khóa riêng cho Print Agent. Chỉ dán vào ứng dụng in; không phải mã kích hoạt POS hay mã nhân viên.");
        }
        Content = root;
    }
}
