/*
 * Checks a release manifest for a newer POS QA build, then downloads, verifies and silently runs
 * its installer. CheckAsync fetches manifest.json under ReleaseRoot, validates every field, and
 * keeps a strictly newer release in LastFound. InstallAsync streams the named installer to a
 * randomly named file while hashing it, compares length and SHA-256 with that Release, runs it
 * with --quiet, and returns the new version's launcher path. InstallAsync does not revalidate the
 * record, so it relies on the checks CheckAsync made. Both methods share one HttpClient and set
 * their own deadlines.
 */
using System.ComponentModel;
using System.Net;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;

namespace Jallavan.M2;

/// <summary>
/// Verifies POS QA release metadata and installs only the exact bytes
/// described by that metadata.
/// </summary>
internal static class CentralQaUpdate
{
    /// <summary>The release folder: JALLAVAN_POS_RELEASES_URL when set (with a closing '/'), else the published one.</summary>
    private static readonly Uri ReleaseRoot = new(Environment.GetEnvironmentVariable("JALLAVAN_POS_RELEASES_URL") is { Length: > 0 } root
        ? root : "https://releases.example/live-pos-releases/");
    /// <summary>
    /// Redirects are not followed, so a 3xx answer fails EnsureSuccessStatusCode instead of
    /// fetching from another host. There is no client-wide timeout because each call passes its own
    /// cancellation deadline.
    /// </summary>
    private static readonly HttpClient Client = new(new HttpClientHandler
    { AllowAutoRedirect = false, UseCookies = false })
    { Timeout = Timeout.InfiniteTimeSpan };
    /// <summary>
    /// The assembly version is the baseline that a manifest version must exceed to count as an
    /// update.
    /// </summary>
    private static readonly Version Current =
        typeof(CentralQaUpdate).Assembly.GetName().Version!;
    internal static string InstalledVersion => Current.ToString();
    /// <summary>The release the last check found newer than this one, else null.</summary>
    internal static Release? LastFound { get; private set; }

    internal static async Task<Release?> CheckAsync()
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(15));
        using var response = await Client.GetAsync(
            new Uri(ReleaseRoot, "manifest.json"), HttpCompletionOption.ResponseHeadersRead, timeout.Token);
        if (response.StatusCode == HttpStatusCode.NotFound)
            throw new IOException("Kênh phát hành POS QA trên Netcup chưa được cấu hình.");
        response.EnsureSuccessStatusCode();
        // The buffer is one byte larger than the 4096-byte limit. For example, a 4096-byte
        // manifest reads 4096 and passes, while anything longer fills all 4097 bytes and is
        // rejected without being parsed.
        var buffer = new byte[4096 + 1];
        await using var stream = await response.Content.ReadAsStreamAsync(timeout.Token);
        int read = await stream.ReadAtLeastAsync(buffer, buffer.Length, false, timeout.Token);
        if (read == buffer.Length) throw new InvalidDataException("Thông tin bản phát hành quá dài.");
        var release = JsonSerializer.Deserialize<Release>(buffer.AsSpan(0, read));
        // The version must round-trip exactly. "1.2.0" passes, but "01.2" parses to 1.2, prints as
        // "1.2" and fails. Size must be between 1 byte and 1 GiB, and the hash must be 64 hex
        // characters.
        if (release is null || release.Product != "JALLAVAN-POS-QA-CENTRAL" ||
            !Version.TryParse(release.Version, out var version) || version.ToString() != release.Version ||
            release.Bytes is <= 0 or > 1024L * 1024L * 1024L || release.Sha256 is not { Length: 64 } ||
            !release.Sha256.All(char.IsAsciiHexDigit))
            throw new InvalidDataException("Thông tin bản phát hành POS QA không hợp lệ.");
        // A manifest that is valid but not newer clears LastFound. A throw above leaves the
        // previous value in place.
        LastFound = version > Current ? release : null;
        return LastFound;
    }

    internal static async Task<string> InstallAsync(Release release, Action<int, string> report)
    {
        using var timeout = new CancellationTokenSource(TimeSpan.FromMinutes(8));
        var ct = timeout.Token;
        var installerName = "JALLAVAN-POS-QA-Central-" + release.Version + "-Setup.exe";
        // The random name keeps downloads apart, and FileMode.CreateNew makes the open fail
        // instead of overwriting an existing file.
        string file = Path.Combine(CandidatePaths.Root, Guid.NewGuid().ToString("N") + ".exe");
        try
        {
            report(0, "Đang tải bản cập nhật…");
            using (var response = await Client.GetAsync(
                new Uri(ReleaseRoot, installerName), HttpCompletionOption.ResponseHeadersRead, ct))
            {
                response.EnsureSuccessStatusCode();
                // Content-Length is checked only when the server sends it. Otherwise the running
                // total below enforces the size.
                if (response.Content.Headers.ContentLength is { } transferLength &&
                    transferLength != release.Bytes)
                    throw new InvalidDataException("Kích thước bộ cài không khớp.");
                using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
                await using var source = await response.Content.ReadAsStreamAsync(ct);
                await using var target = new FileStream(file, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                var buffer = new byte[64 * 1024];
                long total = 0;
                var lastPercent = 0;
                while (await source.ReadAsync(buffer, ct) is int read and > 0)
                {
                    total += read;
                    if (total > release.Bytes) throw new InvalidDataException("Kích thước bộ cài không khớp.");
                    hash.AppendData(buffer, 0, read);
                    await target.WriteAsync(buffer.AsMemory(0, read), ct);
                    var percent = (int)(total * 95 / release.Bytes);
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        report(percent, "Đang tải bản cập nhật…");
                    }
                }
                // ToHexString returns uppercase, so the manifest hash is compared without regard
                // to case.
                if (total != release.Bytes ||
                    !Convert.ToHexString(hash.GetHashAndReset()).Equals(release.Sha256,
                        StringComparison.OrdinalIgnoreCase))
                    throw new InvalidDataException("Mã kiểm tra của bộ cài không khớp.");
            }
            // By this point the using block has closed the file stream, so the installer runs from
            // a fully written, closed file.
            report(96, "Đã xác minh bộ cài · đang cài đặt…");
            using var installer = Process.Start(new ProcessStartInfo(file)
            {
                UseShellExecute = false,
                Arguments = "--quiet"
            }) ?? throw new IOException("Không chạy được bộ cài POS QA.");
            await installer.WaitForExitAsync();
            if (installer.ExitCode != 0) throw new IOException("Bộ cài chưa hoàn tất cập nhật.");
            string launcher = Path.Combine(Environment.GetFolderPath(
                Environment.SpecialFolder.LocalApplicationData), "JALLAVAN", "POS-QA-Central",
                "qa-central-sync-" + release.Version, "Jallavan.Pos.QA.exe");
            if (!File.Exists(launcher)) throw new IOException("Không tìm thấy lối khởi động của phiên bản mới.");
            report(100, "Đã cài đặt · đang mở lại POS…");
            return launcher;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode is 225 or 226)
        {
            // These two native error codes are the only Win32 failures turned into the Windows
            // Security message. Every other error propagates unchanged.
            throw new IOException("Windows Security đã chặn bộ cài. Xem Lịch sử bảo vệ trong Windows Security và gửi tên phát hiện để kiểm tra bản phát hành.", ex);
        }
        finally
        {
            // The downloaded installer is removed on every path, whether installation succeeded or
            // failed.
            File.Delete(file);
        }
    }

    /// <summary>
    /// The default System.Text.Json settings bind these properties to JSON names spelled exactly as
    /// written here.
    /// </summary>
    internal sealed record Release(string Product, string Version, string Sha256, long Bytes);
}
