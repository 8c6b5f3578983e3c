/*
 * Installs the published single-file viewer for the current Windows account, with no administrator
 * rights: the exe is copied to %LOCALAPPDATA%\Programs\ZalvoRix, gets a Start menu and a desktop
 * shortcut, opens .ipkv files, and is listed in Windows' installed apps, whose Uninstall button
 * runs it with --uninstall. Everything is written under HKEY_CURRENT_USER and the user's own
 * folders. App decides when to install, hand off or uninstall; Updater reinstalls a downloaded copy.
 */
using System.Diagnostics;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace ZalvoRix.Viewer.Services;

/// <summary>Installs, finds, starts and removes the per-user copy of the viewer.</summary>
public static class Installer
{
    private const string ProgId = "ZalvoRix.ipkv";
    private const string ExtensionKey = @"Software\Classes\.ipkv";
    private const string ProgIdKey = @"Software\Classes\" + ProgId;
    private const string UninstallKey = @"Software\Microsoft\Windows\CurrentVersion\Uninstall\ZalvoRix";

    private static readonly string InstallDir = Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "ZalvoRix");
    private static readonly string InstalledExe = Path.Combine(InstallDir, "ZalvoRix.exe");

    /// <summary>The Start menu and desktop shortcuts, both pointing at the installed exe.</summary>
    private static readonly string[] Shortcuts =
    [
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Programs), "ZalvoRix.lnk"),
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "ZalvoRix.lnk")
    ];

    /// <summary>
    /// True only for a build published with -p:Published=true. Other builds never install or
    /// update, so a developer's build runs where it is.
    /// </summary>
    public static bool IsPublishedBuild => ViewerStore.BuildSetting("Published") == "true";

    /// <summary>True when this process is the installed exe.</summary>
    public static bool IsRunningInstalledCopy =>
        Environment.ProcessPath is { } path &&
        string.Equals(Path.GetFullPath(path), Path.GetFullPath(InstalledExe),
            StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// This copy's version, cut to three parts. The assembly version has four (1.0.0.0), but the
    /// installed version is read back from the three-part DisplayVersion, and a three-part Version
    /// sorts below the same four-part one, so 1.0.0 installed would look older than 1.0.0 running.
    /// </summary>
    public static Version CurrentVersion { get; } =
        Version.Parse(typeof(Installer).Assembly.GetName().Version!.ToString(3));

    /// <summary>
    /// The installed copy's version, from its installed-apps entry; null when the entry or the exe
    /// is missing, so a copy deleted by hand counts as not installed.
    /// </summary>
    public static Version? InstalledVersion()
    {
        using var key = Registry.CurrentUser.OpenSubKey(UninstallKey);
        return key?.GetValue("DisplayVersion") is string text && File.Exists(InstalledExe)
               && Version.TryParse(text, out var version) ? version : null;
    }

    /// <summary>
    /// Copies this exe over the installed one and (re)writes the shortcuts, the .ipkv association
    /// and the installed-apps entry. Throws IOException while the installed copy is running, as
    /// Windows keeps a running exe's file locked.
    /// </summary>
    public static void Install()
    {
        string source = Environment.ProcessPath
            ?? throw new FileNotFoundException("The path of the running ZalvoRix is unknown.");
        // The copy comes first: if it fails, nothing points at a missing or half-written exe.
        Directory.CreateDirectory(InstallDir);
        File.Copy(source, InstalledExe, overwrite: true);

        // WScript.Shell is the Windows Shell's scripting object; late binding through dynamic
        // avoids declaring the IShellLink COM interfaces just to write two .lnk files.
        dynamic shell = Activator.CreateInstance(
            Type.GetTypeFromProgID("WScript.Shell", throwOnError: true)!)!;
        foreach (string path in Shortcuts)
        {
            dynamic link = shell.CreateShortcut(path);
            link.TargetPath = InstalledExe;
            link.Description = "Open protected ZalvoRix documents and videos";
            link.Save();
        }

        // HKCU\Software\Classes is the per-user half of HKEY_CLASSES_ROOT, so no admin rights
        // are needed. The shell passes the opened file as %1, which App.OnStartup looks for.
        using (var ext = Registry.CurrentUser.CreateSubKey(ExtensionKey))
            ext.SetValue("", ProgId);
        using (var progId = Registry.CurrentUser.CreateSubKey(ProgIdKey))
        {
            progId.SetValue("", "ZalvoRix protected file");
            using (var icon = progId.CreateSubKey("DefaultIcon"))
                icon.SetValue("", InstalledExe + ",0");
            using (var command = progId.CreateSubKey(@"shell\open\command"))
                command.SetValue("", $"\"{InstalledExe}\" \"%1\"");
        }

        using (var entry = Registry.CurrentUser.CreateSubKey(UninstallKey))
        {
            entry.SetValue("DisplayName", "ZalvoRix");
            entry.SetValue("DisplayVersion", CurrentVersion.ToString(3));
            entry.SetValue("InstallLocation", InstallDir);
            entry.SetValue("DisplayIcon", InstalledExe + ",0");
            entry.SetValue("UninstallString", $"\"{InstalledExe}\" --uninstall");
            // There is nothing to modify or repair, so Windows offers only Uninstall.
            entry.SetValue("NoModify", 1, RegistryValueKind.DWord);
            entry.SetValue("NoRepair", 1, RegistryValueKind.DWord);
        }
        NotifyAssociationsChanged();
    }

    /// <summary>Starts the installed exe with the given arguments; this copy keeps running.</summary>
    public static void LaunchInstalled(params string[] args)
    {
        var start = new ProcessStartInfo(InstalledExe) { UseShellExecute = false };
        foreach (string arg in args) start.ArgumentList.Add(arg);
        Process.Start(start)?.Dispose();
    }

    /// <summary>
    /// Removes the shortcuts, the .ipkv association, the installed-apps entry and the installed
    /// folder, and the data folder (sign-in, saved documents) when <paramref name="removeData"/>.
    /// </summary>
    public static void Uninstall(bool removeData)
    {
        foreach (string path in Shortcuts) File.Delete(path);
        Registry.CurrentUser.DeleteSubKeyTree(ExtensionKey, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(ProgIdKey, throwOnMissingSubKey: false);
        Registry.CurrentUser.DeleteSubKeyTree(UninstallKey, throwOnMissingSubKey: false);
        NotifyAssociationsChanged();

        string[] folders = removeData ? [InstallDir, App.Store.Root] : [InstallDir];
        if (IsRunningInstalledCopy)
        {
            DeleteAfterExit(folders);
            return;
        }
        foreach (string folder in folders)
            if (Directory.Exists(folder)) Directory.Delete(folder, recursive: true);
    }

    /// <summary>
    /// Windows cannot delete a running exe, and this process may still hold files in the data
    /// folder, so a hidden cmd.exe deletes the folders once this copy has exited. App shows a
    /// message box before it exits, so instead of one fixed wait the command retries every
    /// second, for up to ten minutes, until the folders are gone.
    /// </summary>
    private static void DeleteAfterExit(string[] folders)
    {
        string remove = string.Join(" & ", folders.Select(f => $"rmdir /s /q \"{f}\" 2>nul"));
        string gone = string.Concat(folders.Select(f => $"if not exist \"{f}\" "));
        Process.Start(new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "cmd.exe"),
            $"/c for /l %i in (1,1,600) do (timeout /t 1 /nobreak >nul & {remove} & {gone}exit)")
        {
            UseShellExecute = false,
            CreateNoWindow = true,
            // A process's current folder cannot be removed, so cmd must not start inside one.
            WorkingDirectory = Path.GetTempPath()
        })?.Dispose();
    }

    /// <summary>Tells Explorer that file associations changed, so .ipkv icons update now.</summary>
    private static void NotifyAssociationsChanged() =>
        SHChangeNotify(SHCNE_ASSOCCHANGED, SHCNF_IDLIST, IntPtr.Zero, IntPtr.Zero);

    private const int SHCNE_ASSOCCHANGED = 0x08000000;
    private const uint SHCNF_IDLIST = 0;

    [DllImport("shell32.dll")]
    private static extern void SHChangeNotify(int eventId, uint flags, IntPtr item1, IntPtr item2);
}
