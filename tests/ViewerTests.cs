/*
 * Runs the viewer's store, client and opener against one shared server. As a class fixture, that
 * server and its library are started once for every test here. Each test builds its own device
 * store, usually activated through ActivatedDeviceAsync, so saved licenses and settings do not
 * leak between tests. Server-side state such as the Notes print count is shared, though. Switching
 * Settings.ServerUrl to DeadUrl simulates losing the server, since the client reads its address
 * from the store's settings.
 */
using System.Net;
using System.Security.Cryptography;
using ZalvoRix.Core;
using ZalvoRix.Viewer.Services;

namespace ZalvoRix.Tests;

/// <summary>The viewer's store, client and opener, against stubs/VaultServer.</summary>
public class ViewerTests(VaultServerFixture server) : IClassFixture<VaultServerFixture>
{
    [Fact]
    public async Task A_device_activates_with_the_emailed_code_or_the_key_and_not_with_a_wrong_key()
    {
        var store = server.NewDeviceStore();
        var client = new VaultClient(store);
        using var key = store.DeviceKey();
        // Only the secret differs between the attempts below; email, fingerprint and public key
        // stay the same.
        ActivateRequest Request(string secret) => new(VaultServerFixture.Email, secret,
            ViewerStore.DeviceFingerprint(), "Test PC", Convert.ToBase64String(key.ExportSubjectPublicKeyInfo()));

        var wrong = await Assert.ThrowsAsync<VaultApiException>(() => client.ActivateAsync(server.Url, Request("WRONG-KEY")));
        Assert.Equal(HttpStatusCode.Forbidden, wrong.Status);
        Assert.Contains("not valid", wrong.Message);

        await client.SendCodeAsync(server.Url, VaultServerFixture.Email);
        // The code comes from the server's printed output, not from the client's response.
        var code = VaultServerFixture.LastWord(await server.WaitForLineAsync($"Activation code for {VaultServerFixture.Email}: "));
        store.SaveActivation(server.Url, await client.ActivateAsync(server.Url, Request(code)));
        // A fresh ViewerStore on the same root shows the activation was written to disk, not only
        // held in memory.
        Assert.True(new ViewerStore(store.Root).IsActivated);
        Assert.Equal("Rita Reader", store.Settings.ReaderName);
        // A code works once.
        await Assert.ThrowsAsync<VaultApiException>(() => client.ActivateAsync(server.Url, Request(code)));

        // Activating again with the key yields a new device id, distinct from the one saved by the
        // code activation.
        var byKey = await client.ActivateAsync(server.Url, Request(await server.ActivationKeyAsync()));
        Assert.NotEqual(store.Settings.DeviceId, byKey.DeviceId);
    }

    [Fact]
    public async Task The_library_is_cached_for_when_the_server_is_gone()
    {
        var (store, client, _) = await server.ActivatedDeviceAsync();
        // A newly activated device has fetched nothing yet, so there is no cache.
        Assert.Null(store.CachedLibrary());
        var items = await client.LibraryAsync();
        // The order follows the documents array in library.json.
        Assert.Equal(["Clip", "Brief", "Notes"], items.Select(i => i.Title));
        Assert.Equal(MediaTypes.Mp4, items[0].MediaType);
        store.CacheLibrary(items);

        store.Settings.ServerUrl = server.DeadUrl;
        // With nothing listening, the failure is a connection error rather than a
        // VaultApiException from a server reply.
        await Assert.ThrowsAsync<HttpRequestException>(client.LibraryAsync);
        // The cache is read back through a new store, so it must have been persisted under Root.
        Assert.Equal(items, new ViewerStore(store.Root).CachedLibrary());
    }

    [Fact]
    public async Task A_video_opens_from_the_library_and_from_a_file()
    {
        var (store, client, opener) = await server.ActivatedDeviceAsync();
        var id = await VaultServerFixture.IdOfAsync(client, "Clip");

        // A null path makes the opener download the document and store it at DocumentPath.
        var downloaded = Assert.IsType<OpenedVideo>(await opener.OpenAsync(id, null));
        Assert.False(downloaded.Offline);
        Assert.Equal(store.DocumentPath(id), downloaded.ProtectedPath);
        AssertPlays(downloaded);

        // A copy under another name stands in for a protected file received from elsewhere.
        var copy = Path.Combine(store.Root, "shared.ipkv");
        File.Copy(downloaded.ProtectedPath, copy);
        AssertPlays(Assert.IsType<OpenedVideo>(await opener.OpenAsync(id, copy)));
        // A file of another document is refused under this document's license.
        var brief = await VaultServerFixture.IdOfAsync(client, "Brief");
        await Assert.ThrowsAsync<OpenRefusedException>(() => opener.OpenAsync(brief, copy));
    }

    [Fact]
    public async Task A_saved_license_opens_offline_until_its_offline_days_are_over()
    {
        var (store, client, opener) = await server.ActivatedDeviceAsync();
        var clip = await VaultServerFixture.IdOfAsync(client, "Clip");
        var brief = await VaultServerFixture.IdOfAsync(client, "Brief");
        var notes = await VaultServerFixture.IdOfAsync(client, "Notes");
        // Opening online saves each license; "Brief" is saved too, but with offlineDays 0.
        await opener.OpenAsync(clip, null);
        await opener.OpenAsync(brief, null);

        store.Settings.ServerUrl = server.DeadUrl;
        // "Clip" allows 7 offline days, so its saved license opens with Offline set.
        var offline = Assert.IsType<OpenedVideo>(await opener.OpenAsync(clip, null));
        Assert.True(offline.Offline);
        AssertPlays(offline);
        var over = await Assert.ThrowsAsync<OpenRefusedException>(() => opener.OpenAsync(brief, null));
        Assert.Contains("offline", over.Message);
        // Never opened here, so there is no saved license.
        await Assert.ThrowsAsync<OpenRefusedException>(() => opener.OpenAsync(notes, null));
    }

    [Fact]
    public async Task A_license_the_server_did_not_sign_or_for_another_device_is_refused()
    {
        var (store, client, opener) = await server.ActivatedDeviceAsync();
        var id = await VaultServerFixture.IdOfAsync(client, "Clip");
        // Kept so the real key can be restored for the device-id check that follows.
        var serverKey = store.Settings.ServerSigningKey;

        using var forger = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        store.Settings.ServerSigningKey = Convert.ToBase64String(forger.ExportSubjectPublicKeyInfo());
        // With a key from a fresh P-256 pair, the server's signature on the license no longer
        // verifies.
        await Assert.ThrowsAsync<CryptographicException>(() => opener.OpenAsync(id, null));

        store.Settings.ServerSigningKey = serverKey;
        store.Settings.DeviceId = Guid.NewGuid();
        // The signature is valid again, but the license names the device id saved at activation,
        // not this new one.
        await Assert.ThrowsAsync<OpenRefusedException>(() => opener.OpenAsync(id, null));
    }

    [Fact]
    public async Task Printing_is_allowed_until_the_prints_run_out()
    {
        var (_, client, _) = await server.ActivatedDeviceAsync();
        var notes = await VaultServerFixture.IdOfAsync(client, "Notes");

        // "Notes" allows 2 prints; only this test prints it, so the count goes 2 → 1 → 0 and the
        // third request is refused.
        Assert.Equal((true, (int?)1), Result(await client.PrintAsync(new PrintRequest(notes, 2, "Office printer"))));
        Assert.Equal((true, (int?)0), Result(await client.PrintAsync(new PrintRequest(notes, 2, "Office printer"))));
        var refused = await client.PrintAsync(new PrintRequest(notes, 2, "Office printer"));
        Assert.False(refused.Allowed);
        Assert.NotEmpty(refused.Message);
        // "Clip" has no allowPrint entry, so printing it is refused.
        Assert.False((await client.PrintAsync(new PrintRequest(await VaultServerFixture.IdOfAsync(client, "Clip"), 1, "Office printer"))).Allowed);

        static (bool, int?) Result(PrintResponse r) => (r.Allowed, r.PrintsLeft);
    }

    [Fact]
    public async Task Reported_events_reach_the_server_once_it_can_be_reached()
    {
        var (store, client, opener) = await server.ActivatedDeviceAsync();
        var id = await VaultServerFixture.IdOfAsync(client, "Clip");

        // The report is queued while the server is unreachable; the first flush fails without
        // throwing, and the event stays queued.
        store.Settings.ServerUrl = server.DeadUrl;
        opener.Report(id, EventKinds.PageViewed, "Page 7 while offline");
        await client.FlushEventsAsync();
        store.Settings.ServerUrl = server.Url;
        // With the real address back, the queued event is sent and the server logs it.
        await client.FlushEventsAsync();

        await server.WaitForLineAsync($"Event {EventKinds.PageViewed} {id} Page 7 while offline");
    }

    [Fact]
    public async Task Deactivate_removes_the_account_and_the_saved_documents()
    {
        var (store, client, opener) = await server.ActivatedDeviceAsync();
        var id = await VaultServerFixture.IdOfAsync(client, "Clip");
        await opener.OpenAsync(id, null);

        // Clears activation but keeps the server URL; the documents and licenses saved on this
        // device are removed.
        store.Deactivate();
        var reopened = new ViewerStore(store.Root);
        Assert.False(reopened.IsActivated);
        Assert.Equal(server.Url, reopened.Settings.ServerUrl);
        Assert.False(File.Exists(store.DocumentPath(id)));
        Assert.Null(store.SavedLicense(id));
        // The server now answers with an error, so the device is no longer authorized.
        await Assert.ThrowsAsync<VaultApiException>(client.LibraryAsync);
    }

    /// <summary>
    /// Reads the whole decrypted stream and requires it to match the original Clip bytes exactly.
    /// </summary>
    private static void AssertPlays(OpenedVideo video)
    {
        using var stream = video.OpenStream();
        var plain = new byte[stream.Length];
        // ReadExactly throws if the stream ends before Length bytes are read.
        stream.ReadExactly(plain);
        Assert.Equal(VaultServerFixture.Clip, plain);
    }
}
