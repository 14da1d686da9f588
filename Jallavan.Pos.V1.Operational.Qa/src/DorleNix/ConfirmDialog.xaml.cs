using System.Windows;

namespace DorleNix;

/// <summary>Collects consequential operator actions with the exact consequence visible at the click point.</summary>
public partial class ConfirmDialog : Window
{
	/// <summary>Configures a modal confirmation for a consequential operator action.</summary>
	public ConfirmDialog(string title, string message, string confirm)
	{
		// The confirm label is supplied by the caller so the button names the exact action.
		InitializeComponent();
		TitleText.Text = title;
		MessageText.Text = message;
		ConfirmButton.Content = confirm;
	}

	/// <summary>Closes the dialog with a positive result.</summary>
	private void Confirm_Click(object s, RoutedEventArgs e) { DialogResult = true; }

	/// <summary>Closes the dialog with a negative result.</summary>
	private void Cancel_Click(object s, RoutedEventArgs e) { DialogResult = false; }
}
