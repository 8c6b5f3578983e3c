/*
 * Starts the viewer and decides what this launch does: uninstall, finish an auto-update, hand off
 * to or install the per-user copy, or open the library. When the device is not activated, the
 * library opens only after activation. Command-line switches are checked in that order, and each
 * path ends either in Shutdown or with a window shown. All windows share the static Store, Client
 * and Opener.
 */
using System.IO;
using System.Windows;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;

namespace ZalvoRix.Viewer;

public partial class App : Application
{
    /// <summary>The device's local state.</summary>
    public static ViewerStore Store { get; } = new();
    /// <summary>
    /// Static initializers run in textual order, so Store must stay above Client and Opener, which
    /// receive it.
    /// </summary>
    public static VaultClient Client { get; } = new(Store);
    public static DocumentOpener Opener { get; } = new(Store, Client);

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        // Registered first, so any unhandled UI-thread exception is shown in a message box and
        // marked handled. This includes exceptions from async void click handlers, and the app
        // keeps running.
        DispatcherUnhandledException += (_, args) =>
        {
            MessageBox.Show(args.Exception.Message, "ZalvoRix",
                MessageBoxButton.OK, MessageBoxImage.Error);
            args.Handled = true;
        };

        if (e.Args.Contains("--uninstall"))
        {
            Uninstall();
            return;
        }

        if (e.Args.Contains(Updater.AutoUpdateArg))
        {
            // Receives the full argument list; the app shuts down afterwards whether or not the
            // update succeeded.
            try { Updater.FinishUpdate(e.Args); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
                MessageBox.Show("The update could not be installed: " + ex.Message +
                    "\n\nClose ZalvoRix and try again.", "ZalvoRix");
            }
            Shutdown();
            return;
        }
        // A true result means OfferInstall has already shut down or handed off, so startup stops
        // here.
        if (OfferInstall(e.Args)) return;

        // Takes the first argument that ends in .ipkv, in any case, and names an existing file; it
        // is null when none does.
        var file = e.Args.FirstOrDefault(a =>
            a.EndsWith(VaultFile.Extension, StringComparison.OrdinalIgnoreCase) && File.Exists(a));
        if (Store.IsActivated) ShowLibrary(file);
        else
        {
            var activation = new ActivationWindow();
            activation.Completed += () =>
            {
                // The library is shown before the activation window closes, because with WPF's
                // default ShutdownMode, closing the only open window would end the app.
                ShowLibrary(file);
                activation.Close();
            };
            activation.Show();
        }
    }

    public static void ShowLibrary(string? fileToOpen = null)
    {
        var window = new LibraryWindow();
        window.Show();
        if (fileToOpen is not null) window.OpenFile(fileToOpen);
    }

    /// <summary>Offers to install (or update) when this copy is not the installed one.</summary>
    private bool OfferInstall(string[] args)
    {
        // Returns false, so this copy runs as is, for non-published builds or when this already is
        // the installed copy.
        if (!Installer.IsPublishedBuild || Installer.IsRunningInstalledCopy) return false;

        var installed = Installer.InstalledVersion();
        // An installed copy at the same or a newer version takes over without asking. For example,
        // with 1.4.0 installed and this copy at 1.3.2, the installed one is launched with the same
        // arguments and this one exits.
        if (installed is not null && installed >= Installer.CurrentVersion)
        {
            Installer.LaunchInstalled(args);
            Shutdown();
            return true;
        }

        var result = MessageBox.Show(
            installed is null
                ? "Install ZalvoRix on this PC?\n\nIt is installed for your Windows account only " +
                  "(no administrator rights needed), adds a Start menu and desktop shortcut, and opens .ipkv files."
                : $"Update ZalvoRix from {installed.ToString(3)} to " +
                  $"{Installer.CurrentVersion.ToString(3)}?",
            "ZalvoRix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);

        // Cancel quits, No runs this copy without installing, and Yes installs, then launches the
        // installed copy and exits.
        if (result == MessageBoxResult.Cancel)
        {
            Shutdown();
            return true;
        }
        if (result == MessageBoxResult.No) return false;

        try
        {
            Installer.Install();
            Installer.LaunchInstalled(args);
            Shutdown();
            return true;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            MessageBox.Show("Could not install: " + ex.Message +
                "\n\nIf ZalvoRix is open, close it and try again.", "ZalvoRix",
                MessageBoxButton.OK, MessageBoxImage.Warning);
            Shutdown();
            return true;
        }
    }

    private void Uninstall()
    {
        var result = MessageBox.Show(
            "Remove ZalvoRix from this PC?\n\n" +
            "Yes = remove the app and your sign-in, saved documents and offline access.\n" +
            "No = remove the app but keep your sign-in for a later reinstall.",
            "Uninstall ZalvoRix", MessageBoxButton.YesNoCancel, MessageBoxImage.Question);
        // Yes also removes the data, No keeps it, and Cancel changes nothing; the app shuts down
        // in every case.
        if (result != MessageBoxResult.Cancel)
        {
            Installer.Uninstall(removeData: result == MessageBoxResult.Yes);
            MessageBox.Show("ZalvoRix has been removed.", "ZalvoRix");
        }
        Shutdown();
    }
}
