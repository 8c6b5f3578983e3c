/*
 * Starts the stub vault server as a child process on a loopback port, serving a temporary folder
 * with two random-byte videos, a copied PDF and a library.json naming one reader. The server's
 * standard output is collected line by line into a shared list, and WaitForLineAsync polls that
 * list; this is how tests get the activation keys, codes and event logs the server prints.
 * InitializeAsync must finish before any helper is used, since it waits for the server to report
 * it is listening. DisposeAsync kills the server and deletes the folder, taking every device store
 * made by NewDeviceStore with it.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Text.Json;
using System.Text.RegularExpressions;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;

namespace ZalvoRix.Tests;

/// <summary>
/// Runs stubs/VaultServer on a loopback port with a library made here, and reads what it prints:
/// the activation keys and codes it "mails", and the events it logs.
/// </summary>
public sealed class VaultServerFixture : IAsyncLifetime
{
    public const string Email = "rita@example.org";
    /// <summary>
    /// The exact bytes of the "Clip" video; AssertPlays compares decrypted playback against them.
    /// </summary>
    public static readonly byte[] Clip = RandomBytes(200_000);

    /// <summary>
    /// Written from the process output event thread and read by WaitForLineAsync, so every access
    /// takes a lock on the list itself.
    /// </summary>
    private readonly List<string> _output = [];
    private Process _server = null!;

    public string Folder { get; } = Directory.CreateTempSubdirectory("zalvorix-server").FullName;
    public string Url { get; } = $"http://127.0.0.1:{FreePort()}";
    /// <summary>An address where nothing answers, for a server that can't be reached.</summary>
    public string DeadUrl { get; } = $"http://127.0.0.1:{FreePort()}";

    public async Task InitializeAsync()
    {
        File.WriteAllBytes(Path.Combine(Folder, "clip.mp4"), Clip);
        // "Brief" gets offlineDays 0 below, so its saved license never opens offline.
        File.WriteAllBytes(Path.Combine(Folder, "brief.mp4"), RandomBytes(3000));
        File.Copy(Path.Combine(RepoRoot(), "stubs", "VaultServer", "sample", "handbook.pdf"), Path.Combine(Folder, "notes.pdf"));
        // Shared by the two video entries; the anonymous-type projections reuse its property names
        // as JSON keys.
        var video = new { blockRemoteDesktop = false, blockVirtualMachine = false, offlineDays = 7 };
        File.WriteAllText(Path.Combine(Folder, "library.json"), JsonSerializer.Serialize(new
        {
            organization = "Example Org",
            readers = new[] { new { email = Email, name = "Rita Reader" } },
            documents = new object[]
            {
                new { file = "clip.mp4", title = "Clip", video.blockRemoteDesktop, video.blockVirtualMachine, video.offlineDays },
                new { file = "brief.mp4", title = "Brief", video.blockRemoteDesktop, video.blockVirtualMachine, offlineDays = 0 },
                new { file = "notes.pdf", title = "Notes", allowPrint = true, printsLeft = 2 },
            },
        }));

        // Output redirection requires UseShellExecute to be false.
        var start = new ProcessStartInfo("dotnet") { RedirectStandardOutput = true, UseShellExecute = false };
        // ArgumentList passes each value as a separate argument, so paths with spaces need no
        // quoting.
        foreach (var arg in new[] { Path.Combine(AppContext.BaseDirectory, "VaultServer.dll"),
                     "--library", Path.Combine(Folder, "library.json"), "--urls", Url })
            start.ArgumentList.Add(arg);
        _server = Process.Start(start)!;
        // The handler is attached before BeginOutputReadLine so no line is missed; a null Data at
        // end of stream is stored as an empty string.
        _server.OutputDataReceived += (_, e) => { lock (_output) _output.Add(e.Data ?? ""); };
        _server.BeginOutputReadLine();
        await WaitForLineAsync("Now listening on");
    }

    public Task DisposeAsync()
    {
        // Kills the whole process tree, not just the dotnet host.
        _server.Kill(true);
        _server.Dispose();
        Directory.Delete(Folder, true);
        return Task.CompletedTask;
    }

    /// <summary>The first line the server printed that contains text, waiting up to 30 seconds for it.</summary>
    public async Task<string> WaitForLineAsync(string text)
    {
        // 300 tries of 100 ms each give the 30-second limit.
        for (var waited = 0; waited < 300; waited++)
        {
            lock (_output)
                if (_output.FirstOrDefault(l => l.Contains(text)) is { } line) return line;
            await Task.Delay(100);
        }
        throw new TimeoutException("The server never printed: " + text);
    }

    /// <summary>A device activated with the reader's key, with its own data folder.</summary>
    public async Task<(ViewerStore Store, VaultClient Client, DocumentOpener Opener)> ActivatedDeviceAsync()
    {
        var store = NewDeviceStore();
        var client = new VaultClient(store);
        using var key = store.DeviceKey();
        var response = await client.ActivateAsync(Url, new ActivateRequest(Email, await ActivationKeyAsync(),
            ViewerStore.DeviceFingerprint(), "Test PC", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo())));
        store.SaveActivation(Url, response);
        return (store, client, new DocumentOpener(store, client));
    }

    /// <summary>A device's data folder, removed with the server's.</summary>
    public ViewerStore NewDeviceStore() => new(Path.Combine(Folder, "device-" + Guid.NewGuid()));

    public async Task<string> ActivationKeyAsync() => LastWord(await WaitForLineAsync($"Activation key for {Email}: "));

    /// <summary>
    /// Takes the trailing run of non-space characters, e.g. "Activation key for a@b: K-1" gives
    /// "K-1"; a line ending in a space gives an empty string.
    /// </summary>
    public static string LastWord(string line) => Regex.Match(line, @"\S+$").Value;

    public static async Task<Guid> IdOfAsync(VaultClient client, string title) =>
        (await client.LibraryAsync()).Single(i => i.Title == title).DocumentId;

    private static string RepoRoot()
    {
        // Climbs from the test output folder until it finds the folder holding the solution file.
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(dir.FullName, "ZalvoRix.slnx"))) dir = dir.Parent!;
        return dir.FullName;
    }

    private static int FreePort()
    {
        // Port 0 makes the OS choose an unused loopback port, which is read back and then released
        // when the listener is disposed.
        using var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static byte[] RandomBytes(int n) => System.Security.Cryptography.RandomNumberGenerator.GetBytes(n);
}
