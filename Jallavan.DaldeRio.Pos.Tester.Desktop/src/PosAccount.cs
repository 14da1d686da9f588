/*
 * Keeps the device registration and the signed-in user, and sends every API call with their
 * credentials attached. The registration (device id and secret, last username and per-user tokens)
 * lives in a file encrypted with the Windows data-protection API. It is loaded once when the class
 * is first used and rewritten after each login, bootstrap, activation or successful logout. Login,
 * Bootstrap and ActivateDevice all go through Request, which builds a fresh client from the
 * current token and device state, so a token change takes effect on the next call.
 */
using System.ComponentModel;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;

namespace DorleNix;

public static class PosAccount
{
    public const string ApiUrl = "https://pos-api.harborshop.example/";
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    private static readonly string PathName = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "HarborShopPOS", "device-protected.dat");
    /// <summary>
    /// Static initializers run in textual order, so Json and PathName must stay above this line. If
    /// they were declared later, LoadDevice would see them as null. A failed decrypt or parse here
    /// escapes from the type initializer.
    /// </summary>
    public static DeviceRegistration Device { get; private set; } = LoadDevice();
    public static PosUser Current { get; private set; } = new();
    private static string _token = "";

    /// <summary>
    /// Runs an encrypt and decrypt round trip before any secret is stored, and throws if the bytes
    /// do not come back unchanged.
    /// </summary>
    public static void VerifyDeviceProtection()
    {
        byte[] sample = Encoding.UTF8.GetBytes("HarborShop POS local encryption self-test");
        byte[] enciphered = Protect(sample, true);
        byte[] deciphered = Protect(enciphered, false);
        if (!deciphered.SequenceEqual(sample)) throw new InvalidOperationException("Windows device encryption self-test failed");
    }
    public static bool IsActivated => Device.DeviceId.Length > 0;
    public static string MachineLabel => "POS/" + Device.DeviceId;
    /// <summary>
    /// The one handler shared by every client. Clients are created with disposeHandler false, so
    /// disposing a client after each request keeps the pooled connections. Those connections are
    /// renewed every two minutes.
    /// </summary>
    private static readonly SocketsHttpHandler Transport = new()
    {
        ConnectTimeout = TimeSpan.FromSeconds(5),
        PooledConnectionLifetime = TimeSpan.FromMinutes(2)
    };
    public static HttpClient Client()
    {
        var h = new HttpClient(Transport, disposeHandler: false) { BaseAddress = new Uri(ApiUrl), Timeout = TimeSpan.FromSeconds(25) };
        if (_token.Length > 0) h.DefaultRequestHeaders.Authorization = new AuthenticationHeaderValue("Bearer", _token);
        if (IsActivated)
        {
            h.DefaultRequestHeaders.Add("x-device-id", Device.DeviceId);
            h.DefaultRequestHeaders.Add("x-device-secret", Device.DeviceSecret);
        }
        return h;
    }

    public static async Task<T> Request<T>(HttpMethod method, string path, object? body = null, string? setupKey = null, CancellationToken cancellationToken = default)
    {
        using var c = Client();
        using var req = new HttpRequestMessage(method, path);
        if (body is not null) req.Content = JsonContent.Create(body, options: Json);
        if (setupKey is not null) req.Headers.Add("x-setup-key", setupKey);
        using var response = await c.SendAsync(req, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        if (!response.IsSuccessStatusCode)
        {
            var message = $"HTTP {(int)response.StatusCode}";
            // Prefers the server's "error" string. If the body is not JSON, or "error" is missing
            // or not a string, the exception is swallowed. The message then stays as, for example,
            // "HTTP 401".
            try { using var err = JsonDocument.Parse(raw); message = err.RootElement.GetProperty("error").GetString() ?? message; } catch { }
            throw new InvalidOperationException(UiLanguage.T(message));
        }
        return JsonSerializer.Deserialize<T>(raw, Json) ?? throw new InvalidOperationException("Invalid server response");
    }

    public static async Task<AccountReply> Login(string username, string password, string? newPassword = null)
    {
        // Looks up the token saved for this user under the trimmed, lower-cased name. If none is
        // saved, forcedReplace is sent as null. Accept stores tokens under the same lower-cased
        // key.
        Device.RecoveryTokens.TryGetValue(username.Trim().ToLowerInvariant(), out var forcedReplace);
        var reply = await Request<AccountReply>(HttpMethod.Post, "v1/auth/login", new { username, password, newPassword, forcedReplace });
        // A reply that asks for setup is returned without storing its token or user.
        if (!reply.SetupRequired) Accept(reply);
        return reply;
    }

    public static async Task Bootstrap(string username, string fullName, string email, string phone, string password, string setupKey)
    {
        VerifyDeviceProtection();
        var reply = await Request<AccountReply>(HttpMethod.Post, "v1/auth/bootstrap", new { username, fullName, email, phone, password }, setupKey);
        // Writes into the existing registration, so saved tokens and the last username are kept.
        // Accept then persists everything.
        Device.DeviceId = reply.DeviceId;
        Device.DeviceSecret = reply.DeviceSecret;
        Accept(reply);
    }

    public static async Task ActivateDevice(string code)
    {
        if (IsActivated) throw new InvalidOperationException("Máy này đã được kích hoạt. / Ez a gép már aktivált.");
        VerifyDeviceProtection();
        var reply = await Request<AccountReply>(HttpMethod.Post, "v1/auth/activate-device", new { code = code.Trim() });
        if (string.IsNullOrEmpty(reply.DeviceId) || string.IsNullOrEmpty(reply.DeviceSecret)) throw new InvalidOperationException("Invalid activation response");
        var oldDevice = Device;
        // The new registration starts empty, so earlier tokens are dropped. If saving fails, the
        // previous object is restored in memory before rethrowing.
        Device = new DeviceRegistration { DeviceId = reply.DeviceId, DeviceSecret = reply.DeviceSecret };
        try { SaveDevice(); }
        catch { Device = oldDevice; throw; }
    }

    private static void Accept(AccountReply reply)
    {
        _token = reply.Token;
        Current = reply.User;
        Device.LastUsername = Current.Username;
        // The session token is also kept as this user's recovery token, and the next Login sends
        // it as forcedReplace.
        Device.RecoveryTokens[Current.Username.ToLowerInvariant()] = _token;
        SaveDevice();
    }

    public static async Task Logout()
    {
        try
        {
            // Waits at most two seconds for the server. The stored token is removed only if the
            // call succeeds, but the in-memory token is always cleared.
            using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(2));
            await Request<JsonElement>(HttpMethod.Post, "v1/auth/logout", new { }, cancellationToken: timeout.Token);
            Device.RecoveryTokens.Remove(Current.Username.ToLowerInvariant());
            SaveDevice();
        }
        catch { }
        finally { _token = ""; }
    }

    private static DeviceRegistration LoadDevice()
    {
        if (!File.Exists(PathName)) return new DeviceRegistration();
        return JsonSerializer.Deserialize<DeviceRegistration>(Encoding.UTF8.GetString(Protect(File.ReadAllBytes(PathName), false)), Json)
            ?? new DeviceRegistration();
    }

    private static void SaveDevice()
    {
        Directory.CreateDirectory(Path.GetDirectoryName(PathName)!);
        var encrypted = Protect(JsonSerializer.SerializeToUtf8Bytes(Device, Json), true);
        // Writes to a temporary file and then moves it over the real one. An interrupted write
        // leaves the previous file intact.
        File.WriteAllBytes(PathName + ".tmp", encrypted);
        File.Move(PathName + ".tmp", PathName, overwrite: true);
    }

    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptProtectData(ref Blob input, string description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("crypt32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CryptUnprotectData(ref Blob input, nint description, nint entropy, nint reserved, nint prompt, int flags, out Blob output);
    [DllImport("kernel32.dll")] private static extern nint LocalFree(nint p);
    private struct Blob { public int Size; public nint Data; }
    /// <summary>
    /// Copies the bytes into unmanaged memory for the crypt32 call, then copies the result back
    /// into a managed array. The input is freed with FreeHGlobal and the API-allocated output with
    /// LocalFree, including when the call fails. The description is passed only when encrypting.
    /// </summary>
    private static byte[] Protect(byte[] bytes, bool encrypt)
    {
        Blob input = new() { Size = bytes.Length, Data = Marshal.AllocHGlobal(bytes.Length) };
        Blob output = default;
        try
        {
            Marshal.Copy(bytes, 0, input.Data, bytes.Length);
            bool ok = encrypt
                ? CryptProtectData(ref input, "HarborShop POS device", 0, 0, 0, 1, out output)
                : CryptUnprotectData(ref input, 0, 0, 0, 0, 1, out output);
            if (!ok) throw new Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, result.Length);
            return result;
        }
        finally
        {
            Marshal.FreeHGlobal(input.Data);
            if (output.Data != 0) LocalFree(output.Data);
        }
    }
}
