using System.Text.Json.Serialization;

namespace ZalvoRix.Core;

/// <summary>Device activation request.</summary>
public sealed record ActivateRequest(
    string Email,
    string ActivationKey,
    string DeviceFingerprint,
    string DeviceName,
    string DevicePublicKey);

/// <summary>Device activation response.</summary>
public sealed record ActivateResponse(
    Guid DeviceId,
    string DeviceToken,
    string ReaderName,
    string ReaderEmail,
    string OrganizationName,
    string ServerSigningKey);

/// <summary>A document in the library list.</summary>
public sealed record LibraryItem(
    Guid DocumentId,
    string Title,
    int PageCount,
    long SizeBytes,
    DateTime? ExpiresUtc,
    bool AllowPrint,
    DateTime UpdatedUtc,
    string MediaType = MediaTypes.Pdf);

/// <summary>The kinds of content the vault can carry.</summary>
public static class MediaTypes
{
    /// <summary>
    /// LibraryItem defaults MediaType to this value, so an item that omits a media type is handled
    /// as a document.
    /// </summary>
    public const string Pdf = "application/pdf";
    /// <summary>
    /// VideoFromExtension maps both "mp4" and "m4v" here, so the two extensions share one content
    /// type.
    /// </summary>
    public const string Mp4 = "video/mp4";
    public const string WebM = "video/webm";

    /// <summary>
    /// Null gives false rather than throwing. The match is ordinal and case-sensitive, so
    /// "Video/mp4" is not treated as video; compare the values returned by VideoFromExtension,
    /// which are lower case.
    /// </summary>
    public static bool IsVideo(string mediaType)
        => mediaType != null && mediaType.StartsWith("video/", StringComparison.Ordinal);

    /// <summary>Picks a video content type from a file extension, or null if it is not video.</summary>
    public static string? VideoFromExtension(string ext) => ext.TrimStart('.').ToLowerInvariant() switch
    {
        "mp4" or "m4v" => Mp4,
        "webm" => WebM,
        _ => null,
    };
}

/// <summary>Request for a license for one document.</summary>
public sealed record LicenseRequest(Guid DocumentId);

/// <summary>Print permission.</summary>
public sealed record PrintRequest(Guid DocumentId, int Pages, string PrinterName);

/// <summary>Result of a print permission request.</summary>
public sealed record PrintResponse(bool Allowed, int? PrintsLeft, string Message);

/// <summary>One event the viewer reports, such as a page viewed or a capture tool seen.</summary>
public sealed record ViewerEvent(Guid DocumentId, string Kind, string Detail, DateTime Utc);

/// <summary>The newest published viewer, from api/viewer/latest.</summary>
public sealed record ViewerUpdateInfo(string Version, long Size, string DownloadPath, string Sha256);
