/*
 * Modal confirm/cancel dialog whose title, message and confirm label come from the caller. Each
 * button sets DialogResult, which closes it and becomes the ShowDialog result.
 */
using System.Windows;

namespace DorleNix;

public partial class ConfirmDialog : Window
{
    public ConfirmDialog(string title, string message, string confirm)
    {
        InitializeComponent();
        TitleText.Text = title;
        MessageText.Text = message;
        ConfirmButton.Content = confirm;
    }

    private void Confirm_Click(object s, RoutedEventArgs e) => DialogResult = true;
    private void Cancel_Click(object s, RoutedEventArgs e) => DialogResult = false;
}
