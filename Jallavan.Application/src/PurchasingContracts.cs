/*
 * Holds purchasing result records and builds and reads prefixed receipt lookup payloads; Create
 * and TryParse share one token check, so any token Create accepts also parses back.
 */
namespace Jallavan.Application;
public sealed record PurchasingCommitResult(Guid ReceivingId, string Reference, bool Replayed);
public sealed record PurchasingFinalizationAvailability(bool Granted, string CapabilityKey, string Reason);
public static class ReceiptLookupPayload
{
    private const string Prefix = "JALLAVAN:RECEIPT:1:";
    public static string Create(string lookupToken) => Prefix + ValidateToken(lookupToken);
    public static bool TryParse(string payload, out string lookupToken)
    {
        lookupToken = "";
        if (!payload.StartsWith(Prefix, StringComparison.Ordinal)) return false;
        // A token that fails the check makes TryParse return false instead of throwing, leaving
        // lookupToken empty.
        try { lookupToken = ValidateToken(payload[Prefix.Length..]); return true; } catch (ArgumentException) { return false; }
    }
    private static string ValidateToken(string token)
    {
        // For example, a 31-character token or one containing '.' is rejected.
        if (token.Length is < 32 or > 128 || token.Any(c => !char.IsAsciiLetterOrDigit(c) && c is not '-' and not '_'))
            throw new ArgumentException("Invalid receipt lookup token.");
        return token;
    }
}
