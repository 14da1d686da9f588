/*
 * Defines settable data shapes for a POS user, an account reply carrying a token, device identity
 * and user, and a device's stored registration, each defaulting strings to empty and objects to
 * new instances.
 */
namespace DorleNix;

public sealed class PosUser
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Role { get; set; } = "staff";
    public bool Active { get; set; } = true;

    public override string ToString()
    {
        // Shows full name with username in parentheses, and adds a marker only for inactive users.
        return FullName + " (" + Username + ")" + (Active ? "" : " — inactive");
    }
}

public sealed class AccountReply
{
    public bool SetupRequired { get; set; }
    public string Token { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public PosUser User { get; set; } = new();
}

public sealed class DeviceRegistration
{
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public string LastUsername { get; set; } = "";
    public string RecoveryToken { get; set; } = "";
    /// <summary>
    /// Recovery tokens are keyed case-insensitively, so names differing only in letter case share
    /// one entry.
    /// </summary>
    public Dictionary<string, string> RecoveryTokens { get; set; } = new(StringComparer.OrdinalIgnoreCase);
}
