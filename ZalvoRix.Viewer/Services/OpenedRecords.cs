using System.Security.Cryptography;
using ZalvoRix.Core;

namespace ZalvoRix.Viewer.Services;

/// <summary>Thrown when a file may not be opened.</summary>
public sealed class OpenRefusedException(string message) : Exception(message);

/// <summary>
/// One opened file, as data the window accepts wholesale — never a bag of parallel fields, one
/// of which can be missed when a window is constructed.
/// </summary>
public abstract record Opened(VaultLicense License, bool Offline);

/// <summary>A document, its pages already counted, ready to be numbered for this reader.</summary>
public sealed record OpenedDocument(VaultLicense License, PdfPages Pages, bool Offline)
    : Opened(License, Offline);

/// <summary>
/// A video: the encrypted file and its content key. <see cref="OpenStream"/> opens a
/// decrypting stream over the file.
/// </summary>
public sealed record OpenedVideo(VaultLicense License, string ProtectedPath, byte[] ContentKey, bool Offline)
    : Opened(License, Offline)
{
    /// <summary>
    /// FileShare.Read lets other readers open the file while this stream reads it. The trailing
    /// true is passed to VaultDecryptStream, which receives the file stream here.
    /// </summary>
    public VaultDecryptStream OpenStream() => new(
        new FileStream(ProtectedPath, FileMode.Open, FileAccess.Read,
            FileShare.Read, 1 << 16),
        ContentKey, true);
}
