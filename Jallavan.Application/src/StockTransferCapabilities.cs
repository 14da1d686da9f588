/*
 * Six constant capability strings for stock transfers; as const fields, their values are compiled
 * into each calling assembly.
 */
namespace Jallavan.Application;

public static class StockTransferCapabilities
{
    public const string Create = "TRANSFER_CREATE";
    public const string Submit = "TRANSFER_SUBMIT";
    public const string Dispatch = "TRANSFER_DISPATCH";
    public const string Receive = "TRANSFER_RECEIVE";
    public const string Cancel = "TRANSFER_CANCEL";
    public const string History = "TRANSFER_HISTORY";
}
