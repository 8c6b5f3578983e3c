/*
 * Lists the documents shared with the reader, loading them from App.Client, caching them in
 * App.Store and falling back to that cache when the network fails. Each refresh turns library
 * items into Row summaries bound to Docs, and the first refresh also offers an app update. A
 * document is opened from a list button, a double-click or a chosen file, all through App.Opener,
 * which returns either a video or a document for its own window. Pending events are flushed by a
 * two-minute timer, after each successful load and after each open. Signing out closes viewer
 * windows, deactivates the store and hands over to a fresh activation window.
 */
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;

namespace ZalvoRix.Viewer;

public partial class LibraryWindow : Window
{
    /// <summary>
    /// Flushes pending events every two minutes while this window is open; the Closed handler stops
    /// it.
    /// </summary>
    private readonly DispatcherTimer _flush = new() { Interval = TimeSpan.FromMinutes(2) };
    /// <summary>
    /// Limits the update offer to the first refresh, whether that came from Loaded or the Refresh
    /// button.
    /// </summary>
    private bool _updateChecked;

    public LibraryWindow()
    {
        InitializeComponent();
        var s = App.Store.Settings;
        AccountText.Text = $"{s.ReaderName} · {s.ReaderEmail} · {s.OrganizationName}";
        Loaded += async (_, _) => await RefreshAsync();
        _flush.Tick += async (_, _) => await App.Client.FlushEventsAsync();
        _flush.Start();
        Closed += (_, _) => _flush.Stop();
    }

    private async Task RefreshAsync()
    {
        StatusText.Text = "Loading…";
        List<LibraryItem> items;
        try
        {
            items = await App.Client.LibraryAsync();
            // Only a successful fetch is cached, so the offline branch shows the last list that
            // loaded.
            App.Store.CacheLibrary(items);
            StatusText.Text = items.Count == 0
                ? "Nothing has been shared with you yet."
                : "";
            // A network failure here also lands in the offline branch and replaces the fetched
            // list with the cached one.
            await App.Client.FlushEventsAsync();
        }
        catch (VaultApiException ex)
        {
            StatusText.Text = ex.Message;
            // A server-side refusal shows an empty list rather than the cached copy.
            items = [];
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            // With no cache yet, the list is empty.
            items = App.Store.CachedLibrary() ?? [];
            StatusText.Text = "Offline — showing documents saved on this PC. Some may need the internet to open.";
        }

        // Video sizes use integer division and truncate, so 1,572,864 bytes shows as "Video · 1
        // MB"; adding print permission gives "Video · 1 MB · printable".
        Docs.ItemsSource = items.Select(i => new Row(
            i.DocumentId,
            i.Title,
            (MediaTypes.IsVideo(i.MediaType) ? $"Video · {i.SizeBytes / 1024 / 1024} MB" : $"{i.PageCount} pages")
            + (i.ExpiresUtc is { } e ? $" · until {e.ToLocalTime():dd-MMM-yyyy}" : "")
            + (i.AllowPrint ? " · printable" : ""))).ToList();

        if (!_updateChecked)
        {
            // Set before awaiting so that a refresh during the check cannot start a second offer.
            _updateChecked = true;
            await OfferUpdateAsync();
        }
    }

    private async Task OfferUpdateAsync()
    {
        var info = await Updater.CheckAsync();
        if (info is null)
            return;

        // Rounded to one decimal: 1,572,864 bytes gives 1.5.
        var mb = Math.Round(info.Size / 1024.0 / 1024, 1);
        var answer = System.Windows.MessageBox.Show(this,
            $"A new version of ZalvoRix is available ({info.Version}, {mb} MB). Update now?\n\nThe app closes and opens again by itself.",
            "Update available", MessageBoxButton.YesNo, MessageBoxImage.Information);
        if (answer != MessageBoxResult.Yes)
            return;

        Mouse.OverrideCursor = Cursors.Wait;
        string? error;
        try
        {
            error = await Updater.DownloadAndStartAsync(info);
        }
        finally
        {
            Mouse.OverrideCursor = null;
        }

        // A null result means the update started, so the app shuts down as the prompt announced.
        if (error is not null)
            System.Windows.MessageBox.Show(this, error, "Update", MessageBoxButton.OK, MessageBoxImage.Warning);
        else
            Application.Current.Shutdown();
    }

    private async void Refresh_Click(object sender, RoutedEventArgs e) => await RefreshAsync();

    private void Open_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag carries the document id; a tag of any other type does nothing.
        if (sender is System.Windows.Controls.Button { Tag: Guid id })
            Open(id);
    }

    private void Docs_DoubleClick(object sender, MouseButtonEventArgs e)
    {
        if (Docs.SelectedItem is Row { DocumentId: var id })
            Open(id);
    }

    private void OpenFile_Click(object sender, RoutedEventArgs e)
    {
        var dialog = new Microsoft.Win32.OpenFileDialog
        {
            Filter = "Protected documents (*.ipkv)|*.ipkv",
            Title = "Open a protected document",
        };
        if (dialog.ShowDialog(this) == true)
            OpenFile(dialog.FileName);
    }

    /// <summary>
    /// Reads only the fixed-size header to learn the document id, then opens with this path. A file
    /// shorter than the header makes ReadExactly throw EndOfStreamException, an IOException, so it
    /// is reported here.
    /// </summary>
    public void OpenFile(string path)
    {
        try
        {
            var head = new byte[VaultFile.HeaderSize];
            using (var f = File.OpenRead(path))
                f.ReadExactly(head);
            var header = VaultFile.ReadHeader(head);
            Open(header.DocumentId, path);
        }
        catch (Exception ex) when (ex is IOException or InvalidDataException or UnauthorizedAccessException)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "ZalvoRix", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
    }

    /// <summary>
    /// async void because it is called from event handlers; exceptions not caught below reach the
    /// dispatcher.
    /// </summary>
    private async void Open(Guid id, string? path = null)
    {
        Mouse.OverrideCursor = Cursors.Wait;
        StatusText.Text = "Opening… (a video is downloaded once, then plays from this PC)";
        try
        {
            // A result of any other type opens no window but still clears the status.
            switch (await App.Opener.OpenAsync(id, path))
            {
                case OpenedVideo video:
                    new VideoWindow(video).Show();
                    break;
                case OpenedDocument document:
                    new ReaderWindow(document).Show();
                    break;
            }

            StatusText.Text = "";
        }
        catch (OpenRefusedException ex)
        {
            // A refusal is shown as information; server and connection errors below are warnings.
            System.Windows.MessageBox.Show(this, ex.Message, "Cannot open", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (VaultApiException ex)
        {
            System.Windows.MessageBox.Show(this, ex.Message, "Cannot open", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            System.Windows.MessageBox.Show(this, VaultClient.DescribeConnectionError(ex), "Cannot open", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        finally
        {
            Mouse.OverrideCursor = null;
            // Clears the status only if it still shows the opening message, which is the case
            // after any caught error.
            if (StatusText.Text.StartsWith("Opening"))
                StatusText.Text = "";
            // Not awaited; a failed flush is not observed here.
            _ = App.Client.FlushEventsAsync();
        }
    }

    private void SignOut_Click(object sender, RoutedEventArgs e)
    {
        if (System.Windows.MessageBox.Show(this,
                "Remove your account from this PC? Saved documents and offline access on this PC are deleted. You will need your activation key again.",
                "Sign out", MessageBoxButton.YesNo, MessageBoxImage.Question) != MessageBoxResult.Yes)
            return;

        // The list is copied first because closing a window changes Application.Current.Windows.
        // Reader and video windows are closed before the store is deactivated: a playing video
        // holds its saved file open, which would stop the saved documents from being deleted.
        foreach (var window in Application.Current.Windows.OfType<Window>().Where(w => w is ReaderWindow or VideoWindow).ToList())
            window.Close();
        App.Store.Deactivate();

        var activation = new ActivationWindow();
        // On success the library is shown again before the activation window closes.
        activation.Completed += () =>
        {
            App.ShowLibrary();
            activation.Close();
        };
        activation.Show();
        // Closing this window also stops its flush timer through the Closed handler.
        Close();
    }

    /// <summary>
    /// Item bound to Docs; DocumentId is what a double-click opens.
    /// </summary>
    public sealed record Row(Guid DocumentId, string Title, string Summary);
}
