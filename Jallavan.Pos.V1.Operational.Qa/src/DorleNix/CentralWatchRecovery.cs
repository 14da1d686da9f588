using System;
using System.Threading;
using System.Threading.Tasks;

namespace DorleNix;

/// <summary>Owns bounded recovery for the cashier's central catalog watch.</summary>
/// <remarks>A failed request is an availability problem; publishing unverified data would be a correctness bug.</remarks>
internal static class CentralWatchRecovery
{
	/// <summary>Repeats the watch until shutdown or until a reload is required.</summary>
	/// <param name="watch">Abortable watch for the selected branch.</param>
	/// <param name="reconnecting">Neutral UI notification while holding the last verified catalog.</param>
	/// <param name="requiresReload">Checked before each wait so a published change is handled immediately.</param>
	/// <param name="ct">Caller-owned shutdown or branch-switch cancellation.</param>
	/// <param name="delay">Replaceable wait primitive for deterministic tests.</param>
	/// <remarks>The wait doubles after each failure, up to 30 seconds.</remarks>
	internal static async Task RunAsync(Func<CancellationToken, Task> watch, Action reconnecting,
		Func<bool> requiresReload, CancellationToken ct,
		Func<TimeSpan, CancellationToken, Task> delay = null)
	{
		// Task.Delay is used unless a test supplies its own wait.
		delay ??= Task.Delay;
		var retry = TimeSpan.FromSeconds(1);
		while (!ct.IsCancellationRequested)
		{
			// A watch that ends normally is treated like a failure and is retried with the same
			// backoff.
			try { await watch(ct); }
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
			catch { }
			// Cancellation and a pending reload both end the loop before the reconnect notice, so
			// the UI is not told it is reconnecting.
			if (ct.IsCancellationRequested || requiresReload()) return;
			reconnecting();
			try { await delay(retry, ct); }
			catch (OperationCanceledException) when (ct.IsCancellationRequested) { break; }
			// Waits go 1, 2, 4, 8, 16, 30, 30 seconds; the delay is never reset within one run.
			retry = TimeSpan.FromSeconds(Math.Min(30, retry.TotalSeconds * 2));
		}
	}
}
