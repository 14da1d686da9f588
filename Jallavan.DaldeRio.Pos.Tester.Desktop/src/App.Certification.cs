namespace DorleNix;

public partial class App
{
    /// <summary>All non-deposit units in the workspace cart.</summary>
    internal static decimal WorkspaceCartQuantity(MainWindow w) => w.AcceptanceCart.Where(x => !x.IsDrs).Sum(x => (decimal)x.Quantity);

    /// <summary>Records one measured certification latency in the startup audit, in whole milliseconds.</summary>
    internal static void RecordCertificationLatency(string label, TimeSpan elapsed) =>
        TesterStartupAudit.Write("certification-latency", "MEASURED", $"{label}_{elapsed.TotalMilliseconds:0}ms");

    private sealed partial class CertificationBusinessConflictCentral
    {
        /// <summary>How many saves were attempted (and refused).</summary>
        public int SaveCalls { get; private set; }
    }
}
