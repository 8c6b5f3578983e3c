using System.Net;

namespace ZalvoRix.Viewer.Services;

/// <summary>An API call failed, with the HTTP status so callers can branch on it.</summary>
public sealed class VaultApiException(HttpStatusCode status, string message) : Exception(message)
{
    public HttpStatusCode Status { get; } = status;
}
