using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;

namespace ZalvoRix.Viewer;

/// <summary>
/// The protections the video and document windows share: capture affinity, the 5-second watch
/// over the licence's end, remote sessions and capture tools, and the phone guard. Each window
/// keeps its own cover and decides what it hides; this class only tells it when a phone is seen.
///
/// Created in the window's constructor, so the capture affinity is hooked before the window is
/// shown; disposed in its Closed handler, which stops the watch and the webcam.
/// </summary>
public sealed class WindowGuard : IDisposable
{
    private readonly Window _window;
    private readonly VaultLicense _license;
    private readonly bool _blockCapture;
    /// <summary>"video" or "document", and "watched" or "read", for messages and reports.</summary>
    private readonly string _what, _viewed;
    private readonly Border _banner;
    private readonly TextBlock _bannerText;
    private readonly Action<bool> _phoneCovered;
    private readonly DispatcherTimer _watch = new() { Interval = TimeSpan.FromSeconds(5) };
    /// <summary>
    /// Each capture tool is reported once per window, matched ignoring case; the banner still lists
    /// every tool seen on each tick.
    /// </summary>
    private readonly HashSet<string> _reportedTools = new(StringComparer.OrdinalIgnoreCase);
    private PhoneGuard? _guard;

    /// <param name="blockCapture">Whether the window is kept out of screen captures.</param>
    /// <param name="phoneCovered">
    /// Called on the UI thread with true while a phone is seen or the lens is covered, and false
    /// once it clears.
    /// </param>
    public WindowGuard(Window window, VaultLicense license, bool blockCapture, string what, string viewed,
        Border banner, TextBlock bannerText, Action<bool> phoneCovered)
    {
        _window = window;
        _license = license;
        _blockCapture = blockCapture;
        _what = what;
        _viewed = viewed;
        _banner = banner;
        _bannerText = bannerText;
        _phoneCovered = phoneCovered;

        // Capture protection must come up before anything is shown. If it cannot be enabled,
        // nothing is shown at all — ever, not "only when a check fires".
        if (blockCapture)
            window.SourceInitialized += (_, _) => ProtectFromCapture();

        _watch.Tick += (_, _) => Watch();
        _watch.Start();
    }

    // ------------------------------------------------- capture protection

    private void ProtectFromCapture()
    {
        var handle = new System.Windows.Interop.WindowInteropHelper(_window).Handle;
        // Exclusion from capture is tried first; monitor-only affinity is the fallback, which
        // still keeps the content out of captures.
        if (Native.SetWindowDisplayAffinity(handle, Native.WDA_EXCLUDEFROMCAPTURE))
            return;
        if (Native.SetWindowDisplayAffinity(handle, Native.WDA_MONITOR))
            return;
        MessageBox.Show(_window,
            $"Screen-capture protection could not be enabled on this PC, so the {_what} cannot be shown.",
            "ZalvoRix");
        // Neither affinity took effect, so the window closes before any content is loaded.
        _window.Close();
    }

    // ----------------------------------------------------------- phone guard

    /// <summary>
    /// Starts the webcam watch; false means the window must close without showing anything.
    /// Called only when the licence's PhoneGuardMode is above 0.
    /// </summary>
    public async Task<bool> StartPhoneGuardAsync()
    {
        // Mode 1 uses the webcam when it can, and the content is still shown without one; mode 2
        // or higher refuses to show it without a camera.
        var required = _license.PhoneGuardMode >= 2;
        var (guard, failure) = await PhoneGuard.StartAsync();
        if (guard is null)
        {
            // A failure to start is reported in both modes, even when the window goes on.
            App.Opener.Report(_license.DocumentId, EventKinds.NoCamera, failure.ToString());
            if (!required) return true;
            MessageBox.Show(_window,
                failure == GuardStartFailure.CameraDenied
                    ? $"This {_what} needs the webcam, but Windows blocks camera access. Turn on " +
                      "Settings → Privacy & security → Camera → \"Let desktop apps access your " +
                      "camera\"."
                    : $"This {_what} can only be {_viewed} on a PC with a working webcam.",
                "ZalvoRix");
            return false;
        }
        _guard = guard;

        // The guard raises this off the UI thread; the change is marshalled back before the cover
        // is touched.
        guard.StateChanged += (state, frame) => _window.Dispatcher.BeginInvoke(() =>
        {
            var covered = state != GuardState.Clear;
            _phoneCovered(covered);

            // A phone held up or a covered lens is worth reporting — it is how someone tries to
            // film the picture — but not once per frame.
            if (covered && DateTime.UtcNow - _lastGuardReport >= TimeSpan.FromSeconds(30))
            {
                _lastGuardReport = DateTime.UtcNow;
                App.Opener.Report(_license.DocumentId,
                    state == GuardState.Phone ? EventKinds.PhoneDetected : EventKinds.CameraBlocked,
                    $"During {_what}");
                _ = App.Client.FlushEventsAsync();
            }
        });
        return true;
    }
    private DateTime _lastGuardReport = DateTime.MinValue;

    // ------------------------------------------------ expiry + capture tools

    private void Watch()
    {
        // The content knows nothing of the licence's end: it is checked here, and past it the
        // window closes.
        if (_license.ExpiresUtc is { } end && end <= DateTime.UtcNow)
        {
            _watch.Stop();
            MessageBox.Show(_window, $"Your access to this {_what} has ended.", "ZalvoRix");
            _window.Close();
            return;
        }

        // A remote session that starts while the window is open closes it, not only one found at
        // open.
        if (_license.BlockRemoteDesktop && EnvironmentGuard.IsRemoteSession())
        {
            _watch.Stop();
            App.Opener.Report(_license.DocumentId, EventKinds.RemoteSessionBlocked, $"Remote Desktop started during {_what}");
            _window.Close();
            return;
        }

        var tools = EnvironmentGuard.RunningCaptureTools();
        // Add returns false for a tool already reported, so the filter lets through only tools
        // that are new to this window.
        foreach (var t in tools.Where(_reportedTools.Add))
            App.Opener.Report(_license.DocumentId, EventKinds.CaptureToolSeen, t);
        _banner.Visibility = tools.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
        // Only a window kept out of captures can claim to appear black in them.
        _bannerText.Text = "Screen capture / remote tool running (" + string.Join(", ", tools) +
                           (_blockCapture
                               ? "). This window appears black in recordings, and the activity is reported."
                               : "). The activity is reported.");
    }

    /// <summary>Stops the watch and the webcam.</summary>
    public void Dispose()
    {
        _watch.Stop();
        _guard?.Dispose();
    }
}
