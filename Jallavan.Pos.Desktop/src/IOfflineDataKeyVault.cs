/*
 * Contract for reading, writing and deleting string values by target.
 */
using System.Security.Cryptography;

namespace Jallavan.Pos.Desktop;

public interface IOfflineDataKeyVault
{
    string? Read(string target);
    void Write(string target, string value);
    void Delete(string target);
}
