/*
 * Talks to the vault server the device was activated with: activation, the library, licenses,
 * protected files, print permissions and the events the viewer reports. Every call but the two
 * activation ones carries the device token; an answer that is not a success becomes a
 * VaultApiException with the server's message.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using ZalvoRix.Core;

namespace ZalvoRix.Viewer.Services;

public sealed class VaultClient(ViewerStore store)
{
    private static readonly JsonSerializerOptions Json = new(JsonSerializerDefaults.Web);
    /// <summary>The timeout covers an answer's headers; a download's body streams on past it.</summary>
    private readonly HttpClient _http = new() { Timeout = TimeSpan.FromSeconds(30) };
    /// <summary>Events wait here until the server has taken them.</summary>
    private readonly List<ViewerEvent> _pending = [];
    /// <summary>One flush at a time, so a batch is neither sent twice nor removed twice.</summary>
    private readonly SemaphoreSlim _flushing = new(1, 1);

    public static string DescribeConnectionError(Exception ex) => ex is TaskCanceledException
        ? "The server did not answer in time. Check your internet connection and try again."
        : $"The server cannot be reached ({ex.Message}). Check your internet connection and try again.";

    public async Task SendCodeAsync(string server, string email) =>
        (await SendAsync(HttpMethod.Post, server, "api/activation/code", new { email }, authorize: false)).Dispose();

    public async Task<ActivateResponse> ActivateAsync(string server, ActivateRequest request) =>
        await ReadAsync<ActivateResponse>(await SendAsync(HttpMethod.Post, server, "api/activation", request, authorize: false));

    public async Task<List<LibraryItem>> LibraryAsync() =>
        await ReadAsync<List<LibraryItem>>(await SendAsync(HttpMethod.Get, null, "api/library"));

    public async Task<SignedLicense> LicenseAsync(Guid documentId) =>
        await ReadAsync<SignedLicense>(await SendAsync(HttpMethod.Post, null, "api/licenses", new LicenseRequest(documentId)));

    public async Task<PrintResponse> PrintAsync(PrintRequest request) =>
        await ReadAsync<PrintResponse>(await SendAsync(HttpMethod.Post, null, "api/print", request));

    /// <summary>Downloads a protected file to path, through a temporary file so a broken download never stands there.</summary>
    public async Task DownloadAsync(Guid documentId, string path)
    {
        using var response = await SendAsync(HttpMethod.Get, null, $"api/documents/{documentId}/file");
        await using (var file = File.Create(path + ".part"))
            await response.Content.CopyToAsync(file);
        File.Move(path + ".part", path, true);
    }

    public void Queue(ViewerEvent e)
    {
        lock (_pending) _pending.Add(e);
    }

    /// <summary>Sends the pending events; they stay pending while the server can't take them.</summary>
    public async Task FlushEventsAsync()
    {
        await _flushing.WaitAsync();
        try
        {
            ViewerEvent[] batch;
            lock (_pending) batch = [.. _pending];
            if (batch.Length == 0 || !store.IsActivated) return;
            (await SendAsync(HttpMethod.Post, null, "api/events", batch)).Dispose();
            lock (_pending) _pending.RemoveRange(0, batch.Length);
        }
        catch (Exception)
        {
            // Timers and unawaited calls run this, so nothing may escape; the next flush retries.
        }
        finally
        {
            _flushing.Release();
        }
    }

    private async Task<HttpResponseMessage> SendAsync(HttpMethod method, string? server, string path,
        object? body = null, bool authorize = true)
    {
        var request = new HttpRequestMessage(method,
            new Uri(new Uri((server ?? store.Settings.ServerUrl).TrimEnd('/') + "/"), path));
        if (authorize) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", store.Settings.DeviceToken);
        if (body is not null) request.Content = JsonContent.Create(body, body.GetType(), options: Json);
        var response = await _http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
        if (response.IsSuccessStatusCode) return response;
        using (response)
        {
            string message;
            try { message = (await response.Content.ReadFromJsonAsync<ErrorBody>(Json))?.Message ?? ""; }
            catch (JsonException) { message = ""; }
            throw new VaultApiException(response.StatusCode,
                message.Length > 0 ? message : $"The server answered {(int)response.StatusCode} {response.ReasonPhrase}.");
        }
    }

    private static async Task<T> ReadAsync<T>(HttpResponseMessage response)
    {
        using (response)
            return await response.Content.ReadFromJsonAsync<T>(Json)
                   ?? throw new VaultApiException(HttpStatusCode.BadGateway, "The server sent an empty answer.");
    }

    private sealed record ErrorBody(string? Message);
}
