/*
 * Declares Protect, which takes a raw token string, and Unprotect, which takes a protected token
 * string; both return strings.
 */
namespace Jallavan.Infrastructure;

public interface IReceiptLookupTokenProtector
{
    string Protect(string rawToken);

    string Unprotect(string protectedToken);
}
