using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using Jallavan.Application;

namespace DorleNix;

public partial class MainWindow
{
    /// <summary>The single-sale recovery page's state: its window, controls and the dry-run intent.</summary>
    private sealed partial class SaleRecoveryPage
    {
        public MainWindow mainWindow = null!;
        public Selector targets = null!;
        public CheckBox attestation = null!;
        public TextBox reason = null!, evidence = null!;
        public TextBlock status = null!;
        public Button apply = null!;
        public RemediationIntent? intent;
        private bool busy;

        /// <summary>
        /// Runs one step at a time (a click while a step runs is ignored); a failure shows only the
        /// safe operator outcome and leaves apply disabled.
        /// </summary>
        private async Task RunExclusiveAsync(Func<Task> work)
        {
            if (busy) return;
            busy = true;
            try { await work(); }
            catch (Exception exception) { status.Text = SafeOperatorOutcome(exception); apply.IsEnabled = false; }
            finally { busy = false; }
        }
    }
}
