using System.Linq;
using System.Windows.Controls;
using System.Windows.Threading;

namespace DorleNix;

/// <summary>Keeps the changed cart line in the cashier's view.
/// WPF DataGrid's default focus scroll leaves a changed row near the bottom edge, forcing the
/// cashier to search visually after every scan or touch arrow click.</summary>
internal sealed class CartAutoScroll
{
	/// <summary>
	/// Only CartLine items in this grid get their IsLastAdded flag rewritten; other item types are
	/// left untouched.
	/// </summary>
	private readonly DataGrid cart;
	private int revision;

	/// <summary>Stores the cart grid whose lines are revealed.</summary>
	public CartAutoScroll(DataGrid grid)
	{
		cart = grid;
	}

	/// <summary>Marks the given line as the last added one, then selects and scrolls to it once the UI thread is idle.</summary>
	/// <remarks>Dispatcher priority lets layout, selection and focus settle without blocking checkout.</remarks>
	public void Reveal(object item)
	{
		foreach (var line in cart.Items.OfType<CartLine>()) line.IsLastAdded = line == item;
		// Each call bumps the revision so only the latest queued reveal runs; older callbacks see
		// a mismatch and do nothing.
		var requested = ++revision;
		cart.Dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, () =>
		{
			// The line may have been removed before the idle callback runs, so selecting it would
			// fail or select a ghost.
			if (requested != revision || !cart.Items.Contains(item)) return;
			cart.UpdateLayout();
			cart.SelectedItem = item;
			cart.ScrollIntoView(item);
			cart.UpdateLayout();
		});
	}

	/// <summary>Shows the newest product without changing the selection.</summary>
	public void RevealEnd()
	{
		// Bumping the revision cancels any pending Reveal so it cannot jump back to an older line
		// afterwards.
		revision++;
		// An empty cart has no last item to scroll to.
		if (cart.Items.Count == 0) return;
		cart.UpdateLayout();
		cart.ScrollIntoView(cart.Items[cart.Items.Count - 1]);
		cart.UpdateLayout();
	}
}
