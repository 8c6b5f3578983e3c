/*
 * Holds one license as an immutable record of init-only properties: the document it opens, the
 * reader and device it is bound to, when it was issued and when it stops working offline or
 * entirely, its printing and capture-blocking rules, watermark and TraceCode settings, and the
 * wrapped content key with its EphemeralPublicKey.
 */
using System.Text.Json.Serialization;

namespace ZalvoRix.Core;

/// <summary>
/// The access license: everything a viewer needs to open one protected document,
/// tied to one (reader, licensed device) pair.
/// </summary>
public sealed record VaultLicense
{
    /// <summary>
    /// Records compare by value across all properties, and because nothing can be set after
    /// initialization, a changed copy must be made with a with-expression.
    /// </summary>
    public Guid LicenseId { get; init; }

    public Guid DocumentId { get; init; }
    public string DocumentTitle { get; init; } = "";
    public string MediaType { get; init; } = MediaTypes.Pdf;
    public int PageCount { get; init; }

    public Guid ReaderId { get; init; }
    public string ReaderEmail { get; init; } = "";
    public string ReaderName { get; init; } = "";

    /// <summary>The one computer allowed to open this license.</summary>
    public Guid DeviceId { get; init; }

    public DateTime IssuedUtc { get; init; }
    /// <summary>Hard expiry for the whole license (UTC); null = no expiry.</summary>
    public DateTime? ExpiresUtc { get; init; }
    /// <summary>How long to keep working offline before needing a fresh online check.</summary>
    public DateTime OfflineUntilUtc { get; init; }

    public bool AllowPrint { get; init; }
    public int? PrintsLeft { get; init; }

    /// <summary>
    /// These default to true, so a license built or deserialized without them keeps blocking
    /// switched on.
    /// </summary>
    public bool BlockScreenCapture { get; init; } = true;
    public bool BlockRemoteDesktop { get; init; } = true;
    public bool BlockVirtualMachine { get; init; } = true;

    public string WatermarkText { get; init; } = "";
    public int WatermarkOpacity { get; init; } = 18;

    public string TraceCode { get; init; } = "";
    public int PhoneGuardMode { get; init; }
    public bool PhoneGuardSnapshot { get; init; }

    /// <summary>Per-license ephemeral public key.</summary>
    public string EphemeralPublicKey { get; init; } = "";
    /// <summary>The document content key, wrapped for the licensed device.</summary>
    public string WrappedKey { get; init; } = "";
}
