using System.Diagnostics;
using System.Text.Json;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Docnet.Core;
using Docnet.Core.Models;

namespace DorleNix;

internal sealed partial class InvoicePdfWindow
{
    // Pages are drawn at twice their on-screen size (192 DPI) so print and zoom stay sharp.
    private const double PixelsPerDip = 2;

    /// <summary>
    /// Rasterizes the invoice PDF into PNG pages beside it (folder "&lt;pdf&gt;.pages": pages.json
    /// plus one PNG per page, sizes in device-independent units). A folder whose cache record
    /// still matches the PDF, the manifest and every image is reused instead of drawn again.
    /// </summary>
    private static async Task<(Page Page, BitmapSource Image)[]> RenderCore(string pdf, Stopwatch timing)
    {
        var output = pdf + ".pages";
        var cachePath = Path.Combine(output, "raster-cache.json");
        var manifestPath = Path.Combine(output, "pages.json");
        var source = Digest(pdf);
        if (File.Exists(cachePath) && File.Exists(manifestPath))
        {
            var cache = JsonSerializer.Deserialize<RasterCache>(await File.ReadAllTextAsync(cachePath));
            if (cache is not null && cache.SourceSha256 == source && cache.ManifestSha256 == Digest(manifestPath)
                && cache.Images.All(image => image.Name == Path.GetFileName(image.Name)
                    && File.Exists(Path.Combine(output, image.Name)) && Digest(Path.Combine(output, image.Name)) == image.Sha256))
            {
                PosPreferences.RecordInvoiceTiming("RENDER_CACHED", timing.Elapsed.TotalMilliseconds);
                return LoadPages(output);
            }
        }
        if (Directory.Exists(output)) Directory.Delete(output, true);
        Directory.CreateDirectory(output);
        var pages = new List<object>();
        var images = new List<RasterFile>();
        await Task.Run(() =>
        {
            // PDF points are 1/72 inch; WPF units are 1/96 inch.
            using var reader = DocLib.Instance.GetDocReader(pdf, new PageDimensions(96d / 72d * PixelsPerDip));
            for (var index = 0; index < Math.Min(reader.GetPageCount(), 20); index++)
            {
                using var page = reader.GetPageReader(index);
                int width = page.GetPageWidth(), height = page.GetPageHeight();
                var pixels = page.GetImage();
                // Unpainted areas come back transparent; the page is paper, so they become white.
                for (var i = 0; i < pixels.Length; i += 4)
                {
                    var alpha = pixels[i + 3];
                    if (alpha == 255) continue;
                    for (var c = 0; c < 3; c++) pixels[i + c] = (byte)(pixels[i + c] + 255 - alpha);
                    pixels[i + 3] = 255;
                }
                var bitmap = BitmapSource.Create(width, height, 96 * PixelsPerDip, 96 * PixelsPerDip, PixelFormats.Bgra32, null, pixels, width * 4);
                var name = $"page-{index + 1:00}.png";
                var encoder = new PngBitmapEncoder();
                encoder.Frames.Add(BitmapFrame.Create(bitmap));
                using (var stream = File.Create(Path.Combine(output, name))) encoder.Save(stream);
                pages.Add(new { ImageFile = name, Width = width / PixelsPerDip, Height = height / PixelsPerDip });
                images.Add(new RasterFile(name, Digest(Path.Combine(output, name))));
            }
        });
        await File.WriteAllTextAsync(manifestPath, JsonSerializer.Serialize(new { Pages = pages }));
        await File.WriteAllTextAsync(cachePath, JsonSerializer.Serialize(new RasterCache(source, Digest(manifestPath), images.ToArray())));
        PosPreferences.RecordInvoiceTiming("RENDER", timing.Elapsed.TotalMilliseconds);
        return LoadPages(output);
    }
}
