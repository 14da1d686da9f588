using System;
using System.Diagnostics;
using System.IO;
using System.Windows.Forms;

internal static class Launcher
{
    [STAThread]
    static int Main(string[] args)
    {
        var root = AppDomain.CurrentDomain.BaseDirectory;
        try
        {
            int wait;
            // Any other argument shape skips the wait entirely.
            if (args.Length == 2 && args[0] == "--wait-pid" && int.TryParse(args[1], out wait))
            { try { var old = Process.GetProcessById(wait); using (old) if (!old.WaitForExit(60000)) throw new InvalidOperationException("Phiên bản POS cũ chưa đóng."); } catch (ArgumentException) {} }
            var dotnet = Path.Combine(root, "runtime10", "dotnet.exe");
            var livePos = Path.Combine(root, "app", "Jallavan.Pos.V1.Operational.Qa.dll");
            var centralHost = Path.Combine(root, "runtime10", "dotnet.exe");
            var centralApp = Path.Combine(root, "central", "Jallavan.DaldeRio.Pos.Tester.Desktop.dll");
            var psi = new ProcessStartInfo(dotnet) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = root };
            // The tester app is passed as host path plus dll so the live POS can start it on the
            // same bundled runtime.
            psi.Arguments = Quote(livePos) + " --central-qa-connected " + Quote(centralHost) + " " + Quote(centralApp);
            // The launcher does not wait for the live POS; disposing only releases the handle.
            using (var process = Process.Start(psi)) { if (process == null) throw new InvalidOperationException("Không khởi động được JALLAVAN POS."); }
            return 0;
        }
        catch (Exception ex)
        {
            MessageBox.Show(ex.Message, "JALLAVAN POS", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return 1;
        }
    }
    static string Quote(string value) { return "\"" + value + "\""; }
}
