namespace Jallavan.Pos.Desktop;

public static class PosTesterText
{
    /// <summary>
    /// Window titles carry the edition's product name, e.g. "JALLAVAN POS TESTER · Kategóriák".
    /// </summary>
    public static string Branded(string title) => $"{PosReleaseIdentity.Current.ProductName} · {title}";
}
