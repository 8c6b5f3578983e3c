using System.Diagnostics;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text.Json;
using ZalvoRix.Core;

namespace ZalvoRix.Viewer.Services;

/// <summary>
/// Keeps installed viewers current: the installed copy asks the server it
/// signed in to for the published version at startup, and installs a newer
/// one on the spot.
/// </summary>
public static class Updater
{
    public const string AutoUpdateArg = "--auto-update";

    /// <summary>Null when the server isn't reachable or this copy is current.</summary>
    public static async Task<ViewerUpdateInfo?> CheckAsync()
    {
        if (!Installer.IsPublishedBuild || !Installer.IsRunningInstalledCopy
            || App.Store.Settings.ServerUrl.Length == 0) return null;
        try
        {
            using var http = new HttpClient
            {
                BaseAddress = new Uri(App.Store.Settings.ServerUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromSeconds(15)
            };
            var info = await http.GetFromJsonAsync<ViewerUpdateInfo>(
                "api/viewer/latest", new JsonSerializerOptions(JsonSerializerDefaults.Web));
            return info is not null && Version.TryParse(info.Version, out var v)
                   && v > Installer.CurrentVersion ? info : null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or JsonException or NotSupportedException)
        {
            return null;   // server offline — try again next launch
        }
    }

    /// <summary>
    /// Download the server's copy, verify its checksum and signature, then hand over to it
    /// (which installs and relaunches). Returns null on success, a short
    /// message otherwise.
    /// </summary>
    public static async Task<string?> DownloadAndStartAsync(ViewerUpdateInfo info)
    {
        string target = Path.Combine(Path.GetTempPath(),
            $"ZalvoRix-{info.Version}-{Guid.NewGuid():N}.exe");
        try
        {
            using var http = new HttpClient
            {
                BaseAddress = new Uri(App.Store.Settings.ServerUrl.TrimEnd('/') + "/"),
                Timeout = TimeSpan.FromMinutes(10)
            };
            byte[] bytes = await http.GetByteArrayAsync(info.DownloadPath);
            string actual = Convert.ToHexString(SHA256.HashData(bytes));
            if (!string.Equals(actual, info.Sha256, StringComparison.OrdinalIgnoreCase))
                return "The downloaded update did not match the server's checksum, so it was not installed.";
            await File.WriteAllBytesAsync(target, bytes);
            // The checksum comes from the same server as the file, so it only shows that the
            // download is whole; the file runs only when signed by this copy's own publisher.
            if (!SignedBySamePublisher(target))
            {
                File.Delete(target);
                return "The downloaded update is not signed by the publisher of this copy, so it was not installed.";
            }
            var psi = new ProcessStartInfo(target) { UseShellExecute = false };
            psi.ArgumentList.Add(AutoUpdateArg);
            psi.ArgumentList.Add(Environment.ProcessId.ToString());
            Process.Start(psi);
            return null;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
                                        or IOException or UnauthorizedAccessException
                                        or System.ComponentModel.Win32Exception)
        {
            return "The update could not be downloaded: " + ex.Message;
        }
    }

    /// <summary>
    /// True when the file's Authenticode signature is valid and its signer has the same subject
    /// as the signer of the running exe; an unsigned running exe accepts no update.
    /// </summary>
    private static bool SignedBySamePublisher(string path)
    {
        try
        {
            // CreateFromSignedFile is obsolete, but X509CertificateLoader has no way to read a
            // signed file's signer.
#pragma warning disable SYSLIB0057
            return Environment.ProcessPath is { } self && Native.IsTrustedSigned(path)
                   && X509Certificate.CreateFromSignedFile(path).Subject
                   == X509Certificate.CreateFromSignedFile(self).Subject;
#pragma warning restore SYSLIB0057
        }
        catch (CryptographicException)
        {
            return false;
        }
    }

    /// <summary>
    /// Run by the downloaded copy when started with <see cref="AutoUpdateArg"/>:
    /// wait for the old copy to exit, install over it, and launch the fresh one.
    /// </summary>
    public static void FinishUpdate(string[] args)
    {
        int i = Array.IndexOf(args, AutoUpdateArg);
        if (i + 1 < args.Length && int.TryParse(args[i + 1], out int pid))
        {
            try
            {
                using var old = Process.GetProcessById(pid);
                old.WaitForExit(30_000);
            }
            catch (ArgumentException) { }
        }
        // The old copy may take a moment to release the file: retry briefly.
        for (int attempt = 0; ; attempt++)
        {
            try { Installer.Install(); break; }
            catch (IOException) when (attempt < 10) { Thread.Sleep(1000); }
        }
        Installer.LaunchInstalled();
    }
}
