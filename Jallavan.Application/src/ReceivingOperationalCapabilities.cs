/*
 * Holds the capability key string for receiving finalization.
 */
namespace Jallavan.Application;

public static class ReceivingOperationalCapabilities
{
    public const string Finalize = "RECEIVING_FINALIZE";
}
