/*
 * Keeps this POS computer's registration and the signed-in user as static state, sends JSON
 * requests to the server API, and stores the registration on disk encrypted with Windows DPAPI. A
 * device gets its id and secret from ActivateDevice or Bootstrap. Login and Bootstrap then pass
 * the server reply to Accept, which records the bearer token, the user and a per-user recovery
 * token, and saves the registration. Every request is built through Client, which adds the token
 * and device headers that are current at that moment. Logout clears the token locally even when
 * the server call fails.
 */
using System.ComponentModel;
using System.IO;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;

namespace DorleNix;

/// <summary>
/// A user profile as returned by the server; for example, FullName "Till 1", Username "till1" and
/// Active false give "Till 1 (till1) — inactive".
/// </summary>
public sealed class PosUser
{
    public long Id { get; set; }
    public string Username { get; set; } = "";
    public string FullName { get; set; } = "";
    public string Email { get; set; } = "";
    public string Phone { get; set; } = "";
    public string Role { get; set; } = "staff";
    public bool Active { get; set; } = true;
    public override string ToString() => FullName + " (" + Username + ")" + (Active ? "" : " — inactive");
}

/// <summary>
/// The reply shape shared by the login, bootstrap and activation endpoints; when SetupRequired is
/// true, Login returns the reply without adopting its token or user.
/// </summary>
public sealed class AccountReply
{
    public bool SetupRequired { get; set; }
    public string Token { get; set; } = "";
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public PosUser User { get; set; } = new();
}

/// <summary>
/// The state that SaveDevice persists; RecoveryTokens is keyed by lower-cased username and holds
/// the last session token stored for that user on this device.
/// </summary>
public sealed class DeviceRegistration
{
    public string DeviceId { get; set; } = "";
    public string DeviceSecret { get; set; } = "";
    public string LastUsername { get; set; } = "";
    public string RecoveryToken { get; set; } = "";
    public Dictionary<string, string> RecoveryTokens { get; set; } =
        new(StringComparer.OrdinalIgnoreCase);
}

public static class PosAccount
{
    /// <summary>
    /// Only this class can replace these two; ActivateDevice swaps Device for a new instance, while
    /// Accept and Bootstrap change the existing one.
    /// </summary>
    public static DeviceRegistration Device { get; private set; } = new();
    public static PosUser Current { get; private set; } = new();

    // Wraps the device registration in Windows DPAPI so a copy in another account/PC cannot be read.
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string description, IntPtr entropy, IntPtr reserved,
        IntPtr prompt, int flags, out Blob output);

    /// <summary>
    /// The decrypt counterpart of CryptProtectData; both are called with flags 1
    /// (CRYPTPROTECT_UI_FORBIDDEN), so DPAPI never shows a prompt.
    /// </summary>
    [DllImport("crypt32.dll", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy,
        IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    /// <summary>
    /// Frees the output buffer that DPAPI allocates; Protect calls it after copying the result out.
    /// </summary>
    [DllImport("kernel32.dll")] private static extern IntPtr LocalFree(IntPtr p);
    /// <summary>
    /// Web defaults use camelCase property names and case-insensitive matching when reading, for
    /// both request bodies and replies.
    /// </summary>
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    public const string ApiUrl = "https://pos-api.demo-shop.example/";
    /// <summary>
    /// SaveDevice writes a ".tmp" file next to this path first and then moves it into place.
    /// </summary>
    private static readonly string PathName = Path.Combine(Jallavan.M2.CandidatePaths.Root, "device-protected.dat");
    /// <summary>
    /// The bearer token for the current session; an empty string means no Authorization header is
    /// sent. Accept sets it and Logout clears it.
    /// </summary>
    private static string _token = "";
    /// <summary>
    /// One handler shared by every client that Client creates; it is passed with disposeHandler
    /// false, so disposing a client leaves the handler usable.
    /// </summary>
    private static readonly HttpMessageHandler Transport = new Jallavan.M2.DenyNetworkHandler();

    /// <summary>
    /// Sets a placeholder cashier with Id 0; no token or device state is changed.
    /// </summary>
    public static void ConfigureLiveIdentity()
    {
        Current = new PosUser { Id = 0, Username = "cashier", FullName = "Pénztáros", Role = "staff" };
    }

    public static void ConfigureSmokeIdentity()
    {
        // This runs before Current is replaced, so if it throws, the previous identity stays.
        Jallavan.M2.Smoke.RequireMode();
        Current = new PosUser
        {
            Id = -100,
            Username = "synthetic-m2",
            FullName = "SYNTHETIC QA ONLY",
            Role = "staff"
        };
    }

    /// <summary>
    /// Any non-empty DeviceId counts as activated; the secret is not checked here.
    /// </summary>
    public static bool IsActivated => Device.DeviceId.Length > 0;
    /// <summary>
    /// For example, DeviceId "abc" gives "POS/abc".
    /// </summary>
    public static string MachineLabel => "POS/" + Device.DeviceId;

    /// <summary>
    /// Encrypts a fixed probe, decrypts the result and compares the bytes. A DPAPI failure throws
    /// Win32Exception from Protect; a mismatch throws here. Bootstrap and ActivateDevice run this
    /// before contacting the server.
    /// </summary>
    public static void VerifyDeviceProtection()
    {
        var probe = Encoding.UTF8.GetBytes("Demo POS local encryption self-test");
        if (!Protect(Protect(probe, true), false).SequenceEqual(probe))
            throw new InvalidOperationException("Windows device encryption self-test failed");
    }

    public static HttpClient Client()
    {
        // A new client is made for each request, so the token and device headers reflect the state
        // at that moment; requests time out after 25 seconds.
        var c = new HttpClient(Transport, false) { BaseAddress = new Uri(ApiUrl), Timeout = TimeSpan.FromSeconds(25) };
        if (_token.Length > 0)
            c.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        // Device headers are added only once a DeviceId exists, so activation and bootstrap
        // requests go out without them.
        if (IsActivated)
        {
            // The computer proves possession of its server-issued secret for every request.
            c.DefaultRequestHeaders.Add("x-device-id", Device.DeviceId);
            c.DefaultRequestHeaders.Add("x-device-secret", Device.DeviceSecret);
        }
        return c;
    }

    /// <summary>
    /// Sends one request and deserializes the reply body into T. On a non-success status, it uses
    /// the JSON "error" string if the body has one, otherwise "HTTP 404" and the like, and throws
    /// it translated through UiLanguage.T.
    /// </summary>
    public static async Task<T> Request<T>(HttpMethod method, string path, object? body = null, string? setupKey = null,
        CancellationToken cancellationToken = default)
    {
        using var c = Client();
        using var req = new HttpRequestMessage(method, path);
        if (body != null) req.Content = JsonContent.Create(body, options: Json);
        // The setup key goes in a header rather than in the JSON body.
        if (setupKey != null) req.Headers.Add("x-setup-key", setupKey);
        using var response = await c.SendAsync(req, cancellationToken);
        var text = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var error = $"HTTP {(int)response.StatusCode}";
            try
            {
                using var doc = JsonDocument.Parse(text);
                // If the body is not JSON or has no "error" string, the empty catch keeps the
                // "HTTP nnn" text.
                error = doc.RootElement.GetProperty("error").GetString() ?? error;
            }
            catch { }
            throw new InvalidOperationException(UiLanguage.T(error));
        }
        // A body of literally "null" deserializes to null and is rejected here.
        return JsonSerializer.Deserialize<T>(text, Json) ?? throw new InvalidOperationException("Invalid server response");
    }

    public static async Task<AccountReply> Login(string username, string password, string? newPassword = null)
    {
        // The lookup uses the trimmed, lower-cased username; if no token is stored, recoveryToken
        // stays null and is sent as null.
        _ = Device.RecoveryTokens.TryGetValue(username.Trim().ToLowerInvariant(), out var recoveryToken);
        var reply = await Request<AccountReply>(HttpMethod.Post, "v1/auth/login",
            new { username, password, newPassword, recoveryToken });
        // A reply that asks for setup is returned untouched, so no token or user is adopted yet.
        if (!reply.SetupRequired)
            Accept(reply);
        return reply;
    }

    public static async Task Bootstrap(string username, string fullName, string email, string phone, string password,
        string setupKey)
    {
        VerifyDeviceProtection();
        var reply = await Request<AccountReply>(HttpMethod.Post, "v1/auth/bootstrap",
            new { username, fullName, email, phone, password }, setupKey);
        // The device id and secret are set before Accept, so the single SaveDevice inside Accept
        // persists them together with the token.
        Device.DeviceId = reply.DeviceId;
        Device.DeviceSecret = reply.DeviceSecret;
        Accept(reply);
    }

    public static async Task ActivateDevice(string code)
    {
        if (IsActivated)
            throw new InvalidOperationException("Máy này đã được kích hoạt. / Ez a gép már aktivált.");
        VerifyDeviceProtection();
        // The code is trimmed before sending, so stray whitespace around it is not sent.
        var reply = await Request<AccountReply>(HttpMethod.Post, "v1/auth/activate-device", new { code = code.Trim() });
        if (string.IsNullOrEmpty(reply.DeviceId) || string.IsNullOrEmpty(reply.DeviceSecret))
            throw new InvalidOperationException("Invalid activation response");

        // The registration is replaced wholesale, which drops any LastUsername and recovery
        // tokens. If saving fails, the old object is restored so memory matches the file, and the
        // error is rethrown.
        var original = Device;
        Device = new DeviceRegistration { DeviceId = reply.DeviceId, DeviceSecret = reply.DeviceSecret };
        try { SaveDevice(); }
        catch { Device = original; throw; }
    }

    /// <summary>
    /// Adopts a successful reply: stores the token, makes its user current, records that user as
    /// the last login, and keeps the session token as that user's recovery token. SaveDevice runs
    /// last, so a save failure propagates to the caller after the in-memory state has already
    /// changed.
    /// </summary>
    private static void Accept(AccountReply reply)
    {
        _token = reply.Token;
        Current = reply.User;
        Device.LastUsername = Current.Username;
        Device.RecoveryTokens[Current.Username.ToLowerInvariant()] = _token;
        SaveDevice();
    }

    public static async Task Logout()
    {
        // The server call gets only two seconds. Any failure or timeout is swallowed, so the
        // stored recovery token is removed only when logout succeeds, while the local token is
        // cleared either way.
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
        try
        {
            await Request<JsonElement>(HttpMethod.Post, "v1/auth/logout", new { },
                cancellationToken: timeout.Token);
            Device.RecoveryTokens.Remove(Current.Username.ToLowerInvariant());
            SaveDevice();
        }
        catch { }
        _token = "";
    }

    private static DeviceRegistration LoadDevice()
    {
        // A missing file yields an empty, unactivated registration; a decrypted body of JSON null
        // does the same.
        if (!File.Exists(PathName)) return new DeviceRegistration();
        return JsonSerializer.Deserialize<DeviceRegistration>(Encoding.UTF8.GetString(Protect(File.ReadAllBytes(PathName), false)), Json)
               ?? new DeviceRegistration();
    }

    private static void SaveDevice()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        // The JSON is serialized from the current Device and encrypted as a whole before anything
        // touches the disk.
        var encrypted = Protect(JsonSerializer.SerializeToUtf8Bytes(Device, Json), true);
        // The file is written in full to a temporary file and then moved over the target, so a
        // failed write leaves the previous file in place.
        File.WriteAllBytes(PathName + ".tmp", encrypted);
        File.Move(PathName + ".tmp", PathName, true);
    }

    private static byte[] Protect(byte[] bytes, bool encrypt)
    {
        // DPAPI reads from unmanaged memory, so the input is copied into a block allocated with
        // AllocHGlobal.
        var input = new Blob { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        var result = new Blob();
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            var ok = encrypt
                ? CryptProtectData(ref input, "Demo POS device", IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out result)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, 1, out result);
            // The Win32 error code is captured right after the call, which SetLastError = true
            // makes available.
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var output = new byte[result.Size];
            Marshal.Copy(result.Data, output, 0, output.Length);
            return output;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            // The output buffer is freed only if DPAPI allocated one; the input block is always
            // freed.
            if (result.Data != IntPtr.Zero) LocalFree(result.Data);
        }
    }

    /// <summary>
    /// Mirrors the Win32 DATA_BLOB layout: a byte count followed by a pointer.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct Blob { public int Size; public IntPtr Data; }
}
