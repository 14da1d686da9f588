/*
 * Modal three-way prompt. Choice is 0 for cancel, 1 for discard and 2 for save. Setting
 * DialogResult closes the dialog, and it is true only for discard and save.
 */
using System.Windows;
using System.Windows.Controls;

namespace DorleNix;

public partial class UnsavedChangesDialog : Window
{
    public int Choice { get; private set; }
    public UnsavedChangesDialog() { InitializeComponent(); }

    private void Cancel_Click(object s, RoutedEventArgs e)  { Choice = 0; DialogResult = false; }
    private void Discard_Click(object s, RoutedEventArgs e) { Choice = 1; DialogResult = true; }
    private void Save_Click(object s, RoutedEventArgs e)    { Choice = 2; DialogResult = true; }
}
