/*
 * Six constant strings name stocktake capabilities; editing a value changes the key itself, while
 * renaming a field changes only code references.
 */
namespace Jallavan.Application;

public static class StocktakeOperationalCapabilities
{
    public const string Create = "STOCKTAKE_CREATE";
    public const string Count = "STOCKTAKE_COUNT";
    public const string Review = "STOCKTAKE_REVIEW";
    public const string Finalize = "STOCKTAKE_FINALIZE";
    public const string Cancel = "STOCKTAKE_CANCEL";
    public const string History = "STOCKTAKE_HISTORY";
}
