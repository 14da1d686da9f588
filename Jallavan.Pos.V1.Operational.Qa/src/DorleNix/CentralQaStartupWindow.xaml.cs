using System;
using System.Windows;

namespace DorleNix;

/// <summary>Displays central startup steps until the operational QA catalog is loaded.</summary>
public partial class CentralQaStartupWindow : Window
{
	private bool canClose;

	/// <summary>Initializes the startup splash with the current operational release version.</summary>
	internal CentralQaStartupWindow(string version)
	{
		InitializeComponent();
		Release.Text = "Phiên bản " + version;
	}

	/// <summary>Raises displayed progress without reporting work that is not yet complete.</summary>
	internal void Report(int progress, string phase)
	{
		// Progress never moves backwards, even if a later phase reports a lower value.
		StartupProgress.Value = Math.Max(progress, StartupProgress.Value);
		// The percentage follows the clamped bar value, not the raw argument, so the text never
		// drops either.
		Percentage.Text = $"{StartupProgress.Value:0}%";
		Phase.Text = phase;
	}

	/// <summary>Releases the startup guard before opening the normal cashier surface.</summary>
	internal void Finish()
	{
		// The flag must be set before Close, otherwise OnClosing cancels this close too.
		canClose = true;
		Close();
	}

	/// <summary>Prevents an impatient cashier from abandoning startup by closing the splash.</summary>
	protected override void OnClosing(System.ComponentModel.CancelEventArgs e)
	{
		// Any close before Finish is cancelled, including system close requests.
		if (!canClose) e.Cancel = true;
		base.OnClosing(e);
	}
}
