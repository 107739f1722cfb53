/*
 * Wraps HttpClient calls to the service's desktop endpoints. Each public method names a path and
 * an optional JSON body. SendRawAsync builds the request through CreateRequest, which adds a
 * bearer header only when token storage returns a token. SendAsync then deserializes a success
 * body into the result type. Non-success answers are read as text and turned into an exception
 * that names the path. The flag fetch goes to its own absolute URL and reports failures as null.
 * The client keeps no per-call state, so calls can run in any order.
 */
using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using Microsoft.Extensions.Logging;
using Melrilia.Core.Configuration;
using Melrilia.Core.Models;
using Melrilia.Core.Services;

namespace Melrilia.Core.Api;

/// <summary>
/// The Melrilia service's desktop API. Every call carries the stored token as a bearer token; a
/// non-success answer throws <see cref="MelriliaApiException"/>, except the flag fetch, which logs
/// and returns null.
/// </summary>
public sealed class MelriliaApiClient
{
    private readonly HttpClient _http;
    private readonly MelriliaConfig _config;
    private readonly ITokenStorage _tokenStorage;
    private readonly ILogger<MelriliaApiClient> _logger;

    public MelriliaApiClient(HttpClient http, MelriliaConfig config, ITokenStorage tokenStorage, ILogger<MelriliaApiClient> logger)
    {
        _http = http;
        _config = config;
        _tokenStorage = tokenStorage;
        _logger = logger;
    }

    /// <summary>
    /// A missing or null "orgs" field comes back as an empty array, so callers never see a null
    /// array.
    /// </summary>
    public async Task<(UserInfo User, OrgInfo[] Orgs)> GetMeAsync(CancellationToken cancellationToken = default)
    {
        var me = await SendAsync<MeResponse>(HttpMethod.Get, "/api/desktop/me", null, cancellationToken);
        return (me.User, me.Orgs ?? []);
    }

    public Task<UserData> GetSessionAsync(CancellationToken cancellationToken = default) =>
        SendAsync<UserData>(HttpMethod.Get, "/api/desktop/session", null, cancellationToken);

    public Task<UserData> PatchSessionAsync(bool quickModeEnabled, CancellationToken cancellationToken = default) =>
        SendAsync<UserData>(HttpMethod.Patch, "/api/desktop/session",
            JsonContent.Create(new PatchSessionRequest { QuickModeEnabled = quickModeEnabled }), cancellationToken);

    /// <summary>
    /// The role is escaped into the query string, so "team lead" is sent as "team%20lead".
    /// </summary>
    public Task<RoleRequestResponse> GetRoleRequestAsync(string role, CancellationToken cancellationToken = default) =>
        SendAsync<RoleRequestResponse>(HttpMethod.Get, "/api/desktop/role-request?role=" + Uri.EscapeDataString(role), null, cancellationToken);

    public Task<RoleRequestResponse> CreateRoleRequestAsync(string role, CancellationToken cancellationToken = default) =>
        SendAsync<RoleRequestResponse>(HttpMethod.Post, "/api/desktop/role-request",
            JsonContent.Create(new CreateRoleRequestRequest { RequestedRole = role }), cancellationToken);

    public Task<RecordingSession> CreateRecordingAsync(string? storyId, string? replaceClipId, CancellationToken cancellationToken = default) =>
        SendAsync<RecordingSession>(HttpMethod.Post, "/api/desktop/recordings",
            JsonContent.Create(new CreateRecordingRequest(storyId, replaceClipId)), cancellationToken);

    /// <summary>
    /// The response is disposed at once, because only the success status matters here. The
    /// request's StreamContent is disposed with the request message, and that also disposes the
    /// caller's stream.
    /// </summary>
    public async Task UploadRecordingFileAsync(string recordingId, string fileName, Stream content, CancellationToken cancellationToken = default)
    {
        // Both segments are escaped, so a "/" inside fileName stays part of a single path segment
        // instead of adding a level.
        using var response = await SendRawAsync(HttpMethod.Put,
            $"/api/desktop/recordings/{Uri.EscapeDataString(recordingId)}/files/{Uri.EscapeDataString(fileName)}",
            new StreamContent(content), cancellationToken);
    }

    public Task<StoryInfo> CompleteRecordingAsync(string recordingId, CancellationToken cancellationToken = default) =>
        SendAsync<StoryInfo>(HttpMethod.Post, $"/api/desktop/recordings/{Uri.EscapeDataString(recordingId)}/complete", null, cancellationToken);

    public async Task DeleteRecordingAsync(string recordingId, CancellationToken cancellationToken = default)
    {
        using var response = await SendRawAsync(HttpMethod.Delete,
            $"/api/desktop/recordings/{Uri.EscapeDataString(recordingId)}", null, cancellationToken);
    }

    /// <summary>
    /// Flags are optional for the app, so any failure is logged and reported as null; the caller
    /// keeps what it had.
    /// </summary>
    public async Task<IReadOnlyDictionary<string, JsonElement>?> FetchFeatureFlagsAsync(FeatureFlagsRequest request, CancellationToken cancellationToken)
    {
        // The try covers building the request, sending it and parsing the body, so malformed JSON
        // also ends as a logged null. The filter lets a cancellation through only when the
        // caller's token asked for it. An OperationCanceledException without that request, such as
        // an HttpClient timeout, is logged like any other failure.
        try
        {
            using var message = CreateRequest(HttpMethod.Post, _config.FeatureFlagsUrl, JsonContent.Create(request));
            using var response = await _http.SendAsync(message, cancellationToken);
            if (!response.IsSuccessStatusCode)
            {
                _logger.LogWarning("Feature flag fetch failed: {Status}", (int)response.StatusCode);
                return null;
            }

            // A body of JSON null also comes back as null, the same as a failure.
            return await response.Content.ReadFromJsonAsync<Dictionary<string, JsonElement>>(cancellationToken);
        }
        catch (Exception ex) when (ex is not OperationCanceledException || !cancellationToken.IsCancellationRequested)
        {
            _logger.LogWarning(ex, "Feature flag fetch failed");
            return null;
        }
    }

    /// <summary>
    /// A body that deserializes to null throws, so callers always get a non-null result. The
    /// response is disposed once it has been read.
    /// </summary>
    private async Task<T> SendAsync<T>(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var response = await SendRawAsync(method, path, content, cancellationToken);
        return await response.Content.ReadFromJsonAsync<T>(cancellationToken)
            ?? throw new JsonException($"Empty answer from {path}");
    }

    /// <summary>
    /// On success the response is returned undisposed, and the caller owns it. On failure it is
    /// disposed here after its body has been read for the exception. The request message, and with
    /// it any content, is disposed when this method returns. The path is appended to RootUrl as
    /// given.
    /// </summary>
    private async Task<HttpResponseMessage> SendRawAsync(HttpMethod method, string path, HttpContent? content, CancellationToken cancellationToken)
    {
        using var message = CreateRequest(method, _config.RootUrl + path, content);
        var response = await _http.SendAsync(message, cancellationToken);
        if (response.IsSuccessStatusCode) return response;

        using (response)
        {
            var body = await response.Content.ReadAsStringAsync(cancellationToken);
            throw MelriliaApiException.FromResponse(response.StatusCode, response.ReasonPhrase, path, body);
        }
    }

    private HttpRequestMessage CreateRequest(HttpMethod method, string url, HttpContent? content)
    {
        var message = new HttpRequestMessage(method, url) { Content = content };
        if (_tokenStorage.GetToken() is { } token)
            message.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        return message;
    }

    /// <summary>
    /// Only "user" and "orgs" are read from the /me answer; GetMeAsync replaces a missing orgs list
    /// with an empty one.
    /// </summary>
    private sealed record MeResponse(
        [property: JsonPropertyName("user")] UserInfo User,
        [property: JsonPropertyName("orgs")] OrgInfo[]? Orgs);

    private sealed record CreateRecordingRequest(
        [property: JsonPropertyName("storyId")] string? StoryId,
        [property: JsonPropertyName("replaceClipId")] string? ReplaceClipId);
}
