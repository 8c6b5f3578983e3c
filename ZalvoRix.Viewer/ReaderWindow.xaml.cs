using System.Printing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using System.Windows.Threading;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;

namespace ZalvoRix.Viewer;

/// <summary>
/// Shows a protected PDF one page at a time. Pages reach the screen and the printer only as
/// bitmaps with the watermark already drawn in; the PDF itself never leaves memory.
///
/// Resources, so they are not left to dispose "whenever the GC gets to it":
///   • the decrypted PDF bytes — zeroed on window close;
///   • screen capture — blocked as soon as the handle exists, when the licence asks for it;
///   • the webcam — stopped on window close.
/// </summary>
public partial class ReaderWindow : Window
{
    /// <summary>Zoom steps; 1 fits the page to the view's width.</summary>
    private static readonly double[] Zooms = [0.5, 0.75, 1, 1.25, 1.5, 2, 3, 4];
    // Printed pages are rendered at this many pixels per inch.
    private const double PrintDpi = 150;
    // Kept clear on every side of the paper, so printers that cannot print to the edge do not cut
    // off the footer that carries the trace code.
    private const double PrintMargin = 48;

    private readonly VaultLicense _license;
    /// <summary>Owned by this window; disposed, which zeroes the decrypted bytes, on close.</summary>
    private readonly PdfPages _pages;
    private readonly WindowGuard _windowGuard;
    /// <summary>
    /// Restarted by every scroll, zoom and resize; when it fires, the view has settled and the
    /// visible part of the page is rendered sharp.
    /// </summary>
    private readonly DispatcherTimer _settle = new() { Interval = TimeSpan.FromMilliseconds(300) };
    private int _page;
    private int _zoom = Array.IndexOf(Zooms, 1.0);
    /// <summary>
    /// Bumped whenever the sharp overlay is started or goes stale, so an older render that
    /// finishes late is dropped.
    /// </summary>
    private int _sharpVersion;
    /// <summary>Renders still running when the window closes are dropped, not shown or printed.</summary>
    private bool _closed;
    private bool _phoneCovered;
    /// <summary>
    /// Set by Deactivated, cleared by Activated; the cover stays up while this or the phone flag is
    /// set.
    /// </summary>
    private bool _focusCovered;

    public ReaderWindow(OpenedDocument document)
    {
        InitializeComponent();
        _license = document.License;
        _pages = document.Pages;

        Title = _license.DocumentTitle + " — ZalvoRix";
        TitleText.Text = _license.DocumentTitle;
        InfoText.Text = $"Licensed to {_license.ReaderName}" +
                        (_license.ExpiresUtc is { } e ? $" · until {e.ToLocalTime():dd-MMM-yyyy}" : "") +
                        (document.Offline ? " · offline" : "");
        PrintButton.IsEnabled = _license.AllowPrint;
        ShowPrintsLeft(_license.PrintsLeft);

        // Unlike a video, a document is kept out of captures only when its licence says so.
        _windowGuard = new WindowGuard(this, _license, _license.BlockScreenCapture, "document", "read",
            Banner, BannerText, covered => { _phoneCovered = covered; UpdateCover(); });

        // Clicking away from the window hides the page, as the video window does.
        Activated += (_, _) => { _focusCovered = false; UpdateCover(); };
        Deactivated += (_, _) => { _focusCovered = true; UpdateCover(); };
        Cover.MouseDown += (_, _) => Activate();

        Loaded += async (_, _) =>
        {
            // Mode 0 skips the webcam entirely; when the guard refuses to start, no page is ever
            // rendered.
            if (_license.PhoneGuardMode > 0 && !await _windowGuard.StartPhoneGuardAsync())
            {
                Close();
                return;
            }
            await ShowPageAsync(0);
        };
        Scroller.SizeChanged += (_, _) => Relayout();
        Scroller.ScrollChanged += (_, _) => RestartSettle();
        _settle.Tick += async (_, _) => await SharpenAsync();
        Closed += (_, _) =>
        {
            _closed = true;
            _settle.Stop();
            _windowGuard.Dispose();
            _pages.Dispose();
            // Not awaited: the window is already closed, and pending events are sent in the
            // background.
            _ = App.Client.FlushEventsAsync();
        };
    }

    // ----------------------------------------------------------- the pages

    private double Dpi => VisualTreeHelper.GetDpi(this).DpiScaleX;

    /// <summary>The page width at zoom 1: the view's width, less the margins and a scroll bar.</summary>
    private double FitWidth => Math.Max(50, Scroller.ActualWidth - 24 - SystemParameters.VerticalScrollBarWidth);

    /// <summary>Renders page <paramref name="index"/> at the view's pixel width and reports it as viewed.</summary>
    private async Task ShowPageAsync(int index)
    {
        _page = index;
        PageText.Text = $"{index + 1} / {_pages.Count}";
        PrevButton.IsEnabled = index > 0;
        NextButton.IsEnabled = index < _pages.Count - 1;
        // Blank until the new page arrives, so the old one never shows under the new number.
        PageImage.Source = null;
        Relayout();
        Scroller.ScrollToHome();

        // Rounded up, so at zoom 1 the bitmap is never a pixel short and no overlay is needed.
        var bitmap = await _pages.RenderAsync(index, (int)Math.Ceiling(FitWidth * Dpi),
            _license.WatermarkText, _license.WatermarkOpacity, _license.TraceCode);
        // Another page was chosen, or the window closed, while this one rendered.
        if (_closed || index != _page)
            return;
        PageImage.Source = bitmap;
        App.Opener.Report(_license.DocumentId, EventKinds.PageViewed, $"Page {index + 1}");
        RestartSettle();
    }

    /// <summary>
    /// Sizes the page for the zoom and the view's width, and drops the sharp overlay, which was
    /// cut for the old size; a new one follows once the view settles.
    /// </summary>
    private void Relayout()
    {
        var size = _pages.PageSize(_page);
        Sheet.Width = FitWidth * Zooms[_zoom];
        Sheet.Height = Sheet.Width * size.Height / size.Width;
        ZoomText.Text = $"{Zooms[_zoom] * 100}%";
        _sharpVersion++;
        SharpImage.Source = null;
        RestartSettle();
    }

    private void RestartSettle()
    {
        _settle.Stop();
        _settle.Start();
    }

    /// <summary>
    /// The page bitmap is only as wide as the view, so zoomed in it blurs. Once the view settles,
    /// the part of the page on screen is rendered again at screen pixels and laid over it.
    /// </summary>
    private async Task SharpenAsync()
    {
        _settle.Stop();
        var dpi = Dpi;
        // Nothing to do while the bitmap has at least as many pixels as the page is shown with.
        if (PageImage.Source is not BitmapSource shown || Sheet.Width * dpi <= shown.PixelWidth)
            return;

        // The part of the page inside the view, in the page's on-screen units.
        var origin = Sheet.TransformToAncestor(Scroller).Transform(new Point(0, 0));
        var visible = Rect.Intersect(new Rect(0, 0, Sheet.Width, Sheet.Height),
            new Rect(-origin.X, -origin.Y, Scroller.ViewportWidth, Scroller.ViewportHeight));
        if (visible.IsEmpty || visible.Width < 1 || visible.Height < 1)
            return;

        var index = _page;
        var version = ++_sharpVersion;
        // On-screen units to the PDF page's own units, which the source rectangle is given in.
        var scale = _pages.PageSize(index).Width / Sheet.Width;
        var sharp = await _pages.RenderRegionAsync(index,
            new Rect(visible.X * scale, visible.Y * scale, visible.Width * scale, visible.Height * scale),
            (int)Math.Ceiling(visible.Width * dpi), (int)Math.Ceiling(visible.Height * dpi),
            _license.WatermarkText, _license.WatermarkOpacity, _license.TraceCode);
        // A newer render, a zoom, a page change or the close came first.
        if (_closed || version != _sharpVersion)
            return;
        SharpImage.Source = sharp;
        SharpImage.Margin = new Thickness(visible.X, visible.Y, 0, 0);
        SharpImage.Width = visible.Width;
        SharpImage.Height = visible.Height;
    }

    private async void Prev_Click(object sender, RoutedEventArgs e)
    {
        if (_page > 0) await ShowPageAsync(_page - 1);
    }

    private async void Next_Click(object sender, RoutedEventArgs e)
    {
        if (_page < _pages.Count - 1) await ShowPageAsync(_page + 1);
    }

    private void ZoomIn_Click(object sender, RoutedEventArgs e)
    {
        _zoom = Math.Min(Zooms.Length - 1, _zoom + 1);
        Relayout();
    }

    private void ZoomOut_Click(object sender, RoutedEventArgs e)
    {
        _zoom = Math.Max(0, _zoom - 1);
        Relayout();
    }

    private void UpdateCover()
    {
        // Either reason alone hides the page; it reappears only when both are clear.
        var cover = _focusCovered || _phoneCovered;
        Scroller.Visibility = cover ? Visibility.Hidden : Visibility.Visible;
        Cover.Visibility = cover ? Visibility.Visible : Visibility.Collapsed;
        CoverText.Text = _phoneCovered
            ? "A phone is pointed at the screen, or the camera is covered. The document is hidden."
            : "Protected document — click here to continue reading";
    }

    // ------------------------------------------------------------ printing

    /// <summary>
    /// async void: exceptions outside the caught types reach the dispatcher.
    /// </summary>
    private async void Print_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new PrintDialog();
        if (dialog.ShowDialog() != true)
            return;

        // The server grants the print, and counts it, before a single page is rendered for it.
        PrintResponse response;
        try
        {
            response = await App.Client.PrintAsync(
                new PrintRequest(_license.DocumentId, _pages.Count, dialog.PrintQueue.FullName));
        }
        catch (VaultApiException ex)
        {
            MessageBox.Show(this, ex.Message, "Cannot print", MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            MessageBox.Show(this, VaultClient.DescribeConnectionError(ex), "Cannot print",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            return;
        }
        ShowPrintsLeft(response.PrintsLeft);
        if (!response.Allowed)
        {
            MessageBox.Show(this, response.Message, "Cannot print", MessageBoxButton.OK, MessageBoxImage.Information);
            return;
        }

        // One granted print is one copy; copies chosen in the dialog would print more than was
        // counted.
        dialog.PrintTicket.CopyCount = 1;
        PrintButton.IsEnabled = false;
        try
        {
            dialog.PrintQueue.CurrentJobSettings.Description = _license.DocumentTitle;
            // One job, written a page at a time, so only one page bitmap is held at once.
            var pages = PrintQueue.CreateXpsDocumentWriter(dialog.PrintQueue)
                .CreateVisualsCollator(dialog.PrintTicket, dialog.PrintTicket);
            pages.BeginBatchWrite();
            var area = new Rect(PrintMargin, PrintMargin,
                dialog.PrintableAreaWidth - 2 * PrintMargin, dialog.PrintableAreaHeight - 2 * PrintMargin);
            for (var i = 0; i < _pages.Count; i++)
            {
                // Each page is fitted whole into the area and centred in it.
                var size = _pages.PageSize(i);
                var fit = Math.Min(area.Width / size.Width, area.Height / size.Height);
                var place = new Rect(area.X + (area.Width - size.Width * fit) / 2,
                    area.Y + (area.Height - size.Height * fit) / 2, size.Width * fit, size.Height * fit);
                var bitmap = await _pages.RenderAsync(i, (int)(place.Width / 96 * PrintDpi),
                    _license.WatermarkText, _license.WatermarkOpacity, _license.TraceCode);
                // The window closed, and zeroed the PDF, meanwhile: the job ends with the pages
                // already written.
                if (_closed)
                    break;
                var visual = new DrawingVisual();
                using (var dc = visual.RenderOpen())
                    dc.DrawImage(bitmap, place);
                pages.Write(visual, dialog.PrintTicket);
            }
            pages.EndBatchWrite();
        }
        finally
        {
            PrintButton.IsEnabled = true;
        }
    }

    /// <summary>Shows on the button how many prints are left, when the licence limits them.</summary>
    private void ShowPrintsLeft(int? left) =>
        PrintButton.Content = left is { } n ? $"Print ({n} left)" : "Print";
}
