using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Data;

namespace DorleNix;

/// <summary>Renders a borderless secondary window with the cashier's cart lines and total.</summary>
internal sealed class CustomerDisplayWindow : Window
{
	private readonly TextBlock total = new() { FontSize = 64, FontWeight = FontWeights.Bold, HorizontalAlignment = HorizontalAlignment.Right };

	/// <summary>Builds the borderless customer surface and its large legible transaction summary.</summary>
	/// <remarks>It keeps the duplicate display readable from the customer side instead of shrinking the cashier screen.</remarks>
	internal CustomerDisplayWindow(IEnumerable cart)
	{
		// The window is created unactivated and off the taskbar so it never takes keyboard focus
		// from the cashier screen.
		Title = "JALLAVAN POS · Customer display";
		WindowStyle = WindowStyle.None;
		ResizeMode = ResizeMode.NoResize;
		ShowInTaskbar = false;
		ShowActivated = false;
		Background = PosDesign.Brush("#151D27");
		Foreground = PosDesign.Brush("#EEF3FA");
		var root = new DockPanel { Margin = new Thickness(30) };
		var header = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 0, 0, 24) };
		header.Children.Add(PosDialogChrome.Logo(56));
		header.Children.Add(new TextBlock { Text = "JALLAVAN POS", FontSize = 30, FontWeight = FontWeights.SemiBold, Margin = new Thickness(20, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center });
		DockPanel.SetDock(header, Dock.Top);
		root.Children.Add(header);
		// The total card is docked before the scrolling lines so the list fills only the remaining
		// space and the total stays visible.
		var totalCard = new Border { Background = PosDesign.Brush("#202C39"), Padding = new Thickness(24), CornerRadius = new CornerRadius(12), Margin = new Thickness(0, 20, 0, 0) };
		var totalRow = new DockPanel();
		totalRow.Children.Add(new TextBlock { Text = "ÖSSZESEN", FontSize = 25, VerticalAlignment = VerticalAlignment.Center });
		totalRow.Children.Add(total);
		totalCard.Child = totalRow;
		DockPanel.SetDock(totalCard, Dock.Bottom);
		root.Children.Add(totalCard);
		var lines = new ItemsControl { ItemsSource = cart };
		// The row template is built in code; price is docked right and added first, so a long
		// wrapped name cannot push it off screen.
		var row = new FrameworkElementFactory(typeof(DockPanel));
		row.SetValue(MarginProperty, new Thickness(0, 9, 0, 9));
		var price = new FrameworkElementFactory(typeof(TextBlock));
		price.SetValue(DockPanel.DockProperty, Dock.Right);
		price.SetValue(TextBlock.FontSizeProperty, 28.0);
		// Line totals use the same N0 forint format as SetTotal, with no decimals, under the
		// current culture.
		price.SetBinding(TextBlock.TextProperty, new Binding("Total") { StringFormat = "{0:N0} Ft" });
		row.AppendChild(price);
		var name = new FrameworkElementFactory(typeof(TextBlock));
		name.SetValue(TextBlock.FontSizeProperty, 24.0);
		name.SetBinding(TextBlock.TextProperty, new Binding("Name"));
		name.SetValue(TextBlock.TextWrappingProperty, TextWrapping.Wrap);
		row.AppendChild(name);
		var quantity = new FrameworkElementFactory(typeof(TextBlock));
		quantity.SetValue(MarginProperty, new Thickness(12, 0, 12, 0));
		quantity.SetValue(TextBlock.FontSizeProperty, 22.0);
		// Quantity is the last child of the dock panel, so it fills the space left after the price
		// and name.
		quantity.SetBinding(TextBlock.TextProperty, new Binding("Quantity") { StringFormat = "× {0}" });
		row.AppendChild(quantity);
		lines.ItemTemplate = new DataTemplate { VisualTree = row };
		root.Children.Add(new ScrollViewer { Content = lines, VerticalScrollBarVisibility = ScrollBarVisibility.Auto });
		Content = root;
	}

	/// <summary>Shows the same total as the cashier screen.</summary>
	/// <remarks>The shared summary prevents the cashier and customer screens from drifting apart.</remarks>
	internal void SetTotal(decimal amount) { total.Text = $"{amount:N0} Ft"; }

	/// <summary>
	/// SetLastError is set but the shown code never reads the error, so placement failures go
	/// unnoticed.
	/// </summary>
	[DllImport("user32.dll", SetLastError = true)]
	private static extern bool SetWindowPos(nint window, nint after, int x, int y,
		int width, int height, uint flags);

	/// <summary>Anchors the borderless customer surface to the selected display on every call.</summary>
	/// <remarks>The window is moved without changing its z-order or activating it.</remarks>
	internal void Place(PosMonitor monitor)
	{
		// Initial bounds are set through WPF before the first Show so the window opens on the
		// target display.
		if (!IsVisible) { Left = monitor.X; Top = monitor.Y; Width = monitor.Width; Height = monitor.Height; Show(); }
		// Flags 0x0014 keep the z-order and skip activation; coordinates are passed in raw device
		// pixels from the monitor.
		SetWindowPos(new System.Windows.Interop.WindowInteropHelper(this).Handle,
			IntPtr.Zero, monitor.X, monitor.Y, monitor.Width, monitor.Height, 0x0014);
	}
}
