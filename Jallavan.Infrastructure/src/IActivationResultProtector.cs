/*
 * Declares Protect and Unprotect, two string-to-string operations that an implementation supplies
 * together.
 */
namespace Jallavan.Infrastructure;

public interface IActivationResultProtector
{
    string Protect(string value);

    string Unprotect(string value);
}
