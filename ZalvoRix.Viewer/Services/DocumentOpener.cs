/*
 * Opens one protected file for this device: the license comes from the server, or, when the
 * server can't be reached, from the copy saved on this PC while its offline days last. The license
 * is verified against the server key saved at activation and checked against this device and the
 * PC's environment before the content key is unwrapped. A video stays encrypted on disk and is
 * decrypted as it plays; a document is decrypted in memory for PdfPages.
 */
using System.Security.Cryptography;
using ZalvoRix.Core;

namespace ZalvoRix.Viewer.Services;

public sealed class DocumentOpener(ViewerStore store, VaultClient client)
{
    /// <param name="path">A protected file the user picked, or null to use the saved or downloaded copy.</param>
    public async Task<Opened> OpenAsync(Guid documentId, string? path)
    {
        SignedLicense signed;
        var offline = false;
        try
        {
            signed = await client.LicenseAsync(documentId);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            signed = store.SavedLicense(documentId)
                     ?? throw new OpenRefusedException("This document has not been opened on this PC yet, so it needs the internet to open.");
            offline = true;
        }

        // Throws CryptographicException for a license the server did not sign.
        var license = LicenseSigner.Verify(signed, Convert.FromBase64String(store.Settings.ServerSigningKey));
        if (!offline) store.SaveLicense(documentId, signed);

        if (license.DeviceId != store.Settings.DeviceId)
            throw new OpenRefusedException("This license was issued for another PC.");
        if (license.ExpiresUtc is { } end && end <= DateTime.UtcNow)
            throw new OpenRefusedException("Your access to this document has ended.");
        if (offline && license.OfflineUntilUtc <= DateTime.UtcNow)
            throw new OpenRefusedException("This document can't be opened offline any longer. Connect to the internet and open it again.");
        if (license.BlockVirtualMachine && EnvironmentGuard.IsVirtualMachine())
        {
            Report(documentId, EventKinds.VirtualMachineBlocked, "At open");
            throw new OpenRefusedException("This document can't be opened in a virtual machine.");
        }
        if (license.BlockRemoteDesktop && EnvironmentGuard.IsRemoteSession())
        {
            Report(documentId, EventKinds.RemoteSessionBlocked, "At open");
            throw new OpenRefusedException("This document can't be opened over Remote Desktop.");
        }

        var file = path ?? store.DocumentPath(documentId);
        if (path is null && !File.Exists(file)) await client.DownloadAsync(documentId, file);
        var head = new byte[VaultFile.HeaderSize];
        await using (var f = File.OpenRead(file))
            await f.ReadExactlyAsync(head);
        if (VaultFile.ReadHeader(head).DocumentId != documentId)
            throw new OpenRefusedException("This file is not the document its license is for.");

        byte[] contentKey;
        using (var deviceKey = store.DeviceKey())
            contentKey = KeyWrap.Unwrap(license, deviceKey);
        Report(documentId, EventKinds.Opened, offline ? "Offline" : "Online");
        return MediaTypes.IsVideo(license.MediaType)
            ? new OpenedVideo(license, file, contentKey, offline)
            : await OpenDocumentAsync(license, file, contentKey, offline);
    }

    private static async Task<OpenedDocument> OpenDocumentAsync(VaultLicense license, string file, byte[] contentKey, bool offline)
    {
        var pdf = VaultFile.Decrypt(await File.ReadAllBytesAsync(file), contentKey);
        CryptographicOperations.ZeroMemory(contentKey);
        return new OpenedDocument(license, await PdfPages.LoadAsync(pdf), offline);
    }

    /// <summary>Queues an event for the next VaultClient.FlushEventsAsync.</summary>
    public void Report(Guid documentId, string kind, string detail) =>
        client.Queue(new ViewerEvent(documentId, kind, detail, DateTime.UtcNow));
}
