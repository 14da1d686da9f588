namespace DorleNix;

public partial class App
{
    /// <summary>True while the main window's Central link reports ONLINE.</summary>
    internal static bool IsOnline => Current?.MainWindow is MainWindow main && main.CentralOnline;
}
