using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Windows;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;
using Microsoft.Web.WebView2.Core;

namespace ZalvoRix.Viewer;

/// <summary>
/// Plays an encrypted video inside an embedded browser — the vault never produces a file a
/// video player could open. The watermark is HTML text laid over the video that moves to a
/// random spot every few seconds.
///
/// Resources, so they are not left to dispose "whenever the GC gets to it":
///   • the decrypted stream — opened once, closed on window close;
///   • the content key — zeroed on window close;
///   • screen capture — blocked as soon as the handle exists;
///   • the webcam — stopped on window close.
/// </summary>
public partial class VideoWindow : Window
{
    private const string Host = "https://vault.invalid/";
    // Cap every response so a seek can never pin the whole file in memory.
    private const int MaxRange = 4 << 20;

    /// <summary>
    /// Owns the disposal of the content key and stream; both are released only in the Closed
    /// handler.
    /// </summary>
    private readonly OpenedVideo _video;
    private readonly VaultLicense _license;
    private readonly VaultDecryptStream _stream;
    /// <summary>
    /// WebView2 resource requests and window close both touch the one stream; this lock keeps a
    /// seek and read from interleaving with another seek or with disposal.
    /// </summary>
    private readonly object _streamLock = new();
    /// <summary>Capture affinity, the 5-second watch and the phone guard, shared with ReaderWindow.</summary>
    private readonly WindowGuard _windowGuard;
    private bool _phoneCovered;
    /// <summary>
    /// Set by Deactivated, cleared by Activated; the cover stays up while this or the phone flag is
    /// set.
    /// </summary>
    private bool _focusCovered;       // another window took the focus

    /// <param name="video">Must be for a video — cast that before calling.</param>
    public VideoWindow(OpenedVideo video)
    {
        InitializeComponent();
        _video = video;
        _license = video.License;
        // The stream is opened once here, and every range request seeks within it.
        _stream = video.OpenStream();

        Title = _license.DocumentTitle + " — ZalvoRix";
        TitleText.Text = _license.DocumentTitle;
        InfoText.Text = $"Licensed to {_license.ReaderName}" +
                        (_license.ExpiresUtc is { } e ? $" · until {e.ToLocalTime():dd-MMM-yyyy}" : "") +
                        (video.Offline ? " · offline" : "");

        // A video is always kept out of captures, whatever the licence says.
        _windowGuard = new WindowGuard(this, _license, true, "video", "watched", Banner, BannerText,
            covered => { _phoneCovered = covered; UpdateCover(); });

        // Clicking away from the window hides and pauses the picture rather than leaving a
        // full image on a window someone can see over someone's shoulder.
        Activated += (_, _) => { _focusCovered = false; UpdateCover(); };
        Deactivated += (_, _) => { _focusCovered = true; UpdateCover(); };
        // Clicking the cover reactivates the window, which clears the focus flag and shows the
        // video again.
        Cover.MouseDown += (_, _) => Activate();

        Loaded += async (_, _) =>
        {
            // Mode 0 skips the webcam entirely; when the guard refuses to start, the player is
            // never created.
            if (_license.PhoneGuardMode > 0 && !await _windowGuard.StartPhoneGuardAsync())
            {
                Close();
                return;
            }
            await StartPlayerAsync();
        };
        Closed += (_, _) =>
        {
            _windowGuard.Dispose();
            // The browser is disposed before the stream so that no later range request reaches a
            // disposed stream.
            Web.Dispose();
            lock (_streamLock) _stream.Dispose();
            // The key is zeroed last, after the stream that uses it has been disposed.
            CryptographicOperations.ZeroMemory(_video.ContentKey);
            // Not awaited: the window is already closed, and pending events are sent in the
            // background.
            App.Client.FlushEventsAsync();
        };
    }

    // --------------------------------------------------------- the player

    private async Task StartPlayerAsync()
    {
        try
        {
            var env = await CoreWebView2Environment.CreateAsync(
                null, Path.Combine(App.Store.Root, "webview"));
            await Web.EnsureCoreWebView2Async(env);
        }
        catch (WebView2RuntimeNotFoundException)
        {
            MessageBox.Show(this,
                "Videos need the Microsoft Edge WebView2 Runtime, which is missing on this PC.\n\n" +
                "Install it from https://go.microsoft.com/fwlink/p/?LinkId=2124703 and open the " +
                "video again.", "ZalvoRix", MessageBoxButton.OK, MessageBoxImage.Information);
            Close();
            return;
        }

        var c = Web.CoreWebView2;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.AreDefaultContextMenusEnabled = false;
        c.Settings.AreBrowserAcceleratorKeysEnabled = false;
        c.Settings.IsStatusBarEnabled = false;
        c.Settings.IsZoomControlEnabled = false;
        c.Settings.IsGeneralAutofillEnabled = false;
        c.Settings.IsPasswordAutosaveEnabled = false;
        // Downloads and popups are refused, so the only way the content leaves is by being played
        // in place.
        c.DownloadStarting += (_, e) => e.Cancel = true;
        c.NewWindowRequested += (_, e) => e.Handled = true;

        // Everything comes from our own origin and is answered from memory.
        c.AddWebResourceRequestedFilter(Host + "*", CoreWebView2WebResourceContext.All);
        // Requests to the host never go to the network; this handler answers each one from memory.
        c.WebResourceRequested += OnWebResource;

        c.Navigate(Host + "player");
    }

    private void OnWebResource(object? sender, CoreWebView2WebResourceRequestedEventArgs e)
    {
        var env = Web.CoreWebView2.Environment;
        var path = new Uri(e.Request.Uri).AbsolutePath;

        if (path == "/player")
        {
            e.Response = env.CreateWebResourceResponse(
                new MemoryStream(Encoding.UTF8.GetBytes(PlayerHtml())), 200, "OK",
                "Cache-Control: no-store\r\nContent-Type: text/html; charset=utf-8");
            return;
        }
        // Any path other than /player and /video gets a 404, so the page can fetch nothing else.
        if (path != "/video")
        {
            e.Response = env.CreateWebResourceResponse(
                null, 404, "Not Found", "Cache-Control: no-store\r\n");
            return;
        }

        // Length is the plaintext length, and every range below is checked against it.
        var total = _stream.Length;

        // Parse "bytes=start-end"; an absent end runs to the last byte.
        long start = 0, end = total - 1;
        if (e.Request.Headers.Contains("Range"))
        {
            var range = e.Request.Headers.GetHeader("Range");
            if (range != null && range.StartsWith("bytes=", StringComparison.Ordinal))
            {
                // Splitting at most once keeps "bytes=100-" as ["100", ""], so an open end stays
                // at the last byte. A start that does not parse stays 0.
                var parts = range[6..].Split('-', 2);
                if (long.TryParse(parts[0], out var s)) start = s;
                if (parts.Length > 1 && long.TryParse(parts[1], out var en)) end = en;
            }
        }
        if (start >= total)
        {
            e.Response = env.CreateWebResourceResponse(null, 416, "Range Not Satisfiable",
                "Cache-Control: no-store\r\n" + $"Content-Range: bytes */{total}");
            return;
        }
        // Clamped to both the file end and MaxRange. For example, start 0 on a 10 MB file gives
        // end 4194303, a 4 MiB response that the player follows with another range.
        end = Math.Min(end, Math.Min(total - 1, start + MaxRange - 1));

        var buffer = new byte[end - start + 1];
        lock (_streamLock)
        {
            _stream.Position = start;
            // ReadExactly throws if fewer bytes come back than the buffer needs, rather than
            // returning a short body.
            _stream.ReadExactly(buffer);
        }

        e.Response = env.CreateWebResourceResponse(
            new MemoryStream(buffer), 206, "Partial Content",
            "Cache-Control: no-store\r\n" +
            $"Content-Type: {_license.MediaType}\r\n" +
            "Accept-Ranges: bytes\r\n" +
            $"Content-Range: bytes {start}-{end}/{total}\r\n" +
            $"Content-Length: {buffer.Length}");
    }

    /// <summary>
    /// The player markup is built here rather than taken from a file because the watermark text
    /// arrives only inside the encrypted licence; nothing about the text is readable off disk.
    /// </summary>
    private string PlayerHtml()
    {
        // Each licence line becomes its own div and is HTML-encoded, so the watermark text cannot
        // inject markup.
        var marks = string.Join("", _license.WatermarkText.Split('\n')
            .Select(l => $"<div>{WebUtility.HtmlEncode(l)}</div>"));

        return $@"<!doctype html><html><head><meta charset=""utf-8""><style>
  html,body{{margin:0;height:100%;background:#000;overflow:hidden;user-select:none}}
  #wrap{{position:relative;width:100%;height:100%}}
  video{{width:100%;height:100%;object-fit:contain;background:#000}}
  #mark{{position:absolute;left:12px;top:12px;color:rgba(255,255,255,.55);font:600 14px ""Segoe UI"",sans-serif;
        text-shadow:0 0 3px rgba(0,0,0,.85);pointer-events:none;transition:left 1.2s ease,top 1.2s ease;line-height:1.35}}
  #mark .t{{font-family:Consolas,monospace;letter-spacing:1px}}
</style></head><body>
<div id=""wrap"">
  <video id=""v"" src=""{Host}video"" controls autoplay controlsList=""nodownload noremoteplayback nofullscreen""
         disablePictureInPicture disableRemotePlayback></video>
  <div id=""mark"">{marks}<div class=""t"">{WebUtility.HtmlEncode(TraceCodes.Prefix + TraceCodes.Format(_license.TraceCode))}</div></div>
</div>
<script>
  const v=document.getElementById('v'),m=document.getElementById('mark'),w=document.getElementById('wrap');
  function move(){{m.style.left=Math.round(8+Math.random()*Math.max(0,w.clientWidth-m.offsetWidth-16))+'px';
                  m.style.top=Math.round(8+Math.random()*Math.max(0,w.clientHeight-m.offsetHeight-60))+'px';}}
  move();setInterval(move,4000);
  document.addEventListener('contextmenu',e=>e.preventDefault());
  document.addEventListener('dragstart',e=>e.preventDefault());
</script></body></html>";
    }

    private void UpdateCover()
    {
        // Either reason alone hides the video; it reappears only when both are clear.
        if (_focusCovered || _phoneCovered)
        {
            // The script does nothing until the browser has started, so the pause is skipped while
            // the page is still loading.
            if (Web.CoreWebView2 is not null)
                Web.CoreWebView2.ExecuteScriptAsync("document.getElementById('v')&&document.getElementById('v').pause()");
            Web.Visibility = Visibility.Hidden;
            Cover.Visibility = Visibility.Visible;
            CoverText.Text = _phoneCovered
                ? "A phone is pointed at the screen, or the camera is covered. The video is paused and hidden."
                : "Protected video — click here to continue watching";
            return;
        }
        Cover.Visibility = Visibility.Collapsed;
        Web.Visibility = Visibility.Visible;
    }
}
