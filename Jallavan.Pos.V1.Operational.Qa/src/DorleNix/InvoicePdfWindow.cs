/*
 * Turns a PDF invoice into page bitmaps, shows them in a modal preview and, for 80 mm roll
 * invoices only, prints them to a receipt printer. Render runs all rendering one at a time behind
 * a static gate, and LoadPages reads a page list and its PNG files from an output folder. Print
 * picks a printer through ResolvePrinter and settles on roll media. For each page it then finds
 * the inked area, positions it with HorizontalPlacement and cuts it into media-sized strips with
 * SliceRows before submitting one job. The code's own failures are exceptions whose message begins
 * with an INVOICE_ code, which ErrorCode and FailureMessage turn into log and screen text.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Linq;
using System.Printing;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace DorleNix;

internal sealed partial class InvoicePdfWindow : Window
{
    internal sealed record Page(string ImageFile, double Width, double Height);
    internal sealed record Pages(Page[] Items);
    /// <summary>
    /// Page metadata paired with its frozen bitmap, in display order; set once by the constructor.
    /// </summary>
    private readonly (Page Page, BitmapSource Image)[] pages;
    /// <summary>
    /// Rendering finishes before the window exists, and ShowDialog then blocks until the preview is
    /// closed.
    /// </summary>
    internal static async Task Open(Window? owner, string pdf, string number,bool allowPrint=true)
    {
        var pages=await Render(pdf);
        new InvoicePdfWindow(owner, number,pages,allowPrint).ShowDialog();
    }
    /// <summary>
    /// Reads the whole file into memory and returns its SHA-256 as uppercase hex.
    /// </summary>
    private static string Digest(string file)
    {
        return Convert.ToHexString(SHA256.HashData(File.ReadAllBytes(file)));
    }
    private sealed record RasterFile(string Name,string Sha256);
    /// <summary>
    /// Identifies a raster set by the SHA-256 of its source and of its manifest, plus one hash per
    /// image.
    /// </summary>
    private sealed record RasterCache(string SourceSha256,string ManifestSha256,RasterFile[] Images);
    /// <summary>
    /// Static and single-slot, so only one render runs at a time across every window in the
    /// process.
    /// </summary>
    private static readonly SemaphoreSlim renderGate=new(1,1);
    internal static async Task<(Page Page,BitmapSource Image)[]> Render(string pdf)
    {
        // Started before the wait, so the time handed on includes any queueing behind another
        // render.
        var timing=Stopwatch.StartNew();
        await renderGate.WaitAsync();
        // The finally releases the gate even when rendering throws, so a failed render cannot
        // block later ones.
        try{return await RenderCore(pdf,timing);}
        finally{renderGate.Release();}
    }
    private static (Page Page,BitmapSource Image)[] LoadPages(string output)
    {
        // Expects a "Pages" array whose entries carry ImageFile, Width and Height; a missing
        // property makes GetProperty throw.
        using var document=JsonDocument.Parse(File.ReadAllText(Path.Combine(output,"pages.json")));
        var loaded=new List<(Page,BitmapSource)>();
        foreach(var entry in document.RootElement.GetProperty("Pages").EnumerateArray())
        {
            // A null file name becomes empty, which then fails the .png check below.
            var name=entry.GetProperty("ImageFile").GetString()??"";
            var page=new Page(name,entry.GetProperty("Width").GetDouble(),entry.GetProperty("Height").GetDouble());
            // Rejects names with any directory part, non-PNG files, sizes SupportedPage refuses,
            // and a 21st entry, because the count is checked before each add.
            if(name!=Path.GetFileName(name)||!name.EndsWith(".png",StringComparison.OrdinalIgnoreCase)||
                !double.IsFinite(page.Height)||!SupportedPage(page.Width,page.Height)||page.Height<=0||page.Height>5000||loaded.Count>=20)
                throw new IOException("INVOICE_RENDER_INVALID");
            var image=new BitmapImage();
            image.BeginInit();
            image.UriSource=new Uri(Path.Combine(output,name));
            // OnLoad decodes the whole file at EndInit so the file is not held open afterwards,
            // and IgnoreImageCache stops a stale cached bitmap for the same path from being
            // reused.
            image.CacheOption=BitmapCacheOption.OnLoad;
            image.CreateOptions=BitmapCreateOptions.IgnoreImageCache;
            image.EndInit();
            // Frozen so the bitmap is immutable and can be used from threads other than the one
            // that decoded it.
            image.Freeze();
            loaded.Add((page,image));
        }
        if(loaded.Count==0)throw new IOException("INVOICE_RENDER_EMPTY");
        return loaded.ToArray();
    }
    /// <summary>
    /// Sizes are in device-independent units of 1/96 inch, so 80 mm is about 302 wide and A4 about
    /// 793.7 by 1122.5.
    /// </summary>
    internal static bool SupportedPage(double width,double height)
    {
        // Accepts either a narrow roll page 280 to 320 wide of any height up to 5000, or an
        // A4-sized page; for example 302 by 900 passes the first branch and 793.7 by 1122.5 the
        // second.
        return double.IsFinite(width)&&double.IsFinite(height)&&(width>=280&&width<=320&&height>0&&height<=5000
            ||width>=790&&width<=800&&height>=1110&&height<=1135);
    }
    private InvoicePdfWindow(Window? owner,string number,(Page Page,BitmapSource Image)[] pages,bool allowPrint)
    {
        this.pages=pages;
        Owner=owner;
        Title=UiLanguage.Choose("Teszt számla","Hóa đơn thử")+" · "+number;
        Width=650;
        Height=Math.Min(900,SystemParameters.WorkArea.Height-60);
        WindowStartupLocation=WindowStartupLocation.CenterOwner;
        Background=PosDesign.Brush("#151D27");Foreground=PosDesign.Brush("#EEF3FA");
        var root=new DockPanel{Margin=new Thickness(18)};
var actions=new StackPanel{Margin=new Thickness(0,14,0,0)};
var print=new Button{Content=UiLanguage.Choose("TESZT SZÁMLA NYOMTATÁSA","IN HÓA ĐƠN THỬ"),Height=48,Background=PosDesign.Brush("#206844")};
var message=new TextBlock{TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,8,0,0)};
actions.Children.Add(print);actions.Children.Add(message);
DockPanel.SetDock(actions,Dock.Bottom);root.Children.Add(actions);
        // Any page wider than the roll range marks the invoice as A4, which is preview only.
        bool wide=pages.Any(x=>x.Page.Width>320);
        bool viewOnly=!allowPrint||wide;
        if(viewOnly){print.Visibility=Visibility.Collapsed;message.Text=UiLanguage.Choose("Email / A4 számla · csak megtekintés a POS-ban.","Hóa đơn email / A4 · chỉ xem lại trong POS.");}
        print.Click+=(_,_)=>
        {
            // Guards again inside the handler, although the button is already collapsed in this
            // case.
            if(viewOnly)return;
            // Print runs synchronously on the UI thread; disabling the button stops a second click
            // during it, and the finally turns it back on so the invoice can be reprinted.
            print.IsEnabled=false;
            // An unset printer preference becomes empty, which makes Print pick a receipt printer
            // on its own.
            try{Print(PosPreferences.Devices.Printer??"",number,pages);message.Text=UiLanguage.Choose("Nyomtatóra elküldve. Újranyomtatáshoz kattintson ismét.","Đã gửi máy in. Bấm lại nếu cần in thêm một bản.");}
            catch(Exception error)
            {
                message.Text=FailureMessage(error);
                Jallavan.M2.Smoke.Event("INVOICE_MANUAL_PRINT_FAILED",ErrorCode(error));
            }
            finally{print.IsEnabled=true;}
        };
        var stack=new StackPanel{HorizontalAlignment=System.Windows.HorizontalAlignment.Center};
        foreach(var item in pages)
        stack.Children.Add(new Image{
            Source=item.Image,
            Width=item.Page.Width*(wide?.7:1.5),
            Height=item.Page.Height*(wide?.7:1.5),
            Stretch=Stretch.Fill,
            Margin=new Thickness(0,0,0,12)
        });
        root.Children.Add(new ScrollViewer{Content=stack,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,HorizontalScrollBarVisibility=ScrollBarVisibility.Auto});
        Content=root;PosDesign.Attach(this);
    }
    /// <summary>
    /// Builds real windows around a 1×1 white bitmap and reports through check whether the print
    /// button is visible for each invoice kind.
    /// </summary>
    internal static void ReadOnlyProof(Window owner,Action<string,bool> check)
    {
        var bitmap=BitmapSource.Create(1,1,96,96,System.Windows.Media.PixelFormats.Bgra32,null,
            new byte[]{255,255,255,255},4);
        bool Visible(bool allowPrint,double width,double height)
        {
            var window=new InvoicePdfWindow(owner,"SYNTHETIC",
                new[]{(new Page("synthetic.png",width,height),bitmap)},allowPrint);
            var panel=(DockPanel)window.Content;
            // Single works because the actions panel is the root's only direct StackPanel; the
            // page stack sits inside the ScrollViewer.
            var actions=panel.Children.OfType<StackPanel>().Single();
            var print=actions.Children.OfType<Button>().Single();
            var visible=print.Visibility==Visibility.Visible;
            window.Close();
            return visible;
        }
        // Runs before any call to Visible, so every window receives an already frozen bitmap.
        bitmap.Freeze();
        check("emailed invoices have no reprint action even for old 80mm PDFs",!Visible(false,302,900));
        check("A4 invoices have no reprint action even with print permission",!Visible(true,793.7,1122.5));
        check("printed 80mm invoices retain reprint action",Visible(true,302,900));
    }
    internal sealed record PrinterChoice(string Name,bool Ready,bool Receipt);
    /// <summary>
    /// Filters virtual printers by a case-insensitive name match on PDF, OneNote or XPS.
    /// </summary>
    internal static bool IsPhysicalPrinter(string name)
    {
        return !name.Contains("PDF",StringComparison.OrdinalIgnoreCase)&&
            !name.Contains("OneNote",StringComparison.OrdinalIgnoreCase)&&
            !name.Contains("XPS",StringComparison.OrdinalIgnoreCase);
    }
    internal static void Print(string printer,string number,(Page Page,BitmapSource Image)[] pages)
    {
        // Only roll-width pages can be printed; A4 invoices are refused before any printer is
        // touched.
        if(pages.Any(x=>x.Page.Width>320))throw new InvalidOperationException("INVOICE_PDF_80MM_REQUIRED");
        var timing=Stopwatch.StartNew();
        using var server=new LocalPrintServer();
        if(!string.IsNullOrWhiteSpace(printer))
            printer=ResolvePrinter(printer,
                new[]{new PrinterChoice(printer,true,true)},null);
        else using(var queues=server.GetPrintQueues())
        {
            var list=queues.ToArray();
            string? defaultPrinter=null;
            // A missing default or a print-system error leaves the default null, and
            // ResolvePrinter can still succeed with exactly one receipt printer.
            try{using(var defaultQueue=server.DefaultPrintQueue)defaultPrinter=defaultQueue?.Name;}
            catch(PrintSystemException){}
            printer=ResolvePrinter(printer,
                list.Select(x=>new PrinterChoice(x.Name,ReceiptPrinter.IsReady(x),
                    ReceiptPrinter.IsReceiptPrinter(x))).ToArray(),defaultPrinter);
        }
        using var queue=server.GetPrintQueue(printer);
        // Refresh updates the queue's status flags before they are read.
        queue.Refresh();
        if(queue.IsOffline||queue.IsPaused||queue.IsInError||queue.IsOutOfPaper||
            queue.IsPaperJammed||queue.IsNotAvailable)
                throw new InvalidOperationException("INVOICE_PRINTER_NOT_READY");
        PosPreferences.RecordInvoiceTiming("PRINTER_OPEN",timing.Elapsed.TotalMilliseconds);
        timing.Restart();
        var userTicket=queue.UserPrintTicket??new PrintTicket();
        double width=pages[0].Page.Width;
        double height=pages.Max(x=>x.Page.Height);
        // Asks for one portrait copy sized to the first page's width and the tallest page's
        // height, keeping the user's other settings.
        PrintTicket chosenTicket=userTicket.Clone();
        chosenTicket.CopyCount=1;
        chosenTicket.PageOrientation=PageOrientation.Portrait;
        chosenTicket.PageMediaSize=new PageMediaSize(width,height);
        // The driver may replace the requested media, so the validated ticket is checked again.
        var merged=queue.MergeAndValidatePrintTicket(userTicket,chosenTicket).ValidatedPrintTicket;
        merged.CopyCount=1;
        if(!IsRollMedia(merged.PageMediaSize?.Width??double.NaN,merged.PageMediaSize?.Height??double.NaN))
        {
            // Falls back to the printer's own roll sizes, closest in width to the page first and
            // the tallest of those next, and keeps the first one that still validates as roll
            // media.
            foreach(var media in queue.GetPrintCapabilities().PageMediaSizeCapability
                .Where(x=>IsRollMedia(x.Width??double.NaN,x.Height??double.NaN))
                .OrderBy(x=>Math.Abs(x.Width!.Value-width))
                .ThenByDescending(x=>x.Height)
                .ToArray())
            {
                chosenTicket.PageMediaSize=media;
                var validated=queue.MergeAndValidatePrintTicket(userTicket,chosenTicket).ValidatedPrintTicket;
                if(IsRollMedia(validated.PageMediaSize?.Width??double.NaN,
                    validated.PageMediaSize?.Height??double.NaN))
                {
                    merged=validated;merged.CopyCount=1;break;
                }
            }
        }
        double chosenWidth=merged.PageMediaSize?.Width??double.NaN;
        double chosenHeight=merged.PageMediaSize?.Height??double.NaN;
        // Throws INVOICE_PRINT_MEDIA_WOULD_CROP if no roll media could be chosen.
        ValidateRollMedia(chosenWidth,chosenHeight);
        var area=queue.GetPrintCapabilities(merged).PageImageableArea
            ?? throw new InvalidOperationException("INVOICE_PRINT_AREA_UNKNOWN");
        PosPreferences.RecordInvoiceTiming("PRINTER_MEDIA",timing.Elapsed.TotalMilliseconds);
        timing.Restart();
        var document=new System.Windows.Documents.FixedDocument();
        foreach(var item in pages)
        {
            double top=area.OriginHeight;
            var grayscale=new FormatConvertedBitmap(item.Image,System.Windows.Media.PixelFormats.Gray8,null,0);
            var pixels=new byte[grayscale.PixelWidth*grayscale.PixelHeight];
            grayscale.CopyPixels(pixels,grayscale.PixelWidth,0);
            // A grayscale value below 245 counts as ink; left, right and last give the ink's
            // leftmost and rightmost columns and its lowest row.
            int left=grayscale.PixelWidth,right=-1,last=-1;
            for(int y=0;y<grayscale.PixelHeight;y++)
            for(int x=0;x<grayscale.PixelWidth;x++)
                if(pixels[y*grayscale.PixelWidth+x]<245)
                {left=Math.Min(left,x);right=Math.Max(right,x);last=Math.Max(last,y);}
            var placement=HorizontalPlacement(item.Page.Width,grayscale.PixelWidth,left,right,
                area.OriginWidth,area.ExtentWidth);
            double offset=placement.Offset;
            double contentWidth=item.Page.Width*placement.Scale;
            double renderedHeight=item.Page.Height*placement.Scale;
            // Converts the ink edges from pixels to page units and requires them inside the
            // imageable area with half a unit of slack; a blank page already fails in
            // HorizontalPlacement, because right stays below left there.
            if(right<0||
                offset+left*contentWidth/grayscale.PixelWidth<area.OriginWidth-.5||
                offset+(right+1)*contentWidth/grayscale.PixelWidth>area.OriginWidth+area.ExtentWidth+.5)
                throw new InvalidOperationException("INVOICE_PRINT_INK_WOULD_CLIP");
            // Source pixel rows that fit between the top of the imageable area and the lower of
            // the media and area bottoms; for example 600 units of room, 1800 pixel rows and a
            // rendered height of 810 give floor(600×1800/810) = 1333 rows.
            int capacity=(int)Math.Floor((Math.Min(chosenHeight,area.OriginHeight+area.ExtentHeight)-top)*
                grayscale.PixelHeight/renderedHeight);
            // Ends at the last inked row, so trailing blank paper is never printed.
            var inkRows=new bool[last+1];
            for(int y=0;y<=last;y++)
                for(int x=0;x<grayscale.PixelWidth;x++)
                    if(pixels[y*grayscale.PixelWidth+x]<245)
                    {inkRows[y]=true;break;}
            foreach(var slice in SliceRows(inkRows,capacity))
            {
                var fixedPage=new System.Windows.Documents.FixedPage{Width=chosenWidth,Height=chosenHeight,Background=System.Windows.Media.Brushes.White};
                // Each strip crops the original colour bitmap, not the grayscale copy, and the two
                // share the same pixel size.
                var croppedBitmap=new CroppedBitmap(item.Image,new Int32Rect(0,slice.Start,item.Image.PixelWidth,slice.Rows));
                croppedBitmap.Freeze();
                var image=new Image{
                    Source=croppedBitmap,
                    Width=contentWidth,
                    Height=slice.Rows*renderedHeight/grayscale.PixelHeight,
                    Stretch=Stretch.Fill
                };
                System.Windows.Documents.FixedPage.SetLeft(image,offset);
                System.Windows.Documents.FixedPage.SetTop(image,top);
                fixedPage.Children.Add(image);
                // Lays out the page before it is added so its contents are placed when the
                // paginator prints it.
                fixedPage.Measure(new System.Windows.Size(chosenWidth,chosenHeight));
                fixedPage.Arrange(new System.Windows.Rect(0,0,chosenWidth,chosenHeight));
                fixedPage.UpdateLayout();
                document.Pages.Add(new System.Windows.Documents.PageContent{Child=fixedPage});
            }
        }
        PosPreferences.RecordInvoiceTiming("PRINT_LAYOUT",timing.Elapsed.TotalMilliseconds);
        timing.Restart();
        // Submits straight to the chosen queue with the merged ticket, without showing a dialog.
        new PrintDialog{PrintQueue=queue,PrintTicket=merged}.PrintDocument(
            document.DocumentPaginator,"JALLAVAN TEST - "+number);
        PosPreferences.RecordInvoiceTiming("PRINT_SUBMIT",timing.Elapsed.TotalMilliseconds);
        timing.Restart();
    }
    internal static void ValidateRollMedia(double width,double height)
    {
        if(!IsRollMedia(width,height))throw new InvalidOperationException("INVOICE_PRINT_MEDIA_WOULD_CROP");
    }
    private static bool IsRollMedia(double width,double height)
    {
        // Widths from about 226.77 to 340.16 units cover roughly 60 to 90 mm of roll paper, and
        // the height must be at least 80.
        return double.IsFinite(width)&&double.IsFinite(height)&&
            width>=226.7716535433071&&width<=340.15748031496065&&height>=80;
    }
    /// <summary>
    /// A configured name must be physical, listed and ready, and the listed spelling is returned.
    /// With no configured name, a single ready physical receipt printer wins, then one matching the
    /// default; anything else throws.
    /// </summary>
    internal static string ResolvePrinter(string configured,PrinterChoice[] available,string? defaultPrinter)
    {
        if(!string.IsNullOrWhiteSpace(configured))
        {
            if(!IsPhysicalPrinter(configured))
                throw new InvalidOperationException("INVOICE_PHYSICAL_PRINTER_REQUIRED");
            var matched=available.FirstOrDefault(x=>x.Name.Equals(configured,StringComparison.OrdinalIgnoreCase))
                ?? throw new InvalidOperationException("INVOICE_CONFIGURED_PRINTER_MISSING");
            if(!matched.Ready)throw new InvalidOperationException("INVOICE_PRINTER_NOT_READY");
            return matched.Name;
        }
        var receiptPrinters=available.Where(x=>x.Ready&&x.Receipt&&IsPhysicalPrinter(x.Name)).ToArray();
        if(receiptPrinters.Length==1)return receiptPrinters[0].Name;
        var matchedDefault=receiptPrinters.FirstOrDefault(x=>x.Name.Equals(defaultPrinter,StringComparison.OrdinalIgnoreCase));
        if(matchedDefault!=null)return matchedDefault.Name;
        throw new InvalidOperationException("INVOICE_PHYSICAL_PRINTER_REQUIRED");
    }
    internal static (int Start,int Rows)[] SliceRows(bool[] inkRows,int capacity)
    {
        // Fewer than 40 rows per page, or no rows at all, is treated as media too short.
        if(capacity<40||inkRows.Length==0)
            throw new InvalidOperationException("INVOICE_PRINT_MEDIA_WOULD_CROP");
        var slices=new List<(int Start,int Rows)>();
        // Every slice except the last is cut short at a point where the rows on both sides of the
        // cut are blank. The cut may move back no further than half the capacity or 220 rows,
        // whichever leaves the longer slice.
        for(int start=0;start<inkRows.Length;)
        {
            int end=Math.Min(start+capacity,inkRows.Length);
            if(end<inkRows.Length)
            {
                // For example, with capacity 1000 and start 0, end starts at 1000 and earliest is
                // max(500, 780) = 780.
                int earliest=Math.Max(start+capacity/2,end-220);
                while(end>earliest&&(inkRows[end-1]||inkRows[end]))end--;
                // No blank gap within the allowed range means a text line would be split, so
                // printing stops.
                if(end<=earliest)throw new InvalidOperationException("INVOICE_PRINT_PAGE_BREAK_REQUIRED");
            }
            slices.Add((start,end-start));
            start=end;
        }
        return slices.ToArray();
    }
    internal static string ErrorCode(Exception error)
    {
        // Messages without the INVOICE_ prefix map to a generic code, and prefixed ones keep only
        // their first line.
        if(!error.Message.StartsWith("INVOICE_",StringComparison.Ordinal))return "INVOICE_PRINT_FAILED";
        return error.Message.Split('\r','\n')[0];
    }
    internal static string FailureMessage(Exception error)
    {
        return UiLanguage.Choose(
            "A számla nem lett elküldve a nyomtatóra. Ellenőrizze a POS-on mentett 80 mm-es nyomtatót a Menü → Eszközök alatt.",
            "Chưa gửi được hóa đơn tới máy in. Kiểm tra máy in 80 mm đã lưu trên máy này tại Menu → Thiết bị.")+
            " ["+ErrorCode(error)+"]";
    }
    /// <summary>
    /// Returns the left offset and the scale that place the ink columns from min to max inside the
    /// imageable area starting at origin with width extent.
    /// </summary>
    internal static (double Offset,double Scale) HorizontalPlacement(double pageWidth,int pixels,int min,int max,
        double origin,double extent)
    {
        if(pixels<=0||max<min||min<0||max>=pixels)
            throw new InvalidOperationException("INVOICE_PRINT_INK_INVALID");
        // Half the ink width in page units; for example, 604 pixels across a page 302 wide with
        // ink over 524 pixels gives 131.
        double inkHalf=(max-min+1)*pageWidth/pixels/2;
        // This margin is about 6 mm.
        double minimumMargin=22.67716535433071;
        // Shrinks the ink so that half its width, plus the margin and one unit, fits in half the
        // extent; with an extent of 280 and half-width 131 the scale is about 0.888.
        double scale=Math.Min(1,(extent/2-minimumMargin-1)/inkHalf);
        if(scale<.85)
        {
            // Below 0.85 the margin is dropped in favour of scale: with an extent of 265 and
            // half-width 131, the scale becomes min(1, 263/262) = 1 and the margin 0.5.
            scale=Math.Min(1,(extent-2)/(2*inkHalf));
            minimumMargin=Math.Max(0,Math.Min(minimumMargin,(extent-2*inkHalf*scale)/2-1));
        }
        if(!double.IsFinite(scale)||scale<.85)
            throw new InvalidOperationException("INVOICE_PRINT_AREA_TOO_NARROW");
        double imageCenter=(min+max+1)*pageWidth/pixels/2;
        // Puts the ink's centre minimumMargin to the left of the imageable area's centre.
        return (origin+extent/2-minimumMargin-imageCenter*scale,scale);
    }
}
