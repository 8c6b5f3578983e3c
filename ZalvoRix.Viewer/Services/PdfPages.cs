/*
 * Turns a PDF held as a byte array into watermarked WPF bitmaps. LoadAsync is the only way to
 * build an instance, and it keeps both the loaded PdfDocument and the original array. Each render
 * method draws a page, or a part of one, into an in-memory stream and decodes it into a frozen
 * BitmapImage. It then hands that image to Stamp, which lays it over white, adds a rotated tiled
 * watermark, optional trace-code cells and a footer, and rasterizes the result. Dispose zeroes the
 * kept array in place.
 */
using System;
using System.Globalization;
using System.IO;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using ZalvoRix.Core;
using Windows.Data.Pdf;
using Windows.Storage.Streams;

namespace ZalvoRix.Viewer.Services;

/// <summary>
/// Renders an already-decrypted PDF inside the viewer via the built-in
/// PdfDocument (Windows.Data.Pdf), each page stamped with the watermark.
/// The decrypted bytes stay in RAM only and are scrubbed on Dispose.
/// </summary>
public sealed class PdfPages : IDisposable
{
    /// <summary>
    /// The loaded document. Every page lookup goes through it, and each page is disposed right
    /// after use.
    /// </summary>
    private readonly PdfDocument _doc;
    /// <summary>
    /// The same array passed to LoadAsync, kept so Dispose can zero it. It is not readonly because
    /// Dispose swaps in an empty array.
    /// </summary>
    private byte[] _pdf;

    private PdfPages(PdfDocument doc, byte[] pdf)
    {
        _doc = doc;
        _pdf = pdf;
    }

    public int Count => (int)_doc.PageCount;

    public static async Task<PdfPages> LoadAsync(byte[] pdf)
    {
        // MemoryStream(byte[], false) wraps the caller's array without copying and without write
        // access. AsRandomAccessStream adapts it to the WinRT stream the PDF loader needs.
        var doc = await PdfDocument.LoadFromStreamAsync(new MemoryStream(pdf, false).AsRandomAccessStream());
        return new PdfPages(doc, pdf);
    }

    public Size PageSize(int index)
    {
        using var page = _doc.GetPage((uint)index);
        return new Size(page.Size.Width, page.Size.Height);
    }

    public async Task<BitmapSource> RenderAsync(int index, int widthPx, string watermark, int opacityPercent,
        string traceCode = "")
    {
        using var page = _doc.GetPage((uint)index);
        // Height follows the page's aspect ratio. A 612×792 page at 800 px wide gives 800·792/612
        // ≈ 1035.3, which rounds to 1035. Math.Max keeps at least one pixel row.
        int heightPx = (int)Math.Max(1, Math.Round(widthPx * page.Size.Height / page.Size.Width));
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
        {
            DestinationWidth = (uint)widthPx,
            DestinationHeight = (uint)heightPx,
        });
        // Rewinds the stream so the decoder starts at the first byte the renderer wrote.
        stream.Seek(0);
        var src = new BitmapImage();
        src.BeginInit();
        // OnLoad decodes the whole image during EndInit, so the stream can be disposed when the
        // method returns. Freeze lets the bitmap cross threads.
        src.CacheOption = BitmapCacheOption.OnLoad;
        src.StreamSource = stream.AsStream();
        src.EndInit();
        src.Freeze();
        return Stamp(src, widthPx, heightPx, watermark, opacityPercent, traceCode);
    }

    /// <summary>Re-renders a source region of a page at the given pixel size.</summary>
    public async Task<BitmapSource> RenderRegionAsync(int index, Rect source, int widthPx, int heightPx,
        string watermark, int opacityPercent, string traceCode)
    {
        // Unlike RenderAsync, this method derives nothing from the page. If the caller's width and
        // height don't match the source rectangle's aspect ratio, the output is stretched.
        using var page = _doc.GetPage((uint)index);
        using var stream = new InMemoryRandomAccessStream();
        await page.RenderToStreamAsync(stream, new PdfPageRenderOptions
        {
            SourceRect = new Windows.Foundation.Rect(source.X, source.Y, source.Width, source.Height),
            DestinationWidth = (uint)widthPx,
            DestinationHeight = (uint)heightPx,
        });
        stream.Seek(0);
        var src = new BitmapImage();
        src.BeginInit();
        src.CacheOption = BitmapCacheOption.OnLoad;
        src.StreamSource = stream.AsStream();
        src.EndInit();
        src.Freeze();
        return Stamp(src, widthPx, heightPx, watermark, opacityPercent, traceCode);
    }

    private static BitmapSource Stamp(BitmapSource page, int w, int h, string watermark, int opacityPercent,
        string traceCode)
    {
        var trace = traceCode.Length > 0 ? TraceCodes.Prefix + TraceCodes.Format(traceCode) : "";
        var visual = new DrawingVisual();
        using (var dc = visual.RenderOpen())
        {
            // The white fill shows through wherever the rendered page is transparent.
            dc.DrawRectangle(Brushes.White, null, new Rect(0, 0, w, h));
            dc.DrawImage(page, new Rect(0, 0, w, h));
            // Every overlay sits inside this branch, including the trace cells and the footer. So
            // an empty watermark suppresses the trace code as well.
            if (watermark.Length > 0)
            {
                // Integer percent-to-alpha mapping: 50 gives 127, while 0 clamps up to 10 and 100
                // clamps down to 200.
                byte a = (byte)Math.Clamp(opacityPercent * 255 / 100, 10, 200);
                var brush = new SolidColorBrush(Color.FromArgb(a, 90, 90, 110));
                brush.Freeze();
                var typeface = new Typeface(new FontFamily("Segoe UI"),
                    FontStyles.Normal, FontWeights.Bold, FontStretches.Normal);
                // A tiled hatch: the watermark repeats in rotated rows and staggered columns over
                // the whole page, so it can't be cropped away or read as a one-off corner stamp.
                var wm = new FormattedText(watermark, CultureInfo.CurrentUICulture,
                    FlowDirection.LeftToRight, typeface, Math.Max(10, w / 45.0), brush, 1.0)
                { TextAlignment = TextAlignment.Center };
                // Spacing scales with page width. At w = 900 the font is 20, columns are text
                // width plus 150, and rows are text height plus 112.5.
                double stepX = wm.Width + w / 6.0, stepY = wm.Height + w / 8.0;
                // The loops span the page diagonal on both sides of the centre, so the rotated
                // grid still covers every corner. For 900×1200 that is ±1500.
                double extent = Math.Sqrt(w * w + h * h);
                // Translate is pushed first, so the rotation turns text around the page centre
                // rather than the top-left corner.
                dc.PushTransform(new TranslateTransform(w / 2.0, h / 2.0));
                dc.PushTransform(new RotateTransform(-30));
                int hatchRow = 0;
                for (double y = -extent; y < extent; y += stepY, hatchRow++)
                {
                    // Odd rows shift by half a column step, which staggers the tiles.
                    double off = hatchRow % 2 == 0 ? 0 : stepX / 2;
                    for (double x = -extent + off; x < extent; x += stepX)
                    {
                        dc.DrawText(wm, new Point(x, y));
                    }
                }
                // Both transforms are popped so the trace cells and the footer are drawn upright
                // in page coordinates.
                dc.Pop();
                dc.Pop();
                if (trace.Length > 0)
                {
                    // The trace alpha tracks the watermark alpha plus 25, clamped to 45–220. With
                    // a = 127 that gives 152.
                    var traceBrush = new SolidColorBrush(Color.FromArgb((byte)Math.Clamp(a + 25, 45, 220),
                        70, 70, 95));
                    traceBrush.Freeze();
                    var traceText = new FormattedText(trace, CultureInfo.InvariantCulture,
                        FlowDirection.LeftToRight, new Typeface(new FontFamily("Consolas"),
                            FontStyles.Normal, FontWeights.Bold, FontStretches.Normal),
                        Math.Max(13, w / 85.0), traceBrush, 1);
                    // The copier's identity travels as 12 cells spread over the page,
                    // so a single crop can't exclude it.
                    for (int row = 0; row < 4; row++)
                    {
                        for (int col = 0; col < 3; col++)
                        {
                            // Columns sit at 6%, 38% and 70% of the width, and odd rows shift 12%
                            // further right. Rows sit at 10%, 33%, 56% and 79% of the height.
                            dc.DrawText(traceText, new Point(w * (0.06 + col * 0.32 + (row % 2) * 0.12),
                                                             h * (0.10 + row * 0.23)));
                        }
                    }
                }
                // A steady footer line at the bottom edge carries the watermark and the trace code.
                var footerBrush = new SolidColorBrush(Color.FromArgb(170, 60, 60, 60));
                footerBrush.Freeze();
                // Newlines become separators so the footer stays on one line. It is centred
                // horizontally, 6 px above the bottom edge.
                var footer = new FormattedText(
                    watermark.Replace("\n", "  ·  ") + (trace.Length > 0 ? "  ·  " + trace : ""),
                    CultureInfo.CurrentUICulture, FlowDirection.LeftToRight,
                    new Typeface("Segoe UI"), Math.Max(12, w / 90.0), footerBrush, 1.0);
                dc.DrawText(footer, new Point((w - footer.Width) / 2, h - footer.Height - 6));
            }
        }
        // At 96 DPI one device-independent unit equals one pixel, so the drawing coordinates match
        // the w×h bitmap.
        var target = new RenderTargetBitmap(w, h, 96, 96, PixelFormats.Pbgra32);
        target.Render(visual);
        target.Freeze();
        return target;
    }

    public void Dispose()
    {
        // Zeroes the array in place, which is the same instance the caller passed to LoadAsync.
        // The field then points at an empty array.
        CryptographicOperations.ZeroMemory(_pdf);
        _pdf = [];
    }
}
