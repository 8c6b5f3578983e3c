/*
 * Collects the server address, email and an activation key or emailed code, and trades them with
 * the server for this device's activation. Both buttons check the server field before any network
 * call. The code button only asks the server to send a code, which the user then types into the
 * same key box the activate button reads. On success the activation is saved through App.Store and
 * Completed is raised.
 */
using System.Net.Http;
using System.Windows;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;

namespace ZalvoRix.Viewer;

/// <summary>Asks for the server address, email and the activation key.</summary>
public partial class ActivationWindow : Window
{
    public ActivationWindow()
    {
        InitializeComponent();
        // Prefills the saved server and falls back to the store's default when the setting is null
        // or empty.
        ServerBox.Text = App.Store.Settings.ServerUrl is { Length: > 0 } server
            ? server
            : App.Store.DefaultServerUrl();
        Loaded += (_, _) => EmailBox.Focus();
    }

    /// <summary>Raised after the device has been activated and registered.</summary>
    public event Action? Completed;

    /// <summary>The address the account is reached for — required first, or both the key flow and the email code fail.</summary>
    private bool ServerOk(out string server)
    {
        server = ServerBox.Text.Trim();
        if (Uri.TryCreate(server, UriKind.Absolute, out var uri)
            && (uri.Scheme == "https" || uri.Host == "localhost"))
        {
            return true;
        }
        ShowError("Enter the server address (it must start with https://).");
        return false;
    }

    private async void SendCode_Click(object sender, RoutedEventArgs e)
    {
        if (!ServerOk(out var server)) return;
        // Only the presence of an '@' is checked here, so a malformed address still reaches the
        // server.
        if (!EmailBox.Text.Contains('@'))
        {
            ShowError("Enter your email first.");
            return;
        }
        // Disabled while the request runs so repeated clicks cannot send several codes; the
        // finally block re-enables it on every outcome.
        CodeButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            await App.Client.SendCodeAsync(server, EmailBox.Text.Trim());
            InfoText.Text = "If this email has an account, a 6-digit code is on its way. "
                + "Type it above; it works for 10 minutes.";
            InfoText.Visibility = Visibility.Visible;
            KeyBox.Clear();
            KeyBox.Focus();
        }
        catch (VaultApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError(VaultClient.DescribeConnectionError(ex));
        }
        finally
        {
            CodeButton.IsEnabled = true;
        }
    }

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        if (!ServerOk(out var server)) return;
        if (EmailBox.Text.Trim().Length == 0 || KeyBox.Text.Trim().Length == 0)
        {
            ShowError("Enter your email and activation key (or the code from your email).");
            return;
        }

        ActivateButton.IsEnabled = false;
        ErrorText.Visibility = Visibility.Collapsed;
        try
        {
            // The key is disposed when the try block ends, and only its public half goes into the
            // request, as base64 SubjectPublicKeyInfo.
            using var key = App.Store.DeviceKey();
            var request = new ActivateRequest(
                EmailBox.Text.Trim(),
                KeyBox.Text.Trim(),
                ViewerStore.DeviceFingerprint(),
                Environment.MachineName,
                Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));
            var response = await App.Client.ActivateAsync(server, request);
            // The activation is saved before Completed is raised, so the handler runs with it
            // already stored.
            App.Store.SaveActivation(server, response);
            Completed?.Invoke();
        }
        catch (VaultApiException ex)
        {
            ShowError(ex.Message);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            ShowError(VaultClient.DescribeConnectionError(ex));
        }
        finally
        {
            ActivateButton.IsEnabled = true;
        }
    }

    private void ShowError(string message)
    {
        ErrorText.Text = message;
        ErrorText.Visibility = Visibility.Visible;
    }
}
