/*
 * Looks up fixed Hungarian labels for POS screen keys. Get falls back to returning the key itself,
 * so an unknown key such as "REFUND" is shown as is.
 */
namespace Jallavan.Pos.Desktop.Runtime;

public static class HungarianPosText
{
    private static readonly IReadOnlyDictionary<string, string> Values = new Dictionary<string, string>(StringComparer.Ordinal)
    {
        ["PAY"] = "FIZETÉS",
        ["CONFIRM_PAY"] = "FIZETÉS MEGERŐSÍTÉSE",
        ["BACK_TO_SALES"] = "VISSZA A PÉNZTÁRHOZ",
        ["SEARCH"] = "Terméknév vagy vonalkód",
        ["AMOUNT"] = "ÖSSZEG",
        ["TOTAL"] = "VÉGÖSSZEG"
    };

    public static string Get(string key) => Values.TryGetValue(key, out var value) ? value : key;
}
