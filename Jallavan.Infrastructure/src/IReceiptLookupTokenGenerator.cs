/*
 * Declares Generate, which takes no input and returns a receipt lookup token as a string.
 */
namespace Jallavan.Infrastructure;

public interface IReceiptLookupTokenGenerator
{
    string Generate();
}
