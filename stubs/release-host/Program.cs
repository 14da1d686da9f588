// Stand-in for the live POS release host (https://releases.example/live-pos-releases/), not the real one: a small
// program of the project's own that serves, from a folder, what 006's CentralQaUpdate fetches: manifest.json and the
// installers JALLAVAN-POS-QA-Central-{Version}-Setup.exe. A manifest.json in the folder is served as it is; without
// one, the manifest is made from the newest installer in the folder (its version from the name, its size and SHA-256
// from the bytes).
using System.Security.Cryptography;

namespace Jallavan.Stubs.ReleaseHost;

public static class Program
{
    const string Product = "JALLAVAN-POS-QA-CENTRAL", Prefix = "JALLAVAN-POS-QA-Central-", Suffix = "-Setup.exe";

    /// <summary>
    /// dotnet Jallavan.Stubs.ReleaseHost.dll [--urls http://127.0.0.1:5106] [--folder DIR]
    /// The release address is then http://127.0.0.1:5106/live-pos-releases/ (JALLAVAN_POS_RELEASES_URL of the POS).
    /// </summary>
    public static async Task Main(string[] args)
    {
        string Option(string name, string fallback) => Array.IndexOf(args, name) is var i and >= 0 && i + 1 < args.Length ? args[i + 1] : fallback;
        var folder = Path.GetFullPath(Option("--folder", Directory.GetCurrentDirectory()));
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls(Option("--urls", "http://127.0.0.1:5106"));
        var app = builder.Build();
        app.MapGet("/live-pos-releases/{name}", (string name) =>
        {
            // Only a plain file name of the folder is served; there is no listing and no redirect.
            var file = Path.Combine(folder, name);
            if (name != Path.GetFileName(name)) return Results.NotFound();
            if (File.Exists(file)) return Results.File(file, name.EndsWith(".json", StringComparison.Ordinal) ? "application/json" : "application/octet-stream");
            // PascalCase keys, as CentralQaUpdate reads them with JsonSerializer's defaults.
            return name == "manifest.json" && Manifest(folder) is { } manifest ? Results.Json(manifest, new System.Text.Json.JsonSerializerOptions()) : Results.NotFound();
        });
        await app.StartAsync();
        Console.WriteLine($"Release host stand-in: {app.Urls.First()}/live-pos-releases/ serving {folder}");
        await app.WaitForShutdownAsync();
    }

    /// <summary>The manifest CentralQaUpdate reads (Product, Version, Sha256, Bytes) for the newest installer, or null when there is none.</summary>
    static object? Manifest(string folder)
    {
        var newest = Directory.EnumerateFiles(folder, Prefix + "*" + Suffix)
            .Select(path => (Path: path, Text: Path.GetFileName(path)[Prefix.Length..^Suffix.Length]))
            .Where(x => Version.TryParse(x.Text, out var version) && version.ToString() == x.Text)
            .MaxBy(x => Version.Parse(x.Text));
        if (newest.Path is null) return null;
        using var stream = File.OpenRead(newest.Path);
        return new { Product, Version = newest.Text, Sha256 = Convert.ToHexString(SHA256.HashData(stream)), Bytes = stream.Length };
    }
}
