/*
 * Renders a WPF window off a fixed size into a PNG file. Save places the window at the screen
 * origin, sizes it, shows it and forces measure, arrange and layout so the visual tree is complete
 * before RenderTargetBitmap captures it. The window is closed afterwards, so it cannot be shown
 * again.
 */
using System.IO;
using System.Windows;
using System.Windows.Media.Imaging;

namespace Jallavan.Pos.Desktop;

public static class VisualCapture
{
    public static void Save(Window window, string path, double width, double height, double dpi = 96)
    {
        window.WindowState = WindowState.Normal;
        window.WindowStartupLocation = WindowStartupLocation.Manual;
        window.Left = 0;
        window.Top = 0;
        window.Width = width;
        window.Height = height;
        window.Show();
        window.Measure(new Size(width, height));
        window.Arrange(new Rect(0, 0, width, height));
        window.UpdateLayout();
        // Pixel size scales with dpi over the 96 dpi default: an 800-unit width at 192 dpi yields
        // 1600 pixels.
        var bitmap = new RenderTargetBitmap((int)Math.Ceiling(width * dpi / 96), (int)Math.Ceiling(height * dpi / 96), dpi, dpi, System.Windows.Media.PixelFormats.Pbgra32);
        bitmap.Render(window);
        var encoder = new PngBitmapEncoder();
        encoder.Frames.Add(BitmapFrame.Create(bitmap));
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var stream = File.Create(path);
        encoder.Save(stream);
        window.Close();
    }
}
