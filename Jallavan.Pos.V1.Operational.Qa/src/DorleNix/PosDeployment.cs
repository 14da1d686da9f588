/*
 * Compile-time constants marking the build as live and naming its data folder and product.
 */
namespace DorleNix;

internal static class PosDeployment
{
    internal const bool IsLive = true;
    internal const string DataDirectory = "POS-Live";
    internal const string ProductName = "JALLAVAN POS";
}
