/*
 * Draws an 80×40 mm thermal price label into a bitmap. Render first validates the document, then
 * draws on a white canvas the name, the amount, either the plain or the promotion price block, and
 * the EAN-13 barcode. The anti-aliased result is then reduced to pure black and white for the
 * thermal head. Layout coordinates are fixed pixels in the 640×320 print space, and the review
 * scale only enlarges the output. SavePng wraps Render for writing review images to disk.
 */
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.Globalization;
using System.IO;
using Jallavan.Application;
using Jallavan.Infrastructure;

namespace Jallavan.Pos.Desktop;

public sealed class ThermalPriceLabelRenderer
{
    /// <summary>
    /// 80 mm at 8 dots per mm gives 640 dots across; likewise 40 mm gives the 320-dot height below.
    /// </summary>
    public const int WidthPixels = 640;
    public const int HeightPixels = 320;
    public const int DotsPerMillimetre = 8;
    public const int TopFeedPixels = 40;
    public const int BottomFeedPixels = 40;
    public const int QuietZoneModules = 11;
    /// <summary>
    /// Prices are grouped with Hungarian separators, so 1187 prints as "1 187".
    /// </summary>
    static readonly CultureInfo Hu = CultureInfo.GetCultureInfo("hu-HU");

    /// <summary>
    /// The caller owns and must dispose the returned bitmap; reviewScale from 1 to 4 multiplies the
    /// pixel size without changing layout.
    /// </summary>
    public Bitmap Render(ProductLabelDocument document, int reviewScale = 1)
    {
        Validate(document);
        if (reviewScale < 1 || reviewScale > 4) throw new ArgumentOutOfRangeException(nameof(reviewScale));
        var working = new Bitmap(WidthPixels * reviewScale, HeightPixels * reviewScale, PixelFormat.Format24bppRgb);
        // 8 dots per mm × 25.4 mm per inch = 203.2 dpi, so the image's physical size matches the
        // label.
        working.SetResolution(203.2f, 203.2f);
        using (var graphics = Graphics.FromImage(working))
        {
            graphics.Clear(Color.White);
            // Scaling the graphics lets every draw call below keep using unscaled 640×320
            // coordinates.
            graphics.ScaleTransform(reviewScale, reviewScale);
            graphics.SmoothingMode = SmoothingMode.HighQuality;
            graphics.TextRenderingHint = System.Drawing.Text.TextRenderingHint.AntiAliasGridFit;
            DrawName(graphics, document.BaseName, document.PromotionActive);
            // DrawCentered disposes this font, so it is created inline rather than shared.
            DrawCentered(graphics, document.AmountUnit,
                new Font("Arial", 20, FontStyle.Regular, GraphicsUnit.Pixel),
                new RectangleF(60, 76, document.PromotionActive ? 390 : 520, 28));
            if (document.PromotionActive) DrawPromotion(graphics, document); else DrawOrdinary(graphics, document);
            // The barcode sits 4 pixels lower on deposit-return labels, below the payable line
            // drawn at y 178.
            DrawBarcode(graphics, document.Barcode, document.DrsApplicable ? 206 : 202);
        }
        var print = new Bitmap(working.Width, working.Height, PixelFormat.Format24bppRgb);
        print.SetResolution(203.2f, 203.2f);
        using (var printGraphics = Graphics.FromImage(print))
        using (var attributes = new ImageAttributes())
        {
            // With this threshold, each pixel comes out either pure black or pure white, because a
            // thermal printer cannot print the grey edges left by anti-aliasing.
            attributes.SetThreshold(0.62f);
            printGraphics.DrawImage(working, new Rectangle(0, 0, working.Width, working.Height),
                0, 0, working.Width, working.Height, GraphicsUnit.Pixel, attributes);
        }
        working.Dispose();
        return print;
    }

    public void SavePng(ProductLabelDocument document, string path, int reviewScale = 2)
    {
        // Creates the target folder first so saving into a new directory does not fail.
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(path))!);
        using var bitmap = Render(document, reviewScale);
        bitmap.Save(path, ImageFormat.Png);
    }

    static void Validate(ProductLabelDocument d)
    {
        // Only this exact profile string passes, because every coordinate in the class assumes
        // 640×320.
        if (d.Profile != "80×40 mm") throw new InvalidOperationException("The renderer only supports the verified 80x40 mm profile.");
        if (string.IsNullOrWhiteSpace(d.BaseName) || d.Amount <= 0 || string.IsNullOrWhiteSpace(d.Unit) || d.DrsFeeBrutto < 0)
            throw new InvalidOperationException("Incomplete label authority.");
        // A promotion price must be non-negative and strictly lower than the selling price; an
        // equal price is rejected.
        if (d.PromotionPriceBrutto is { } discounted && (discounted < 0 || discounted >= d.SellingPriceBrutto))
            throw new InvalidOperationException("Invalid active Promotion price.");
        if (!d.DrsApplicable && d.DrsFeeBrutto != 0) throw new InvalidOperationException("Non-DRS labels cannot carry a DRS fee.");
        if (d.DrsApplicable && d.DrsFeeBrutto != 50m) throw new InvalidOperationException("The approved DRS mark is valid only for the authoritative 50 Ft fee.");
        // The encoded result is discarded; the call is made so a bad barcode fails here, before
        // anything is drawn.
        Ean13Barcode.Encode(d.Barcode);
    }

    static void DrawName(Graphics g, string name, bool promotion)
    {
        // The name area narrows to 390 px on promotion labels to leave room for the black AKCIÓ
        // badge on the right.
        var area = new RectangleF(58, 38, promotion ? 390 : 524, 40);
        // Longer names get smaller type: over 27 characters 22 px, 21–27 characters 25 px,
        // otherwise 29 px (a 10-character name uses 29 px).
        var size = name.Length > 27 ? 22 : name.Length > 20 ? 25 : 29;
        using var font = new Font("Arial", size, FontStyle.Bold, GraphicsUnit.Pixel);
        using var format = Centered(StringTrimming.EllipsisCharacter);
        g.DrawString(name, font, Brushes.Black, area, format);
    }

    static void DrawOrdinary(Graphics g, ProductLabelDocument d)
    {
        if (d.DrsApplicable)
        {
            // With a deposit mark the price is confined to the left 390 px and the mark fills the
            // right side.
            DrawPrice(g, d.SellingPriceBrutto, new RectangleF(54, 103, 390, 78));
            using var mark = LoadDrsMark();
            g.DrawImage(mark, new RectangleF(447, 96, 132, 112));
            // Assumes the document supplies a deposit-inclusive total whenever the deposit flag is
            // set; a null would throw here.
            DrawPayable(g, d.DrsInclusivePayableBrutto!.Value, 178);
        }
        else
        {
            DrawPrice(g, d.SellingPriceBrutto, new RectangleF(70, 104, 500, 88));
        }
    }

    static void DrawPromotion(Graphics g, ProductLabelDocument d)
    {
        g.FillRectangle(Brushes.Black, 462, 39, 118, 38);
        using (var promo = new Font("Arial", 21, FontStyle.Bold, GraphicsUnit.Pixel))
        using (var format = Centered(StringTrimming.None))
            g.DrawString("AKCIÓ", promo, Brushes.White, new RectangleF(462, 42, 118, 34), format);
        using (var label = new Font("Arial", 13, FontStyle.Regular, GraphicsUnit.Pixel))
            g.DrawString("Korábbi ár:", label, Brushes.Black, 60, 111);
        var old = Money(d.SellingPriceBrutto);
        using var oldFont = new Font("Arial", 25, FontStyle.Regular, GraphicsUnit.Pixel);
        g.DrawString(old, oldFont, Brushes.Black, 58, 130);
        // The strike line spans the measured width of the old price and rises from y 151 to y 139,
        // so it crosses the text diagonally.
        var width = g.MeasureString(old, oldFont).Width;
        using (var strike = new Pen(Color.Black, 3))
            g.DrawLine(strike, 57, 151, 57 + width, 139);
        // The price width shrinks from 380 to 255 px when the deposit mark must fit beside it.
        DrawPrice(g, d.EffectiveSellingPriceBrutto, new RectangleF(194, 105, d.DrsApplicable ? 255 : 380, 76));
        if (d.DrsApplicable)
        {
            using var mark = LoadDrsMark();
            g.DrawImage(mark, new RectangleF(462, 88, 118, 100));
            DrawPayable(g, d.DrsInclusivePayableBrutto!.Value, 178);
        }
    }

    static void DrawPrice(Graphics g, decimal value, RectangleF area)
    {
        var number = Math.Round(value, 0).ToString("N0", Hu);
        // Longer numbers get smaller type: "1 187" (5 characters) uses 64 px, "10 000" (6) uses 57
        // px and "1 000 000" (9) uses 50 px.
        using var font = new Font("Arial", number.Length >= 7 ? 50 : number.Length >= 6 ? 57 : 64, FontStyle.Bold, GraphicsUnit.Pixel);
        using var suffix = new Font("Arial", 32, FontStyle.Bold, GraphicsUnit.Pixel);
        var width = g.MeasureString(number, font).Width;
        var suffixWidth = g.MeasureString("Ft", suffix).Width;
        // Number, "Ft" suffix and a 7 px gap are measured as one block and centred together inside
        // the area.
        var total = width + suffixWidth + 7;
        var x = area.X + (area.Width - total) / 2;
        g.DrawString(number, font, Brushes.Black, x, area.Y - 5);
        // The smaller suffix is nudged down by 25 px so it sits near the baseline of the large
        // digits.
        g.DrawString("Ft", suffix, Brushes.Black, x + width + 4, area.Y + 25);
    }

    static void DrawPayable(Graphics g, decimal value, float y)
    {
        using var small = new Font("Arial", 15, FontStyle.Regular, GraphicsUnit.Pixel);
        using var bold = new Font("Arial", 16, FontStyle.Bold, GraphicsUnit.Pixel);
        var lead = "DRS-sel fizetendő: ";
        var leadWidth = g.MeasureString(lead, small).Width;
        var money = Money(value);
        var moneyWidth = g.MeasureString(money, bold).Width;
        // Centres the lead text and amount across the full 640 px width rather than in a given
        // area.
        var start = (WidthPixels - leadWidth - moneyWidth) / 2;
        g.DrawString(lead, small, Brushes.Black, start, y);
        // Shifts the amount 2 px left to close the trailing gap the measured lead text leaves, and
        // 1 px up because its bold font is larger.
        g.DrawString(money, bold, Brushes.Black, start + leadWidth - 2, y - 1);
    }

    static void DrawBarcode(Graphics g, string value, int y)
    {
        var bits = Ean13Barcode.Encode(value);
        var moduleWidth = 4;
        // Adds 11 blank modules on each side; with a 95-module pattern, totalWidth is (95 + 22) ×
        // 4 = 468 and left is (640 − 468) / 2 + 44 = 130.
        var totalWidth = (bits.Length + QuietZoneModules * 2) * moduleWidth;
        var left = (WidthPixels - totalWidth) / 2 + QuietZoneModules * moduleWidth;
        // Smoothing is switched off so bar edges land on whole pixels, then restored for the
        // digits below.
        g.SmoothingMode = SmoothingMode.None;
        for (var index = 0; index < bits.Length; index++)
        {
            if (bits[index] == '1') g.FillRectangle(Brushes.Black, left + index * moduleWidth, y, moduleWidth, 44);
        }
        g.SmoothingMode = SmoothingMode.HighQuality;
        using var font = new Font("Arial", 17, FontStyle.Regular, GraphicsUnit.Pixel);
        DrawCentered(g, value, font, new RectangleF(60, y + 44, 520, 25));
    }

    static Bitmap LoadDrsMark()
    {
        var assembly = typeof(ThermalPriceLabelRenderer).Assembly;
        // Exactly one resource may match; none throws the message below, and more than one makes
        // SingleOrDefault throw.
        var name = assembly.GetManifestResourceNames().SingleOrDefault(x => x.EndsWith("drs-return-50ft.png", StringComparison.OrdinalIgnoreCase))
            ?? throw new InvalidOperationException("Approved DRS print asset is missing.");
        using var source = assembly.GetManifestResourceStream(name)!;
        using var bitmap = new Bitmap(source);
        // Returns a copy because a GDI+ bitmap built from a stream needs that stream kept open,
        // and the stream is disposed on return.
        return new Bitmap(bitmap);
    }

    /// <summary>
    /// Takes ownership of the font and disposes it after drawing.
    /// </summary>
    static void DrawCentered(Graphics g, string value, Font font, RectangleF area)
    {
        using (font)
        using (var format = Centered(StringTrimming.EllipsisCharacter))
            g.DrawString(value, font, Brushes.Black, area, format);
    }

    /// <summary>
    /// No wrapping plus ellipsis trimming keeps every text on one line, cutting overlong text with
    /// "…".
    /// </summary>
    static StringFormat Centered(StringTrimming trimming = StringTrimming.None) => new() { Alignment = StringAlignment.Center, LineAlignment = StringAlignment.Center, Trimming = trimming, FormatFlags = StringFormatFlags.NoWrap };
    /// <summary>
    /// Math.Round uses banker's rounding by default, so 1098.5 becomes "1 098 Ft".
    /// </summary>
    static string Money(decimal value) => Math.Round(value, 0).ToString("N0", Hu) + " Ft";
}
